/*
 * Implements the licence client's host, scheduler, store and transport interfaces with the driver
 * resources, System.Threading.Timer, one text file and a shared HttpClient. LicenseClient calls
 * these from timer threads and async continuations, so the scheduler and the store lock around
 * every access. The store keeps nothing in memory: every call rereads the file, and every write
 * rewrites it whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.Savage.CrestronDriver
{
    /// <summary>Host facts from the driver resources.</summary>
    internal sealed class LicenseHost : ILicenseHost
    {
        private readonly DriverImplementationResources _resources;

        public LicenseHost(DriverImplementationResources resources)
        {
            _resources = resources;
        }

        public string Mac => _resources.Mac;
        public string InstanceId => _resources.InstanceId;
        public string SystemVersion => _resources.SystemVersion;
        public string SystemType => _resources.SystemType;
        public string ProjectName => _resources.ProjectName;
    }

    /// <summary>Named timers on System.Threading.Timer.</summary>
    internal sealed class LicenseScheduler : ILicenseScheduler
    {
        /// <summary>
        /// One timer per name. Whether a name is present in this map is exactly what IsRunning
        /// reports.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();

        public DateTime UtcNow => DateTime.UtcNow;

        public void Start(string name, TimeSpan interval, bool repeat, Action callback)
        {
            lock (_timers)
            {
                // Starting a name that is already running disposes its old timer and replaces it.
                // Stop takes the same lock again, which Monitor allows on the same thread.
                Stop(name);
                // A one-shot timer forgets itself before it runs, so IsRunning turns false.
                _timers[name] = new Timer(_ =>
                {
                    // The callback runs on a thread-pool thread without the lock held. A one-shot
                    // timer uses an infinite period, so it fires once.
                    if (!repeat) Stop(name);
                    callback();
                }, null, interval, repeat ? interval : Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop(string name)
        {
            lock (_timers)
            {
                Timer timer;
                if (_timers.TryGetValue(name, out timer))
                {
                    timer.Dispose();
                    _timers.Remove(name);
                }
            }
        }

        public bool IsRunning(string name)
        {
            lock (_timers) return _timers.ContainsKey(name);
        }

        public void Dispose()
        {
            lock (_timers)
            {
                // The keys are copied first because Stop removes entries from the dictionary while
                // the loop runs.
                foreach (var name in _timers.Keys.ToList()) Stop(name);
            }
        }
    }

    /// <summary>key=value lines in one file.</summary>
    internal sealed class LicenseStore : ILicenseStore
    {
        private readonly string _path;

        public LicenseStore(string path)
        {
            _path = path;
        }

        public string Get(string key)
        {
            // The lock keeps read-modify-write sequences in order within this instance only.
            lock (this)
            {
                string value;
                // A missing file or key gives null, which the client's TryParse calls treat as
                // failure.
                return Read().TryGetValue(key, out value) ? value : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (this)
            {
                var values = Read();
                values[key] = value;
                // The whole file is rewritten on every Set, with one line per key.
                File.WriteAllLines(_path, values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }

        private Dictionary<string, string> Read()
        {
            if (!File.Exists(_path)) return new Dictionary<string, string>();
            // Lines without "=" are skipped. The split happens at the first "=" only, so "a=b=c"
            // gives key "a" and value "b=c". A key that appears twice makes ToDictionary throw.
            return File.ReadAllLines(_path).Where(l => l.Contains("="))
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }
    }

    /// <summary>HTTP GET on HttpClient.</summary>
    internal sealed class LicenseTransport : ILicenseTransport
    {
        /// <summary>
        /// A single HttpClient serves every instance and is never disposed.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            // Error statuses such as 404 return normally with their code; network errors and
            // cancellation throw to the caller. Only the status code is kept, and the response is
            // disposed before returning.
            using (var response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                return new LicenseHttpResponse((int)response.StatusCode);
            }
        }
    }
}

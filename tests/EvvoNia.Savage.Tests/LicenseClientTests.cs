/*
 * Checks LicenseClient with the test class acting as host, scheduler, store and transport itself,
 * so every request, stored value and timer stays in memory. Timers are only recorded, never run,
 * so each test triggers checks through CheckAsync or Start. It then inspects the verdict, the
 * store, the requested URLs and the recorded schedule. The host clock is a fixed, settable UtcNow,
 * so stored times can be placed a given number of days back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.Savage.Tests
{
    public class LicenseClientTests : ILicenseHost, ILicenseScheduler, ILicenseStore, ILicenseTransport
    {
        private readonly Dictionary<string, string> _store = new Dictionary<string, string>();
        /// <summary>
        /// Maps each timer name to the interval and repeat flag it was last started with; Stop
        /// removes the entry.
        /// </summary>
        private readonly Dictionary<string, (TimeSpan Interval, bool Repeat)> _timers = new Dictionary<string, (TimeSpan, bool)>();
        private readonly List<string> _urls = new List<string>();
        /// <summary>
        /// Produces the transport's reply for each request; tests swap it to return a status,
        /// throw, or never complete.
        /// </summary>
        private Func<Task<LicenseHttpResponse>> _answer;
        private int _changes;
        private readonly LicenseClient _client;

        public LicenseClientTests()
        {
            // No request reaches that address, because GetAsync below answers from _answer.
            _client = new LicenseClient(this, this, this, this, "http://127.0.0.1:1/check", null);
            _client.VerdictChanged += () => _changes++;
        }

        public string Mac => "00:10:7f:aa";
        public string InstanceId => "7";
        public string SystemVersion => "2.8";
        public string SystemType => "CP4";
        public string ProjectName => "Casa & Praia";
        public DateTime UtcNow { get; set; } = new DateTime(2026, 12, 15, 12, 0, 0, DateTimeKind.Utc);
        void ILicenseScheduler.Start(string name, TimeSpan interval, bool repeat, Action callback) => _timers[name] = (interval, repeat);
        void ILicenseScheduler.Stop(string name) => _timers.Remove(name);
        public bool IsRunning(string name) => _timers.ContainsKey(name);
        void IDisposable.Dispose() { }
        public string Get(string key) => _store.TryGetValue(key, out var v) ? v : null;
        void ILicenseStore.Set(string key, string value) => _store[key] = value;

        public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            _urls.Add(url);
            return _answer();
        }

        /// <summary>
        /// Answers every request with only the given HTTP status.
        /// </summary>
        private void Answer(int status) => _answer = () => Task.FromResult(new LicenseHttpResponse(status));

        /// <summary>
        /// Writes an Ok verdict whose last-Ok time lies daysAgo days before UtcNow, in round-trip
        /// format.
        /// </summary>
        private void StoreOk(double daysAgo)
        {
            _store["verdict"] = "Ok";
            _store["lastOk"] = UtcNow.AddDays(-daysAgo).ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each host field goes into the query, escaped, in the order mac, instance, type, version,
        /// project, so the colon, space and ampersand become %3A, %20 and %26. A second Ok leaves
        /// the change count at 1, so a repeated Ok raises no further VerdictChanged.
        /// </summary>
        [Fact]
        public async Task OkIsStoredWithItsTime()
        {
            Answer(200);
            await _client.CheckAsync();
            Assert.Equal(LicenseVerdict.Ok, _client.Verdict);
            Assert.Equal("http://127.0.0.1:1/check?mac=00%3A10%3A7f%3Aaa&instance=7&type=CP4&version=2.8&project=Casa%20%26%20Praia", _urls[0]);
            Assert.Equal("Ok", _store["verdict"]);
            Assert.Equal(UtcNow, DateTime.Parse(_store["lastOk"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

            await _client.CheckAsync();
            Assert.Equal(1, _changes);
        }

        /// <summary>
        /// A 403 revokes and is stored even though the last Ok is only one day old. A later failed
        /// request does not bring Ok back.
        /// </summary>
        [Fact]
        public async Task RefusalRevokesAndOutlivesTheLastOk()
        {
            StoreOk(1);
            Answer(403);
            await _client.CheckAsync();
            Assert.Equal(LicenseVerdict.Revoked, _client.Verdict);
            Assert.Equal("Revoked", _store["verdict"]);

            _answer = () => throw new InvalidOperationException("down");
            await _client.CheckAsync();
            Assert.NotEqual(LicenseVerdict.Ok, _client.Verdict);
        }

        /// <summary>
        /// With a 503 the stored last Ok decides: 6.9 days old still counts as Ok, 7.1 days gives
        /// Revoked, and with nothing stored the verdict is Pending. Each case schedules a one-shot
        /// retry five minutes out.
        /// </summary>
        [Theory]
        [InlineData(6.9, LicenseVerdict.Ok)]
        [InlineData(7.1, LicenseVerdict.Revoked)]
        [InlineData(-1, LicenseVerdict.Pending)]
        public async Task NoAnswerFallsBackOnTheLastOkAndRetries(double daysAgo, LicenseVerdict expected)
        {
            if (daysAgo >= 0) StoreOk(daysAgo);
            Answer(503);
            await _client.CheckAsync();
            Assert.Equal(expected, _client.Verdict);
            Assert.Equal((TimeSpan.FromMinutes(5), false), _timers["license-retry"]);
        }

        /// <summary>
        /// The answer never completes, so the verdict seen is the one restored from the store. A
        /// one-day-old Ok comes back as Ok, and an eight-day-old one as Unknown. Start still sends
        /// exactly one request and schedules a repeating 12-hour check.
        /// </summary>
        [Theory]
        [InlineData(1, LicenseVerdict.Ok)]
        [InlineData(8, LicenseVerdict.Unknown)]
        public void StartRestoresARecentOkThenChecksEvery12Hours(double daysAgo, LicenseVerdict restored)
        {
            StoreOk(daysAgo);
            _answer = () => new TaskCompletionSource<LicenseHttpResponse>().Task;
            _client.Start();
            Assert.Equal(restored, _client.Verdict);
            Assert.Single(_urls);
            Assert.Equal((TimeSpan.FromHours(12), true), _timers["license-check"]);
        }
    }
}

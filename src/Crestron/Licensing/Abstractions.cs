using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
  // Platform abstractions used by the licence check. No Crestron SDK type
  // appears anywhere in this file.

  // System type, version and project name come from the host program at
  // runtime. They are identification only.
  public interface ILicenseHost
  {
    string Mac { get; }
    string InstanceId { get; }
    string SystemVersion { get; }
    string SystemType { get; }
    string ProjectName { get; }
  }

  // Named timers and the wall clock in UTC.
  public interface ILicenseScheduler : IDisposable
  {
    /// <summary>
    /// The name identifies the timer; Stop and IsRunning must be passed the same name.
    /// </summary>
    void Start(string name, TimeSpan interval, bool repeat, Action callback);
    void Stop(string name);
    bool IsRunning(string name);
    DateTime UtcNow { get; }
  }

  // Key/value persistence.
  public interface ILicenseStore
  {
    string Get(string key);
    void Set(string key, string value);
  }

  // HTTP GET.
  public interface ILicenseTransport
  {
    /// <summary>
    /// The token lets the caller abandon a request; the response type is LicenseHttpResponse.
    /// </summary>
    Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken);
  }
}

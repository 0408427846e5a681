/*
 * Decides whether the licence is valid by sending this host's facts as query parameters to a
 * licence server and mapping the HTTP status to a verdict, which is saved in an ILicenseStore so
 * that a restart keeps it. Start restores a saved verdict, fires one check and then arms a
 * repeating 12-hour timer. A check with no usable answer falls back on how old the last saved Ok
 * is and arms a single 5-minute retry. CheckAsync writes the store keys "verdict" and "lastOk",
 * and RecentOk reads them. The verdict field is read and written under one lock, and
 * VerdictChanged fires outside that lock.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
  // The licence check: asks the licence server at start, every 12 h and on
  // demand, and keeps the last verdict in the store.
  public sealed class LicenseClient : IDisposable
  {
    private const string CheckTimer = "license-check";
    private const string RetryTimer = "license-retry";
    private const string VerdictKey = "verdict";
    private const string LastOkKey = "lastOk";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    // A last Ok younger than this keeps the licence valid while the server
    // does not answer.
    private static readonly TimeSpan Grace = TimeSpan.FromDays(7);

    private readonly ILicenseHost _host;
    private readonly ILicenseScheduler _scheduler;
    private readonly ILicenseStore _store;
    private readonly ILicenseTransport _transport;
    private readonly string _url;
    private readonly Action<string> _log;
    private readonly object _lock = new object();
    /// <summary>
    /// Holds default(LicenseVerdict) until Start restores a stored verdict or a check sets one.
    /// </summary>
    private LicenseVerdict _verdict;

    public LicenseClient(ILicenseHost host, ILicenseScheduler scheduler, ILicenseStore store,
                         ILicenseTransport transport, string url, Action<string> log)
    {
      _host = host;
      _scheduler = scheduler;
      _store = store;
      _transport = transport;
      _url = url;
      _log = log;
    }

    // Raised only when the verdict changes.
    public event Action VerdictChanged;

    public LicenseVerdict Verdict
    {
      get { lock (_lock) return _verdict; }
    }

    public void Start()
    {
      LicenseVerdict stored;
      // Any stored verdict other than Ok is restored as it is. A stored Ok is restored only if
      // RecentOk confirms it is under 7 days old; otherwise the verdict waits for the first check.
      if (Enum.TryParse(_store.Get(VerdictKey), out stored) &&
          (stored != LicenseVerdict.Ok || RecentOk() == true))
      {
        SetVerdict(stored);
      }

      // The task is discarded so Start returns at once; CheckAsync catches transport failures
      // itself.
      var first = CheckAsync();
      // With repeat set, the first timed check comes 12 hours after Start, not at once.
      _scheduler.Start(CheckTimer, CheckInterval, true, () => { var check = CheckAsync(); });
    }

    public async Task CheckAsync()
    {
      // Each host field is percent-escaped and a null becomes empty; the query is appended to _url
      // starting with "?".
      string url = _url + "?mac=" + Escape(_host.Mac) + "&instance=" + Escape(_host.InstanceId) +
                   "&type=" + Escape(_host.SystemType) + "&version=" + Escape(_host.SystemVersion) +
                   "&project=" + Escape(_host.ProjectName);
      // Stays 0 when the request throws or loses the race to the timeout, and 0 is then handled as
      // no answer.
      int status = 0;
      try
      {
        using (var cts = new CancellationTokenSource())
        {
          // A transport that ignores the token is abandoned all the same.
          var get = _transport.GetAsync(url, cts.Token);
          // Both tasks share one token. For example, a GET that needs 45 s loses to the 30 s
          // delay, so status stays 0.
          var winner = await Task.WhenAny(get, Task.Delay(RequestTimeout, cts.Token)).ConfigureAwait(false);
          // Cancelling ends whichever task lost: the pending delay when the GET won, or the
          // transport request when the timeout won.
          cts.Cancel();
          if (winner == get)
          {
            // Awaiting the finished GET rethrows its failure, which the catch below logs as a
            // failed check.
            status = (await get.ConfigureAwait(false)).StatusCode;
          }
        }
      }
      catch (Exception ex)
      {
        Log("License check failed: " + ex.Message);
      }

      // Only exactly 200 counts as Ok. The time is written in round-trip "o" form so that RecentOk
      // can parse it back with RoundtripKind.
      if (status == 200)
      {
        _store.Set(VerdictKey, LicenseVerdict.Ok.ToString());
        _store.Set(LastOkKey, _scheduler.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        SetVerdict(LicenseVerdict.Ok);
        return;
      }

      // These four statuses are a definite refusal: Revoked is stored and no retry is armed. The
      // old lastOk stays in the store, but RecentOk ignores it once the stored verdict is no
      // longer Ok.
      if (status == 401 || status == 403 || status == 404 || status == 410)
      {
        Log("License refused (HTTP " + status + ")");
        _store.Set(VerdictKey, LicenseVerdict.Revoked.ToString());
        SetVerdict(LicenseVerdict.Revoked);
        return;
      }

      // No answer: the last Ok decides, and the check is tried again.
      bool? recent = RecentOk();
      // Any other status, such as 500, lands here as well as 0. The store is not written, so a
      // stored Ok keeps counting from its old time: last Ok 3 days ago gives Ok, 8 days ago gives
      // Revoked, and no stored Ok gives Pending.
      Log("License server gave no answer" + (status != 0 ? " (HTTP " + status + ")" : string.Empty));
      SetVerdict(recent == null ? LicenseVerdict.Pending
                 : recent == true ? LicenseVerdict.Ok : LicenseVerdict.Revoked);
      // Only one retry is pending at a time. The scheduler forgets a one-shot timer before it
      // runs, so a retry that fails again can arm the next one, and retries repeat every 5 minutes
      // until the server answers.
      if (!_scheduler.IsRunning(RetryTimer))
      {
        _scheduler.Start(RetryTimer, RetryDelay, false, () => { var check = CheckAsync(); });
      }
    }

    /// <summary>
    /// The client stops both timers and then disposes the scheduler it was given, so that scheduler
    /// cannot be shared.
    /// </summary>
    public void Dispose()
    {
      _scheduler.Stop(CheckTimer);
      _scheduler.Stop(RetryTimer);
      _scheduler.Dispose();
    }

    // Null without a stored Ok; else whether it is under 7 days old.
    private bool? RecentOk()
    {
      DateTime lastOk;
      // Both conditions must hold: the stored verdict text equals "Ok" and lastOk parses. A
      // missing key fails the parse.
      if (_store.Get(VerdictKey) != LicenseVerdict.Ok.ToString() ||
          !DateTime.TryParse(_store.Get(LastOkKey), CultureInfo.InvariantCulture,
                             DateTimeStyles.RoundtripKind, out lastOk))
      {
        return null;
      }

      // The comparison is strict, so a last Ok exactly 7 days old already counts as expired.
      return _scheduler.UtcNow - lastOk.ToUniversalTime() < Grace;
    }

    private void SetVerdict(LicenseVerdict verdict)
    {
      lock (_lock)
      {
        // The compare and the assignment happen under one lock, so two racing checks with the same
        // result raise one event.
        if (_verdict == verdict) return;
        _verdict = verdict;
      }

      Log("License verdict: " + verdict);
      // Raised outside the lock, on the caller's thread, which may be a timer thread. Handlers can
      // therefore read Verdict without deadlocking.
      VerdictChanged?.Invoke();
    }

    private static string Escape(string value)
    {
      // Null becomes an empty parameter value rather than an exception.
      return Uri.EscapeDataString(value ?? string.Empty);
    }

    private void Log(string message)
    {
      _log?.Invoke(message);
    }
  }
}

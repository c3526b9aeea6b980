using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PellaDex.Setup.Infrastructure;

namespace PellaDex.Setup.Telemetry;

/// <summary>What the telemetry client reads from the host; <see cref="IsEnabled"/> is asked at every flush.</summary>
public sealed record HttpTelemetryDependencies(ISystemInfo Sys, IClock Clock, ILog Log, string Version, Func<bool> IsEnabled);

/// <summary>
/// Buffers each event and posts it as one JSON document at the next flush. Nothing is sent while telemetry is
/// off at that moment, and a failed post never reaches the user: it is counted, and logged once.
/// </summary>
public sealed class HttpTelemetryClient : ITelemetryClient
{
    public const string Endpoint = "https://telemetry.pelladex.example/v1/events";

    /// <summary>
    /// Web defaults serialize property names in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly IReadOnlyDictionary<string, object> NoProperties = new Dictionary<string, object>();

    private readonly HttpTelemetryDependencies _deps;
    private readonly HttpClient _http;
    private readonly string _installId;
    private readonly List<string> _buffered = new();
    private TelemetryRunContext _context = new();
    private int _sent;
    private int _unreachable;
    private int _warned;

    public HttpTelemetryClient(HttpTelemetryDependencies deps, HttpMessageHandler? handler)
    {
        _deps = deps;
        // The 10-second limit applies to each post. FlushAsync can stop waiting sooner than that.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(10);
        // Anonymous: the machine id itself never leaves the computer, only its hash.
        _installId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(deps.Sys.MachineGuid)));
    }

    public void SetRunContext(TelemetryRunContext context) => _context = context;

    public void Track(string eventName, IReadOnlyDictionary<string, object>? properties = null)
    {
        // Serialized now, so later changes to the caller's dictionary do not leak into this event.
        var json = JsonSerializer.Serialize(new TelemetryEvent(eventName, properties ?? NoProperties, _context,
            _deps.Version, _installId, DateTime.SpecifyKind(_deps.Clock.UtcNow, DateTimeKind.Utc)), Json);
        // Guarded by a lock because FlushAsync may empty the list from another thread.
        lock (_buffered) _buffered.Add(json);
    }

    public async Task FlushAsync(TimeSpan timeout)
    {
        string[] events;
        lock (_buffered)
        {
            // The buffer is taken and cleared under the lock. Events tracked while posting is in
            // progress wait for the next flush.
            events = _buffered.ToArray();
            _buffered.Clear();
        }
        // The choice saved by now decides: an install that turns telemetry off sends none of its events.
        if (events.Length == 0 || !IsEnabled()) return;
        // Task.Run keeps a post that starts synchronously from blocking the flush. Posts still
        // running at the timeout go on and may still change the counters afterwards.
        var pending = events.Select(json => Task.Run(() => PostAsync(json)));
        // WhenAny never throws, and the wait ends at the timeout even while posts still hang.
        await Task.WhenAny(Task.WhenAll(pending), Task.Delay(timeout)).ConfigureAwait(false);
    }

    public TelemetryStatus GetStatus()
    {
        var enabled = IsEnabled();
        // The counters are incremented from post threads, so they are read with Volatile.
        return new TelemetryStatus(enabled, Volatile.Read(ref _sent), Volatile.Read(ref _unreachable),
            enabled ? null : "turned off in settings");
    }

    /// <summary>Writes the one start-of-run line saying whether telemetry is on.</summary>
    public void LogStartupStatus()
    {
        var status = GetStatus();
        _deps.Log.Info(status.Enabled ? "Telemetry: enabled" : $"Telemetry: disabled ({status.DisabledReason})");
    }

    // An unreadable setting counts as "off": telemetry must never break the setup or send against the user's choice.
    private bool IsEnabled()
    {
        try { return _deps.IsEnabled(); }
        catch (Exception) { return false; }
    }

    private async Task PostAsync(string json)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(Endpoint, content).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                Interlocked.Increment(ref _sent);
                return;
            }

            // A non-success status is counted the same way as a network error.
            Unreachable($"the server answered {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Unreachable(ex.Message);
        }
    }

    private void Unreachable(string reason)
    {
        Interlocked.Increment(ref _unreachable);
        // Exchange lets exactly one failure write the warning, even when posts fail at the same
        // time.
        if (Interlocked.Exchange(ref _warned, 1) == 0)
            _deps.Log.Warn($"Telemetry could not be sent ({reason}). Setup goes on without it.");
    }

    private sealed record TelemetryEvent(string Name, IReadOnlyDictionary<string, object> Properties,
        TelemetryRunContext Context, string Version, string InstallId, DateTime Time);
}

/*
 * Passes the current UTC time and delays straight through to DateTime and Task.Delay.
 */
namespace PellaDex.Setup.Infrastructure;

/// <summary>The real clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;

    public Task DelayAsync(TimeSpan delay, CancellationToken ct = default) => Task.Delay(delay, ct);
}

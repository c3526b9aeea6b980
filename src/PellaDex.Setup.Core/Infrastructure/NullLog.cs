/*
 * Discards every message; Instance is one shared object for callers that need no log.
 */
namespace PellaDex.Setup.Infrastructure;

/// <summary>A log that writes nowhere.</summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message) { }
}

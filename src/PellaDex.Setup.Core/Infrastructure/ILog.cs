namespace PellaDex.Setup.Infrastructure;

/// <summary>A minimal logging seam.</summary>
public interface ILog
{
    /// <summary>
    /// Three levels only; there is no debug or trace level.
    /// </summary>
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

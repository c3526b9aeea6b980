namespace PellaDex.Setup.Operations;

/// <summary>
///     Run a process elevated with <paramref name="arguments" /> and wait, returning its exit code.
/// </summary>
public interface IElevatedProcessLauncher
{
    /// <summary>
    /// Arguments come as one string, so the caller must quote them.
    /// </summary>
    Task<int> LaunchAsync(
        string arguments,
        CancellationToken ct
    );
}

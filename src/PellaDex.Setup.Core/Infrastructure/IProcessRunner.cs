namespace PellaDex.Setup.Infrastructure;

/// <summary>The seam over launching OS binaries.</summary>
public interface IProcessRunner
{
    /// <summary>
    /// Arguments are passed as a list; options may be omitted as null.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        ProcessOptions? options = null,
        CancellationToken ct = default
    );
}

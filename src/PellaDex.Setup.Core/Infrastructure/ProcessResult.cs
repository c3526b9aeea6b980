namespace PellaDex.Setup.Infrastructure;

/// <summary>Exit code and the merged stdout/stderr of a finished process.</summary>
public sealed record ProcessResult(int ExitCode, string Output)
{
    /// <summary>
    /// -1 is also used for a program that could not start or was stopped after its timeout.
    /// </summary>
    public bool Success => ExitCode == 0;

    /// <summary>The output without leading and trailing white space.</summary>
    public string Trimmed => Output.Trim();
}

/// <summary>How <see cref="IProcessRunner"/> runs a process.</summary>
public sealed class ProcessOptions
{
    /// <summary>Called with every output line as it arrives.</summary>
    public Action<string>? OnLine { get; init; }

    /// <summary>The process tree is ended when it runs longer than this.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Start through the shell, without capturing output.</summary>
    public bool ShellExecute { get; init; }
}

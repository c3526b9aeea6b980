namespace PellaDex.Setup.Models;

/// <summary>A failure whose message is written for the user to read.</summary>
public sealed class SetupException : Exception
{
    /// <summary>
    /// Kind General, with no inner exception.
    /// </summary>
    public SetupException(string message)
        : this(SetupErrorKind.General, message, null)
    {
    }

    public SetupException(SetupErrorKind kind, string message, Exception? inner)
        : base(message, inner)
    {
        Kind = kind;
    }

    /// <summary>Why the setup failed, so the caller can decide what to do about it.</summary>
    public SetupErrorKind Kind { get; }
}

/// <summary>Outcome of testing PellaDex's SSH key against a Git host.</summary>
public sealed record SshTestResult(bool Success, string Message, string Output);

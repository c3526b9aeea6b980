namespace PellaDex.Setup.Models;

/// <summary>The six things the setup does, in the order it does them.</summary>
public enum SetupStep
{
    /// <summary>
    /// Members are in run order, so reordering them misstates the sequence the setup follows.
    /// </summary>
    CheckComputer,
    Docker,
    DownloadPellaDex,
    StartPellaDex,
    CopyRepositories,
    SshKey
}

/// <summary>State of a single progress row.</summary>
public enum StepState
{
    Pending,
    Running,
    /// <summary>Finished and fine.</summary>
    Done,
    /// <summary>Finished, but something deserves a look.</summary>
    Warning,
    Failed,
    Skipped
}

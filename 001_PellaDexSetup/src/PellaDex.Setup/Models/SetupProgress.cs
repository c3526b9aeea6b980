namespace PellaDex.Setup.Models;

/// <summary>Ordered steps of the PellaDex setup, with their button titles.</summary>
public enum SetupStep
{
  CheckComputer,
  Docker,
  DownloadPellaDex,
  StartPellaDex,
  CopyRepositories,
  SshKey
}

/// <summary>Lifecycle of a single step in the checklist.</summary>
public enum StepState
{
  Pending,
  InProgress,
  Success,
  Error
}

/// <summary>
/// A progress event emitted by the setup engine while it runs.
/// <see cref="Fraction"/> is optional.
/// </summary>
public sealed record SetupProgress(SetupStep Step, StepState State, string Message, double? Fraction = null)
{
  /// <summary>Friendly title shown for each checklist step.</summary>
  public static string Title(SetupStep step) => step switch
  {
    SetupStep.CheckComputer => "Check your computer",
    SetupStep.Docker => "Docker",
    SetupStep.DownloadPellaDex => "Download PellaDex",
    SetupStep.StartPellaDex => "Start PellaDex",
    SetupStep.CopyRepositories => "Copy your repositories",
    SetupStep.SshKey => "Set up the SSH key",
    _ => step.ToString()
  };
}

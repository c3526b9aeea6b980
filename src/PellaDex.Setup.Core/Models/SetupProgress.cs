namespace PellaDex.Setup.Models;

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

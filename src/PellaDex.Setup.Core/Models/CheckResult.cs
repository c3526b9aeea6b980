namespace PellaDex.Setup.Models;

/// <summary>A single check/finding surfaced during setup.</summary>
public sealed record CheckResult(string Id, CheckSeverity Severity, string Message, bool UserCanOverride = false);

/// <summary>Snapshot of any artifacts left behind by a previous install installed by this app.</summary>
public sealed record ExistingInstall(
  bool Container,
  bool Volume,
  bool Image,
  int? RunningPort = null)
{
  /// <summary>
  /// RunningPort is left out, because a port can only exist together with a container.
  /// </summary>
  public bool Any => Container || Volume || Image;

  /// <summary>
  /// A shared instance is fine here because the record is immutable.
  /// </summary>
  public static readonly ExistingInstall None = new(false, false, false);
}

/// <summary>What can be removed, given what was installed by this app.</summary>
public sealed record UninstallAvailability
{
  /// <summary>
  /// Explicit constructor so that CanRemoveContainers can default to true. The parameter names
  /// match the properties, so named arguments read the same as property names.
  /// </summary>
  public UninstallAvailability(bool CanRemovePellaDex,
                        bool CanRemoveDockerDesktop,
                        int OtherContainerCount,
                        string Message,
                        bool CanRemoveContainers = true)
  {
    this.CanRemovePellaDex = CanRemovePellaDex;
    this.CanRemoveDockerDesktop = CanRemoveDockerDesktop;
    this.OtherContainerCount = OtherContainerCount;
    this.Message = Message;
    this.CanRemoveContainers = CanRemoveContainers;
  }

  public bool CanRemovePellaDex { get; init; }
  public bool CanRemoveDockerDesktop { get; init; }
  public int OtherContainerCount { get; init; }
  public string Message { get; init; }

  /// <summary>
  /// False when the Docker resources can't be removed from this context.
  /// </summary>
  public bool CanRemoveContainers { get; init; }

  /// <summary>
  /// Same order as the constructor, so positional deconstruction mirrors construction.
  /// </summary>
  public void Deconstruct(out bool CanRemovePellaDex,
                          out bool CanRemoveDockerDesktop,
                          out int OtherContainerCount,
                          out string Message,
                          out bool CanRemoveContainers)
  {
    CanRemovePellaDex = this.CanRemovePellaDex;
    CanRemoveDockerDesktop = this.CanRemoveDockerDesktop;
    OtherContainerCount = this.OtherContainerCount;
    Message = this.Message;
    CanRemoveContainers = this.CanRemoveContainers;
  }
}

/// <summary>What the user selected on the Uninstall page.</summary>
public sealed record UninstallSelection(bool RemovePellaDex,
                                bool RemoveData,
                                bool RemoveDockerDesktop);

/// <summary>A progress event emitted by the uninstaller while it runs.</summary>
public sealed record UninstallProgress(UninstallStep Step, StepState State, string Message)
{
  /// <summary>
  /// A step with no title falls back to its enum name.
  /// </summary>
  public static string Title(UninstallStep step) => step switch
  {
    UninstallStep.PellaDexContainers => "PellaDex container and images",
    UninstallStep.PellaDexData => "PellaDex Docker volume (pelladex) and %ProgramData%\\PellaDex",
    UninstallStep.DockerDesktop => "Docker Desktop (all Docker data on this computer)",
    _ => step.ToString()
  };
}

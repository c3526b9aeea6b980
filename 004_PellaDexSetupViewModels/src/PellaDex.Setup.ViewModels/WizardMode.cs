namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// What this wizard run is for.
/// </summary>
public enum WizardMode
{
    Install,
    Reconfigure,
    CleanReinstall,
    Resume
}

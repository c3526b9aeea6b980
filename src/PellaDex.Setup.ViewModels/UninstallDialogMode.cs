/*
 * Enums for where the uninstall dialog runs and how it ended.
 */
namespace PellaDex.Setup.ViewModels;

public enum UninstallDialogMode
{
    InApp,
    MsiInteractive
}

public enum UninstallDialogResult
{
    None = 0,
    RemovedOptionalComponents = 1,
    SkippedOptionalCleanup = 2,
    AbortedUninstall = 3
}

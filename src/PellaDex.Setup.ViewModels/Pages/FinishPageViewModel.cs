/*
 * Presents the outcome of a finished setup: the address PellaDex runs at, copied repositories,
 * warnings and where repository clones live. Everything shown comes from the SetupResult passed
 * in. The commands hand off to the workflow to open PellaDex, or to the UI services to close the
 * app or open the clones folder. The footer button and the folder command both depend on
 * HasRepositoryHostRoot, so the folder action appears only when a host path is known.
 */
using System.Windows.Input;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class FinishPageViewModel : PageViewModel
{
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;

    public FinishPageViewModel(ISetupWorkflow workflow, IUiServices ui, SetupResult result)
    {
        _workflow = workflow;
        _ui = ui;
        Result = result;

        OpenCommand = new RelayCommand(() => _workflow.OpenPellaDex());
        CloseCommand = new RelayCommand(() => _ui.CloseApp());
        // The can-execute check reuses HasRepositoryHostRoot, the same rule that decides whether
        // the footer button is shown.
        OpenRepositoryHostFolderCommand = new RelayCommand(OpenRepositoryHostFolder, () => HasRepositoryHostRoot);
    }

    // Only reached when HasRepositoryHostRoot is true, which already guarantees the host root is non-empty.
    private void OpenRepositoryHostFolder()
    {
        var hostPath = Result.LocalClonesHostPath;
        if (string.IsNullOrEmpty(hostPath)) return;

        // Trailing slashes and backslashes are trimmed first, so a path that ends in a separator
        // is opened without it.
        _ui.OpenFolder(hostPath.TrimEnd('\\', '/'));
    }

    public override string Title => "PellaDex is ready";
    public override string Subtitle => "PellaDex is running at " + Result.OpenUrl;
    public override string NextText => "Close";
    public override bool ShowBack => false;
    public override bool ShowNext => false;

    public SetupResult Result { get; }
    public bool HasRepositories => Result.CopiedRepositories.Count > 0;
    public bool HasWarnings => Result.Warnings.Count > 0;
    public string RepositoryHint => "Use these paths when you add projects in PellaDex:";

    /// <summary>Always the path PellaDex sees, regardless of the host mapping.</summary>
    public string RepositoryRootDocker => "/pelladex/local_clones/";

    /// <summary>
    /// Folder on this machine that matches <see cref="RepositoryRootDocker"/>, or null if it is not known.
    /// </summary>
    public string? RepositoryHostRoot => Result.LocalClonesHostPath;
    public bool HasRepositoryHostRoot => !string.IsNullOrEmpty(RepositoryHostRoot);
    /// <summary>
    /// The opposite of HasRepositoryHostRoot: true when the host path is null or empty, so only the
    /// container path can be offered.
    /// </summary>
    public bool ShowRepositoryHostFallback => !HasRepositoryHostRoot;

    public override bool ShowFooterButton => HasRepositoryHostRoot;
    public override string FooterButtonText => "Open folder";
    public override string? FooterButtonToolTip => RepositoryHostRoot;
    public override ICommand? FooterButtonCommand => OpenRepositoryHostFolderCommand;

    public RelayCommand OpenCommand { get; }
    public RelayCommand OpenRepositoryHostFolderCommand { get; }
    public RelayCommand CloseCommand { get; }
}

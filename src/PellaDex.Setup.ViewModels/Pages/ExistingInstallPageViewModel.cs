/*
 * Asks whether to keep or wipe an installation found earlier and records the choice in the shared
 * wizard state. The subtitle lists the parts flagged in _state.Existing, IsKeepData and IsClean
 * act as a pair of radio options over one flag, and choosing the wipe blocks Next until the
 * confirmation text matches. OnLeave stores the result as the install kind.
 */
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class ExistingInstallPageViewModel : PageViewModel
{
    private readonly WizardState _state;
    private bool _clean;
    private string _confirm = "";

    public ExistingInstallPageViewModel(WizardState state) => _state = state;

    public override string Title => "PellaDex is already on this computer";

    public override string Subtitle
    {
        get
        {
            var found = new List<string>();
            if (_state.Existing.Container) found.Add("the container");
            if (_state.Existing.Volume) found.Add("your data");
            if (_state.Existing.Image) found.Add("the downloaded image");
            // Example: container and data found gives "We found the container, your data. What
            // would you like to do?"; nothing flagged falls back to "an earlier installation".
            return "We found " + (found.Count == 0 ? "an earlier installation" : string.Join(", ", found)) + ". What would you like to do?";
        }
    }

    public string KeepDataText => "Keep my data";
    public string KeepDataHelp => "Start the existing PellaDex. Your projects and analysis results stay as they are.";
    public string CleanText => "Start from scratch";
    public string CleanHelp => "Delete the container, the image and all PellaDex data, then install again. Your own repositories on this computer are not touched. We make no backup.";
    public string ConfirmLabel => "Type DELETE to confirm";

    public bool IsKeepData { get => !_clean; set { if (value) IsClean = false; } }
    public bool IsClean { get => _clean; set { if (!Set(ref _clean, value)) return; OnPropertyChanged(nameof(IsKeepData)); RaiseCanGoNext(); } }
    public string ConfirmText { get => _confirm; set { if (Set(ref _confirm, value)) RaiseCanGoNext(); } }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "delete" does not enable Next.
    /// </summary>
    public override bool CanGoNext => !_clean || string.Equals(_confirm, "DELETE", StringComparison.Ordinal);

    public override void OnLeave() => _state.Kind = _clean ? InstallKind.Clean : InstallKind.KeepData;
}

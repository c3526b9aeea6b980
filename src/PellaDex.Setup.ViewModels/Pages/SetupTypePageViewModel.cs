using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// How much the wizard should ask the user about.
///
/// Express: use the recommended settings.
/// Custom: choose the port, time zone, Git access, database and other settings.
/// </summary>
public enum SetupType
{
    Express,
    Custom
}

public sealed class SetupTypePageViewModel : PageViewModel
{
    private readonly WizardState _state;

    public SetupTypePageViewModel(WizardState state)
    {
        _state = state;
    }

    public override string Title => "How do you want to set up?";

    public string ExpressText => "Recommended";
    public string ExpressHelp => "Use recommended settings. Nothing else to configure.";

    public string CustomText => "Advanced";
    public string CustomHelp => "Choose the port, time zone, Git access, database and other settings.";

    public bool IsExpress
    {
        get => _state.Type == SetupType.Express;
        set
        {
            // Writing false never changes the type, so deselecting one option cannot leave neither
            // selected.
            if (!value) return;
            SetType(SetupType.Express);
        }
    }

    public bool IsCustom
    {
        get => _state.Type == SetupType.Custom;
        set
        {
            if (!value) return;
            SetType(SetupType.Custom);
        }
    }

    private void SetType(SetupType type)
    {
        _state.Type = type;
        // Both flags come from the one stored type, so both must be raised or the other option
        // shows a stale state.
        OnPropertyChanged(nameof(IsExpress));
        OnPropertyChanged(nameof(IsCustom));
    }
}

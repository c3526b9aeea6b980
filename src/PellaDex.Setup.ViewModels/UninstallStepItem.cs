using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels;

/// <summary>One row of the uninstall checklist.</summary>
public sealed class UninstallStepItem : ObservableObject
{
    private StepState _state;
    private string _message = "";

    public UninstallStepItem(UninstallStep step) => Step = step;

    public UninstallStep Step { get; }
    public string Title => UninstallProgress.Title(Step);

    public StepState State
    {
        get => _state;
        set
        {
            // Set returns false when the value is unchanged, so the derived flags are raised only
            // on a real state change.
            if (!Set(ref _state, value)) return;
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(IsFailed));
            OnPropertyChanged(nameof(IsPending));
        }
    }

    public string Message { get => _message; set => Set(ref _message, value); }

    public bool IsRunning => _state == StepState.Running;
    /// <summary>
    /// Skipped and Warning count as done, so those rows show as finished rather than pending or
    /// failed.
    /// </summary>
    public bool IsDone => _state is StepState.Done or StepState.Skipped or StepState.Warning;
    public bool IsFailed => _state == StepState.Failed;
    public bool IsPending => _state == StepState.Pending;
}

/*
 * Runs the uninstall dialog. InitializeAsync loads what the workflow reports it can remove, then
 * enables the checkboxes and the Remove command. The three Remove* flags keep each other
 * consistent as the user toggles them. RemoveAsync asks for confirmation, builds one step row per
 * selected component, and calls the workflow with a progress reporter that updates those rows on
 * the UI thread. The Result it leaves behind, together with the dialog mode, tells the caller
 * whether the uninstall went ahead, skipped cleanup or was aborted; CloseRequested asks the view
 * to close.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels;

public sealed class UninstallViewModel : ObservableObject
{
    private bool _removePellaDex = true;
    private bool _removeData;
    private bool _removeDockerDesktop;
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private readonly UninstallDialogMode _mode;
    private bool _busy;
    private bool _loaded;
    private bool _hasError;
    private string _message = "";
    private string _activityDetails = "";
    /// <summary>
    /// Placeholder shown until InitializeAsync replaces it; its last argument is
    /// CanRemoveContainers, so container removal starts out reported as available.
    /// </summary>
    private UninstallAvailability _availability =
        new(false, false, 0, "Checking Docker containers.", true);
    /// <summary>
    /// Rebuilt by RebuildSteps at the start of each removal, so progress reports can only update
    /// components the user selected.
    /// </summary>
    public ObservableCollection<UninstallStepItem> Steps { get; } = new();

    public UninstallViewModel(
        ISetupWorkflow workflow,
        IUiServices ui,
        UninstallDialogMode mode = UninstallDialogMode.InApp)
    {
        _workflow = workflow;
        _ui = ui;
        _mode = mode;
        RemoveCommand = new AsyncCommand(RemoveAsync, CanRemove);
        CancelCommand = new RelayCommand(Cancel, () => CanCancel && IsInApp);
        ContinueWithoutRemovingCommand = new RelayCommand(ContinueWithoutRemoving, () => CanContinueWithoutRemoving);
    }

    public bool IsMsiInteractive => _mode == UninstallDialogMode.MsiInteractive;
    public bool IsInApp => _mode == UninstallDialogMode.InApp;

    public UninstallAvailability Availability
    {
        get => _availability;
        private set
        {
            // Set returns false when the value did not change, which skips the dependent
            // notifications.
            if (!Set(ref _availability, value)) return;
            OnPropertyChanged(nameof(CanRemoveDockerDesktop));
            OnPropertyChanged(nameof(CanRemoveContainers));
            OnPropertyChanged(nameof(CanSelectComponents));
            RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    public bool RemovePellaDex
    {
        get => _removePellaDex;
        set
        {
            if (!Set(ref _removePellaDex, value)) return;
            // Clearing PellaDex also clears data and Docker Desktop.
            if (!value)
            {
                RemoveData = false;
                RemoveDockerDesktop = false;
            }

            RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    public bool RemoveData
    {
        get => _removeData;
        set
        {
            if (!Set(ref _removeData, value)) return;
            // Docker Desktop removal needs data removal, so unticking data also unticks Docker
            // Desktop.
            if (!value && RemoveDockerDesktop) RemoveDockerDesktop = false;
            RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    public bool RemoveDockerDesktop
    {
        get => _removeDockerDesktop;
        set
        {
            if (!Set(ref _removeDockerDesktop, value)) return;
            // Ticking Docker Desktop forces the other two on, so it is never removed on its own.
            if (value)
            {
                RemovePellaDex = true;
                RemoveData = true;
            }

            RemoveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// These read _loaded, which has no change notification of its own. InitializeAsync and the
    /// Availability and IsBusy setters raise these three by hand.
    /// </summary>
    public bool CanRemoveDockerDesktop => _loaded && Availability.CanRemoveDockerDesktop && !_busy;
    public bool CanRemoveContainers => _loaded && Availability.CanRemoveContainers && !_busy;
    public bool CanSelectComponents => _loaded && Availability.CanRemovePellaDex && !_busy;

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            OnPropertyChanged(nameof(CanRemoveDockerDesktop));
            OnPropertyChanged(nameof(CanRemoveContainers));
            OnPropertyChanged(nameof(CanSelectComponents));
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged(nameof(CanContinueWithoutRemoving));
            RemoveCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            ContinueWithoutRemovingCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanCancel => !_busy;
    public bool CanContinueWithoutRemoving => IsMsiInteractive && !_busy;

    public bool HasError
    {
        get => _hasError;
        private set => Set(ref _hasError, value);
    }

    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    public string ActivityDetails
    {
        get => _activityDetails;
        private set => Set(ref _activityDetails, value);
    }

    public UninstallDialogResult Result { get; private set; }

    public bool AbortsMsiUninstall => Result == UninstallDialogResult.AbortedUninstall;

    public AsyncCommand RemoveCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ContinueWithoutRemovingCommand { get; }
    public event EventHandler? CloseRequested;

    public void TrySkipOptionalCleanupOnClose()
    {
        // Closing an MSI-mode dialog without choosing counts as skipping the optional cleanup, not
        // as aborting the uninstall. This does not apply while a removal is running or after a
        // result is set.
        if (IsMsiInteractive && !IsBusy && Result == UninstallDialogResult.None)
            Result = UninstallDialogResult.SkippedOptionalCleanup;
    }

    public async Task InitializeAsync()
    {
        try
        {
            Availability = await _workflow.GetUninstallAvailabilityAsync()
                .ConfigureAwait(true);
            // When containers cannot be removed, PellaDex is unticked, and its setter also clears
            // data and Docker Desktop.
            if (!Availability.CanRemoveContainers && RemovePellaDex)
                RemovePellaDex = false;
        }
        catch (SetupException ex)
        {
            // A detection failure shows its message in place of the availability text and reports
            // containers as not removable. The current checkbox values are left as they are.
            Availability = new UninstallAvailability(false, false, 0, ex.Message, CanRemoveContainers: false);
        }

        // Runs after success or a SetupException, so the dialog always leaves the loading state.
        // Any other exception propagates and leaves it disabled.
        _loaded = true;
        OnPropertyChanged(nameof(CanRemoveDockerDesktop));
        OnPropertyChanged(nameof(CanRemoveContainers));
        OnPropertyChanged(nameof(CanSelectComponents));
        RemoveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Needs loaded, idle, PellaDex removable and at least one box ticked. Docker Desktop adds a
    /// stricter rule: availability must allow it and both other boxes must be ticked. Example: only
    /// Docker and PellaDex ticked gives false until data is ticked.
    /// </summary>
    private bool CanRemove() => _loaded && !_busy && Availability.CanRemovePellaDex &&
                                (RemovePellaDex || RemoveData || RemoveDockerDesktop) &&
                                (!RemoveDockerDesktop ||
                                 Availability.CanRemoveDockerDesktop && RemovePellaDex && RemoveData);

    private void RebuildSteps()
    {
        Steps.Clear();
        if (RemovePellaDex) Steps.Add(new UninstallStepItem(UninstallStep.PellaDexContainers));
        if (RemoveData) Steps.Add(new UninstallStepItem(UninstallStep.PellaDexData));
        if (RemoveDockerDesktop) Steps.Add(new UninstallStepItem(UninstallStep.DockerDesktop));
    }

    private async Task RemoveAsync()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (RemovePellaDex) parts.Add("the PellaDex container and images");
        if (RemoveData)
            parts.Add("the PellaDex Docker volume (pelladex) and settings/logs in %ProgramData%\\PellaDex");
        if (RemoveDockerDesktop) parts.Add("Docker Desktop");
        // The confirmation text lists only the ticked components, and adds this warning when
        // Docker Desktop is among them.
        string dockerWarning = RemoveDockerDesktop
            ? " Docker Desktop uninstall removes every Docker container, image, and volume on this computer."
            : "";
        bool confirmed = await _ui.ConfirmAsync(
            "Confirm uninstall",
            "Remove " + string.Join(", ", parts) + "?" + dockerWarning,
            "Remove",
            "Cancel").ConfigureAwait(true);
        // Declining leaves every flag, message and step untouched.
        if (!confirmed) return;

        ActivityDetails = RemoveDockerDesktop
            ? "Removing PellaDex and its data, then uninstalling Docker Desktop."
            : RemoveData
                ? "Removing the PellaDex container, images, data, settings, and logs."
                : "Removing the PellaDex container and images. Your data is being kept.";
        Message = "";
        HasError = false;
        // Steps are rebuilt before IsBusy is set and before the workflow runs, so the first
        // progress report finds its row.
        RebuildSteps();
        IsBusy = true;
        bool completed = false;
        try
        {
            // Created here after the awaits above resumed on the captured context, so it picks up
            // the UI SynchronizationContext.
            var reporter = new UninstallProgressReporter(this);
            await _workflow.UninstallAsync(
                new UninstallSelection(RemovePellaDex, RemoveData, RemoveDockerDesktop),
                reporter)
                .ConfigureAwait(true);
            Message = "Selected components were removed.";
            Result = UninstallDialogResult.RemovedOptionalComponents;
            completed = true;
        }
        catch (SetupException ex)
        {
            Message = ex.Message;
            HasError = true;
            // Only the step that was running when the exception arrived is marked failed. Later
            // steps keep their state.
            foreach (var step in Steps.Where(static s => s.IsRunning))
                step.State = StepState.Failed;
        }
        finally
        {
            // After success, any selected step the workflow never reported as done is shown as
            // skipped.
            if (completed)
                foreach (var step in Steps.Where(static s => !s.IsFailed && !s.IsDone))
                    step.State = StepState.Skipped;

            // Runs in finally, so the checkboxes and commands are re-enabled even after a failure.
            IsBusy = false;
        }

        // The dialog closes only on success. After a SetupException it stays open with the error
        // shown.
        if (completed)
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private sealed class UninstallProgressReporter : IProgress<UninstallProgress>
    {
        private readonly UninstallViewModel _vm;
        private readonly System.Threading.SynchronizationContext? _ui;

        public UninstallProgressReporter(UninstallViewModel vm)
        {
            _vm = vm;
            _ui = System.Threading.SynchronizationContext.Current;
        }

        /// <summary>
        /// Without a captured context the update runs on the caller's thread. Otherwise Send blocks
        /// the reporting thread until the UI thread has applied the update.
        /// </summary>
        public void Report(UninstallProgress value)
        {
            if (_ui == null)
            {
                _vm.OnProgress(value);
                return;
            }

            _ui.Send(_ => _vm.OnProgress(value), null);
        }
    }

    private void OnProgress(UninstallProgress p)
    {
        var step = Steps.FirstOrDefault(s => s.Step == p.Step);
        // Reports for components that were not selected have no row and are ignored.
        if (step == null) return;
        step.State = p.State;
        step.Message = p.Message;
        // The running step's message replaces the summary line, so the summary follows the current
        // work.
        if (p.State == StepState.Running) ActivityDetails = p.Message;
    }

    private void ContinueWithoutRemoving()
    {
        Result = UninstallDialogResult.SkippedOptionalCleanup;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reachable only in in-app mode, through CancelCommand. Its result sets AbortsMsiUninstall.
    /// </summary>
    private void Cancel()
    {
        Result = UninstallDialogResult.AbortedUninstall;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}

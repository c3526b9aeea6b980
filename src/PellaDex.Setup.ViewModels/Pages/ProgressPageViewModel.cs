/*
 * Runs the installation and mirrors its progress as a list of steps, an overall fraction, a status
 * line and, on failure, an error with hints. StartAsync builds the step list from the current
 * config and hands a SetupRequest and a progress sink to the workflow. Success and
 * restart-required go to callbacks supplied by the caller. Cancellation and the listed errors
 * leave the page in a failed state that RetryCommand can run again. Progress reports are
 * marshalled to the captured context and update the matching StepItem, and the cancellation source
 * is replaced on each run.
 */
using System.Collections.ObjectModel;
using System.Linq;
using PellaDex.Setup.Diagnostics;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// Bindable state of one step; a change to State also raises the four derived flags so bindings on
/// them refresh.
/// </summary>
public sealed class StepItem : ObservableObject
{
    public StepItem(SetupStep step) => Step = step;

    public SetupStep Step { get; }
    public string Title => SetupProgress.Title(Step);

    private StepState _state;
    public StepState State
    {
        get => _state;
        set
        {
            if (Set(ref _state, value))
            {
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(IsFailed));
                OnPropertyChanged(nameof(IsPending));
            }
        }
    }

    private string _message = "";
    public string Message { get => _message; set => Set(ref _message, value); }

    private double? _fraction;
    public double? Fraction { get => _fraction; set { if (Set(ref _fraction, value)) OnPropertyChanged(nameof(IsIndeterminate)); } }

    public bool IsIndeterminate => _fraction is null;
    public bool IsRunning => _state == StepState.Running;
    /// <summary>
    /// Skipped and Warning count as done, so they advance the overall fraction and are listed as
    /// finished in the cancel message.
    /// </summary>
    public bool IsDone => _state is StepState.Done or StepState.Skipped or StepState.Warning;
    public bool IsFailed => _state == StepState.Failed;
    public bool IsPending => _state == StepState.Pending;
}

/// <summary>Installs PellaDex and reports every step.</summary>
public sealed class ProgressPageViewModel : PageViewModel, System.IDisposable
{
    private readonly WizardState _state;
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private readonly System.Action<SetupResult> _onSuccess;
    private readonly System.Action<string> _onRestart;

    private System.Threading.CancellationTokenSource? _cts;
    private bool _running;
    private bool _failed;
    private bool _cancelling;
    private bool _dockerStepBusy;
    private double _overall;
    private string _status = "Getting ready";
    private string _error = "";
    private string _diagnosticsPath = "";
    private string _lastOutput = "";

    public ObservableCollection<StepItem> Steps { get; } = [];
    public ObservableCollection<string> Hints { get; } = [];

    public ProgressPageViewModel(WizardState state, ISetupWorkflow workflow, IUiServices ui,
        System.Action<SetupResult> onSuccess, System.Action<string> onRestart)
    {
        _state = state;
        _workflow = workflow;
        _ui = ui;
        _onSuccess = onSuccess;
        _onRestart = onRestart;

        // The button stays disabled while the Docker step is running.
        CancelCommand = new RelayCommand(Cancel, () => _running && !_cancelling && !_dockerStepBusy);
        // Retry is enabled only after a failure, and StartAsync itself ignores calls while a run
        // is active.
        RetryCommand = new AsyncCommand(StartAsync, () => _failed);
        SaveDiagnosticsCommand = new AsyncCommand(SaveDiagnosticsAsync);
        OpenTicketCommand = new RelayCommand(() => _ui.OpenUrl("https://supporthub.example/kb-tickets/new"));

        RebuildSteps();
    }

    public override string Title => _failed ? "Setup did not finish" : "Installing PellaDex";
    public override bool ShowBack => false;
    public override bool ShowNext => false;

    public RelayCommand CancelCommand { get; }
    public AsyncCommand RetryCommand { get; }
    public AsyncCommand SaveDiagnosticsCommand { get; }
    public RelayCommand OpenTicketCommand { get; }

    public bool IsRunning
    {
        get => _running;
        private set { if (Set(ref _running, value)) CancelCommand.RaiseCanExecuteChanged(); }
    }

    public bool Failed
    {
        get => _failed;
        private set { if (Set(ref _failed, value)) { OnPropertyChanged(nameof(Title)); RetryCommand.RaiseCanExecuteChanged(); } }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }
    public string ErrorMessage { get => _error; private set => Set(ref _error, value); }
    public double OverallFraction { get => _overall; private set => Set(ref _overall, value); }
    public string DiagnosticsPath { get => _diagnosticsPath; private set => Set(ref _diagnosticsPath, value); }

    public override System.Threading.Tasks.Task OnEnterAsync() =>
        !IsRunning ? StartAsync() : System.Threading.Tasks.Task.CompletedTask;

    private static System.Collections.Generic.IEnumerable<SetupStep> VisibleSteps(SetupConfig config)
    {
        // Steps follow the enum's order. Copying repositories is left out when none are chosen,
        // and the SSH key step is left out when it is turned off. Progress for a left-out step is
        // dropped in OnProgress.
        foreach (var step in System.Enum.GetValues<SetupStep>())
        {
            if (step == SetupStep.CopyRepositories && config.LocalReposToCopy.Count == 0) continue;
            if (step == SetupStep.SshKey && !config.SetupSshKey) continue;
            yield return step;
        }
    }

    private void RebuildSteps()
    {
        Steps.Clear();
        foreach (var step in VisibleSteps(_state.Config))
            Steps.Add(new StepItem(step));
    }

    public async System.Threading.Tasks.Task StartAsync()
    {
        // _running is set before the first await, so a second call made while a run is active
        // returns here.
        if (_running) return;

        IsRunning = true;
        // Each run gets a fresh cancellation source, and the flags from the last run are reset so
        // Cancel can be used again.
        _cts?.Dispose();
        _cts = new System.Threading.CancellationTokenSource();
        _cancelling = false;
        _dockerStepBusy = false;
        Failed = false;
        ErrorMessage = "";
        Hints.Clear();

        // The list is rebuilt from the config so it matches any change since the last run, and
        // then every item is reset to pending.
        RebuildSteps();
        foreach (var item in Steps)
        {
            item.State = StepState.Pending;
            item.Message = "";
            item.Fraction = null;
        }
        Status = "Getting ready";

        var progress = CreateInstallProgress();

        try
        {
            var request = new SetupRequest
            {
                Config = _state.Config,
                Kind = _state.Kind,
                SetupType = _state.Type == SetupType.Custom ? "custom" : "express"
            };

            // ConfigureAwait(true) resumes on the captured context, so the state changes and
            // callbacks below run where the bindings live. The resume flag is true only when the
            // wizard is in resume mode.
            var result = await _workflow.InstallAsync(request, progress, name => ConfirmReplaceAsync(_ui, name), _state.Mode == WizardMode.Resume, _cts.Token)
                .ConfigureAwait(true);

            IsRunning = false;
            _onSuccess(result);
        }
        catch (System.OperationCanceledException)
        {
            IsRunning = false;
            // Cancellation ends as a failure whose message lists the steps that had already
            // finished, so Retry is offered.
            Fail(CancelMessage());
        }
        catch (SetupException ex) when (ex.Kind == SetupErrorKind.RestartRequired)
        {
            IsRunning = false;
            // A required restart is not a failure: Failed stays false and the message goes to the
            // restart callback.
            _onRestart(ex.Message);
        }
        catch (System.Exception ex) when (
            ex is SetupException or System.IO.IOException or System.UnauthorizedAccessException
            or System.InvalidOperationException or System.Text.Json.JsonException)
        {
            IsRunning = false;
            // Only these exception types are shown as an on-page error with hints.
            Fail(ex.Message);
        }
    }

    internal static System.Threading.Tasks.Task<bool> ConfirmReplaceAsync(IUiServices ui, string name) =>
        ui.ConfirmAsync("Repository already in PellaDex", "'" + name + "' is already in PellaDex. Replace it with a fresh copy?",
            "Replace", "Keep the existing copy");

    private string CancelMessage()
    {
        // The titles of finished steps are joined with ", " and passed to
        // Text.ProgressCancelledPartial. If no step finished, the fixed message is used instead.
        var done = Steps.Where(s => s.IsDone).Select(s => s.Title).ToList();
        return done.Count > 0
            ? Text.ProgressCancelledPartial(string.Join(", ", done))
            : "Setup was cancelled before any steps finished. You can start again.";
    }

    // Progress may be reported from a background thread, so it hops back to the UI thread
    // before the page updates its bindings.
    private System.IProgress<SetupProgress> CreateInstallProgress() => new InstallProgress(this);

    private sealed class InstallProgress(ProgressPageViewModel page) : System.IProgress<SetupProgress>
    {
        /// <summary>
        /// The context is captured when the sink is built, which StartAsync does before it awaits,
        /// so the sink holds the context of StartAsync's caller.
        /// </summary>
        private readonly System.Threading.SynchronizationContext? _ui = System.Threading.SynchronizationContext.Current;

        public void Report(SetupProgress value)
        {
            if (_ui is null) page.OnProgress(value);
            else _ui.Send(_ => page.OnProgress(value), null);
        }
    }

    private void OnProgress(SetupProgress p)
    {
        var item = Steps.FirstOrDefault(s => s.Step == p.Step);
        if (item is null) return;

        item.State = p.State;
        item.Message = p.Message;
        item.Fraction = p.Fraction;

        // Cancel stays off while Docker is being installed.
        if (p.Step == SetupStep.Docker) _dockerStepBusy = p.State == StepState.Running;

        Status = p.Message;
        _lastOutput = p.Message;

        var done = Steps.Count(s => s.IsDone);
        // Each finished step counts as one, and the running step adds its fraction. For example, 2
        // done of 5 with the running step at 0.5 gives (2 + 0.5) / 5 = 0.5. Steps is not empty
        // here, because a matching item was found.
        OverallFraction = (done + (item.IsRunning ? p.Fraction ?? 0 : 0)) / Steps.Count;
        CancelCommand.RaiseCanExecuteChanged();
    }

    private void Fail(string message)
    {
        ErrorMessage = message;
        // Any step still running is marked failed, so the failure shows on the step where it
        // happened.
        foreach (var item in Steps.Where(s => s.IsRunning))
            item.State = StepState.Failed;

        Hints.Clear();
        foreach (var hint in KnownIssueHints.Analyze(message, null))
            Hints.Add(hint);

        // Set last, so that Title and RetryCommand update only after the error and the hints are
        // in place.
        Failed = true;
    }

    private void Cancel()
    {
        // _cancelling disables the button at once. The run stops only when the workflow observes
        // the token and throws, which ends in the cancelled branch of StartAsync.
        _cancelling = true;
        Status = "Cancelling";
        _cts?.Cancel();
        CancelCommand.RaiseCanExecuteChanged();
    }

    private async System.Threading.Tasks.Task SaveDiagnosticsAsync()
    {
        var output = _lastOutput + System.Environment.NewLine + ErrorMessage;
        DiagnosticsPath = await _workflow.CollectDiagnosticsAsync(output, System.Threading.CancellationToken.None).ConfigureAwait(true);
        // The folder holding the saved file is opened; when GetDirectoryName yields null, the path
        // itself is used.
        _ui.OpenFolder(System.IO.Path.GetDirectoryName(DiagnosticsPath) ?? DiagnosticsPath);
    }

    public void Dispose() => _cts?.Dispose();
}

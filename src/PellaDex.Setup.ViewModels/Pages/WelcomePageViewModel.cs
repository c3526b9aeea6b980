/*
 * Runs host prerequisite checks and a background probe for an installed Docker Desktop on a wizard
 * page with Back hidden, and gates Next on both. BeginStartup or OnEnterAsync start the probe;
 * DetectDockerAsync cancels any earlier probe through the shared CancellationTokenSource, runs the
 * check on the thread pool, stores the result in _dockerInstalled and _dockerDetectionComplete,
 * and updates visible state only while the page is active. A result that lands while the page is
 * inactive is applied by SetActive or OnEnterAsync on return, and a Refresh while inactive is
 * deferred through _rerunDockerOnActivate. State changes that feed CanGoNext are logged by
 * LogNextState.
 */
using System.Collections.ObjectModel;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class WelcomePageViewModel : PageViewModel, IDisposable
{
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private readonly ILog _log;
    private bool _dockerAccepted;
    private bool _overrideAccepted;
    private bool _showDockerTerms;
    private bool _isDetectingDocker;
    private bool _isActive;
    private bool _dockerInstalled;
    private bool _dockerDetectionComplete;
    /// <summary>
    /// Owned here: replaced by each probe and cancelled by the next probe or by Dispose, which
    /// marks the earlier result stale.
    /// </summary>
    private CancellationTokenSource? _dockerProbeCts;
    /// <summary>
    /// The latest probe task; null until a probe is started, which WaitForDockerDetectionAsync
    /// treats as nothing pending.
    /// </summary>
    private Task? _dockerDetectionTask;
    /// <summary>
    /// Set by a Refresh while the page is inactive; OnEnterAsync consumes it to run that refresh on
    /// return.
    /// </summary>
    private bool _rerunDockerOnActivate;

    public ObservableCollection<CheckItem> Checks { get; } = new();

    public WelcomePageViewModel(ISetupWorkflow workflow, IUiServices ui, ILog? log = null)
    {
        _workflow = workflow;
        _ui = ui;
        _log = log ?? NullLog.Instance;
        OpenPricingCommand = new RelayCommand(() => _ui.OpenUrl("https://www.docker.com/pricing/"));
        // Fire-and-forget: the returned task is discarded and the command returns at once.
        RefreshCommand = new RelayCommand(() => _ = RefreshAndDetectAsync());
    }

    public override string Title => "Set up PellaDex on this computer";
    public override string Subtitle => IsDetectingDocker || ShowDockerTerms
        ? "We check your computer, install Docker Desktop if it is missing, and download and start PellaDex. Most of the time goes to downloads, usually 5 to 15 minutes."
        : "We check your computer and download and start PellaDex. Most of the time goes to downloads, usually 5 to 15 minutes.";
    public override bool ShowBack => false;

    /// <summary>Whether the Docker licence notice should be shown (hidden while Docker is still being probed, or once it is installed).</summary>
    public bool ShowDockerTerms
    {
        get => _showDockerTerms;
        private set { if (Set(ref _showDockerTerms, value)) OnPropertyChanged(nameof(Subtitle)); }
    }

    public string DockerNotice =>
        "PellaDex runs in Docker. If Docker Desktop is missing, we download it from docker.com, verify Docker's " +
        "signature and install it. Docker Desktop is free for personal use, education, open-source projects and small " +
        "businesses. Larger organizations need a paid Docker subscription.";

    public string DockerDetectingText => "Checking whether Docker Desktop is already installed on this computer…";

    public string DockerAcceptText => "I understand, and I accept Docker's terms if Docker Desktop has to be installed";

    public string OverrideAcceptText => "I understand the warnings and want to continue";

    public RelayCommand OpenPricingCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public bool HasBlocker => Checks.Any(c => c.IsBlocker);
    public bool HasWarnings => Checks.Any(c => c.IsWarning);
    /// <summary>
    /// Any check with the virtualization id, whatever its severity, demands the override box.
    /// </summary>
    public bool RequiresOverride => Checks.Any(c => c.Result.Id == "virtualization");

    public bool DockerAccepted
    {
        get => _dockerAccepted;
        set
        {
            if (!Set(ref _dockerAccepted, value)) return;
            LogNextState("Docker terms acceptance changed");
            RaiseCanGoNext();
        }
    }

    public bool OverrideAccepted
    {
        get => _overrideAccepted;
        set
        {
            if (!Set(ref _overrideAccepted, value)) return;
            LogNextState("prerequisite override acceptance changed");
            RaiseCanGoNext();
        }
    }

    public bool IsDetectingDocker
    {
        get => _isDetectingDocker;
        private set
        {
            if (!Set(ref _isDetectingDocker, value)) return;
            OnPropertyChanged(nameof(Subtitle));
            RaiseCanGoNext();
        }
    }

    /// <summary>
    /// Example: Docker missing, no blockers, no virtualization check and detection done: Next is
    /// enabled only after DockerAccepted is ticked.
    /// </summary>
    public override bool CanGoNext =>
        _dockerDetectionComplete &&
        !HasBlocker &&
        !IsDetectingDocker &&
        (!ShowDockerTerms || DockerAccepted) &&
        (!RequiresOverride || OverrideAccepted);

    /// <summary>Runs host prerequisite checks and Docker probing while the needed-tools screen is on display.</summary>
    public void BeginStartup()
    {
        // Activation comes first so BeginDockerDetectionUi and the probe update visible state
        // instead of deferring.
        SetActive(true);
        RefreshPrerequisiteChecks();
        BeginDockerDetectionUi();
        KickOffDockerDetection();
    }

    /// <summary>
    /// Completes once the current Docker detection has finished, or immediately when no detection is pending.
    /// </summary>
    public Task WaitForDockerDetectionAsync() => _dockerDetectionTask ?? Task.CompletedTask;

    public override async Task OnEnterAsync()
    {
        // Activating first lets RefreshAndDetectAsync proceed and applies any result completed
        // while the page was hidden.
        SetActive(true);
        RefreshPrerequisiteChecks();
        if (_rerunDockerOnActivate)
        {
            _rerunDockerOnActivate = false;
            await RefreshAndDetectAsync();
        }
        else if (_dockerDetectionTask is null)
        {
            // Covers any path that reaches Welcome without BeginStartup, so Welcome never sits
            // on "Check needed tools" indefinitely.
            KickOffDockerDetection();
        }
        // Waits for the current probe, including one started by BeginStartup before entry.
        await WaitForDockerDetectionAsync();
        // A probe that finished while inactive returned before clearing the spinner, so that is
        // done here.
        if (_dockerDetectionComplete)
        {
            IsDetectingDocker = false;
            ApplyDockerTermsToUi();
        }
    }

    public override void OnLeave()
    {
        SetActive(false);
        // Clears the spinner because a probe still running will return early without touching the
        // UI once the page is inactive.
        IsDetectingDocker = false;
    }

    private void SetActive(bool active)
    {
        // Only a real change acts, so repeated activation does not reapply the terms.
        if (!Set(ref _isActive, active)) return;
        if (active && _dockerDetectionComplete) ApplyDockerTermsToUi();
    }

    private async Task RefreshAndDetectAsync()
    {
        RefreshPrerequisiteChecks();
        if (!_isActive)
        {
            _rerunDockerOnActivate = true;
            return;
        }

        // Unlike KickOffDockerDetection this always starts a new probe; DetectDockerAsync cancels
        // the one still running.
        _dockerDetectionTask = null;
        BeginDockerDetectionUi();
        _dockerDetectionTask = DetectDockerAsync();
        await _dockerDetectionTask;
    }

    private void RefreshPrerequisiteChecks()
    {
        // The list is rebuilt from scratch, so results from an earlier check do not linger.
        Checks.Clear();
        foreach (var check in _workflow.CheckSystem())
        {
            Checks.Add(new CheckItem(check));
            _log.Info($"Welcome prerequisite '{check.Id}': {check.Severity}: {check.Message}");
        }
        // These properties are computed from Checks, so they are notified by hand after the
        // rebuild.
        OnPropertyChanged(nameof(HasBlocker));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(RequiresOverride));
        LogNextState("prerequisite checks refreshed");
        RaiseCanGoNext();
    }

    private void BeginDockerDetectionUi()
    {
        // Completed results from an inactive cycle are applied in SetActive when Welcome becomes visible.
        if (!_isActive) return;

        _dockerDetectionComplete = false;
        ShowDockerTerms = false;
        IsDetectingDocker = true;
    }

    private void KickOffDockerDetection()
    {
        // Keep a probe already running so Next can await it instead of starting a second probe.
        if (_dockerDetectionTask is { IsCompleted: false }) return;
        _dockerDetectionTask = DetectDockerAsync();
    }

    private async Task DetectDockerAsync()
    {
        // Cancelling the previous token makes an older probe discard its result when it finishes.
        _dockerProbeCts?.Cancel();
        _dockerProbeCts?.Dispose();
        _dockerProbeCts = new CancellationTokenSource();
        var ct = _dockerProbeCts.Token;

        if (_isActive)
        {
            _dockerDetectionComplete = false;
            ShowDockerTerms = false;
            IsDetectingDocker = true;
            // Flush pending UI work so the spinner paints before the probe starts.
            await _ui.PumpUiForRenderAsync();
        }

        try
        {
            // The token only stops the work from starting: if cancelled before then, awaiting
            // throws and the catch below swallows it; once running, the check is not interrupted
            // and the test below discards its result.
            var installed = await Task.Run(() => _workflow.IsDockerInstalled(), ct);
            if (ct.IsCancellationRequested) return;

            _dockerInstalled = installed;
            // Stored even while inactive so SetActive or OnEnterAsync can apply it later.
            _dockerDetectionComplete = true;

            if (!_isActive) return; // Back/Refresh: store the result for the next activation.

            IsDetectingDocker = false;
            ApplyDockerTermsToUi();
            LogNextState("Docker installation probe completed");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Superseded by Refresh or Dispose; do not apply a stale probe.
        }
    }

    private void ApplyDockerTermsToUi()
    {
        if (!_isActive || !_dockerDetectionComplete) return;
        // Terms show only when Docker is missing; hiding them also drops the DockerAccepted
        // requirement in CanGoNext.
        ShowDockerTerms = !_dockerInstalled;
        RaiseCanGoNext();
    }

    private void LogNextState(string reason) =>
        _log.Info(
            $"Welcome Next eligibility ({reason}): " +
            $"CanGoNext={CanGoNext}, HasBlocker={HasBlocker}, IsDetectingDocker={IsDetectingDocker}, " +
            $"ShowDockerTerms={ShowDockerTerms}, DockerAccepted={DockerAccepted}, " +
            $"RequiresOverride={RequiresOverride}, OverrideAccepted={OverrideAccepted}, CheckCount={Checks.Count}.");

    public void Dispose()
    {
        // Cancelling stops a pending probe from applying its result after disposal.
        _dockerProbeCts?.Cancel();
        _dockerProbeCts?.Dispose();
    }
}

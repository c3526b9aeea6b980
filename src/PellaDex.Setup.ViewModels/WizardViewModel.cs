/*
 * Moves the user through the setup pages. The page list is recomputed from the shared WizardState
 * on every call to Sequence, so choices made on earlier pages, such as setup type, change which
 * pages follow. StartAsync must run once first: it detects any existing install, fills the state's
 * config, port and kind for the mode, and enters the first page. The Next, Back and Cancel
 * commands move Current within that list. The progress page reports success or a needed restart
 * through callbacks, and these swap in SSH key, finish or restart pages that sit outside the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.ViewModels;

/// <summary>Drives the page sequence: creation/reconfigure/repair or resume, and runs operations.</summary>
public sealed class WizardViewModel : ObservableObject, IDisposable
{
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private readonly ILog _log;
    private PageViewModel _current;
    private bool _started;

    private readonly WelcomePageViewModel _welcome;
    private readonly ExistingInstallPageViewModel _existing;
    private readonly SetupTypePageViewModel _type;
    private readonly HostedRepositoriesPageViewModel _hostedRepos;
    private readonly LocalRepositoriesPageViewModel _localRepos;
    private readonly GeneralSettingsPageViewModel _general;
    private readonly ConnectionsPageViewModel _connections;
    private readonly DatabasePageViewModel _database;
    private readonly AdvancedPageViewModel _advanced;
    private readonly ResumeSecretsPageViewModel _secrets;
    private readonly SummaryPageViewModel _summary;
    private readonly ProgressPageViewModel _progress;
    private SetupResult? _sshPending;

    public WizardViewModel(ISetupWorkflow workflow, IUiServices ui, WizardMode mode = WizardMode.Install,
        ILog? log = null)
    {
        _workflow = workflow;
        _ui = ui;
        _log = log ?? NullLog.Instance;

        State = new WizardState { Mode = mode };
        _welcome = new WelcomePageViewModel(workflow, ui, _log);
        _existing = new ExistingInstallPageViewModel(State);
        _type = new SetupTypePageViewModel(State);
        _hostedRepos = new HostedRepositoriesPageViewModel(State);
        _localRepos = new LocalRepositoriesPageViewModel(State, ui);
        _general = new GeneralSettingsPageViewModel(State, workflow);
        _connections = new ConnectionsPageViewModel(State, ui);
        _database = new DatabasePageViewModel(State);
        _advanced = new AdvancedPageViewModel(State);
        _secrets = new ResumeSecretsPageViewModel(State);
        _summary = new SummaryPageViewModel(State);
        // The progress page gets the two callbacks that replace Current once an operation ends.
        _progress = new ProgressPageViewModel(State, workflow, ui, OnInstallSucceeded, OnRestartNeeded);

        _current = _welcome;

        NextCommand = new AsyncCommand(NextAsync, () => Current.ShowNext && Current.CanGoNext);
        BackCommand = new AsyncCommand(BackAsync, () => Current.ShowBack && IndexOf(Current) > 0);
        // Cancel is disabled on the progress page while an operation runs. It comes back only when
        // that page reports Failed.
        CancelCommand = new AsyncCommand(CancelAsync, () => !ReferenceEquals(Current, _progress) || _progress.Failed);

        // The constructor assigns _current directly, bypassing the setter, so the first
        // subscription is made here by hand.
        _current.PropertyChanged += OnPageChanged;
    }

    public WizardState State { get; }

    public AsyncCommand NextCommand { get; }
    public AsyncCommand BackCommand { get; }
    public AsyncCommand CancelCommand { get; }
    public ProgressPageViewModel Progress => _progress;

    /// <summary>
    /// The page currently shown. The setter re-subscribes to the new page's
    /// <see cref="ObservableObject.PropertyChanged"/> so we do not keep listening to a page
    /// that has been replaced.
    /// </summary>
    public PageViewModel Current
    {
        get => _current;
        private set
        {
            // Re-assigning the same page would subscribe the handler twice, so it returns early.
            if (ReferenceEquals(_current, value)) return;
            _current.PropertyChanged -= OnPageChanged;
            _current = value;
            _current.PropertyChanged += OnPageChanged;
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(StepText));
            RaiseCommands();
        }
    }

    public string StepText
    {
        get
        {
            var seq = Sequence();
            int index = IndexOf(Current);
            // Pages outside the sequence (SSH key, finish, restart) give index -1 and show no step
            // text, as does the progress page.
            if (index < 0 || ReferenceEquals(Current, _progress)) return "";
            // The progress page is left out of the total. Example: a fresh Express install has
            // welcome, type, two repository pages, summary and progress; on the type page this
            // reads "Step 2 of 5".
            return $"Step {index + 1} of {seq.Count - 1}";
        }
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The Progress page is the only one that changes state after it becomes visible:
        // when an operation fails the same page must offer Retry/Cancel.
        if (ReferenceEquals(Current, _progress) && e.PropertyName == nameof(ProgressPageViewModel.Failed))
        {
            CancelCommand.RaiseCanExecuteChanged();
            return;
        }

        // Only CanGoNext from other pages affects the commands. Other property changes are
        // ignored.
        if (e.PropertyName != nameof(PageViewModel.CanGoNext)) return;
        _log.Info("Wizard Next state changed on " +
                  $"'{Current.Title}': ShowNext={Current.ShowNext}, " +
                  $"CanGoNext={Current.CanGoNext}, " +
                  $"CommandCanExecute={NextCommand.CanExecute(null)}.");
        RaiseCommands();
    }

    private void RaiseCommands()
    {
        NextCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    public IReadOnlyList<PageViewModel> Sequence()
    {
        var pages = new List<PageViewModel>();
        // A resumed run skips all configuration pages. It asks for secrets only when the secrets
        // page says they are needed, then goes straight to progress.
        if (State.Mode == WizardMode.Resume)
        {
            if (_secrets.NeedsAnything) pages.Add(_secrets);
            pages.Add(_progress);
            return pages;
        }

        pages.Add(_welcome);
        // The existing-install page appears only when an install was detected and the mode is
        // Install or CleanReinstall.
        bool hasExisting = State.Existing.Any &&
                           State.Mode is WizardMode.Install or WizardMode.CleanReinstall;
        if (hasExisting) pages.Add(_existing);
        if (State.Mode is WizardMode.Install or WizardMode.CleanReinstall) pages.Add(_type);

        // Repositories are configured once, at creation, and never revisited: not in the
        // reconfigure wizard, regardless of the chosen setup type.
        if (State.Mode != WizardMode.Reconfigure)
        {
            pages.Add(_hostedRepos);
            pages.Add(_localRepos);
        }

        // Reconfigure reaches these pages because StartAsync forces Type to Custom. Its sequence
        // is welcome, the four custom pages, summary, progress.
        if (State.Type == SetupType.Custom)
        {
            pages.Add(_general);
            pages.Add(_connections);
            pages.Add(_database);
            pages.Add(_advanced);
        }

        pages.Add(_summary);
        pages.Add(_progress);
        return pages;
    }

    /// <summary>
    /// Recomputes the sequence each time, so a page that is not in it gives -1, and Back stays
    /// disabled there.
    /// </summary>
    private int IndexOf(PageViewModel page) => Sequence().ToList().IndexOf(page);

    public async Task StartAsync()
    {
        // Repeated calls do nothing, so detection and config loading happen only once.
        if (_started) return;
        _started = true;

        if (State.Mode != WizardMode.Resume)
        {
            _welcome.BeginStartup();
            var existingTask = _workflow.DetectExistingAsync();
            // Existing-install detection runs at the same time as the welcome page's Docker check.
            // Reading Result afterwards does not block because WhenAll has finished.
            await Task.WhenAll(existingTask, _welcome.WaitForDockerDetectionAsync()).ConfigureAwait(true);
            State.Existing = existingTask.Result;
        }
        else
        {
            State.Existing = await _workflow.DetectExistingAsync().ConfigureAwait(true);
        }
        switch (State.Mode)
        {
            case WizardMode.Reconfigure:
                State.Config = _workflow.LoadConfig();
                // PreviousPort records the port the stored config already uses.
                State.PreviousPort = State.Config.Port;
                State.Kind = InstallKind.Reconfigure;
                // Custom adds the general, connections, database and advanced pages, which
                // reconfiguring needs.
                State.Type = SetupType.Custom;
                break;
            case WizardMode.CleanReinstall:
                // The port is taken from the running PellaDex container (not from
                // Settings.env) so that the clean reinstall rebuilds on the port users
                // are already reachable on. Falls back to the default port only when
                // PellaDex isn't running.
                State.Config = new SetupConfig
                {
                    Port = State.Existing.RunningPort ?? 3003,
                    Timezone = _workflow.DetectTimezone(),
                };
                // PreviousPort is 0 when no running port was detected.
                State.PreviousPort = State.Existing.RunningPort ?? 0;
                State.Kind = InstallKind.Clean;
                // The existing-install page is preset to a clean install.
                _existing.IsClean = true;
                break;
            case WizardMode.Resume:
                State.Config = _workflow.LoadConfig();
                State.Kind = InstallKind.Fresh;
                break;
            default:
                if (State.Existing.Any)
                {
                    State.Config = _workflow.LoadConfig();
                    if (string.IsNullOrEmpty(State.Config.Timezone))
                        State.Config.Timezone = _workflow.DetectTimezone();
                    // The running PellaDex container is reality: it may be up on a
                    // different port than Settings.env records (someone edited the file
                    // by hand, or a partial upgrade left things out of sync). Always
                    // prefer what Docker says; only fall back to the file when nothing
                    // is running.
                    if (State.Existing.RunningPort is int runningPort)
                    {
                        State.Config.Port = runningPort;
                        State.PreviousPort = runningPort;
                    }
                    else
                    {
                        State.PreviousPort = State.Config.Port;
                    }
                    // A detected install keeps its data and reuses the stored settings, apart from
                    // the port and timezone adjustments above.
                    State.Kind = InstallKind.KeepData;
                }
                else
                {
                    State.Config = new SetupConfig
                    {
                        Timezone = _workflow.DetectTimezone()
                    };
                    State.Kind = InstallKind.Fresh;
                    State.PreviousPort = 0;
                }

                break;
        }

        // In Resume mode this is the secrets or progress page, not welcome.
        var first = Sequence()[0];
        // The first page's OnEnterAsync completes before it becomes visible.
        await first.OnEnterAsync().ConfigureAwait(true);
        // Current is replaced only if it is still the welcome page, so a page reached while
        // StartAsync awaited stays put.
        if (ReferenceEquals(_current, _welcome)) Current = first;
    }

    private async Task NextAsync()
    {
        // The SSH key page is not in the sequence, so Next there goes straight to the finish page.
        if (Current is SshKeyPageViewModel)
        {
            FinishAfterSsh();
            return;
        }

        var seq = Sequence().ToList();
        int index = seq.IndexOf(Current);
        // Pages outside the sequence and the last page (progress) do not advance.
        if (index < 0 || index >= seq.Count - 1) return;

        // OnLeave runs before the recompute because this is where the type or existing-install
        // page writes the choice that changes the sequence.
        Current.OnLeave();
        // Leaving Setup Type (or the Existing install page) can change the page
        // sequence, so recompute it before moving.
        if (ReferenceEquals(Current, _type) || ReferenceEquals(Current, _existing))
            seq = Sequence().ToList();
        // The index is looked up again in the rebuilt list, since pages may have been added or
        // removed before the current one's successor.
        var next = seq[seq.IndexOf(Current) + 1];
        Current = next;
        // The new page is shown before its OnEnterAsync runs.
        await next.OnEnterAsync().ConfigureAwait(true);
    }

    private async Task BackAsync()
    {
        var seq = Sequence().ToList();
        int index = seq.IndexOf(Current);
        // Back does nothing on the first page or on pages outside the sequence. No recompute is
        // needed because going back does not change the state that shapes the sequence.
        if (index <= 0) return;
        Current.OnLeave();
        Current = seq[index - 1];
        await Current.OnEnterAsync().ConfigureAwait(true);
    }

    private async Task CancelAsync()
    {
        // After a failed operation, exit is confirmed with different wording, since some steps may
        // already have run.
        if (ReferenceEquals(Current, _progress) && _progress.Failed)
        {
            bool exit = await _ui.ConfirmAsync("Exit setup?",
                "Setup did not complete. Some completed steps may have changed your system.",
                "Exit setup", "Stay").ConfigureAwait(true);
            if (exit) _ui.CloseApp();
            return;
        }

        bool confirmed = await _ui.ConfirmAsync("Cancel setup?", "Nothing has been installed yet.",
            "Cancel setup", "Continue setup").ConfigureAwait(true);
        if (confirmed) _ui.CloseApp();
    }

    private void OnInstallSucceeded(SetupResult result)
    {
        State.Result = result;
        // A public key in the result means the SSH key page must be shown before the finish page.
        // The result is held in _sshPending until then.
        if (result.SshPublicKey != null)
        {
            _sshPending = result;
            Current = new SshKeyPageViewModel(_workflow, _ui, State.Config.SshHost, result.SshPublicKey);
            return;
        }

        Current = new FinishPageViewModel(_workflow, _ui, result);
    }

    public void FinishAfterSsh()
    {
        var pending = _sshPending;
        // Does nothing without a pending result. Clearing it afterwards makes a second call a
        // no-op.
        if (pending == null) return;
        Current = new FinishPageViewModel(_workflow, _ui, pending);
        _sshPending = null;
    }

    private void OnRestartNeeded(string message) =>
        Current = new RestartPageViewModel(_ui, message);

    /// <summary>
    /// Only the welcome, progress and local repositories pages are disposed here.
    /// </summary>
    public void Dispose()
    {
        _welcome.Dispose();
        _progress.Dispose();
        _localRepos.Dispose();
    }
}

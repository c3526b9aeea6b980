/*
 * Backs the dashboard of an installed PellaDex: each button is an AsyncCommand built by Command,
 * whose job runs through RunAsync. RunAsync lets one job run at a time via IsBusy, clears Message
 * on success and shows a SetupException's message on failure; other exceptions are not caught.
 * Changing IsBusy re-evaluates every registered command, so all buttons disable together while a
 * job runs. Start and Stop reload the status afterwards.
 */
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.ViewModels;

/// <summary>Shows whether PellaDex runs and offers the jobs for an installed PellaDex.</summary>
public sealed class DashboardViewModel : ObservableObject
{
    private readonly ISetupWorkflow _workflow;
    private readonly List<AsyncCommand> _commands = [];
    private bool _busy;
    private string _status = "";
    private string _message = "";

    public DashboardViewModel(ISetupWorkflow workflow, IUiServices ui, Func<WizardMode, Task> showWizard,
        Action showAddRepositories, Action showUninstall)
    {
        _workflow = workflow;
        RefreshCommand = Command(LoadStatusAsync);
        StartCommand = Command(async () =>
        {
            // Progress messages overwrite Status while starting; LoadStatusAsync then replaces the
            // last one with the current status.
            await workflow.StartPellaDexAsync(new InlineProgress<SetupProgress>(p => Status = p.Message),
                CancellationToken.None).ConfigureAwait(true);
            await LoadStatusAsync().ConfigureAwait(true);
        });
        StopCommand = Command(async () =>
        {
            await workflow.StopPellaDexAsync(CancellationToken.None).ConfigureAwait(true);
            await LoadStatusAsync().ConfigureAwait(true);
        });
        // Run wraps synchronous actions so they pass through the same busy and message handling as
        // the async jobs.
        OpenCommand = Command(() => Run(workflow.OpenPellaDex));
        ReconfigureCommand = Command(() => showWizard(WizardMode.Reconfigure));
        CleanReinstallCommand = Command(() => showWizard(WizardMode.CleanReinstall));
        AddRepositoriesCommand = Command(() => Run(showAddRepositories));
        DiagnosticsCommand = Command(async () =>
        {
            // The current Status and Message go into the diagnostics; the folder of the returned
            // path is opened, or the path itself when GetDirectoryName gives null.
            var path = await workflow.CollectDiagnosticsAsync(Status + Environment.NewLine + Message,
                CancellationToken.None).ConfigureAwait(true);
            ui.OpenFolder(Path.GetDirectoryName(path) ?? path);
        });
        UninstallCommand = Command(() => Run(showUninstall));
    }

    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand StartCommand { get; }
    public AsyncCommand StopCommand { get; }
    public AsyncCommand OpenCommand { get; }
    public AsyncCommand ReconfigureCommand { get; }
    public AsyncCommand CleanReinstallCommand { get; }
    public AsyncCommand AddRepositoriesCommand { get; }
    public AsyncCommand DiagnosticsCommand { get; }
    public AsyncCommand UninstallCommand { get; }

    /// <summary>What PellaDex is doing, for example "PellaDex is running at http://localhost:3003".</summary>
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>Why the last job failed; empty after a job that worked.</summary>
    public string Message { get => _message; private set => Set(ref _message, value); }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Set returns false when the value is unchanged, so commands are notified only on a
            // real change.
            if (!Set(ref _busy, value)) return;
            foreach (var command in _commands) command.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Loads the status; a failure goes to <see cref="Message"/>.</summary>
    public Task RefreshAsync() => RunAsync(LoadStatusAsync);

    private async Task LoadStatusAsync() =>
        Status = await _workflow.GetStatusAsync(CancellationToken.None).ConfigureAwait(true);

    private static Task Run(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registering the command lets IsBusy notify it; its predicate !IsBusy blocks every command
    /// while any job runs.
    /// </summary>
    private AsyncCommand Command(Func<Task> job)
    {
        var command = new AsyncCommand(() => RunAsync(job), () => !IsBusy);
        _commands.Add(command);
        return command;
    }

    private async Task RunAsync(Func<Task> job)
    {
        // This guard also covers RefreshAsync, which is called directly rather than through a
        // command; a call while busy returns without running the job.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await job().ConfigureAwait(true);
            // Cleared only after success, so an error stays visible until a later job succeeds.
            Message = "";
        }
        catch (SetupException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

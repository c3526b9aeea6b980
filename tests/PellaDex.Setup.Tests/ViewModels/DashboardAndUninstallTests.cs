/*
 * Tests for the dashboard, add-repositories and uninstall view models, each run on the
 * single-threaded UiThread against a TestHost that already holds an installed setup. Each test
 * builds a view model from that install and a FakeUi, then presses commands through Drive.Run,
 * which waits until the command is enabled again. The tests then check status and message text,
 * the calls FakeUi recorded, the shell's started list, and the state of the container as seen
 * through DockerCli. xUnit makes a new instance of the class for each test, and Dispose then
 * releases that test's host.
 */
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.Tests.ViewModels;

public sealed class DashboardAndUninstallTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly FakeUi _ui = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public Task Dashboard_commands_run_their_jobs() => UiThread.Run(async () =>
    {
        var shown = new List<string>();
        // The first callback gets a mode and records its enum name. The add-repositories and
        // uninstall callbacks record fixed strings, so the shown list shows exactly which
        // navigation each command triggered.
        var dash = new DashboardViewModel(await _host.InstalledAsync(), _ui,
            mode => { shown.Add(mode.ToString()); return Task.CompletedTask; },
            () => shown.Add("AddRepositories"), () => shown.Add("Uninstall"));
        var busyBlocks = new List<bool>();
        // Each time IsBusy turns true, this records whether Stop was still enabled. The asserts
        // below need at least one entry and all entries false, which proves the commands are
        // blocked while a job runs.
        dash.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(dash.IsBusy) && dash.IsBusy) busyBlocks.Add(dash.StopCommand.CanExecute(null));
        };
        var running = $"PellaDex is running at http://localhost:{_host.Port}";

        await dash.RefreshAsync();
        Assert.Equal(running, dash.Status);
        await Drive.Run(dash.StopCommand, "Stop");
        Assert.Equal("PellaDex is stopped", dash.Status);
        await Drive.Run(dash.StartCommand, "Start");
        Assert.Equal(running, dash.Status);
        Assert.All(busyBlocks, Assert.False);
        Assert.NotEmpty(busyBlocks);
        // Open and Diagnostics never reach the callbacks. The next two asserts check them through
        // the URL passed to the shell and the single folder opened through FakeUi.
        foreach (var command in new[] { dash.OpenCommand, dash.ReconfigureCommand, dash.CleanReinstallCommand, dash.AddRepositoriesCommand, dash.UninstallCommand, dash.DiagnosticsCommand })
            await Drive.Run(command, "a dashboard command");
        Assert.Equal(new[] { "Reconfigure", "CleanReinstall", "AddRepositories", "Uninstall" }, shown);
        Assert.Contains($"http://localhost:{_host.Port}", _host.Shell.Started);
        Assert.Equal(new[] { _host.Sys.DataDirectory }, _ui.Folders);

        // With PATH holding only the test root, Start is expected to put a Docker-not-installed
        // message in Message. Refresh then moves that fact into Status and clears Message.
        _host.Sys.Env["PATH"] = _host.Root;
        await Drive.Run(dash.StartCommand, "Start");
        Assert.Equal("Docker is not installed. Run setup again to install it.", dash.Message);
        await Drive.Run(dash.RefreshCommand, "Refresh");
        Assert.Equal(("Docker is not installed", ""), (dash.Status, dash.Message));
    });

    [Fact]
    public Task Adding_repositories_copies_the_picked_ones_and_asks_before_replacing() => UiThread.Run(async () =>
    {
        var src = Path.Combine(_host.Root, "src");
        // Two empty git repositories are made under src, and FakeUi's folder picker is set to
        // return src, so Browse finds both.
        foreach (var name in new[] { "alpha", "beta" })
            await new ProcessRunner().RunAsync("git", new[] { "init", "-q", Path.Combine(src, name) });
        _ui.Folder = src;
        var add = new AddRepositoriesViewModel(await _host.InstalledAsync(), _ui, new WizardState());
        var completed = 0;
        add.CopyCompleted += (_, _) => completed++;
        // Copy stays disabled until a browse has produced selected repositories.
        Assert.False(add.CopyCommand.CanExecute(null));

        await Drive.Run(add.Picker.BrowseCommand, "Browse");
        Assert.Equal(new[] { "alpha", "beta" }, add.Picker.Repos.Where(r => r.IsSelected).Select(r => r.DisplayName));
        await Drive.Run(add.CopyCommand, "Copy");
        Assert.Equal(1, completed);
        // The copy is proven by a shell test inside the running container for beta's .git
        // directory.
        Assert.Equal("yes", _host.DockerCli("exec", "pelladex", "sh", "-c", "test -d /pelladex/local_clones/beta/.git && echo yes"));

        // On the second copy both repositories already exist, so a confirmation is asked for each.
        // The queued false answers for alpha and the then-empty queue answers yes for beta. The
        // counter staying at 1 shows CopyCompleted is not raised for this run.
        _ui.Answers.Enqueue(false);
        await Drive.Run(add.CopyCommand, "Copy");
        Assert.Equal(new[] { "Repository already in PellaDex", "Repository already in PellaDex" }, _ui.Asked);
        Assert.Equal("alpha: Kept the existing copy.", add.Message);
        Assert.Equal(1, completed);
    });

    [Fact]
    public Task Uninstall_dialog_keeps_its_choices_consistent_and_shows_each_step() => UiThread.Run(async () =>
    {
        // An empty file at the Docker Desktop installer path, under a Program Files root set to
        // the test folder, is enough for InitializeAsync to report that Docker Desktop can be
        // removed.
        var installer = Path.Combine(_host.Root, "pf", "Docker", "Docker", "Docker Desktop Installer.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        File.WriteAllText(installer, "");
        _host.Sys.ProgramFilesRoots = new[] { Path.Combine(_host.Root, "pf") };
        // The scripted elevated helper exits with code 1 and an encoded error, so the Docker
        // Desktop step fails and carries that text into Message.
        var helper = new ScriptedHelper(1, ElevatedProtocol.EncodeError("Could not find the Docker Desktop uninstaller."));
        var vm = new UninstallViewModel(await _host.InstalledAsync(new ElevatedHelperClient(helper)), _ui);
        var closed = 0;
        vm.CloseRequested += (_, _) => closed++;
        Assert.False(vm.RemoveCommand.CanExecute(null));
        await vm.InitializeAsync();
        Assert.True(vm.CanRemoveDockerDesktop && vm.CanRemoveContainers && vm.RemovePellaDex && vm.RemoveCommand.CanExecute(null));

        // The choices are linked. Picking Docker Desktop turns on PellaDex and data, clearing data
        // clears Docker Desktop, and with PellaDex off Remove is disabled.
        vm.RemoveDockerDesktop = true;
        Assert.True(vm.RemovePellaDex && vm.RemoveData);
        vm.RemoveData = false;
        Assert.False(vm.RemoveDockerDesktop);
        vm.RemovePellaDex = false;
        Assert.False(vm.RemoveCommand.CanExecute(null));
        vm.RemovePellaDex = true;
        // The queued no declines the confirmation, so no step runs and the container is still
        // listed.
        _ui.Answers.Enqueue(false);
        await Drive.Run(vm.RemoveCommand, "Remove");
        Assert.Empty(vm.Steps);
        Assert.Equal("pelladex", _host.DockerCli("ps", "-a", "--format", "{{.Names}}"));

        vm.RemoveDockerDesktop = true;
        await Drive.Run(vm.RemoveCommand, "Remove");
        // The container and data steps finish before the helper's failure marks Docker Desktop
        // failed. The dialog stays open until Cancel is pressed.
        Assert.Equal(new[] { (UninstallStep.PellaDexContainers, StepState.Done), (UninstallStep.PellaDexData, StepState.Done), (UninstallStep.DockerDesktop, StepState.Failed) },
            vm.Steps.Select(s => (s.Step, s.State)));
        Assert.True(vm.HasError);
        Assert.Equal("Could not find the Docker Desktop uninstaller.", vm.Message);
        Assert.Equal(0, closed);
        vm.CancelCommand.Execute(null);
        Assert.Equal(1, closed);
    });

    [Fact]
    public Task Msi_uninstall_dialog_never_aborts_the_msi_uninstall() => UiThread.Run(async () =>
    {
        await _host.InstalledAsync();
        // Quitting Docker Desktop after the install leaves Docker not running, so the MSI dialog
        // can offer only settings and logs.
        _host.DockerCli("desktop", "quit");
        UninstallViewModel Dialog() => new(_host.Build(), _ui, UninstallDialogMode.MsiInteractive);
        var vm = Dialog();
        var closed = 0;
        vm.CloseRequested += (_, _) => closed++;
        await vm.InitializeAsync();
        Assert.StartsWith("Docker is not running, so only PellaDex's settings and logs", vm.Availability.Message);
        // In MsiInteractive mode Cancel is disabled, so this dialog cannot abort the MSI
        // uninstall. Remove stays disabled until a component is ticked.
        Assert.False(vm.RemovePellaDex || vm.CanRemoveContainers || vm.CancelCommand.CanExecute(null) || vm.RemoveCommand.CanExecute(null));

        Assert.True(vm.CanSelectComponents); // enables the data box
        vm.RemoveData = true;
        // Only the data step runs, the dialog closes itself once with RemovedOptionalComponents,
        // and the saved config file is deleted.
        await Drive.Run(vm.RemoveCommand, "Remove");
        Assert.Equal(new[] { (UninstallStep.PellaDexData, StepState.Done) }, vm.Steps.Select(s => (s.Step, s.State)));
        Assert.Equal((1, UninstallDialogResult.RemovedOptionalComponents, false), (closed, vm.Result, vm.AbortsMsiUninstall));
        Assert.False(File.Exists(_host.Config.FilePath));

        // Both ways of leaving without removing anything give SkippedOptionalCleanup, and neither
        // aborts the MSI uninstall.
        var skipped = Dialog();
        skipped.ContinueWithoutRemovingCommand.Execute(null);
        var closedByWindow = Dialog();
        closedByWindow.TrySkipOptionalCleanupOnClose();
        foreach (var d in new[] { skipped, closedByWindow })
            Assert.Equal((UninstallDialogResult.SkippedOptionalCleanup, false), (d.Result, d.AbortsMsiUninstall));
    });
}

/*
 * End-to-end tests that walk WizardViewModel through its pages against a TestHost workflow, a
 * FakeUi, real git repositories and real loopback ports. StartAsync builds and starts the wizard
 * in a given mode. InstalledAsync prepares an existing install and plants a marker file in the
 * container's data, and OldData reports whether that marker survived the wizard's run. The tests
 * cover express and custom installs, missing Docker with a reboot, keeping or replacing an
 * existing install, resume, reconfigure, a failed install with retry, and cancelling.
 */
using System.Net;
using System.Net.Sockets;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.ViewModels;
using PellaDex.Setup.ViewModels.Pages;

namespace PellaDex.Setup.Tests.ViewModels;

public sealed class WizardTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly FakeUi _ui = new();
    public void Dispose() => _host.Dispose();

    private async Task<WizardViewModel> StartAsync(WizardMode mode = WizardMode.Install, ISetupWorkflow? workflow = null)
    {
        var w = new WizardViewModel(workflow ?? _host.Build(), _ui, mode);
        await w.StartAsync();
        // Without an existing install the wizard takes the express path. The host's port is
        // written straight into the state's config so that the install and the asserts use the
        // same port.
        if (mode == WizardMode.Install && !w.State.Existing.Any) w.State.Config.Port = _host.Port; // express offers no port
        return w;
    }

    private async Task<ISetupWorkflow> InstalledAsync(Action<SetupConfig>? edit = null)
    {
        var workflow = await _host.InstalledAsync(edit: edit);
        // The marker file in the data folder lets OldData tell later whether the data was kept or
        // wiped.
        _host.DockerCli("exec", "pelladex", "touch", "/pelladex/old-data");
        return workflow;
    }

    /// <summary>
    /// Prints kept or gone depending on whether the marker file is still in the container.
    /// </summary>
    private string OldData() => _host.DockerCli("exec", "pelladex", "sh", "-c", "test -e /pelladex/old-data && echo kept || echo gone");

    private static TcpListener Listen(int port)
    {
        // Port 0 lets the OS pick a free port. Listening on a port occupies it so the tests can
        // trigger the port-in-use errors.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    [Fact]
    public Task Express_install_goes_through_every_page_to_the_finish_page() => UiThread.Run(async () =>
    {
        _ui.Folder = Path.Combine(_host.Root, "src");
        await new ProcessRunner().RunAsync("git", new[] { "init", "-q", Path.Combine(_ui.Folder, "app") });
        using var w = await StartAsync();
        Assert.IsType<WelcomePageViewModel>(w.Current);

        Assert.True((await w.Next<SetupTypePageViewModel>()).IsExpress);
        await w.Next<HostedRepositoriesPageViewModel>();
        var local = await w.Next<LocalRepositoriesPageViewModel>();
        // Asking for local repositories blocks Next until a browse has found at least one.
        local.WantLocalRepos = true;
        Assert.False(w.NextCommand.CanExecute(null));
        local.BrowseCommand.Execute(null);
        // Browse is started with Execute rather than Drive.Run, so the test waits for the found
        // repository and CanGoNext instead.
        await Drive.Until(() => local.Repos.Count == 1 && local.CanGoNext, "the repository to be found");
        var summary = await w.Next<SummaryPageViewModel>();
        Assert.Contains("Repositories to copy in: 1", summary.Lines);
        Assert.Equal("Install", summary.NextText);
        await w.Next<ProgressPageViewModel>();
        var finish = await w.Installed<FinishPageViewModel>();

        Assert.Equal($"http://localhost:{_host.Port}", finish.Result.OpenUrl);
        Assert.Equal(new[] { "app" }, finish.Result.CopiedRepositories);
        Assert.All(w.Progress.Steps, s => Assert.True(s.IsDone, s.Title));
        Assert.Equal(_host.Port, _host.Config.LoadOrDefault().Port);
        finish.OpenCommand.Execute(null);
        finish.CloseCommand.Execute(null);
        Assert.Contains(finish.Result.OpenUrl, _host.Shell.Started);
        Assert.True(_ui.Closed);
    });

    [Fact]
    public Task Missing_docker_needs_its_terms_accepted_and_ends_on_the_restart_page() => UiThread.Run(async () =>
    {
        _host.Sys.Env["PATH"] = _host.Root;
        var helper = new ScriptedHelper(3010, ElevatedProtocol.EncodeResult(DockerInstallOutcome.RebootRequired));
        using var w = await StartAsync(workflow: _host.Build(new ElevatedHelperClient(helper)));
        var welcome = Assert.IsType<WelcomePageViewModel>(w.Current);
        // With PATH holding no Docker, the Welcome page shows Docker's terms and Next stays
        // blocked until they are accepted. The helper's 3010 exit code with RebootRequired makes
        // the install end on the Restart page.
        Assert.True(welcome.ShowDockerTerms);
        Assert.False(w.NextCommand.CanExecute(null));
        welcome.DockerAccepted = true;

        await w.ToSummary();
        await w.Next<ProgressPageViewModel>();
        var restart = await w.Installed<RestartPageViewModel>();
        await Drive.Run(restart.RestartNowCommand, "Restart now");

        Assert.True(_ui.Restarted);
        // Restart now both restarts the computer through FakeUi and registers the setup executable
        // with --resume.
        Assert.Equal("\"/opt/PellaDex/PellaDex.Setup.exe\" --resume", _host.Resume.Registered);
    });

    [Fact]
    public Task Custom_settings_pages_write_the_config_and_block_bad_fields() => UiThread.Run(async () =>
    {
        _host.FakeGitHost();
        // The listener holds a free port so the general page can be shown a port that is already
        // in use.
        using var busy = Listen(0);
        using var w = await StartAsync();
        (await w.Next<SetupTypePageViewModel>()).IsCustom = true;
        (await w.Next<HostedRepositoriesPageViewModel>()).WantHostedGit = true;
        await w.Next<LocalRepositoriesPageViewModel>();
        var general = await w.Next<GeneralSettingsPageViewModel>();

        // An empty port gives an error, and Execute on Next leaves the wizard on the same page.
        general.Port = "";
        Assert.NotEqual("", general.PortError);
        w.NextCommand.Execute(null);
        Assert.Same(general, w.Current);
        general.Port = ((IPEndPoint)busy.LocalEndpoint).Port.ToString();
        Assert.Contains("already used by another program", general.PortError);
        Assert.False(w.NextCommand.CanExecute(null));
        general.Port = _host.Port.ToString();
        general.Timezone = "Europe/Berlin";
        general.AutoStart = true;
        var connections = await w.Next<ConnectionsPageViewModel>();
        Assert.True(connections.ShowSshKeySetup);
        connections.UseSsh = true;
        await w.Next<DatabasePageViewModel>();
        (await w.Next<AdvancedPageViewModel>()).ServerThreads = "4";
        await w.Next<SummaryPageViewModel>();
        await w.Next<ProgressPageViewModel>();
        var ssh = await w.Installed<SshKeyPageViewModel>();

        ssh.CopyKeyCommand.Execute(null);
        Assert.StartsWith("ssh-ed25519 ", _ui.Copied);
        // The Next button reads Skip for now until the SSH test succeeds, and then reads Continue.
        Assert.Equal("Skip for now", ssh.NextText);
        await Drive.Run(ssh.TestCommand, "Test");
        Assert.True(ssh.TestSucceeded, ssh.TestOutput);
        Assert.Equal("Continue", ssh.NextText);
        await w.Next<FinishPageViewModel>();
        var saved = _host.Config.LoadOrDefault();
        // SshHost is expected to be set even though the test never typed one. ServerThreads is
        // saved as the number 4 parsed from the text "4".
        Assert.Equal((_host.Port, "Europe/Berlin", true, true, "github.com", 4),
            (saved.Port, saved.Timezone, saved.AutoStart, saved.SetupSshKey, saved.SshHost, saved.ServerThreads));
    });

    [Fact]
    public Task Existing_install_is_kept_with_its_data() => UiThread.Run(async () =>
    {
        using var w = await StartAsync(workflow: await InstalledAsync());
        var existing = await w.Next<ExistingInstallPageViewModel>();
        // Keeping data is the preselected choice for an existing install.
        Assert.True(existing.IsKeepData);
        Assert.Contains("the container, your data, the downloaded image", existing.Subtitle);

        await w.ToSummary();
        await w.Next<ProgressPageViewModel>();
        await w.Installed<FinishPageViewModel>();

        Assert.Equal(InstallKind.KeepData, w.State.Kind);
        // The marker still being there proves the data survived the reinstall.
        Assert.Equal("kept", OldData());
    });

    [Theory]
    [InlineData(WizardMode.Install)]
    [InlineData(WizardMode.CleanReinstall)]
    public Task Existing_install_is_replaced_only_after_DELETE_is_typed(WizardMode mode) => UiThread.Run(async () =>
    {
        using var w = await StartAsync(mode, await InstalledAsync());
        var existing = await w.Next<ExistingInstallPageViewModel>();
        // CleanReinstall mode preselects Clean, but Install mode must pick it.
        if (mode == WizardMode.Install) existing.IsClean = true;
        Assert.True(existing.IsClean);

        // Next stays blocked until ConfirmText is exactly DELETE. Lowercase is rejected, so the
        // match is case-sensitive.
        Assert.False(w.NextCommand.CanExecute(null));
        existing.ConfirmText = "delete";
        Assert.False(w.NextCommand.CanExecute(null));
        existing.ConfirmText = "DELETE";
        var summary = await w.ToSummary();
        Assert.Equal("Delete everything and install", summary.NextText);
        await w.Next<ProgressPageViewModel>();
        await w.Installed<FinishPageViewModel>();

        // The marker is wiped, and the new config still holds the chosen port.
        Assert.Equal("gone", OldData());
        Assert.Equal(_host.Port, _host.Config.LoadOrDefault().Port);
    });

    [Fact]
    public Task Resume_asks_for_the_passwords_it_needs() => UiThread.Run(async () =>
    {
        var trustStore = Path.Combine(_host.Root, "company.jks");
        File.WriteAllText(trustStore, "");
        // The saved config needs a database and a trust store but holds neither password. Resume
        // therefore opens on the secrets page and enables Next only once both are typed.
        _host.Config.Save(new SetupConfig { Port = _host.Port, DbEngine = "mysql", DbHost = "db.example", TrustStorePath = trustStore });

        using var w = await StartAsync(WizardMode.Resume);
        var secrets = Assert.IsType<ResumeSecretsPageViewModel>(w.Current);
        Assert.True(secrets.NeedsDbPassword && secrets.NeedsTrustStorePassword);
        Assert.False(w.NextCommand.CanExecute(null));
        secrets.DbPassword = "db-secret";
        Assert.False(w.NextCommand.CanExecute(null));
        secrets.TrustStorePassword = "store-secret";
        await w.Next<ProgressPageViewModel>();
        await w.Installed<FinishPageViewModel>();

        // Both passwords must reach the env file the fake Docker writes for the container.
        var env = File.ReadAllText(Path.Combine(_host.Root, "docker", "containers", "pelladex", "env"));
        Assert.Contains("PELLADEX_DB_PASSWORD=db-secret", env);
        Assert.Contains("PELLADEX_TRUSTSTORE_PASSWORD=store-secret", env);
    });

    [Fact]
    public Task Reconfigure_shows_only_the_settings_pages() => UiThread.Run(async () =>
    {
        var repo = Path.Combine(_host.Root, "src", "alpha");
        await new ProcessRunner().RunAsync("git", new[] { "init", "-q", repo });
        // The install's config has a saved repository to copy. Reconfigure goes from Welcome
        // straight to the settings pages, skipping setup type and repositories.
        using var w = await StartAsync(WizardMode.Reconfigure, await InstalledAsync(c => c.LocalReposToCopy = new() { repo }));
        Assert.IsType<WelcomePageViewModel>(w.Current);
        var general = await w.Next<GeneralSettingsPageViewModel>();
        Assert.Equal(_host.Port.ToString(), general.Port);
        Assert.Equal("", general.PortError); // PellaDex itself listens there
        general.AutoStart = true;
        await w.Next<ConnectionsPageViewModel>();
        await w.Next<DatabasePageViewModel>();
        await w.Next<AdvancedPageViewModel>();
        await w.Next<SummaryPageViewModel>();
        await w.Next<ProgressPageViewModel>();
        await w.Installed<FinishPageViewModel>();

        Assert.True(_host.Config.LoadOrDefault().AutoStart);
        Assert.Equal("kept", OldData());
        Assert.Empty(_ui.Asked); // the saved repository is not copied again
    });

    [Fact]
    public Task Failed_install_offers_retry_and_diagnostics() => UiThread.Run(async () =>
    {
        // Holding the host's port makes the StartPellaDex step fail with a port-in-use error.
        using var taken = Listen(_host.Port);
        using var w = await StartAsync();
        await w.ToSummary();
        await w.Next<ProgressPageViewModel>();
        await Drive.Until(() => w.Progress.Failed, "the install to fail");

        Assert.Contains($"Port {_host.Port} is already in use", w.Progress.ErrorMessage);
        Assert.True(w.Progress.Steps.Single(s => s.Step == SetupStep.StartPellaDex).IsFailed);
        Assert.True(w.CancelCommand.CanExecute(null));
        await Drive.Run(w.Progress.SaveDiagnosticsCommand, "Save diagnostics");
        Assert.True(File.Exists(w.Progress.DiagnosticsPath));
        // Saving diagnostics writes a file and opens its folder through FakeUi.
        Assert.Equal(new[] { Path.GetDirectoryName(w.Progress.DiagnosticsPath) }, _ui.Folders);

        // Freeing the port lets Retry run the install to the Finish page.
        taken.Stop();
        w.Progress.RetryCommand.Execute(null);
        await w.Installed<FinishPageViewModel>();
    });

    [Fact]
    public Task Cancel_asks_first_and_stops_a_running_install() => UiThread.Run(async () =>
    {
        using var w = await StartAsync();
        // Declining the first cancel leaves the wizard open on Welcome.
        _ui.Answers.Enqueue(false);
        await Drive.Run(w.CancelCommand, "Cancel");
        Assert.False(_ui.Closed);
        Assert.IsType<WelcomePageViewModel>(w.Current);

        await w.ToSummary();
        bool? wizardCancel = null;
        w.Progress.PropertyChanged += (_, e) =>
        {
            // When the status first starts with Downloading, this records whether the wizard's own
            // Cancel is enabled and cancels through the Progress page. The asserted false shows
            // the wizard's Cancel is disabled during the install.
            if (e.PropertyName != nameof(w.Progress.Status) || !w.Progress.Status.StartsWith("Downloading")) return;
            wizardCancel ??= w.CancelCommand.CanExecute(null);
            w.Progress.CancelCommand.Execute(null);
        };
        await w.Next<ProgressPageViewModel>();
        await Drive.Until(() => w.Progress.Failed, "the install to stop");

        Assert.False(wizardCancel);
        Assert.Equal(Text.ProgressCancelledPartial("Check your computer, Docker"), w.Progress.ErrorMessage);
        // No container remains after the cancel, and Retry stays available. The second wizard
        // Cancel asks to exit, and the empty answer queue answers yes, so the app closes.
        Assert.Equal("", _host.DockerCli("ps", "-a", "--format", "{{.Names}}"));
        Assert.True(w.Progress.RetryCommand.CanExecute(null));
        await Drive.Run(w.CancelCommand, "Cancel");
        Assert.Equal(new[] { "Cancel setup?", "Exit setup?" }, _ui.Asked);
        Assert.True(_ui.Closed);
    });
}

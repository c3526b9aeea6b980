using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.Tests;

public sealed class ManageJobsTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private string Names() => _host.DockerCli("ps", "-a", "--format", "{{.Names}}");

    [Fact]
    public async Task Uninstall_of_pelladex_keeps_the_data()
    {
        var workflow = await _host.InstalledAsync();
        var envFile = Path.Combine(_host.Root, "other.env");
        File.WriteAllText(envFile, "");
        _host.DockerCli("run", "-d", "-p", "39999:3003", "--name", "other", "-v", "other:/pelladex", "--env-file", envFile, "pelladex/pelladex:latest");
        var available = await workflow.GetUninstallAvailabilityAsync();
        Assert.True(available.CanRemovePellaDex);
        Assert.Equal(1, available.OtherContainerCount);
        _host.DockerCli("rm", "-f", "other");
        var steps = new List<UninstallProgress>();

        await workflow.UninstallAsync(new UninstallSelection(true, false, false), new InlineProgress<UninstallProgress>(steps.Add));

        Assert.Equal("", Names());
        Assert.Equal("", _host.DockerCli("images", "--format", "{{.Repository}}|{{.Tag}}|{{.ID}}", "pelladex/pelladex"));
        Assert.Contains("pelladex", _host.DockerCli("volume", "ls", "-q"));
        Assert.True(File.Exists(_host.Config.FilePath));
        Assert.Equal(new[] { StepState.Running, StepState.Done }, steps.Select(s => s.State));
    }

    [Fact]
    public async Task Uninstall_of_the_data_removes_the_volume_and_the_settings()
    {
        var workflow = await _host.InstalledAsync();

        await workflow.UninstallAsync(new UninstallSelection(true, true, false));

        Assert.DoesNotContain("pelladex", _host.DockerCli("volume", "ls", "-q"));
        Assert.False(File.Exists(_host.Config.FilePath));
    }

    [Fact]
    public async Task Uninstall_fails_while_docker_is_not_running_and_passes_where_docker_is_missing()
    {
        var workflow = await _host.InstalledAsync();
        _host.DockerCli("desktop", "quit");
        var steps = new List<UninstallProgress>();

        await Assert.ThrowsAsync<SetupException>(() => workflow.UninstallAsync(new UninstallSelection(true, true, false), new InlineProgress<UninstallProgress>(steps.Add)));

        Assert.Equal((UninstallStep.PellaDexContainers, StepState.Failed), (steps.Last().Step, steps.Last().State));
        Assert.True(File.Exists(_host.Config.FilePath));
        _host.Sys.Env["PATH"] = _host.Root;
        await workflow.UninstallAsync(new UninstallSelection(true, false, false));
    }

    [Fact]
    public async Task Uninstall_of_docker_desktop_quits_it_and_runs_the_elevated_uninstaller()
    {
        var helper = new ScriptedHelper(0, ElevatedProtocol.EncodeUninstallResult());
        var workflow = await _host.InstalledAsync(new ElevatedHelperClient(helper));

        await workflow.UninstallAsync(new UninstallSelection(false, false, true));

        Assert.StartsWith("Cannot connect", _host.DockerCli("info"));
        Assert.StartsWith("--uninstall-docker --pipe PellaDexSetup-", helper.Arguments);
    }

    [Fact]
    public async Task Failed_elevated_uninstall_is_reported_with_the_helpers_message()
    {
        var helper = new ScriptedHelper(1, ElevatedProtocol.EncodeError("Could not find the Docker Desktop uninstaller."));
        var workflow = await _host.InstalledAsync(new ElevatedHelperClient(helper));
        var steps = new List<UninstallProgress>();

        var ex = await Assert.ThrowsAsync<SetupException>(() => workflow.UninstallAsync(new UninstallSelection(false, false, true), new InlineProgress<UninstallProgress>(steps.Add)));

        Assert.Equal("Could not find the Docker Desktop uninstaller.", ex.Message);
        Assert.Equal(StepState.Failed, steps.Last().State);
    }

    [Fact]
    public async Task Diagnostics_are_written_with_their_sections()
    {
        var workflow = await _host.InstalledAsync();

        var file = await workflow.CollectDiagnosticsAsync("fatal: toomanyrequests", default);

        var text = await File.ReadAllTextAsync(file);
        Assert.StartsWith(_host.Sys.DataDirectory, file);
        foreach (var section in new[] { "System", "Docker locations", "docker ps -a", "PellaDex container log (last 100 lines)", "Known issues detected", "install.log (last 80 lines)" })
            Assert.Contains($"===== {section} =====", text);
        Assert.Contains("Docker Hub's download limit", text);
    }

    [Fact]
    public async Task Ssh_key_is_created_and_tested_against_the_git_host()
    {
        _host.FakeGitHost();
        var workflow = _host.Build();
        var result = await workflow.InstallAsync(_host.Request(edit: c => { c.SetupSshKey = true; c.SshHost = "github.com"; }), null!, null, false, default);

        Assert.StartsWith("ssh-ed25519 ", result.SshPublicKey);
        var test = await workflow.TestSshAsync("github.com", default);
        Assert.True(test.Success, test.Output);
        Assert.Contains("successfully authenticated", test.Output);

        _host.FakeGitHost("echo 'git@github.com: Permission denied (publickey).'; exit 255");
        var refused = await workflow.TestSshAsync("github.com", default);
        Assert.False(refused.Success);
        Assert.Contains("Add the public key", refused.Message);
    }

    [Fact]
    public async Task Elevated_helper_errors_come_back_over_the_pipe()
    {
        var client = new ElevatedHelperClient(new HelperLauncher());

        // The real helper runs here without Windows: its installer fails, and says so over the pipe.
        var ex = await Assert.ThrowsAsync<SetupException>(() => client.InstallDockerAsync(null!, default));

        Assert.StartsWith("Docker Desktop setup failed unexpectedly", ex.Message);
    }

    [Fact]
    public async Task Elevated_helper_refuses_wrong_arguments()
    {
        Assert.Equal(2, await new HelperLauncher().LaunchAsync("--install-docker --pipe other-pipe", default));
    }
}

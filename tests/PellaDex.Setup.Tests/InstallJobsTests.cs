using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.Tests;

public sealed class InstallJobsTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private static async Task<bool> HealthAsync(int port)
    {
        using var http = new HttpClient();
        return (await http.GetAsync($"http://127.0.0.1:{port}/health")).IsSuccessStatusCode;
    }

    [Fact]
    public async Task Express_install_starts_a_healthy_container_and_saves_the_settings()
    {
        var workflow = _host.Build();
        var steps = new List<SetupProgress>();

        var result = await workflow.InstallAsync(_host.Request(), new InlineProgress<SetupProgress>(steps.Add), null, false, default);

        Assert.Equal($"http://localhost:{_host.Port}", result.OpenUrl);
        Assert.True(await HealthAsync(_host.Port));
        Assert.Equal("running", _host.DockerCli("ps", "-a", "--filter", "name=^pelladex$", "--format", "{{.State}}"));
        Assert.Equal(_host.Port, _host.Config.LoadOrDefault().Port);
        Assert.Equal(new[] { SetupStep.CheckComputer, SetupStep.Docker, SetupStep.DownloadPellaDex, SetupStep.StartPellaDex, SetupStep.CopyRepositories, SetupStep.SshKey },
            steps.Select(s => s.Step).Distinct());
        Assert.Equal(StepState.Skipped, steps.Last(s => s.Step == SetupStep.CopyRepositories).State);
    }

    [Fact]
    public async Task Clean_reinstall_removes_the_old_container_and_volume_first()
    {
        var workflow = await _host.InstalledAsync();
        _host.DockerCli("exec", "pelladex", "touch", "/pelladex/old-data");
        var before = _host.DockerCli("ps", "-a");

        await workflow.InstallAsync(_host.Request(InstallKind.Clean), null!, null, false, default);

        Assert.NotEqual(0, int.Parse(_host.DockerCli("exec", "pelladex", "sh", "-c", "test -e /pelladex/old-data; echo $?")));
        Assert.True(await HealthAsync(_host.Port));
        Assert.NotEqual(before, _host.DockerCli("ps", "-a"));
    }

    [Fact]
    public async Task Repositories_are_copied_where_git_reads_them()
    {
        var repo = Path.Combine(_host.Root, "src", "my app");
        Directory.CreateDirectory(repo);
        await new Infrastructure.ProcessRunner().RunAsync("git", new[] { "init", "-q", repo });
        var notRepo = Directory.CreateDirectory(Path.Combine(_host.Root, "src", "notes")).FullName;
        var workflow = _host.Build();

        var result = await workflow.InstallAsync(_host.Request(edit: c => c.LocalReposToCopy = new() { repo, notRepo }), null!, null, false, default);

        Assert.Equal(new[] { "my_app" }, result.CopiedRepositories);
        Assert.Contains(result.Warnings, w => w.Contains("no .git folder"));
        Assert.Equal("true", _host.DockerCli("exec", "-u", "pelladex", "pelladex", "git", "-C", "/pelladex/local_clones/my_app", "rev-parse", "--is-inside-work-tree"));
    }

    [Fact]
    public async Task Docker_install_that_needs_a_restart_saves_the_settings_and_registers_the_resume()
    {
        _host.Sys.Env["PATH"] = _host.Root; // no docker.exe anywhere
        var helper = new ScriptedHelper(3010, ElevatedProtocol.EncodeResult(DockerInstallOutcome.RebootRequired));
        var workflow = _host.Build(new ElevatedHelperClient(helper));

        var ex = await Assert.ThrowsAsync<SetupException>(() => workflow.InstallAsync(_host.Request(), null!, null, false, default));

        Assert.Equal(SetupErrorKind.RestartRequired, ex.Kind);
        Assert.True(File.Exists(_host.Config.FilePath));
        Assert.Equal("\"/opt/PellaDex/PellaDex.Setup.exe\" --resume", _host.Resume.Registered);
    }

    [Fact]
    public async Task A_blocker_stops_the_install_before_docker_is_touched()
    {
        _host.Sys.OsBuild = 17763;
        var workflow = _host.Build();

        var ex = await Assert.ThrowsAsync<SetupException>(() => workflow.InstallAsync(_host.Request(), null!, null, false, default));

        Assert.Equal(SetupErrorKind.Unsupported, ex.Kind);
        Assert.Equal("", _host.DockerCli("ps", "-a", "--format", "{{.Names}}"));
    }

    [Fact]
    public async Task Start_stop_and_status()
    {
        var workflow = _host.Build();
        Assert.Equal("PellaDex is not installed", await workflow.GetStatusAsync(default));
        await workflow.InstallAsync(_host.Request(), null!, null, false, default);
        Assert.Equal($"PellaDex is running at http://localhost:{_host.Port}", await workflow.GetStatusAsync(default));

        await workflow.StopPellaDexAsync(default);
        Assert.Equal("PellaDex is stopped", await workflow.GetStatusAsync(default));
        _host.DockerCli("desktop", "quit");
        Assert.Equal("Docker is not running", await workflow.GetStatusAsync(default));

        await workflow.StartPellaDexAsync(null!, default); // starts the engine, then the container

        Assert.True(await HealthAsync(_host.Port));
        _host.Sys.Env["PATH"] = _host.Root;
        Assert.Equal("Docker is not installed", await workflow.GetStatusAsync(default));
    }
}

using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.Tests;

public sealed class SilentRunTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private string LogPath => Path.Combine(_host.Root, "install.log");

    private async Task<int> RunAsync(ISetupWorkflow workflow, string json, params string[] args)
    {
        var file = Path.Combine(_host.Root, "settings.json");
        await File.WriteAllTextAsync(file, json);
        var options = SilentRunner.Parse(new[] { "--silent", "/config=" + file }.Concat(args).ToList())!;
        return await SilentRunner.RunAsync(workflow, _host.TelemetryClient, new FileLog(LogPath), options, default);
    }

    [Fact]
    public async Task Silent_install_from_a_config_file_exits_0()
    {
        var workflow = _host.Build();

        Assert.Equal(SilentRunner.Ok, await RunAsync(workflow, $"{{ \"Port\": {_host.Port}, \"ImageTag\": \"2.1\" }}"));

        Assert.Equal("2.1", _host.Config.LoadOrDefault().ImageTag);
        Assert.Contains("pelladex/pelladex|2.1|", _host.DockerCli("images", "--format", "{{.Repository}}|{{.Tag}}|{{.ID}}"));
        // The last progress line is written before the finish line.
        var log = File.ReadAllLines(LogPath);
        Assert.Contains("Setup finished.", log[^1]);
        Assert.Contains("[Set up the SSH key] Skipped", log[^2]);
    }

    [Fact]
    public async Task Silent_run_with_an_invalid_config_file_exits_2_without_installing()
    {
        var workflow = _host.Build();

        Assert.Equal(SilentRunner.InvalidArguments, await RunAsync(workflow, "{ \"Port\": 70000 }"));

        Assert.Equal("", _host.DockerCli("ps", "-a", "--format", "{{.Names}}"));
        Assert.Null(SilentRunner.Parse(new[] { "--silent", "--bogus" }));
    }

    [Fact]
    public async Task Silent_run_that_needs_a_restart_exits_3010_without_registering_the_resume()
    {
        _host.Sys.Env["PATH"] = _host.Root;
        var workflow = _host.Build(new ElevatedHelperClient(new ScriptedHelper(3010, ElevatedProtocol.EncodeResult(DockerInstallOutcome.RebootRequired))));

        Assert.Equal(SilentRunner.RestartRequired, await RunAsync(workflow, $"{{ \"Port\": {_host.Port} }}"));

        Assert.Null(_host.Resume.Registered);
        Assert.True(File.Exists(_host.Config.FilePath));
    }
}

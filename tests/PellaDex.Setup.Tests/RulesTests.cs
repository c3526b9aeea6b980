using System.Net;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Tests;

public sealed class RulesTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private static string[] Keys(Action<SetupConfig> edit)
    {
        var c = new SetupConfig();
        edit(c);
        return ConfigValidator.Validate(c).Select(p => p.Key).ToArray();
    }

    [Fact]
    public void Validator_keys_each_problem_by_its_setting()
    {
        Assert.Empty(Keys(_ => { }));
        Assert.Equal(new[] { "Port", "MemoryPercent", "ServerThreads" }, Keys(c => { c.Port = 0; c.MemoryPercent = 95; c.ServerThreads = -1; }));
        Assert.Equal(new[] { "Timezone" }, Keys(c => c.Timezone = "Mars/Olympus"));
        Assert.Empty(Keys(c => c.Timezone = "Europe/Berlin"));
        Assert.Equal(new[] { "ImageTag" }, Keys(c => c.ImageTag = "-latest"));
        Assert.Equal(new[] { "PathPrefix" }, Keys(c => c.PathPrefix = "/pelladex/"));
        Assert.Empty(Keys(c => c.PathPrefix = "/tools/pelladex"));
        Assert.Equal(new[] { "ExtraEnv" }, Keys(c => c.ExtraEnv = new() { "GOOD=1", "no value" }));
        Assert.Equal(new[] { "SshHost" }, Keys(c => { c.SetupSshKey = true; c.SshHost = "git hub"; }));
        Assert.Equal(new[] { "TrustStorePath", "TrustStorePassword" }, Keys(c => c.TrustStorePath = "/no/such/file.ks"));
    }

    [Fact]
    public void Validator_requires_the_external_database_fields()
    {
        Assert.Equal(new[] { "DbEngine" }, Keys(c => c.DbEngine = "oracle"));
        Assert.Equal(new[] { "DbHost", "DbPassword", "DbSslMode" }, Keys(c => { c.DbEngine = "mariadb"; c.DbSslMode = "sometimes"; }));
        var ex = Assert.Throws<SetupException>(() => ConfigValidator.ThrowIfInvalid(new SetupConfig { Port = 0 }));
        Assert.Equal(SetupErrorKind.InvalidSettings, ex.Kind);
    }

    [Fact]
    public void Config_store_never_writes_passwords()
    {
        var store = _host.Config;
        store.Save(new SetupConfig { Port = 8080, DbEngine = "mysql", DbPassword = "s3cret", TrustStorePassword = "changeit" });

        Assert.DoesNotContain("s3cret", File.ReadAllText(store.FilePath));
        Assert.DoesNotContain("changeit", File.ReadAllText(store.FilePath));
        Assert.Equal(8080, store.LoadOrDefault().Port);
        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Equal(3003, store.LoadOrDefault().Port);
    }

    [Fact]
    public void External_config_carries_the_passwords_and_warns_of_unknown_keys()
    {
        var file = Path.Combine(_host.Root, "silent.json");
        File.WriteAllText(file, "{ \"port\": 4000, \"DbPassword\": \"s3cret\", \"TrustStorePassword\": \"changeit\", \"Colour\": \"blue\" }");

        var config = ConfigStore.LoadExternal(file, out var warnings);

        Assert.Equal((4000, "s3cret", "changeit"), (config.Port, config.DbPassword, config.TrustStorePassword));
        Assert.Contains("Colour", Assert.Single(warnings));
        File.WriteAllText(file, "[1, 2]");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConfigStore.LoadExternal(file, out _));
    }

    [Fact]
    public void Env_lines_follow_the_settings()
    {
        Assert.Equal(new[] { "PELLADEX_DB_ENGINE=h2" }, ContainerSettings.EnvLines(new SetupConfig()));

        var lines = ContainerSettings.EnvLines(new SetupConfig
        {
            Timezone = "Europe/Berlin", PathPrefix = "/pd", ServerThreads = 8, LargeCodebase = true, MemoryPercent = 70,
            TrustStorePath = "C:\\certs\\corp.ks", TrustStorePassword = "changeit",
            DbEngine = "mysql", DbHost = "db", DbPort = 3307, DbName = "pd", DbUser = "u", DbPassword = "p", ExtraEnv = new() { "A=1", " " },
        });

        Assert.Equal(new[]
        {
            "TZ=Europe/Berlin", "PELLADEX_PATH_PREFIX=/pd", "PELLADEX_SERVER_THREADS=8", "JAVA_TOOL_OPTIONS=-XX:MaxRAMPercentage=70",
            "PELLADEX_TRUSTSTORE=/java-truststore.ks", "PELLADEX_TRUSTSTORE_PASSWORD=changeit", "PELLADEX_DB_ENGINE=mysql",
            "PELLADEX_DB_HOST=db", "PELLADEX_DB_PORT=3307", "PELLADEX_DB_NAME=pd", "PELLADEX_DB_USER=u", "PELLADEX_DB_PASSWORD=p", "A=1",
        }, lines);
    }

    [Fact]
    public async Task Events_leave_at_the_flush_unless_the_run_turned_telemetry_off()
    {
        var workflow = _host.Build();
        var off = Path.Combine(_host.Root, "off.json");
        File.WriteAllText(off, $"{{ \"Port\": {_host.Port}, \"EnableTelemetry\": false }}");

        var options = SilentRunner.Parse(new[] { "--silent", "--config", off })!;
        Assert.Equal(SilentRunner.Ok, await SilentRunner.RunAsync(workflow, _host.TelemetryClient, NullLog.Instance, options, default));
        var bodies = _host.Telemetry.Bodies;
        Assert.Empty(bodies);
        Assert.Equal("turned off in settings", _host.TelemetryClient.GetStatus().DisabledReason);

        _host.Config.Save(new SetupConfig { Port = _host.Port });
        await workflow.InstallAsync(_host.Request(), null!, null, false, default);
        Assert.Empty(bodies);
        await _host.TelemetryClient.FlushAsync(TimeSpan.FromSeconds(5));

        Assert.Contains(bodies, b => b.Contains("\"installer/install-started\""));
        var succeeded = Assert.Single(bodies, b => b.Contains("\"installer/install-succeeded\""));
        Assert.DoesNotContain(_host.Sys.MachineGuid, succeeded);
        Assert.Contains("\"runMode\":\"wizard\"", succeeded);
        Assert.Equal(bodies.Count, _host.TelemetryClient.GetStatus().SentCount);
    }

    [Fact]
    public async Task Failed_posts_count_as_unreachable()
    {
        var client = new HttpTelemetryClient(new HttpTelemetryDependencies(_host.Sys, new SystemClock(), NullLog.Instance, "1", () => true),
            new RecordingHandler(HttpStatusCode.ServiceUnavailable));

        client.Track("installer/dashboard-action");
        await client.FlushAsync(TimeSpan.FromSeconds(5));

        Assert.Equal((0, 1), (client.GetStatus().SentCount, client.GetStatus().UnreachableCount));
    }

    [Fact]
    public void Failures_are_classified_by_kind_then_by_message()
    {
        Assert.Equal(new TelemetryFailure("config", "config-validation-failed"), TelemetryFailureClassifier.Classify(null, SetupErrorKind.InvalidSettings, "x"));
        Assert.Equal("restart-required", TelemetryFailureClassifier.Classify(SetupStep.Docker, SetupErrorKind.RestartRequired, "x").FailureCategory);
        Assert.Equal("docker-hub-rate-limit", TelemetryFailureClassifier.Classify(SetupStep.DownloadPellaDex, SetupErrorKind.General, "toomanyrequests: slow down").FailureCategory);
        Assert.Equal("other", TelemetryFailureClassifier.Classify(SetupStep.StartPellaDex, SetupErrorKind.General, "boom").FailureCategory);
    }

    [Fact]
    public void Docker_installer_must_be_signed_by_docker_itself()
    {
        Assert.Null(DockerDesktopInstaller.CheckSignature(new SignatureResult(true, "CN=Docker Inc, O=Docker Inc, L=Palo Alto, S=California, C=US", null)));
        Assert.NotNull(DockerDesktopInstaller.CheckSignature(new SignatureResult(true, "CN=Docker Incubator GmbH, O=Docker Incubator GmbH, C=DE", null)));
    }

    [Fact]
    public void Prerequisites_block_old_windows_and_ask_for_virtualization()
    {
        _host.Sys.OsBuild = 17763;
        _host.Sys.VirtualizationEnabled = false;

        var checks = new PrerequisiteChecker(_host.Sys).Run();

        Assert.True(PrerequisiteChecker.HasBlocker(checks));
        var virtualization = Assert.Single(checks, c => c.Id == "virtualization");
        Assert.True(virtualization.UserCanOverride);
        Assert.Equal(CheckSeverity.Warning, virtualization.Severity);
    }
}

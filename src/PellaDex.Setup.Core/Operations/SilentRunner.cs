/*
 * Runs setup without a UI. Parse turns command-line arguments into Options, and RunAsync sets the
 * telemetry run context, loads a configuration through LoadSilentConfig, calls the workflow's
 * InstallAsync with progress written to the log, and maps the outcome to an exit code.
 * Config-loading failures come back as an exit code rather than an exception, and are reported to
 * telemetry as a config-parse failure before RunAsync returns. The finally block flushes telemetry
 * with a bounded wait on each exit from RunAsync.
 */
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Headless installer/manager run: no UI, logs to stdout, returns the process exit code.
/// </summary>
public static class SilentRunner
{
    /// <summary>
    /// Exit codes from RunAsync. RestartRequired (3010) is declared separately below.
    /// </summary>
    public const int Ok = 0;
    public const int Failed = 1;
    public const int InvalidArguments = 2;

    /// <summary>
    /// A null ConfigFile means no external file. Clean selects InstallKind.Clean instead of Fresh.
    /// Resume loads the saved config and is also passed to InstallAsync as isResume.
    /// </summary>
    public sealed record Options(string? ConfigFile, bool Clean, bool Resume);

    /// <summary>Parse /silent arguments; null when invalid.</summary>
    public static Options? Parse(IReadOnlyList<string> args)
    {
        string? config = null;
        var clean = false;
        var resume = false;
        for (var i = 0; i < args.Count; i++)
        {
            // The switch compares the lowercased argument, so "--SILENT" and "/S" also match. The
            // silent flags are accepted but change nothing. A repeated config argument keeps the
            // last value.
            switch (args[i].ToLowerInvariant())
            {
                case "--silent" or "/s":
                    break;
                case "--clean" or "/clean":
                    clean = true;
                    break;
                case "--resume":
                    resume = true;
                    break;
                // A trailing "--config" with no value skips this case and reaches default. It does
                // not start with "--config=", so Parse returns null.
                case "--config" when i + 1 < args.Count:
                    config = args[++i];
                    break;
                default:
                    // "/config=" is 8 characters and "--config=" is 9, so each slice starts just
                    // after the equals sign. For example, /config="a.json" yields a.json once the
                    // quotes are trimmed. Any unrecognised argument makes the whole parse invalid.
                    if (args[i].StartsWith("/config=", StringComparison.OrdinalIgnoreCase))
                        config = args[i][8..].Trim('"');
                    else if (args[i].StartsWith("--config=", StringComparison.OrdinalIgnoreCase))
                        config = args[i][9..].Trim('"');
                    else
                        return null;
                    break;
            }
        }

        return new Options(config, clean, resume);
    }

    public const int RestartRequired = 3010;

    public static async Task<int> RunAsync(
        ISetupWorkflow workflow,
        ITelemetryClient telemetry,
        ILog log,
        Options options,
        CancellationToken ct)
    {
        telemetry.SetRunContext(new TelemetryRunContext
        {
            RunMode = options.Resume ? "resume" : "silent",
            SetupType = "silent",
            IsSilent = true,
            HasExternalConfig = options.ConfigFile is not null,
        });

        try
        {
            var (config, loadExit, loadErrorKind) = LoadSilentConfig(workflow, options, log);
            // loadExit is set only when loading failed, and then config is null. So the config!
            // below is reached only with a loaded config.
            if (loadExit is { } exitCode)
            {
                TrackConfigParseFailure(telemetry, loadErrorKind);
                return exitCode;
            }

            var kind = options.Clean ? InstallKind.Clean : InstallKind.Fresh;

            var result = await workflow.InstallAsync(
                    new SetupRequest
                    {
                        Config = config!,
                        Kind = kind,
                        IsSilent = true,
                        SetupType = "silent",
                        HasExternalConfig = options.ConfigFile is not null,
                    },
                    new InlineProgress<SetupProgress>(p => log.Info($"[{SetupProgress.Title(p.Step)}] {p.State}: {p.Message}")),
                    confirmReplace: null,
                    isResume: options.Resume,
                    ct: ct)
                .ConfigureAwait(false);
            log.Info($"Setup finished. PellaDex is ready at {result.OpenUrl}");
            if (result.SshPublicKey is not null)
                log.Info($"PellaDex public SSH key: {result.SshPublicKey}");
            return Ok;
        }
        catch (SetupException sx) when (sx.Kind == SetupErrorKind.RestartRequired)
        {
            // A distinct code so unattended scripts can decide their own reboot strategy.
            log.Warn(sx.Message);
            return RestartRequired;
        }
        catch (SetupException sx) when (sx.Kind == SetupErrorKind.InvalidSettings)
        {
            // An InvalidSettings error raised during install maps to the same code (2) as invalid
            // arguments. These filtered catches must stay ahead of the general SetupException
            // catch.
            log.Error(sx.Message);
            return InvalidArguments;
        }
        catch (SetupException sx)
        {
            log.Error(sx.Message);
            return Failed;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            log.Error($"Setup failed: {ex.Message}");
            return Failed;
        }
        finally
        {
            // Bounded wait so an unreachable telemetry endpoint can't hang a CI/silent
            // install past the caller's timeout. Whatever sits in the queue after this
            // is a best-effort loss for an unattended run.
            await telemetry.FlushAsync(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
        }
    }

    private readonly record struct SilentConfigLoad(
        SetupConfig? Config,
        int? ExitCode,
        SetupErrorKind? TelemetryKind);

    /// <summary>
    /// Uses one of three sources: an external file, whose warnings are logged and which is then
    /// validated; the workflow's saved config when resuming; or a default config with the detected
    /// IANA timezone. The result carries either a Config or an ExitCode, never both.
    /// </summary>
    private static SilentConfigLoad LoadSilentConfig(ISetupWorkflow workflow, Options options, ILog log)
    {
        try
        {
            SetupConfig cfg;
            if (options.ConfigFile is not null)
            {
                cfg = ConfigStore.LoadExternal(options.ConfigFile, out var warnings);
                foreach (var w in warnings)
                    log.Warn(w);
                ConfigValidator.ThrowIfInvalid(cfg);
            }
            else if (options.Resume)
            {
                cfg = workflow.LoadConfig();
            }
            else
            {
                cfg = new SetupConfig { Timezone = TimezoneHelper.DetectIana() };
            }

            return new SilentConfigLoad(cfg, null, null);
        }
        catch (SetupException ex) when (ex.Kind == SetupErrorKind.InvalidSettings)
        {
            log.Error(ex.Message);
            return new SilentConfigLoad(null, InvalidArguments, SetupErrorKind.InvalidSettings);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // TelemetryKind stays null for I/O, JSON and access failures, so
            // TrackConfigParseFailure reports them as "Unknown".
            log.Error($"Setup failed: {ex.Message}");
            return new SilentConfigLoad(null, Failed, null);
        }
    }

    private static void TrackConfigParseFailure(ITelemetryClient telemetry, SetupErrorKind? kind)
    {
        // Sent only from the config-loading path. Failures during InstallAsync are not tracked
        // here.
        telemetry.Track("installer/install-failed", new Dictionary<string, object?>
        {
            ["failed-phase"] = "config-parse",
            ["failed-step"] = "ConfigValidation",
            ["error-kind"] = kind == SetupErrorKind.InvalidSettings ? "InvalidSettings" : "Unknown",
            ["failure-category"] = "config-validation-failed",
        });
    }
}

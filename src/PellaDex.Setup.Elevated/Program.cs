/*
 * Runs as an elevated helper that checks its arguments, connects back to the caller's named pipe
 * and performs exactly one Docker Desktop action, reporting log lines, progress and a final result
 * or error as encoded text lines. Exit code 2 means invalid arguments and 1 means the pipe failed
 * or the action threw. Log, progress and results all write through one locked Send helper.
 */
using System.Linq;
using System.IO.Pipes;
using System.Net.Http;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.Elevated;

/// <summary>
/// Elevated Docker Desktop installer.
/// Accepts --install-docker or --uninstall-docker and --pipe NAME.
/// Performs the requested action, streams progress to the client, and exits with 0 on success
/// or 3010 when a Docker Desktop install needs a restart to finish.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var install = args.Contains("--install-docker");
        var uninstall = args.Contains("--uninstall-docker");
        var pipeIdx = Array.IndexOf(args, "--pipe");

        // Rejects both flags or neither, a missing value after --pipe, and any name failing
        // IsSafePipeName.
        if (install == uninstall || pipeIdx < 0 || pipeIdx + 1 >= args.Length || !IsSafePipeName(args[pipeIdx + 1]))
        {
            return 2;
        }

        var pipeName = args[pipeIdx + 1];
        await using var client = ElevatedPipe.CreateClient(pipeName);

        try
        {
            // Waits at most 15 seconds for the caller's pipe server.
            await client.ConnectAsync(15_000).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return 1; // client is gone or did not answer; nothing to report to
        }

        await using var writer = new StreamWriter(client) { AutoFlush = true };

        var gate = new object();
        // The lock serializes every write to the shared writer, so log, progress and result lines
        // never interleave.
        void Send(string line) { lock (gate) { writer.WriteLine(line); } }

        var log = new PipeLog(Send);
        var installer = Composition.CreateDockerInstaller(log);

        int result;
        try
        {
            if (uninstall)
            {
                await installer.UninstallAsync(CancellationToken.None).ConfigureAwait(false);
                Send(ElevatedProtocol.EncodeUninstallResult());
                result = 0;
            }
            else
            {
                var progress = new InlineProgress<SetupProgress>(p => Send(ElevatedProtocol.Encode(p)));
                var outcome = await installer.InstallAsync(progress, CancellationToken.None).ConfigureAwait(false);
                Send(ElevatedProtocol.EncodeResult(outcome));
                // Only RebootRequired maps to 3010, and every other outcome maps to 0.
                result = outcome == DockerInstallOutcome.RebootRequired ? 3010 : 0;
            }
        }
        catch (SetupException ex)
        {
            log.Error(ex.Message);
            Send(ElevatedProtocol.EncodeError(ex.Message));
            result = 1;
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
        {
            log.Error(ex.ToString());
            var action = uninstall ? "uninstallation" : "installation";
            Send(ElevatedProtocol.EncodeError($"Docker Desktop {action} failed: {ex.Message}"));
            result = 1;
        }
        catch (Exception ex)
        {
            log.Error(ex.ToString());
            Send(ElevatedProtocol.EncodeError($"Docker Desktop setup failed unexpectedly: {ex.Message}"));
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// The prefix is 14 characters and lengths 16 to 79 are accepted, so at least two more
    /// characters must follow, such as "PellaDexSetup-ab", all ASCII letters, digits or hyphens.
    /// </summary>
    private static bool IsSafePipeName(string name) =>
        name.StartsWith("PellaDexSetup-", StringComparison.Ordinal)
        && name.Length is > 15 and < 80
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
}

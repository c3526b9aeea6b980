/*
 * Starts a process with its arguments passed one by one and, unless it goes through the shell,
 * collects stdout and stderr lines into one buffer, handing each line to an optional callback. A
 * timeout or the caller's token kills the whole process tree. Only the caller's cancellation is
 * thrown; a timeout or a start failure becomes a result with exit code -1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Runs a program with an argument list and collects its stdout and stderr as one text.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(
        string fileName, IReadOnlyList<string> arguments, ProcessOptions? options = null, CancellationToken ct = default)
    {
        options ??= new ProcessOptions();
        ct.ThrowIfCancellationRequested();
        var psi = new ProcessStartInfo(fileName) { UseShellExecute = options.ShellExecute };
        // ArgumentList escapes each argument separately, so argument text is never joined into one
        // command line by hand.
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        if (!options.ShellExecute)
        {
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
            psi.CreateNoWindow = true;
        }

        var output = new StringBuilder();
        void OnData(object? sender, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            // The two output events can fire on different threads, so the buffer and the callback
            // run under one lock and the callback sees one line at a time.
            lock (output)
            {
                output.AppendLine(e.Data);
                options.OnLine?.Invoke(e.Data);
            }
        }

        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += OnData;
        process.ErrorDataReceived += OnData;
        try
        {
            if (!process.Start()) return new ProcessResult(-1, $"{fileName} could not be started.");
        }
        catch (Win32Exception ex)
        {
            return new ProcessResult(-1, $"{fileName} could not be started: {ex.Message}");
        }
        if (!options.ShellExecute)
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (options.Timeout is { } timeout) limit.CancelAfter(timeout);
        try
        {
            // Also waits until the redirected output has been read to the end.
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            // Rethrows when the caller cancelled; only a timeout goes on to return a result with
            // the note appended.
            ct.ThrowIfCancellationRequested();
            lock (output)
            {
                output.AppendLine($"{Path.GetFileName(fileName)} timed out after {options.Timeout} and was stopped.");
                return new ProcessResult(-1, output.ToString());
            }
        }
        lock (output) return new ProcessResult(process.ExitCode, output.ToString());
    }
}

/*
 * Streams an HTTP response body to a file in 80 KiB chunks. It reports progress about four times a
 * second and once more at the end. One shared HttpClient serves every download. The response is
 * taken as soon as its headers arrive, so the body is never held in memory as a whole.
 */
using System.Diagnostics;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Downloads a URL to a file and reports the progress.</summary>
public sealed class HttpDownloader : IDownloader
{
    private static readonly HttpClient Client = new();

    public async Task DownloadAsync(string url, string destination, IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient signals its own timeout as a cancellation. When the caller's token was
            // not cancelled, that becomes an HttpRequestException, so callers see a network
            // failure rather than a user cancel.
            throw new HttpRequestException("The download server did not answer in time.", ex);
        }
        using (response)
        {
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length; DownloadProgress.Fraction is then null
            // too.
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = File.Create(destination);
            var buffer = new byte[81920];
            var watch = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // A few reports a second are enough for a progress bar.
                if (watch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                {
                    lastReport = watch.Elapsed;
                    progress.Report(new DownloadProgress(done, total, done / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
                }
            }
            // A last report after the loop, so the final byte count always reaches the caller even
            // when the last chunk came within 250 ms.
            progress.Report(new DownloadProgress(done, total, done / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
        }
    }
}

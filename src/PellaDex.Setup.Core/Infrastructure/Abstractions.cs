/*
 * Declares seams for downloading a file with progress reports, for checking a file's Authenticode
 * signature, and for a clock with an awaitable delay.
 */
using System.Security.Cryptography.X509Certificates;

namespace PellaDex.Setup.Infrastructure;

public interface IDownloader
{
    Task DownloadAsync(string url, string destination, IProgress<DownloadProgress> progress, CancellationToken ct);
}

public interface IAuthenticodeVerifier
{
    SignatureResult Verify(string path);
}

public interface IClock
{
    DateTime UtcNow { get; }
    Task DelayAsync(TimeSpan delay, CancellationToken ct = default);
}

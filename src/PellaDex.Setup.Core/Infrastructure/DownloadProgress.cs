namespace PellaDex.Setup.Infrastructure;

/// <summary>How far a download has come.</summary>
public sealed record DownloadProgress(long BytesDone, long? BytesTotal, double BytesPerSecond)
{
    /// <summary>Share downloaded; null when the size is unknown.</summary>
    public double? Fraction => BytesTotal is > 0 ? (double)BytesDone / BytesTotal.Value : null;
}

/// <summary>Outcome of checking a file's Authenticode signature.</summary>
public sealed record SignatureResult(bool IsValid, string? SignerSubject, string? Problem);

namespace PellaDex.Setup.Infrastructure;

/// <summary>Asks a URL whether it answers with success.</summary>
public sealed class HttpProbe : IHttpProbe
{
    /// <summary>
    /// A server that does not answer within 5 s counts as unhealthy.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>True for a 2xx answer; false for any other answer or failure.</summary>
    public async Task<bool> IsHealthyAsync(string url, CancellationToken ct)
    {
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}

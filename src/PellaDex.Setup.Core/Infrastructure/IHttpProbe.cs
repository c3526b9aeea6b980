/*
 * Declares a cancellable async yes/no health check against a URL.
 */
namespace PellaDex.Setup.Infrastructure;

public interface IHttpProbe
{
    Task<bool> IsHealthyAsync(
        string url,
        CancellationToken ct
    );
}

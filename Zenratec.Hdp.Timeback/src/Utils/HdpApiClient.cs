/*
 * Every request is built from the single stored HDP record, which is read again on each call, so a
 * changed URL, token or SSL setting applies from the next request on.
 */
using Zenratec.Hdp.Timeback.Database;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// Calls {url}/vmbackup/api/v1{Endpoint}?{Parameters} of the stored HDP with its access token;
/// Timeout is in seconds.
/// </summary>
internal class HdpApiClient
{
    public string Endpoint { get; set; } = "";
    public string? Parameters { get; set; }
    public int Timeout { get; set; } = 60;

    public HttpResponse Get() => CreateClient(out var url).Get(url);

    public HttpResponse Post(object data) => CreateClient(out var url).Post(url, data);

    public HttpResponse Put(object data) => CreateClient(out var url).Put(url, data);

    public HttpResponse Delete() => CreateClient(out var url).Delete(url);

    private HttpClient CreateClient(out string url)
    {
        using var db = new AppDbContext();
        // SingleOrDefault also throws when more than one HDP row exists.
        var hdpInfo = db.HdpInfo.SingleOrDefault() ?? throw new HdpApiClientException("No HDP information.");

        url = hdpInfo.Url + "/vmbackup/api/v1" + Endpoint;
        // Null or empty parameters add no "?".
        if (!string.IsNullOrEmpty(Parameters))
        {
            url += "?" + Parameters;
        }

        return new HttpClient
        {
            BearerToken = hdpInfo.AccessToken,
            VerifySsl = hdpInfo.VerifySsl,
            Timeout = Timeout
        };
    }
}

/// <summary>
/// Thrown when no HDP record is stored.
/// </summary>
internal class HdpApiClientException(string message) : Exception(message)
{
}

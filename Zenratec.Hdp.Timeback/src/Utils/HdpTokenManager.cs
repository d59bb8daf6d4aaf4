using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Services;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// Renews the stored HDP token pair through {url}/vmbackup/api/v1/auth/refresh.
/// </summary>
internal class HdpTokenManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    private static readonly ILogger logger = Application.GetLogger<HdpTokenManager>();

    /// <summary>
    /// Sends the refresh token as bearer and the access token in the body, and stores the new
    /// pair. A rejected refresh means the HDP session has expired.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void RefreshToken()
    {
        using var db = new AppDbContext();
        var hdpInfo = db.HdpInfo.SingleOrDefault() ?? throw new HdpApiClientException("No HDP information.");

        var client = new HttpClient { BearerToken = hdpInfo.RefreshToken, VerifySsl = hdpInfo.VerifySsl };
        var payload = JsonSerializer.Serialize(new { access_token = hdpInfo.AccessToken });
        var response = client.Post(hdpInfo.Url + "/vmbackup/api/v1/auth/refresh", payload);
        if (!response.IsSuccess)
        {
            logger.LogError($"Failed to refresh HDP token: {response}");
            throw new HdpApiInvocationException(HdpApiInvocationError.SessionExpired);
        }

        var tokenPair = JsonSerializer.Deserialize<HdpAccessTokenPair>(response.Content)!;
        hdpInfo.AccessToken = tokenPair.AccessToken;
        hdpInfo.RefreshToken = tokenPair.RefreshToken;
        db.SaveChanges();
        logger.LogInformation("Refreshed HDP token.");
    }

    /// <summary>
    /// Refreshes the token every hour for as long as the agent runs, so the HDP session never
    /// lapses; a failed refresh is logged and tried again an hour later.
    /// </summary>
    public static void PeriodicallyRefreshToken()
    {
        while (true)
        {
            try
            {
                if (HdpUtils.HasHdpInfo())
                {
                    RefreshToken();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to refresh HDP token.");
            }
            Thread.Sleep(RefreshInterval);
        }
    }
}

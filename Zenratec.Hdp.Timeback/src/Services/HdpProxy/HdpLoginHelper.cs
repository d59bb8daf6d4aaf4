/*
 * Logs in to an HDP server, stores the returned tokens and hands back the identifiers found in the
 * access token. Login posts the credentials through SendRequest. On success SaveResponse replaces
 * the stored HDP row and DecodeJwt reads the claims; otherwise the status code picks the
 * HdpLoginException that is raised. Saving happens before decoding, so a token lacking the
 * expected claims is still stored.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils.Http;

namespace Zenratec.Hdp.Timeback.Services.HdpProxy;

/// <summary>
/// The helper class to handle logging in HDP.
/// </summary>
/// <param name="logger">The logger of <see cref="HdpProxyService"/>.</param>
/// <param name="request">The login request.</param>
internal class HdpLoginHelper(ILogger<HdpProxyService> logger, HdpLoginRequest request)
{
    private ILogger<HdpProxyService> logger = logger;
    private HdpLoginRequest request = request;

    /// <summary>
    /// Logs in HDP and returns the HDP JWT.
    /// </summary>
    /// <returns>The HDP JWT.</returns>
    public HdpJwt Login()
    {
        var response = SendRequest();
        if (response.IsSuccess)
        {
            var tokenPair = JsonSerializer.Deserialize<HdpAccessTokenPair>(response.Content)!;
            SaveResponse(tokenPair);
            return DecodeJwt(tokenPair.AccessToken!);
        }

        if (response.StatusCode == 401)
        {
            logger.LogError(response.Content);
            var error = JsonSerializer.Deserialize<HdpError>(response.Content)!;
            // Only a 401 body is parsed for an HDP return code; 404 and every other failure carry
            // -1 instead.
            throw new HdpLoginException(HdpLoginError.AuthError, error.ReturnCode);
        }
        else if (response.StatusCode == 404)
        {
            logger.LogError(response.Content);
            throw new HdpLoginException(HdpLoginError.ApiNotFound, -1);
        }
        else
        {
            logger.LogError(response.Content);
            throw new HdpLoginException(HdpLoginError.Misc, -1);
        }
    }

    private HttpResponse SendRequest()
    {
        var client = new HttpClient { VerifySsl = request.VerifySsl };
        // The fixed login path is appended directly, so a Url ending in a slash yields a double
        // slash.
        var url = request.Url + "/vmbackup/api/v1/auth/login";
        var payload = JsonSerializer.Serialize(new
        {
            username = request.Username,
            password = request.Password,
            securityCode = request.SecurityCode,
            ntlmType = request.Bmr ? 0 : 2
        });
        return client.Post(url, payload);
    }

    private void SaveResponse(HdpAccessTokenPair tokenPair)
    {
        using var db = new AppDbContext();
        // SingleOrDefault assumes at most one HDP row, and more than one throws. The removal and
        // the addition commit together in the single SaveChanges below.
        var hdpInfo = db.HdpInfo.SingleOrDefault();
        if (hdpInfo is not null)
        {
            logger.LogInformation("Remove existing '" + hdpInfo.Url + "' from database.");
            db.HdpInfo.Remove(hdpInfo);
        }

        db.HdpInfo.Add(new HdpInfo
        {
            Url = request.Url,
            AccessToken = tokenPair.AccessToken,
            RefreshToken = tokenPair.RefreshToken,
            VerifySsl = request.VerifySsl
        });
        db.SaveChanges();
    }

    private static HdpJwt DecodeJwt(string accessToken)
    {
        // The constructor only parses the token's segments, and no signature or expiry check
        // happens here. A missing hdp_uuid or user_uuid claim throws from the dictionary indexer.
        var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(accessToken);
        return new HdpJwt
        {
            Payload =
            {
                HdpUuid = (string)jwt.Payload["hdp_uuid"],
                UserUuid = (string)jwt.Payload["user_uuid"]
            },
            Signature = jwt.RawSignature
        };
    }
}

/*
 * Replaces the stored HDP connection settings after checking them against the server. Update reads
 * the current row and settles the SSL-verification flag first, because TestConnection and
 * TestTokens both read it from a field. It then probes the server and either validates the new
 * tokens or carries over the stored ones. Any failed check throws an UpdateHdpInfoException before
 * SaveChanges, leaving the stored row untouched.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils.Http;

namespace Zenratec.Hdp.Timeback.Services.HdpProxy;

/// <summary>
/// The helper class to handle updating HDP info.
/// </summary>
/// <param name="logger">The logger.</param>
/// <param name="request">The update request.</param>
internal class UpdateNasInfoHelper(ILogger logger, UpdateHdpInfoRequest request)
{
    private ILogger logger = logger;
    private UpdateHdpInfoRequest request = request;
    private bool verifySsl;

    /// <summary>
    /// Updates the HDP info.
    /// </summary>
    public void Update()
    {
        using var db = new AppDbContext();

        // Gets current config.
        var hdpInfo = db.HdpInfo.SingleOrDefault();
        var newHdpInfo = new HdpInfo();
        if (request.VerifySsl == null)
        {
            // With no flag in the request, verification stays on unless a stored row has it off.
            // No row gives true, a stored false gives false and a stored true gives true.
            verifySsl = hdpInfo == null || hdpInfo.VerifySsl == true;
        }
        else
        {
            verifySsl = request.VerifySsl.Value;
        }

        // Tests the HDP connection.
        TestConnection();
        newHdpInfo.Url = request.Url;
        newHdpInfo.VerifySsl = verifySsl;

        // Tests the tokens.
        if (string.IsNullOrEmpty(request.AccessToken))
        {
            if (hdpInfo == null)
            {
                // Omitting tokens is allowed only when there are stored ones to keep.
                throw new UpdateHdpInfoException(UpdateHdpInfoError.TokensRequired);
            }
            newHdpInfo.AccessToken = hdpInfo.AccessToken;
            newHdpInfo.RefreshToken = hdpInfo.RefreshToken;
        }
        else
        {
            TestTokens();
            newHdpInfo.AccessToken = request.AccessToken;
            newHdpInfo.RefreshToken = request.RefreshToken;
        }

        // Updates database.
        if (hdpInfo is not null)
        {
            logger.LogInformation("Remove existing HDP '" + hdpInfo.Url + "'.");
            // Remove and Add are committed together by SaveChanges, so afterwards the table holds
            // only the new row.
            db.HdpInfo.Remove(hdpInfo);
        }
        logger.LogInformation("Add HDP '" + newHdpInfo.Url + "'.");
        db.HdpInfo.Add(newHdpInfo);
        db.SaveChanges();
    }

    private void TestConnection()
    {
        var client = new HttpClient { VerifySsl = verifySsl };
        try
        {
            // The swagger document is fetched only as a reachability probe, and its content is
            // ignored.
            var response = client.Get(request.Url + "/vmbackup/api/v1/swagger.json");
            if (!response.IsSuccess)
            {
                logger.LogError(response.ToString());
                throw new UpdateHdpInfoException(UpdateHdpInfoError.NasInaccessible);
            }
        }
        catch (HttpRequestException ex)
        {
            switch (ex.Error)
            {
                case HttpRequestError.UnreachableHost:
                    throw new UpdateHdpInfoException(UpdateHdpInfoError.NasInaccessible);
                case HttpRequestError.InvalidSslCert:
                    throw new UpdateHdpInfoException(UpdateHdpInfoError.InvalidSslCert);
                default:
                    // Other transport errors are rethrown unchanged, keeping their original stack
                    // trace.
                    throw;
            }
        }
    }

    private void TestTokens()
    {
        // The refresh endpoint is called with the refresh token as bearer and the access token in
        // the body. Any non-success status counts as invalid tokens.
        var client = new HttpClient
        {
            BearerToken = request.RefreshToken,
            VerifySsl = verifySsl
        };
        var url = request.Url + "/vmbackup/api/v1/auth/refresh";
        var payload = JsonSerializer.Serialize(new { access_token = request.AccessToken });
        var response = client.Post(url, payload);
        if (!response.IsSuccess)
        {
            logger.LogError(response.ToString());
            throw new UpdateHdpInfoException(UpdateHdpInfoError.InvalidTokens);
        }
    }
}

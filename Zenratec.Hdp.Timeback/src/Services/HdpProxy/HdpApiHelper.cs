/*
 * Sends one HDP API request described by an HdpApiRequest and wraps the result as an
 * HdpApiResponse. InvokeApi calls SendRequest, which builds a fresh client for each attempt and
 * dispatches on the HTTP method. On a 401 it asks HdpTokenManager to refresh the token and sends
 * once more. TLS-version errors restart the whole invocation, counted in an instance field, and
 * client errors become a NoHdpInfo invocation error.
 */
using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Utils.Http;

namespace Zenratec.Hdp.Timeback.Services.HdpProxy;

/// <summary>
/// The helper class to handle HDP API invocation.
/// </summary>
/// <param name="logger">The logger of <see cref="HdpProxyService"/>.</param>
/// <param name="request">The HDP API request.</param>
internal class HdpApiHelper(ILogger<HdpProxyService> logger, HdpApiRequest request)
{
    private ILogger<HdpProxyService> logger = logger;
    private HdpApiRequest request = request;
    /// <summary>
    /// Shared by the recursive retries below, so three retries means at most four attempts in total
    /// per helper.
    /// </summary>
    private int retryCount = 0;

    /// <summary>
    /// Invokes the HDP API.
    /// </summary>
    /// <returns>The response of the API.</returns>
    public HdpApiResponse InvokeApi()
    {
        try
        {
            var response = SendRequest();
            if (response.StatusCode == 401)
            {
                logger.LogInformation("HDP token has expired. Try to refresh the token.");
                HdpTokenManager.RefreshToken();
                // Only one retry follows the refresh; a second 401 is returned to the caller as
                // is.
                response = SendRequest();
            }

            return new HdpApiResponse
            {
                StatusCode = response.StatusCode,
                Content = response.Content
            };
        }
        catch (HttpRequestException ex) when (ex.Error == HttpRequestError.UnsupportedTlsVersion && retryCount < 3)
        {
            logger.LogWarning($"Got TLS error. Retry... ({++retryCount})");
            // Recursion starts again from the first send, including the 401 check.
            return InvokeApi();
        }
        catch (HdpApiClientException ex)
        {
            logger.LogError(ex.Message);
            throw new HdpApiInvocationException(HdpApiInvocationError.NoHdpInfo);
        }
    }

    private HttpResponse SendRequest()
    {
        var client = new HdpApiClient
        {
            Endpoint = request.Endpoint,
            Parameters = request.Parameters,
            Timeout = request.Timeout
        };
        // ToUpper makes the match case-insensitive, so "get" and "Get" both select GET.
        switch (request.Method.ToUpper())
        {
            case "GET":
                EnsurePayloadIsEmpty();
                return client.Get();
            case "POST":
                return client.Post(GetPayloadData());
            case "PUT":
                return client.Put(GetPayloadData());
            case "DELETE":
                EnsurePayloadIsEmpty();
                return client.Delete();
            default:
                throw new HdpApiInvocationException(HdpApiInvocationError.InvalidMethod);
        }
    }

    private object GetPayloadData()
    {
        // A missing payload becomes an empty string, which POST and PUT send as is and which
        // passes the GET/DELETE check.
        if (request.Payload is null)
        {
            return "";
        }
        if (request.Payload is FileStream)
        {
            return request.Payload;
        }
        return request.Payload.ToString()!;
    }

    private void EnsurePayloadIsEmpty()
    {
        if (GetPayloadData() is string data && !string.IsNullOrEmpty(data))
        {
            throw new HdpApiInvocationException(HdpApiInvocationError.PayloadNotAllowed);
        }
    }
}

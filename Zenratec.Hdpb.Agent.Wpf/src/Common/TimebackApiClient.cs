/*
 * Sends JSON HTTP requests with a bearer token to a service on the local machine and wraps each
 * reply in a status-and-body record. GetAsync, PostAsync and PutAsync each build a request
 * delegate that InvokeHttpRequestAsync runs through InvokeHttpRequestAsyncCore, which sets the
 * token from TokenManager before each attempt. A 401 triggers one token refresh and one retry. Any
 * other non-2xx status throws TimebackApiException, and a transport failure is logged before the
 * shutdown path runs and the exception is rethrown.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

public record TimebackApiResponse
{
    public required int StatusCode { get; init; }
    public required string Content { get; init; }
    /// <summary>
    /// The range is inclusive at both ends, so 204 counts as success and 300 does not.
    /// </summary>
    public bool IsSuccessful => 200 <= StatusCode && StatusCode <= 299;

    public override string ToString() => $"[{StatusCode}] {Content}";
}

public class TimebackApiClient
{
    /// <summary>
    /// One client is shared by all instances. The static constructor creates it once, with proxies
    /// disabled and manual client certificates.
    /// </summary>
    private static readonly HttpClient httpClient;
    static TimebackApiClient()
    {
        var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual, ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator, UseProxy = false };
        httpClient = new HttpClient(handler);
    }

    public async Task<TimebackApiResponse> GetAsync(string endpoint)
    {
        logger.Debug($"GET {endpoint}");
        return await InvokeHttpRequestAsync(async httpClient => await httpClient.GetAsync(MakeUrl(endpoint)));
    }
    public async Task<TimebackApiResponse> PostAsync(string endpoint, string data)
    {
        logger.Debug($"POST {endpoint}");
        return await InvokeHttpRequestAsync(async httpClient => {
            var content = new StringContent(data, Encoding.UTF8, "application/json");
            return await httpClient.PostAsync(MakeUrl(endpoint), content);
        });
    }
    public async Task<TimebackApiResponse> PutAsync(string endpoint, string data)
    {
        logger.Debug($"PUT {endpoint}");
        return await InvokeHttpRequestAsync(async httpClient => {
            var content = new StringContent(data, Encoding.UTF8, "application/json");
            return await httpClient.PutAsync(MakeUrl(endpoint), content);
        });
    }

    private async Task<TimebackApiResponse> InvokeHttpRequestAsync(InvokeRequestDelegate invokeRequest)
    {
        try
        {
            var response = await InvokeHttpRequestAsyncCore(invokeRequest);
            // The request is retried only once. If the refreshed token still gets a 401, the
            // status check below throws.
            if (response.StatusCode == 401)
            {
                TokenManager.RefreshToken();
                response = await InvokeHttpRequestAsyncCore(invokeRequest);
            }
            if (response.StatusCode < 200 || response.StatusCode > 299)
                throw new TimebackApiException(response);
            return response;
        }
        catch (System.Net.Http.HttpRequestException e)
        {   // Show a message box to user if 'connect failure'
            logger.Error(e.ToString());
            ServiceChecker.ShowErrorAndShutdown();
            throw;
        }
    }

    private async Task<TimebackApiResponse> InvokeHttpRequestAsyncCore(InvokeRequestDelegate invokeRequest)
    {
        // The header is set on the shared client's defaults just before each send, so the retry
        // picks up the refreshed token.
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", TokenManager.GetAccessToken());
        var response = await invokeRequest(httpClient);
        return new TimebackApiResponse
        {
            StatusCode = (int) response.StatusCode,
            Content = await response.Content.ReadAsStringAsync()
        };
    }
    private string MakeUrl(string endpoint)
    {
        return $"https://127.0.0.1:11172{endpoint}";
    }

    private ILogger logger = LogManager.GetLogger();

    /// <summary>
    /// The delegate receives the shared client, so the same request can be replayed on retry.
    /// </summary>
    private delegate Task<HttpResponseMessage> InvokeRequestDelegate(HttpClient httpClient);
}

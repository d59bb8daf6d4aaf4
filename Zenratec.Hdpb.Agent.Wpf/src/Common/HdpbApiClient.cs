/*
 * Calls the management server's versioned API with GET or POST, building a new HttpClient and
 * handler for each call and disposing them afterwards. When VerifySsl is set, the certificate
 * callback records a rejected certificate, so the failure can be rethrown as an
 * invalid-certificate error with the certificate's name, issuer and expiry. InvokeOrThrowAsync
 * adds a success check, and the join key is masked in logged URLs.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Common;
public class HdpbApiClient
{
    private const string BasePath = "/hdppro/api";
    public required string ServerUrl { init; get; }
    public string? Version { init; get; } = "v1";
    public int Timeout { init; get; } = 30;
    public required bool VerifySsl { init; get; }
    public string? JoinKey { init; get; }
    private ILogger logger = LogManager.GetLogger();

    private delegate Task<HttpResponseMessage> InvokeRequestDelegate(HttpClient httpClient);

    public async Task<HttpResponse> InvokeAsync(string method, string endpoint, string? data = null)
    {
        // Endpoint should begin with a slash: ServerUrl S, the default version and endpoint
        // "/status" give S/hdppro/api/v1/status.
        string url = $"{ServerUrl}{BasePath}/{Version}{endpoint}";
        // Unsupported methods throw here, before anything is logged or a client is created.
        InvokeRequestDelegate requestApi = method switch
        {
            "GET" => (httpClient) => httpClient.GetAsync(url),
            "POST" => (httpClient) => httpClient.PostAsync(url, MakeContent(data)),
            _ => throw new ArgumentException("Unsupported method: " + method)
        };

        logger.Info($"{method} {MaskJoinKey(url)}");

#pragma warning disable CA2000 // Dispose objects before losing scope
        bool invalidCert = false;
        CertificateInfo? serverCert = null;
        var httpHandler = new HttpClientHandler()
        {
            ClientCertificateOptions = ClientCertificateOption.Manual,
            ServerCertificateCustomValidationCallback = delegate (HttpRequestMessage httpRequest, X509Certificate2? cert, X509Chain? certChain, SslPolicyErrors errors)
            {
                // With VerifySsl false every certificate is accepted. With it true, any policy
                // error rejects the handshake and sets the captured values that the catch block
                // reads.
                if (errors != SslPolicyErrors.None && VerifySsl)
                {
                    invalidCert = true;
                    serverCert = cert is null ? null : new CertificateInfo(
                        Name: cert.GetNameInfo(X509NameType.SimpleName, false),
                        Issuer: cert.GetNameInfo(X509NameType.SimpleName, true),
                        Expiration: cert.NotAfter
                    );
                    return false;
                }

                return true;
            }
        };

        // HttpClient owns the handler and disposes it along with itself in the finally block,
        // which is why CA2000 is suppressed.
        var httpClient = new HttpClient(httpHandler);
        httpClient.Timeout = TimeSpan.FromSeconds(Timeout);
#pragma warning restore CA2000

        try
        {
            var httpResponse = await requestApi(httpClient);
            return new HttpResponse
            {
                StatusCode = (int)httpResponse.StatusCode,
                Content = await httpResponse.Content.ReadAsStringAsync()
            };
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestException is logged and rethrown unchanged, so only other exception
            // types, such as a timeout's cancellation, reach the certificate check below.
            var error = ex.Error;
            logger.Debug(error.ToString());
            throw;
        }
        catch (Exception ex)
        {
            logger.Debug(ex.ToString());
            if (invalidCert)
                throw new HttpRequestException(HttpRequestError.InvalidSslCert) { Certificate = serverCert };

            throw new HttpRequestException(ex);
        }
        finally
        {
            httpClient?.Dispose();
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1510:Use ArgumentNullException throw helper", Justification = "Failure on precondition requires exception handling in caller.")]
    public async Task<HttpResponse> InvokeOrThrowAsync(string method, string endpoint, string? data = null)
    {
        var response = await InvokeAsync(method, endpoint, data);
        if (!response.IsSuccessful)
            throw new HdpbApiException(response);

        return response;
    }

    private string MaskJoinKey(string url)
    {
        // Replaces every occurrence of the key, and a null or empty key leaves the URL unchanged.
        if (!string.IsNullOrEmpty(JoinKey))
            url = url.Replace(JoinKey, "******");

        return url;
    }

    /// <summary>
    /// A null body becomes an empty string sent as UTF-8 JSON.
    /// </summary>
    static StringContent MakeContent(string? data) => new(data ?? "", Encoding.UTF8, "application/json");
}

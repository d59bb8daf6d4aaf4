/*
 * Wraps System.Net.Http in a synchronous client. Each verb builds a new configured client, starts
 * the request and blocks in MakeResponse, which turns transport failures into this namespace's
 * HttpRequestException carrying an HttpRequestError. HTTP error statuses do not throw, so callers
 * read IsSuccess and StatusCode on HttpResponse. GetErrorResponse maps that error to an
 * ErrorResponse with a numeric code and a message.
 */
using System.ComponentModel;
using System.Security.Authentication;
using System.Text;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Exceptions;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Utils.Http;

public class HttpClient
{
    public string? BearerToken { get; set; }
    /// <summary>
    /// The request timeout in seconds, applied to every client created after it is set.
    /// </summary>
    public int Timeout { get; set; } = 60;
    public bool VerifySsl { get; set; } = true;

    public HttpResponse Get(string url)
    {
        logger.LogInformation("GET " + url);
        // The client lives only for this call, and MakeResponse reads the whole body before the
        // using scope disposes it.
        using var httpClient = CreateHttpClient();
        var response = httpClient.GetAsync(url);
        return MakeResponse(response);
    }

    public HttpResponse Post(string url, object? data)
    {
        logger.LogInformation("Post " + url);
        using var httpClient = CreateHttpClient();
        var content = CreateRequestContent(data);
        var response = httpClient.PostAsync(url, content);
        return MakeResponse(response);
    }

    public HttpResponse Put(string url, object? data)
    {
        logger.LogInformation("Put " + url);
        using var httpClient = CreateHttpClient();
        var content = CreateRequestContent(data);
        var response = httpClient.PutAsync(url, content);
        return MakeResponse(response);
    }

    public HttpResponse Delete(string url)
    {
        logger.LogInformation("Delete " + url);
        using var httpClient = CreateHttpClient();
        var response = httpClient.DeleteAsync(url);
        return MakeResponse(response);
    }

    private System.Net.Http.HttpClient CreateHttpClient()
    {
        System.Net.Http.HttpClient httpClient;
        if (VerifySsl)
        {
            httpClient = new System.Net.Http.HttpClient();
        }
        else
        {
            // With VerifySsl off, any server certificate is accepted.
            var handler = new System.Net.Http.HttpClientHandler
            {
                ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                    System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            };
            httpClient = new System.Net.Http.HttpClient(handler);
        }

        // The Authorization header is always set, and with a null BearerToken it carries the
        // Bearer scheme alone.
        var authentication = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", BearerToken);
        httpClient.DefaultRequestHeaders.Authorization = authentication;
        httpClient.Timeout = System.TimeSpan.FromSeconds(Timeout);
        return httpClient;
    }

    private static System.Net.Http.HttpContent? CreateRequestContent(object? data)
    {
        // A null payload sends no body. A string is sent as UTF-8 JSON, and a FileStream as a
        // multipart form part named file, with the stream's path as the file name. Any other type
        // throws ArgumentException before the request starts.
        if (data is null) return null;

        if (data is string json)
            return new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
        else if (data is FileStream stream)
            return new System.Net.Http.MultipartFormDataContent
            {
                { new System.Net.Http.StreamContent(stream), "file", stream.Name }
            };
        else throw new ArgumentException("Invalid data type.");
    }

    private static HttpResponse MakeResponse(Task<System.Net.Http.HttpResponseMessage> task)
    {
        try
        {
            // Result blocks until the response arrives and rethrows failures as
            // AggregateException, and the inner exception decides the error code.
            return new HttpResponse(task.Result);
        }
        catch (AggregateException e)
        {
            logger.LogError(e.ToString()!);
            throw new HttpRequestException(GetErrorCode(e.InnerException));
        }
    }

    private static readonly ILogger logger = Application.GetLogger<HttpClient>();

    private static HttpRequestError GetErrorCode(Exception? e)
    {
        // HttpClient reports its own Timeout as a TaskCanceledException, so that case maps to
        // TimedOut.
        if (e is TaskCanceledException) return HttpRequestError.TimedOut;
        if (e is System.Net.Http.HttpRequestException requestException)
            switch (requestException.HttpRequestError)
            {
                case System.Net.Http.HttpRequestError.ConnectionError:
                    return HttpRequestError.UnreachableHost;

                case System.Net.Http.HttpRequestError.SecureConnectionError:
                    // The var pattern also matches a null inner exception, so an
                    // AuthenticationException without one yields InvalidSslCert, while a
                    // Win32Exception underneath yields UnsupportedTlsVersion. If the inner
                    // exception is not an AuthenticationException, the switch breaks and Misc is
                    // returned.
                    if (requestException.InnerException is not AuthenticationException
                        { InnerException: var realException })
                        break;

                    if (realException is Win32Exception) return HttpRequestError.UnsupportedTlsVersion;
                    else return HttpRequestError.InvalidSslCert;
            }

        return HttpRequestError.Misc;
    }
}

public class HttpResponse(System.Net.Http.HttpResponseMessage response)
{
    public int StatusCode { get; } = (int)response.StatusCode;
    /// <summary>
    /// The body is read eagerly and synchronously when the response is constructed, so it stays
    /// usable after the originating client is disposed.
    /// </summary>
    public string Content { get; } = response.Content.ReadAsStringAsync().Result;
    public bool IsSuccess { get; } = response.IsSuccessStatusCode;

    public override string ToString() => $"[{StatusCode}] {Content}";
}

public class HttpRequestException(HttpRequestError error) : Exception
{
    public HttpRequestError Error { get; } = error;

    /// <summary>
    /// Shows the error name and the stack trace instead of the base exception text.
    /// </summary>
    public override string ToString() => $"{Error}\n{StackTrace}";

    public ErrorResponse GetErrorResponse()
    {
        ErrorResponse response;

        switch (Error)
        {
            case HttpRequestError.Misc:
                response = new ErrorResponse { Error = { Code = 0xFF00, Message = "An unexpected error occurred." } };
                break;
            case HttpRequestError.UnreachableHost:
                response = new ErrorResponse { Error = { Code = 0xFF01, Message = "The specified host is unreachable." } };
                break;
            case HttpRequestError.InvalidSslCert:
                response = new ErrorResponse { Error = { Code = 0xFF02, Message = "The remote certificate is invalid." } };
                break;
            case HttpRequestError.UnsupportedTlsVersion:
                response = new ErrorResponse
                    { Error = { Code = 0xFF03, Message = "The TLS protocol version is not supported." } };
                break;
            case HttpRequestError.TimedOut:
                response = new ErrorResponse { Error = { Code = 0xFF04, Message = "The API request timed out." } };
                break;
            // Any error value without a case above fails as an assertion instead of producing a
            // response.
            default: throw new AssertionFailedException(Error);
        }

        return response;
    }
}

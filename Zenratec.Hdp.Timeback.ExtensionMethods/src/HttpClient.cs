/*
 * Wraps System.Net.Http.HttpClient in synchronous GET, POST and file-download calls that send a
 * bearer token and a per-request timeout in seconds, 30 by default. Each call builds and disposes
 * its own client. MakeHttpResponse reads the body and turns any non-success status into an
 * HttpException carrying the status and body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class HttpClient
{
    public string Url { get; set; }

    public string BearerToken { get; set; }

    public int Timeout { get; set; } = 30;

    public HttpResponse Get()
    {
        using var client = CreateHttpClient();
        var response = client.GetAsync(Url).GetAwaiter().GetResult();
        return MakeHttpResponse(response);
    }

    public HttpResponse Post(string data)
    {
        using var client = CreateHttpClient();
        var content = new StringContent(data, Encoding.UTF8, "application/json");
        var response = client.PostAsync(Url, content).GetAwaiter().GetResult();
        return MakeHttpResponse(response);
    }

    /// <summary>
    /// Deletes any existing destination file and creates its directory first. On a non-success
    /// status MakeHttpResponse throws, so a failed download never creates the file.
    /// </summary>
    public void DownloadFile(string destination)
    {
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }

        var directory = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(directory);
        using var client = CreateHttpClient();
        var httpResponse = client.GetAsync(Url).GetAwaiter().GetResult();
        if (!httpResponse.IsSuccessStatusCode)
        {
            MakeHttpResponse(httpResponse);
        }

        using var file = File.Create(destination);
        httpResponse.Content.ReadAsStreamAsync().GetAwaiter().GetResult().CopyTo(file);
    }

    private System.Net.Http.HttpClient CreateHttpClient()
    {
        // With Manual certificate options the handler does not pick a client certificate
        // automatically, and none is added here.
        var handler = new HttpClientHandler
        {
            ClientCertificateOptions = ClientCertificateOption.Manual
        };
        var client = new System.Net.Http.HttpClient(handler)
        {
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", BearerToken)
            },
            Timeout = TimeSpan.FromSeconds(Timeout)
        };
        return client;
    }

    private HttpResponse MakeHttpResponse(HttpResponseMessage response)
    {
        var httpResponse = new HttpResponse
        {
            StatusCode = response.StatusCode,
            Content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult()
        };
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpException(httpResponse);
        }

        return httpResponse;
    }
}

internal class HttpResponse
{
    public HttpStatusCode StatusCode { get; set; }

    public string Content { get; set; }

    public override string ToString()
    {
        // Formats as the numeric status followed by the body, for example "[404] Not Found".
        return $"[{(int)StatusCode}] {Content}";
    }
}

internal class HttpException(HttpResponse response) : Exception
{
    public HttpResponse HttpResponse { get; } = response;

    public override string ToString()
    {
        // Puts the server reply ahead of the usual exception text, so a logged exception shows the
        // status and body first.
        return $"{HttpResponse}\n{base.ToString()}";
    }
}

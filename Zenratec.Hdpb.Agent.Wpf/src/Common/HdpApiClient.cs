/*
 * Sends an API call indirectly: the request details are wrapped in a JSON envelope and posted to
 * one relay endpoint through TimebackApiClient. The relay's reply body carries the status code and
 * content of the relayed call. InvokeOrThrowAsync adds a success check on top of InvokeAsync, and
 * HdpApiException exposes the failing response's status and content.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenratec.Hdpb.Agent.Wpf.Common;

namespace Zenratec.Hdpb.Agent.Wpf.Common;
public class HdpApiClient
{
    public required string Method { init; get; }
    public required string Endpoint { init; get; }
    public string? Parameters { init; get; }
    public object? Payload { init; get; }
    public int Timeout { init; get; } = 60;

    private ILogger logger = LogManager.GetLogger();

    public async Task<HdpApiResponse> InvokeAsync()
    {
        logger.Info($"{Method} {Endpoint}");

        var timebackClient = new TimebackApiClient();
        string url = "/hdp/invoke-api";

        // The envelope uses lowercase keys, and a null Parameters or Payload is still written as a
        // JSON null.
        var data = JsonSerializer.Serialize(new
        {
            method = Method,
            endpoint = Endpoint,
            parameters = Parameters,
            payload = Payload,
            timeout = Timeout
        });
        var response = await timebackClient.PostAsync(url, data);

        var responseBody = JsonSerializer.Deserialize<ResponseBody>(response.Content);
        // The status comes from the deserialized body rather than from the POST itself, so
        // IsSuccessful reflects the relayed call.
        return new HdpApiResponse()
        {
            StatusCode = responseBody!.StatusCode,
            Content = responseBody.Content
        };
    }

    public async Task<HdpApiResponse> InvokeOrThrowAsync()
    {
        var response = await InvokeAsync();
        if (!response.IsSuccessful)
            throw new HdpApiException(response);

        return response;
    }

    private class ResponseBody
    {
        [JsonPropertyName("status_code")]
        public required int StatusCode { set; get; }

        [JsonPropertyName("content")]
        public required string Content { set; get; }
    }
}

public record HdpApiResponse
{
    public required int StatusCode { init; get; }
    public required string Content { init; get; }
    /// <summary>
    /// Only 200 to 299 count, so 204 succeeds while 304 fails.
    /// </summary>
    public bool IsSuccessful => StatusCode is >= 200 and < 300;

    public override string ToString() => $"[{StatusCode}] {Content}";
}

public class HdpApiException : Exception
{
    private HdpApiResponse Response;

    /// <summary>
    /// The message reads like "[404] Not found" because it is built by HdpApiResponse.ToString.
    /// </summary>
    public HdpApiException(HdpApiResponse response) : base(response.ToString())
    {
        Response = response;
    }

    public int StatusCode => Response.StatusCode;
    public string Content => Response.Content;
}

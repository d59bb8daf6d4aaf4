/*
 * Posts a success flag and output text as a JSON body to a callback URL with a bearer token, both
 * taken from snake_case JSON fields in CallbackArgs. Any failure in the post is logged and not
 * rethrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class CallbackArgs
{
    [JsonPropertyName("api_url")] public string ApiUrl { get; set; }

    [JsonPropertyName("api_token")] public string ApiToken { get; set; }
}

internal class CallbackHelper(CallbackArgs args)
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public void PostResult(bool success, string output)
    {
        logger.Info($"Post result to {args.ApiUrl}.");
        // A null output becomes an empty string, so the JSON body always carries a string value.
        output ??= "";
        try
        {
            var client = new HttpClient();
            client.Url = args.ApiUrl;
            client.BearerToken = args.ApiToken;
            var data = JsonSerializer.Serialize(new
            {
                success,
                output
            });
            client.Post(data);
        }
        catch (HttpException he)
        {
            logger.Error(he.ToString());
        }
        catch (Exception e)
        {
            logger.Error("Failed to post result.", e);
        }
    }
}

using Newtonsoft.Json.Linq;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

/// <summary>
/// A failed response of the local agent. Its body is the agent's error response
/// <c>{"error": {"code", "message"}}</c>.
/// </summary>
public class TimebackApiException : Exception
{
    public TimebackApiException(TimebackApiResponse response) : base(response.ToString())
    {
        Response = response;
        ErrorCode = GetErrorCode(response.Content);

        // Codes 0xFF00 to 0xFF04 tell that the agent failed to reach the server, which is the
        // server URL of the app.
        if (ErrorCode is >= 0xFF00 and <= 0xFF04)
        {
            Url = App.Config.ServerUrl;
        }
    }

    public TimebackApiResponse Response { get; }

    public int ErrorCode { get; }

    public string? Url { get; }

    private static int GetErrorCode(string content)
    {
        try
        {
            return (int?)JObject.Parse(content)["error"]?["code"] ?? 0;
        }
        catch (Exception)
        {
            // Not an error response, e.g. an empty body.
            return 0;
        }
    }
}

/*
 * Caches an access token read from a local named pipe and hands it to HTTP callers. GetAccessToken
 * fetches the token on first use, and RefreshToken replaces it after a rejection. Both methods are
 * synchronized on the type, so concurrent callers don't fetch twice.
 */
using System.Buffers.Text;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
namespace Zenratec.Hdpb.Agent.Wpf.Common;

internal class TokenManager
{
    static private string? token = null;

    static private ILogger logger = LogManager.GetLogger();

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static string GetAccessToken()
    {
        return token ??= NewToken();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static void RefreshToken()
    {
        logger.Debug("Refresh TimeBack Agent token.");
        token = NewToken();
    }

    public static bool HasLocalRole()
    {
        // Decodes the middle, base64url-encoded segment of the dot-separated token as JSON and
        // compares its role claim with "Local".
        var tokens = GetAccessToken().Split('.');
        var claims = JObject.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(tokens[1])));
        var role = (string)claims["http://schemas.microsoft.com/ws/2008/06/identity/claims/role"]!;
        logger.Debug($"TimeBack Agent token role: '{role}'.");
        return role == "Local";
    }

    private static string NewToken()
    {
        logger.Debug("Acquire a new TimeBack Agent token.");
        using var pipeClient = new NamedPipeClientStream(".", "Zenratec.Hdp.TimeBackAgent", PipeDirection.In);
        // Waits up to five seconds for the server. The token is whatever the server writes before
        // closing the pipe.
        pipeClient.Connect(TimeSpan.FromSeconds(5));
        using var reader = new StreamReader(pipeClient);
        var token = reader.ReadToEnd();
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("Got an empty access token.");
        return token;
    }
}

using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.Services.HdpProxy;

/// <summary>
/// The HDP access/refresh token pair.
/// </summary>
internal class HdpAccessTokenPair
{
    /// <summary>
    /// Gets or sets the value of the access token.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    /// <summary>
    /// Gets or sets the value of the refresh token.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
}

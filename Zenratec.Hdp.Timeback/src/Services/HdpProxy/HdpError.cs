using System.Text.Json.Serialization;

namespace Zenratec.Hdp.Timeback.Services.HdpProxy;

/// <summary>
/// The HDP error.
/// </summary>
internal class HdpError
{
    /// <summary>
    /// Gets or sets the return code of the HDP API.
    /// </summary>
    [JsonPropertyName("return_code")]
    public int ReturnCode { get; set; }
}

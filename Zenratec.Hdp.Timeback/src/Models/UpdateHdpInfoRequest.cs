namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Without tokens, the stored ones are kept; without VerifySsl, the stored setting is kept.
/// </summary>
public class UpdateHdpInfoRequest
{
    public string? Url { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public bool? VerifySsl { get; set; }
}

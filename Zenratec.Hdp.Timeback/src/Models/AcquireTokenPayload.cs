namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The signature segment of the stored HDP access token.
/// </summary>
public class AcquireTokenPayload
{
    public string? Signature { get; set; }
}

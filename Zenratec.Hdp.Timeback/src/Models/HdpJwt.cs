namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The claims of the HDP access token that the agent reads, and its signature segment.
/// </summary>
public class HdpJwt
{
    public PayloadModel Payload { get; set; } = new();
    public string? Signature { get; set; }

    public class PayloadModel
    {
        public string? HdpUuid { get; set; }
        public string? UserUuid { get; set; }
        public string? Username { get; set; }
    }
}

/*
 * Pairs an HDP URL with whether its SSL certificate is verified.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class HdpInfoResponse
{
    public string? Url { get; set; }
    public bool VerifySsl { get; set; }
}

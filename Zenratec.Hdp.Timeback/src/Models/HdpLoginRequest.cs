/*
 * Login fields for HDP; every string may be null, and both flags default to false.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class HdpLoginRequest
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? SecurityCode { get; set; }
    public bool VerifySsl { get; set; }
    public bool Bmr { get; set; }
}

/*
 * Entities for the stored HDP connection and business endpoint, both keyed by URL. The auth
 * controller expects at most one HdpInfo row.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Zenratec.Hdp.Timeback.Database;

public class HdpInfo
{
    [Key]
    public string? Url { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public bool VerifySsl { get; set; }
}

public class HdpBusiness
{
    [Key]
    public string? Url { get; set; }
    public string? ConnectionKey { get; set; }
}

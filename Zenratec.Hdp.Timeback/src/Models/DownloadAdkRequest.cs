/*
 * Names which of two packages to download; DownloadDir is optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

public class DownloadAdkRequest
{
    [Required]
    [AllowedValues(["win_adk", "win_pe"])]
    public string? Component { get; set; }
    public string? DownloadDir { get; set; }
}

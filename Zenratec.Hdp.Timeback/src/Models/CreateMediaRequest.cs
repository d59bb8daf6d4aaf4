/*
 * Request body for starting media creation: MediaType must be "usb" or "iso", and ConfigPath is
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

public class CreateMediaRequest
{
    [Required]
    [AllowedValues(["usb", "iso"])]
    public string? MediaType { get; set; }
    /// <summary>
    /// Stays -1 when the body omits DiskNumber.
    /// </summary>
    public int DiskNumber { get; set; } = -1;
    [Required]
    public string? ConfigPath { get; set; }
    public string? IsoPath { get; set; }

    public override string ToString()
    {
        // Case-sensitive compare, so any value other than exactly "usb" prints as ISO.
        if (MediaType!.Equals("usb"))
        {
            return $"USB ({DiskNumber})";
        }
        return $"ISO ({IsoPath})";
    }
}

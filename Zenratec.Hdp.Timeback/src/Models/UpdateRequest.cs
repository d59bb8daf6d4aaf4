using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Request for executing an update
/// </summary>
public class UpdateRequest
{
    /// <summary>
    /// Update parameters
    /// </summary>
    /// <remarks>
    ///  Encoded to BASE64 for passing to the agent for security reasons (avoids common injection tactics).
    /// </remarks>
    [Required]
    public string Args { get; set; } = null!;
}

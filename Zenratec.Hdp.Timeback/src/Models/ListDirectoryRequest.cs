namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Request for listing directories
/// </summary>
public record ListDirectoryRequest
{
    /// <summary>
    /// Directory path
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Whether to include directories
    /// </summary>
    public bool IncludeDirectories { get; init; } = true;

    /// <summary>
    /// Whether to include files
    /// </summary>
    public bool IncludeFiles { get; init; } = true;
}

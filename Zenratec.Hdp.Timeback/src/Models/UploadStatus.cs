namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Status object representing a currently running image upload
/// </summary>
public record UploadStatus
{
    /// <summary>Current file path</summary>
    public required string CurrentFilePath { get; init; }
    
    /// <summary>Current file offset (Bytes)</summary>
    public required long CurrentFileOffset { get; init; }

    /// <summary>Whether the agent encountered any unexpected errors</summary>
    public required bool HasErrors { get; init; }

    /// <summary>Log file path</summary>
    public required string LogPath { get; init; }
}

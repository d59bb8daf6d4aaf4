namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Response for listing directories
/// </summary>
public record ListDirectoryResponse
{
    /// <summary>
    /// Directory path
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// List of subdirectories
    /// </summary>
    public DirectoryEntry[]? Directories { get; set; }

    /// <summary>
    /// List of files
    /// </summary>
    public FileEntry[]? Files { get; set; }
}

/// <summary>
/// Visible directory entry
/// </summary>
/// <param name="Name">Name</param>
/// <param name="HasSubdirectories">Whether the directory has subdirectories</param>
public record DirectoryEntry(string Name, bool HasSubdirectories);

/// <summary>
/// Visible file entry
/// </summary>
/// <param name="Name">Name</param>
public record FileEntry(string Name);

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// The header sent before each file or directory of an upload task.
/// </summary>
internal record UploadFileHeader(string FilePath, long FileSize, bool IsDirectory);

/// <summary>
/// A file being received, with its target path under the task's upload path.
/// </summary>
internal class UploadFile(UploadTaskHeader taskHeader, UploadFileHeader header)
{
    public string FullPath { get; } = UploadTask.GetFullPath(taskHeader, header);

    public long TotalSize { get; } = header.FileSize;

    public long BytesReceived { get; set; }

    public override string ToString() => $"'{FullPath}' ({BytesReceived}/{TotalSize} bytes)";
}

/*
 * Runs at most one upload at a time and reports progress only for that upload. A new upload first
 * cancels an unfinished one and waits for it to stop before reading the new stream.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

public class UploadService : IUploadService
{
    private UploadTask? currentTask;

    public async Task UploadFiles(Stream requestBodyStream)
    {
        if (currentTask is not null and { IsCompleted: false })
        {
            await currentTask.CancelAsync();
        }

        currentTask = new UploadTask(requestBodyStream);
        // Completes only when the request stream has been fully read or the task is canceled.
        await currentTask.RunAsync();
    }

    public UploadStatus? GetUploadStatus(string taskId)
    {
        // Once a task is replaced, its ID no longer yields a status.
        if (currentTask?.TaskId != taskId)
        {
            return null;
        }

        // CurrentFileOffset is -1 until the first file starts receiving data.
        return new UploadStatus
        {
            LogPath = currentTask.LogFilePath,
            HasErrors = currentTask.HasErrors,
            CurrentFilePath = currentTask.CurrentFile?.Header.FilePath,
            CurrentFileOffset = currentTask.CurrentFile?.File.BytesReceived ?? -1
        };
    }
}

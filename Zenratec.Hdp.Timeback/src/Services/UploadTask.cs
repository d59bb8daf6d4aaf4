/*
 * Reads directories and files from a big-endian binary request body and writes them under the
 * task's upload path, logging to a per-task file. Each header is a 4-byte length followed by that
 * many bytes of UTF-8 JSON: the task header comes first, then one header per entry. File headers
 * are followed by chunks made of an 8-byte offset, a 4-byte length and the data. The end of the
 * stream marks completion, and errors on one entry are logged and flagged while reading moves on.
 */
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Common;
using Serilog;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using ILogger = Zenratec.Hdp.Timeback.Common.ILogger;

namespace Zenratec.Hdp.Timeback.Services;

internal record UploadTaskHeader(string TaskId, string UploadPath, int ChunkSize);

internal class UploadTask
{
    /// <summary>
    /// The static constructor creates this folder once.
    /// </summary>
    private static readonly string logsFolder = Path.Combine(Environment.GetEnvironmentVariable("ProgramData")!, @"ZENRATEC\HDP\Timeback\Agent\uploads");

    /// <summary>
    /// This stays null until the task header is read, because the log file is named after the task
    /// ID.
    /// </summary>
    private ILogger logger;
    private AsyncBinaryReader reader;
    /// <summary>
    /// Shared by every read and write, so cancelling interrupts whichever one is pending.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Set whenever RunAsync ends, so CancelAsync can wait for the run to stop.
    /// </summary>
    private TaskCompletionSource tcs;
    private JsonSerializerOptions jsonOptions;

    public UploadTask(Stream requestBodyStream)
    {
        reader = new AsyncBinaryReader(requestBodyStream, Endianness.Big);
        cts = new CancellationTokenSource();
        tcs = new TaskCompletionSource();
        jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
    }

    static UploadTask()
    {
        Directory.CreateDirectory(logsFolder);
    }

    public string TaskId { get; private set; }

    public string LogFilePath => Path.Combine(logsFolder, TaskId + ".log");

    public CurrentUploadFile CurrentFile { get; private set; }

    public bool HasErrors { get; private set; }

    public bool IsCompleted => tcs.Task.IsCompleted;

    public async Task RunAsync()
    {
        try
        {
            // If the stream ends or is canceled before this header is read, logger is still null,
            // and the filters let the exception reach the caller.
            var header = await ReadHeaderAsync<UploadTaskHeader>();
            TaskId = header.TaskId;

            // Rotation runs before the new log is created, so up to 100 older logs plus this one
            // remain.
            RotateLogFiles();
            logger = CreateLogger(LogFilePath);

            logger.Info("Upload task started. Task ID: '" + TaskId + "'.");
            await ReceiveFilesAsync(header);
        }
        catch (EndOfStreamException) when (logger is not null)
        {
            logger.Info("Upload task completed.");
        }
        catch (OperationCanceledException) when (logger is not null)
        {
            logger.Info("Upload task canceled.");
        }
        finally
        {
            (logger as IDisposable)?.Dispose();
            // This is signalled even when an exception escapes, so CancelAsync does not wait
            // forever.
            tcs.SetResult();
        }
    }

    public async Task CancelAsync()
    {
        cts.Cancel();
        await tcs.Task;
    }

    private async Task<T> ReadHeaderAsync<T>()
    {
        // For example, a length of 42 is read as 4 big-endian bytes, then 42 bytes of JSON with
        // snake_case names such as task_id are deserialized.
        var length = await reader.ReadInt32Async(cts.Token);
        var bytes = await reader.ReadBytesAsync(length, cts.Token);
        return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(bytes), jsonOptions)!;
    }

    private async Task ReceiveFilesAsync(UploadTaskHeader taskHeader)
    {
        while (!cts.IsCancellationRequested)
        {
            // An end of stream here, between entries, propagates to RunAsync as normal completion.
            var header = await ReadHeaderAsync<UploadFileHeader>();
            if (header.IsDirectory)
            {
                var path = GetFullPath(taskHeader, header);
                try
                {
                    if (!IsWithinUploadPath(taskHeader, path))
                    {
                        throw new ArgumentException("Invalid directory path: " + path);
                    }

                    Directory.CreateDirectory(path);
                    logger.Info("Created directory '" + path + "'.");
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to create directory '" + path + "'.", ex);
                    HasErrors = true;
                }

                continue;
            }

            var file = new UploadFile(taskHeader, header);
            logger.Debug($"Uploading {file}...");
            try
            {
                var targetPath = GetFullPath(taskHeader, header);
                // A rejected path is still followed by its data chunks, which the catch below
                // discards.
                if (!IsWithinUploadPath(taskHeader, targetPath))
                {
                    throw new ArgumentException("Invalid file path: " + targetPath);
                }

                CurrentFile = new CurrentUploadFile(header, file);
                await ReceiveFileDataAsync(file);
                logger.Info("Uploaded '" + file.FullPath + "'.");
            }
            catch (EndOfStreamException)
            {
                // If the stream ends in the middle of a file, the sender is taken to have stopped
                // the upload, and the loop exits without error.
                logger.Info("Upload task canceled from HDP.");
                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to upload '" + file.FullPath + "'.", ex);
                // Reads and drops the rest of the failed file's chunks so the next read starts at
                // the next header.
                await DiscardFileDataAsync(file);
                HasErrors = true;
            }
        }
    }

    private async Task ReceiveFileDataAsync(UploadFile file)
    {
        var fullPath = file.FullPath;
        if (!IsValidPath(fullPath))
        {
            throw new ArgumentException("Invalid file path: " + fullPath);
        }

        // A file starting from zero replaces any existing one; when BytesReceived is already above
        // zero, the existing file is kept and written into.
        if (file.BytesReceived == 0 && File.Exists(fullPath))
        {
            File.Delete(fullPath);
            logger.Debug("Deleted existing file.");
        }

        Directory.GetParent(fullPath)!.Create();

        using var writer = new AsyncBinaryWriter(File.OpenWrite(fullPath));
        // Progress counts chunk lengths, not offsets: with TotalSize 10 and chunks of 4, 4 and 2
        // bytes, the loop stops after the third chunk.
        while (file.BytesReceived < file.TotalSize)
        {
            var offset = await reader.ReadInt64Async(cts.Token);
            var length = await reader.ReadInt32Async(cts.Token);
            var bytes = await reader.ReadBytesAsync(length, cts.Token);

            file.BytesReceived += length;
            await writer.WriteBytesAsync(bytes, offset, cts.Token);
        }
    }

    private async Task DiscardFileDataAsync(UploadFile file)
    {
        while (file.BytesReceived < file.TotalSize)
        {
            await reader.ReadBytesAsync(8, cts.Token); // offset
            var length = await reader.ReadInt32Async(cts.Token);
            await reader.ReadBytesAsync(length, cts.Token);

            file.BytesReceived += length;
        }
    }

    internal static string GetFullPath(UploadTaskHeader taskHeader, UploadFileHeader fileHeader)
    {
        // Path.Combine drops UploadPath when FilePath is rooted, and GetFullPath resolves "..", so
        // the result must pass IsWithinUploadPath; for example, D:\data with a\..\b.txt gives
        // D:\data\b.txt.
        return Path.GetFullPath(Path.Combine(taskHeader.UploadPath, fileHeader.FilePath));
    }

    /// <summary>
    /// The attribute locks on the type, so two tasks starting together don't rotate at the same
    /// time.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    private static void RotateLogFiles()
    {
        var dir = new DirectoryInfo(logsFolder);

        var files = from file in dir.EnumerateFiles()
                    orderby file.CreationTimeUtc descending
                    select file;
        // Files are sorted newest first, so skipping 100 deletes everything older; files that
        // cannot be deleted are left in place.
        foreach (var file in files.Skip(100))
        {
            try
            {
                file.Delete();
            }
            catch
            {
                // Ignore exception
            }
        }
    }

    private static ILogger CreateLogger(string logFilePath)
    {
        var configuration = new LoggerConfiguration()
            .WriteTo.File(
                path: logFilePath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024);

        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent");
        // A missing key, a missing value or a non-integer value counts as below 4, so Debug output
        // needs LogLevel 4 or higher.
        if (key?.GetValue("LogLevel", 0) as int? >= 4)
        {
            configuration.MinimumLevel.Debug();
        }
        else
        {
            configuration.MinimumLevel.Information();
        }

        var logger = configuration.CreateLogger();
        return new DefaultLogger(logger);
    }

    private static bool IsWithinUploadPath(UploadTaskHeader taskHeader, string fullPath)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(taskHeader.UploadPath) ? "." : taskHeader.UploadPath);
        basePath = Path.TrimEndingDirectorySeparator(basePath);
        var target = Path.TrimEndingDirectorySeparator(fullPath);

        // The separator is added before the prefix test so D:\data2\x does not count as inside
        // D:\data; the base itself matches by equality, and case is ignored.
        return string.Equals(target, basePath, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsValidPath(string path)
    {
        // The whole path is checked for invalid path characters, and then the final name is
        // checked for invalid file-name characters.
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }

        if (new FileInfo(path).Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pairs the entry's header with its progress so GetUploadStatus can read the path and the
    /// bytes received.
    /// </summary>
    public record CurrentUploadFile(UploadFileHeader Header, UploadFile File);
}

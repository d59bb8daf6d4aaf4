/*
 * Takes one command-line argument, base64-encoded UTF-8 JSON, and deserializes it into Arguments.
 * It then drives UpdateManager through a download step and an install step, posting each step's
 * start, success or failure to the API. A named mutex is taken first, so a second concurrent
 * instance throws before doing any work. Every failure is logged, and Main then returns normally.
 */
using System.Text;
using System.Text.Json;
using Zenratec.Hdp.Timeback;

class Program
{
    static void Main(string[] args)
    {
        var updateMutexName = "ZENRATEC-HDP-TIMEBACK-UPDATE-MANAGER";
        // Owning the mutex on creation means createdNew is false whenever another process already
        // holds this name.
        var updateMutex = new Mutex(true, updateMutexName, out var createdNew);

        try
        {
            if (!createdNew) throw new InvalidOperationException("Another instance is already running.");
            var logger = LoggerFactory.GetLogger();
            try
            {
                // A missing args[0], bad base64 or bad JSON throws here, before the manager
                // exists, so the outer catch only logs it and no status is posted.
                var base64Bytes = Convert.FromBase64String(args[0]);
                var json = Encoding.UTF8.GetString(base64Bytes);
                var arguments = JsonSerializer.Deserialize<Arguments>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
                using var client = new ApiClient(arguments.ApiUrl, arguments.AccessToken, arguments.VerifySsl);
                using var manager = new UpdateManager(client);
                // Tracks the phase in progress, so the catch blocks can report which step failed.
                var step = "";
                try
                {
                    step = "download";
                    manager.PostStatus(step);
                    manager.Download(arguments.DownloadUrl);
                    step = "update";
                    manager.PostStatus(step);
                    manager.Install(arguments.InstallerArgs);
                    // Status 0 (the default) marks a step's start and 1 marks its success.
                    manager.PostStatus(step, 1);
                }
                catch (InstallException e)
                {
                    // The installer's nonzero exit code is forwarded as the status; any other
                    // failure is reported as -1. Both are rethrown so the outer catch logs them.
                    manager.PostStatus(step, e.ErrorCode, e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    manager.PostStatus(step, -1, e.Message);
                    throw;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
        finally
        {
            updateMutex?.Dispose();
        }
    }
}

/// <summary>
/// Filled from snake_case keys such as api_url and verify_ssl; a missing key leaves an empty string
/// or false.
/// </summary>
class Arguments
{
    public string ApiUrl { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string InstallerArgs { get; set; } = "";
    public bool VerifySsl { get; set; }
}

/*
 * Downloads an installer into a Temp folder beside the executable and runs it. Download must come
 * before Install: it stores the saved file's full path in installerName, which Install checks and
 * uses to pick between running an .exe directly or an .msi through msiexec. PostStatus catches its
 * own errors, so status reporting cannot interrupt an update. Dispose deletes the Temp folder and
 * its contents.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Serilog;

namespace Zenratec.Hdp.Timeback
{
    internal class UpdateManager : IDisposable
    {
        ApiClient apiClient;
        string workingDir;
        string? installerName;
        ILogger logger = LoggerFactory.GetLogger();

        public UpdateManager(ApiClient apiClient)
        {
            this.apiClient = apiClient;

            // CreateSubdirectory succeeds if the folder already exists, and any files left in it
            // stay there until Dispose.
            this.workingDir = Directory.GetParent(Assembly.GetExecutingAssembly().Location)!
                .CreateSubdirectory("Temp")!.FullName;
        }

        /// <summary>
        /// The recursive delete only logs a failure as a warning, so it cannot replace an exception
        /// already propagating through the caller's using.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(workingDir, true);
            }
            catch (Exception e)
            {
                logger.Warning(e.ToString());
            }
        }

        public void Download(string url)
        {
            logger.Information($"Download: {url}");
            // The name is the URL's last path segment; a URL ending in /files/agent.msi yields
            // agent.msi.
            var name = Path.GetFileName(url.Split("/").Last());
            var path = Path.GetFullPath(Path.Combine(workingDir, name));
            // Rejects an empty name, as from a URL ending in "/", and any name such as ".." whose
            // full path does not sit directly in workingDir.
            if (name.Length == 0 || !string.Equals(Path.GetDirectoryName(path), workingDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid installer file name.");
            using var fs = File.OpenWrite(path);
            using var client = new HttpClient();
            using var stream = client.GetStreamAsync(url).Result;
            stream.CopyTo(fs);
            logger.Information($"Downloaded {name}.");
            // fs.Name is the absolute path, so Install starts the file regardless of the current
            // directory.
            installerName = fs.Name;
        }

        public void Install(string args)
        {
            if (installerName == null) throw new InvalidOperationException("Not downloaded yet.");
            string fileName;
            string arguments;
            // The match is case-sensitive, so a name ending in .EXE falls through to the
            // unsupported branch.
            if (installerName.EndsWith(".exe"))
            {
                fileName = installerName;
                arguments = args;
            }
            else if (installerName.EndsWith(".msi"))
            {
                fileName = "msiexec.exe";
                // The caller's args travel inside the quoted WRAPPED_ARGUMENTS property, and
                // /quiet /qn suppress the UI; args "-x" give /i "<path>" /quiet /qn
                // WRAPPED_ARGUMENTS="-x".
                arguments = $"/i \"{installerName}\" /quiet /qn WRAPPED_ARGUMENTS=\"{args}\"";
            }
            else
            {
                throw new InvalidOperationException("Unsupported installer type.");
            }
            logger.Information($"{fileName} {arguments}");
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                }
            };
            process.Start();
            // After 30 minutes the process is killed and the TimeoutException is posted as status
            // -1 by the caller.
            if (!process.WaitForExit(TimeSpan.FromMinutes(30)))
            {
                process.Kill();
                throw new TimeoutException("Installer timed out.");
            }
            var exitCode = process.ExitCode;
            logger.Information($"Installer exited with {exitCode}.");
            // Exit code 0 returns normally; any other code becomes an InstallException with that
            // code.
            if (exitCode != 0) throw new InstallException { ErrorCode = exitCode };
        }

        /// <summary>
        /// Serializes, for example, {"step":"update","status":1,"message":""}. A thrown error or a
        /// non-success reply is logged and swallowed.
        /// </summary>
        public void PostStatus(string step, int status = 0, string message = "")
        {
            try
            {
                var data = JsonSerializer.Serialize(new
                {
                    step,
                    status,
                    message
                });
                var response = apiClient.Post(data);
                if (!response.IsSuccess) throw new Exception(response.ToString());
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }
        }
    }
}

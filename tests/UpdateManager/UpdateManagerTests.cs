/*
 * Runs UpdateManager.dll as a child process against a local HttpListener and checks what it
 * downloads, what it posts back and what it logs. RunUpdateManager gives each run its own temp
 * ProgramData folder and returns it along with the exit code. ReadLog reads update.log from the
 * agent's logs folder under that ProgramData. The argument is the base64 of a JSON object holding
 * the status URL, token, download URL and installer arguments.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Timeback.Tests.UpdateManager;

public class UpdateManagerTests
{
    private static (int ExitCode, string ProgramData) RunUpdateManager(params string[] args)
    {
        var programData = Directory.CreateTempSubdirectory("timeback-update-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateManager.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["ProgramData"] = programData;
        using var process = Process.Start(start)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, programData);
    }

    private static string ReadLog(string programData) =>
        File.ReadAllText(Path.Combine(programData, "ZENRATEC", "HDP", "Timeback", "Agent", "logs", "update.log"));

    [Fact]
    public void DownloadsPostsEachStepAndReportsTheInstallerFailure()
    {
        // A TcpListener on port 0 finds a free port and is stopped at once, so HttpListener can
        // bind that port number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        var baseUrl = $"http://127.0.0.1:{port}/";
        http.Prefixes.Add(baseUrl);
        http.Start();
        var posts = new List<(string Auth, string Body)>();
        // The server task changes downloads, so it is incremented with Interlocked, and posts is
        // guarded by a lock.
        var downloads = 0;
        var server = Task.Run(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws HttpListenerException once http.Stop is called, which ends the
                // server loop.
                try { context = http.GetContext(); } catch (HttpListenerException) { return; }
                // POSTs are status reports, so their Authorization header and body are recorded.
                // Any other method counts as the download and gets a short text body.
                if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    lock (posts) posts.Add((context.Request.Headers["Authorization"]!, reader.ReadToEnd()));
                }
                else
                {
                    Interlocked.Increment(ref downloads);
                    var file = Encoding.UTF8.GetBytes("installer");
                    context.Response.OutputStream.Write(file);
                }
                context.Response.Close();
            }
        });

        var argument = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            api_url = baseUrl + "status",
            access_token = "token-1",
            download_url = baseUrl + "files/setup.msi",
            installer_args = "/S",
            verify_ssl = true,
        })));
        // The process runs to exit before http.Stop, so every request it made has been served by
        // then.
        var (exitCode, programData) = RunUpdateManager(argument);
        http.Stop();

        // The downloaded bytes are not a working installer, so the update step fails, yet the
        // process still exits 0.
        Assert.Equal(0, exitCode);
        Assert.Equal(1, downloads);
        Assert.All(posts, p => Assert.Equal("Bearer token-1", p.Auth));
        var bodies = posts.Select(p => JsonDocument.Parse(p.Body).RootElement).ToList();
        // Three posts arrive in order: download with status 0, update with 0, then update with -1
        // and a message.
        Assert.Equal(3, bodies.Count);
        Assert.Equal(("download", 0), (bodies[0].GetProperty("step").GetString(), bodies[0].GetProperty("status").GetInt32()));
        Assert.Equal(("update", 0), (bodies[1].GetProperty("step").GetString(), bodies[1].GetProperty("status").GetInt32()));
        Assert.Equal(("update", -1), (bodies[2].GetProperty("step").GetString(), bodies[2].GetProperty("status").GetInt32()));
        Assert.NotEmpty(bodies[2].GetProperty("message").GetString()!);
        Assert.Contains("Downloaded setup.msi.", ReadLog(programData));
    }

    [Fact]
    public void MissingArgumentIsLoggedNotThrown()
    {
        // With no argument, the index error is written to update.log and the exit code stays 0.
        var (exitCode, programData) = RunUpdateManager();

        Assert.Equal(0, exitCode);
        Assert.Contains("IndexOutOfRangeException", ReadLog(programData));
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Timeback.Tests.Agent.Auth;

/// <summary>
/// The HDP stand-in (stubs/HdpServerStub, built with the tests) run as a process on a free loopback
/// port, with its default account (admin / admin-password) and access tokens that expire after
/// three seconds.
/// </summary>
public sealed class HdpStubFixture : IDisposable
{
    public const string Username = "admin", Password = "admin-password";

    private readonly Process process;

    public HdpStubFixture()
    {
        var testDir = new DirectoryInfo(AppContext.BaseDirectory); // .../tests/bin/<Configuration>/net10.0/
        var root = testDir.Parent!.Parent!.Parent!.Parent!.FullName;
        var stubDir = Path.Combine(root, "stubs", "HdpServerStub", "bin", testDir.Parent!.Name, "net10.0");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        process = Process.Start(new ProcessStartInfo("dotnet",
            ["HdpServerStub.dll", "--urls", Url, "--Hdp:AccessTokenLifetime=3"])
        {
            WorkingDirectory = stubDir,
            RedirectStandardOutput = true,
        })!;
        process.BeginOutputReadLine();

        using var client = new HttpClient();
        for (var i = 0; ; i++)
        {
            try
            {
                if (client.GetAsync(Url + "/hdppro/api/v1/health").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) when (i < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>The stand-in's base URL, as the agent stores it.</summary>
    public string Url { get; }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

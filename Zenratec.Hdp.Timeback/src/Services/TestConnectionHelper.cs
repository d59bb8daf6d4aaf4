/*
 * Tries a TCP connection to an address and port within five seconds and maps the outcome to a
 * status instead of throwing.
 */
using Zenratec.Hdp.Timeback.Models;
using System.Net.Sockets;

namespace Zenratec.Hdp.Timeback.Services;

internal class TestConnectionHelper
{
    private ILogger logger;

    public TestConnectionHelper(ILogger logger)
    {
        this.logger = logger;
    }

    public async Task<TestConnectionStatus> TryConnectAsync(string ipAddress, int port)
    {
        using var client = new TcpClient();
        // When the timer fires, the pending connect ends with OperationCanceledException, which is
        // reported as Unreachable just like a socket failure.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        try
        {
            logger.LogInformation($"Connecting to {ipAddress}:{port}...");
            await client.ConnectAsync(ipAddress, port, cts.Token);

            return TestConnectionStatus.Connected;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
            logger.LogInformation($"Destination {ipAddress}:{port} is unrechable.");
            return TestConnectionStatus.Unreachable;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details and reported as UnknownError.
            logger.LogError(ex, $"Failed to connect to {ipAddress}:{port}.");
            return TestConnectionStatus.UnknownError;
        }
    }
}

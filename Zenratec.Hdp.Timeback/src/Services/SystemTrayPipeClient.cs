/*
 * Sends one JSON tray message to every running agent UI process over a named pipe whose name ends
 * with that process's ID. Each pipe is tried on its own, so a failure on one is logged and the
 * rest still get the message. When no such process is running, the message is dropped.
 */
using System.IO.Pipes;
using System.Diagnostics;
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.Services;

internal class SystemTrayPipeClient
{
    private ILogger logger;
    private JsonSerializerOptions jsonOptions;

    public SystemTrayPipeClient(ILogger logger)
    {
        this.logger = logger;
        // Snake-case naming makes the properties go out as "header" and "body".
        jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
    }

    public async Task WriteMessageAsync(SystemTrayMessage message)
    {
        var json = JsonSerializer.Serialize(message, jsonOptions);
        var pipeNames = Process
            .GetProcessesByName("HDP for Business Agent")
            .Select(x => $"Zenratec.Hdpb.Agent.Wpf:{x.Id}");
        foreach (var pipeName in pipeNames)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
                // Each pipe gets five seconds to accept the connection before the timeout is
                // logged.
                await client.ConnectAsync((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
                using var writer = new StreamWriter(client);
                await writer.WriteAsync(json);
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
        }
    }
}

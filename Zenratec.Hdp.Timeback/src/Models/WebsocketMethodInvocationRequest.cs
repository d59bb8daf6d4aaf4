namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// A websocket method to invoke once the client opens the websocket with the ticket.
/// </summary>
public class WebsocketMethodInvocationRequest
{
    public string Name { get; set; } = null!;

    public string Args { get; set; } = null!;
}

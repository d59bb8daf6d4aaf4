/*
 * Wraps the ticket ID that a client uses to open the websocket.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class WebsocketMethodInvocationTicket
{
    public string TicketId { get; set; } = null!;
}

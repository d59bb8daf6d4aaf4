using System.Runtime.CompilerServices;

using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.ExtensionMethods;

/// <summary>
/// The request manager which manages all the websocket requests.
/// </summary>
/// <param name="logger">The logger.</param>
internal class WebsocketRequestManager(ILogger logger)
{
    private ILogger logger = logger;
    private Dictionary<string, WebsocketRequestTicket> ticketMap = new Dictionary<string, WebsocketRequestTicket>();

    /// <summary>
    /// Creates a new request.
    /// </summary>
    /// <param name="request">The request body.</param>
    /// <returns>The ticket ID to the request.</returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public string NewRequest(WebsocketMethodInvocationRequest request)
    {
        var now = DateTime.Now;
        // Expired tickets are only swept when a new request comes in. Removing from a Dictionary
        // while iterating its values is allowed in .NET Core 3.0 and later.
        foreach (var ticket in this.ticketMap.Values)
        {
            // Tickets older than 10 minutes are dropped.
            if (ticket.IsExpired(now))
            {
                logger.LogWarning("Ticket " + ticket.Id + " has expired.");
                this.ticketMap.Remove(ticket.Id);
            }
        }

        var newTicket = new WebsocketRequestTicket(request);
        this.ticketMap.Add(newTicket.Id, newTicket);
        return newTicket.Id;
    }

    /// <summary>
    /// Gets the request data of a request.
    /// </summary>
    /// <param name="ticketId">The ID of the ticket which requested the operation.</param>
    /// <returns>The request data.</returns>
    /// <exception cref="KeyNotFoundException">The ticket is not found.</exception>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public WebsocketMethodInvocationRequest GetRequest(string ticketId)
    {
        // A ticket is removed when it is read, so each ticket can be redeemed once. A second
        // lookup throws.
        if (this.ticketMap.Remove(ticketId, out WebsocketRequestTicket? ticket) && !ticket.IsExpired(DateTime.Now))
        {
            return ticket.Request;
        }

        throw new KeyNotFoundException(ticketId);
    }
}

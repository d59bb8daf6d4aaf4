/*
 * Issues one-time tickets that let a websocket connection pick up an invocation request registered
 * earlier. NewRequest stores the request under a fresh GUID and purges tickets older than ten
 * minutes. GetRequest removes the ticket as it reads it, so each id works only once, and unknown,
 * used or expired ids raise KeyNotFoundException. Both methods are Synchronized, locking on the
 * instance, so the dictionary is used by one thread at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

internal class WebsocketRequestTicket
{
    public WebsocketRequestTicket(WebsocketMethodInvocationRequest request)
    {
        this.Id = Guid.NewGuid().ToString();
        this.CreationTime = DateTime.Now;
        this.Request = request;
    }

    public string Id { get; }

    public DateTime CreationTime { get; }

    public WebsocketMethodInvocationRequest Request { get; }

    /// <summary>
    /// Expired means strictly more than ten minutes, measured in local time on both sides.
    /// </summary>
    public bool IsExpired(DateTime now) => (now - this.CreationTime).TotalMinutes > 10;
}

internal class WebsocketRequestManager
{
    private ILogger logger;
    private Dictionary<string, WebsocketRequestTicket> ticketMap;

    public WebsocketRequestManager(ILogger logger)
    {
        this.logger = logger;
        this.ticketMap = new Dictionary<string, WebsocketRequestTicket>();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public string NewRequest(WebsocketMethodInvocationRequest request)
    {
        var now = DateTime.Now;

        // Remove expired tickets.
        foreach (var ticket in this.ticketMap.Values)
        {
            if (ticket.IsExpired(now))
            {
                this.logger.LogWarning("Ticket " + ticket.Id + " has expired.");
                this.ticketMap.Remove(ticket.Id);
            }
        }

        var newTicket = new WebsocketRequestTicket(request);
        this.ticketMap.Add(newTicket.Id, newTicket);
        return newTicket.Id;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public WebsocketMethodInvocationRequest GetRequest(string ticketId)
    {
        // The ticket is removed before its age is checked, so an expired ticket is consumed as
        // well as rejected.
        if (this.ticketMap.Remove(ticketId, out var ticket) && !ticket.IsExpired(DateTime.Now))
        {
            return ticket.Request;
        }

        throw new KeyNotFoundException(ticketId);
    }
}

using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.ExtensionMethods;

/// <summary>
/// The websocket request.
/// </summary>
internal class WebsocketRequestTicket
{
    /// <summary>
    /// Instantiates a <see cref="WebsocketRequestTicket"/> object.
    /// </summary>
    /// <param name="request">The request body.</param>
    public WebsocketRequestTicket(WebsocketMethodInvocationRequest request)
    {
        // The GUID is the lookup key in WebsocketRequestManager.
        this.Id = Guid.NewGuid().ToString();
        // Local time is used, and the manager measures the ticket's age against this value.
        this.CreationTime = DateTime.Now;
        this.Request = request;
    }

    /// <summary>
    /// Gets the ticket id.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the time of ticket creation.
    /// </summary>
    public DateTime CreationTime { get; }

    /// <summary>
    /// Gets the websocket request.
    /// </summary>
    public WebsocketMethodInvocationRequest Request { get; }

    /// <summary>
    /// Gets whether the ticket is older than 10 minutes at <paramref name="now"/>.
    /// </summary>
    public bool IsExpired(DateTime now) => (now - this.CreationTime).TotalMinutes > 10;
}

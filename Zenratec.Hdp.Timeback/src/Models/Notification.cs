using Zenratec.Hdp.Timeback.Events;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// A notification from the HDP server.
/// </summary>
public class Notification
{
    public HdpEvent Event { get; set; }
}

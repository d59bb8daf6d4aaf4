namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// 0 = not registered, 1 = ready, 2 = lost connection.
/// </summary>
public class ServerState
{
    public int State { get; set; }
}

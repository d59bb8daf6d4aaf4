/*
 * A contract to monitor IP targets, with optional callbacks on disconnect and reconnect, plus Run
 * and Stop.
 */
namespace Zenratec.Hdp.Timeback.Services.Interfaces;

public delegate void Handler();

public interface IConnectionMonitorService
{
    void Run();
    void Stop();
    void AddTarget(string ip, Handler disconnectHandler = null, Handler reconnectHandler = null);
    void RemoveTarget(string ip);
}

/*
 * Polls a set of IP targets with ICMP ping on a background Rx sequence and fires a target's
 * disconnect or reconnect handler when its reachability flips. AddTarget and RemoveTarget edit a
 * concurrent dictionary that the polling loop also reads. Run needs at least one target and starts
 * the loop, and Stop disposes the subscription. On each tick ContinuousPing emits the IPs whose
 * ping result differs from their stored Reachable flag, and the Run subscriber flips those flags.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// Monitors whether the specified target IP is reachable.
/// </summary>
public class ConnectionMonitorService : IConnectionMonitorService
{
    public ConnectionMonitorService(ILogger<ConnectionMonitorService> logger) => this.logger = logger;

    public void Run()
    {
        if (running)
        {
            logger.LogWarning("Monitor is already running.");
            return;
        }

        if (!targets.Any())
        {
            logger.LogWarning("Target set is empty.");
            return;
        }

        running = true;
        unsubscriber = ContinuousPing().Subscribe(targetIps =>
        {
            foreach (var ip in targetIps)
                if (targets.TryGetValue(ip, out var target))
                {
                    // The emitted IPs are exactly those whose ping result differs from Reachable,
                    // so negating the flag brings it in line. For example, if Reachable is true
                    // and the ping fails, the IP is emitted, the flag becomes false and
                    // DisconnectHandler runs.
                    target.Reachable = !target.Reachable;
                    if (target.Reachable)
                    {
                        logger.LogWarning("Reconnected to " + ip);
                        target.ReconnectHandler?.Invoke();
                    }
                    else
                    {
                        logger.LogWarning("Disconnected from " + ip);
                        target.DisconnectHandler?.Invoke();
                    }
                }
        });
    }

    public void Stop()
    {
        if (!running) return;

        running = false;
        unsubscriber?.Dispose();
        logger.LogInformation("Stop monitoring connections.");
    }

    /// <summary>
    /// IDictionary.Add on a ConcurrentDictionary throws ArgumentException for an IP that was
    /// already added.
    /// </summary>
    public void AddTarget(string ip, Handler disconnectHandler, Handler reconnectHandler)
        => targets.Add(ip, new Target(ip, disconnectHandler, reconnectHandler));

    public void RemoveTarget(string ip)
    {
        targets.Remove(ip);
        // Removing the last target stops polling, so Run must be called again after new targets
        // are added.
        if (!targets.Any()) Stop();
    }

    private IObservable<IEnumerable<string>> ContinuousPing()
    {
        var ping = new Ping();
        var StatusChangedTargets = new List<string>();

        // The condition is always true, so the sequence never ends on its own. The state values
        // are unused, and each tick sleeps for interval and then pings every target in turn.
        // Finally disposes the Ping when the subscription ends, for example on Stop.
        return Observable.Generate(0, x => true, x => 1, x =>
        {
            Thread.Sleep(interval);

            // The same list instance is returned on every tick and is cleared here at the start of
            // the next one.
            StatusChangedTargets.Clear();
            foreach (var target in targets.Values)
            {
                var previousIsReachable = target.Reachable;
                var currentIsReachable = ping.Send(target.Ip).Status == IPStatus.Success;
                var isDisconnected = previousIsReachable && !currentIsReachable;
                var isReconnected = !previousIsReachable && currentIsReachable;

                if (isDisconnected || isReconnected) StatusChangedTargets.Add(target.Ip);
            }

            return StatusChangedTargets;
        }, Scheduler.Default).Finally(ping.Dispose);
    }

    internal class Target(string ip, Handler dHandler, Handler rHandler)
    {
        public string Ip { get; set; } = ip;
        /// <summary>
        /// New targets start as reachable, so a target that fails its first ping is reported as a
        /// disconnect.
        /// </summary>
        public bool Reachable = true;

        public Handler DisconnectHandler { get; set; } = dHandler;
        public Handler ReconnectHandler { get; set; } = rHandler;
    }

    // Time in milliseconds between each ping.
    private readonly int interval = 3000;

    private readonly ILogger<ConnectionMonitorService> logger;

    /// <summary>
    /// A ConcurrentDictionary lets the polling loop enumerate Values while other threads add or
    /// remove targets.
    /// </summary>
    private readonly IDictionary<string, Target> targets = new ConcurrentDictionary<string, Target>();

    private IDisposable? unsubscriber;
    private bool running;
}

/*
 * Traces a route with ICMP pings. Start first pings the target once, and if that throws a
 * PingException it returns an empty hop list. Otherwise StartTrace probes with TTL 1, 2 and so on
 * up to maxHops, filling one TraceRouteHop per TTL, and stops after the first hop where a probe
 * reaches the target. Every send shares one Ping, Stopwatch and 32-byte buffer, and Dispose
 * releases the Ping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Debug;

class TraceRouteHelper : IDisposable
{
    private ILogger logger;
    private string target;
    private int maxHops;
    private int timeout;

    private byte[] buffer;
    private Ping ping;
    private List<TraceRouteHop> hops;
    private Stopwatch stopwatch;

    public TraceRouteHelper(TraceRouteRequest request, ILogger logger)
    {
        this.logger = logger;
        target = request.Destination;
        maxHops = request.MaxHops;
        timeout = request.Timeout;

        buffer = new byte[32];
        ping = new Ping();
        hops = new List<TraceRouteHop>();
        stopwatch = new Stopwatch();
    }

    public void Dispose()
    {
        ping.Dispose();
    }

    public TraceRouteResult Start()
    {
        logger.LogInformation($"Start tracing route to {target} over a maximum of {maxHops} hops.");

        // Only a thrown PingException counts as unreachable, so a reply with a failure status
        // still starts the trace.
        if (TestTargetReachable())
        {
            StartTrace();
        }

        logger.LogInformation("Trace complete.");
        return new TraceRouteResult
        {
            Hops = hops.ToArray()
        };
    }

    private bool TestTargetReachable()
    {
        try
        {
            ping.Send(target, timeout);
            return true;
        }
        catch (PingException ex)
        {
            logger.LogWarning(ex, "The destination is unreachable.\n");
            return false;
        }
    }

    private void StartTrace()
    {
        for (int i = 1; i <= maxHops; i++)
        {
            var hop = new TraceRouteHop { HopNumber = i };

            var finished = GoNextHop(hop);
            hops.Add(hop);
            logger.LogDebug(hop.ToString());
            // The hop that reached the target is added before the loop breaks.
            if (finished) break;
        }
    }

    /// <summary>
    /// Tests connectivity to the next hop point.
    /// </summary>
    /// <returns>True if the target is reached.</returns>
    private bool GoNextHop(TraceRouteHop hop)
    {
        // Setting TTL to the hop number makes the router at that distance answer with TtlExpired.
        var options = new PingOptions { Ttl = hop.HopNumber };

        var targetReached = false;
        // The length of the RoundTrips array sets how many probes each hop gets.
        for (int i = 0; i < hop.RoundTrips.Length; i++)
        {
            // -1 marks a probe with no usable reply, and it stays if Send throws or returns
            // another status.
            hop.RoundTrips[i] = -1;
            try
            {
                var reply = Ping(options, out int rtt);

                if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.Success)
                {
                    // Keeps the address from the first probe that answered.
                    hop.IpAddress ??= reply.Address.ToString();
                    hop.RoundTrips[i] = rtt;
                }

                // A single Success among the probes marks the target as reached.
                targetReached |= reply.Status == IPStatus.Success;
            }
            catch (PingException ex)
            {
                logger.LogWarning(ex.ToString());
            }
        }

        return targetReached;
    }

    private PingReply Ping(PingOptions options, out int roundTripTime)
    {
        stopwatch.Reset();
        stopwatch.Start();
        var reply = ping.Send(target, timeout, buffer, options);
        stopwatch.Stop();

        // Time is measured around the Send call on this machine and truncated to whole
        // milliseconds.
        roundTripTime = (int)stopwatch.ElapsedMilliseconds;
        return reply;
    }
}

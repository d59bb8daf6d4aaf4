using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Utils;
using Zenratec.Hdp.Timeback.Utils.PInvoke;
using Zenratec.Hdp.Timeback.Utils.Threading;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// The container class for the <see cref="PowerShellHost"/> pool.
/// </summary>
internal class PowerShellHostPool
{
    private ILogger logger;

    /// <summary>
    /// Guards activeRequestCount between Acquire and the maintenance loop, so a rebuild never
    /// starts while a request is being counted in.
    /// </summary>
    private SemaphoreSlim semaphore = new(1, 1);

    private AsyncQueue<PowerShellHost> pool = null!; // Set in Initialize()

    /// <summary>
    /// Holds one token per host created, so its bounded capacity caps how many PowerShell processes
    /// exist at once.
    /// </summary>
    private BlockingCollection<byte> counter = null!; // Set in Initialize()

    private int activeRequestCount;

    /// <summary>
    /// Initializes a new <see cref="PowerShellHostPool"/> instance.
    /// </summary>
    /// <param name="logger">A <see cref="ILogger"/> object.</param>
    public PowerShellHostPool(ILogger logger)
    {
        this.logger = logger;
        Initialize();
        // Fire-and-forget loop that runs for the life of the process; nothing stops it.
        _ = Task.Run(Maintenance);
    }

    /// <summary>
    /// Acquire a <see cref="PowerShellHost"/> instance.
    /// </summary>
    /// <returns>The acquired <see cref="PowerShellHost"/> instance.</returns>
    /// <exception cref="Exception">Failed to get an instance.</exception>
    public async Task<PowerShellHost> Acquire()
    {
        await semaphore.WaitAsync();
        try
        {
            Interlocked.Increment(ref activeRequestCount);
        }
        finally
        {
            semaphore.Release();
        }

        try
        {
            // Hosts that died while pooled are dropped and the loop asks again; each dropped dead
            // host frees its counter token so a replacement can be created.
            PowerShellHost? host;
            while (!(host = await GetHost()).Usable)
            {
                counter.TryTake(out _);
            }
            return host;
        }
        catch (Exception)
        {
            // Undoes the increment so a failed acquire does not block maintenance forever.
            Interlocked.Decrement(ref activeRequestCount);
            throw;
        }
    }

    /// <summary>
    /// Release an acquired <see cref="PowerShellHost"/> instance.
    /// </summary>
    /// <param name="host">
    /// An acquired <see cref="PowerShellHost"/> instance.
    /// </param>
    public void Release(PowerShellHost host)
    {
        // The host goes back even if it has exited; Acquire and maintenance skip dead hosts later.
        Interlocked.Decrement(ref activeRequestCount);
        _ = pool.TryAdd(host);
    }

    /// <summary>
    /// Initializes the pool.
    /// </summary>
    private void Initialize()
    {
        static double ToGb(long bytes) => bytes / Math.Pow(1024, 3);

        Win32Api.GetMemoryStatus(out long total, out long avail);
        var totalGb = ToGb(total);
        var availGb = ToGb(avail);
        logger.LogDebug($"Memory status: {totalGb - availGb:F2} GB / {totalGb:F2} GB");
        // Keeps 10% of total memory free on machines with 16 GB or more, 20% on smaller ones.
        var requiredMemory = totalGb >= 16 ? 0.1 : 0.2;
        // Assumes about 0.15 GB per host, clamped to 1..10. Example: 8 GB total, 4 GB free gives
        // (4 - 1.6) / 0.15 = 16, clamped to 10.
        var capacity = Math.Min(Math.Max((int)((availGb - totalGb * requiredMemory) / 0.15), 1), 10);

        pool = new(capacity);
        counter = new(capacity);
        logger.LogDebug($"Initialized the PowerShell pool with capacity {capacity}.");
    }

    /// <summary>
    /// Performs maintenance on the PowerShell pool.
    /// </summary>
    private void Maintenance()
    {
        while (true)
        {
            try
            {
                Thread.Sleep(TimeSpan.FromMinutes(5));
                semaphore.Wait();
                try
                {
                    // Only rebuilds when no caller holds or is waiting for a host, since
                    // Initialize swaps both collections.
                    if (activeRequestCount == 0)
                    {
                        RunMaintenance();
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
        }
    }

    /// <summary>
    /// Performs the actual maintenance.
    /// </summary>
    private void RunMaintenance()
    {
        var hosts = new List<PowerShellHost>();
        while (pool.TryTake(out PowerShellHost? host))
        {
            if (host.Usable)
            {
                hosts.Add(host);
            }
            else
            {
                // Frees the slot of a dead host so a replacement can be created.
                counter.TryTake(out _);
            }
        }
        // Any live host keeps the current pool and capacity; only a fully dead pool is rebuilt and
        // resized to current free memory.
        if (hosts.Count > 0)
        {
            // Some instances are still usable.
            hosts.ForEach(host => pool.TryAdd(host));
            return;
        }

        // Cleanup old instances.
        SilentExecutor.Run(pool.Dispose, counter.Dispose);
        Initialize();
    }

    /// <summary>
    /// Obtains a <see cref="PowerShellHost"/> instance.
    /// </summary>
    /// <returns>The <see cref="PowerShellHost"/> instance get.</returns>
    /// <exception cref="Exception">Failed to get an instance.</exception>
    private async Task<PowerShellHost> GetHost()
    {
        if (pool.TryTake(out PowerShellHost? host))
        {
            // Reuse an existing instance in the pool.
            return host;
        }

        // Fails once capacity hosts exist, so the caller waits below for one to be released.
        if (counter.TryAdd(1))
        {
            // A new instance is created.
            return new(logger);
        }

        logger.LogDebug("Waiting for an available host...");
        // Waits up to 10 minutes for a released host.
        return await pool.TakeAsync(TimeSpan.FromMinutes(10));
    }
}

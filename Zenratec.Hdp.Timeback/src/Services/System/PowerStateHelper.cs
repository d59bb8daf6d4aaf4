/*
 * Turns keep-awake and normal power requests into SetThreadExecutionState calls made from one
 * background loop. That call applies to the calling thread, so setting and clearing must happen on
 * the same thread. Callers only queue a state with SetState, and the loop applies the queued
 * states in order for as long as the process runs.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services.System;

using ExecutionState = uint;

internal class PowerStateHelper
{
    /// <summary>
    /// ES_CONTINUOUS alone clears an earlier request. Combined with ES_SYSTEM_REQUIRED, it keeps
    /// the system from sleeping until it is cleared.
    /// </summary>
    private const ExecutionState ES_CONTINUOUS = 0x80000000;
    private const ExecutionState ES_SYSTEM_REQUIRED = 0x00000001;

    private readonly ILogger logger;
    private readonly BlockingCollection<PowerState> queue = [];

    [DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    public PowerStateHelper(ILogger logger)
    {
        this.logger = logger;
        // Each instance starts its own loop, which never returns.
        Task.Run(ListenState);
    }

    public void SetState(PowerState state)
    {
        queue.Add(state);
    }

    private void ListenState()
    {
        while (true)
        {
            // Take blocks until a state is queued, so the loop sleeps while idle.
            var state = queue.Take();
            logger.LogInformation($"Set power state: '{state}'.");

            bool success;
            if (state is PowerState.KeepAwake)
            {
                success = SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            }
            else
            {
                success = SetState(ES_CONTINUOUS);
            }

            if (!success)
            {
                logger.LogError("Failed to set power state.");
            }
        }
    }

    private bool SetState(ExecutionState flags)
    {
        var previous = SetThreadExecutionState(flags);
        // SetThreadExecutionState returns the previous state, and zero means the call failed.
        return previous != 0;
    }
}

/*
 * Queues requested power states and applies them on a background loop started by the constructor,
 * so every SetThreadExecutionState call is made from that one thread. SetState(PowerState) only
 * enqueues and returns at once, and the loop applies the states in order.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Zenratec.Hdp.Timeback.Services;

internal class PowerStateHelper
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    private ILogger logger;

    private BlockingCollection<PowerState> queue = new();

    public PowerStateHelper(ILogger logger)
    {
        this.logger = logger;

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
            var state = queue.Take();
            logger.LogInformation($"Set power state: '{state}'.");

            if (state == PowerState.KeepAwake)
            {
                // With ES_CONTINUOUS the flags stay in force until the next call, so the system
                // stays awake until another state is queued.
                SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            }
            else
            {
                SetState(ES_CONTINUOUS);
            }
        }
    }

    private bool SetState(uint flags)
    {
        var result = SetThreadExecutionState(flags);
        // A zero result means the call failed; on success it returns the previous state.
        if (result == 0)
        {
            logger.LogError("Failed to set power state.");
            return false;
        }

        return true;
    }

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);
}

using Microsoft.Extensions.Logging;

namespace Zenratec.Hdp.Timeback.Events;

/// <summary>
/// Base of the event handlers: Handle runs HandleInternal and logs what it throws.
/// </summary>
internal abstract class EventHandler
{
    protected readonly ILogger logger = Application.GetLogger<EventHandler>();

    public void Handle()
    {
        try
        {
            HandleInternal();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Failed to handle {GetType().Name}.");
        }
    }

    protected abstract void HandleInternal();
}

using Zenratec.Hdp.Timeback.ExtensionMethods;

namespace Zenratec.Hdp.Timeback;

/// <summary>
/// Runs each action in turn; a failing action is logged and the rest still run.
/// </summary>
public static class SilentExecutor
{
    private static readonly ILogger logger = LoggerFactory.GetLogger();

    public static void Run(params Action[] actions)
    {
        foreach (var action in actions)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                logger.Warning($"{action.Method.Name} failed.", e);
            }
        }
    }
}

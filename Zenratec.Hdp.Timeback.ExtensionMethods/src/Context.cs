namespace Zenratec.Hdp.Timeback.ExtensionMethods;

/// <summary>
/// The context for the invoked method.
/// </summary>
public static class Context
{
    /// <summary>
    /// Set log level.
    /// </summary>
    /// <param name="level">Debug, Info, Warning or Error.</param>
    public static void SetLogLevel(string level)
    {
        // The match is exact and case-sensitive. Any other value, including "Warning", "Error" or
        // null, sets Information.
        if (level == "Debug")
        {
            LoggerFactory.LogLevel = LogLevel.Debug;
        }
        else
        {
            LoggerFactory.LogLevel = LogLevel.Information;
        }
    }
}

/*
 * Maps names to factories for the two kinds of extension method: GetMethod looks a name up and
 * calls its factory, so each lookup builds a new instance, and an unknown name throws
 * ArgumentException.
 */
namespace Zenratec.Hdp.Timeback.ExtensionMethods;

/// <summary>
/// The methods by name.
/// </summary>
public static class Methods
{
    /// <summary>
    /// Keys use the dictionary's default, case-sensitive comparer, so "Install" is not found.
    /// </summary>
    private static readonly Dictionary<string, Func<IMethod>> methods = new()
    {
        ["install"] = () => new Install(),
        ["uninstall"] = () => new Uninstall(),
        ["restart-service"] = () => new RestartService(),
        ["write-job-config"] = () => new WriteJobConfig(),
        ["init-job-stats"] = () => new InitJobStats(),
        ["get-plugin-version"] = () => new GetPluginVersion(),
        ["check-service-status"] = () => new CheckServiceStatus(),
        ["enable-winre"] = () => new EnableWinRE(),
    };

    /// <exception cref="ArgumentException">No method has this name.</exception>
    public static IMethod GetMethod(string name)
    {
        if (!methods.TryGetValue(name, out var create))
        {
            throw new ArgumentException($"Method '{name}' not found.");
        }

        // A fresh object per call, so no state carries over between invocations.
        return create();
    }
}

/// <summary>
/// The websocket methods by name.
/// </summary>
public static class WebsocketMethods
{
    /// <summary>
    /// Only one websocket method is registered; any other name throws in GetMethod.
    /// </summary>
    private static readonly Dictionary<string, Func<IWebsocketMethod>> methods = new()
    {
        ["get-job-stats"] = () => new GetJobStats(),
    };

    /// <exception cref="ArgumentException">No websocket method has this name.</exception>
    public static IWebsocketMethod GetMethod(string name)
    {
        if (!methods.TryGetValue(name, out var create))
        {
            throw new ArgumentException($"Websocket method '{name}' not found.");
        }

        return create();
    }
}

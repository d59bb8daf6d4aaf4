namespace Zenratec.Hdpb.Agent.Wpf.Events;

/// <summary>
/// Provides helper methods for <see cref="LogLevel"/> values.
/// </summary>
public static class LogLevels
{
    /// <summary>
    /// Parses the exact name of a log level.
    /// </summary>
    /// <param name="value">Exact log level name.</param>
    /// <returns>The log level represented by <paramref name="value"/>.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="value"/> does not match a <see cref="LogLevel"/> name.
    /// </exception>
    public static LogLevel Parse(string value)
    {
        // TryParse is case-sensitive here and also accepts numeric text. IsDefined rejects any
        // result that has no named member.
        if (!Enum.TryParse<LogLevel>(value, out var level) || !Enum.IsDefined(level))
        {
            throw new ArgumentException($"Invalid log level: '{value}'.");
        }

        return level;
    }

    /// <summary>
    /// Converts an integer level to a <see cref="LogLevel"/> value.
    /// </summary>
    /// <param name="value">Integer log level value.</param>
    /// <returns>The log level represented by <paramref name="value"/>.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="value"/> is not defined by <see cref="LogLevel"/>.
    /// </exception>
    public static LogLevel FromValue(int value)
    {
        // The cast itself never fails for any int, so IsDefined is the only check.
        if (!Enum.IsDefined((LogLevel)value))
        {
            throw new ArgumentException($"Invalid log level: {value}.");
        }

        return (LogLevel)value;
    }
}

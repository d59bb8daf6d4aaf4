using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Events;

namespace Zenratec.Hdpb.Agent.Wpf.Events;

/// <summary>
/// Provides factory methods that create localized event log entries.
/// </summary>
public static class EventLogs
{
    /// <summary>
    /// Gets an event log entry reporting that the backup is interrupted.
    /// </summary>
    public static EventLogEntry BackupInterrupted =>
        new EventLogEntry(LogLevel.Warning, Strings.BackupInterrupted);

    /// <summary>
    /// Gets an event log entry reporting that the backup is resumed.
    /// </summary>
    public static EventLogEntry BackupResumed =>
        new EventLogEntry(LogLevel.Info, Strings.BackupResumed);

    /// <summary>
    /// Creates an event log entry reporting that a server is connected.
    /// </summary>
    public static EventLogEntry ConnectedServer(string managementServerUrl, string backupServerUrl)
    {
        // The management server host fills the first placeholder and the backup server host fills
        // the second. Only hosts from UrlUtils.GetHost reach the message, not full URLs.
        var message = string.Format(
            Strings.ConnectedServer,
            UrlUtils.GetHost(managementServerUrl),
            UrlUtils.GetHost(backupServerUrl));
        return new EventLogEntry(LogLevel.Info, message);
    }

    /// <summary>
    /// Creates an event log entry reporting that a server URL is changed.
    /// </summary>
    public static EventLogEntry ServerUrlChanged(string oldUrl, string newUrl)
    {
        var message = string.Format(Strings.ServerUrlChanged, UrlUtils.GetHost(oldUrl), UrlUtils.GetHost(newUrl));
        return new EventLogEntry(LogLevel.Info, message);
    }

    /// <summary>
    /// Creates an event log entry describing an HDP request failure for a server URL.
    /// </summary>
    public static EventLogEntry HdpRequestFailed(string url, int errorCode)
    {
        // Only codes 0xFF01 to 0xFF04 get a specific message. Any other code, including zero or a
        // negative value, gets the generic unexpected-error text.
        var template = errorCode switch
        {
            0xFF01 => Strings.ServerUnreachable,
            0xFF02 => Strings.ServerInvalidCertificate,
            0xFF03 => Strings.ServerUnsupportedTlsVersion,
            0xFF04 => Strings.ServerRequestTimedOut,
            _ => Strings.ServerUnexpectedError
        };

        // The code is shown as uppercase hex with a 0x prefix. For example, 65281 becomes
        // "0xFF01", and -1 prints as "0xFFFFFFFF".
        return new EventLogEntry(LogLevel.Error, string.Format(template, UrlUtils.GetHost(url), $"0x{errorCode:X}"));
    }

    /// <summary>
    /// Gets an event log entry reporting that a selected workload cannot be found.
    /// </summary>
    public static EventLogEntry WorkloadNotFound =>
        new EventLogEntry(LogLevel.Error, Strings.WorkloadNotFound);

    /// <summary>
    /// Gets an event log entry reporting that workload status is unavailable.
    /// </summary>
    public static EventLogEntry WorkloadStatusUnavailable =>
        new EventLogEntry(LogLevel.Error, Strings.WorkloadStatusUnavailable);
}

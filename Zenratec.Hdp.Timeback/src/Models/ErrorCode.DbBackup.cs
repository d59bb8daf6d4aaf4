using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Error codes of the database-backup routes: the exit codes of the database-backup tool.
/// </summary>
public static partial class ErrorCode
{
    public const int NoMatchingDiskUuid = (int)DbBackupExitCode.CheckVssFailed;
    public const int FailToConnectDb = (int)DbBackupExitCode.ConnectionError;
    public const int NoInstanceInDb = (int)DbBackupExitCode.InstanceNotFound;
}

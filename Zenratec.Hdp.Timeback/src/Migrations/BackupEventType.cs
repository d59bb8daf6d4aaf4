using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Migrations;

/// <summary>
/// BackupEvent.EventType values: the rows store (int)BackupJobEvent.
/// </summary>
public static class BackupEventType
{
    public const int PowerOn = (int)BackupJobEvent.PowerOn;
}

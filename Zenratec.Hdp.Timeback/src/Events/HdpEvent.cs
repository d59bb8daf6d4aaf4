namespace Zenratec.Hdp.Timeback.Events
{
    /// <summary>
    /// Event codes are grouped by high nibble: 0x1 inventory, 0x2 repository, 0x3 jobs, 0x4 users,
    /// 0x5 state.
    /// </summary>
    public enum HdpEvent: int
    {
        InventoryReady      = 0x1000,   // Volume has been ready
        InventoryError      = 0x1001,   // External / linear drive has been removed
        InventoryDeleted    = 0x1002,   // Internal drive has been removed
        InventoryUpdated    = 0x1003,   // Volume option has been changed

        RepositoryReady     = 0x2000,
        RepositoryError     = 0x2001,
        RepositoryDeleted   = 0x2002,
        RepositoryDetached  = 0x2003,   // For entities detached
        RepositorySpaceWarning = 0x2004,

        BackupJobEnabled    = 0x3000,
        BackupJobDisabled   = 0x3001,
        BackupJobDeleted    = 0x3002,
        BackupJobUpdated    = 0x3003,   // Job settings changed
        BackupJobStarted    = 0x3004,
        BackupJobCompleted  = 0x3005,
        BackupJobQueued     = 0x3006,

        /// <summary>
        /// Restore job events share the 0x3 group, offset by 0x100.
        /// </summary>
        RestoreJobEnabled   = 0x3100,
        RestoreJobDisabled  = 0x3101,
        RestoreJobDeleted   = 0x3102,

        UserAccountDeleted  = 0x4002,

        HdpbStateUpdated    = 0x5000,
    }
}

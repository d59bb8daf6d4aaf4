/*
 * Defines the EF Core context over a SQLite file, together with the entity types stored in it.
 * Every new AppDbContext opens database.db in the program data folder.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace Zenratec.Hdp.Timeback.Database;

public class AppDbContext : DbContext
{
    public DbSet<HdpInfo> HdpInfo { get; set; }
    public DbSet<HdpBusiness> HdpBusinesses { get; set; }
    public DbSet<Registration> Registration { get; set; }
    public DbSet<HdpEventLog> HdpEventLog { get; set; }
    public DbSet<BackupEvent> BackupEvent { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder builder)
    {
        // OnConfiguring runs for each context instance, so contexts created with new, as the auth
        // controller does, all point at this same file.
        var file = Path.Combine(Application.ProgramDataFolder, "database.db");
        builder.UseSqlite($"Data Source={file}");
    }
}

public class BackupEvent
{
    /// <summary>
    /// EventType is the key, so the table holds at most one row per event type.
    /// </summary>
    [Key]
    public int EventType { get; set; }

    public string? JobId { get; set; }
    public DateTime LastBackupTime { get; set; }
}

public class Registration
{
    [Key]
    public string? HdpUuid { get; set; }
    public string? InventoryId { get; set; }
}

public class HdpEventLog
{
    /// <summary>
    /// Each new instance gets a fresh GUID string as its key unless one is assigned.
    /// </summary>
    [Key]
    public string Uuid { get; set; } = Guid.NewGuid().ToString();
    public DateTime Time { get; set; }
    public string? Content { get; set; }
    public int Level { get; set; }
    public string? Category { get; set; }
    public string? UserName { get; set; }
    public string? InventoryId { get; set; }
}

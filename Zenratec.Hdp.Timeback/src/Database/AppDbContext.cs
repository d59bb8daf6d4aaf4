/*
 * Entity Framework Core context over a SQLite file named database.db in the application's program
 * data folder. Because OnConfiguring sets the connection itself, callers can create instances with
 * new, as AcquireToken does.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Database
{
    public class AppDbContext : DbContext
    {
        public DbSet<HdpInfo> HdpInfo { get; set; }
        public DbSet<HdpBusiness> HdpBusinesses { get; set; }
        public DbSet<Registration> Registration { get; set; }
        public DbSet<HdpEventLog> HdpEventLog { get; set; }

        public DbSet<BackupEvent> BackupEvent { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder builder)
        {
            string dbPath = Path.Combine(Application.ProgramDataFolder, "database.db");
            builder.UseSqlite($"Data Source={dbPath}");
        }
    }
}

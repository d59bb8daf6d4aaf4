using Microsoft.Extensions.Logging;

using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Logs;

/// <summary>
/// The helper class to add event log into database.
/// </summary>
/// <param name="logger">The logger.</param>
internal class AddLogHelper(ILogger logger) : IDisposable
{
    private ILogger logger = logger;
    private AppDbContext db = new AppDbContext();

    /// <summary>
    /// Disposes the resource.
    /// </summary>
    public void Dispose()
    {
        db.Dispose();
    }

    /// <summary>
    /// Adds a new event log to database.
    /// </summary>
    /// <param name="log">The event log to add.</param>
    public void AddLog(EventLog log)
    {
        // Logs are only stored once a registration exists; without one the event is silently
        // dropped, since every row needs an inventory id.
        string? inventoryId = db.Registration.SingleOrDefault()?.InventoryId;
        if (inventoryId is null)
        {
            return;
        }

        db.HdpEventLog.Add(new HdpEventLog
        {
            Time = DateTime.Parse(log.Time).ToUniversalTime(),
            Content = log.Content,
            Level = log.Level,
            Category = log.Category,
            UserName = log.User,
            InventoryId = inventoryId
        });
        db.SaveChanges();
        // Rotation runs after each save, so the table is checked on every insert.
        Rotate();
    }

    private void Rotate()
    {
        if (db.HdpEventLog.Count() <= 1000)
        {
            return;
        }

        // Above 1000 rows, this takes the time of the 501st newest entry. Everything at or before
        // it is removed, which leaves at most 500 rows. Rows sharing that timestamp go as well.
        var logTime = db.HdpEventLog.OrderByDescending(x => x.Time).Skip(500).Select(x => x.Time).FirstOrDefault();
        logger.LogInformation($"Remove logs created at {logTime} and earlier ones.");
        db.HdpEventLog.RemoveRange(db.HdpEventLog.Where(x => x.Time <= logTime));
        db.SaveChanges();
    }
}

/*
 * Stores and reads event logs for the registered inventory. AddLog only enqueues. A background
 * loop started in the constructor takes each entry off the BlockingCollection and writes it
 * through a fresh AddLogHelper and database context, so callers do not wait on the database.
 * GetEventLogs reads the newest entries back. AddLogHelper trims the table after each insert.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services;

public class LogService : ILogService
{
    private ILogger logger;

    /// <summary>
    /// The queue is unbounded; Take blocks the loop until an entry arrives.
    /// </summary>
    private BlockingCollection<EventLog> queue = new BlockingCollection<EventLog>();

    public LogService(ILogger<LogService> logger)
    {
        this.logger = logger;
        // The loop never exits, so it runs for the life of the service.
        _ = Task.Run(ReceiveLogs);
    }

    public void AddLog(EventLog log)
    {
        this.queue.Add(log);
    }

    public EventLog[] GetEventLogs(int limit = 300)
    {
        using var db = new AppDbContext();
        var inventoryId = db.Registration.SingleOrDefault()?.InventoryId;
        if (inventoryId == null)
        {
            return [];
        }

        // Newest entries come first, at most limit of them (300 by default). Stored local times
        // are converted to UTC text ending in Z.
        return db.HdpEventLog.Where(x => x.InventoryId.Equals(inventoryId))
            .OrderByDescending(x => x.Time)
            .Take(limit)
            .Select(x => new EventLog
            {
                Time = x.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Content = x.Content,
                Level = x.Level,
                Category = x.Category,
                User = x.UserName
            })
            .ToArray();
    }

    private void ReceiveLogs()
    {
        while (true)
        {
            try
            {
                var log = this.queue.Take();
                using var helper = new AddLogHelper(this.logger);
                // Each entry gets its own helper and context, disposed after the write.
                helper.AddLog(log);
            }
            catch (Exception e)
            {
                // The catch sits inside the loop, so a failing entry is logged and dropped and the
                // loop continues.
                this.logger.LogError(e.ToString());
            }
        }
    }
}

internal class AddLogHelper : IDisposable
{
    private ILogger logger;
    private AppDbContext db;

    public AddLogHelper(ILogger logger)
    {
        this.logger = logger;
        this.db = new AppDbContext();
    }

    public void Dispose()
    {
        this.db.Dispose();
    }

    public void AddLog(EventLog log)
    {
        // Entries that arrive before any registration exists are discarded without error.
        var inventoryId = this.db.Registration.SingleOrDefault()?.InventoryId;
        if (inventoryId == null)
        {
            return;
        }

        _ = this.db.HdpEventLog.Add(new HdpEventLog
        {
            Time = DateTime.Parse(log.Time).ToLocalTime(),
            Content = log.Content,
            Level = log.Level,
            Category = log.Category,
            UserName = log.User,
            InventoryId = inventoryId
        });
        _ = this.db.SaveChanges();

        Rotate();
    }

    /// <summary>
    /// Once the whole table, across all inventories, exceeds 1000 rows, deletes everything at or
    /// before the 501st-newest time. With 1001 rows, 501 are removed and 500 remain; rows sharing
    /// that timestamp are removed too, which can leave fewer than 500.
    /// </summary>
    private void Rotate()
    {
        if (this.db.HdpEventLog.Count() <= 1000)
        {
            return;
        }

        var logTime = this.db.HdpEventLog
            .OrderByDescending(x => x.Time)
            .Skip(500)
            .Select(x => x.Time)
            .FirstOrDefault();
        this.logger.LogInformation($"Remove logs created at {logTime} and earlier ones.");
        this.db.HdpEventLog.RemoveRange(this.db.HdpEventLog.Where(x => x.Time <= logTime));
        _ = this.db.SaveChanges();
    }
}

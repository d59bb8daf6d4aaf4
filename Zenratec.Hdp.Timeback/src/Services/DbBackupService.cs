/*
 * Exposes database backup operations: checking VSS, reading database info, truncating logs, and
 * shutting down and starting up databases. Each call creates a new DbBackupHelper with this
 * service's logger and forwards the request to it, so no helper state lasts from one call to the
 * next. Results and exceptions come straight from the helper, with no handling added here.
 */
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;


namespace Zenratec.Hdp.Timeback.Services
{
    public class DbBackupService : IDbBackupService
    {
        private ILogger<DbBackupService> _logger;

        public DbBackupService(ILogger<DbBackupService> logger)
        {
            _logger = logger;
        }

        public void CheckVss()
        {
            var helper = new DbBackupHelper(_logger);
            helper.CheckVss();
        }

        public DatabaseInfo GetDbInfo(DbOperationRequest request)
        {
            var helper = new DbBackupHelper(_logger);
            return helper.GetDbInfo(request);
        }

        public void TruncateLog(DbOperationWithNamesRequest request)
        {
            var helper = new DbBackupHelper(_logger);
            helper.TruncateLog(request);
        }

        public void ShutdownDb(DbOperationWithNamesRequest request)
        {
            var helper = new DbBackupHelper(_logger);
            helper.ShutdownDb(request);
        }

        public void StartupDb(DbOperationWithNamesRequest request)
        {
            var helper = new DbBackupHelper(_logger);
            helper.StartupDb(request);
        }
    }
}

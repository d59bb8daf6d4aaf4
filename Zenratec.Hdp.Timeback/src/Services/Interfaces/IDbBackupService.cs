/*
 * Declares the database kinds, the exit codes of database operations and the contract for the
 * operations themselves. The contract covers checking VSS, reading database info, and truncating
 * logs for, shutting down or starting the databases named in a request. Exit codes are set
 * explicitly and are not contiguous.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public enum DbType
    {
        SqlServer = 1,
        Oracle = 2,
    }

    public enum DbBackupExitCode
    {
        Success = 0,
        AuthError = 3,
        CheckVssFailed = 10,
        ConnectionError = 20,
        InstanceNotFound = 21,
    }

    public interface IDbBackupService
    {
        void CheckVss();
        DatabaseInfo GetDbInfo(DbOperationRequest request);
        void TruncateLog(DbOperationWithNamesRequest request);
        void ShutdownDb(DbOperationWithNamesRequest request);
        void StartupDb(DbOperationWithNamesRequest request);
    }
}

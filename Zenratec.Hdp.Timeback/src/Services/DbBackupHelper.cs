/*
 * Runs an external database backup command-line tool and turns its results into exceptions, log
 * entries or parsed database info. Public operations build an argument string through
 * ExecuteDbCommand, which adds the database type, the authentication type, an optional quoted user
 * name and any extra arguments. Execute then appends quiet mode and a log path and starts the
 * process. A nonzero exit code is always raised as a DbBackupException carrying the code and
 * output, and on success the output is logged. The password never enters the argument string: it
 * reaches the process as an environment variable, so the logged command holds no password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services;

internal class DbBackupHelper
{
    private ILogger logger;

    public DbBackupHelper(ILogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Succeeds only when the tool exits with 0 and its output also contains the end marker checked
    /// below; a zero exit without that marker still raises CheckVssFailed.
    /// </summary>
    public void CheckVss()
    {
        var command = "check-vss";
        var result = Execute(command);

        if (result.ExitCode != 0)
        {
            throw new DbBackupException(result.ExitCode, result.Output);
        }

        logger.LogInformation(result.Output);

        // We need to determine whether "OK!" is printed as an exit signal.
        // If not, it implies the process was killed prematurely or encountered
        // another underlying error (e.g. insufficient memory).
        if (!result.Output.Contains("OK!"))
        {
            throw new DbBackupException((int)DbBackupExitCode.CheckVssFailed, result.Output);
        }
    }

    /// <summary>
    /// Any DbType other than SqlServer maps to oracle, and any AuthType other than GuestOs maps to
    /// user. extraArgs is appended as given, so callers must quote and escape it themselves, as the
    /// name-list operations do.
    /// </summary>
    private ExecutionResult ExecuteDbCommand(string action, DbOperationRequest request, string? extraArgs = null)
    {
        var dbType = request.DbType == DbType.SqlServer ? "sqlserver" : "oracle";
        var authType = request.AuthType == AuthType.GuestOs ? "os" : "user";

        var command = $"{action} --db-type \"{dbType}\" --auth-type \"{authType}\"";

        if (!string.IsNullOrEmpty(request.Username))
        {
            // The user name is escaped so that an embedded quote or a trailing backslash cannot
            // end the quoted value early.
            command += $" --user \"{EscapeArgument(request.Username)}\"";
        }

        if (!string.IsNullOrEmpty(extraArgs))
        {
            command += $" {extraArgs}";
        }

        return Execute(command, request.Password);
    }

    /// <summary>
    /// Parses the tool's JSON output, then rebuilds each instance's DbList as a typed list for the
    /// requested database type. Instances whose DbList is not a JSON array are dropped from the
    /// returned Instances, as are all instances when the type is neither SqlServer nor Oracle; an
    /// array that deserializes to null becomes an empty list.
    /// </summary>
    public DatabaseInfo GetDbInfo(DbOperationRequest request)
    {
        var result = ExecuteDbCommand("db-info", request);

        if (result.ExitCode != 0)
        {
            throw new DbBackupException(result.ExitCode, result.Output);
        }

        logger.LogInformation(result.Output);

        var response = JsonSerializer.Deserialize<DatabaseInfo>(result.Output);

        // The `DbList` deserialized from `DatabaseInfo` is an inappropriate element.
        // So we need to deserialize it to the corresponding `DatabaseDetail` for each database type.
        var detailedInstances = new List<DbInstanceResponse>();

        if (response is null)
        {
            throw new Exception("Failed to parse database info.");
        }

        foreach (var instance in response.Instances)
        {
            if (instance.DbList is JsonElement dbListJsonElement)
            {
                if (dbListJsonElement.ValueKind == JsonValueKind.Array)
                {
                    if (request.DbType == DbType.SqlServer)
                    {
                        var sqlServerDbList = JsonSerializer.Deserialize<List<SqlServerDatabaseDetail>>(dbListJsonElement.GetRawText());

                        detailedInstances.Add(new DbInstanceResponse
                        {
                            InstanceName = instance.InstanceName,
                            Version = instance.Version,
                            DbList = sqlServerDbList ?? new List<SqlServerDatabaseDetail>()
                        });
                    }
                    else if (request.DbType == DbType.Oracle)
                    {
                        var oracleDbList = JsonSerializer.Deserialize<List<OracleDatabaseDetail>>(dbListJsonElement.GetRawText());

                        detailedInstances.Add(new DbInstanceResponse
                        {
                            InstanceName = instance.InstanceName,
                            Version = instance.Version,
                            DbList = oracleDbList ?? new List<OracleDatabaseDetail>()
                        });
                    }
                }
            }
        }

        // Replaces the parsed instances, so only the typed entries collected above are returned.
        response.Instances = [.. detailedInstances.Select(r => new DatabaseInstance
        {
            InstanceName = r.InstanceName,
            Version = r.Version,
            DbList = r.DbList,
        })];

        return response;
    }

    public void TruncateLog(DbOperationWithNamesRequest request)
    {
        // Names are joined with commas and passed as one quoted argument, e.g. ["a", "b"] becomes
        // --db-names "a,b"; an empty list gives an empty quoted value.
        var dbNames = string.Join(",", request.DbNames);
        var extraArgs = $"--db-names \"{EscapeArgument(dbNames)}\"";

        var result = ExecuteDbCommand("truncate-log", request, extraArgs);

        if (result.ExitCode != 0)
        {
            throw new DbBackupException(result.ExitCode, result.Output);
        }

        logger.LogInformation(result.Output);
    }

    public void ShutdownDb(DbOperationWithNamesRequest request)
    {
        var dbNames = string.Join(",", request.DbNames);
        var extraArgs = $"--db-names \"{EscapeArgument(dbNames)}\"";

        var result = ExecuteDbCommand("shutdown", request, extraArgs);

        if (result.ExitCode != 0)
        {
            throw new DbBackupException(result.ExitCode, result.Output);
        }

        logger.LogInformation(result.Output);
    }

    public void StartupDb(DbOperationWithNamesRequest request)
    {
        var dbNames = string.Join(",", request.DbNames);
        var extraArgs = $"--db-names \"{EscapeArgument(dbNames)}\"";

        var result = ExecuteDbCommand("startup", request, extraArgs);

        if (result.ExitCode != 0)
        {
            throw new DbBackupException(result.ExitCode, result.Output);
        }

        logger.LogInformation(result.Output);
    }

    /// <summary>
    /// Applies Windows command-line quoting rules for a value placed inside double quotes.
    /// Backslashes before a quote are doubled and the quote is escaped, so a"b becomes a\"b.
    /// Trailing backslashes are doubled, so dir\ becomes dir\\ and cannot escape the closing quote.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        var escaped = System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
        return System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
    }

    private ExecutionResult Execute(string command, string? password = null)
    {
        // Falls back to C: and C:\ProgramData when the environment variables are unset.
        var programPath = Path.Join(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:", @"Program Files\ZENRATEC\HDP\DbBackup\hdp-db-backup.exe");
        var logPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? @"C:\ProgramData", @"ZENRATEC\HDP\Timeback\DbBackup\logs\db-backup.log");
        // Added to every command, including check-vss, after the caller's own arguments.
        command = $"{command} --quiet --log-path \"{logPath}\"";
        logger.LogInformation(command);

        var executor = new Executor(programPath, command);

        if (!string.IsNullOrEmpty(password))
        {
            executor.SetEnvironmentVariable("HDP_DB_BACKUP_PASSWORD", password);
        }

        return executor.Execute();
    }
}

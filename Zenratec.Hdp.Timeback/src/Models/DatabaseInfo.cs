namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The database instances that the database-backup tool found.
/// </summary>
public class DatabaseInfo
{
    public List<DatabaseInstance> Instances { get; set; } = [];
}

/// <summary>
/// A database instance. DbList is the tool's raw list until it is read as the details of the
/// database type.
/// </summary>
public class DatabaseInstance
{
    public string InstanceName { get; set; } = "";
    public string Version { get; set; } = "";
    public object? DbList { get; set; }
}

/// <summary>
/// A database instance with its list read as SqlServerDatabaseDetail or OracleDatabaseDetail.
/// </summary>
public class DbInstanceResponse
{
    public string InstanceName { get; set; } = "";
    public string Version { get; set; } = "";
    public object DbList { get; set; } = new();
}

/// <summary>
/// A SQL Server database.
/// </summary>
public class SqlServerDatabaseDetail
{
    public string Name { get; set; } = "";
    public string RecoveryModel { get; set; } = "";
}

/// <summary>
/// An Oracle database.
/// </summary>
public class OracleDatabaseDetail
{
    public string Name { get; set; } = "";
    public string LogMode { get; set; } = "";
}

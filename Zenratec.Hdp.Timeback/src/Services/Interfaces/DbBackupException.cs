namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// A failed database-backup tool run, with its exit code and output.
/// </summary>
public class DbBackupException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

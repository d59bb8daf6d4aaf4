using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// The database and the account that a database-backup operation uses. With AuthType GuestOs the
/// tool signs in with the OS account; otherwise Username and Password are the database user's.
/// </summary>
public class DbOperationRequest
{
    public DbType DbType { get; set; }
    public AuthType AuthType { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

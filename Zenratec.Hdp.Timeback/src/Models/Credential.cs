namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// A Windows account, as posted to auth/login.
/// </summary>
public class Credential
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// Success is the command's $? value; Output holds its standard output, then its standard error.
/// </summary>
public class PowerShellResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = "";
}

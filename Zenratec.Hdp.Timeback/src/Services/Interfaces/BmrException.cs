namespace Zenratec.Hdp.Timeback.Services.Interfaces;

/// <summary>
/// A failed recovery-environment operation, with the tool's or WMI's code.
/// </summary>
public class BmrException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

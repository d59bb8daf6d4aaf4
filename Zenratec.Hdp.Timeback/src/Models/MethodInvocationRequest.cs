namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Invokes an extension method by name; Timeout is in seconds, zero waits with no limit.
/// </summary>
public class MethodInvocationRequest
{
    public string Name { get; set; } = null!;

    public string Args { get; set; } = null!;

    public int Timeout { get; set; }

    public bool Async { get; set; }

    public override string ToString() => $"Invoke method '{Name}' (timeout: {Timeout}, async: {Async}).";
}

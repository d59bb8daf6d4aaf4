/*
 * Outcome of a method invocation: a success flag and optional output text, null by default.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class MethodInvocationResult
{
    public bool Success { get; set; }

    public string? Output { get; set; }
}

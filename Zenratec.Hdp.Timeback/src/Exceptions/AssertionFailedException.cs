namespace Zenratec.Hdp.Timeback.Exceptions;

/// <summary>
/// Thrown for a value that the code has no case for.
/// </summary>
public class AssertionFailedException(object value) : Exception($"Unexpected value: {value}.")
{
}

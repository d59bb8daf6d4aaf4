/*
 * Wraps an UnregisterError, keeping it in Error and in the message text.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class UnregisterException(UnregisterError error) : Exception($"Failed to unregister: {error}.")
{
    public UnregisterError Error { get; } = error;
}

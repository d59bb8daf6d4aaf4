/*
 * Wraps a RegisterError, keeping it in Error and in the message text.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class RegisterException(RegisterError error) : Exception($"Failed to register: {error}.")
{
    public RegisterError Error { get; } = error;
}

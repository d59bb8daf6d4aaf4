/*
 * Wraps an UpdateHdpInfoError, keeping it in Error and in the message text.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class UpdateHdpInfoException(UpdateHdpInfoError error) : Exception($"Failed to update HDP info: {error}.")
{
    public UpdateHdpInfoError Error { get; } = error;
}

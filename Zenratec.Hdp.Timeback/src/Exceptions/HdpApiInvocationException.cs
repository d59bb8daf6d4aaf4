/*
 * Wraps an HdpApiInvocationError, keeping it in Error and in the message text.
 */
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Exceptions;

public class HdpApiInvocationException(HdpApiInvocationError error) : Exception($"HDP API invocation failed: {error}.")
{
    public HdpApiInvocationError Error { get; } = error;
}

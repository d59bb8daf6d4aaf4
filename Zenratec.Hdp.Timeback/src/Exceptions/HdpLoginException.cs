using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Exceptions;

/// <summary>
/// ErrorCode is HDP's return_code for an auth error, otherwise -1.
/// </summary>
public class HdpLoginException(HdpLoginError error, int errorCode) : Exception($"HDP login failed: {error} ({errorCode}).")
{
    public HdpLoginError Error { get; } = error;
    public int ErrorCode { get; } = errorCode;
}

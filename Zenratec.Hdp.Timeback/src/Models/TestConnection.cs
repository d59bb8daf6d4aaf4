using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Models;

/// <summary>
/// Test connection request
/// </summary>
public record TestConnectionRequest
{
    /// <summary>
    /// IP Address
    /// </summary>
    public required string IpAddress { get; init; }

    /// <summary>
    /// Port
    /// </summary>
    [Range(1, 65535)]
    public required int Port { get; init; }
}

/// <summary>
/// Test connection response
/// </summary>
public record TestConnectionResponse
{
    /// <summary>
    /// HTTP Status code
    /// </summary>
    public int Status { get; init; }
}

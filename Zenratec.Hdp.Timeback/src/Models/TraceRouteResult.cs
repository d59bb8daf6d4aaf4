/*
 * The trace route hops, an empty array by default rather than null.
 */
namespace Zenratec.Hdp.Timeback.Models;

public class TraceRouteResult
{
    public TraceRouteHop[] Hops { get; set; } = [];
}

/*
 * Declares building a debug report, optionally with extra folders, returned as a string, and
 * running a trace route.
 */
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public interface IDebugService
    {
        Task<string> CreateDebugReportAsync(string[]? extraFolders = null);
        TraceRouteResult TraceRoute(TraceRouteRequest request);
    }
}

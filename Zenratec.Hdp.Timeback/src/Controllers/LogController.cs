/*
 * Lets Basic clients post event logs and lets Basic or Local clients request a diagnostic report,
 * which is returned as a zip download.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers;

[ApiController, Produces("application/json")]
public class LogController : ControllerBase
{
    private readonly IDebugService _debugService;
    private readonly ILogService _logService;

    public LogController(IDebugService debugService, ILogService logService)
    {
        _debugService = debugService;
        _logService = logService;
    }

    [HttpPost, Route("logs"), Authorize(Roles = Roles.Basic)]
    public IActionResult AddEventLog(EventLog log)
    {
        _logService.AddLog(log);
        return NoContent();
    }

    [HttpPost, Route("diagnostic-reports"), Authorize(Roles = $"{Roles.Basic},{Roles.Local}")]
    public async Task<IActionResult> CreateDebugReport([FromBody] DebugReportRequest request)
    {
        // A null body passes null folders to the service. The service returns a file path, and the
        // file is read fully into memory and deleted before the response is built.
        string filePath = await _debugService.CreateDebugReportAsync(request?.AdditionalLogFolders);
        byte[] outputBytes = System.IO.File.ReadAllBytes(filePath);
        System.IO.File.Delete(filePath);
        return File(outputBytes, "application/octet-stream", "report.zip");
    }
}

/*
 * Accepts file uploads and reports upload status, both for Basic-role callers only. An upload
 * hands the raw request body stream to IUploadService with no model binding and no request size
 * limit, then returns 204 once the service's task completes. A status lookup answers 404 when the
 * service returns null for the task id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Controllers
{
    [ApiController]
    [Authorize(Roles = JwtRole.Basic)]
    [Route("upload")]
    [Produces("application/json")]
    public class UploadController: ControllerBase
    {
        private IUploadService _service;
        public UploadController(IUploadService service)
        {
            _service = service;
        }

        [HttpPost]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> UploadFiles()
        {
            await _service.UploadFiles(Request.Body);
            return NoContent();
        }

        [HttpGet("{taskId}/status")]
        public IActionResult GetUploadStatus(string taskId)
        {
            UploadStatus status = _service.GetUploadStatus(taskId);
            if (status == null)
            {
                return NotFound(new ErrorResponse
                {
                    Error = { Message = "No such task." }
                });
            }

            return Ok(status);
        }
    }
}

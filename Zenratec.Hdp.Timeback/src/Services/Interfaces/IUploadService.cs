/*
 * Declares uploading files from a raw request body stream and looking up upload status by task id.
 */
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces
{
    public interface IUploadService
    {
        Task UploadFiles(Stream requestBodyStream);
        UploadStatus GetUploadStatus(string taskId);
    }
}

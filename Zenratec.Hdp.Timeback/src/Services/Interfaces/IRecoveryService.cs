/*
 * Operations behind the recovery endpoints: listing drives, checking and downloading the ADK, and
 * starting, cancelling and polling media creation.
 */
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Services.Interfaces;

public interface IRecoveryService
{
    UsbDriveInfo[] GetUsbDrives();
    WinAdkStatus GetAdkStatus();
    string DownloadAdk(DownloadAdkRequest request);
    void CreateMedia(CreateMediaRequest request);
    void CancelMediaCreation();
    MediaCreationStatus GetMediaCreationStatus();
}

/*
 * Failure kinds carried by MediaCreationException, which the controller maps to HTTP status codes.
 */
namespace Zenratec.Hdp.Timeback.Services.Interfaces;

public enum MediaCreationError
{
    BadRequest,
    ConfigFileNotFound,
    NoSuchDisk,
    NotUsbDrive,
    TaskAlreadyRunning,
    TaskNotRunning
}

/*
 * Exception that carries only a MediaCreationError value and no message text.
 */
namespace Zenratec.Hdp.Timeback.Services.Interfaces;

public class MediaCreationException(MediaCreationError error) : Exception()
{
    public MediaCreationError Error { get; } = error;
}

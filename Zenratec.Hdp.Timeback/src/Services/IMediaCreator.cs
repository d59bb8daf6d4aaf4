/*
 * Contract for a media builder: Create builds, Abort stops it, and Progress reports how far it has
 * got.
 */
namespace Zenratec.Hdp.Timeback.Services;

internal interface IMediaCreator
{
    double Progress { get; }

    void Create();
    void Abort();
}

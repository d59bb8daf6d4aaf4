/*
 * A contract for a creator that reports progress and can be run or aborted.
 */
namespace Zenratec.Hdp.Timeback.Services.Recovery;

interface IMediaCreator
{
    double Progress { get; }
    void Create();
    void Abort();
}

/*
 * Deserialization shape for the service's log listing; Data defaults to empty.
 */
namespace Zenratec.Hdpb.Agent.Wpf.Log;

public record LogResponse
{
    public LogModel[] Data { get; init; } = [];

    public record LogModel(string Time, string Content, int Level);
}

/*
 * Header and body pair that the tray pipe client serializes as JSON.
 */
namespace Zenratec.Hdp.Timeback.Services;

internal class SystemTrayMessage
{
    public required string Header { get; set; }

    public required string Body { get; set; }
}

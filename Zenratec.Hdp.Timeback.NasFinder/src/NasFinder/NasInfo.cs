/*
 * Holds what one discovered device reported. The parser fills the properties, callers can only
 * read them, and ToString produces the JSON used in log lines.
 */
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.NasFinder;

public class NasInfo
{
    public string ServerName { get; internal set; } = "";
    public string ModelName { get; internal set; } = "";
    public string Firmware { get; internal set; } = "";
    public string Identifier { get; internal set; } = "";

    /// <summary>
    /// Sorted by DeviceName and limited to adapters with an IPv4 address; a device with none is
    /// never reported.
    /// </summary>
    public NetworkAdapter[] NetworkAdapters { get; internal set; } = Array.Empty<NetworkAdapter>();
    public int SystemPort { get; internal set; }
    public int HttpsPort { get; internal set; }
    public bool HttpsEnabled { get; internal set; } = false;
    public bool ForceHttps { get; internal set; } = false;

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}

public record NetworkAdapter(string DeviceName, string MacAddress, string Ipv4Address);

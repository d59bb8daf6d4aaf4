/*
 * Decodes one discovery reply: a 6-byte device id, then tag-length-value records, some of whose
 * tags fill a NasInfo. Each parser handles one reply: call ParseHeader, then ParseNextData
 * repeatedly, then GetResult, which also builds the adapter list from extended records. A firmware
 * record of an unexpected shape throws FirmwareNotSupportException.
 */
using System.Net;

namespace Zenratec.Hdp.Timeback.NasFinder;

internal class PacketDataParser
{
    private byte[] datagram;
    private byte tag;
    private int dataLength;
    private int dataIndex;
    private NasInfo nasInfo;
    private Dictionary<string, NetworkAdapter> adapterDict;

    public PacketDataParser(byte[] datagram)
    {
        this.datagram = datagram;
        nasInfo = new NasInfo();
        adapterDict = new Dictionary<string, NetworkAdapter>();
    }

    public string? ParseHeader()
    {
        var header = datagram.Take(6).ToArray();
        if (header.All(x => x == 0))
        {
            return null;
        }

        // For example, first bytes 00 11 22 33 44 55 give "00:11:22:33:44:55"; six zero bytes give
        // null, which the caller treats as no id.
        return BitConverter.ToString(header)
            .Replace("-", ":");
    }

    public void ParseNextData(ref int i)
    {
        tag = datagram[i];
        dataLength = datagram[++i];
        dataIndex = ++i;
        // Example: at i = 16 with tag 0x01 and length 5, dataIndex becomes 18 and i becomes 23,
        // the next record's tag; unknown tags are skipped by the same advance.
        i = i + dataLength;

        switch (tag)
        {
            case 0x01:
                ParseServerName();
                break;
            case 0x02:
                ParseFirmware();
                break;
            case 0x35:
                ParseSystemPort();
                break;
            case 0x49:
                ParseModelName();
                break;
            case 0xCA:
                ParseExt();
                break;
            default:
                break;
        }
    }

    public NasInfo GetResult()
    {
        var result = adapterDict.Values.Where(x => !String.IsNullOrEmpty(x.Ipv4Address))
                                       .OrderBy(x => x.DeviceName);

        nasInfo.NetworkAdapters = result.ToArray();
        return nasInfo;
    }

    private void ParseServerName()
    {
        // The last byte of the value is left out of the name.
        nasInfo.ServerName = System.Text.Encoding.ASCII.GetString(datagram, dataIndex, dataLength - 1);
    }

    private void ParseFirmware()
    {
        if (dataLength != 8)
        {
            throw new FirmwareNotSupportException();
        }

        var bytes = datagram.Skip(dataIndex).Take(dataLength).ToArray();
        if (bytes[1] != 0xfe)
        {
            throw new FirmwareNotSupportException();
        }

        // Example: bytes[0] = 0x12 and bytes[2] = 0x03 give "1.2.3".
        nasInfo.Firmware = $"{bytes[0] >> 4}.{bytes[0] & 0x0f}.{bytes[2] & 0x0f}";
    }

    private void ParseSystemPort()
    {
        nasInfo.SystemPort = BitConverter.ToInt32(datagram, dataIndex);
    }

    private void ParseModelName()
    {
        nasInfo.ModelName = System.Text.Encoding.ASCII.GetString(datagram, dataIndex, dataLength - 1);
    }

    private void ParseExt()
    {
        // The value holds a 4-byte type in machine byte order, a 1-byte payload length, then the
        // payload; types 861 to 876 each carry one adapter.
        var extType = BitConverter.ToInt32(datagram, dataIndex);
        var length = datagram[dataIndex + 4];
        var bytes = datagram.Skip(dataIndex + 5).Take(length).ToArray();

        if (extType == 259)
        {
            nasInfo.HttpsEnabled = Convert.ToBoolean(BitConverter.ToInt32(bytes));
        }
        else if (extType == 263)
        {
            nasInfo.HttpsPort = BitConverter.ToInt32(bytes);
        }
        else if (extType == 621)
        {
            nasInfo.ForceHttps = Convert.ToBoolean(BitConverter.ToInt32(bytes));
        }
        else if (extType >= 861 && extType <= 876)
        {
            ParseNetworkAdapter(bytes);
        }
    }

    private void ParseNetworkAdapter(byte[] data)
    {
        var ifnameBytes = data.Take(17).ToArray();
        var ifname = System.Text.Encoding.ASCII.GetString(ifnameBytes).TrimEnd('\0');

        // The first record for an interface name wins; later ones are ignored.
        if (adapterDict.ContainsKey(ifname))
        {
            return;
        }

        var macBytes = data.Skip(17).Take(6).ToArray();
        var mac = BitConverter.ToString(macBytes).Replace("-", ":");

        // The MAC is at bytes 17 to 22 and the IPv4 address at bytes 35 to 38. An all-zero address
        // becomes an empty string, which GetResult filters out.
        var ipv4Bytes = data.Skip(35).Take(4).ToArray();
        var ipv4 = ipv4Bytes.All(x => x == 0) ? "" : new IPAddress(ipv4Bytes).ToString();

        adapterDict[ifname] = new NetworkAdapter(ifname, mac, ipv4);
    }
}

internal class FirmwareNotSupportException : Exception
{
    public FirmwareNotSupportException() : base()
    {
    }
}

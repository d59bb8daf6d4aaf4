/*
 * Builds NAS discovery replies byte by byte and reads them back with PacketDataParser. Parse
 * follows a fixed order: ParseHeader first, then ParseNextData from byte 16 to the end, then
 * GetResult. Record makes a tag, a one-byte length and the data. Ext puts a 4-byte type, a
 * one-byte value length and the value inside a 0xCA record. Adapter lays out a name, MAC and IPv4
 * address in a 39-byte Ext value.
 */
using System.Text;
using Zenratec.Hdp.Timeback.NasFinder;

namespace Timeback.Tests.NasFinder;

public class PacketDataParserTests
{
    /// <summary>
    /// The length is cast to one byte, so data must stay under 256 bytes.
    /// </summary>
    private static byte[] Record(byte tag, byte[] data) => new[] { tag, (byte)data.Length }.Concat(data).ToArray();

    private static byte[] Ext(int type, byte[] value) =>
        Record(0xCA, BitConverter.GetBytes(type).Concat(new[] { (byte)value.Length }).Concat(value).ToArray());

    private static byte[] Adapter(string name, byte[] mac, byte[] ipv4)
    {
        // The name starts at 0, the MAC takes bytes 17 to 22, and the IPv4 address takes the last
        // four bytes, 35 to 38.
        var data = new byte[39];
        Encoding.ASCII.GetBytes(name).CopyTo(data, 0);
        mac.CopyTo(data, 17);
        ipv4.CopyTo(data, 35);
        return Ext(861, data);
    }

    private static byte[] Reply(params byte[][] records)
    {
        var header = new byte[16];
        // The first six header bytes are the device id, read back as 0A:1B:2C:3D:4E:5F. The other
        // ten are left as they are.
        new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F }.CopyTo(header, 0);
        return header.Concat(records.SelectMany(r => r)).ToArray();
    }

    // The same walk over the records that BroadcastWorker makes for each reply.
    private static (string?, NasInfo) Parse(byte[] reply)
    {
        var parser = new PacketDataParser(reply);
        var deviceId = parser.ParseHeader();
        // Records begin right after the 16-byte header, and ParseNextData moves index past each
        // record it reads.
        int index = 16;
        while (index < reply.Length)
        {
            parser.ParseNextData(ref index);
        }
        return (deviceId, parser.GetResult());
    }

    private static readonly byte[] Firmware = { 0x43, 0xFE, 0x07, 0, 0, 0, 0, 0 };

    [Fact]
    public void ParsesAFullReply()
    {
        var (deviceId, nas) = Parse(Reply(
            Record(0x01, Encoding.ASCII.GetBytes("NAS-1\0")),
            Record(0x02, Firmware),
            Record(0x35, BitConverter.GetBytes(8080)),
            Ext(259, BitConverter.GetBytes(1)),
            Ext(263, BitConverter.GetBytes(8443)),
            Adapter("eth0", new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 127, 0, 0, 9 })));

        Assert.Equal("0A:1B:2C:3D:4E:5F", deviceId);
        Assert.Equal("NAS-1", nas.ServerName);
        Assert.Equal("4.3.7", nas.Firmware);
        Assert.Equal(8080, nas.SystemPort);
        Assert.True(nas.HttpsEnabled);
        Assert.Equal(8443, nas.HttpsPort);
        var adapter = Assert.Single(nas.NetworkAdapters);
        Assert.Equal(new NetworkAdapter("eth0", "01:02:03:04:05:06", "127.0.0.9"), adapter);
    }

    [Fact]
    public void RejectsBadReplies()
    {
        Assert.Null(new PacketDataParser(new byte[16]).ParseHeader());
        // A name record with no data throws, and a firmware record of only three bytes throws
        // FirmwareNotSupportException.
        Assert.ThrowsAny<Exception>(() => Parse(Reply(Record(0x01, Array.Empty<byte>()))));
        Assert.Throws<FirmwareNotSupportException>(() => Parse(Reply(Record(0x02, new byte[] { 0x43, 0xFE, 0x07 }))));
        // A reply with no adapter records gives an empty adapter list rather than null.
        Assert.Empty(Parse(Reply(Record(0x02, Firmware))).Item2.NetworkAdapters);
    }

    [Fact]
    public void DropsAdaptersWithoutAnIpv4Address()
    {
        var (_, nas) = Parse(Reply(
            Adapter("eth1", new byte[] { 1, 2, 3, 4, 5, 7 }, new byte[4]),
            Adapter("eth0", new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 127, 0, 0, 9 })));

        var adapter = Assert.Single(nas.NetworkAdapters);
        Assert.Equal("eth0", adapter.DeviceName);
    }
}

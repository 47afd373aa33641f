/*
 * Feeds byte sequences to XmlSocketReader and BERSocketReader in chosen slices, the way separate
 * socket reads deliver them. It checks that exactly the original messages come out, in order,
 * whether one message spans several reads or several messages share one read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peltevel.Dormezo.OBBERIA.EC.Messages;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common;
using Peltevel.Dormezo.OBBERIA.EC.Sockets.Common.Readers;
using Xunit;

/// <summary>
/// How the readers cut a byte stream into messages, fed read by read as a socket delivers it.
/// </summary>
public class ReaderTests
{
    /// <summary>
    /// Every read is copied to the start of one SocketState's buffer and parsed with its length, so
    /// a partial message must be carried between calls by the reader or the state. The 100000-byte
    /// buffer bounds each read.
    /// </summary>
    private static List<byte[]> Feed(BaseSocketReader reader, params byte[][] reads)
    {
        SocketState state = new SocketState(100000);
        List<byte[]> messages = new List<byte[]>();
        foreach (byte[] read in reads)
        {
            Buffer.BlockCopy(read, 0, state.Buffer, 0, read.Length);
            messages.AddRange(reader.ParseRequest(read.Length, state));
        }
        return messages;
    }

    private static byte[][] Split(byte[] data, params int[] at)
    {
        // Cut offsets become slice bounds: for 10 bytes and cuts 3 and 7, cuts is {0, 3, 7, 10},
        // and the slices are bytes 0–2, 3–6 and 7–9.
        int[] cuts = new[] { 0 }.Concat(at).Concat(new[] { data.Length }).ToArray();
        return Enumerable.Range(0, cuts.Length - 1).Select(i => data.Skip(cuts[i]).Take(cuts[i + 1] - cuts[i]).ToArray()).ToArray();
    }

    private static readonly string Ping = MessageSerializer.Serialize(new DeviceManagerEventRequest { RequestId = "p", Ping = new DeviceManagerEventRequestPing { VDMName = "v" } });
    private static readonly string Devices = MessageSerializer.Serialize(new ClientCommandRequest { RequestId = "d" });

    [Fact]
    public void XmlMessagesSplitAcrossReadsAreJoined()
    {
        byte[] data = Encoding.ASCII.GetBytes(Ping);
        List<byte[]> messages = Feed(new XmlSocketReader(), Split(data, 5, 20, data.Length - 3));
        Assert.Equal(new[] { Ping }, messages.Select(Encoding.ASCII.GetString));
    }

    [Fact]
    public void XmlMessagesMergedInOneReadAreCutByTheirOwnRoots()
    {
        byte[] data = Encoding.ASCII.GetBytes(Ping + Devices + Ping);
        // The first read ends 10 bytes into the third message, so two whole messages and a
        // fragment arrive together.
        List<byte[]> messages = Feed(new XmlSocketReader(), Split(data, Ping.Length + Devices.Length + 10));
        Assert.Equal(new[] { Ping, Devices, Ping }, messages.Select(Encoding.ASCII.GetString));
    }

    [Fact]
    public void BerRecordsSplitAndMergedWithLongFormLengthsAreCut()
    {
        byte[] small = new BERRequest { RequestId = "r", RequestCode = BERRequestCode.RequestSample }.Serialize();
        byte[] large = new BERResponse { RequestId = "l", BiometricSample = new BERBiometricSample { Data = new byte[40000] } }.Serialize();
        byte[] medium = new BERResponse { RequestId = "m", BiometricSample = new BERBiometricSample { Data = new byte[200] } }.Serialize();
        byte[] data = small.Concat(large).Concat(medium).Concat(small).ToArray();

        // A cut inside the long-form length octets of the large record, and one that merges the
        // end of it with two more records.
        List<byte[]> messages = Feed(new BERSocketReader(), Split(data, small.Length + 3, small.Length + large.Length - 10));

        // Comparing the arrays checks each record's bytes, not just how many came out.
        Assert.Equal(4, messages.Count);
        Assert.Equal(new[] { small, large, medium, small }, messages);
    }
}

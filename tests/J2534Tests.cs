/*
 * Drives the J2534 host by building binary requests, passing them to PassThruHost.Handle and
 * reading back a status followed by outputs. A request is a command id followed by little-endian
 * uint32 arguments and messages. Each test points the static Tooldal.com at a DeviceStandIn,
 * sometimes wrapped in Noise so that one reply is corrupted. It then opens the device, connects,
 * and exercises filters, reads, writes, periodic messages and ioctls on K-line, CAN and ISO 15765
 * channels. Dispose sends Close whatever state the test left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using prog.DAL;
using Xunit;

/// <summary>
/// The J2534 service through the host's request handling, with the device stand-in as Tooldal.com.
/// </summary>
public class J2534Tests : IDisposable
{
    /// <summary>
    /// Command ids, sent as the first uint32 of every request. For Ioctl, the value after the
    /// channel selects the action: 1 reads settings (see Get), 2 sets them, 8 clears received
    /// messages.
    /// </summary>
    const uint Open = 1, Close = 2, Connect = 3, Disconnect = 4, ReadMsgs = 5, WriteMsgs = 6, StartPeriodic = 7,
        StopPeriodic = 8, StartFilter = 9, Ioctl = 11;
    readonly PassThruHost host = new PassThruHost();

    public J2534Tests()
    {
        // xUnit builds a new instance for each test, so each test starts with a fresh BLL_SYS in
        // the static Toolbll.sys.
        T_prog.BLL.Toolbll.sys = new T_prog.BLL.BLL_SYS();
    }

    public void Dispose()
    {
        // Close is sent with no arguments and its status is not checked, so a test that already
        // closed the device, or failed before closing it, still ends here without an assertion.
        host.Handle(BitConverter.GetBytes(Close));
    }

    /// <summary>
    /// Handles one request built from the arguments, checks the answer's status and returns the outputs.
    /// </summary>
    BinaryReader Call(uint status, params object[] args)
    {
        // An int or uint argument becomes a 4-byte uint32 through Convert.ToUInt32, a byte stays
        // one byte, and a WireMessage writes its own frame. For example, Call(0, Connect, 6, 0,
        // 500000) sends 16 bytes.
        var request = new MemoryStream();
        var w = new BinaryWriter(request);
        foreach (var a in args)
        {
            if (a is WireMessage m) m.Write(w);
            else if (a is byte b) w.Write(b);
            else w.Write(Convert.ToUInt32(a));
        }
        var r = new BinaryReader(new MemoryStream(host.Handle(request.ToArray())));
        // The first uint32 of every answer is the status; the returned reader sits just after it,
        // at the command's outputs.
        Assert.Equal(status, r.ReadUInt32());
        return r;
    }

    static WireMessage Msg(uint protocol, params byte[] data) => new WireMessage { Protocol = protocol, Data = data };

    /// <summary>
    /// A message list on the wire is a uint32 count followed by that many frames.
    /// </summary>
    static List<WireMessage> Messages(BinaryReader r) =>
        Enumerable.Range(0, (int)r.ReadUInt32()).Select(_ => WireMessage.Read(r)).ToList();

    static DeviceStandIn Device(string setting, string value)
    {
        // The setting is in the process environment only while DeviceStandIn's constructor runs,
        // so devices built later get their defaults again.
        Environment.SetEnvironmentVariable(setting, value);
        try { return new DeviceStandIn(); }
        finally { Environment.SetEnvironmentVariable(setting, null); }
    }

    uint Channel(Tooldal.ICom device, uint protocol, uint flags, uint baud)
    {
        // Tooldal.com is the static device the host talks to, so it must be set before Open.
        Tooldal.com = device;
        Call(0, Open);
        return Call(0, Connect, protocol, flags, baud).ReadUInt32();
    }

    uint Get(uint channel, uint key)
    {
        // Ioctl 1 with one item: the key and a zero placeholder value. The answer echoes the key
        // before its value.
        var r = Call(0, Ioctl, channel, 1, 1, key, 0);
        Assert.Equal(key, r.ReadUInt32());
        return r.ReadUInt32();
    }

    static readonly WireMessage CanMask = Msg(5, 0xFF, 0xFF, 0xFF, 0xFF), IsoMask = Msg(6, 0xFF, 0xFF, 0xFF, 0xFF),
        IsoAnswerId = Msg(6, 0, 0, 7, 0xE8), IsoRequestId = Msg(6, 0, 0, 7, 0xE0);

    /// <summary>
    /// Passes frames to the stand-in and flips one byte of the next reply of operation Op (0: the
    /// get_sApp_info reply) whose data is longer than Min: the data byte At, or the last.
    /// </summary>
    sealed class Noise : Tooldal.ICom
    {
        readonly DeviceStandIn device;
        /// <summary>
        /// Op -1 disarms, Min is the data length the reply must exceed, and At -1 picks the last
        /// byte. The fields are volatile, so each sendRev reads the value the test set.
        /// </summary>
        internal volatile int Op = -1, Min, At = -1;
        internal Noise(DeviceStandIn device) { this.device = device; }
        public bool isClose() => false;
        public int sendRev(byte[] tx, uint length, byte[] rx, int timeout, object state)
        {
            var n = device.sendRev(tx, length, rx, timeout, state);
            // For a request whose first byte is 1, the reply data starts at offset 1; for any
            // other request it starts at offset 17.
            var start = tx[0] == 1 ? 1 : 17;
            // A request starting with 1 fires on Op 0 alone. Any other fires only when tx[1] is 3,
            // tx[2] is 0, reply byte 2 equals Op and more than Min data bytes follow start; for
            // example, Min 8 with start 17 needs n of at least 26.
            if (tx[0] == 1 ? Op == 0 : tx[1] == 3 && tx[2] == 0 && rx[2] == Op && n - start > Min)
            {
                rx[At < 0 ? n - 1 : start + At] ^= 0xFF;
                // Disarming after the flip limits the corruption to a single reply.
                Op = -1;
            }
            return n;
        }
    }

    [Fact]
    public void PassThruReadsEcuAnswerOverKLine()
    {
        // The pass filter keeps messages whose first three bytes, masked with C0 FF FF, equal 80
        // F1 10, as the answer 82 F1 10 does because 82 & C0 is 80.
        var channel = Channel(new DeviceStandIn(), 4, 0x1000, 10400);
        Call(0, StartFilter, channel, 1, Msg(4, 0xC0, 0xFF, 0xFF), Msg(4, 0x80, 0xF1, 0x10));
        Assert.Equal(1u, Call(0, WriteMsgs, channel, 1000, 1, Msg(4, 0x82, 0x10, 0xF1, 0x21, 0x01)).ReadUInt32());
        Assert.Equal(new byte[] { 0x82, 0xF1, 0x10, 0x61, 0x01 }, Messages(Call(0, ReadMsgs, channel, 1, 1000)).Single().Data);
        Call(0, Disconnect, channel);
        // A second Disconnect of the same channel is refused with status 2.
        Call(2, Disconnect, channel);
        Call(0, Close);
    }

    [Fact]
    public void WireMessageRejectsOversizedExtraBeyondLengthAndTruncatedData()
    {
        Func<uint, uint, int, BinaryReader> frame = (length, extra, actualLength) => new BinaryReader(new MemoryStream(
            new uint[] { 4, 0, 0, 0, length, extra }.SelectMany(BitConverter.GetBytes).Concat(new byte[actualLength]).ToArray()));
        // 4128 data bytes with extra equal to length is accepted. Each of these is refused with
        // code 0x0A: 4129 bytes, extra 5 over length 4, and 4 declared bytes with only 3 present.
        Assert.Equal(4128, WireMessage.Read(frame(4128, 4128, 4128)).Data.Length);
        foreach (var bad in new[] { frame(4129, 0, 4129), frame(4, 5, 4), frame(4, 0, 3) })
            Assert.Equal(0x0Au, Assert.Throws<JError>(() => WireMessage.Read(bad)).Code);
    }

    [Fact]
    public void KLineSessionFramesKwpAndStopsOnChecksumFailure()
    {
        var noise = new Noise(Device("STANDIN_BUFFERED_UART", "0"));
        var channel = Channel(noise, 4, 0x1000, 10400);
        // A one-byte zero mask and pattern pass every message.
        Call(0, StartFilter, channel, 1, Msg(4, 0), Msg(4, 0));
        // Length in the format byte, then in a separate length byte.
        Call(0, WriteMsgs, channel, 1000, 2, Msg(4, 0x82, 0x10, 0xF1, 0x21, 0x01), Msg(4, 0x80, 0x10, 0xF1, 0x02, 0x1A, 0x90));
        var answers = Messages(Call(0, ReadMsgs, channel, 2, 1000));
        Assert.Equal(new byte[] { 0x82, 0xF1, 0x10, 0x61, 0x01 }, answers[0].Data);
        Assert.Equal(new byte[] { 0x80, 0xF1, 0x10, 0x02, 0x5A, 0x90 }, answers[1].Data);
        // Corrupting the next reply of operation 9 makes the read fail with status 10 and no
        // messages, and the session then refuses the following write with the same status.
        noise.Op = 9;
        Call(0, WriteMsgs, channel, 1000, 1, Msg(4, 0x82, 0x10, 0xF1, 0x21, 0x01));
        Assert.Empty(Messages(Call(10, ReadMsgs, channel, 1, 1000)));
        Call(10, WriteMsgs, channel, 1000, 1, Msg(4, 0x82, 0x10, 0xF1, 0x21, 0x01));
    }

    [Fact]
    public void BufferedKLineClosesIso9141FrameByGapAndLatchesFaultUntilClearRx()
    {
        // With Min 8, short replies stay intact and only a reply carrying more than 8 data bytes
        // is corrupted.
        var noise = new Noise(new DeviceStandIn()) { Min = 8 };
        var channel = Channel(noise, 3, 0x1000, 10400);
        Call(0, StartFilter, channel, 1, Msg(3, 0xFF), Msg(3, 0x48));
        var request = Msg(3, 0x68, 0x6A, 0xF1, 0x01, 0x00);
        Call(0, WriteMsgs, channel, 1000, 1, request);
        Assert.Equal(new byte[] { 0x48, 0x6B, 0x10, 0x41, 0x00 }, Messages(Call(0, ReadMsgs, channel, 1, 1000)).Single().Data);
        noise.Op = 16;
        Call(0, WriteMsgs, channel, 1000, 1, request);
        Assert.Empty(Messages(Call(10, ReadMsgs, channel, 1, 1000)));
        Call(10, WriteMsgs, channel, 1000, 1, request);
        // Ioctl 8 clears the latched fault: the write that returned 10 before now succeeds, and
        // one answer is read.
        Call(0, Ioctl, channel, 8);
        Call(0, WriteMsgs, channel, 1000, 1, request);
        Assert.Single(Messages(Call(0, ReadMsgs, channel, 1, 1000)));
    }

    [Fact]
    public void CanPassFilterDeliversAndBlockFilterDrops()
    {
        var channel = Channel(new DeviceStandIn(), 5, 0, 500000);
        // Pass filter on CAN id 00 00 07 E8 under a four-byte FF mask.
        Call(0, StartFilter, channel, 1, CanMask, Msg(5, 0, 0, 7, 0xE8));
        var request = Msg(5, 0, 0, 7, 0xE0, 0x02, 0x10, 0x03);
        Call(0, WriteMsgs, channel, 1000, 1, request);
        Assert.Equal(new byte[] { 0, 0, 7, 0xE8, 0x02, 0x50, 0x03 }, Messages(Call(0, ReadMsgs, channel, 1, 1000)).Single().Data);
        // Filter type 2 with the same pattern blocks the answer, so the read ends empty with
        // status 9 after the 200 timeout.
        Call(0, StartFilter, channel, 2, CanMask, Msg(5, 0, 0, 7, 0xE8));
        Call(0, WriteMsgs, channel, 1000, 1, request);
        Assert.Empty(Messages(Call(9, ReadMsgs, channel, 1, 200)));
    }

    [Theory]
    [InlineData("0")]
    [InlineData("1")]
    public void Iso15765SendsSegmentedWithFlowControlAndReassemblesAnswer(string deviceTransfer)
    {
        // Runs with STANDIN_DEVICE_ISOTP set to 0 and to 1; the assertions are the same for both.
        var channel = Channel(Device("STANDIN_DEVICE_ISOTP", deviceTransfer), 6, 0, 500000);
        // A type 3 filter takes the mask, the answer id and the request id used for flow control.
        Call(0, StartFilter, channel, 3, IsoMask, IsoAnswerId, IsoRequestId);
        var data = Enumerable.Range(1, 19).Select(i => (byte)i).ToArray();
        // 0x2E plus 19 bytes is 20 bytes of payload, too long for one frame, so the send is
        // segmented and relies on the flow control filter.
        Call(0, WriteMsgs, channel, 2000, 1, Msg(6, new byte[] { 0, 0, 7, 0xE0, 0x2E }.Concat(data).ToArray()));
        var received = Messages(Call(0, ReadMsgs, channel, 3, 1000));
        Assert.Equal(new byte[] { 0, 0, 7, 0xE8, 0x6E }.Concat(data), received.Single(m => m.Status == 0).Data);
        // Besides the reassembled answer with status 0, the read returns two more messages, with
        // statuses 2 and 9.
        Assert.Equal(new uint[] { 0, 2, 9 }, received.Select(m => m.Status).OrderBy(s => s));
    }

    [Fact]
    public void PeriodicMessageRepeatsUntilStopped()
    {
        var channel = Channel(new DeviceStandIn(), 6, 0, 500000);
        Call(0, StartFilter, channel, 3, IsoMask, IsoAnswerId, IsoRequestId);
        // Period 20. The returned id names the periodic message for StopPeriodic.
        var id = Call(0, StartPeriodic, channel, Msg(6, 0, 0, 7, 0xE0, 0x3E, 0x00), 20).ReadUInt32();
        var seen = Messages(Call(0, ReadMsgs, channel, 6, 2000));
        // Six reads give three messages with status 9 carrying only the request CAN id, and three
        // answers 7E 00.
        Assert.Equal(3, seen.Count(m => m.Status == 9 && m.Data.SequenceEqual(IsoRequestId.Data)));
        Assert.Equal(3, seen.Count(m => m.Data.SequenceEqual(new byte[] { 0, 0, 7, 0xE8, 0x7E, 0x00 })));
        Call(0, StopPeriodic, channel, id);
        // Stopping the same id again is refused with status 13.
        Call(13, StopPeriodic, channel, id);
        // After received messages are cleared, the read is empty with status 9.
        Call(0, Ioctl, channel, 8);
        Assert.Empty(Messages(Call(9, ReadMsgs, channel, 1, 100)));
    }

    [Fact]
    public void SetConfigRefusalLeavesSettingsUnchanged()
    {
        // K-line: P1_MAX 30 is valid, but key 8 (KLineSession) and key 0x0B (BufferedKLineSession)
        // only take their current values.
        var kline = Channel(Device("STANDIN_BUFFERED_UART", "0"), 4, 0x1000, 10400);
        // Ioctl 2 with two items. Status 1 refuses the whole set, so key 7 keeps its default 20
        // even though 30 was valid.
        Call(1, Ioctl, kline, 2, 2, 7, 30, 8, 1);
        Assert.Equal(20u, Get(kline, 7));
        // CAN: key 23 at 90 is valid, key 24 at 0 is out of range.
        var can = Call(0, Connect, 6, 0, 500000).ReadUInt32();
        var before = Get(can, 23);
        // Status 5 for the out-of-range key 24 also leaves key 23 at its earlier value.
        Call(5, Ioctl, can, 2, 2, 23, 90, 24, 0);
        Assert.Equal(before, Get(can, 23));
        Call(0, Close);
        var buffered = Channel(new DeviceStandIn(), 4, 0x1000, 10400);
        Call(1, Ioctl, buffered, 2, 2, 7, 30, 0x0B, 1);
        Assert.Equal(40u, Get(buffered, 7));
    }

    [Fact]
    public void OpenRefusesWrongApplicationOrCapabilityReply()
    {
        var noise = new Noise(new DeviceStandIn());
        Tooldal.com = noise;
        // At 0 with Op 0 flips the first data byte of the get_sApp_info reply, so Open fails with
        // 7.
        noise.At = 0;
        noise.Op = 0;
        Call(7, Open);
        // Then data byte 20 of the next operation 1 reply is flipped, and Open fails again.
        noise.At = 20;
        noise.Op = 1;
        Call(7, Open);
        // Each flip disarmed Noise, so this Open gets clean replies and succeeds.
        Call(0, Open);
    }
}

/*
 * Stand-in for the programmer device on USB (Tooldal.com) and the vehicle behind it, which this
 * machine lacks. It answers the frames that CylenorDeviceBridge and the J2534 sessions send: the
 * sys request of get_sApp_info, the bridge frames 0x07 0x01 open, 0x07 0x06 command, 0x07 0x03 read
 * of length and response, and 0x07 0x05 close, and behind them the operations and sub-operations
 * of KLineSession, BufferedKLineSession and CanSession. Behind the device sits a simulated ECU on
 * K-line and on CAN (request ids 0x7E0..0x7E7, answers on id + 8) that answers a diagnostic
 * request with service id + 0x40 and the request's data, answers five-baud init with its keyword
 * bytes and fast init (StartCommunication 0x81) with 0xC1 and the keyword bytes, and sends ISO
 * 15765 flow control for a segmented request. Operations the sessions only trace answer status 1,
 * not supported; a K-line poll with nothing received answers status 9, the device timeout.
 * Environment: STANDIN_BUFFERED_UART=0 refuses the buffered UART operations (command 16), so the
 * host falls back to KLineSession; STANDIN_DEVICE_ISOTP=0 reports no device-side ISO 15765
 * transfer, so CanSession segments on the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using prog.DAL;
using T_prog.BLL;

internal sealed class DeviceStandIn : Tooldal.ICom
{
    private static readonly Byte[] Keywords = { 0xEF, 0x8F };
    private readonly Boolean uart = Environment.GetEnvironmentVariable("STANDIN_BUFFERED_UART") != "0";
    private readonly Boolean isotp = Environment.GetEnvironmentVariable("STANDIN_DEVICE_ISOTP") != "0";
    private readonly Object sync = new Object();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private UInt32 token;
    private Byte[] answer = new Byte[0];
    private UInt16 status;
    /// <summary>
    /// K-line: bytes for the poll of KLineSession, and the 8-byte UART events (stamp, kind, value)
    /// for the capture of BufferedKLineSession.
    /// </summary>
    private readonly List<Byte> lineBytes = new List<Byte>();
    private readonly List<Byte[]> events = new List<Byte[]>();
    private readonly Dictionary<Int32, Periodic> linePeriodic = new Dictionary<Int32, Periodic>();
    private Byte[] staged;
    private UInt16 stagedToken;
    /// <summary>
    /// CAN: 21-byte capture records, flow-control slots as CanSession sends them, the ECU's
    /// segmented request and the rest of its segmented answer, and the device-side transfer.
    /// </summary>
    private readonly List<Byte[]> frames = new List<Byte[]>();
    private readonly Dictionary<Int32, Byte[]> flowSlots = new Dictionary<Int32, Byte[]>();
    private readonly Dictionary<Int32, Periodic> canPeriodic = new Dictionary<Int32, Periodic>();
    private List<Byte> ecuRequest;
    private Int32 ecuTotal, ecuNext;
    private Byte[] ecuRest;
    private Byte[] transfer;
    private UInt32 transferId, transferFlags, sent, received;
    private Byte[] transferStatus = new Byte[8];

    private sealed class Periodic
    {
        internal UInt32 Flags, Id;
        internal Byte[] Data;
        internal Int64 Interval, Due;
    }

    public Boolean isClose()
    {
        return false;
    }

    public Int32 sendRev(Byte[] tx, UInt32 length, Byte[] rx, Int32 timeout, Object state)
    {
        lock (this.sync) {
            var reply = new Byte[0];
            if (tx[0] == (Byte)Toolbll.MAIN_CMD.sys && tx[1] == (Byte)BLL_SYS.SUB_CMD_SYS.get_sApp_info) {
                reply = new Byte[] { 0, 0x7D, 0x13 };
            } else if (tx[0] == 0x07 && tx[1] == 0x01) {
                this.token = U32(tx, 14);
                reply = new Byte[1];
            } else if (tx[0] == 0x07 && tx[1] == 0x05) {
                this.token = 0;
                reply = new Byte[1];
            } else if (tx[0] == 0x07 && tx[1] == 0x06) {
                // Without an open session the device refuses commands.
                reply = new Byte[] { (Byte)(this.token == 0 ? 1 : 0) };
                this.answer = this.token == 0 ? new Byte[0] : this.Command(tx);
            } else if (tx[0] == 0x07 && tx[1] == 0x03) {
                var offset = U32(tx, 2);
                reply = new Byte[1].Concat(offset == UInt32.MaxValue ? Be((UInt32)this.answer.Length)
                    : this.answer.Skip((Int32)offset).Take((tx[6] << 8) | tx[7])).ToArray();
            }

            Buffer.BlockCopy(reply, 0, rx, 0, reply.Length);
            return reply.Length;
        }
    }

    static UInt32 U32(Byte[] p, Int32 i)
    {
        return ((UInt32)p[i] << 24) | ((UInt32)p[i + 1] << 16) | ((UInt32)p[i + 2] << 8) | p[i + 3];
    }

    static Byte[] Be(UInt32 v)
    {
        return new Byte[] { (Byte)(v >> 24), (Byte)(v >> 16), (Byte)(v >> 8), (Byte)v };
    }

    static Byte Sum(IEnumerable<Byte> bytes)
    {
        Byte sum = 0;
        foreach (var b in bytes) {
            sum += b;
        }

        return sum;
    }

    UInt32 Now()
    {
        return (UInt32)(this.clock.ElapsedTicks * 1000000L / Stopwatch.Frequency);
    }

    Byte[] Fail(Int32 code)
    {
        this.status = (UInt16)code;
        return new Byte[0];
    }

    /// <summary>
    /// Runs the operation at byte 9 on the body from byte 20 and builds the response the bridge
    /// reads: 1, the operation, the status, the request's sequence, native status 0, the data
    /// length, two zero bytes, then the data.
    /// </summary>
    private Byte[] Command(Byte[] tx)
    {
        var operation = tx[9];
        this.status = 0;
        var data = this.Operate(operation, tx.Skip(20).Take((tx[16] << 8) | tx[17]).ToArray());
        var response = new Byte[16 + data.Length];
        response[0] = 1; response[1] = operation;
        response[2] = (Byte)(this.status >> 8); response[3] = (Byte)this.status;
        Buffer.BlockCopy(tx, 12, response, 4, 4);
        response[12] = (Byte)(data.Length >> 8); response[13] = (Byte)data.Length;
        Buffer.BlockCopy(data, 0, response, 16, data.Length);
        return response;
    }

    private Byte[] Operate(Byte operation, Byte[] body)
    {
        switch (operation) {
        case 1:
            // Capabilities: marker "CKJ1", application, version, largest body, and the token.
            return Be(0x434B4A31).Concat(Be(0x7D)).Concat(Be(0x13)).Concat(Be(512)).Concat(Be(0))
                .Concat(Be(this.token)).ToArray();
        case 3:
            this.lineBytes.Clear(); this.events.Clear(); this.linePeriodic.Clear();
            this.frames.Clear(); this.flowSlots.Clear(); this.canPeriodic.Clear();
            this.ecuRequest = null; this.ecuRest = null; this.transfer = null;
            return new Byte[0];
        case 2:
        case 4:
        case 7:
            // K-line arm, timing and data rate: the simulated line keeps no timing.
            return new Byte[0];
        case 8:
            return this.LineAnswer(body);
        case 9:
            if (this.lineBytes.Count == 0) {
                return this.Fail(BridgeStatus.DeviceTimeout);
            }

            var polled = this.lineBytes.Take(512).ToArray();
            this.lineBytes.RemoveRange(0, polled.Length);
            return polled;
        case 10:
            this.lineBytes.AddRange(this.LineAnswer(body));
            return new Byte[0];
        case 13:
            // CAN open: the device object id.
            return new Byte[] { 1 };
        case 14:
            return this.Native(body[0], body.Skip(1).ToArray());
        case 16:
            return this.uart ? this.Uart(body[0], body.Skip(1).ToArray()) : this.Fail(1);
        }

        return this.Fail(1);
    }

    /// <summary>
    /// The K-line ECU's answer to a request frame: a frame starting 0x68 is ISO 9141-2 and is
    /// answered from 48 6B 10; otherwise the KWP header is mirrored with target and source swapped
    /// and the new length. A valid checksum on the request means the answer carries one too.
    /// </summary>
    private Byte[] LineAnswer(Byte[] wire)
    {
        var checksum = wire.Length > 1 && Sum(wire.Take(wire.Length - 1)) == wire[wire.Length - 1];
        var frame = checksum ? wire.Take(wire.Length - 1).ToArray() : wire;
        var headerLength = frame[0] == 0x68 ? 3 : ((frame[0] & 0xC0) != 0 ? 3 : 1) + ((frame[0] & 0x3F) == 0 ? 1 : 0);
        var request = frame.Skip(headerLength).ToArray();
        var data = new[] { (Byte)(request[0] + 0x40) }.Concat(request[0] == 0x81 ? Keywords : request.Skip(1)).ToArray();
        var head = frame.Take(headerLength).ToArray();
        if (frame[0] == 0x68) {
            head = new Byte[] { 0x48, 0x6B, 0x10 };
        } else {
            if (headerLength >= 3) {
                head[1] = frame[2]; head[2] = frame[1];
            }

            if ((frame[0] & 0x3F) != 0) {
                head[0] = (Byte)((frame[0] & 0xC0) | data.Length);
            } else {
                head[headerLength - 1] = (Byte)data.Length;
            }
        }

        var answer = head.Concat(data).ToList();
        if (checksum) {
            answer.Add(Sum(answer));
        }

        return answer.ToArray();
    }

    static Byte[] Event(UInt32 stamp, Int32 kind, Int32 value)
    {
        return Be(stamp).Concat(new[] { (Byte)(kind >> 8), (Byte)kind, (Byte)(value >> 8), (Byte)value }).ToArray();
    }

    /// <summary>
    /// Sends a frame on the buffered UART: a transmit event (kind 2) with the token, then the ECU's
    /// answer as receive events (kind 1), one byte time apart after a 25 ms pause.
    /// </summary>
    private void LineSend(Int32 tag, Byte[] wire)
    {
        var stamp = this.Now() + (UInt32)wire.Length * 1000;
        this.events.Add(Event(stamp, 2, tag));
        var reply = this.LineAnswer(wire);
        for (var i = 0; i < reply.Length; i++) {
            this.events.Add(Event(stamp + 25000 + (UInt32)i * 1000, 1, reply[i]));
        }
    }

    private List<KeyValuePair<Int32, Periodic>> Due(Dictionary<Int32, Periodic> slots)
    {
        var now = this.clock.ElapsedMilliseconds;
        var due = slots.Where(p => now >= p.Value.Due).ToList();
        foreach (var p in due) {
            p.Value.Due = now + p.Value.Interval;
        }

        return due;
    }

    /// <summary>
    /// BufferedKLineSession's operations (command 16).
    /// </summary>
    private Byte[] Uart(Byte operation, Byte[] body)
    {
        switch (operation) {
        case 0x0c:
            foreach (var p in this.Due(this.linePeriodic)) {
                this.LineSend(0x8000 | p.Key, p.Value.Data);
            }

            // Drop and error counters stay zero; at most 63 events fit in one reply.
            var count = Math.Min(this.events.Count, 63);
            var chunk = new Byte[8].Concat(this.events.Take(count).SelectMany(e => e)).ToArray();
            this.events.RemoveRange(0, count);
            return chunk;
        case 0x0d:
            this.LineSend((body[0] << 8) | body[1], body.Skip(2).ToArray());
            return new Byte[0];
        case 0x1e:
            this.stagedToken = (UInt16)((body[0] << 8) | body[1]);
            this.staged = new Byte[(body[2] << 8) | body[3]];
            return new Byte[0];
        case 0x1f:
            Buffer.BlockCopy(body, 2, this.staged, (body[0] << 8) | body[1], body.Length - 2);
            return new Byte[0];
        case 0x20:
            this.LineSend(this.stagedToken, this.staged);
            return new Byte[0];
        case 0x21:
            this.staged = null;
            return new Byte[0];
        case 0x0f:
            return Be(this.Now()).Concat(this.LineAnswer(body.Skip(6).ToArray())).ToArray();
        case 0x10:
            return Keywords;
        case 0x11:
            if (body[1] == 1) {
                this.linePeriodic[body[0]] = new Periodic { Interval = U32(body, 2) / 1000, Data = body.Skip(6).ToArray() };
            } else {
                this.linePeriodic.Remove(body[0]);
            }

            return new Byte[0];
        case 0x12:
            if (body[0] == 8) {
                this.events.Clear();
            } else if (body[0] == 9) {
                this.linePeriodic.Clear();
            }

            return new Byte[0];
        case 0x0b:
        case 0x26:
        case 0x13:
        case 0x0e:
        case 0x1a:
        case 0x22:
        case 0x23:
            // Setup, data rate, timing and framing: the simulated line keeps no timing.
            return new Byte[0];
        }

        return this.Fail(1);
    }

    /// <summary>
    /// CanSession's operations and KLineSession's five-baud init (command 14).
    /// </summary>
    private Byte[] Native(Byte operation, Byte[] body)
    {
        switch (operation) {
        case 1:
            // Flow slots, device-side transfer support (4 or more) and periodic slots.
            return Be(10).Concat(Be(this.isotp ? 4u : 0u)).Concat(Be(10)).ToArray();
        case 4:
            var stamp = this.Now();
            this.Bus(U32(body, 4), U32(body, 0), body.Skip(9).Take(body[8]).ToArray());
            return Be(stamp);
        case 5:
            foreach (var p in this.Due(this.canPeriodic)) {
                // The transmit confirmation is captured with bit 0x40000000.
                this.Capture(p.Value.Id, 0x40000000 | p.Value.Flags, p.Value.Data);
                this.Bus(p.Value.Id, p.Value.Flags, p.Value.Data);
            }

            var count = Math.Min(this.frames.Count, 24);
            var container = new Byte[4].Concat(this.frames.Take(count).SelectMany(f => f)).ToArray();
            this.frames.RemoveRange(0, count);
            return container;
        case 6:
            return Keywords;
        case 7:
            this.frames.Clear();
            return new Byte[0];
        case 8:
            if (body[1] == 1) {
                this.flowSlots[body[0]] = body;
            } else {
                this.flowSlots.Remove(body[0]);
            }

            return new Byte[0];
        case 9:
            if (body[1] == 1) {
                this.canPeriodic[body[0]] = new Periodic { Flags = U32(body, 3), Id = U32(body, 7), Interval = U32(body, 11),
                    Data = body.Skip(16).Take(body[15]).ToArray() };
            } else {
                this.canPeriodic.Remove(body[0]);
            }

            return new Byte[0];
        case 10:
            // Frame counters, and at byte 20 the bit timing: segment 1 of 13 and segment 2 of 2
            // time quanta, jump width 1.
            var values = new Byte[56];
            Buffer.BlockCopy(Be(this.sent), 0, values, 0, 4);
            Buffer.BlockCopy(Be(this.received), 0, values, 4, 4);
            Buffer.BlockCopy(Be(0x001C0000), 0, values, 20, 4);
            return values;
        case 20:
        case 28:
            // Loopback and bit timing.
            return new Byte[0];
        case 21:
            this.transferFlags = U32(body, 1);
            this.transferId = U32(body, 5);
            this.transfer = new Byte[(body[9] << 8) | body[10]];
            this.transferStatus = new Byte[] { 1, 0, 0, 0, 0, 0, 0, 0 };
            return new Byte[0];
        case 22:
            Buffer.BlockCopy(body, 2, this.transfer, (body[0] << 8) | body[1], body.Length - 2);
            return new Byte[0];
        case 23:
            // The ECU answers the first frame with flow control at once, so the consecutive
            // frames follow; the status then reports completion with the position and stamp.
            this.Bus(this.transferId, this.transferFlags, new[] { (Byte)(0x10 | (this.transfer.Length >> 8)),
                (Byte)this.transfer.Length }.Concat(this.transfer.Take(6)).ToArray());
            for (Int32 offset = 6, sequence = 1; offset < this.transfer.Length; offset += 7, sequence = (sequence + 1) & 0xF) {
                this.Bus(this.transferId, this.transferFlags, new[] { (Byte)(0x20 | sequence) }
                    .Concat(this.transfer.Skip(offset).Take(7)).ToArray());
            }

            this.transferStatus = new[] { (Byte)3, (Byte)0, (Byte)(this.transfer.Length >> 8), (Byte)this.transfer.Length }
                .Concat(Be(this.Now())).ToArray();
            return new Byte[0];
        case 24:
            return this.transferStatus;
        case 25:
            this.transfer = null;
            return new Byte[0];
        }

        return this.Fail(1);
    }

    private void Capture(UInt32 id, UInt32 flags, Byte[] payload)
    {
        var record = Be(this.Now()).Concat(Be(id)).Concat(Be(flags)).Concat(new[] { (Byte)payload.Length })
            .Concat(payload).Concat(new Byte[8 - payload.Length]).ToArray();
        this.frames.Add(record);
    }

    /// <summary>
    /// A tester frame on the CAN bus, heard by the ECU through ISO 15765: a single frame is
    /// answered, a first frame gets flow control and its consecutive frames are gathered, and flow
    /// control releases the rest of a segmented answer.
    /// </summary>
    private void Bus(UInt32 id, UInt32 flags, Byte[] payload)
    {
        this.sent++;
        if (id < 0x7E0 || id > 0x7E7 || payload.Length == 0) {
            return;
        }

        var type = payload[0] >> 4;
        if (type == 0) {
            this.EcuAnswer(id, flags, payload.Skip(1).Take(payload[0] & 0xF).ToArray());
        } else if (type == 1 && payload.Length == 8) {
            this.ecuTotal = ((payload[0] & 0xF) << 8) | payload[1];
            this.ecuRequest = payload.Skip(2).ToList();
            this.ecuNext = 1;
            this.Ecu(id + 8, flags, new Byte[] { 0x30, 0, 0 });
        } else if (type == 2 && this.ecuRequest != null && (payload[0] & 0xF) == this.ecuNext) {
            this.ecuRequest.AddRange(payload.Skip(1).Take(this.ecuTotal - this.ecuRequest.Count));
            this.ecuNext = (this.ecuNext + 1) & 0xF;
            if (this.ecuRequest.Count == this.ecuTotal) {
                var request = this.ecuRequest.ToArray();
                this.ecuRequest = null;
                this.EcuAnswer(id, flags, request);
            }
        } else if (type == 3 && this.ecuRest != null) {
            var rest = this.ecuRest;
            this.ecuRest = null;
            for (Int32 offset = 0, sequence = 1; offset < rest.Length; offset += 7, sequence = (sequence + 1) & 0xF) {
                this.Ecu(id + 8, flags, new[] { (Byte)(0x20 | sequence) }.Concat(rest.Skip(offset).Take(7)).ToArray());
            }
        }
    }

    private void EcuAnswer(UInt32 id, UInt32 flags, Byte[] request)
    {
        var data = new[] { (Byte)(request[0] + 0x40) }.Concat(request.Skip(1)).ToArray();
        if (data.Length <= 7) {
            this.Ecu(id + 8, flags, new[] { (Byte)data.Length }.Concat(data).ToArray());
            return;
        }

        // The rest waits for the tester's flow control.
        this.ecuRest = data.Skip(6).ToArray();
        this.Ecu(id + 8, flags, new[] { (Byte)(0x10 | (data.Length >> 8)), (Byte)data.Length }.Concat(data.Take(6)).ToArray());
    }

    /// <summary>
    /// An ECU frame is captured; a first frame that matches a flow-control slot is answered by the
    /// device with the slot's flow address, block size and STmin.
    /// </summary>
    private void Ecu(UInt32 id, UInt32 flags, Byte[] payload)
    {
        this.received++;
        this.Capture(id, flags & 0x100, payload);
        if (payload[0] >> 4 != 1) {
            return;
        }

        var header = Be(id);
        foreach (var slot in this.flowSlots.Values) {
            if (Enumerable.Range(0, 4).All(i => (header[i] & slot[6 + i]) == (slot[10 + i] & slot[6 + i]))) {
                this.Bus(U32(slot, 14), flags, new Byte[] { 0x30, slot[21], slot[22] });
                return;
            }
        }
    }
}

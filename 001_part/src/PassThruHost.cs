/*
 * Serves the pass-through driver's PassThru calls over the named pipe, one client at a time. A
 * frame on the pipe is a little-endian UInt32 length and that many bytes, and the answer is framed
 * the same way. A request is a UInt32 function id and its arguments; an answer is a UInt32 status
 * (a J2534 code) and the function's outputs, which are dropped when the call throws. Handle runs
 * one request and is callable in-process. When the client goes, every channel is closed, the
 * device is detached and the next client is awaited; Stop ends the service. Where the pipe cannot
 * be created (under Mono WindowsIdentity.User is not implemented), the service logs that and ends.
 *
 * Functions and their arguments (UInt32 unless named otherwise; a message is a WireMessage):
 *   1 Open                                        -> device id
 *   2 Close
 *   3 Connect(protocol, flags, baud)              -> channel id
 *   4 Disconnect(channel)
 *   5 ReadMsgs(channel, count, timeout)           -> count, messages
 *   6 WriteMsgs(channel, timeout, count, messages) -> count written
 *   7 StartPeriodicMsg(channel, message, interval) -> periodic id
 *   8 StopPeriodicMsg(channel, periodic id)
 *   9 StartMsgFilter(channel, type, mask, pattern, and for type 3 flow) -> filter id
 *  10 StopMsgFilter(channel, filter id)
 *  11 Ioctl(channel, ioctl, input) with 1/2 GET/SET_CONFIG(count, key/value pairs) -> key/value
 *     pairs for GET; 4 FIVE_BAUD_INIT(address byte) -> length, keyword bytes; 5 FAST_INIT(message)
 *     -> message; 7 to 10 the clears; 0x10000 diagnostics -> length, bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal sealed class PassThruHost
{
    private const String PipeName = "j2534";
    private const UInt32 Diagnostics = 0x10000;
    private readonly Dictionary<UInt32, VehicleSession> channels = new Dictionary<UInt32, VehicleSession>();
    private CylenorDeviceBridge bridge;
    private UInt32 nextChannel = 1;
    private volatile CancelablePipeConnection pipe;
    private volatile Boolean stopped;

    internal Task Start()
    {
        return Task.Run(new Func<Task>(this.ServeAsync));
    }

    internal void Stop()
    {
        this.stopped = true;
        var current = this.pipe;
        if (current != null) {
            current.Stop();
        }
    }

    static void Log(String text)
    {
        Console.Error.WriteLine(DateTime.Now.ToString("O") + " J2534 service: " + text);
    }

    private async Task ServeAsync()
    {
        while (!this.stopped) {
            CancelablePipeConnection connection;
            try {
                connection = new CancelablePipeConnection(PipeName);
            } catch (Exception ex) {
                Log("pipe cannot be created, the service ends: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            using (connection) {
                // Stop may have run before the pipe was published, so the flag is read again.
                this.pipe = connection;
                if (this.stopped) {
                    return;
                }

                try {
                    await connection.AcceptAsync().ConfigureAwait(false);
                    while (true) {
                        var length = BitConverter.ToUInt32(await connection.ReadExactAsync(4).ConfigureAwait(false), 0);
                        var answer = this.Handle(await connection.ReadExactAsync((Int32)length).ConfigureAwait(false));
                        await connection.WriteAsync(BitConverter.GetBytes((UInt32)answer.Length).Concat(answer).ToArray())
                            .ConfigureAwait(false);
                    }
                } catch (Exception ex) {
                    Log("client ended: " + ex.Message);
                }

                try {
                    this.CloseDevice();
                } catch (Exception ex) {
                    Log("closing after the client failed: " + ex.Message);
                }
            }
        }
    }

    internal Byte[] Handle(Byte[] request)
    {
        var output = new MemoryStream();
        var w = new BinaryWriter(output);
        w.Write(0u);
        UInt32 status;
        try {
            status = this.Dispatch(new BinaryReader(new MemoryStream(request)), w);
        } catch (Exception ex) {
            // DeviceWorkerStopException gives 7 like any other failure, and its channel stays
            // listed, as its message says the lease is retained.
            var error = ex as JError;
            var device = ex as DeviceBridgeException;
            status = error != null ? error.Code : device != null ? (UInt32)device.Status : 7;
            if (error == null && device == null) {
                Log(ex.Message);
            }

            output.SetLength(4);
        }

        output.Position = 0;
        w.Write(status);
        return output.ToArray();
    }

    private VehicleSession Channel(UInt32 id)
    {
        VehicleSession session;
        if (!this.channels.TryGetValue(id, out session)) {
            throw new JError(2, "Unknown channel");
        }

        return session;
    }

    private void CloseDevice()
    {
        foreach (var session in this.channels.Values.ToList()) {
            session.Dispose();
            this.channels.Remove(session.Id);
        }

        if (this.bridge != null) {
            this.bridge.Detach();
            this.bridge = null;
        }
    }

    /// <summary>
    /// Returns the status; ReadMsgs alone returns a nonzero status with its outputs kept.
    /// </summary>
    private UInt32 Dispatch(BinaryReader r, BinaryWriter w)
    {
        var function = r.ReadUInt32();
        if (function == 1) {
            if (this.bridge != null) {
                throw new JError(14, "Device already open");
            }

            var opened = new CylenorDeviceBridge();
            opened.Initialize();
            this.bridge = opened;
            w.Write(1u);
            return 0;
        }

        if (function == 2) {
            this.CloseDevice();
            return 0;
        }

        if (function == 3) {
            UInt32 protocol = r.ReadUInt32(), flags = r.ReadUInt32(), baud = r.ReadUInt32();
            VehicleSession session;
            if (protocol == 3 || protocol == 4) {
                try {
                    session = new BufferedKLineSession(this.bridge, this.nextChannel, flags, baud, null, protocol);
                } catch (DeviceBridgeException ex) {
                    Log("buffered K-line refused by the device, plain K-line used: " + ex.Message);
                    session = new KLineSession(this.bridge, this.nextChannel, flags, baud, null, protocol);
                }
            } else if (protocol == 5 || protocol == 6) {
                session = new CanSession(this.bridge, this.nextChannel, protocol, flags, baud, null);
            } else {
                throw new JError(3, "Unsupported protocol");
            }

            this.channels.Add(this.nextChannel++, session);
            w.Write(session.Id);
            return 0;
        }

        if (function < 4 || function > 11) {
            throw new JError(1, "Unknown function");
        }

        var id = r.ReadUInt32();
        var channel = this.Channel(id);
        switch (function) {
        case 4:
            channel.Dispose();
            this.channels.Remove(id);
            return 0;
        case 5:
            var count = r.ReadUInt32();
            return channel.Read(count, r.ReadUInt32(), w);
        case 6:
            var timeout = r.ReadUInt32();
            var messages = new List<WireMessage>();
            for (var i = r.ReadUInt32(); i > 0; i--) {
                messages.Add(WireMessage.Read(r));
            }

            foreach (var message in messages) {
                channel.Write(message, timeout);
            }

            w.Write((UInt32)messages.Count);
            return 0;
        case 7:
            var periodic = WireMessage.Read(r);
            w.Write(channel.StartPeriodic(periodic, r.ReadUInt32()));
            return 0;
        case 8:
            channel.StopPeriodic(r.ReadUInt32());
            return 0;
        case 9:
            var type = r.ReadUInt32();
            WireMessage mask = WireMessage.Read(r), pattern = WireMessage.Read(r);
            w.Write(type == 3 ? channel.AddFlowFilter(mask, pattern, WireMessage.Read(r)) : channel.AddFilter(type, mask, pattern));
            return 0;
        case 10:
            channel.RemoveFilter(r.ReadUInt32());
            return 0;
        }

        var ioctl = r.ReadUInt32();
        if (ioctl == 1 || ioctl == 2) {
            channel.Configuration(r, w, ioctl);
        } else if (ioctl == 4) {
            var keywords = channel.FiveBaud(r.ReadByte());
            w.Write((UInt32)keywords.Length);
            w.Write(keywords);
        } else if (ioctl == 5) {
            channel.FastInit(WireMessage.Read(r)).Write(w);
        } else if (ioctl >= 7 && ioctl <= 10) {
            channel.Clear(ioctl);
        } else if (ioctl == Diagnostics) {
            var values = channel.Diagnostics();
            w.Write((UInt32)values.Length);
            w.Write(values);
        } else {
            throw new JError(15, "Unsupported ioctl");
        }

        return 0;
    }
}

/*
 * Drives a device application over the USB transport through Tooldal.com.sendRev. Initialize
 * checks the installed application's identity, opens a session with a random nonzero token and
 * verifies the capability reply, and only then can Command send numbered operations. Each command
 * is a write followed by two reads: first the response length, then the response itself. The sync
 * lock serializes all of it. Any failure other than a device status error clears ready, so later
 * commands are refused; a bridge can be initialized only once, and Detach can end the session from
 * any thread.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using T_prog.BLL;
using prog.DAL;

internal sealed class CylenorDeviceBridge
{
    /// <summary>
    /// App and Version must match both the installed application's info and the capability reply;
    /// MaxData caps each command body.
    /// </summary>
    private const Int32 App = 0x7D;
    private const Int32 Version = 0x13;
    private const Int32 MaxData = 512;
    private Object sync = new Object();
    private UInt32 sequence;
    /// <summary>
    /// These two fields are volatile because Detach and IsReady use them without taking sync.
    /// </summary>
    private volatile Boolean ready;
    private volatile Boolean detached;
    /// <summary>
    /// Set as soon as the open request succeeds, so a later Initialize throws even if the
    /// capability check failed.
    /// </summary>
    private Boolean initializedOnce;

    internal Boolean IsReady
    {
        get { return this.ready && !this.detached && !Tooldal.com.isClose(); }
    }

    internal void Detach()
    {
        this.detached = true;
        this.ready = false;
    }

    /// <summary>
    /// Reads four bytes in big-endian order, so bytes 12 34 56 78 give 0x12345678; Put writes the
    /// same order.
    /// </summary>
    static UInt32 U32(Byte[] p, Int32 i)
    {
        return ((UInt32)p[i] << 24) | ((UInt32)p[i + 1] << 16) | ((UInt32)p[i + 2] << 8) | p[i + 3];
    }

    static void Put(Byte[] p, Int32 i, UInt32 v)
    {
        p[i] = (Byte)(v >> 24); p[i + 1] = (Byte)(v >> 16); p[i + 2] = (Byte)(v >> 8); p[i + 3] = (Byte)v;
    }

    /// <summary>
    /// Succeeds only when the transport returns exactly expectedLength bytes and the first byte is
    /// zero. It returns the whole 8192-byte buffer, with that status byte still at index 0.
    /// </summary>
    static Byte[] Exchange(Byte[] request, Int32 expectedLength, Int32 timeout = 3000)
    {
        var response = new Byte[8192];
        var n = Tooldal.com.sendRev(request, (UInt32)request.Length, response, timeout, null);
        if (n != expectedLength || response[0] != 0) {
            var status = n > 0 ? response[0].ToString("X2") : "none";
            throw new InvalidOperationException("Device bridge frame failed: cmd=" + request[0].ToString("X2")
                + "/" + request[1].ToString("X2") + ", received=" + n.ToString() + ", expected="
                + expectedLength.ToString() + ", status=" + status + "; no automatic retry; restart and prepare the host session");
        }

        return response;
    }

    static Byte[] Read(Int32 offset, Int32 size)
    {
        // Offset goes big-endian into bytes 2 to 5 and size into bytes 6 and 7. The reply is one
        // status byte plus size data bytes, so the status byte is stripped. Command passes offset
        // -1, which is written as 0xFFFFFFFF.
        var request = new Byte[] { 0x07, 0x03, 0, 0, 0, 0, (Byte)(size >> 8), (Byte)size };
        Put(request, 2, (UInt32)offset);
        return Exchange(request, size + 1).Skip(1).Take(size).ToArray();
    }

    internal static void CloseIdleApplication()
    {
        Int32 primary, secondary;
        if (Toolbll.sys.get_sApp_info(out primary, out secondary) != Toolbll.proSt.sPrctWell || primary != App
            || secondary != Version) {
            throw new InvalidOperationException("Only this independently owned J2534 application may be closed");
        }

        Exchange(new Byte[] { 0x07, 0x05 }, 1);
    }

    internal void Initialize()
    {
        lock (this.sync) {
            if (this.initializedOnce || this.detached) {
                throw new InvalidOperationException(
                    "A bridge session cannot be reinitialized; close its owned channel first");
            }

            this.ready = false;
            if (Tooldal.com.isClose()) {
                throw new InvalidOperationException("USB transport is closed");
            }

            Int32 primary, secondary;
            if (Toolbll.sys.get_sApp_info(out primary, out secondary) != Toolbll.proSt.sPrctWell || primary != App
                || secondary != Version) {
                throw new InvalidOperationException("Independent J2534 device application is not installed");
            }

            // Bytes 14 to 17 stay zero here and receive the token below.
            var request = new Byte[] { 0x07, 0x01, 0x00, 0x7D, 0x00, 0x00, 0x00, 0x02, 0, 0,
                0x43, 0x4B, 0x4A, 0x31, 0, 0, 0, 0 };
            UInt32 token;
            using (var rng = RandomNumberGenerator.Create()) {
                var bytes = new Byte[4];
                // Zero is drawn again, so the token is always nonzero.
                do {
                    rng.GetBytes(bytes);
                    token = U32(bytes, 0);
                } while (token == 0);
            }

            Put(request, 14, token);
            Exchange(request, 1);
            // Set before the capability check so that a failed check still blocks
            // reinitialization. Ready must be true here because Command refuses to run otherwise.
            this.initializedOnce = true;
            // The sequence restarts so the first command carries 1.
            this.sequence = 0;
            this.ready = true;
            try {
                var response = this.Command(0x01, new Byte[0]);
                // The 24-byte reply must echo the fixed marker, App, Version, MaxData and the
                // token just sent; bytes 16 to 19 are not checked.
                if (response.Length != 24 || U32(response, 0) != 0x434B4A31 || U32(response, 4) != App
                    || U32(response, 8) != Version || U32(response, 12) != MaxData || U32(response, 20) != token) {
                    throw new InvalidOperationException("Bridge capabilities do not match");
                }
            } catch {
                this.ready = false;
                throw;
            }
        }
    }

    internal Byte[] Command(Byte operation, Byte[] body)
    {
        lock (this.sync) {
            // Refusing at UInt32.MaxValue keeps the increment below from wrapping to a number
            // already used.
            if (!this.ready || this.detached || body == null || body.Length > MaxData
                || this.sequence == UInt32.MaxValue || Tooldal.com.isClose()) {
                throw new InvalidOperationException("Bridge is not ready or request is invalid");
            }

            var current = ++this.sequence;
            // The frame starts with two command bytes, then the payload length at bytes 6 and 7
            // (12 plus the body length). The byte 1 and the operation sit at 8 and 9, the sequence
            // at 12 to 15 and the body length at 16 and 17, with the body from byte 20. A 10-byte
            // body gives a 30-byte frame with payload length 22.
            var request = new Byte[20 + body.Length];
            request[0] = 0x07; request[1] = 0x06;
            var payloadLength = 12 + body.Length;
            request[6] = (Byte)(payloadLength >> 8); request[7] = (Byte)payloadLength;
            request[8] = 0x01; request[9] = operation;
            Put(request, 12, current);
            request[16] = (Byte)(body.Length >> 8); request[17] = (Byte)body.Length;
            Buffer.BlockCopy(body, 0, request, 20, body.Length);
            // Selects operations that are logged even when they succeed. Operations 2 and 3 are
            // always logged. Operation 0x10 is logged unless its first body byte is 0x0C or 0x0D,
            // and 0x0E only for first bytes 0x15, 0x16, 0x17 or 0x19. Because && binds tighter
            // than ||, each body test applies only to its own operation.
            var diagnostic = operation == 0x02 || operation == 0x03 || operation == 0x10 && body.Length > 0
                && (body[0] != 0x0C && body[0] != 0x0D) || operation == 0x0E && body.Length > 0
                && (body[0] == 0x15 || body[0] == 0x16 || body[0] == 0x17 || body[0] == 0x19);
            var forceDiagnostic = false;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var phase = "write";
            // Appends one line to bridge-setup.log in the j2534-data folder under the base
            // directory. Any I/O error, including a missing folder, is swallowed, so logging
            // cannot change the command's outcome. Setting forceDiagnostic makes a failure of any
            // operation get logged.
            Action<String> trace = message => {
                if (!diagnostic && !forceDiagnostic) {
                    return;
                }

                try {
                    var directory = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "j2534-data");
                    System.IO.File.AppendAllText(System.IO.Path.Combine(directory, "bridge-setup.log"),
                        DateTime.UtcNow.ToString("O") + " seq=" + current.ToString() + " op=" + operation.ToString()
                        + " sub=" + (body.Length > 0 ? body[0].ToString() : "-") + " phase=" + phase
                        + " ms=" + timer.ElapsedMilliseconds.ToString() + " " + message + Environment.NewLine);
                } catch {
                }
            };
            try {
                trace("begin");
                // These two cases get 20000 instead of 3000, but only for the write step; both
                // reads keep the default.
                var slowDiagnosticAccess = body.Length > 0 && (operation == 0x0E && body[0] == 0x06
                    || operation == 0x10 && body[0] == 0x10);
                Exchange(request, 1, slowDiagnosticAccess ? 20000 : 3000);
                // Detach does not take the lock, so the flag is checked again after each device
                // round trip.
                if (this.detached) {
                    throw new InvalidOperationException("Device session was detached");
                }

                phase = "read-length";
                trace("write acknowledged");
                var length = U32(Read(-1, 4), 0);
                if (this.detached) {
                    throw new InvalidOperationException("Device session was detached");
                }

                // The accepted range is the 16 header bytes up to 16 plus MaxData, which is 528.
                if (length < 16 || length > 528) {
                    throw new InvalidOperationException("Invalid response size");
                }

                phase = "read-result";
                trace("length=" + length.ToString());
                var response = Read(0, (Int32)length);
                if (this.detached) {
                    throw new InvalidOperationException("Device session was detached");
                }

                // In the header, byte 0 must be 1 and byte 1 the operation. The status is at 2 and
                // 3, the sequence at 4 to 7, the native status at 8 to 11 and the data length at
                // 12 and 13, and bytes 14 and 15 must be zero. The data length plus 16 must equal
                // the length read, so a length of 40 means 24 data bytes.
                var dataLength = (response[12] << 8) | response[13];
                if (response[0] != 1 || response[1] != operation || U32(response, 4) != current
                    || dataLength + 16 != (Int32)length || response[14] != 0 || response[15] != 0) {
                    throw new InvalidOperationException("Bridge response identity mismatch");
                }

                var status = (response[2] << 8) | response[3];
                if (status != 0) {
                    // A nonzero device status keeps the session ready, unlike every other failure
                    // below.
                    throw new DeviceBridgeException(status, U32(response, 8));
                }

                trace("complete");
                return response.Skip(16).Take(dataLength).ToArray();
            } catch (DeviceBridgeException ex) {
                forceDiagnostic = true;
                trace(ex.Message);
                throw;
            } catch (Exception ex) {
                forceDiagnostic = true;
                trace(ex.Message);
                this.ready = false;
                throw;
            }
        }
    }
}

internal sealed class DeviceWorkerStopException : TimeoutException
{
    internal DeviceWorkerStopException(String message) : base(message)
    {
    }
}

/// <summary>
/// Device status codes that callers compare with DeviceBridgeException.Status; 9 is the device's timeout,
/// J2534 ERR_TIMEOUT, which a poll answers when no data arrived this time.
/// </summary>
internal static class BridgeStatus
{
    internal const Int32 DeviceTimeout = 9;
}

internal sealed class DeviceBridgeException : Exception
{
    /// <summary>
    /// Status is the 16-bit code from response bytes 2 and 3; NativeStatus comes from bytes 8 to
    /// 11.
    /// </summary>
    internal readonly Int32 Status;
    internal readonly UInt32 NativeStatus;

    internal DeviceBridgeException(Int32 status, UInt32 native)
        : base("Device bridge status " + status.ToString() + ", native " + native.ToString("X4"))
    {
        this.Status = status;
        this.NativeStatus = native;
    }
}

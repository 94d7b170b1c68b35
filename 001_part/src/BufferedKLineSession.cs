/*
 * Drives a K-line channel by polling the device for timestamped UART events on a background task
 * and assembling them into frames on the host. The worker, Pump, calls Capture under the gate
 * lock. Capture feeds received bytes to Byte, which splits frames by inter-byte gap or by the KWP
 * length header, checks the checksum, applies the filters and queues frames for Read. Write,
 * StartPeriodic and the wake-up methods build checksummed wire bytes for the device, and send
 * results return through the same event stream, matched by token. All mutable state is shared
 * under gate, and a latched receive fault blocks Write and Read until Clear(8) or a data-rate
 * change resets it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal sealed class BufferedKLineSession : VehicleSession
{
  private readonly CylenorDeviceBridge bridge;
  private readonly uint id;
  private readonly uint protocol;
  private readonly bool noChecksum;
  private readonly Action<string> trace;

  private const uint ISO9141 = 3;
  private const uint ISO14230 = 4;
  private const uint PASS_FILTER = 1;
  private const uint BLOCK_FILTER = 2;
  private const uint TX_MSG_TYPE = 1;
  private const uint ERR_NOT_SUPPORTED = 1;
  private const uint ERR_INVALID_PROTOCOL_ID = 3;
  private const uint ERR_INVALID_IOCTL_VALUE = 5;
  private const uint ERR_INVALID_FLAGS = 6;
  private const uint ERR_FAILED = 7;
  private const uint ERR_DEVICE_NOT_CONNECTED = 8;
  private const uint ERR_TIMEOUT = 9;
  private const uint ERR_INVALID_MSG = 10;
  private const uint ERR_INVALID_TIME_INTERVAL = 11;
  private const uint ERR_EXCEEDED_LIMIT = 12;
  private const uint ERR_INVALID_MSG_ID = 13;
  private const uint ERR_DEVICE_IN_USE = 14;
  private const uint ERR_INVALID_IOCTL_ID = 15;
  private const uint ERR_BUFFER_EMPTY = 16;
  private const uint ERR_BUFFER_FULL = 17;
  private const uint ERR_BUFFER_OVERFLOW = 18;
  private const uint ERR_INVALID_FILTER_ID = 22;
  private const uint ERR_INVALID_BAUDRATE = 25;

  private sealed class Filter
  {
    internal uint Id;
    internal uint Type;
    internal byte[] Mask;
    internal byte[] Pattern;
  }

  private sealed class Transmission
  {
    internal byte[] Wire;
    internal uint Error;
    /// <summary>
    /// Set by the worker when a completion event arrives or when it stops, and waited on by Write
    /// outside the lock.
    /// </summary>
    internal readonly ManualResetEventSlim Done = new ManualResetEventSlim();
  }

  private readonly object gate = new object();
  internal override uint Id { get { return id; } }
  /// <summary>
  /// Channel settings keyed by parameter id. Every supported id must be present: lookups index it
  /// directly, and Configuration rejects any id not already here. Key 0x01 holds the data rate, and
  /// key 0x07 is the inter-byte limit in half-milliseconds.
  /// </summary>
  private readonly Dictionary<uint, uint> config = new Dictionary<uint, uint>
  {
    { 0x01, 10400 }, { 0x03, 0 }, { 0x07, 40 }, { 0x08, 0 }, { 0x09, 1000 },
    { 0x0a, 110 }, { 0x0b, 10000 }, { 0x0c, 10 }, { 0x0e, 300 }, { 0x0f, 20 },
    { 0x10, 20 }, { 0x11, 50 }, { 0x12, 300 }, { 0x13, 300 }, { 0x14, 25 },
    { 0x15, 50 }, { 0x16, 0 }, { 0x19, 300 }, { 0x20, 0 }, { 0x21, 0 }
  };
  /// <summary>
  /// Sends handed to the device but not yet confirmed, keyed by the 15-bit token written ahead of
  /// the wire bytes.
  /// </summary>
  private readonly Dictionary<ushort, Transmission> pending = new Dictionary<ushort, Transmission>();
  /// <summary>
  /// Active periodic messages by slot 1..10, holding their checksummed wire bytes so transmit
  /// events can be echoed when loopback is on.
  /// </summary>
  private readonly Dictionary<uint, byte[]> periodic = new Dictionary<uint, byte[]>();
  private readonly List<Filter> filters = new List<Filter>();
  /// <summary>
  /// Received frames waiting for Read, capped at 100 by Enqueue.
  /// </summary>
  private readonly Queue<WireMessage> received = new Queue<WireMessage>();
  /// <summary>
  /// Bytes of the frame currently being assembled from receive events.
  /// </summary>
  private readonly List<byte> fragment = new List<byte>();
  /// <summary>
  /// Host-side clock restarted on every received byte. Capture uses it to close gap-delimited
  /// frames when no further bytes arrive.
  /// </summary>
  private readonly Stopwatch idle = Stopwatch.StartNew();
  private uint nextFilter = 1;
  private ushort nextToken = 1;
  private volatile bool stopping;
  private bool closed;
  private bool overflow;
  /// <summary>
  /// Terminal error code recorded by the worker when it stops, and reported by Check, Read and
  /// failed sends.
  /// </summary>
  private uint failure;
  /// <summary>
  /// Latched receive fault code, where zero means none. Only the first fault is kept.
  /// </summary>
  private uint uartFault;
  private uint firstStamp;
  private uint lastStamp;
  /// <summary>
  /// Last drop and error counters reported by the device, compared against each new batch to detect
  /// changes.
  /// </summary>
  private uint dropped;
  private uint errors;
  private uint captureBatches;
  private uint capturedEvents;
  private uint capturedRx;
  private uint discardedRx;
  private uint completedFrames;
  private readonly Task worker;

  internal BufferedKLineSession(CylenorDeviceBridge bridge, uint id, uint flags,
                                uint baud, Action<string> trace, uint protocol)
  {
    if (protocol != ISO9141 && protocol != ISO14230)
      throw new JError(ERR_INVALID_PROTOCOL_ID, "K-line protocol required");
    // Only flag bits 0x1000 and 0x0200 are allowed, and 0x1000 is required. Bit 0x0200 turns off
    // the checksum on both transmit and receive.
    if ((flags & ~0x1200u) != 0 || (flags & 0x1000) == 0)
      throw new JError(ERR_INVALID_FLAGS, "Only physical K-line is connected");
    if (!Rate(baud))
      throw new JError(ERR_INVALID_BAUDRATE, "Unsupported K-line rate");
    this.bridge = bridge;
    this.id = id;
    this.protocol = protocol;
    this.trace = trace;
    noChecksum = (flags & 0x0200) != 0;
    byte[] open = new byte[8];
    KLineSession.Put(open, 0, 10400);
    open[4] = 0x70;
    open[5] = 0x11;
    open[6] = 0xF1;
    try
    {
      // The channel is always opened at 10400 first. Any other requested rate is applied
      // afterwards with operation 0x13.
      bridge.Command(2, open);
      Native(0x0b);
      TraceScheduler();
      Native(0x26);
      if (baud != 10400)
      {
        byte[] rate = new byte[4];
        KLineSession.Put(rate, 0, baud);
        Native(0x13, rate);
      }
      config[1] = baud;
      ApplyTiming(config);
      TraceScheduler();
    }
    catch
    {
      // Command 3 closes the device side again if any setup step fails. Its own error is ignored
      // so the original exception reaches the caller.
      try { bridge.Command(3, new byte[0]); } catch { }
      throw;
    }
    // The worker starts only after setup has succeeded, so a failed constructor leaves no polling
    // task running.
    worker = Task.Run(new Action(Pump));
  }

  private static bool Rate(uint rate)
  {
    return rate >= 4800 && rate <= 125000;
  }

  private int MaxData
  {
    // Largest payload without checksum. For KWP, both variants keep the wire length within 260
    // bytes: 259 data bytes plus a checksum, or 260 without one. ISO 9141 frames can exceed that
    // and use the chunked path in Write.
    get { return protocol == ISO9141 ? 4128 : (noChecksum ? 260 : 259); }
  }

  private uint CharacterUs
  {
    // Microseconds per character, rounded up: ten bit times, minus one if key 0x20 is set, plus
    // one if parity is on. At 10400 baud with 8 bits and no parity this is ceil(10000000/10400) =
    // 962. With seven bits and no parity it is ceil(9000000/10400) = 866.
    get { return ((10u - config[0x20] + (uint)(config[0x16] != 0 ? 1 : 0)) * 1000000u + config[0x01] - 1u) / config[0x01]; }
  }

  private static uint U32(byte[] p, int i)
  {
    // Reads a big-endian 32-bit value, as used for the event container fields and response
    // timestamps.
    return (uint)p[i] << 24 | (uint)p[i + 1] << 16 | (uint)p[i + 2] << 8 | p[i + 3];
  }

  private byte[] Native(byte operation, byte[] data = null)
  {
    data = data ?? new byte[0];
    byte[] body = new byte[data.Length + 1];
    body[0] = operation;
    Buffer.BlockCopy(data, 0, body, 1, data.Length);
    // Every device operation in this class goes through bridge command 16, with the operation byte
    // placed in front of its payload.
    return bridge.Command(16, body);
  }

  private void Check()
  {
    // Once stopping is set, every public operation fails with the worker's recorded code, or with
    // ERR_DEVICE_NOT_CONNECTED if none was recorded.
    if (stopping || failure != 0)
      throw new JError(failure != 0 ? failure : ERR_DEVICE_NOT_CONNECTED,
                       "Buffered K-line stopped");
  }

  private void Trace(string text)
  { if (trace != null) trace(text); }

  private void TraceScheduler()
  {
    // Each diagnostic is caught separately, so tracing never makes the calling operation fail.
    try
    {
      byte[] scheduler = Native(0x24);
      if (scheduler.Length == 32)
        Trace("scheduler=" + BitConverter.ToString(scheduler));
    }
    catch (Exception error) { Trace("Scheduler diagnostic unavailable: " + error.Message); }

    try { Trace("scheduler-live=" + BitConverter.ToString(bridge.Command(14, new byte[] { 0x28 }))); }
    catch (Exception error) { Trace("Live scheduler diagnostic unavailable: " + error.Message); }

    try { Trace("seven-bit-edges=" + BitConverter.ToString(bridge.Command(14, new byte[] { 0x29 }))); }
    catch (Exception error) { Trace("Seven-bit diagnostic unavailable: " + error.Message); }

    try { Trace("capture-retained=" + BitConverter.ToString(bridge.Command(14, new byte[] { 0x2c }))); }
    catch (Exception error) { Trace("Capture diagnostic unavailable: " + error.Message); }
  }

  private byte[] Wire(WireMessage message)
  {
    // Only flag bit 0x0040 may be set. In seven-bit mode, any byte above 127 is rejected because
    // it cannot be sent.
    if (message.Protocol != protocol || message.Status != 0 || (message.Flags & ~0x0040u) != 0 ||
        message.Data == null || message.Data.Length == 0 || message.Data.Length > MaxData ||
        (config[0x20] != 0 && message.Data.Any(b => b > 127)))
      throw new JError(ERR_INVALID_MSG, "Invalid K-line message");
    // The caller's array is cloned so the checksum byte is appended to a private copy.
    byte[] value = (byte[])message.Data.Clone();
    if (!noChecksum)
    {
      byte sum = 0;
      foreach (byte b in value) sum += b;
      Array.Resize(ref value, value.Length + 1);
      // The checksum is the byte sum modulo 256, masked to 7 bits in seven-bit mode. For example,
      // 0x81 0x10 0xF1 0x81 sums to 0x203, which gives 0x03.
      value[value.Length - 1] = (byte)(sum & (config[0x20] != 0 ? 0x7f : 0xff));
    }
    return value;
  }

  private bool Accepted(byte[] bytes)
  {
    // A frame is accepted only if at least one pass filter matches and no block filter matches.
    // With no filters configured, every frame is dropped.
    bool pass = false;
    foreach (Filter f in filters)
    {
      // A frame shorter than a filter's mask can never match that filter.
      if (bytes.Length < f.Mask.Length) continue;
      bool match = true;
      for (int i = 0; i < f.Mask.Length; i++)
        if ((bytes[i] & f.Mask[i]) != (f.Pattern[i] & f.Mask[i])) { match = false; break; }
      if (match && f.Type == BLOCK_FILTER) return false;
      if (match && f.Type == PASS_FILTER) pass = true;
    }
    return pass;
  }

  private void Enqueue(byte[] bytes, uint stamp, uint status = 0)
  {
    // When 100 frames are waiting, new frames are discarded and the overflow flag is set. Read
    // reports it once as ERR_BUFFER_OVERFLOW.
    if (received.Count >= 100) { overflow = true; return; }
    received.Enqueue(new WireMessage { Protocol = protocol, Data = bytes,
                                       Extra = (uint)bytes.Length, Timestamp = stamp,
                                       Status = status });
    // Wakes a Read blocked in Monitor.Wait. The caller already holds gate.
    Monitor.PulseAll(gate);
  }

  private byte[] ValidateFrame(byte[] bytes)
  {
    // Without a checksum, the frame is returned unchanged. Otherwise the trailing checksum byte is
    // verified and stripped.
    if (noChecksum) return bytes;
    if (bytes.Length < 2)
      throw new JError(ERR_INVALID_MSG, "K-line frame is too short");
    byte sum = 0;
    for (int i = 0; i < bytes.Length - 1; i++) sum += bytes[i];
    if ((sum & (config[0x20] != 0 ? 0x7f : 0xff)) != bytes[bytes.Length - 1])
      throw new JError(ERR_INVALID_MSG,
        "Invalid K-line checksum; raw=" + BitConverter.ToString(bytes.Take(64).ToArray()));
    return bytes.Take(bytes.Length - 1).ToArray();
  }

  private void IdleFrame()
  {
    // Completes the frame in progress, if any. A checksum failure propagates to the caller after
    // the fragment has been consumed.
    if (fragment.Count == 0) return;
    byte[] frame = ValidateFrame(fragment.ToArray());
    fragment.Clear();
    completedFrames++;
    if (Accepted(frame))
      Enqueue(frame, lastStamp);
  }

  private void Byte(byte value, uint stamp)
  {
    uint characterUs = CharacterUs;
    // Stamps are unsigned device microseconds, so the subtraction still gives the right gap across
    // a 32-bit wrap. With the defaults, the limit is 40*500 + 962 = 20962 µs.
    if (fragment.Count > 0 &&
        stamp - lastStamp > config[0x07] * 500 + characterUs)
    {
      // Gap-delimited protocols treat a long gap as the end of the previous frame. KWP frames
      // carry their length, so a gap inside one is an error.
      if (protocol == ISO9141 || noChecksum) IdleFrame();
      else throw new JError(ERR_INVALID_MSG,
        "KWP interbyte deadline exceeded; gapUs=" + (stamp - lastStamp) +
        " limitUs=" + (config[0x07] * 500 + characterUs) + " stamp=" + stamp);
    }
    if (fragment.Count == 0) firstStamp = stamp;
    lastStamp = stamp;
    fragment.Add(value);
    idle.Restart();
    // The limit is the payload maximum plus the checksum byte when checksums are on.
    if (fragment.Count > MaxData + (noChecksum ? 0 : 1))
      throw new JError(ERR_BUFFER_OVERFLOW, "K-line frame overflow");
    if (protocol == ISO9141 || noChecksum) return;  // ISO 9141 is not length prefixed.
    // When either of the top two bits of the format byte is set, the header is three bytes long.
    // For example, 0x81 0x10 0xF1 gives a three-byte header and length 1, so the frame completes
    // at 3 + 1 + 1 = 5 bytes including the checksum.
    int headerSize = (fragment[0] & 0xc0) != 0 ? 3 : 1;
    if (fragment.Count < headerSize) return;
    int length = fragment[0] & 0x3f;
    if (length == 0)
    {
      if (fragment.Count <= headerSize) return;
      // A zero length field means the length is carried in an extra byte after the header, which
      // then counts as part of the header.
      length = fragment[headerSize++];
    }
    if (length == 0)
      throw new JError(ERR_INVALID_MSG, "Zero-length KWP frame");
    if (fragment.Count == headerSize + length + 1) IdleFrame();
  }

  private void Capture()
  {
    byte[] container = Native(0x0c);
    // The container is an 8-byte header holding the big-endian drop and error counters, followed
    // by 8-byte events. Each event has a 32-bit stamp, a 16-bit kind and a 16-bit value.
    if (container.Length < 8 || (container.Length - 8) % 8 != 0)
      throw new JError(ERR_FAILED, "Invalid UART event container");
    uint count = (uint)((container.Length - 8) / 8);
    int fragmentBefore = fragment.Count;
    capturedEvents += count;
    if (count != 0) captureBatches++;
    uint reportedDropped = U32(container, 0);
    uint reportedErrors = U32(container, 4);
    // Any change in the device drop counter marks the receive queue as overflowed. Any change in
    // the error counter latches a receive fault.
    if (reportedDropped != dropped) overflow = true;
    dropped = reportedDropped;
    if (reportedErrors != errors)
    {
      errors = reportedErrors;
      LatchUartFault("counter=" + errors);
    }
    for (int offset = 8; offset < container.Length; offset += 8)
    {
      uint stamp = U32(container, offset);
      ushort kind = (ushort)(((uint)container[offset + 4] << 8) | container[offset + 5]);
      ushort value = (ushort)(((uint)container[offset + 6] << 8) | container[offset + 7]);
      if (kind == 1)
      {
        capturedRx++;
        // While a fault is latched, received bytes are counted and discarded until the fault is
        // reset.
        if (uartFault != 0) { discardedRx++; continue; }
        try { Byte((byte)value, stamp); }
        catch (JError jerr)
        {
          // Frame-level errors latch a fault and keep the worker running. Any other error
          // propagates to Pump and stops the channel.
          if (jerr.Code != ERR_INVALID_MSG &&
              jerr.Code != ERR_BUFFER_OVERFLOW) throw;
          discardedRx++;
          LatchUartFault(jerr.Message, jerr.Code);
        }
      }
      else if (kind == 2 || kind == 4)
      {
        Transmission tx;
        byte[] wire = null;
        if (pending.TryGetValue(value, out tx))
        {
          pending.Remove(value);
          wire = tx.Wire;
          if (kind == 4) tx.Error = ERR_FAILED;
          tx.Done.Set();
        }
        else if ((value & 0x8000) != 0)
          periodic.TryGetValue((uint)((value & 0x7fff) + 1), out wire);
        // When loopback key 0x03 is on, a successful send is echoed into the receive queue without
        // its checksum, with status TX_MSG_TYPE and the event's stamp.
        if (kind == 2 && wire != null && config[0x03] != 0)
          Enqueue(noChecksum ? wire : wire.Take(wire.Length - 1).ToArray(), stamp, TX_MSG_TYPE);
      }
      else if (kind == 8)
      {
        LatchUartFault("event=" + value + " stamp=" + stamp);
      }
    }
    // Gap-delimited frames are also closed by elapsed host time, so a final frame is delivered
    // even when no further byte arrives to reveal the gap.
    if (uartFault == 0 && (protocol == ISO9141 || noChecksum) && fragment.Count > 0 &&
        idle.ElapsedMilliseconds * 1000 >= config[0x07] * 500 + CharacterUs)
    {
      try { IdleFrame(); }
      catch (JError e)
      {
        if (e.Code != ERR_INVALID_MSG &&
            e.Code != ERR_BUFFER_OVERFLOW) throw;
        LatchUartFault(e.Message, e.Code);
      }
    }
    // Traces the first eight non-empty batches and then every 1024th, to keep the trace small.
    if (count != 0 && (captureBatches <= 8 || captureBatches % 1024 == 0))
      Trace("UART capture bytes=" + container.Length + " events=" + count +
            " totalEvents=" + capturedEvents + " totalRx=" + capturedRx +
            " discardedRx=" + discardedRx + " frames=" + completedFrames +
            " fragment=" + fragmentBefore + "->" + fragment.Count +
            " preview=" + BitConverter.ToString(container.Take(104).ToArray()));
  }

  private void LatchUartFault(string detail, uint code = ERR_INVALID_MSG)
  {
    if (uartFault != 0) return;
    Trace("UART receive fault latched; code=" + code + " rate=" + config[0x01] +
          " p1HalfMs=" + config[0x07] +
          " " + detail + " fragmentCount=" + fragment.Count +
          " firstStamp=" + firstStamp + " lastStamp=" + lastStamp +
          " totalEvents=" + capturedEvents + " totalRx=" + capturedRx +
          " partial=" + BitConverter.ToString(fragment.Take(64).ToArray()));
    uartFault = code;
    // The partial frame is dropped, and waiting readers are woken so Read returns the fault code.
    fragment.Clear();
    Monitor.PulseAll(gate);
  }

  private void Pump()
  {
    while (true)
    {
      lock (gate)
      {
        // The gate is held during each capture and released by Monitor.Wait for up to 1 ms between
        // polls. Other methods get their turn there, and RequestStop or a send can cut the wait
        // short.
        if (stopping) break;
        try { Capture(); }
        catch (JError error)
        { Trace("UART worker stopped: " + error.Message); failure = error.Code; stopping = true; }
        catch (DeviceBridgeException error)
        { Trace("UART device failure: " + error.Message); failure = (uint)error.Status; stopping = true; }
        catch (Exception error)
        { Trace(error.Message);
          // Unexpected exceptions are reported as ERR_FAILED while the bridge still reports ready,
          // and as not connected otherwise.
          failure = bridge.IsReady ? ERR_FAILED : ERR_DEVICE_NOT_CONNECTED;
          stopping = true; }
        if (stopping) break;
        Monitor.Wait(gate, 1);
      }
    }
    lock (gate)
    {
      // On exit, every unconfirmed send is completed with the stop code so that no Write waits out
      // its full timeout.
      foreach (Transmission tx in pending.Values)
      {
        tx.Error = failure != 0 ? failure : ERR_DEVICE_NOT_CONNECTED;
        tx.Done.Set();
      }
      pending.Clear();
      Monitor.PulseAll(gate);
    }
  }

  internal override void Write(WireMessage message, uint timeout)
  {
    // The message is validated and checksummed before the lock is taken, so an invalid message
    // never touches the device.
    Transmission tx = new Transmission { Wire = Wire(message) };
    lock (gate)
    {
      Check();
      if (uartFault != 0)
        throw new JError(uartFault, "UART receive fault requires CLEAR_RX or a new data rate");
      // At most seven sends may be outstanding at once.
      if (pending.Count >= 7)
        throw new JError(ERR_BUFFER_FULL, "UART TX queue full");
      // Tokens cycle through 2..0x7FFF, which keeps the top bit clear for periodic events. Token 1
      // and any token still pending are skipped. The first call draws 1, skips it and uses 2.
      ushort tag = nextToken++;
      if (nextToken >= 0x8000) nextToken = 2;
      while (pending.ContainsKey(tag) || tag == 1)
      {
        tag = nextToken++;
        if (nextToken >= 0x8000) nextToken = 2;
      }
      // A frame of up to 260 bytes is sent with one operation. Longer frames are announced with
      // their token and length, sent as 480-byte chunks tagged with their offsets, and then
      // completed with operation 0x20.
      if (tx.Wire.Length <= 260)
      {
        byte[] body = new byte[2 + tx.Wire.Length];
        body[0] = (byte)(tag >> 8);
        body[1] = (byte)tag;
        Buffer.BlockCopy(tx.Wire, 0, body, 2, tx.Wire.Length);
        Native(0x0d, body);
      }
      else
      {
        byte[] header = new byte[] { (byte)(tag >> 8), (byte)tag,
                                     (byte)(tx.Wire.Length >> 8), (byte)tx.Wire.Length };
        Native(0x1e, header);
        try
        {
          for (int offset = 0; offset < tx.Wire.Length; offset += 480)
          {
            int n = Math.Min(480, tx.Wire.Length - offset);
            byte[] chunk = new byte[2 + n];
            chunk[0] = (byte)(offset >> 8);
            chunk[1] = (byte)offset;
            Buffer.BlockCopy(tx.Wire, offset, chunk, 2, n);
            Native(0x1f, chunk);
          }
          Native(0x20);
        }
        catch
        {
          // If staging fails, operation 0x21 is sent with its own error ignored, and the original
          // error is rethrown.
          try { Native(0x21); } catch { }
          throw;
        }
      }
      // The send is registered only after the device has accepted it. From then on the worker owns
      // its completion.
      pending.Add(tag, tx);
      Monitor.PulseAll(gate);
    }
    // A zero timeout returns as soon as the frame is queued, without waiting for the send result.
    if (timeout == 0) return;
    if (!tx.Done.Wait((int)timeout))
      throw new JError(ERR_TIMEOUT, "TX result uncertain; do not automatically retransmit");
    if (tx.Error != 0) throw new JError(tx.Error, "UART send failed");
  }

  internal override uint Read(uint wanted, uint timeout, BinaryWriter writer)
  {
    List<WireMessage> messages = new List<WireMessage>();
    Stopwatch wait = Stopwatch.StartNew();
    uint err = 0;
    // The output is a count followed by messages. The size budget starts at 8 and adds 24 plus the
    // data length per message, capped at 65536 bytes.
    int size = 8;
    lock (gate)
    {
      if (uartFault != 0)
      {
        // A fault latched before the call returns an empty result and leaves the queued frames
        // untouched.
        writer.Write(0u);
        return uartFault;
      }
      while (messages.Count < wanted)
      {
        if (uartFault != 0) { err = uartFault; break; }
        while (received.Count > 0 && messages.Count < wanted &&
               size + 24 + received.Peek().Data.Length <= 65536)
        {
          WireMessage m = received.Dequeue();
          messages.Add(m);
          size += 24 + m.Data.Length;
        }
        // Stops when the next frame would exceed the size budget, even if fewer than the wanted
        // number were collected.
        if ((received.Count > 0 && size + 24 + received.Peek().Data.Length > 65536) ||
            messages.Count == wanted)
          break;
        if (stopping)
        {
          err = failure != 0 ? failure : ERR_DEVICE_NOT_CONNECTED;
          break;
        }
        long left = timeout - wait.ElapsedMilliseconds;
        if (left <= 0)
        {
          // With a zero timeout, an empty result is ERR_BUFFER_EMPTY and a partial one succeeds.
          // With a nonzero timeout, running out of time is ERR_TIMEOUT even if some frames were
          // collected.
          err = timeout == 0 ? (messages.Count == 0 ? ERR_BUFFER_EMPTY : 0) : ERR_TIMEOUT;
          break;
        }
        // Releases gate while waiting. Enqueue, LatchUartFault, RequestStop and the worker's exit
        // path all pulse to wake this wait.
        Monitor.Wait(gate, (int)left);
      }
      // A pending overflow replaces any other result code and is reported only once.
      if (overflow) { overflow = false; err = ERR_BUFFER_OVERFLOW; }
      writer.Write((uint)messages.Count);
      foreach (WireMessage m in messages) m.Write(writer);
      return err;
    }
  }

  private void ApplyTiming(Dictionary<uint, uint> values)
  {
    byte[] parameters = new byte[8];
    // Keys 0x0c and 0x0a are scaled by 500 before sending. The six values for keys 0x0e..0x13 are
    // sent as big-endian 16-bit fields.
    KLineSession.Put(parameters, 0, values[0x0c] * 500);
    KLineSession.Put(parameters, 4, values[0x0a] * 500);
    Native(0x0e, parameters);
    byte[] delays = new byte[12];
    for (uint parameter = 0x0e; parameter <= 0x13; parameter++)
    {
      int o = (int)(parameter - 0x0e) * 2;
      delays[o] = (byte)(values[parameter] >> 8);
      delays[o + 1] = (byte)values[parameter];
    }
    Native(0x1a, delays);
    Native(0x22, new byte[] { (byte)values[0x20], (byte)values[0x16],
                              (byte)values[0x21], 0 });
    // ISO 9141 takes this value from key 0x19, and KWP takes it from key 0x12.
    uint p3 = protocol == ISO9141 ? values[0x19] : values[0x12];
    Native(0x23, new byte[] { (byte)(p3 >> 8), (byte)p3 });
  }

  internal override void Configuration(BinaryReader r, BinaryWriter w, uint ioctl)
  {
    // All pairs are read from the stream before the lock is taken, and more than 64 pairs are
    // refused.
    uint count = r.ReadUInt32();
    if (count > 64) throw new JError(ERR_EXCEEDED_LIMIT, "Too many settings");
    List<KeyValuePair<uint, uint>> requested = new List<KeyValuePair<uint, uint>>();
    for (uint i = 0; i < count; i++) requested.Add(new KeyValuePair<uint, uint>(r.ReadUInt32(), r.ReadUInt32()));
    lock (gate)
    {
      Check();
      // Changes are validated on a copy. The live settings are replaced only after every device
      // operation has succeeded.
      Dictionary<uint, uint> staged = new Dictionary<uint, uint>(config);
      foreach (KeyValuePair<uint, uint> pair in requested)
      {
        if (!staged.ContainsKey(pair.Key))
          throw new JError(ERR_INVALID_IOCTL_VALUE, "Unsupported K-line setting");
        // For ioctl 0x01, the current values are written back in request order and nothing is
        // changed.
        if (ioctl == 0x01) { w.Write(pair.Key); w.Write(staged[pair.Key]); }
        else
        {
          if (pair.Key == 1 && !Rate(pair.Value))
            throw new JError(ERR_INVALID_BAUDRATE, "Unsupported K-line rate");
          if (pair.Key == 3 && pair.Value > 1)
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid loopback");
          if (pair.Key == 0x16 && pair.Value > 2) throw new JError(ERR_INVALID_IOCTL_VALUE, "Parity must be 0:none, 1:odd or 2:even");
          if ((pair.Key == 0x20 && pair.Value > 1) || (pair.Key == 0x21 && pair.Value > 3) ||
              (pair.Key == 0x19 && pair.Value > 2000)) throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid K-line data bits, five-baud mode or W0");
          if (pair.Key == 0x07 && (pair.Value < 1 || pair.Value > 65535))
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid P1 timing");
          if (pair.Key == 0x09 && (pair.Value < 1 || pair.Value > 4000))
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid initialization response deadline");
          if (pair.Key == 0x0a && pair.Value > 10000 || pair.Key == 0x0c && pair.Value > 400)
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid transmit timing");
          if (pair.Key >= 0x0e && pair.Key <= 0x13 &&
              (pair.Value < 1 || pair.Value > (pair.Key >= 0x12 ? 2000u : 1000u)))
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid initialization timing");
          if ((pair.Key == 0x14 && (pair.Value < 1 || pair.Value > 100)) ||
              (pair.Key == 0x15 && pair.Value > 200))
            throw new JError(ERR_INVALID_IOCTL_VALUE, "Invalid initialization pulse");
          // Keys 0x08 and 0x0b accept only their current value.
          if ((pair.Key == 0x08 || pair.Key == 0x0b) && pair.Value != config[pair.Key])
            throw new JError(ERR_NOT_SUPPORTED, "Setting not adjustable on this version");
          staged[pair.Key] = pair.Value;
        }
      }
      if (ioctl == 0x01) return;
      if (staged[0x20] != 0 && staged[0x16] == 0 && staged[0x01] > 19200)
        throw new JError(ERR_INVALID_BAUDRATE, "Seven data bits without parity are supported through 19200 baud");
      // For example, with TINIL 25 and TWUP 50 the difference is 25 and passes. A difference of 0
      // or 101 is rejected.
      if (staged[0x15] <= staged[0x14] || staged[0x15] - staged[0x14] > 100)
        throw new JError(ERR_INVALID_IOCTL_VALUE, "TWUP must exceed TINIL by 1..100ms");
      if (pending.Count > 0 || periodic.Count > 0)
        throw new JError(ERR_DEVICE_IN_USE, "TX or periodic scheduling active");
      // Leaving seven-bit no-parity framing applies the new framing before the rate change, and
      // otherwise after it. In both orders, seven-bit no-parity framing is never combined with a
      // rate above 19200.
      bool scheduleFirst = config[0x20] != 0 && config[0x16] == 0 &&
                           (staged[0x20] == 0 || staged[0x16] != 0);
      if (scheduleFirst) ApplyTiming(staged);
      if (staged[0x01] != config[0x01])
      {
        byte[] rate = new byte[4];
        KLineSession.Put(rate, 0, staged[0x01]);
        Native(0x13, rate);
        // A rate change also clears the device receive state, the same way Clear(8) does. It
        // resets the partial frame, the counters and any latched fault.
        Native(0x12, new byte[] { 8 });
        fragment.Clear();
        errors = dropped = 0;
        if (uartFault != 0) Trace("UART receive fault acknowledged by data-rate change " + config[0x01] + " -> " + staged[0x01]);
        uartFault = 0;
      }
      if (!scheduleFirst) ApplyTiming(staged);
      config.Clear();
      foreach (KeyValuePair<uint, uint> pair in staged) config.Add(pair.Key, pair.Value);
      TraceScheduler();
    }
  }

  internal override WireMessage FastInit(WireMessage input)
  {
    byte[] wire = Wire(input);
    if (wire.Length > 260)
      throw new JError(ERR_INVALID_MSG, "Fast initialization request exceeds one KWP frame");
    lock (gate)
    {
      Check();
      if (pending.Count > 0 || periodic.Count > 0)
        throw new JError(ERR_DEVICE_IN_USE, "TX active");
      byte[] body = new byte[6 + wire.Length];
      // Operation 0x0f receives TINIL, TWUP minus TINIL, and half of the key 0x09 deadline rounded
      // up, each as a big-endian 16-bit value. With the defaults these are 25, 25 and 500.
      uint tStart = config[0x14];
      uint tBitup = config[0x15] - config[0x14];
      uint rxAfterInit = (config[0x09] + 1) / 2;
      body[0] = (byte)(tStart >> 8); body[1] = (byte)tStart;
      body[2] = (byte)(tBitup >> 8); body[3] = (byte)tBitup;
      body[4] = (byte)(rxAfterInit >> 8); body[5] = (byte)rxAfterInit;
      Buffer.BlockCopy(wire, 0, body, 6, wire.Length);
      byte[] response = Native(0x0f, body);
      Trace("buffered FAST_INIT RX=" + BitConverter.ToString(response));
      // The response is a 4-byte timestamp followed by the checksummed response frame, so at least
      // 5 bytes are required.
      if (response.Length < 5)
        throw new JError(ERR_TIMEOUT, "No fast-init response");
      // Partial receive bytes collected during the wake-up are dropped.
      fragment.Clear();
      byte[] frame = ValidateFrame(response.Skip(4).ToArray());
      return new WireMessage { Protocol = protocol, Data = frame, Extra = (uint)frame.Length,
                               Timestamp = U32(response, 0) };
    }
  }

  internal override byte[] FiveBaud(byte address)
  {
    lock (gate)
    {
      Check();
      if (pending.Count > 0 || periodic.Count > 0)
        throw new JError(ERR_DEVICE_IN_USE, "TX active");
      try
      {
        byte[] keywords = Native(0x10, new byte[] { address });
        // Exactly two keyword bytes are expected.
        if (keywords.Length != 2) throw new JError(ERR_FAILED, "Missing keywords");
        fragment.Clear();
        return keywords;
      }
      catch
      {
        // On any failure, diagnostic operation 0x1d is traced before the original error is
        // rethrown.
        try { Trace("five-baud diagnostic=" + BitConverter.ToString(Native(0x1d))); }
        catch (Exception e) { Trace(e.Message); }
        throw;
      }
    }
  }

  internal override uint AddFilter(uint type, WireMessage mask, WireMessage pattern)
  {
    lock (gate)
    {
      Check();
      // Mask and pattern must be 1..12 bytes long and of equal length. A channel holds at most 10
      // filters.
      if ((type != PASS_FILTER && type != BLOCK_FILTER) ||
          mask.Protocol != protocol || pattern.Protocol != protocol ||
          mask.Data.Length != pattern.Data.Length || mask.Data.Length < 1 || mask.Data.Length > 12)
        throw new JError(ERR_INVALID_MSG, "Invalid K-line filter");
      if (filters.Count >= 10) throw new JError(ERR_EXCEEDED_LIMIT, "Filter limit");
      // Filter ids only increase and are never reused within a session.
      uint key = nextFilter++;
      // Mask and pattern are cloned so later changes by the caller do not affect matching.
      filters.Add(new Filter { Id = key, Type = type, Mask = (byte[])mask.Data.Clone(),
                               Pattern = (byte[])pattern.Data.Clone() });
      return key;
    }
  }

  internal override void RemoveFilter(uint key)
  {
    lock (gate)
    {
      Check();
      if (filters.RemoveAll(f => f.Id == key) == 0)
        throw new JError(ERR_INVALID_FILTER_ID, "Unknown filter");
    }
  }

  internal override uint StartPeriodic(WireMessage message, uint interval)
  {
    byte[] wire = Wire(message);
    lock (gate)
    {
      Check();
      if (interval < 5 || interval > 65535)
        throw new JError(ERR_INVALID_TIME_INTERVAL, "Periodic interval outside 5..65535ms");
      if (periodic.Count >= 10)
        throw new JError(ERR_EXCEEDED_LIMIT, "Periodic limit");
      // Takes the lowest free slot from 1..10. The device is addressed with slot - 1, so its
      // transmit events come back with token 0x8000 | (slot - 1).
      uint slot = Enumerable.Range(1, 10).Select(i => (uint)i)
                    .First(i => !periodic.ContainsKey(i));
      byte[] body = new byte[6 + wire.Length];
      // The second byte is 1 to start this slot. StopPeriodic sends 0 for the same index.
      body[0] = (byte)(slot - 1); body[1] = 1;
      // The interval is sent in microseconds. The 65535 ms maximum gives 65535000, which fits in a
      // uint.
      KLineSession.Put(body, 2, interval * 1000);
      Buffer.BlockCopy(wire, 0, body, 6, wire.Length);
      Native(0x11, body);
      periodic.Add(slot, wire);
      return slot;
    }
  }

  internal override void StopPeriodic(uint key)
  {
    lock (gate)
    {
      Check();
      if (!periodic.ContainsKey(key))
        throw new JError(ERR_INVALID_MSG_ID, "Unknown periodic message");
      Native(0x11, new byte[] { (byte)(key - 1), 0 });
      periodic.Remove(key);
    }
  }

  internal override void Clear(uint ioctl)
  {
    lock (gate)
    {
      Check();
      if (ioctl == 10)
      {
        // ioctl 10 clears the filters on the host only and sends nothing to the device.
        filters.Clear();
        return;
      }
      if (ioctl != 7 && ioctl != 8 && ioctl != 9)
        throw new JError(ERR_INVALID_IOCTL_ID, "Unsupported clear");
      Native(0x12, new byte[] { (byte)ioctl });
      // ioctl 8 also drops queued frames, the partial frame, the counters, the overflow flag and
      // any latched fault. This is how a receive fault is acknowledged.
      if (ioctl == 8)
      {
        received.Clear();
        fragment.Clear();
        dropped = errors = 0;
        overflow = false;
        if (uartFault != 0) Trace("UART receive fault acknowledged by CLEAR_RX");
        uartFault = 0;
      }
      if (ioctl == 9) periodic.Clear();
    }
  }

  internal override void RequestStop()
  {
    // The volatile flag is set before the lock is taken, so Pump exits at its next check even
    // while it is waiting.
    stopping = true;
    lock (gate) { Monitor.PulseAll(gate); }
  }

  public override void Dispose()
  {
    RequestStop();
    // Waits up to 5 seconds for the worker, which fails pending sends on its way out.
    if (!worker.Wait(5000))
      throw new DeviceWorkerStopException("UART worker did not stop");
    lock (gate)
    {
      // The closed flag makes repeated Dispose calls skip the device shutdown.
      if (closed) return;
      if (bridge.IsReady)
      {
        TraceScheduler();
        // Command 3 is the same call the constructor's failure path makes after command 2. It is
        // sent only while the bridge reports ready.
        bridge.Command(3, new byte[0]);
      }
      closed = true;
    }
  }
}

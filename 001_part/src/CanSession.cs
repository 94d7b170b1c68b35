/*
 * Runs one CAN or ISO 15765 channel on a device reached through the bridge. A background worker
 * loop (Pump) owns all device traffic under the gate lock. It sends queued writes one at a time
 * and polls captured frames into Decode, which filters them, reassembles segmented messages and
 * fills a bounded receive queue that Read drains under a separate lock. Segmented sends either run
 * here, with flow-control replies picked out of the capture stream, or are handed to the device
 * when it reports transfer support. API calls that change filters, settings or periodic slots take
 * the gate and refuse while a send is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

sealed class CanSession : VehicleSession {
	/// <summary>
	/// gate serialises device commands, filters, config and the send queue; receiveGate guards only
	/// the receive queue and overflow flag, so Read never waits behind a slow transmit.
	/// </summary>
	readonly object gate = new object(), receiveGate = new object();
	readonly CylenorDeviceBridge bridge;
	readonly Queue<WireMessage> received = new Queue<WireMessage>();
	readonly Queue<Send> pending = new Queue<Send>();
	readonly List<Filter> filters = new List<Filter>();
	readonly Dictionary<uint, Assembly> assemblies = new Dictionary<uint, Assembly>();
	/// <summary>
	/// Shared time base for assembly timeouts, flow-control deadlines, the device idle watchdog and
	/// send timestamps.
	/// </summary>
	readonly Stopwatch clock = Stopwatch.StartNew();
	/// <summary>
	/// Maps each periodic handle returned to callers to the device slot (0..9) it occupies.
	/// </summary>
	readonly Dictionary<uint, int> periodic = new Dictionary<uint, int>();
	readonly Action<string> trace;
	readonly uint id, protocol, connectFlags;
	readonly Dictionary<uint, uint> config;
	readonly Task worker;
	readonly byte deviceId;
	readonly bool deviceTransport;
	/// <summary>
	/// Volatile because RequestStop sets it without the gate while loops inside SendMessage poll
	/// it.
	/// </summary>
	volatile bool stopping;
	/// <summary>
	/// busy is true while the worker is inside SendMessage, which releases the gate briefly in
	/// Monitor.Wait calls; other callers check it so filters and settings cannot change
	/// mid-transfer.
	/// </summary>
	bool closed, overflow, busy;
	uint nextPeriodic = 1, nextFilter = 1, failure;
	/// <summary>
	/// The filter whose flow-control reply Decode should store in flowReply; other flow-control
	/// frames are ignored.
	/// </summary>
	Filter waitingFlow;
	byte[] flowReply;
	sealed class Filter { public uint Id, Type, Flags; public int Slot; public byte[] Mask, Pattern, Flow; }
	sealed class Send { public WireMessage Message; public uint Error; public readonly ManualResetEventSlim Done = new ManualResetEventSlim(); }
	/// <summary>
	/// Reassembly state for one segmented receive, keyed by the id of the filter that matched its
	/// first frame; Next is the expected 4-bit sequence number, and Last is the clock time of the
	/// latest frame, used for the 1000 ms timeout.
	/// </summary>
	sealed class Assembly {
		public Filter Filter; public List<byte> Bytes; public byte[] Header;
		public int Next = 1, Total, Block; public long Last; public uint Stamp, Flags;
	}
	internal override uint Id { get { return id; } }
	/// <summary>
	/// Checks arguments, opens the device object, reads capabilities and timing, then starts the
	/// worker; if opening or either query fails, command 3 is sent before the exception is rethrown.
	/// </summary>
	internal CanSession(CylenorDeviceBridge bridge, uint id, uint protocol, uint flags, uint baud, Action<string> trace) {
		if (protocol != 5 && protocol != 6) throw new JError(3, "CAN or ISO15765 required");
		// Only bits 0x100 and 0x800 are accepted; 0x100 picks the identifier width, and 0x800 lets
		// frames of either width pass Decode and Validate.
		if ((flags & ~(uint)0x900) != 0) throw new JError(6, "Unsupported CAN connection flags");
		if (baud != 125000 && baud != 250000 && baud != 500000 && baud != 1000000) throw new JError(25, "Unsupported CAN baud rate");
		this.bridge = bridge; this.id = id; this.protocol = protocol; connectFlags = flags; this.trace = trace;
		// Defaults: key 1 is the baud rate, 3 is loopback (off), 23 and 24 are timing percentages,
		// 30 and 31 go to the device in ConfigureFlow, and 34 and 35 are transmit overrides where
		// 65535 means use the receiver's flow-control values.
		config = new Dictionary<uint, uint> { {1,baud},{3,0},{23,86},{24,7},{30,0},{31,0},{34,65535},{35,65535} };
		byte[] request = new byte[5]; KLineSession.Put(request, 0, baud); request[4] = 0x6E;
		try {
			var identity = bridge.Command(13, request);
			if (identity.Length != 1) throw new JError(7, "Invalid CAN device object");
			deviceId = identity[0];
			var capabilities = Native(1);
			// Device-side segmented transfer is used only when the 12-byte capability reply holds 4 or
			// more at offset 4.
			deviceTransport = capabilities.Length == 12 && U32(capabilities, 4) >= 4;
			var timing = Native(10);
			if (timing.Length == 56) {
				uint value = U32(timing, 20);
				// Converts the device's timing word into percentages rounded to nearest; e.g.
				// segment1=13, segment2=2 gives tq=16, key 23 = (1400+8)/16 = 88 and, with jump=1, key
				// 24 = 108/16 = 6.
				uint segment1 = ((value >> 16) & 0xF) + 1, segment2 = ((value >> 20) & 0x7) + 1, jump = ((value >> 24) & 0x3) + 1;
				uint tq = 1 + segment1 + segment2;
				config[23] = ((1 + segment1) * 100 + tq / 2) / tq;
				config[24] = (jump * 100 + tq / 2) / tq;
			}
		} catch { try { bridge.Command(3, new byte[0]); } catch {} throw; }
		Trace("open protocol=" + protocol + " baud=" + baud + " flags=" + flags.ToString("X"));
		TraceDiagnostics();
		worker = Task.Run((Action)Pump);
	}
	/// <summary>
	/// Reads four bytes as a big-endian unsigned value.
	/// </summary>
	static uint U32(byte[] b, int i) { return ((uint)b[i] << 24) | ((uint)b[i+1] << 16) | ((uint)b[i+2] << 8) | b[i+3]; }
	/// <summary>
	/// Trace sink failures are swallowed so logging can never break the channel.
	/// </summary>
	void Trace(string message) { if (trace != null) { try { trace(message); } catch {} } }
	/// <summary>
	/// Throws the recorded worker failure code, or 8 when the channel is only stopping.
	/// </summary>
	void Check() { if (stopping || failure != 0) throw new JError(failure == 0 ? 8 : failure, "CAN channel stopped"); }
	/// <summary>
	/// Wraps a sub-operation code and its data in bridge command 14.
	/// </summary>
	byte[] Native(byte op, byte[] data = null) {
		data = data ?? new byte[0];
		byte[] request = new byte[data.Length + 1]; request[0] = op; Buffer.BlockCopy(data, 0, request, 1, data.Length);
		return bridge.Command(14, request);
	}
	/// <summary>
	/// Sends one raw frame and returns the 4-byte value the device replies with, or 0 if the reply
	/// has another length; a failure logs diagnostics before rethrowing.
	/// </summary>
	uint Transmit(uint identifier, uint flags, byte[] payload) {
		if (payload.Length > 8) throw new JError(10, "CAN frame exceeds 8 bytes");
		byte[] request = new byte[9 + payload.Length];
		// Only the identifier-width bit of the flags is passed to the device.
		KLineSession.Put(request, 0, flags & 0x100); KLineSession.Put(request, 4, identifier); request[8] = (byte)payload.Length;
		Buffer.BlockCopy(payload, 0, request, 9, payload.Length);
		byte[] result;
		try { result = Native(4, request); }
		catch { TraceDiagnostics(); throw; }
		Trace("TX id=" + identifier.ToString("X8") + " " + BitConverter.ToString(payload));
		return result.Length == 4 ? U32(result, 0) : 0;
	}
	/// <summary>
	/// The receive queue holds at most 100 messages; further ones are dropped and overflow is set,
	/// which Read reports once as status 18.
	/// </summary>
	void Enqueue(byte[] bytes, uint status, uint stamp) {
		lock (receiveGate) {
			if (received.Count >= 100) { overflow = true; return; }
			// Extra is the data length except for records whose status has bit 2 or bit 8 set,
			// such as the first-frame and header-only records.
			received.Enqueue(new WireMessage { Protocol = protocol, Data = bytes,
				Extra = (status & 0xA) == 0 ? (uint)bytes.Length : 0, Timestamp = stamp, Status = status });
			Monitor.PulseAll(receiveGate);
		}
	}
	void WakeReaders() { lock (receiveGate) Monitor.PulseAll(receiveGate); }
	internal override byte[] Diagnostics() { lock (gate) { if (closed) throw new JError(2, "CAN channel is closed"); return Native(10); } }
	void TraceDiagnostics() {
		try { var values = Native(10); if (values.Length == 56) Trace("diagnostics=" + BitConverter.ToString(values)); }
		catch (Exception exception) { Trace("Diagnostics unavailable: " + exception.Message); }
		try { Trace("scheduler-live=" + BitConverter.ToString(Native(40))); }
		catch (Exception exception) { Trace("Live scheduler diagnostic unavailable: " + exception.Message); }
	}
	/// <summary>
	/// A frame matches when its identifier width equals the filter's and every masked bit of the
	/// leading bytes equals the pattern; frames shorter than the mask never match.
	/// </summary>
	bool Match(Filter filter, byte[] bytes, uint flags) {
		if ((filter.Flags & 0x100) != (flags & 0x100) || bytes.Length < filter.Mask.Length) return false;
		for (int i = 0; i < filter.Mask.Length; ++i) if ((bytes[i] & filter.Mask[i]) != (filter.Pattern[i] & filter.Mask[i])) return false;
		return true;
	}
	byte[] Header(uint identifier, byte[] payload) {
		byte[] bytes = new byte[4 + payload.Length]; KLineSession.Put(bytes, 0, identifier); Buffer.BlockCopy(payload, 0, bytes, 4, payload.Length); return bytes;
	}
	/// <summary>
	/// Loads or clears device flow-control slot filter.Slot; the 26-byte request carries flags, the
	/// first four bytes of mask, pattern and flow address, the fifth bytes when extended addressing
	/// is used, and settings 30 and 31 at offsets 21 and 22.
	/// </summary>
	void ConfigureFlow(Filter filter, bool enable) {
		byte[] request = new byte[26]; request[0] = (byte)filter.Slot; request[1] = (byte)(enable ? 1 : 0);
		if (enable) {
			KLineSession.Put(request, 2, filter.Flags);
			Buffer.BlockCopy(filter.Mask, 0, request, 6, 4); Buffer.BlockCopy(filter.Pattern, 0, request, 10, 4); Buffer.BlockCopy(filter.Flow, 0, request, 14, 4);
			if (filter.Mask.Length == 5) { request[18] = filter.Mask[4]; request[19] = filter.Pattern[4]; request[20] = filter.Flow[4]; }
			request[21] = (byte)config[30]; request[22] = (byte)config[31];
		}
		Native(8, request);
	}
	/// <summary>
	/// Routes one captured frame: RTR frames are dropped, frames with bit 0x40000000 bypass the
	/// filters, CAN frames go through pass and block filters, and ISO 15765 frames are decoded by
	/// PCI type.
	/// </summary>
	void Decode(uint identifier, uint flags, uint stamp, byte[] payload) {
		if ((flags & 0x80000000) != 0) { Trace("RTR frame not delivered"); return; }
		// Frames with bit 0x40000000 are never filtered; for CAN they are queued only when setting
		// 3 is on, with the same status 1 that SendMessage uses for its own echoes.
		if ((flags & 0x40000000) != 0) {
			if (protocol == 5) {
				if (config[3] != 0) Enqueue(Header(identifier, payload), 1 | flags & 0x100, stamp);
				return;
			}
			// For ISO 15765 only frames also flagged 0x20000000, as StartPeriodic requests, are
			// kept, and they must be valid single frames; they produce the same header-only status
			// 9 record, plus the echo when loopback is on, that SendMessage queues for a single
			// frame.
			if ((flags & 0x20000000) == 0) return;
			int prefix = (flags & 0x80) != 0 ? 1 : 0;
			if (payload.Length <= prefix) return;
			int count = payload[prefix] & 0x0F;
			if (count == 0 || count > 7 - prefix || payload.Length < prefix + 1 + count) return;
			var frame = Header(identifier, payload.Take(prefix).Concat(payload.Skip(prefix + 1).Take(count)).ToArray());
			uint meta = flags & 0x180;
			Enqueue(frame.Take(4 + prefix).ToArray(), 9 | meta, stamp);
			if (config[3] != 0) Enqueue(frame, 1 | meta, stamp);
			return;
		}
		// Without 0x800 in the connect flags, frames whose identifier width differs from the
		// connection are dropped.
		if ((connectFlags & 0x800) == 0 && (flags & 0x100) != (connectFlags & 0x100)) return;
		byte[] full = Header(identifier, payload);
		if (protocol == 5) {
			bool accepted = false;
			// Any matching block filter (type 2) drops the frame even if a pass filter also
			// matched; with no matching pass filter nothing is queued.
			foreach (var filter in filters) {
			    if (Match(filter, full, flags)) {
				    if (filter.Type == 2) return;
					accepted = true; }
			}
			if (accepted) Enqueue(full, flags & 0x100, stamp);
			return;
		}
		// ISO 15765 uses only the first matching filter, and its extended-addressing bit decides
		// whether the PCI byte sits at offset 0 or 1.
		var selected = filters.FirstOrDefault(f => Match(f, full, flags));
		if (selected == null) return;
		int pci = (selected.Flags & 0x80) != 0 ? 1 : 0;
		if (payload.Length <= pci) return;
		int type = payload[pci] >> 4;
		// A flow-control frame is kept only while SendMessage is waiting on this same filter; its
		// three PCI bytes become flowReply for WaitFlow.
		if (type == 3) {
			if (payload.Length >= pci + 3 && waitingFlow == selected)
				flowReply = payload.Skip(pci).Take(3).ToArray();
			return;
		}
		if (type == 0) {
			int length = payload[pci] & 0xF;
			// A single-frame length must be 1..7-pci and fit in the frame, e.g. with pci=0 a first
			// byte of 0x05 needs at least six payload bytes.
			if (length == 0 || length > 7 - pci || length > payload.Length - pci - 1) { Trace("Invalid ISO15765 single frame"); return; }
				byte[] body = full.Take(4 + pci).Concat(payload.Skip(pci + 1).Take(length)).ToArray();
				// Status 0x10 marks a frame that is shorter than 8 bytes although the filter's
				// 0x40 flag is set.
				Enqueue(body, (uint)((flags & 0x100) | (pci != 0 ? 0x80 : 0) | ((selected.Flags & 0x40) != 0 && payload.Length != 8 ? 0x10 : 0)), stamp);
			return;
		}
		if (type == 1) {
			// A first frame must be a full 8 bytes, and its 12-bit length must exceed what one
			// single frame holds; e.g. 0x10 0x14 announces 20 bytes, and 6-pci of them arrive
			// here.
			if (payload.Length != 8) return;
			int total = ((payload[pci] & 0xF) << 8) | payload[pci + 1];
			if (total <= 7 - pci || total > 4095) return;
			var assembly = new Assembly { Filter = selected, Bytes = payload.Skip(pci + 2).ToList(), Total = total, Header = full.Take(4 + pci).ToArray(), Last = clock.ElapsedMilliseconds, Stamp = stamp, Flags = (flags & 0x100) | (pci != 0 ? 0x80u : 0) };
			// A new first frame replaces any unfinished assembly for the same filter, and a status
			// 2 record with only the header tells the reader that a segmented message has begun.
			assemblies[selected.Id] = assembly; Enqueue(assembly.Header, assembly.Flags | 2, stamp);
			return;
		}
		if (type == 2 && assemblies.TryGetValue(selected.Id, out var current)) {
			// A wrong sequence number or an empty consecutive frame discards the whole assembly.
			if ((payload[pci] & 0xF) != current.Next || payload.Length <= pci + 1) {
				assemblies.Remove(selected.Id); Trace("ISO15765 sequence mismatch"); return;
			}
			int take = current.Total - current.Bytes.Count;
			// Only the last consecutive frame may be shorter than 8 bytes; a short frame that
			// still leaves data missing discards the assembly.
			if (take > 7 - pci && payload.Length != 8) { assemblies.Remove(selected.Id); return; }
			current.Bytes.AddRange(payload.Skip(pci + 1).Take(take));
			if ((selected.Flags & 0x40) != 0 && payload.Length != 8) current.Flags |= 0x10;
			// The sequence wraps from 15 to 0, matching how SendMessage numbers its frames.
			current.Next = (current.Next + 1) & 0xF; current.Last = clock.ElapsedMilliseconds; ++current.Block;
			if (current.Bytes.Count == current.Total) {
				Enqueue(current.Header.Concat(current.Bytes).ToArray(), current.Flags, stamp);
				assemblies.Remove(selected.Id);
			}
		}
	}
	/// <summary>
	/// Pulls the device capture container: a 4-byte word, nonzero when the device lost frames,
	/// followed by 21-byte records of stamp, identifier, flags, length and up to 8 data bytes.
	/// </summary>
	void Capture() {
		byte[] container = Native(5);
		// A malformed container throws, which stops the worker when raised from Pump.
		if (container.Length < 4 || (container.Length - 4) % 21 != 0) throw new JError(7, "Invalid CAN capture container");
		if (U32(container, 0) != 0) lock (receiveGate) overflow = true;
		for (int i = 4; i < container.Length; i += 21) {
			int length = container[i + 12];
			if (length > 8) throw new JError(7, "Invalid captured CAN length");
			uint identifier = U32(container, i + 4), flags = U32(container, i + 8);
			byte[] data = container.Skip(i + 13).Take(length).ToArray();
			Decode(identifier, flags, U32(container, i), data);
			if ((flags & 0xC0000000) == 0) Trace("RX id=" + identifier.ToString("X8") + " " + BitConverter.ToString(data));
		}
		// Assemblies that have seen no frame for over 1000 ms are dropped; this check runs on
		// every capture, including those made while waiting inside a send.
		foreach (uint key in assemblies.Where(p => clock.ElapsedMilliseconds - p.Value.Last > 1000).Select(p => p.Key).ToArray()) {
			assemblies.Remove(key); Trace("ISO15765 assembly timeout");
		}
	}
	/// <summary>
	/// Rejects a message before it is queued: data must hold the 4-byte identifier, or 5 bytes with
	/// extended addressing, and at most 8 bytes for CAN or 4095 for ISO 15765 after it, with at
	/// least one byte for ISO; the identifier must fit 11 bits, or 29 bits with flag 0x100.
	/// </summary>
	void Validate(WireMessage m) {
		uint maxflags = (uint)(protocol == 6 ? 0x1C0 : 0x100);
		int header = protocol == 6 && (m.Flags & 0x80) != 0 ? 5 : 4;
		if (m.Protocol != protocol || m.Status != 0 || (m.Flags & ~maxflags) != 0 || m.Data.Length < header ||
			m.Data.Length > header + (protocol == 5 ? 8 : 4095) ||
			(protocol == 6 && m.Data.Length == header) ||
			U32(m.Data, 0) > ((m.Flags & 0x100) != 0 ? 0x1FFFFFFF : 0x7FF))
			throw new JError(10, "Invalid CAN message");
		if ((connectFlags & 0x800) == 0 && (m.Flags & 0x100) != (connectFlags & 0x100))
			throw new JError(6, "CAN identifier type differs from connection");
		// An ISO 15765 message too long for one single frame needs a flow filter whose flow
		// address equals the message header and whose addressing flags match.
		if (protocol == 6 && m.Data.Length - header > 7 - (header - 4) &&
			!filters.Any(f => f.Flow != null && f.Flow.SequenceEqual(m.Data.Take(header)) && (f.Flags & 0x180) == (m.Flags & 0x180)))
			throw new JError(23, "No flow control filter for segmented transmission");
	}
	/// <summary>
	/// Polls captures until a flow-control reply arrives: low nibble 0 returns the reply, 1
	/// restarts the 1000 ms deadline up to three times, and anything else or silence throws error
	/// 9.
	/// </summary>
	byte[] WaitFlow(Filter filter) {
		waitingFlow = filter; int waits = 0; long deadline = clock.ElapsedMilliseconds + 1000;
		while (!stopping && clock.ElapsedMilliseconds < deadline) {
			Capture();
			if (flowReply != null) {
				var response = flowReply; flowReply = null;
				if ((response[0] & 0xF) == 0) { waitingFlow = null; return response; }
				if ((response[0] & 0xF) != 1 || ++waits > 3) break;
				deadline = clock.ElapsedMilliseconds + 1000;
			}
			// Waiting on the gate for 1 ms lets other callers take the lock between polls.
			Monitor.Wait(gate, 1);
		}
		waitingFlow = null;
		throw new JError(9, "ISO15765 flow control missing/aborted; no automatic retransmission");
	}
	/// <summary>
	/// Waits the separation time: 1..127 is milliseconds by Thread.Sleep, and 241..249 is hundreds
	/// of microseconds by spinning; e.g. 243 gives 3*Frequency/10000 ticks, 300 µs.
	/// </summary>
	static void Separation(byte stmin) {
		if (stmin <= 127) { if (stmin > 0) Thread.Sleep(stmin); return; }
		if (stmin < 241 || stmin > 249) throw new JError(10, "Invalid ISO15765 STmin");
		long ticks = (stmin - 240) * Stopwatch.Frequency / 10000, start = Stopwatch.GetTimestamp();
		while (Stopwatch.GetTimestamp() - start < ticks) Thread.SpinWait(10);
	}
	/// <summary>
	/// Runs on the worker with the gate held; CAN sends one frame, while ISO 15765 sends a single
	/// frame, passes the message to the device, or runs the first-frame and consecutive-frame
	/// exchange here.
	/// </summary>
	void SendMessage(WireMessage m) {
		uint identifier = U32(m.Data, 0); Filter filter;
		if (protocol == 5) {
			uint stamp = Transmit(identifier, m.Flags, m.Data.Skip(4).ToArray());
			if (config[3] != 0) Enqueue(m.Data, 1 | m.Flags & 0x100, stamp);
			return;
		}
		int prefix = (m.Flags & 0x80) != 0 ? 1 : 0, header = 4 + prefix;
		// For ISO 15765 only filters with a flow address are in the list, since Add accepts flow
		// filters only on that protocol.
		filter = filters.FirstOrDefault(f => f.Flow.SequenceEqual(m.Data.Take(header)) && (f.Flags & 0x180) == (m.Flags & 0x180));
		var body = m.Data.Skip(header).ToArray();
		// Adds the extended address byte in front of the PCI and, with flag 0x40, pads the frame
		// to 8 bytes with zeros.
		Func<byte[], byte[]> envelope = payload => {
			var result = prefix == 0 ? payload : new[] { m.Data[4] }.Concat(payload).ToArray();
			if ((m.Flags & 0x40) != 0) Array.Resize(ref result, 8);
			return result;
		};
		// Bodies of up to 7-prefix bytes go as one single frame whose first byte is the length.
		if (body.Length <= 7 - prefix) {
			uint stamp = Transmit(identifier, m.Flags, envelope(new[] { (byte)body.Length }.Concat(body).ToArray()));
			Enqueue(m.Data.Take(header).ToArray(), 9 | m.Flags & 0x180, stamp);
			if (config[3] != 0) Enqueue(m.Data, 1 | m.Flags & 0x180, stamp);
			return;
		}
		if (filter == null) throw new JError(23, "No flow control filter for outgoing ISO15765 address");
		if (deviceTransport) { SendOnDevice(m, filter, body, header); return; }
		flowReply = null; waitingFlow = filter;
		// First frame, e.g. a 20-byte body without prefix: 0x10, 0x14 and the first 6 body bytes,
		// leaving offset 6 and then consecutive frames of 7, 7 and 0 remaining bytes.
		Transmit(identifier, m.Flags, envelope(new[] { (byte)(0x10 | (body.Length >> 8)), (byte)body.Length }.Concat(body.Take(6 - prefix)).ToArray()));
		int offset = 6 - prefix, sequence = 1;
		while (offset < body.Length) {
			var response = WaitFlow(filter);
			// Overrides 34 and 35 replace the receiver's block size and STmin unless set to 65535;
			// a block size of 0 sends all remaining frames without another flow-control wait.
			byte blockSize = config[34] == 65535 ? response[1] : (byte)config[34];
			byte stmin = config[35] == 65535 ? response[2] : (byte)config[35];
			for (int sent = 0; (blockSize == 0 || sent < blockSize) && offset < body.Length; ++sent) {
				if (stopping) throw new JError(8, "Channel stopping");
				Separation(stmin);
				int n = Math.Min(7 - prefix, body.Length - offset);
				Transmit(identifier, m.Flags, envelope(new[] { (byte)(0x20 | sequence) }.Concat(body.Skip(offset).Take(n)).ToArray()));
				offset += n; sequence = (sequence + 1) & 0xF;
				// Every 16 consecutive frames, when the sequence wraps to 0, the gate is released
				// for 1 ms.
				if ((sequence & 0xF) == 0) Monitor.Wait(gate, 1);
			}
			flowReply = null;
		}
		waitingFlow = null;
		// The completion record here is timestamped from the session clock in milliseconds times
		// 1000, not from a device reply.
		Enqueue(m.Data.Take(header).ToArray(), 9 | m.Flags & 0x180, (uint)(clock.ElapsedMilliseconds * 1000));
	}
	/// <summary>
	/// Hands a segmented send to the device: a 15-byte description with slot, flags, identifier,
	/// length and the raw settings 34 and 35, then the data in 480-byte chunks with a 16-bit offset
	/// prefix, a start command, and status polling; command 25 always runs at the end.
	/// </summary>
	void SendOnDevice(WireMessage message, Filter filter, byte[] data, int header) {
		byte[] description = new byte[15];
		description[0] = (byte)filter.Slot; KLineSession.Put(description, 1, message.Flags); KLineSession.Put(description, 5, U32(message.Data, 0));
		description[9] = (byte)(data.Length >> 8); description[10] = (byte)data.Length;
		description[11] = (byte)(config[34] >> 8); description[12] = (byte)config[34];
		description[13] = (byte)(config[35] >> 8); description[14] = (byte)config[35];
		try {
			Native(21, description);
			for (int offset = 0; offset < data.Length; offset += 480) {
				if (stopping) throw new JError(8, "Channel stopping");
				int count = Math.Min(480, data.Length - offset); byte[] chunk = new byte[count + 2];
				chunk[0] = (byte)(offset >> 8); chunk[1] = (byte)offset; Buffer.BlockCopy(data, offset, chunk, 2, count);
				Native(22, chunk);
			}
			Native(23);
			long idleSince = clock.ElapsedMilliseconds; int idlePosition = -1;
			while (!stopping) {
				Capture();
				byte[] status = Native(24);
				if (status.Length != 8) throw new JError(7, "Invalid device CAN transfer status");
				// Status byte 3 means the transfer completed with a timestamp in bytes 4..7; 4
				// means it failed with the code in byte 1, or 7 if that byte is 0; any value other
				// than 2 means lost ownership.
				if (status[0] == 3) {
					uint stamp = U32(status, 4); Enqueue(message.Data.Take(header).ToArray(), 9 | message.Flags & 0x180, stamp);
					if (config[3] != 0) Enqueue(message.Data, 1 | message.Flags & 0x180, stamp);
					return;
				}
				if (status[0] == 4) throw new JError((uint)(status[1] != 0 ? status[1] : 7), "Device ISO15765 transfer failed");
				if (status[0] != 2) throw new JError(7, "Device ISO15765 transfer lost ownership");
				int position = (status[2] << 8) | status[3];
				// The transfer fails with error 9 if the reported position in bytes 2..3 stays the
				// same for over 5000 ms.
				if (position != idlePosition) { idlePosition = position; idleSince = clock.ElapsedMilliseconds; }
				if (clock.ElapsedMilliseconds - idleSince > 5000) throw new JError(9, "Device CAN transfer stopped progressing");
				Monitor.Wait(gate, 1);
			}
			throw new JError(8, "Channel stopping");
		} finally { Native(25); }
	}
	/// <summary>
	/// Worker loop: under the gate it sends at most one queued write, then captures incoming
	/// frames, then waits 1 ms; a stop or capture failure fails all remaining writes and wakes
	/// every waiter.
	/// </summary>
	void Pump() {
		while (true) {
			lock (gate) {
				if (stopping) {
					while (pending.Count != 0) { var s = pending.Dequeue(); s.Error = 8; s.Done.Set(); }
					Monitor.PulseAll(gate); WakeReaders(); break;
				}
				try {
					if (pending.Count != 0) {
						var item = pending.Dequeue(); busy = true;
						// A device timeout, or any unexpected exception, during a send is stored
						// in failure, so Check rejects all later calls; other JError and bridge
						// errors fail only this write.
						try { SendMessage(item.Message); }
						catch (JError e) { item.Error = e.Code; }
						catch (DeviceBridgeException e) { item.Error = (uint)e.Status; if (e.Status == BridgeStatus.DeviceTimeout) failure = item.Error; }
						catch (Exception e) { Trace(e.Message); item.Error = (uint)(bridge.IsReady ? 7 : 8); failure = item.Error; }
						finally { busy = false; item.Done.Set(); Monitor.PulseAll(gate); }
					}
					// Errors from Capture are not caught per write; they end the worker with
					// failure set.
					Capture();
				} catch (DeviceBridgeException e) {
					Trace("CAN worker: " + e.Message); failure = (uint)e.Status; stopping = true;
				} catch (Exception e) { Trace("CAN worker: " + e.Message); failure = (uint)(bridge.IsReady ? 7 : 8); stopping = true; }
				if (stopping) {
					while (pending.Count != 0) { var s = pending.Dequeue(); s.Error = failure; s.Done.Set(); }
					Monitor.PulseAll(gate); WakeReaders(); break;
				}
				Monitor.Wait(gate, 1);
			}
		}
	}
	/// <summary>
	/// Queues a validated message; with timeout 0 it returns at once, otherwise it waits for the
	/// worker's result, and a wait timeout leaves the write queued, so it may still go out.
	/// </summary>
	internal override void Write(WireMessage m, uint timeout) {
		Send send = new Send { Message = m };
		lock (gate) { Check(); Validate(m); if (pending.Count >= 100) throw new JError(17, "TX queue full"); pending.Enqueue(send); Monitor.PulseAll(gate); }
		if (timeout == 0) return; if (!send.Done.Wait((int)timeout)) throw new JError(9, "TX result uncertain; no automatic retry"); if (send.Error != 0) throw new JError(send.Error, "CAN send failed");
	}
	/// <summary>
	/// Writes a count and then as many messages as fit; each costs 24 bytes plus its data, starting
	/// from 8, and the total may not exceed 65536.
	/// </summary>
	internal override uint Read(uint count, uint timeout, BinaryWriter w) {
		List<WireMessage> items = new List<WireMessage>(); Stopwatch watch = Stopwatch.StartNew();
		uint status = 0; int size = 8;
		lock (receiveGate) {
			// Takes messages already queued before any waiting.
			while (received.Count > 0 && items.Count < count && size + 24 + received.Peek().Data.Length <= 65536) { var m=received.Dequeue(); items.Add(m); size += 24 + m.Data.Length; }
			// Waits only if the size limit has not been reached and fewer than count messages were
			// taken.
			if (!(received.Count > 0 && size + 24 + received.Peek().Data.Length > 65536) && items.Count != count) {
			// Returns status 8 or the failure code when stopping; on timeout, 16 when timeout 0
			// found nothing, 0 when it found some, else 9.
			while (true) { if (stopping) { status = failure == 0 ? 8 : failure; break; } long remaining = timeout - watch.ElapsedMilliseconds; if (remaining <= 0) { status = (uint)(timeout == 0 ? (items.Count == 0 ? 16 : 0) : 9); break; } Monitor.Wait(receiveGate, (int)remaining); while (received.Count > 0 && items.Count < count && size + 24 + received.Peek().Data.Length <= 65536) { var m=received.Dequeue(); items.Add(m); size += 24 + m.Data.Length; } if (!(received.Count > 0 && size + 24 + received.Peek().Data.Length > 65536) && items.Count == count) break; }
			}
			// An overflow since the last read replaces the status with 18 and is then cleared.
			if (overflow) { overflow = false; status = 18; } w.Write((uint)items.Count); foreach (var m in items) m.Write(w); return status;
		}
	}
	internal override uint AddFilter(uint type, WireMessage mask, WireMessage pattern) {
		lock (gate) {
			Check();
			if (busy) throw new JError(14, "TX pending");
			if (protocol != 5 || !(type == 1 || type == 2)) throw new JError(1, "CAN supports PASS/BLOCK filters");
			return Add(type, mask, pattern, null);
		}
	}
	/// <summary>
	/// Checks and installs a filter in the lowest free slot of 10; mask and pattern are 1..12 bytes
	/// of equal length and flags, and a flow filter's three parts must each be the 4- or 5-byte
	/// header length.
	/// </summary>
	uint Add(uint type, WireMessage mask, WireMessage pattern, WireMessage flow) {
		int length = mask.Data.Length;
		if (filters.Count >= 10) throw new JError(12, "Filter limit");
		if (mask.Protocol != protocol || pattern.Protocol != protocol || length != pattern.Data.Length || length < 1 || length > 12 || mask.Flags != pattern.Flags ||
			(mask.Flags & ~(uint)0x1C0) != 0) throw new JError(10, "Invalid CAN filter");
		if (flow != null) {
			if (flow.Protocol != protocol || flow.Flags != pattern.Flags || flow.Data.Length != length ||
				length != ((pattern.Flags & 0x80) != 0 ? 5 : 4)) throw new JError(10, "Invalid ISO15765 flow filter");
		}
		// Two flow filters with the same addressing flags conflict if they share a flow address or
		// if no bit where both masks are set has differing patterns, since then one frame could
		// match both.
		if (flow != null && filters.Any(f => f.Flow != null && (f.Flags & 0x180) == (pattern.Flags & 0x180) &&
			(f.Flow.SequenceEqual(flow.Data) || !Enumerable.Range(0, length).Any(i => ((f.Pattern[i] ^ pattern.Data[i]) & f.Mask[i] & mask.Data[i]) != 0))))
			throw new JError(24, "ISO15765 receive masks overlap or flow address already has a filter");
		int slot = Enumerable.Range(0, 10).First(i => filters.All(f => f.Slot != i));
		uint id = nextFilter++;
		var filter = new Filter { Id = id, Type = type, Slot = slot, Flags = pattern.Flags, Mask = mask.Data, Pattern = pattern.Data, Flow = flow == null ? null : flow.Data };
		// The device slot is configured before the filter is listed, so a device failure leaves
		// filters unchanged.
		if (flow != null) ConfigureFlow(filter, true);
		filters.Add(filter);
		return id;
	}
	internal override uint AddFlowFilter(WireMessage mask, WireMessage pattern, WireMessage flow) {
		lock (gate) { Check(); if (busy) throw new JError(14, "TX pending"); if (protocol != 6) throw new JError(1, "Flow filter requires ISO15765"); return Add(3, mask, pattern, flow); }
	}
	internal override void RemoveFilter(uint id) {
		// Removing a filter also drops any assembly it owned, because assemblies are keyed by
		// filter id.
		lock (gate) { Check(); if (busy) throw new JError(14, "TX pending"); Filter filter = filters.FirstOrDefault(f => f.Id == id); if (filter == null) throw new JError(22, "Unknown filter"); if (filter.Flow != null) ConfigureFlow(filter, false); filters.Remove(filter); assemblies.Remove(id); }
	}
	/// <summary>
	/// ioctl 1 reports the current values of the given keys; other codes store them after checks;
	/// ioctl 2 also pushes timing, loopback and flow settings to the device.
	/// </summary>
	internal override void Configuration(BinaryReader r, BinaryWriter w, uint ioctl) {
		uint count = r.ReadUInt32(); if (count > 64) throw new JError(12, "Too many settings");
		var values = new List<KeyValuePair<uint, uint>>(); for (uint i = 0; i < count; ++i) values.Add(new KeyValuePair<uint, uint>(r.ReadUInt32(), r.ReadUInt32()));
		lock (gate) {
			Check(); if (ioctl == 2 && busy) throw new JError(14, "TX pending");
			// Every entry is validated before any is stored, so one bad value leaves config
			// untouched.
			foreach (var item in values) {
				if (!config.ContainsKey(item.Key)) throw new JError(5, "Unsupported CAN parameter");
				if (ioctl != 1) {
					if (item.Key == 1 && item.Value != 125000 && item.Value != 250000 && item.Value != 500000 && item.Value != 1000000) throw new JError(25, "Unsupported CAN data rate");
					if (item.Key == 23 && (item.Value < 50 || item.Value > 100) || item.Key == 24 && (item.Value < 1 || item.Value > 25)) throw new JError(5, "CAN timing percentage out of range");
					if (item.Key == 3) {
						if (item.Value > 1 || (!deviceTransport && item.Value != 0)) throw new JError(5, "CAN loopback requires device completion support and value 0/1");
                    }
					if (item.Key == 30 || item.Key == 31) {
						if (protocol != 6 || item.Value > 255) throw new JError(5, "Invalid ISO15765 flow parameter");
                    }
					if (item.Key == 31 && item.Value > 127 && (item.Value < 241 || item.Value > 249)) throw new JError(5, "Invalid STmin");
					if (item.Key == 34 || item.Key == 35) {
						if (protocol != 6 || (item.Value != 65535 && item.Value > 255)) throw new JError(5, "Invalid ISO15765 transmit override");
                    }
					if (item.Key == 35 && item.Value != 65535 && item.Value > 127 && (item.Value < 241 || item.Value > 249)) throw new JError(5, "Invalid transmit STmin");
				}
			}
			// Timing keys are sent as one merged proposal of rate and both percentages, and only
			// with device transfer support and no active periodic messages.
			if (ioctl == 2 && values.Any(p => p.Key == 1 || p.Key == 23 || p.Key == 24)) {
				if (!deviceTransport || periodic.Count != 0) throw new JError(14, "Device timing configuration unavailable or periodic scheduling active");
				var proposed = new Dictionary<uint, uint>(config); foreach (var item in values) proposed[item.Key] = item.Value;
				var request = new byte[6]; KLineSession.Put(request, 0, proposed[1]); request[4] = (byte)proposed[23]; request[5] = (byte)proposed[24]; Native(28, request);
			}
			foreach (var item in values) {
				if (ioctl == 1) { w.Write(item.Key); w.Write(config[item.Key]); } else config[item.Key] = item.Value;
			}
			if (ioctl == 2 && deviceTransport) Native(20, new[] { (byte)config[3] });
			// Flow slots are reloaded so new values of settings 30 and 31 reach the device.
			if (ioctl == 2) foreach (var filter in filters) if (filter.Flow != null) ConfigureFlow(filter, true);
		}
	}
	internal override WireMessage FastInit(WireMessage m) { throw new JError(1, "FAST_INIT requires K-line"); }
	internal override uint StartPeriodic(WireMessage message, uint interval) {
		lock (gate) {
			Check(); Validate(message); if (interval < 5 || interval > 65535) throw new JError(11, "Periodic interval outside 5..65535ms");
			if (periodic.Count >= 10) throw new JError(12, "Periodic message limit");
			byte[] body = message.Data.Skip(4).ToArray();
			// ISO 15765 periodic messages must be single frames; the body becomes length byte then
			// data, or address byte, length and data with extended addressing, padded to 8 with
			// flag 0x40.
			if (protocol == 6) { int prefix = (message.Flags & 0x80) != 0 ? 1 : 0; if (body.Length - prefix > 7 - prefix) throw new JError(10, "Periodic ISO15765 requires a single frame"); body = prefix == 0 ? new[] { (byte)body.Length }.Concat(body).ToArray() : new[] { body[0], (byte)(body.Length - 1) }.Concat(body.Skip(1)).ToArray(); if ((message.Flags & 0x40) != 0) Array.Resize(ref body, 8); }
			int slot = Enumerable.Range(0, 10).First(i => !periodic.Values.Contains(i));
			// The device request holds slot, enable 1, device id, flags with 0x20000000 for ISO
			// 15765, the 4-byte identifier, the interval, the body length and the body.
			byte[] request = new byte[16 + body.Length]; request[0] = (byte)slot; request[1] = 1; request[2] = deviceId; KLineSession.Put(request, 3, (message.Flags & 0x180) | (protocol == 6 ? (uint)0x20000000 : 0)); Buffer.BlockCopy(message.Data, 0, request, 7, 4); KLineSession.Put(request, 11, interval); request[15] = (byte)body.Length; Buffer.BlockCopy(body, 0, request, 16, body.Length);
			Native(9, request);
			TraceDiagnostics();
			// Handles count up from 1 and are never reused; the slot is the lowest one not held by
			// another handle.
			uint result = nextPeriodic++; periodic.Add(result, slot); return result;
		}
	}
	/// <summary>
	/// Disables the device slot with enable byte 0 before forgetting the handle.
	/// </summary>
	internal override void StopPeriodic(uint id) { lock (gate) { Check(); int slot; if (!periodic.TryGetValue(id, out slot)) throw new JError(13, "Unknown periodic message"); Native(9, new[] { (byte)slot, (byte)0 }); periodic.Remove(id); } }
	/// <summary>
	/// ioctl 7 cancels sends, is allowed while busy and fails queued writes with 7; 8 clears device
	/// and local receive state; 10 removes all filters; 9 stops all periodic slots.
	/// </summary>
	internal override void Clear(uint ioctl) {
		lock (gate) {
			Check(); if (busy && ioctl != 7) throw new JError(14, "TX pending");
			if (ioctl == 7) {
				if (deviceTransport) Native(25);
				while (pending.Count != 0) { var p = pending.Dequeue(); p.Error = 7; p.Done.Set(); }
			} else if (ioctl == 8) { Native(7); lock (receiveGate) { received.Clear(); overflow = false; } assemblies.Clear(); }
			else if (ioctl == 10) { foreach (var filter in filters) if (filter.Flow != null) ConfigureFlow(filter, false); filters.Clear(); assemblies.Clear(); }
			else if (ioctl == 9) { foreach (var slot in periodic.Values) Native(9, new[] {(byte)slot, (byte)0}); periodic.Clear(); }
			else throw new JError(15, "Unsupported clear");
		}
	}
	/// <summary>
	/// Sets the flag and wakes both Read waiters and gate waiters so every loop sees it promptly.
	/// </summary>
	internal override void RequestStop() { stopping = true; WakeReaders(); lock (gate) Monitor.PulseAll(gate); }
	/// <summary>
	/// Stops the worker and, if the bridge is still ready, closes the device with command 3; a
	/// second call returns once closed is set, and a worker that does not stop within 5000 ms
	/// throws instead.
	/// </summary>
	public override void Dispose() {
		RequestStop();
		if (!worker.Wait(5000)) throw new DeviceWorkerStopException("CAN worker did not stop");
		lock (gate) { if (closed) return; if (bridge.IsReady) { TraceDiagnostics(); bridge.Command(3, new byte[0]); } closed = true; }
	}
}

/*
 * Runs one K-line channel over a device bridge, with all channel state behind a single lock. A
 * background Pump loop owns the hardware. It sends one queued frame at a time and otherwise polls
 * for received bytes. Decoded frames pass through the filters into a bounded queue, with
 * timestamps. Write only enqueues and waits on a per-send event; Read waits on the lock's pulses
 * for queued frames. Configuration, FastInit and FiveBaud call the bridge directly while holding
 * the lock, and they refuse to run while a send is queued or in flight. Any hardware or framing
 * failure stops the loop and fails every later call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

sealed class KLineSession:VehicleSession
{
    /// <summary>
    /// Guards every field below; Monitor.PulseAll on it wakes both the Pump loop and readers
    /// blocked in Read.
    /// </summary>
    readonly object gate=new object();
    /// <summary>
    /// Frames ready for Read, capped at 100 by Enqueue.
    /// </summary>
    readonly Queue<WireMessage> received=new Queue<WireMessage>();
    /// <summary>
    /// Sends waiting for Pump, capped at 100 by Write; each entry is completed exactly once by
    /// Pump, Clear, RequestStop or Dispose.
    /// </summary>
    readonly Queue<Send> pending=new Queue<Send>();
    /// <summary>
    /// Bytes carried between Decode calls until a whole length-prefixed frame has arrived.
    /// </summary>
    readonly List<byte> fragment=new List<byte>();
    readonly List<Filter> filters=new List<Filter>();
    readonly CylenorDeviceBridge bridge;
    readonly Action<string> trace;
    readonly Stopwatch clock=Stopwatch.StartNew();
    readonly Dictionary<uint,uint> config;
    readonly bool noChecksum;
    readonly Task worker;
    readonly uint id;
    readonly uint Protocol;
    /// <summary>
    /// failure is a nonzero status once the session has failed; busy is true only while Pump is
    /// transmitting.
    /// </summary>
    uint nextFilter=1; bool stopping,busy,overflow,closed; uint failure;
    internal override uint Id{get{return id;}}
    internal KLineSession(CylenorDeviceBridge bridge,uint id,uint flags,uint baud,Action<string> trace=null,uint protocol=4u)
    {
        // flags must contain 0x1000 and may add only 0x200, which turns off checksum handling for
        // the session.
        if((flags&~0x1200u)!=0||(flags&0x1000)==0)throw new JError(6u,"Only K-line initialization supported");
        if(protocol!=4u&&protocol!=3u)throw new JError(3u,"K-line protocol required");
        if(baud!=10400&&baud!=62500)throw new JError(25u,"Unsupported K-line data rate");
        Protocol=protocol;this.bridge=bridge;this.trace=trace;this.id=id;noChecksum=(flags&0x200)!=0;Trace("open flags="+flags.ToString("X")+" baud="+baud.ToString());
        // Keys 1 and 3 are the data rate and loopback, and keys 7, 9, 10 and 12 are the P1_MAX,
        // P2_MAX, P3_MIN and P4_MIN values named in Configuration; the remaining keys can only be
        // set to these values.
        config=new Dictionary<uint,uint>{{1,baud},{3,0},{7,20},{8,0},{9,50},{10,55},{11,5000},{12,5},{19,300},{20,25},{21,25},{22,0}};
        byte[] armMsg=new byte[8];Put(armMsg,0,baud);armMsg[4]=0x70;armMsg[5]=0x11;armMsg[6]=0xf1;
        // If arming or timing fails, command 3 is sent to undo the arm and the original error is
        // rethrown, so the worker is never started for a half-opened session.
        try{bridge.Command(2,armMsg);ApplyTiming(config);}
        catch{try{bridge.Command(3,new byte[0]);}catch{}throw;}
        worker=Task.Run(new Action(Pump));
    }
    /// <summary>
    /// Writes value as four big-endian bytes starting at index i.
    /// </summary>
    internal static void Put(byte[] b,int i,uint value)
    {
        b[i]=(byte)(value>>24);b[i+1]=(byte)(value>>16);b[i+2]=(byte)(value>>8);b[i+3]=(byte)value;
    }
    void Trace(string text)
    {
        if(trace!=null)
        {
            try{trace(text);}catch{}
        }
    }
    static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes.Take(64).ToArray()).Replace("-","")+" len="+bytes.Length.ToString();
    }
    /// <summary>
    /// Writes the low 16 bits of v big-endian; higher bits are dropped.
    /// </summary>
    static void Put16(byte[] b,int i,uint v)
    {b[i]=(byte)(v>>8);b[i+1]=(byte)v;}
    void Check()
    {
        // Reports the recorded failure status when there is one, or 8 for a plain stop.
        if(stopping||failure!=0)throw new JError(failure==0?8u:failure,"K-line session stopped");
    }
    void ApplyTiming(Dictionary<uint,uint> values)
    {
        // The capture window follows P1_MAX, but it is at least 3 when checksums are in use, and
        // P2_MAX is raised to at least 1. With the defaults the 8-byte block holds 20, 50, 5 and
        // 55 as four big-endian 16-bit values.
        uint nativeWindow=noChecksum?values[7u]:Math.Max(3u,values[7u]);
        byte[] timing=new byte[8];Put16(timing,0,nativeWindow);Put16(timing,2,Math.Max(1,values[9]));
        Trace("native capture window="+nativeWindow.ToString()+" requested P1_MAX="+values[7].ToString());
        Put16(timing,4,values[12]);Put16(timing,6,values[10]);bridge.Command(4,timing);
    }
    /// <summary>
    /// Microseconds since the session was created; the uint cast wraps after about 71.6 minutes
    /// (2^32 µs).
    /// </summary>
    uint Stamp(){return (uint)(clock.ElapsedTicks*1000000L/Stopwatch.Frequency);}
    void Enqueue(byte[] data,uint status=0)
    {
        // When the queue is full the new frame is dropped and overflow is set; the next Read
        // reports this as status 18 and clears it.
        if(received.Count>=100){overflow=true;return;}
        received.Enqueue(new WireMessage{Protocol=Protocol,Status=status,Flags=0,Timestamp=Stamp(),Data=data,Extra=(uint)data.Length});
        Monitor.PulseAll(gate);
    }
    /// <summary>
    /// A frame matches when it is at least as long as the mask and every masked bit equals the
    /// pattern. Any matching type-2 filter rejects the frame outright, and any matching type-1
    /// filter lets it pass. With no filters, nothing is accepted.
    /// </summary>
    bool Accepted(byte[] bytes)
    {
        bool pass=false;
        foreach(Filter filter in filters)
        {
            bool match=bytes.Length>=filter.Mask.Length;
            for(int i=0;match&&i<filter.Mask.Length;i++)
                match=(bytes[i]&filter.Mask[i])==(filter.Pattern[i]&filter.Mask[i]);
            if(match&&filter.Type==2u)return false;
            if(match&&filter.Type==1u)pass=true;
        }
        return pass;
    }
    void Decode(byte[] bytes)
    {
        if(bytes.Length!=0)
        {
            Trace("native RX "+Hex(bytes));
        }
        if(noChecksum)
        {
            // Without checksums each read is queued whole, with no framing.
            if(bytes.Length!=0&&Accepted(bytes))Enqueue((byte[])bytes.Clone());
            return;
        }
        // Protocol 3 treats each hardware read as one complete frame whose last byte is the 8-bit
        // sum of the others. The checksum is stripped before filtering. An exception here ends the
        // session through Pump's handlers.
        if(Protocol==3u)
        {
            if(bytes.Length==0)return;
            if(bytes.Length<4||bytes.Length>255)throw new JError(10u,"Invalid ISO9141 idle frame length");
            byte idleSum=0;
            foreach(byte value in bytes.Take(bytes.Length-1))idleSum+=value;
            if(idleSum!=bytes[bytes.Length-1])throw new JError(10u,"Invalid ISO9141 checksum");
            byte[] payload=bytes.Take(bytes.Length-1).ToArray();
            if(Accepted(payload))Enqueue(payload);
            return;
        }
        fragment.AddRange(bytes);
        while(fragment.Count>0)
        {
            // Any of the top two bits in the first byte means a 3-byte header; otherwise the
            // header is the single format byte.
            int header=(fragment[0]&0xc0)!=0?3:1;
            if(fragment.Count<header)return;
            // The low six bits give the payload length; zero means a separate length byte follows
            // the header. Example: 82 10 F1 3E 01 C2 gives header 3, length 2, total 6, and
            // 0x82+0x10+0xF1+0x3E+0x01 = 0x1C2, whose low byte C2 matches.
            int length=fragment[0]&0x3f;
            if(length==0)
            {
                if(fragment.Count<=header)return;
                length=fragment[header++];
            }
            // A zero length or a bad checksum marks the session failed with status 10 and leaves
            // the rest of the buffer undecoded; Pump then stops on its next check.
            if(length==0){failure=10u;Monitor.PulseAll(gate);return;}
            int total=header+length+(!noChecksum?1:0);
            if(fragment.Count<total)
            {
                // An incomplete frame waits for more bytes, but a buffer past 512 bytes is treated
                // as overflow.
                if(fragment.Count>512)throw new JError(18u,"KWP receive fragment overflow");
                return;
            }
            byte[] complete=fragment.Take(total).ToArray();fragment.RemoveRange(0,total);
            if(!noChecksum)
            {
                byte sum=0;for(int i=0;i<total-1;i++)sum+=complete[i];
                if(sum!=complete[total-1]){failure=10u;Monitor.PulseAll(gate);return;}
                Array.Resize(ref complete,total-1);
            }
            bool accepted=Accepted(complete);
            Trace("frame accepted="+accepted.ToString()+" "+Hex(complete));
            if(accepted)
                Enqueue(complete);
        }
        if(fragment.Count>512)
        {
            failure=18u;
            Monitor.PulseAll(gate);
        }
    }
    byte[] ToWire(WireMessage m)
    {
        // Rejects a foreign protocol, empty data, data that would not fit in 255 bytes once the
        // checksum is added, any TX flag except 0x40, and a nonzero status.
        if(m.Protocol!=Protocol||m.Data.Length==0||m.Data.Length>(noChecksum?0xff:0xfe)||(m.Flags&~0x40u)!=0||m.Status!=0)
            throw new JError(10u,"Invalid KWP data or unsupported TX flags");
        // The caller's array is cloned so that appending the checksum never changes it.
        byte[] data=(byte[])m.Data.Clone();
        if(!noChecksum)
        {
            byte sum=0;foreach(byte b in data)sum+=b;
            Array.Resize(ref data,data.Length+1);data[data.Length-1]=sum;
        }
        return data;
    }
    void Pump()
    {
        while(true)
        {
            lock(gate)
            {
                // Each pass either sends one queued frame or polls once for received bytes. It
                // then waits up to 1 ms on the lock, which releases it so Write, Read and the
                // other calls can run.
                if(stopping)break;
                try
                {
                    if(pending.Count>0)
                    {
                        Send send=pending.Dequeue();busy=true;
                        try
                        {
                            Trace("TX "+Hex(send.Data));
                            // Bytes returned by the transmit command go through the same decoding
                            // as polled bytes.
                            Decode(bridge.Command(10,send.Data));
                            // With loopback on, the sent frame without its checksum is queued with
                            // status 1 as an echo.
                            if(config[3]!=0)
                            {
                                byte[] echo=(byte[])send.Data.Clone();
                                if(!noChecksum)Array.Resize(ref echo,echo.Length-1);
                                Enqueue(echo,1);
                            }
                        }
                        catch(DeviceBridgeException ex){Trace("TX error "+ex.Message);send.Result=(uint)ex.Status;failure=send.Result;}
                        catch(Exception ex){Trace("TX error "+ex.Message);send.Result=8u;failure=8u;}
                        finally{busy=false;send.Done.Set();Monitor.PulseAll(gate);}
                    }
                    else
                    {
                        try{Decode(bridge.Command(9,new byte[0]));}
                        catch(DeviceBridgeException ex)
                        {
                            // A status-9 poll error just means no data arrived this time; any
                            // other bridge error ends the loop.
                            if(ex.Status!=BridgeStatus.DeviceTimeout)throw;
                        }
                    }
                }
                catch(DeviceBridgeException ex){failure=(uint)ex.Status;}
                catch{failure=8u;}
                if(failure!=0)
                {
                    // On failure every queued send is completed with the failure status, so no
                    // writer waits past its own timeout.
                    stopping=true;while(pending.Count>0){Send s=pending.Dequeue();s.Result=failure;s.Done.Set();}Monitor.PulseAll(gate);break;
                }
                Monitor.Wait(gate,1);
            }
        }
    }
    internal override void Write(WireMessage message,uint timeout)
    {
        // The frame is built outside the lock, so invalid data is rejected before the session
        // state is even checked.
        Send send=new Send{Data=ToWire(message)};
        lock(gate)
        {
            Check();
            if(pending.Count>=100)throw new JError(17u,"TX queue full");
            pending.Enqueue(send);Monitor.PulseAll(gate);
        }
        // A zero timeout returns as soon as the frame is queued; any error is then seen only
        // through later calls.
        if(timeout==0)return;
        // The wait is capped at 2000 ms. A timeout does not remove the send, so Pump may still
        // transmit it afterwards.
        if(!send.Done.Wait((int)Math.Min(timeout,2000u)))throw new JError(9u,"TX deadline; transaction result uncertain, do not retry automatically");
        if(send.Result!=0)throw new JError(send.Result,"TX failed");
    }
    internal override uint Read(uint wanted,uint timeout,BinaryWriter w)
    {
        // Returns a status code and writes the count followed by each message. A wanted count of 0
        // returns at once with status 0.
        List<WireMessage> messages=new List<WireMessage>();Stopwatch wait=Stopwatch.StartNew();uint status=0;
        lock(gate)
        {
            while(true)
            {
                while(received.Count>0&&messages.Count<wanted)messages.Add(received.Dequeue());
                if(messages.Count==wanted)break;
                if(stopping){status=failure==0?8u:failure;break;}
                int remain=(int)timeout-(int)wait.ElapsedMilliseconds;
                // With timeout 0, an empty result is status 16 and a partial one is 0. Otherwise
                // running out of time is 9; for example, wanted 3 with one frame after 100 ms
                // writes one message and returns 9.
                if(remain<=0){status=timeout==0?(messages.Count==0?16u:0u):9u;break;}
                Monitor.Wait(gate,remain);
            }
            if(overflow){overflow=false;status=18u;}
            // A pending overflow takes precedence, and a recorded failure replaces a plain
            // success.
            if(failure!=0&&status==0)status=failure;
        }
        Trace("read count="+messages.Count.ToString()+" timeout="+timeout.ToString()+" status="+status.ToString());
        w.Write((uint)messages.Count);foreach(WireMessage message in messages)message.Write(w);
        return status;
    }
    internal override void Configuration(BinaryReader r,BinaryWriter w,uint ioctl)
    {
        // ioctl 1 reads the listed values; any other ioctl validates and applies them.
        uint count=r.ReadUInt32();if(count>64)throw new JError(12u,"Too many settings");
        List<KeyValuePair<uint,uint>> items=new List<KeyValuePair<uint,uint>>();
        for(uint i=0;i<count;i++)items.Add(new KeyValuePair<uint,uint>(r.ReadUInt32(),r.ReadUInt32()));
        lock(gate)
        {
            Check();
            // Changes are staged on a copy and committed only after the hardware accepts them, so
            // a rejected item leaves the settings untouched.
            Dictionary<uint,uint> proposed=new Dictionary<uint,uint>(config);
            foreach(KeyValuePair<uint,uint> item in items)
            {
                if(!proposed.ContainsKey(item.Key))throw new JError(5u,"Unsupported config parameter");
                if(ioctl==1u){w.Write(item.Key);w.Write(config[item.Key]);}
                else
                {
                    switch(item.Key)
                    {
                        case 1:if(item.Value!=10400u&&item.Value!=62500u)throw new JError(25u,"Unsupported rate");break;
                        case 3:if(item.Value>1)throw new JError(5u,"Invalid loopback");break;
                        case 7:if(item.Value<1u||item.Value>200u)throw new JError(5u,"P1_MAX out of range");break;
                        case 9:if(item.Value<1u||item.Value>1000u)throw new JError(5u,"P2_MAX out of range");break;
                        case 10:if(item.Value>1000u)throw new JError(5u,"P3_MIN out of range");break;
                        case 12:if(item.Value>200u)throw new JError(5u,"P4_MIN out of range");break;
                        default:if(item.Value!=config[item.Key])throw new JError(1u,"Config parameter cannot be changed in this version");break;
                    }
                    proposed[item.Key]=item.Value;Trace("config "+item.Key.ToString()+"="+item.Value.ToString());
                }
            }
            if(ioctl==1u)return;
            // Settings cannot change while a frame is in flight or queued, because Pump sends
            // frames using the current hardware state.
            if(busy||pending.Count>0)throw new JError(14u,"TX pending while changing configuration");
            try
            {
                if(proposed[1]!=config[1])
                {
                    byte[] baud=new byte[4];Put(baud,0,proposed[1]);
                    bridge.Command(7,baud);
                    // Bytes buffered at the old rate cannot be framed correctly after the change,
                    // so they are dropped.
                    if(fragment.Count>0)Trace("rate change discards old partial RX "+Hex(fragment.ToArray()));
                    fragment.Clear();
                }
                ApplyTiming(proposed);
            }
            catch{failure=7u;stopping=true;Monitor.PulseAll(gate);throw;}
            config.Clear();foreach(KeyValuePair<uint,uint> item in proposed)config.Add(item.Key,item.Value);
        }
    }
    internal override WireMessage FastInit(WireMessage input)
    {
        lock(gate)
        {
            Check();if(busy||pending.Count!=0)throw new JError(14u,"TX pending");
            // The request is framed like a normal send, including the checksum; the reply is
            // checked and stripped the same way.
            byte[] response=bridge.Command(8,ToWire(input));
            Trace("FAST_INIT TX "+Hex(input.Data)+" RX "+Hex(response));
            if(response.Length==0)throw new JError(9u,"No FAST_INIT response");
            byte sum=0;if(!noChecksum)
            {
                foreach(byte b in response.Take(response.Length-1))sum+=b;
                if(response.Length<2||sum!=response[response.Length-1])throw new JError(10u,"Invalid FAST_INIT checksum");
                Array.Resize(ref response,response.Length-1);
            }
            // Partial bytes from before the wake-up would misframe later traffic, so they are
            // dropped.
            if(fragment.Count>0)Trace("FAST_INIT discards previous partial RX "+Hex(fragment.ToArray()));
            fragment.Clear();
            return new WireMessage{Protocol=Protocol,Data=response,Extra=(uint)response.Length,Timestamp=Stamp()};
        }
    }
    internal override uint AddFilter(uint type,WireMessage mask,WireMessage pattern)
    {
        lock(gate)
        {
            // At most 10 filters; IDs start at 1 and are never reused.
            Check();if(filters.Count>=10)throw new JError(12u,"Filter limit reached");
            if((type!=1u&&type!=2u)||mask.Protocol!=Protocol||pattern.Protocol!=Protocol||mask.Data.Length!=pattern.Data.Length)throw new JError(10u,"Invalid filter");
            if(nextFilter==uint.MaxValue)throw new JError(12u,"Filter ID exhausted");
            // Mask and pattern keep the caller's arrays without copying them.
            Filter filter=new Filter{Id=nextFilter++,Type=type,Mask=mask.Data,Pattern=pattern.Data};
            filters.Add(filter);return filter.Id;
        }
    }
    internal override void RemoveFilter(uint id)
    {
        lock(gate){Check();if(filters.RemoveAll(f=>f.Id==id)==0)throw new JError(22u,"Unknown filter");}
    }
    internal override void Clear(uint ioctl)
    {
        lock(gate)
        {
            Check();
            // 7 fails queued sends with status 7, and 8 drains hardware RX before clearing the
            // buffers. 10 removes all filters, and 9 is accepted without doing anything.
            if(ioctl==7u)
            {
                while(pending.Count>0){Send s=pending.Dequeue();s.Result=7u;s.Done.Set();}
            }
            else if(ioctl==8u)
            {
                bool confirmed=false;
                // Polls up to 16 times until a read returns nothing or reports status 9; only then
                // are the local RX buffers cleared.
                for(int i=0;i<16;i++)
                {
                    try
                    {
                        if(bridge.Command(9,new byte[0]).Length==0){confirmed=true;break;}
                    }
                    catch(DeviceBridgeException ex)
                    {
                        if(ex.Status!=BridgeStatus.DeviceTimeout)throw;
                        confirmed=true;
                        break;
                    }
                }
                if(!confirmed)throw new JError(7u,"RX remains busy; clear not completed");
                received.Clear();fragment.Clear();overflow=false;
            }
            else if(ioctl==10u)filters.Clear();
            else if(ioctl!=9u)throw new JError(15u,"Unsupported clear");
        }
    }
    internal override byte[] FiveBaud(byte address)
    {
        lock(gate)
        {
            Check();
            if(busy||pending.Count>0)throw new JError(14u,"TX pending");
            byte[] response=bridge.Command(14,new byte[]{0x06,address});
            // Only a 2-byte keyword reply is accepted; earlier RX data is then discarded.
            if(response.Length!=2)throw new JError(7u,"Invalid five-baud keyword response");
            fragment.Clear();received.Clear();
            return response;
        }
    }
    internal override void RequestStop()
    {
        // Marks the session stopped and fails queued sends with status 8 without waiting for the
        // worker; Dispose does the full shutdown.
        lock(gate){stopping=true;Monitor.PulseAll(gate);while(pending.Count>0){Send s=pending.Dequeue();s.Result=8u;s.Done.Set();}}
    }
    public override void Dispose()
    {
        // closed is set only after a successful shutdown, so Dispose can be called again after a
        // worker timeout.
        lock(gate){if(closed)return;stopping=true;Monitor.PulseAll(gate);while(pending.Count>0){Send s=pending.Dequeue();s.Result=8u;s.Done.Set();}}
        // The 2500 ms wait exceeds Write's 2000 ms cap, so a send in progress has time to finish.
        if(!worker.Wait(2500))throw new DeviceWorkerStopException("Device worker did not stop; retain exclusive lease");
        if(bridge.IsReady)bridge.Command(3,new byte[0]);
        lock(gate)closed=true;
    }
    sealed class Filter{internal uint Id,Type;internal byte[] Mask,Pattern;}
    /// <summary>
    /// Done is set once the final Result is stored, so a waiter reads the settled value.
    /// </summary>
    sealed class Send{internal byte[] Data;internal uint Result;internal readonly ManualResetEventSlim Done=new ManualResetEventSlim();}
}
/// <summary>
/// Base for channel sessions; optional operations default to throwing a JError with the status that
/// says they are unavailable on the channel.
/// </summary>
abstract class VehicleSession:IDisposable
{
    internal abstract uint Id{get;}
    internal abstract void Write(WireMessage message,uint timeout);
    internal abstract uint Read(uint count,uint timeout,BinaryWriter writer);
    internal abstract void Configuration(BinaryReader reader,BinaryWriter writer,uint ioctl);
    internal abstract WireMessage FastInit(WireMessage input);
    internal abstract uint AddFilter(uint type,WireMessage mask,WireMessage pattern);
    internal abstract void RemoveFilter(uint id);
    internal abstract void Clear(uint ioctl);
    internal virtual byte[] FiveBaud(byte address)
    {throw new JError(1u,"Five-baud initialization is not supported on this channel");}
    internal virtual uint AddFlowFilter(WireMessage mask,WireMessage pattern,WireMessage flow)
    {throw new JError(1u,"Flow control filter requires ISO15765");}
    internal virtual uint StartPeriodic(WireMessage message,uint interval)
    {throw new JError(1u,"Periodic scheduling is not supported on this channel");}
    internal virtual void StopPeriodic(uint id)
    {throw new JError(13u,"Unknown periodic message");}
    internal virtual byte[] Diagnostics()
    {throw new JError(1u,"Diagnostics not available on this channel");}
    internal abstract void RequestStop();
    public abstract void Dispose();
}

/*
 * Wraps a single-instance named pipe server so that accepting a client, reading fixed-length
 * frames and writing replies can all be aborted through one shared cancellation source. Stop
 * cancels any pending wait, read or write and disposes the pipe. Dispose calls Stop before
 * releasing the source.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

internal sealed class CancelablePipeConnection : IDisposable
{
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private int stopped;

    internal CancelablePipeConnection(String name)
    {
        var security = new PipeSecurity();
        // Drops inherited rules so that the only entry is the one added next, which grants full
        // control to the current Windows user.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // Allows one instance, so another server with this name cannot be created while this one
        // exists.
        this.pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 65536, 65536, security);
    }

    internal Task AcceptAsync()
    {
        return this.pipe.WaitForConnectionAsync(this.stop.Token);
    }

    /// <summary>
    /// Loops until exactly length bytes arrive, because one ReadAsync may return fewer. Lengths
    /// outside 0 to 8192 are rejected before any buffer is allocated, and zero returns an empty
    /// array without reading.
    /// </summary>
    internal async Task<byte[]> ReadExactAsync(Int32 length)
    {
        if (length < 0 || length > 8192) {
            throw new InvalidDataException("Pipe frame length exceeds limit");
        }

        var data = new byte[length];
        var offset = 0;
        while (offset < data.Length) {
            var read = await this.pipe.ReadAsync(data, offset, data.Length - offset,
                this.stop.Token).ConfigureAwait(false);
            // A zero-byte read means the client closed the pipe partway through a frame.
            if (read == 0) {
                throw new EndOfStreamException("Incomplete J2534 request");
            }

            offset += read;
        }

        return data;
    }

    internal async Task WriteAsync(Byte[] data)
    {
        await this.pipe.WriteAsync(data, 0, data.Length, this.stop.Token).ConfigureAwait(false);
        await this.pipe.FlushAsync(this.stop.Token).ConfigureAwait(false);
    }

    internal void Stop()
    {
        // The exchange lets only the first caller cancel and dispose, so repeated or concurrent
        // calls to Stop and Dispose do nothing more.
        if (Interlocked.Exchange(ref this.stopped, 1) != 0) {
            return;
        }

        this.stop.Cancel();
        this.pipe.Dispose();
    }

    public void Dispose()
    {
        this.Stop();
        this.stop.Dispose();
    }
}

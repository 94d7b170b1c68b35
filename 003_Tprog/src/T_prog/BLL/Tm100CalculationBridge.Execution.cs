using System;
using System.Runtime.InteropServices;

namespace T_prog.BLL
{
    internal static partial class Tm100CalculationBridge
    {
        internal sealed partial class Session : IDisposable
        {
            /// <summary>
            /// Queues one request; the caller that finds the session idle runs the queue in order,
            /// the others wait for their own job. Null when the session is closed, on another
            /// device, or the job failed.
            /// </summary>
            internal byte[] Run(ushort id, byte[] input, int capacity)
            {
                Job job = new Job { Id = id, Input = input, Capacity = capacity };
                bool runQueue;
                lock (pending)
                {
                    if (closed || !sameDevice())
                        return null;
                    pending.Enqueue(job);
                    runQueue = !busy;
                    busy = true;
                }
                if (runQueue)
                {
                    while (true)
                    {
                        Job next;
                        lock (pending)
                        {
                            if (pending.Count == 0)
                            {
                                busy = false;
                                break;
                            }
                            next = pending.Dequeue();
                        }
                        try
                        {
                            next.Completion.TrySetResult(execute(next.Id, next.Input, next.Capacity));
                        }
                        catch (Exception ex)
                        {
                            next.Completion.TrySetException(ex);
                        }
                    }
                }
                try
                {
                    return job.Completion.Task.Result;
                }
                catch (AggregateException)
                {
                    return null;
                }
            }

            public void Dispose()
            {
                Job[] left;
                lock (pending)
                {
                    if (closed)
                        return;
                    closed = true;
                    left = pending.ToArray();
                    pending.Clear();
                }
                foreach (Job job in left)
                    job.Completion.TrySetException(new ObjectDisposedException(nameof(Session)));
            }
        }

        /// <summary>
        /// Called by funRFID.dll: copies the input, runs it through the current session and copies
        /// the answer into output. 0 on success, -1 when there is no session or the answer does not fit.
        /// </summary>
        private static int Excute(ushort id, IntPtr input, int length, IntPtr output, int capacity, out int actual)
        {
            actual = 0;
            Session session;
            lock (Gate)
                session = current;
            if (session == null)
                return -1;
            byte[] data = new byte[Math.Max(length, 0)];
            if (data.Length > 0)
                Marshal.Copy(input, data, 0, data.Length);
            byte[] result = session.Run(id, data, capacity);
            if (result == null || result.Length > capacity)
                return -1;
            if (result.Length > 0)
                Marshal.Copy(result, 0, output, result.Length);
            actual = result.Length;
            return 0;
        }
    }
}

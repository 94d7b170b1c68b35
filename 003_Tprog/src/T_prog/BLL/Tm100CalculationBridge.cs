/*
 * Bridges a calculation callback between funRFID.dll and managed code. A Cdecl delegate type
 * matches the native signature. Job carries one request with its input and capacity, and Session
 * queues jobs under busy and closed flags tied to the creating thread. Static state behind Gate
 * holds the current session and a requested flag.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using T_prog.Config;
using T_prog.DAL;

namespace T_prog.BLL
{
    internal static partial class Tm100CalculationBridge
    {
        internal sealed class Job
        {
            internal ushort Id;
            internal byte[] Input;
            internal int Capacity;
            internal int Cancelled;
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever
            /// thread sets the result.
            /// </summary>
            internal readonly TaskCompletionSource<byte[]> Completion = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal sealed partial class Session : IDisposable
        {
            private readonly Queue<Job> pending = new Queue<Job>();
            /// <summary>
            /// Captured once when the session is constructed, so it records the creating thread,
            /// not a later caller.
            /// </summary>
            internal readonly int ownerThread = Environment.CurrentManagedThreadId;
            private readonly Func<bool> sameDevice;
            private readonly Func<ushort, byte[], int, byte[]> execute;
            private bool closed;
            private bool busy;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int CalculationCallback(ushort id, IntPtr input, int length, IntPtr output, int capacity, out int actual);

        /// <summary>
        /// The static field keeps this delegate reachable; a delegate handed to native code as a
        /// function pointer must not be collected while native code can still call it.
        /// </summary>
        private static readonly CalculationCallback CallbackRoot = Excute;
        private static readonly object Gate = new object();
        private static Session current;
        private static bool requested;

        [DllImport("funRFID.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        private static extern int SetTm100CalculationCallback(CalculationCallback callback);

        [DllImport("funRFID.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
        private static extern int runAppKeyMaker(int type);
    }
}

/*
 * Disposes the port when one is set; a null port is skipped.
 */
using System;

namespace T_prog.AcmRecovery
{
    internal sealed partial class N32InstallTransport : IDisposable
    {
        public void Dispose()
        {
            port?.Dispose();
        }
    }
}

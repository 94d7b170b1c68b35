/*
 * Disposes the reader and then the file stream under the I/O lock; later calls return at once.
 */
using System;

namespace T_prog.DAL
{
    public partial class ResourcePack : IDisposable
    {
        public void Dispose()
        {
            lock (_ioLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _reader?.Dispose();
                _fileStream?.Dispose();
            }
        }
    }
}

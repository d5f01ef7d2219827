using System;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace IxmeZo.Mseries.QtCreator
{
    /// <summary>
    /// File calls of the media files: CreateFileW opens through the framework's own file API; the
    /// StorNext real-time I/O control is a device call of the SAN file system, a no-op here.
    /// </summary>
    public static class FileMethods
    {
        public enum EIoCvfsControlCode : uint { F_ENABLERTIO = 0x00090000 }

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;

        /// <summary>
        /// Opens fileName with the CreateFile access, share and creation values. A file that can't be
        /// opened gives an invalid handle, as CreateFile does.
        /// </summary>
        public static SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            FileAccess access = (desiredAccess & GENERIC_WRITE) != 0 ?
                ((desiredAccess & GENERIC_READ) != 0 ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
            FileMode mode;
            switch (creationDisposition)
            {
                case 1: mode = FileMode.CreateNew; break;
                case 2: mode = FileMode.Create; break;
                case 4: mode = FileMode.OpenOrCreate; break;
                case 5: mode = FileMode.Truncate; break;
                default: mode = FileMode.Open; break;
            }
            try
            {
                FileStream fs = new FileStream(fileName, mode, access, (FileShare)(shareMode & 3));
                // the handle outlives this stream and owns the file, as CreateFile's does: closing
                // it closes the file
                GC.SuppressFinalize(fs);
                return new SafeFileHandle(fs.SafeFileHandle.DangerousGetHandle(), true);
            }
            catch (Exception)
            {
                return new SafeFileHandle(new IntPtr(-1), false);
            }
        }

        public static bool DeviceIoControl(SafeFileHandle handle, EIoCvfsControlCode code, IntPtr inBuffer,
            int inBufferSize, IntPtr outBuffer, int outBufferSize, ref int bytesReturned, ref NativeOverlapped overlapped)
        {
            bytesReturned = 0;
            return false;
        }

        /// <summary>
        /// Puts an open file into real-time I/O mode on the SAN file system.
        /// </summary>
        public static bool RealTimeIO(SafeFileHandle handle)
        {
            int bytesReturned = 0;
            NativeOverlapped overlapped = new NativeOverlapped();
            return DeviceIoControl(handle, EIoCvfsControlCode.F_ENABLERTIO, IntPtr.Zero, 0, IntPtr.Zero, 0,
                ref bytesReturned, ref overlapped);
        }
    }
}

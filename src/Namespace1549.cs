using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SeltaVik
{
    /// <summary>
    /// The Windows identity of a directory for the player-namespace case: volume serial, file
    /// index and the final path the handle resolves to.
    /// </summary>
    internal static class Namespace1549
    {
        const uint ShareAll = 7, OpenExisting = 3, BackupSemantics = 0x02000000;
        [StructLayout(LayoutKind.Sequential)]
        struct FileInformation
        {
            public uint attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME created, accessed, written;
            public uint volumeSerial, sizeHigh, sizeLow, links, indexHigh, indexLow;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint size, uint flags);

        /// <summary>
        /// On success target is the final path (extended-length form) and resolved repeats it. On
        /// failure the identity values are 0, target is empty and resolved gives the reason.
        /// </summary>
        internal static bool Identify(string path, out ulong device, out ulong fileLow, out ulong fileHigh, out string target, out string resolved)
        {
            device = fileLow = fileHigh = 0; target = "";
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) { resolved = "Windows file identity unavailable on this platform"; return false; }
            // No access rights are asked for; backup semantics lets a directory be opened.
            using (SafeFileHandle handle = CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid) { resolved = "open failed, error " + Marshal.GetLastWin32Error(); return false; }
                if (!GetFileInformationByHandle(handle, out FileInformation information)) { resolved = "identity failed, error " + Marshal.GetLastWin32Error(); return false; }
                var final = new StringBuilder(32768);
                uint length = GetFinalPathNameByHandleW(handle, final, (uint)final.Capacity, 0);
                if (length == 0 || length >= final.Capacity) { resolved = "final path failed, error " + Marshal.GetLastWin32Error(); return false; }
                device = information.volumeSerial; fileLow = information.indexLow; fileHigh = information.indexHigh;
                target = resolved = final.ToString();
                return true;
            }
        }
    }
}

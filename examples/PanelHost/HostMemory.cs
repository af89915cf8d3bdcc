using System;
using System.Runtime.InteropServices;

namespace PanelHost
{
    /// <summary>
    /// Memory as the 32-bit native panel host hands it out: every block lies below 2 GiB, so its
    /// address fits the int parameters of the interop functions.
    /// </summary>
    public static class HostMemory
    {
        const int PROT_READ = 1, PROT_WRITE = 2, MAP_PRIVATE = 2, MAP_32BIT = 0x40, MAP_ANONYMOUS = 0x20;

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        /// <summary>Allocates size zeroed bytes below 2 GiB.</summary>
        public static IntPtr Alloc(int size)
        {
            if (IntPtr.Size == 4 || Environment.OSVersion.Platform != PlatformID.Unix)
                return Marshal.AllocHGlobal(size);
            IntPtr p = mmap(IntPtr.Zero, (UIntPtr)(uint)Math.Max(size, 1), PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, IntPtr.Zero);
            if (p == new IntPtr(-1))
                throw new OutOfMemoryException("mmap failed: " + Marshal.GetLastWin32Error());
            return p;
        }

        /// <summary>Copies bytes into a new block of host memory.</summary>
        public static IntPtr Copy(byte[] data)
        {
            IntPtr p = Alloc(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            return p;
        }
    }
}

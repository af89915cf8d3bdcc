using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PanelHost
{
    /// <summary>
    /// Memory as the 32-bit native panel host hands it out: every block lies below 2 GiB, so its
    /// address fits the int parameters of the interop functions.
    /// </summary>
    public static class HostMemory
    {
        const int PROT_READ = 1, PROT_WRITE = 2, MAP_PRIVATE = 2, MAP_ANONYMOUS = 0x20;

        // Where the next block is asked for: a hint below 2 GiB that moves on with each block
        // (MAP_32BIT is x86-64 only; on arm64 mmap would ignore it and map high).
        static long nextHint = 0x10000000;

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        /// <summary>Allocates size zeroed bytes below 2 GiB.</summary>
        public static IntPtr Alloc(int size)
        {
            if (IntPtr.Size == 4 || Environment.OSVersion.Platform != PlatformID.Unix)
                return Marshal.AllocHGlobal(size);
            long length = (Math.Max(size, 1) + 4095L) & ~4095L;
            long hint = Interlocked.Add(ref nextHint, length) - length;
            IntPtr p = mmap(new IntPtr(hint), (UIntPtr)(ulong)length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, IntPtr.Zero);
            if (p == new IntPtr(-1))
                throw new OutOfMemoryException("mmap failed: " + Marshal.GetLastWin32Error());
            if (p.ToInt64() + length > 0x80000000L)
                throw new OutOfMemoryException("mmap returned a block above 2 GiB: 0x" + p.ToInt64().ToString("X"));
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

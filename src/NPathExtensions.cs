/*
 * Resolves symbolic links on non-Windows systems through libc readlink and realpath, decoding
 * UTF-8 from a fixed 4096-byte buffer. On Windows both helpers return the path as given, except
 * that RealPath first makes it absolute.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using NiceIO;

namespace Pram
{
    public static partial class NPathExtensions
    {
        [DllImport("libc", EntryPoint = "readlink")]
        private static extern IntPtr readlink([In] [MarshalAs(UnmanagedType.LPUTF8Str)]string pathname,
            [Out] byte[] buf, nuint bufsiz);

        [DllImport("libc", EntryPoint = "realpath")]
        private static extern IntPtr realpath([In] [MarshalAs(UnmanagedType.LPUTF8Str)]string path, [Out] byte[] buf);
        
        public static NPath ReadLink(this NPath path)
        {
            if (OperatingSystem.IsWindows())
                return path;

            var buffer = new byte[4096];
            long count = (long)readlink(path.ToString()!, buffer, (nuint)buffer.Length);
            // readlink writes no terminating zero, so its count bounds the string; -1 on failure
            // gives null.
            return count >= 0 ? Encoding.UTF8.GetString(buffer, 0, (int)count) : null;
        }
        
        public static NPath RealPath(this NPath path)
        {
            path = path.MakeAbsolute();

            if (OperatingSystem.IsWindows())
                return path;

            var buffer = new byte[4096];
            var realpath = NPathExtensions.realpath(path.ToString()!, buffer);
            // realpath returns null on failure; on success it writes a zero-terminated string,
            // whose length is found by searching for the first zero byte.
            if (realpath != IntPtr.Zero)
                return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));

            return path;
        }
    }
}

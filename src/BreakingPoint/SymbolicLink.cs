using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BreakingPoint
{
    public static class SymbolicLink
    {
        private const int SYMBOLIC_LINK_FLAG_DIRECTORY = 1;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

        // Mono has no kernel32 on Linux; there the C library makes the same link.
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkpath);

        /// <summary>
        /// Makes link a folder symbolic link to target, throwing the Win32 error when that fails.
        /// </summary>
        public static void CreateDirectoryLink(string link, string target)
        {
            bool created;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                created = symlink(target, link) == 0;
            else
                created = CreateSymbolicLink(link, target, SYMBOLIC_LINK_FLAG_DIRECTORY);
            if (!created)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}

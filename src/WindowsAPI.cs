/*
 * Declares Kernel32 bindings for LoadLibraryEx and FreeLibrary, the LOAD_LIBRARY_AS_DATAFILE flag,
 * and ThrowLastError, whose parameterless Win32Exception reads the error code that SetLastError =
 * true preserves.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace TrophyHunter2
{
    class WindowsAPI
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LoadLibraryEx(string strFileName, IntPtr hFile, UInt32 ulFlags);

        public static readonly UInt32 LOAD_LIBRARY_AS_DATAFILE = 0x00000002;

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern Boolean FreeLibrary(IntPtr hModule);

        public static void ThrowLastError()
        {
            throw new Win32Exception();
        }
    }
}

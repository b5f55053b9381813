/*
 * Declares the kernel32 entry points used for process setup, namely HeapSetInformation with the
 * values of its information class and SetErrorMode, plus a Windows-version test that forwards to
 * OperatingSystem.IsWindowsVersionAtLeast.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Performance.Analyzer.Win32
{
    internal static class NativeEnums
    {
        internal enum HEAP_INFORMATION_CLASS
        {
            HeapCompatibilityInformation = 0,
            HeapEnableTerminationOnCorruption = 1,
        }
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets a failed call's code be read afterwards with
        /// Marshal.GetLastWin32Error. The return value is marshalled from the four-byte Win32 BOOL.
        /// </summary>
        [DllImport( "kernel32.dll", SetLastError = true )]
        [return: MarshalAs( UnmanagedType.Bool )]
        internal static extern bool HeapSetInformation(
            IntPtr heapHandle,
            NativeEnums.HEAP_INFORMATION_CLASS heapInformationClass,
            IntPtr heapInformation,
            UIntPtr heapInformationLength );

        [DllImport( "kernel32.dll" )]
        internal static extern uint SetErrorMode( uint mode );
    }

    internal static class NativeUtils
    {
        internal static bool CheckWindowsVersion( int major, int minor, int build ) =>
            OperatingSystem.IsWindowsVersionAtLeast( major, minor, build );
    }
}

using System.Runtime.InteropServices;

namespace LandaRia
{
    /// <summary>
    /// Windows only: reads the product type of the running Windows.
    /// </summary>
    internal static class OSVersionHelper
    {
        private const byte VER_NT_WORKSTATION = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        public static bool IsWindowsServer
        {
            get
            {
                // dwOSVersionInfoSize must hold the marshaled size of the structure before the
                // call. Otherwise the call fails.
                OSVERSIONINFOEX Info = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf<OSVERSIONINFOEX>() };
                // A failure throws with the error code the call left, which SetLastError = true
                // keeps for GetLastWin32Error.
                if (!GetVersionEx(ref Info))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // Every product type other than workstation counts as a server, including a domain
                // controller.
                return Info.wProductType != VER_NT_WORKSTATION;
            }
        }
    }
}

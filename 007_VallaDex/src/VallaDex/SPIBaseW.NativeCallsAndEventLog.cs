using LandaRia;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

// THIS SOURCE HAS BEEN PORTED TO C# FROM THE SPISTDBASEWW.BAS VB6 WINDOWS SPECIFIC SOURCE FILE

// All platform specific code should be in this file. If a module imports platform specific code outside
// of the platform exclusive code, then that module is not portable. At a minimum, these items will
// have to be ported to a native platform library:
//   - Subroutine and function definitions that externally call OS specific code (e.g. SleepHighRes).


namespace VallaDex
{

    public partial class SPIBaseW
    {
        /// <summary>
        /// This is the event source name for SPI_LogEvent. When it is empty or whitespace, the next
        /// call fills it with the program name, and that value is then kept.
        /// </summary>
        public string SPI_LogEventAppName { get; set; } = "";

        #region INTERFACE SUBROUTINES AND FUNCTIONS

        //****************************************************
        // Public Interface Sleeps

        // Pause a number of milliseconds and simply resume
        [DllImport("Kernel32.dll", EntryPoint = "SleepEx", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int SleepEx(int Milliseconds, bool Alertable);

        /// <summary>
        /// CharSet.Auto resolves to the wide entry point on Windows NT systems, which matches the
        /// Unicode layout of OSVERSIONINFOEX.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetVersionEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX VerInfo);

        // This subroutine returns the UNC path to a standalone PC drive share
        // NOTE: Through mapping, drives can be multiply mapped. Paths that specify different
        // strings for the same drive may resolve using the same UNC path.
        [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern int WNetGetConnection(string lpszLocalName, IntPtr ptrRemoteName, ref int cbRemoteName);

        /// <summary>
        /// RtlMoveMemory copies like memmove, so source and destination may overlap. Length is in
        /// bytes.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlMoveMemory", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern void CopyMemory(IntPtr DestinationAddr, IntPtr Source, int Length);

        /// <summary>
        /// The string is marshaled to a temporary null-terminated UTF-16 copy for the call, and
        /// Length bytes are copied from that copy. Callers pass a byte count that includes the
        /// 2-byte terminator.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlMoveMemory", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern void CopyMemoryString(IntPtr DestinationAddr, [MarshalAs(UnmanagedType.LPWStr)] string Source, int Length);

        /// <summary>
        /// Fills NumBytes bytes with zero. It clears new guarded blocks and wipes a block together
        /// with its markers before release.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "RtlZeroMemory", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern void ZeroMemory(IntPtr ptrDest, int NumBytes);

        #endregion // INTERFACE SUBROUTINES AND FUNCTIONS

        #region ANY CODE YOU WANT IN A HIDDEN REGION OR IN AN AREA HIDDEN DURING UPGRADES

        // ********************************************
        // Clock Subroutines and Functions

        // Returns the tick count for the operating system.
        // Note: If the system has been running continuously for 49.7 days, the counter will rollover to 0.
        [DllImport("kernel32", EntryPoint = "GetTickCount", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int GetTickCount();

        /// <summary>
        /// Returns nonzero on success. HighResTimer ignores this result once the frequency query
        /// has succeeded.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "QueryPerformanceCounter", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int QueryPerformanceCounter(ref long PerformanceCount);

        /// <summary>
        /// A nonzero return makes HighResTimer use the performance counter for the rest of the
        /// process. Zero makes it fall back to GetTickCount.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "QueryPerformanceFrequency", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int QueryPerformanceFrequency(ref long Frequency);

        // For projects requiring shorter Sleep time resolutions than provided by Sleep,
        // make the following import calls:
        [DllImport("Winmm.dll", EntryPoint = "timeGetDevCaps", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int timeGetDevCaps(ref TIMECAPS TimeCaps, int NumBytes);

        // Called to get the percentage of total memory in use.
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Field order and types match the native MEMORYSTATUSEX. C# structs marshal with
            /// sequential layout by default, so the two ints come before the 64-bit fields, as in
            /// the native structure.
            /// </summary>
            public int dwLength;            // Initialize this to Marshal.Sizeof(typeof(MEMORYSTATUSEX)).
            public int dwMemoryLoad;        // Percentage of memory in use
            public UInt64 ullTotalPhys;     // Size of actual physical memory in bytes.
            public UInt64 ullAvailPhys;     // Size of available physical memory in bytes.
            public UInt64 ullTotalPageFile; // Size of theoretical paging file in bytes
            public UInt64 ullAvailPageFile; // Size of theoretical avail paging file in bytes.
            public UInt64 ullTotalVirtual;  // Size of virtual theoretical memory in bytes.
            public UInt64 ullAvailVirtual;  // Size of virtual theoretical memory we can still reserve.
            public UInt64 ullAvailExtendedVirtual; // always 0
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] ref MEMORYSTATUSEX lpBuffer);

        #endregion // ANY CODE YOU WANT IN A HIDDEN REGION OR IN AN AREA HIDDEN DURING UPGRADES

        #region(SERVICE FUNCTIONS) UNDER THE COVERS ACCESS TO CLASS INTERNALS

        /////////////////////////////////////////////////////////////////////////////////////////
        /// SERVICE FUNCTIONS
        /////////////////////////////////////////////////////////////////////////////////////////
        #region SERVICE FUNCTIONS

        // *** Under the Covers Access to Class Internals (public/friend/privte) ***


        //******************************************
        // Internal Subroutines And Functions

        //******************************************
        // Subroutines And Functions

        #endregion // SERVICE FUNCTIONS
        #endregion

        private static string ModuleName = "SPIBaseW";

        #region DECLARATIONS

        // USED
        #region SUPPORTING - WINDOWS

        #region COM   
        #endregion

        #region ENUMERATORS
        // Network classes.
        public enum NetworkTypes
        {
            /// <summary>
            /// Names and values follow the WNNC_NET_ network type constants of the Windows
            /// networking API. SPI_SplitPath sets NetType to Unknown.
            /// </summary>
            Unknown = 0,
            WNNC_NET_MSNET = 0x00010000,
            WNNC_NET_LANMAN = 0x00020000,
            WNNC_NET_NETWARE = 0x00030000,
            WNNC_NET_VINES = 0x00040000,
            WNNC_NET_10NET = 0x00050000,
            WNNC_NET_LOCUS = 0x00060000,
            WNNC_NET_SUN_PC_NFS = 0x00070000,
            WNNC_NET_LANSTEP = 0x00080000,
            WNNC_NET_9TILES = 0x00090000,
            WNNC_NET_LANTASTIC = 0x000A0000,
            WNNC_NET_AS400 = 0x000B0000,
            WNNC_NET_FTP_NFS = 0x000C0000,
            WNNC_NET_PATHWORKS = 0x000D0000,
            WNNC_NET_LIFENET = 0x000E0000,
            WNNC_NET_POWERLAN = 0x000F0000,
            WNNC_NET_BWNFS = 0x00100000,
            WNNC_NET_COGENT = 0X00110000,
            WNNC_NET_FARALLON = 0x00120000,
            WNNC_NET_APPLETALK = 0X00130000,
            WNNC_NET_INTERGRAPH = 0x00140000,
            WNNC_NET_SYMFONET = 0x00150000,
            WNNC_NET_CLEARCASE = 0x00160000,
            WNNC_NET_FRONTIER = 0x00170000,
            WNNC_NET_BMC = 0X00180000,
            WNNC_NET_DCE = 0x00190000,
            WNNC_NET_AVID = 0x001A0000,
            WNNC_NET_DOCUSPACE = 0x001B0000,
            WNNC_NET_MANGOSOFT = 0x001C0000,
            WNNC_NET_SERNET = 0x001D0000,
            WNNC_NET_DECORB = 0x00200000,
            WNNC_NET_PROTSTOR = 0x00210000,
            WNNC_NET_FJ_REDIR = 0x00220000,
            WNNC_NET_DISTINCT = 0x00230000,
            WNNC_NET_TWINS = 0x00240000,
            WNNC_NET_RDR2SAMPLE = 0x00250000,
            WNNC_NET_CSC = 0x00260000,
            WNNC_NET_3IN1 = 0x00270000,
            WNNC_NET_EXTENDNET = 0x00290000,
            WNNC_NET_OBJECT_DIRE = 0x00300000,
            WNNC_NET_MASFAX = 0x00310000,
            WNNC_NET_HOB_NFS = 0x00320000,
            WNNC_NET_SHIVA = 0x00330000,
            WNNC_NET_IBMAL = 0x00340000
        }

        #endregion

        // This enumeration is used when verifying how much pathing is in the PathParts structure.
        [Flags]
        public enum PathPartFlags
        {
            /// <summary>
            /// SPI_SplitPath compares Options with each value by equality, so it runs the drive,
            /// directory or file check only when Options is exactly that value. DontVerify skips
            /// every existence check.
            /// </summary>
            DontVerify = 0,
            VerifyDrive = 1,
            VerifyDir = 2,
            VerifyFile = 4
        }

        // This enumeration describes the information in the SPIPathParts structure depending on
        // the input path.
        public enum SPIPathTypes
        {
            /// <summary>
            /// No member is 0. SPI_SplitPath returns before setting a type for empty, one-character
            /// or unrecognized paths, so PathType then stays 0. Once a path part follows the drive
            /// or share, the type moves to PathIsDir and then PathIsFile, replacing PathIsDrive,
            /// PathIsShare or PathIsURL.
            /// </summary>
            PathIsDrive = 1,  // Input is X:\
            PathIsShare = 2,  // Input is \\Server\Share
            PathIsURL = 3,  // Input is ftp://Machine/Path or http://Machine/Path
            PathIsDir = 4, // Directory  - e.g. C:\Dir 
            PathIsFile = 5  // Filename only  - e.g. C:\Dir\Filename.txt 
        }
        #endregion

        #region CLASS DECLARATIONS

        // This structure returns the decomposed parts of a working FTP or other filesystem URL path.
        // For either of the two PathTypes, always check the PathType before using a structure element
        // marked with a comment '<SIPathType' parenthesized by the PathTypes below that apply.
        //   ServerName:  Is only valid for PathTypes "PathIsShare" or "PathIsURL" paths (e.g. '//Machine/Share').
        public struct SPIPathParts
        {
            //**********************************
            // COMMON TO ALL PATHS
            //**********************************

            // The whole path as presented to the parser.
            public string Path;

            // Machine (Server) name part of the path.  Is valid for PathTypes PathIsShare, PathIsURL (e.g. '//Machine/Share' or 'ftp://Machine/Share').
            public string ServerName;

            // Share (Directory) name part of the path.  Is valid for PathTypes PathIsShare, PathIsURL.
            public string ShareName;

            // When defined, this is a Novell directory server. If the path fails the first check in the algorithm,
            // it is assumed to be a filename locator on some other OS. Also, for this pathparts parser, Z.CN.O shares
            // can't be addressed by UNC naming.
            public string NDSTree;

            // The drive or share part of the path, without a trailing backslash.
            // <SIPathType PathIsShare, PathIsDrive these paths must also point to a sharename on the server>.
            public string Drive;

            // The NON-drive start of the path beginning with a backslash.
            // <SIPathType PathIsFile, PathIsDir, PathIsShare>
            // NOTE: Sharenames and server names are not included in the directory name.
            public string Directory;

            // The whole filename as presented to the parser (did not begin with a backslash).
            // <SIPathType PathIsFile>
            public string RawFile;

            // The File portion of the path, not including the extension .
            // <SIPathType PathIsFile>
            public string File;

            // The Extension portion of the path (with a leading '.').
            // <SIPathType PathIsFile>
            public string Ext;

            // Set to true only after verification of the Drive portion of the path.
            public bool DriveExists;

            // Set to true only after verification of the Directory portion of the path.
            public bool DirectoryExists;

            // Set to true only after verification of the File portion of the path.
            public bool FileExists;

            // The type of the path, as far as the parser got.
            public SPIPathTypes PathType;

            /// <summary>
            /// SPI_SplitPath sets this to Unknown on every call.
            /// </summary>
            public NetworkTypes NetType;

            // The protocol used in a URL. Only valid when the path passes the URL test in
            // SPI_SplitPath.
            public string ProtocolStr;

            // A flag used to indicate that this is a UNC path.
            public bool IsUNC;

            // A flag used to indicate that this is a URL path.
            public bool IsFTP;
        }

        // USED
        #region SUPPORTING - WINDOWS

        // Used in IsWorkstation
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// This must hold the marshaled size of the structure before GetVersionEx is called.
            /// The layout must match the native OSVERSIONINFOEXW field for field.
            /// </summary>
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// Under CharSet.Unicode, SizeConst counts characters, so this field takes 256 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public UInt16 wServicePackMajor;
            public UInt16 wServicePackMinor;
            public UInt16 wSuiteMask;
            /// <summary>
            /// The native product type is a single byte, which is why OSProductTypes is based on
            /// byte.
            /// </summary>
            public OSProductTypes wProductType;
            public byte wReserved;
        }

        private enum OSProductTypes : byte
        {
            /// <summary>
            /// Only VER_NT_WORKSTATION is tested, by IsWorkstation.
            /// </summary>
            VER_NT_WORKSTATION = 1,
            VER_NT_DOMAIN_CONTROLLER = 2,
            VER_NT_SERVER = 3
        }
        #endregion

	/// <summary>
	/// Mirrors the native TIMECAPS: two 32-bit values in milliseconds. SleepHighRes treats a
	/// PeriodMin of 0 as not yet queried.
	/// </summary>
	private struct TIMECAPS
        {
            public int PeriodMin;
            public int PeriodMax;
        }

        // EventLogEntryType values used in SPI_LogEvent():
        //See: https://learn.microsoft.com/en-us/previous-versions/dotnet/netframework-4.0/system.diagnostics.eventlogentrytype?view=netframework-4.0
        // Common":
        //    EventLogEntryType.Error - An event that indicates a significant problem such as loss of data or loss of functionality
        //    EventLogEntryType.Information
        //    EventLogEntryType.Warning
        // Less common ...
        //    EventLogEntryType.FailureAudit
        //    EventLogEntryType.SuccessAudit
        #endregion

        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        private struct MemoryMarker
        {
            /// <summary>
            /// Explicit offsets give header and trailer the same fixed layout. Marshal.SizeOf of
            /// this structure is the marker size used by the allocate, verify and free routines.
            /// </summary>
            [FieldOffset(0)]
            public Guid MemoryGUID; // 16 bytes

            /// <summary>
            /// Eight bytes are reserved for the pointer, so the offsets of the later fields stay
            /// the same in 32-bit and 64-bit processes.
            /// </summary>
            [FieldOffset(16)]
            public IntPtr ptrUserMemory; // 8 bytes

            [FieldOffset(24)]
            public int UserBuffSize; // 4 bytes

            [FieldOffset(28)]
            public Int32 MarkerInt; // 4 bytes

            /// <summary>
            /// Under CharSet.Unicode, SizeConst counts characters and includes the terminator.
            /// "SPI_MemoryMarkr" is 15 characters and fits. A longer marker would be truncated when
            /// marshaled and then fail the comparison in MemoryVerify.
            /// </summary>
            [FieldOffset(32)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public String MarkerString; // 16 bytes
        }

        // This structure stores details about allocated memory:
        // ptrRelease is the base pointer address of the allocated block (within an HGlobal).
        // ptrUserMemory is offset from ptrRelease within an HGlobal and must not be used to call Marshall.FreeHGlobal (otherwise memory corrupts)
        // TimeAllocated is the time the memory was allocated.
        // UserBuffSize is the size of the memory requested by the user of the API.
        // ManagedThreadId is the .NET managed thread id of the thread that issued the memory allocation.
        // cSPILog is a reference to SPIBase.cSPILog.  This allows us to move this object to other SPIBase instances so that memory reports are isolated in a more friendly way.
        // Creator is an (approximate) path description of the module/function that called the low level memory service SPI_MemoryAllocate (did not yet expand below that level)
        private struct MemoryTraceEntry
        {
            /// <summary>
            /// ptrRelease is the value passed to FreeHGlobal. ptrUserMemory is the key in
            /// m_MemoryTrace.
            /// </summary>
            public IntPtr ptrRelease;
            public IntPtr ptrUserMemory;
            public DateTime TimeAllocated;
            public int UserBuffSize;
            public int ManagedThreadId;
            /// <summary>
            /// SPI_MemoryReport compares this by reference to pick the entries it lists.
            /// </summary>
            public MELRADEXLog cSPILog;
            public string Creator;
        }

        // Trace table of the tracked unmanaged memory allocations, keyed by the user memory address.
        private readonly System.Collections.Generic.Dictionary<long, MemoryTraceEntry> m_MemoryTrace = new();

        #region CONSTRUCTOR

        public SPIBaseW(MELRADEXBase clsSPI)
        {
            // Members reach tracing, logging and the DebugMode test through MELRADEXBaseSource.cMELRADEX,
            // which is assigned here.
            MELRADEXBaseSource.cMELRADEX = clsSPI;
        }
        #endregion

        // This subroutine logs errors to the Windows NT event log.
        public void SPI_LogEvent(string LogMessage, EventLogEntryType EventType, int EventID = 0)
        {
            // The public overload always writes the trace line after the event.
            SPI_LogEvent(LogMessage, true, EventType, EventID);
        }

        // This subroutine logs errors to the Windows NT event log.
        internal void SPI_LogEvent(string LogMessage, bool AllowTrace, EventLogEntryType EventType, int EventID = 0)
        {
            // Any failure, such as an unregistered source that cannot be created or no access to
            // the log, is dropped here with no trace message, so SPI_LogEvent never throws.
            try
            {

                if (string.IsNullOrWhiteSpace(SPI_LogEventAppName))
                {
                    SPI_LogEventAppName = MELRADEXBaseSource.cMELRADEX.MELRADEX_ProgramName;
                }

                // Entries go to the Application log, and the EventLog is disposed after each
                // message.
                using (EventLog MyLog = new EventLog("Application"))
                {

                    // NOTE: To log from a Terminal Server Service, then use the name of the machine name here.
                    // Pass a machine name in order to log on a remote machine; don't pass one for
                    // a local machine log.

                    MyLog.Source = SPI_LogEventAppName;
                    // The machine name comes from SPI_GetComputerName, so the entry goes to that
                    // machine's log.
                    MyLog.MachineName = MELRADEXBaseSource.cMELRADEX.MELRADEX_GetComputerName();
                    // Every entry is prefixed with "ProgramName (version): " and a line break. The
                    // trace copy below includes this prefix.
                    LogMessage = MELRADEXBaseSource.cMELRADEX.MELRADEX_ProgramName + " (" + MELRADEXBaseSource.cMELRADEX.AssemblyVersion + "): " + Environment.NewLine + LogMessage;

                    if (EventID != 0)
                    {
                        // A nonzero EventID is written with the entry ...
                        MyLog.WriteEntry(LogMessage, EventType, EventID);

                        if (AllowTrace)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("SPI_LogEvent: EventType=" + EventType.ToString()
                            + ", EventId=" + EventID.ToString() + ", Message=" + LogMessage, true, true);
                        }

                    }
                    else
                    {
                        // An EventID of 0 uses the overload that takes no ID.
                        MyLog.WriteEntry(LogMessage, EventType);

                        if (AllowTrace)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("SPI_LogEvent: EventType=" + EventType.ToString()
                                + ", Message=" + LogMessage
                            , true, true);
                        }
                    }

                }

            }
            catch (Exception)
            {
                // Ignore errors that are added to the log ...
            }
        }

        #endregion
    }
}

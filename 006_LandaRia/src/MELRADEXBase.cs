/*
 * Holds process-wide state and helpers for a family of programs: per-task records keyed by
 * execution context, the logs those tasks write to, stored error details, and string, path,
 * byte-count, date, OS and diagnostic helpers. CurrentTaskKey names the current task, and
 * CurrentTaskStatus finds or creates its record in m_TaskDictionary. MELRADEXEnter and
 * MELRADEXExit push and pop that record's call-flow stack, MELRADEX_ErrAttach stores its
 * exception, and cMELRADEXLog resolves its log through the LogTaskId map m_TaskLogs. Both
 * dictionaries are guarded by locking m_TaskDictionary, and each log disposal happens after that
 * lock is released. StartNewTask and its siblings suppress ExecutionContext flow so each new task
 * gets a fresh key, and ReleaseInactiveTasks, triggered from MELRADEXEnter, sweeps up idle records
 * and idle per-id logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LandaRia
{
    public class MELRADEXBase : IDisposable
    {
        private const string ModuleName = "MELRADEXBase";
        /// <summary>
        /// Set only when the constructor hooks the unhandled and unobserved exception events.
        /// Dispose unhooks them, and disposes MELRADEXAppCancelSource, only while this is true.
        /// </summary>
        private bool m_TrappingUnhandledExceptions;
        /// <summary>
        /// Caches behind ProductRegBaseKey and ProductRegBaseKeyWithVer; a null or blank value
        /// makes the next read rebuild the key.
        /// </summary>
        private string _ProductRegBaseKey;
        private string _ProductRegBaseKeyWithVer;
        public const int CMaxPath = 260;
        public const int CMaxFilePath = 256;
        /// <summary>
        /// Backing flag for MELRADEX_TerminateProgram. Once it has been true the cancel source
        /// stays cancelled, whatever later assignments do.
        /// </summary>
        private bool _MELRADEX_TerminateProgram;
        /// <summary>
        /// Copied from MELRADEXAppCancelSource in the constructor.
        /// </summary>
        public CancellationToken MELRADEXAppCancelToken;
        public const int MELRADEX_DefaultWrapTraceSize = 1000;
        /// <summary>
        /// Lazy cache for ProductCategory. None means not yet computed, and assigning
        /// MELRADEX_ProductId resets it to None.
        /// </summary>
        private MELRADEXBase.ProductCategories _ProductCategory;
        /// <summary>
        /// Assigned only in the constructor; the ProgramId argument defaults to Unknown.
        /// </summary>
        private readonly MELRADEXBase.MELRADEXProgramIds _MELRADEXProgramId;
        /// <summary>
        /// The application-wide log, created on first need by cMELRADEXLog for tasks with no
        /// LogTaskId and during disposal. Dispose clears this field before disposing the object
        /// when it meets the same log as a per-id log, so it is not disposed twice.
        /// </summary>
        private MELRADEXLog m_MELRADEXLog;
        /// <summary>
        /// The inverse of the constructor's HasUserInterface argument, exposed through
        /// NoUserInterface.
        /// </summary>
        private bool m_NoUserInterface;
        /// <summary>
        /// High-water mark of m_TaskDictionary.Count, raised in CurrentTaskStatus when an entry is
        /// added. It is only reported in trace and status text.
        /// </summary>
        private int m_MaxTaskDictionaryCount;
        /// <summary>
        /// m_TaskDictionary.Count as it stood after the most recent ReleaseInactiveTasks pass; it
        /// starts at 0.
        /// </summary>
        private int m_LastTaskDictionaryCountForRelease;
        /// <summary>
        /// Static counter shared by every instance. Interlocked.Increment hands out execution ids
        /// 1, 2, 3 and so on, so no two execution contexts in the process receive the same id, even
        /// with several instances.
        /// </summary>
        private static int s_LastExecutionId;
        /// <summary>
        /// Despite its prefix this is an instance field. CurrentTaskKey stores here the first
        /// execution id seen on managed thread 1, and ExecuteAsyncFunction compares against it and
        /// hands it to work started from that thread.
        /// </summary>
        private int s_T1ExecutionId;
        public const int MELRADEXEncrypt_OverXC = 1;
        /// <summary>
        /// Cache for MELRADEX_GetAppPath; blank means the path has not been looked up yet.
        /// </summary>
        private string MELRADEX_GetAppPath_ApplPath;
        /// <summary>
        /// Lazy cache for Is_x64: the first flag says whether the second holds the computed answer.
        /// </summary>
        private bool Is_x64_Initialized;
        private bool Is_x64_x64;
        /// <summary>
        /// State for TraceCPUUsageForProcess: time of the last sample in UTC, the process CPU time
        /// at that sample, and the percentage computed then, which is returned unchanged for calls
        /// within ten seconds.
        /// </summary>
        private DateTime TraceCPUUsageForProcess_LastMonitor;
        private TimeSpan TraceCPUUsageForProcess_LastTotalCPU;
        private double TraceCPUUsageForProcess_LastPercent;
        /// <summary>
        /// Machine-wide processor counter, built on a background task by InitializeCPUCounter. The
        /// initializing flag keeps a second initializer from starting and keeps the counter unread
        /// until its priming read has been done.
        /// </summary>
        private PerformanceCounter m_CPUCounter;
        private bool m_CPUCounterInitializing;
        /// <summary>
        /// Set first thing in Dispose. While true, cMELRADEXLog returns only the application log,
        /// and the LogTaskId getter and setter do nothing.
        /// </summary>
        internal bool Disposing;
        /// <summary>
        /// Product id from the constructor, changed through MELRADEX_ProductId; ProductCategory and
        /// ProductName derive from it.
        /// </summary>
        private MELRADEXBase.ProductIds _ProductId;
        /// <summary>
        /// Win32 constants used by DecodeAPIError and MELRADEX_GetNetError.
        /// FORMAT_MESSAGE_FROM_SYSTEM also serves there as the initial message buffer capacity of
        /// 4096 characters.
        /// </summary>
        private const int FORMAT_MESSAGE_FROM_SYSTEM = 4096;
        private const int FORMAT_MESSAGE_IGNORE_INSERTS = 512;
        private const int ERROR_EXTENDED_ERROR = 1208;
        private const int NO_ERROR = 0;
        /// <summary>
        /// Static caches for the machine name properties. null means not yet looked up; once set, a
        /// value is kept for the life of the process. An empty cluster name means there is none
        /// distinct from the machine name.
        /// </summary>
        private static string _LocalMachineClusterName;
        private static string _LocalMachineName;

        /// <summary>
        /// Native OS thread id. It exists only on Windows, so each caller here checks IsWindows
        /// first.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int GetCurrentThreadId();
        /// <summary>
        /// FormatMessage imported under another name. DecodeAPIError calls it with no source for
        /// system messages and with the wininet module handle for that library's message table.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "FormatMessage", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int FormatMessageFromHandle(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, ref int Arguments);
        /// <summary>
        /// Fetches the last server response text that wininet recorded for this thread;
        /// DecodeAPIError uses it for one specific error code.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int InternetGetLastResponseInfo(ref int lpdwError, StringBuilder lpszBuffer, ref int lpdwBufferLength);
        /// <summary>
        /// Returns the handle of a module already loaded in the process, or IntPtr.Zero when it is
        /// not loaded; DecodeAPIError tests for zero.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        /// <summary>
        /// Gives the extended error code, its text and the provider name of the last network call;
        /// MELRADEX_GetNetError formats them.
        /// </summary>
        [DllImport("mpr.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int WNetGetLastError(ref int lpError, StringBuilder ErrorBuf, int nErrorBufSize, StringBuilder NameBuf, int nNameBufSize);
        /// <summary>
        /// Reads the form of the computer name chosen by COMPUTER_NAME_FORMAT into the buffer;
        /// lpnSize carries the buffer size in characters on input.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref int lpnSize);
        /// <summary>
        /// Fixed registry path under the software hive; both product registry keys are built
        /// beneath it.
        /// </summary>
        public string MELRADEXRegBaseKey
        {
            get
            {
                return "Software\\BravaDor";
            }
        }

        /// <summary>
        /// Computed on first read from MELRADEXRegBaseKey and ProductName, then cached. Assigning a
        /// blank value makes the next read compute it again.
        /// </summary>
        public string ProductRegBaseKey
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this._ProductRegBaseKey))
                {
                    this._ProductRegBaseKey = this.MELRADEXRegBaseKey + "\\" + this.ProductName;
                }
                return this._ProductRegBaseKey;
            }
            set
            {
                this._ProductRegBaseKey = value;
            }
        }

        public string ProductRegBaseKeyWithVer
        {
            get
            {
                // Built on first read from the major version, the text before the first '.' of the
                // version string. Example: version 10.1.2 gives the base key, a backslash, the
                // product name and 10.
                if (string.IsNullOrWhiteSpace(this._ProductRegBaseKeyWithVer))
                {
                    string[] VersionParts = this.m_ProductVersion.Split(new char[]
                    {
                        '.'
                    });
                    int MajorVersion;
                    // TryParse sets MajorVersion to 0 on failure, so a version that does not start
                    // with a number, such as empty text, falls into the branch that leaves the
                    // number off.
                    int.TryParse(VersionParts[0], out MajorVersion);
                    if (MajorVersion == 0)
                    {
                        this._ProductRegBaseKeyWithVer = this.MELRADEXRegBaseKey + "\\" + this.ProductName;
                    }
                    else
                    {
                        this._ProductRegBaseKeyWithVer = this.MELRADEXRegBaseKey + "\\" + this.ProductName + MajorVersion.ToString();
                    }
                }
                return this._ProductRegBaseKeyWithVer;
            }
            set
            {
                this._ProductRegBaseKeyWithVer = value;
            }
        }

        /// <summary>
        /// Runtime platform check. Every Win32 import in this class is called only behind it.
        /// </summary>
        public static bool IsWindows
        {
            get
            {
                return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            }
        }

        /// <summary>
        /// Non-Windows platforms count as servers. On Windows the answer comes from
        /// OSVersionHelper; if that throws, the error goes to MELRADEX_AssertErrAttach and the
        /// machine is treated as a workstation.
        /// </summary>
        public static bool IsServer
        {
            get
            {
                bool tempIsServer;
                if (IsWindows)
                {
                    try
                    {
                        tempIsServer = OSVersionHelper.IsWindowsServer;
                    }
                    catch (Exception e)
                    {
                        MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                        tempIsServer = false;
                    }
                }
                else
                {
                    tempIsServer = true;
                }
                return tempIsServer;
            }
        }

        public static bool IsMacOS
        {
            get
            {
                return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            }
        }

        public static bool IsLinux
        {
            get
            {
                return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            }
        }

        /// <summary>
        /// Only a change is acted on. Setting true cancels MELRADEXAppCancelSource, and a cancelled
        /// source cannot be reset, so setting false afterwards does not revive the token.
        /// </summary>
        public bool MELRADEX_TerminateProgram
        {
            get
            {
                return this._MELRADEX_TerminateProgram;
            }
            set
            {
                if (value != this._MELRADEX_TerminateProgram)
                {
                    this._MELRADEX_TerminateProgram = value;
                    // The change is logged together with a stack trace, so the log shows which
                    // code changed the flag.
                    this.cMELRADEXLog.InsertMsg(string.Format("MELRADEX_TerminateProgram={0} from {1}", this._MELRADEX_TerminateProgram, MELRADEXBase.StackTrace(true, 1)), true, true);
                    if (this._MELRADEX_TerminateProgram)
                    {
                        // Cancel runs the token's registered callbacks on this thread, so code
                        // registered on MELRADEXAppCancelToken reacts before this setter returns.
                        this.MELRADEXAppCancelSource.Cancel();
                    }
                }
            }
        }

        /// <summary>
        /// Limits with their defaults of 5 critical errors and 200 warnings; the matching counters
        /// start at 0.
        /// </summary>
        public int MELRADEX_ErrorCountMaxCritical { get; set; } = 5;

        public int MELRADEX_ErrorCountCritical { get; set; }

        public int MELRADEX_ErrorCountMaxWarnings { get; set; } = 200;

        public int MELRADEX_ErrorCountWarnings { get; set; }

        public bool DebugMode { get; set; }

        /// <summary>
        /// Computed on first read and cached. Setting MELRADEX_ProductId clears the cache. An id
        /// with no category makes this getter throw ApplicationException.
        /// </summary>
        public MELRADEXBase.ProductCategories ProductCategory
        {
            get
            {
                if (this._ProductCategory == MELRADEXBase.ProductCategories.None && this._ProductId != MELRADEXBase.ProductIds.None)
                {
                    this._ProductCategory = this.ProductCategoryFromId(this.MELRADEX_ProductId);
                }
                return this._ProductCategory;
            }
        }

        public bool IsMFT
        {
            get
            {
                // Reads ProductCategory, so it throws the same ApplicationException for an id
                // without a category; with id None it gives false.
                MELRADEXBase.ProductCategories productCategory = this.ProductCategory;
                return productCategory == MELRADEXBase.ProductCategories.MFTClient || productCategory == MELRADEXBase.ProductCategories.MFTServer || productCategory == MELRADEXBase.ProductCategories.MFTHub;
            }
        }

        public MELRADEXBase.ProductCategories ProductCategoryFromId(MELRADEXBase.ProductIds Id)
        {
            // Only the ids from version 7 onward and the MFT and web ids are mapped. Older ids,
            // the SyncEndpoint ids, None and any other value reach the default and throw
            // ApplicationException.
            switch (Id)
            {
                case MELRADEXBase.ProductIds.SureSync7:
                case MELRADEXBase.ProductIds.SureSync8:
                case MELRADEXBase.ProductIds.SureSync9:
                case MELRADEXBase.ProductIds.SureSync10:
                    return MELRADEXBase.ProductCategories.SureSync;
                case MELRADEXBase.ProductIds.MigratePro7:
                case MELRADEXBase.ProductIds.MigratePro8:
                    return MELRADEXBase.ProductCategories.MigratePro;
                case MELRADEXBase.ProductIds.SyncLockStatus7:
                case MELRADEXBase.ProductIds.SyncLockStatus8:
                case MELRADEXBase.ProductIds.SyncLockStatus9:
                case MELRADEXBase.ProductIds.SyncLockStatus10:
                    return MELRADEXBase.ProductCategories.SyncLockStatus;
                case MELRADEXBase.ProductIds.MELRADEXComService7:
                case MELRADEXBase.ProductIds.MELRADEXComService8:
                case MELRADEXBase.ProductIds.MELRADEXComService9:
                case MELRADEXBase.ProductIds.MELRADEXComService10:
                    return MELRADEXBase.ProductCategories.MELRADEXComService;
                case MELRADEXBase.ProductIds.SQLProtect7:
                case MELRADEXBase.ProductIds.SQLProtect8:
                case MELRADEXBase.ProductIds.SQLProtect9:
                case MELRADEXBase.ProductIds.SQLProtect10:
                    return MELRADEXBase.ProductCategories.SQLProtect;
                case MELRADEXBase.ProductIds.MFTServer:
                case MELRADEXBase.ProductIds.MFTBasic:
                case MELRADEXBase.ProductIds.MFTServer3:
                    return MELRADEXBase.ProductCategories.MFTServer;
                case MELRADEXBase.ProductIds.MFTClient:
                case MELRADEXBase.ProductIds.MFTClient3:
                    return MELRADEXBase.ProductCategories.MFTClient;
                case MELRADEXBase.ProductIds.MFTHub:
                    return MELRADEXBase.ProductCategories.MFTHub;
                case MELRADEXBase.ProductIds.MELRADEXSyncWeb:
                    return MELRADEXBase.ProductCategories.MELRADEXSyncWeb;
                default:
                    throw new ApplicationException(string.Format("Unrecognized ProductId={0}", this._ProductId.ToString()));
            }
        }

        public string ProductTracePrefix
        {
            get
            {
                // Uses the current product id; ids with no prefix give empty text.
                return this.ProductTracePrefixFromId(this.MELRADEX_ProductId);
            }
        }

        public string ProductTracePrefixFromId(MELRADEXBase.ProductIds Id)
        {
            // Groups ids by generation: the version-10 ids share one prefix, the first MFT ids
            // another, the third-generation MFT ids a third, and the web status id its own; all
            // others give empty text.
            switch (Id)
            {
                case MELRADEXBase.ProductIds.SureSync10:
                case MELRADEXBase.ProductIds.SyncLockStatus10:
                case MELRADEXBase.ProductIds.MELRADEXComService10:
                case MELRADEXBase.ProductIds.SQLProtect10:
                    return "SS10";
                case MELRADEXBase.ProductIds.MFTServer:
                case MELRADEXBase.ProductIds.MFTClient:
                case MELRADEXBase.ProductIds.MFTHub:
                case MELRADEXBase.ProductIds.MFTBasic:
                    return "MFT2";
                case MELRADEXBase.ProductIds.MFTServer3:
                case MELRADEXBase.ProductIds.MFTClient3:
                    return "MFT3";
                case MELRADEXBase.ProductIds.MELRADEXSyncWeb:
                    return "SWeb";
                default:
                    return "";
            }
        }

        public MELRADEXBase.MELRADEXProgramIds MELRADEXProgramId
        {
            get
            {
                return this._MELRADEXProgramId;
            }
        }

        public MELRADEXBase.MELRADEXAppOption MELRADEXAppOptions { get; set; }

        public int MELRADEXAppOptionInt1 { get; set; }

        public int MELRADEXAppOptionInt2 { get; set; }

        public string CurrentTaskKey()
        {
            // Thread mode: the key is M plus the managed thread id, so all work on one thread
            // shares an entry, for example M12.
            if (!s_UseAsyncLocal)
            {
                return "M" + Environment.CurrentManagedThreadId.ToString();
            }

            // AsyncLocal mode: the id flows with the ExecutionContext, so an await that resumes on
            // another thread keeps the same key, while work started with flow suppressed reads 0
            // and is given a fresh id. Example: a task launched by StartNewTask reads 0, receives
            // the next id, say 7, and keys as E7 for its whole run.
            int execId = s_AsyncId.Value;
            if (execId == 0)
            {
                execId = Interlocked.Increment(ref s_LastExecutionId);
                s_AsyncId.Value = execId;
            }
            // Managed thread 1 keys as T1 whatever its execution id, so everything running on that
            // thread shares one entry. The first id seen there is remembered for
            // ExecuteAsyncFunction.
            if (Environment.CurrentManagedThreadId == 1)
            {
                if (s_T1ExecutionId == 0)
                {
                    s_T1ExecutionId = execId;
                }
                return "T1";
            }

            return "E" + execId.ToString();
        }

        public string ThreadIdDisplay()
        {
            // Example on Windows inside a task: ThreadId=5120(9), TaskId=3, where the number in
            // parentheses is the managed id. Other platforms show only the managed id.
            string tempThreadIdDisplay;
            if (IsWindows)
            {
                tempThreadIdDisplay = string.Format("ThreadId={0}({1})", GetCurrentThreadId(), Environment.CurrentManagedThreadId);
            }
            else
            {
                tempThreadIdDisplay = "ThreadId=" + Environment.CurrentManagedThreadId.ToString();
            }

            if (Task.CurrentId.HasValue)
            {
                tempThreadIdDisplay += string.Format(", TaskId={0}", Task.CurrentId.Value);
            }

            return tempThreadIdDisplay;
        }

        public double MachineCPUPercent { get; set; }

        public DateTime MELRADEX_UTCtoLocalTime(ref DateTime UTCTime)
        {
            DateTime tempMELRADEX_UTCtoLocalTime;
            // DateZero and DBDateZero are markers rather than moments, so they pass through
            // unchanged instead of being shifted by the time-zone offset. The ref parameter is
            // only read.
            if (UTCTime == MELRADEXBase.DateZero || UTCTime == MELRADEXBase.DBDateZero)
            {
                tempMELRADEX_UTCtoLocalTime = UTCTime;
            }
            else
            {
                // SpecifyKind overrides whatever Kind the value had, so a Local or Unspecified
                // value is still treated as UTC here.
                tempMELRADEX_UTCtoLocalTime = DateTime.SpecifyKind(UTCTime, DateTimeKind.Utc).ToLocalTime();
            }
            return tempMELRADEX_UTCtoLocalTime;
        }

        public DateTime MELRADEX_LocalTimeToUTC(ref DateTime LocalTime)
        {
            DateTime tempMELRADEX_LocalTimeToUTC;
            // Same marker rule as MELRADEX_UTCtoLocalTime; the value's Kind is forced to Local
            // before converting.
            if (LocalTime == MELRADEXBase.DateZero || LocalTime == MELRADEXBase.DBDateZero)
            {
                tempMELRADEX_LocalTimeToUTC = LocalTime;
            }
            else
            {
                tempMELRADEX_LocalTimeToUTC = DateTime.SpecifyKind(LocalTime, DateTimeKind.Local).ToUniversalTime();
            }
            return tempMELRADEX_LocalTimeToUTC;
        }

        public string MELRADEX_FormatDuration(double Duration, bool ShowDays = false, bool ShowSeconds = true, bool ShowMilliSeconds = false)
        {
            // Duration is in seconds. The day branch runs only above 86400, so exactly one day
            // prints as 24 hours. Example with ShowDays: 93784 gives 1 day, leaving 7384, then 2
            // hours, leaving 184, then 3 minutes and 4 seconds, shown as 1:02:03:04 when the UI
            // culture's separator is ':'.
            StringBuilder sb = new StringBuilder(128);
            if (Duration > 86400 & ShowDays)
            {
                double DayCount = (int)(Duration / 86400);
                sb.Append(DayCount.ToString("n0"));
                sb.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                Duration -= DayCount * 86400;
                double HourCount = (int)(Duration / 3600);
                sb.Append(HourCount.ToString("00"));
                Duration -= HourCount * 3600;
            }
            else
            {
                // Without days the hour count is unbounded and grouped with the culture's
                // separator, so 1000 hours shows as 1,000 in English cultures.
                double HourCount = (int)(Duration / 3600);
                sb.Append(HourCount.ToString("#,##0"));
                Duration -= HourCount * 3600;
            }
            sb.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
            // Each unit is taken with an int cast, which truncates, and its amount is subtracted,
            // so Duration ends holding only the leftover seconds.
            double MinCount = (int)(Duration / 60);
            sb.Append(MinCount.ToString("00"));
            Duration -= MinCount * 60;

            if (ShowMilliSeconds)
            {
                sb.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                // The leftover seconds keep their fraction here, 4.25 printing as 04.250; the
                // plain format in the other branch rounds instead, so 4.6 prints as 05.
                sb.Append(Duration.ToString("00.000"));
            }
            else
            {
                if (ShowSeconds)
                {
                    sb.Append(Thread.CurrentThread.CurrentUICulture.DateTimeFormat.TimeSeparator);
                    sb.Append(Duration.ToString("00"));
                }
            }
            return sb.ToString();
        }

        public string MELRADEX_GetDirFromPath(string Path, bool BackSlashAtEnd = false)
        {
            // Path must not be null, since Trim would throw; only spaces are trimmed.
            string Dir = Path.Trim(' ');
            if (string.IsNullOrWhiteSpace(Dir))
            {
                if (BackSlashAtEnd)
                {
                    return "\\";
                }
                return "";
            }
            int BasePos;
            // BasePos is the 1-based length of the root: just past the backslash that ends the
            // share name for a UNC path, 3 for a drive path, 1 otherwise. A last separator before
            // that position does not split off a directory.
            if (Dir.StartsWith("\\\\"))
            {
                BasePos = Dir.IndexOf("\\", 2) + 1;
                if (BasePos > 0)
                {
                    // Example: for \\srv\share\f the first search finds the backslash after srv
                    // and the second the one after share, giving 12. For \\srv\share with nothing
                    // after it there is no second backslash, so the base lies past the end and the
                    // whole text is returned.
                    BasePos = Dir.IndexOf("\\", BasePos) + 1;
                    if (BasePos == 0)
                    {
                        BasePos = Dir.Length + 1;
                    }
                }
            }
            else if (Dir.Length > 1 && Dir.Substring(1, 1) == ":")
            {
                BasePos = 3;
            }
            else
            {
                BasePos = 1;
            }
            // 1-based position of the last backslash, or of the last forward slash when the text
            // has no backslash at all; in a mix of both only the backslash counts.
            int pos = Dir.LastIndexOf("\\") + 1;
            if (pos == 0)
            {
                pos = Dir.LastIndexOf("/") + 1;
            }
            // A separator inside the UNC root is not a directory boundary.
            if (pos < BasePos)
            {
                pos = 0;
            }
            string tempMELRADEX_GetDirFromPath;
            if (pos > 0)
            {
                // Example: C:\dir\file.txt gives C:\dir, or C:\dir\ with BackSlashAtEnd. C:\ on
                // its own keeps its backslash, while C:\file.txt gives C: without one.
                if (BackSlashAtEnd || Dir.Length == 3 && Dir.Substring(1, 1) == ":")
                {
                    tempMELRADEX_GetDirFromPath = Dir.Substring(0, pos);
                }
                else
                {
                    tempMELRADEX_GetDirFromPath = Dir.Substring(0, pos - 1);
                }
            }
            else if (BackSlashAtEnd)
            {
                tempMELRADEX_GetDirFromPath = Dir + "\\";
            }
            else
            {
                tempMELRADEX_GetDirFromPath = Dir;
            }
            return tempMELRADEX_GetDirFromPath;
        }

        public string MELRADEX_GetFileNameFromFile(string File)
        {
            // Cuts at the last '.' anywhere in the text, so a dot in a folder name counts as well:
            // a.b.txt gives a.b, and text with no dot comes back whole. null throws.
            int pos = File.LastIndexOf(".") + 1;
            string tempMELRADEX_GetFileNameFromFile;
            if (pos == 0)
            {
                tempMELRADEX_GetFileNameFromFile = File;
            }
            else
            {
                tempMELRADEX_GetFileNameFromFile = File.Substring(0, pos - 1);
            }
            return tempMELRADEX_GetFileNameFromFile;
        }

        public string MELRADEX_GetExtFromFile(string FileName)
        {
            string ext = "";
            int Size = FileName.Length;
            // Names shorter than three characters never yield an extension here.
            if (Size < 3)
            {
                return ext;
            }
            int BeginExt = FileName.LastIndexOf(".") + 1;
            // No dot, or a dot as the last character, gives empty text. Example: report.txt gives
            // txt, and archive.tar.gz gives gz.
            if (BeginExt == Size || BeginExt == 0)
            {
                return ext;
            }
            // The expression reduces to the text after the last dot.
            return FileName.Substring(FileName.Length - (Size - BeginExt));
        }

        public string MELRADEX_GetFileFromPath(string Path)
        {
            string tempMELRADEX_GetFileFromPath;
            tempMELRADEX_GetFileFromPath = "";
            // null throws on Trim; blank input gives empty text.
            string PathtoUse = Path.Trim(' ');
            if (string.IsNullOrWhiteSpace(PathtoUse))
            {
                return tempMELRADEX_GetFileFromPath;
            }
            // Matches only a three-character drive root such as C:\, which has no file part.
            if (PathtoUse.Substring(1) == ":\\")
            {
                return tempMELRADEX_GetFileFromPath;
            }
            // One trailing backslash is dropped first, so C:\dir\sub\ yields sub, the last folder
            // name.
            if (PathtoUse.Substring(PathtoUse.Length - 1) == "\\")
            {
                PathtoUse = PathtoUse.Substring(0, PathtoUse.Length - 1);
            }
            // Backslashes take priority; forward slashes are looked for only when there is no
            // backslash. Example: C:\dir\file.txt gives file.txt, and a/b/c gives c.
            int pos = PathtoUse.LastIndexOf("\\") + 1;
            if (pos == 0)
            {
                pos = PathtoUse.LastIndexOf("/") + 1;
            }
            if (pos > 0)
            {
                tempMELRADEX_GetFileFromPath = PathtoUse.Substring(pos, PathtoUse.Length - pos);
            }
            else
            {
                tempMELRADEX_GetFileFromPath = PathtoUse;
            }
            return tempMELRADEX_GetFileFromPath;
        }

        public string MELRADEX_BackslashAtEnd(string Path, string DirSep = "\\")
        {
            string tempMELRADEX_BackslashAtEnd;
            // Blank input gives the separator alone. A path already ending in either slash, or in
            // DirSep, is left as is, so a/b/ stays a/b/ even when DirSep is a backslash.
            if (string.IsNullOrWhiteSpace(Path))
            {
                tempMELRADEX_BackslashAtEnd = DirSep;
            }
            else if (Path.Substring(Path.Length - 1) == "/" || Path.Substring(Path.Length - 1) == "\\" || Path.Substring(Path.Length - 1) == DirSep)
            {
                tempMELRADEX_BackslashAtEnd = Path;
            }
            else
            {
                tempMELRADEX_BackslashAtEnd = Path + DirSep;
            }
            return tempMELRADEX_BackslashAtEnd;
        }

        public string MELRADEX_NoBackslashAtEnd(string Path, string RootDelimiter = "")
        {
            // Blank input gives empty text, and RootDelimiter is not applied to it.
            if (string.IsNullOrWhiteSpace(Path))
            {
                return "";
            }
            string tempMELRADEX_NoBackslashAtEnd;
            string LastChar = Path.Substring(Path.Length - 1);
            // Only one trailing slash or backslash is removed, so a path ending in two keeps one.
            if (LastChar == "/" | LastChar == "\\")
            {
                tempMELRADEX_NoBackslashAtEnd = Path.Substring(0, Path.Length - 1);
            }
            else
            {
                tempMELRADEX_NoBackslashAtEnd = Path;
            }
            // RootDelimiter puts a root marker back when removal left none. Example with a
            // backslash: C:\ becomes C: and then C:\ again, while C:\dir\ becomes C:\dir because
            // it still holds a backslash.
            if (!string.IsNullOrWhiteSpace(RootDelimiter))
            {
                // For FTP URLs the marker is '/', whatever was passed.
                if (Path.Length >= 6 && Path.Substring(0, 6).ToUpper() == "FTP://")
                {
                    RootDelimiter = "/";
                }
                if (tempMELRADEX_NoBackslashAtEnd.IndexOf(RootDelimiter) + 1 == 0)
                {
                    tempMELRADEX_NoBackslashAtEnd += RootDelimiter;
                }
            }
            return tempMELRADEX_NoBackslashAtEnd;
        }

        public string MELRADEX_ParseDelimitedString(ref string InputStr, string Delimiter = ",")
        {
            // Only a space delimiter trims the input first. InputStr is consumed: on return it
            // holds the text after the first unquoted delimiter, so calling this in a loop until
            // InputStr is empty walks every field.
            if (Delimiter == " ")
            {
                InputStr = InputStr.Trim(' ');
            }
            // null or blank input returns empty text and leaves InputStr empty.
            if (string.IsNullOrWhiteSpace(InputStr))
            {
                InputStr = "";
                return "";
            }
            // Line breaks become '; ' unless the delimiter is itself a line break, so a multi-line
            // value stays one field.
            if (Delimiter != Environment.NewLine)
            {
                InputStr = InputStr.Replace(Environment.NewLine, "; ");
            }
            bool InQuotes = false;
            int DelimiterLen = Delimiter.Length;
            int InputStrLen = InputStr.Length;
            int pos1;
            // Scans 1-based positions with Mid and stops at the first delimiter outside quotes;
            // when none is found, pos1 ends one past the last position where a delimiter could
            // start.
            for (pos1 = 1; pos1 <= InputStrLen - DelimiterLen + 1; pos1++)
            {
                if (MELRADEXBase.Mid(InputStr, pos1, DelimiterLen) == Delimiter && !InQuotes)
                {
                    break;
                }
                if (MELRADEXBase.Mid(InputStr, pos1, 1) == "\"")
                {
                    if (!InQuotes)
                    {
                        InQuotes = true;
                    }
                    else
                    {
                        // Inside quotes, a doubled quote is an escaped quote and both characters
                        // are stepped over; a single quote closes the quoted part, and so does a
                        // quote as the last character.
                        if (pos1 < InputStr.Length)
                        {
                            if (MELRADEXBase.Mid(InputStr, pos1 + 1, 1) == "\"")
                            {
                                pos1++;
                            }
                            else
                            {
                                InQuotes = !InQuotes;
                            }
                        }
                        else
                        {
                            InQuotes = false;
                        }
                    }
                }
            }

            string tempMELRADEX_ParseDelimitedString;
            tempMELRADEX_ParseDelimitedString = MELRADEXBase.Mid(InputStr, 1, pos1 - 1);
            // No delimiter found: the whole remaining text is the field.
            if (pos1 > InputStrLen - DelimiterLen + 1)
            {
                tempMELRADEX_ParseDelimitedString = InputStr;
            }
            // Mid with length 0 returns the rest from that position, or empty text when the
            // position is past the end. Example: from "a,b",c with a comma delimiter the field is
            // "a,b" and InputStr becomes c; the next call returns c and leaves InputStr empty.
            InputStr = MELRADEXBase.Mid(InputStr, pos1 + DelimiterLen, 0);
            // A field wrapped in quotes loses them and its doubled quotes collapse to one; a field
            // made of just two quotes becomes empty.
            if (MELRADEXBase.Left(tempMELRADEX_ParseDelimitedString, 1) == "\"" && tempMELRADEX_ParseDelimitedString.Length > 1 && MELRADEXBase.Right(tempMELRADEX_ParseDelimitedString, 1) == "\"")
            {
                if (tempMELRADEX_ParseDelimitedString.Length == 2)
                {
                    tempMELRADEX_ParseDelimitedString = "";
                }
                else
                {
                    tempMELRADEX_ParseDelimitedString = MELRADEXBase.Mid(tempMELRADEX_ParseDelimitedString, 2, tempMELRADEX_ParseDelimitedString.Length - 2).Replace("\"\"", "\"");
                }
            }
            return tempMELRADEX_ParseDelimitedString;
        }

        public static string MELRADEX_CstrToVBstr(string CString)
        {
            // Truncates at the first NUL so a fixed-size native buffer reads as its string: abc
            // followed by NULs gives abc. Text without a NUL is returned whole, and null throws.
            int posNull = CString.IndexOf('\0') + 1;
            string tempMELRADEX_CstrToVBstr;
            if (posNull > 0)
            {
                tempMELRADEX_CstrToVBstr = CString.Substring(0, posNull - 1);
            }
            else
            {
                tempMELRADEX_CstrToVBstr = CString;
            }
            return tempMELRADEX_CstrToVBstr;
        }

        public decimal MELRADEX_Round(decimal Value, int Decimals)
        {
            decimal tempMELRADEX_Round;
            // Scales by ten to the power Decimals, rounds through Convert.ToInt32, which sends
            // halves to the even neighbour, and scales back, all in double. Example: 1.25 with 1
            // decimal gives 12.5, then 12, then 1.2; 1250 with -2 gives 12.5, 12, 1200. A scaled
            // value outside the int range throws OverflowException.
            if (Decimals >= 0)
            {
                tempMELRADEX_Round = (decimal)((double)Convert.ToInt32((double)Value * Math.Pow(10.0, (double)Decimals)) / Math.Pow(10.0, (double)Decimals));
            }
            else
            {
                tempMELRADEX_Round = (decimal)((double)Convert.ToInt32((double)Value / Math.Pow(10.0, -(double)Decimals)) * Math.Pow(10.0, -(double)Decimals));
            }
            return tempMELRADEX_Round;
        }

        public string MELRADEX_GetLogonId()
        {
            return Environment.UserName;
        }

        public static long MELRADEX_IntegersToLong(int HighInt, int LowInt)
        {
            long tempMELRADEX_IntegersToLong;
            // The low half is treated as unsigned. Widening a negative int would sign-extend into
            // the high half, so the sign bit is cleared and then set again as bit 31 of the long.
            // Example: HighInt 1 and LowInt -1 give 0xFFFFFFFF for the low part and 8589934591 in
            // all.
            if (LowInt < 0)
            {
                tempMELRADEX_IntegersToLong = (long)((ulong)LowInt & 2147483647u);
                tempMELRADEX_IntegersToLong |= 2147483648L;
            }
            else
            {
                tempMELRADEX_IntegersToLong = (long)LowInt;
            }
            return (long)HighInt << 32 | tempMELRADEX_IntegersToLong;
        }

        /// <summary>
        /// The inverse of MELRADEX_IntegersToLong. Example: 8589934591 gives HighInt 1 and LowInt
        /// -1.
        /// </summary>
        public static void MELRADEX_LongToIntegers(ref int HighInt, ref int LowInt, long LongValue)
        {
            // The arithmetic shift keeps the sign, so a negative long gives a negative HighInt
            // directly.
            long HighPart = LongValue >> 32;
            if (HighPart > 2147483647L)
            {
                HighInt = (int)(HighPart & 2147483647L) | -2147483648;
            }
            else
            {
                HighInt = (int)HighPart;
            }
            // The low 32 bits as an unsigned value; above int.MaxValue they are mapped back to the
            // negative int with the same bits, so 0xFFFFFFFF becomes -1.
            long LowPart = LongValue & 4294967295L;
            if (LowPart > 2147483647L)
            {
                LowInt = (int)(LowPart & 2147483647L) | -2147483648;
                return;
            }
            LowInt = (int)LowPart;
        }

        public string MELRADEX_FormatByteCount(long NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            return MELRADEXBase.FormatByteCount(NumBytes, IsDir, IsDrive, ExplorerRules);
        }

        public static string FormatByteCount(long NumBytes, bool IsDir = false, bool IsDrive = false, bool ExplorerRules = false)
        {
            string tempFormatByteCount = "";
            // Folders get no size text.
            if (IsDir)
            {
                return tempFormatByteCount;
            }
            if (IsDrive)
            {
                // Drive sizes: one decimal from 1 GiB, whole megabytes from 4 MiB, one decimal
                // from 1 MiB, whole kilobytes from 1 KiB, bytes below that. Example: 5,000,000
                // bytes is 4.77 MiB and prints as 5MB.
                if (NumBytes >= 1073741824L)
                {
                    tempFormatByteCount = string.Format("{0:n1}GB", NumBytes / 1073741824.0);
                }
                else if (NumBytes >= 4194304L)
                {
                    tempFormatByteCount = string.Format("{0:n0}MB", NumBytes / 1048576.0);
                }
                else if (NumBytes >= 1048576L)
                {
                    tempFormatByteCount = string.Format("{0:n1}MB", NumBytes / 1048576.0);
                }
                else if (NumBytes >= 1024L)
                {
                    tempFormatByteCount = string.Format("{0:n0}KB", NumBytes / 1024.0);
                }
                else
                {
                    tempFormatByteCount = string.Format("{0:n0}B", NumBytes);
                }
            }
            else if (NumBytes >= 1073741824L && !ExplorerRules)
            {
                // Other sizes use GB and MB with one decimal unless ExplorerRules is set, which
                // sends every size to the kilobyte branch.
                tempFormatByteCount = string.Format("{0:n1}GB", NumBytes / 1073741824.0);
            }
            else if (NumBytes >= 1048576L && !ExplorerRules)
            {
                tempFormatByteCount = string.Format("{0:n1}MB", NumBytes / 1048576.0);
            }
            else
            {
                // Kilobytes are rounded up: 1 byte shows 1KB, 0 shows 0KB and 1025 shows 2KB. With
                // ExplorerRules, 5 MiB shows 5,120KB.
                tempFormatByteCount = string.Format("{0:n0}KB", (int)(((double)NumBytes + 1023.0) / 1024.0));
            }
            return tempFormatByteCount;
        }

        public bool MELRADEX_IsWin2003()
        {
            // True for NT versions from 5.2 up, which takes in every later version too.
            OperatingSystem oSVersion = Environment.OSVersion;
            bool tempMELRADEX_IsWin2003 = oSVersion.Platform == PlatformID.Win32NT && oSVersion.Version.Major >= 5;
            if (tempMELRADEX_IsWin2003 && oSVersion.Version.Major == 5 && oSVersion.Version.Minor < 2)
            {
                tempMELRADEX_IsWin2003 = false;
            }
            return tempMELRADEX_IsWin2003;
        }

        public bool MELRADEX_IsVista()
        {
            OperatingSystem oSVersion = Environment.OSVersion;
            return oSVersion.Platform == PlatformID.Win32NT && oSVersion.Version.Major >= 6;
        }

        public bool MELRADEX_IsWin7()
        {
            OperatingSystem oSVersion = Environment.OSVersion;
            // These checks are at-least tests: each gives true for every later version as well.
            return oSVersion.Platform == PlatformID.Win32NT && (oSVersion.Version.Major > 6 || (oSVersion.Version.Major == 6 && oSVersion.Version.Minor >= 1));
        }

        public bool IsWin8()
        {
            OperatingSystem oSVersion = Environment.OSVersion;
            return oSVersion.Platform == PlatformID.Win32NT && (oSVersion.Version.Major > 6 || (oSVersion.Version.Major == 6 && oSVersion.Version.Minor >= 2));
        }

        public bool IsWin10()
        {
            OperatingSystem oSVersion = Environment.OSVersion;
            return oSVersion.Platform == PlatformID.Win32NT && oSVersion.Version.Major >= 10;
        }

        public string GetOperatingSystemName(int VersionMajor = 0, int VersionMinor = 0, bool IsWorkstation = false)
        {
            // A major of 0 means describe the running system, and the minor argument is then
            // replaced too.
            if (VersionMajor == 0)
            {
                VersionMajor = Environment.OSVersion.Version.Major;
                VersionMinor = Environment.OSVersion.Version.Minor;
            }
            string value;
            // Majors above 10, and 10 with a nonzero minor, get an open-ended name; 10.0 gets the
            // "or later" wording.
            if (VersionMajor > 10)
            {
                if (IsWorkstation)
                {
                    value = "Windows 10+";
                }
                else
                {
                    value = "Server 2016+";
                }
            }
            else if (VersionMajor == 10)
            {
                if (VersionMinor == 0)
                {
                    if (IsWorkstation)
                    {
                        value = "Windows 10 or later";
                    }
                    else
                    {
                        value = "Server 2016 or later";
                    }
                }
                else if (IsWorkstation)
                {
                    value = "Windows 10+";
                }
                else
                {
                    value = "Server 2016+";
                }
            }
            else if (VersionMajor == 6)
            {
                // For major 6 each known minor maps to a desktop or a server name chosen by
                // IsWorkstation; higher minors get an open-ended name.
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                        {
                            value = "Vista";
                        }
                        else
                        {
                            value = "Server 2008";
                        }
                        break;
                    case 1:
                        if (IsWorkstation)
                        {
                            value = "Windows 7";
                        }
                        else
                        {
                            value = "Server 2008 R2";
                        }
                        break;
                    case 2:
                        if (IsWorkstation)
                        {
                            value = "Windows 8";
                        }
                        else
                        {
                            value = "Server 2012";
                        }
                        break;
                    case 3:
                        if (IsWorkstation)
                        {
                            value = "Windows 8.1";
                        }
                        else
                        {
                            value = "Server 2012 R2";
                        }
                        break;
                    default:
                        if (IsWorkstation)
                        {
                            value = "Windows 8.1+";
                        }
                        else
                        {
                            value = "Server 2012 R2+";
                        }
                        break;
                }
            }
            else if (VersionMajor == 5)
            {
                // Major 5: minor 1 has no server name and gives Unknown, and minor 2 is given a
                // desktop name only when Is_x64 is true.
                switch (VersionMinor)
                {
                    case 0:
                        if (IsWorkstation)
                        {
                            value = "Windows 2000 Workstation";
                        }
                        else
                        {
                            value = "Server 2000";
                        }
                        break;
                    case 1:
                        if (IsWorkstation)
                        {
                            value = "Windows XP";
                        }
                        else
                        {
                            value = "Unknown";
                        }
                        break;
                    case 2:
                        if (IsWorkstation)
                        {
                            if (this.Is_x64)
                            {
                                value = "Windows XP";
                            }
                            else
                            {
                                value = "Unknown";
                            }
                        }
                        else
                        {
                            value = "Server 2003";
                        }
                        break;
                    default:
                        value = "Unknown";
                        break;
                }
            }
            else
            {
                value = "Unknown";
            }
            // The suffix reflects the running machine through Is_x64, even when the version
            // numbers were passed in.
            if (this.Is_x64)
            {
                value += " x64";
            }
            return value;
        }

        public int MELRADEX_WinMajor()
        {
            return Environment.OSVersion.Version.Major;
        }

        public int MELRADEX_WinMinor()
        {
            return Environment.OSVersion.Version.Minor;
        }

        public static string MELRADEX_HexStringFromBytes(byte[] InputBytes)
        {
            return MELRADEXBase.DisplayHexFromBytes(InputBytes);
        }

        public static string DisplayHexFromBytes(byte[] InputBytes)
        {
            // Two lowercase hex digits per byte with no separators: bytes 0x0A and 0xFF give 0aff.
            // An empty array gives empty text; null throws.
            StringBuilder sb = new StringBuilder(32);
            for (int index = 0; index < InputBytes.Length; index++)
            {
                sb.Append(string.Format("{0:x2}", InputBytes[index]));
            }
            return sb.ToString();
        }

        public static string DisplayHexFromBytes(ArraySegment<byte> InputBytes, int BytesPerLine = 32)
        {
            StringBuilder sb = new StringBuilder(32);
            // Walks only the segment's window of the underlying array. Each line holds up to
            // BytesPerLine bytes and ends with a line break, the last one included. Example: 40
            // bytes at 32 per line give 64 hex digits, a break, 16 digits and a break.
            // BytesPerLine must be positive; at 0 the index never advances.
            int KeepMaxIndex = InputBytes.Offset + InputBytes.Count - 1;
            int index = InputBytes.Offset;
            while (index <= KeepMaxIndex)
            {
                int BytesInLine = KeepMaxIndex + 1 - index;
                if (BytesInLine > BytesPerLine)
                {
                    BytesInLine = BytesPerLine;
                }
                for (int CharIndex = 1; CharIndex <= BytesInLine; CharIndex++)
                {
                    sb.Append(string.Format("{0:x2}", InputBytes.Array[index]));
                    index++;
                }
                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        public bool MELRADEX_StringToByteCount(string ByteStr, ref decimal NumBytes)
        {
            int Multiplier = 0;
            bool tempMELRADEX_StringToByteCount = false;
            // Upper-cased and space-trimmed first, so suffixes match in any case. null throws.
            ByteStr = ByteStr.ToUpper().Trim(' ');
            decimal tempdNumBytes;
            // Two-letter suffixes are tried before one-letter ones, so 10MB is read as megabytes.
            // The multiplier is a power of 1024: 1 for K, 2 for M, 3 for G.
            switch (ByteStr.Length >= 2 ? ByteStr.Substring(ByteStr.Length - 2) : "")
            {
                case "GB":
                    Multiplier = 3;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "MB":
                    Multiplier = 2;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "KB":
                    Multiplier = 1;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                default:
                    switch (ByteStr.Length >= 1 ? ByteStr.Substring(ByteStr.Length - 1) : "")
                    {
                        case "G":
                            Multiplier = 3;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "M":
                            Multiplier = 2;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "K":
                            Multiplier = 1;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "B":
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        default:
                            // BYTES ends in S, so it reaches this branch, and the number in front
                            // is taken as bytes.
                            if (ByteStr.EndsWith("BYTES"))
                            {
                                ByteStr = ByteStr.Substring(0, ByteStr.Length - 5);
                            }
                            break;
                    }
                    break;
            }
            ByteStr = ByteStr.Trim(' ');
            // decimal.TryParse uses the current culture. Example: " 1.5 mb " becomes 1.5, times
            // 1024 squared, 1572864. An unknown suffix such as TB leaves 1T once the B is dropped,
            // which does not parse, so the method returns false and NumBytes keeps its value.
            if (decimal.TryParse(ByteStr, out tempdNumBytes))
            {
                NumBytes = tempdNumBytes * (decimal)Math.Pow(Convert.ToDouble(1024m), (double)Multiplier);
                tempMELRADEX_StringToByteCount = true;
            }
            return tempMELRADEX_StringToByteCount;
        }

        public bool MELRADEX_StringToByteCount(string ByteStr, ref long NumBytes)
        {
            int Multiplier = 0;
            bool tempMELRADEX_StringToByteCount = false;
            ByteStr = ByteStr.ToUpper().Trim(' ');
            decimal tempdNumBytes;
            switch (ByteStr.Length >= 2 ? ByteStr.Substring(ByteStr.Length - 2) : "")
            {
                case "GB":
                    Multiplier = 3;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "MB":
                    Multiplier = 2;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                case "KB":
                    Multiplier = 1;
                    ByteStr = ByteStr.Substring(0, ByteStr.Length - 2);
                    break;
                default:
                    switch (ByteStr.Length >= 1 ? ByteStr.Substring(ByteStr.Length - 1) : "")
                    {
                        case "G":
                            Multiplier = 3;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "M":
                            Multiplier = 2;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "K":
                            Multiplier = 1;
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        case "B":
                            ByteStr = ByteStr.Substring(0, ByteStr.Length - 1);
                            break;
                        default:
                            if (ByteStr.EndsWith("BYTES"))
                            {
                                ByteStr = ByteStr.Substring(0, ByteStr.Length - 5);
                            }
                            break;
                    }
                    break;
            }
            ByteStr = ByteStr.Trim(' ');
            if (decimal.TryParse(ByteStr, out tempdNumBytes))
            {
                // The product is cast to long, which drops any fraction: 0.3K is 307.2 and stores
                // 307. A product beyond the long range throws OverflowException.
                NumBytes = (long)(System.Convert.ToDecimal(tempdNumBytes) * (decimal)System.Convert.ToInt64(Math.Pow(System.Convert.ToDouble(1024m), (double)Multiplier)));
                tempMELRADEX_StringToByteCount = true;
            }
            return tempMELRADEX_StringToByteCount;
        }

        public string MELRADEX_ByteCountToString(decimal NumBytes)
        {
            string tempMELRADEX_ByteCountToString;
            // Same thresholds as the non-drive FormatByteCount, but kilobytes round to the nearest
            // whole instead of up, and sizes under 1 KiB show as bytes: 500 gives 500B and 1800
            // gives 2KB.
            if (NumBytes >= 1073741824m)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n1}GB", NumBytes / 1073741824m);
            }
            else if (NumBytes >= 1048576m)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n1}MB", NumBytes / 1048576m);
            }
            else if (NumBytes >= 1024m)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n0}KB", NumBytes / 1024m);
            }
            else
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n0}B", NumBytes);
            }
            return tempMELRADEX_ByteCountToString;
        }

        public string MELRADEX_ByteCountToString(long NumBytes)
        {
            string tempMELRADEX_ByteCountToString;
            if (NumBytes >= 1073741824L)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n1}GB", NumBytes / 1073741824.0);
            }
            else if (NumBytes >= 1048576L)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n1}MB", NumBytes / 1048576.0);
            }
            else if (NumBytes >= 1024L)
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n0}KB", NumBytes / 1024.0);
            }
            else
            {
                tempMELRADEX_ByteCountToString = string.Format("{0:n0}B", NumBytes);
            }
            return tempMELRADEX_ByteCountToString;
        }

        /// <summary>
        /// Creates the lock file and returns the open stream. Holding the stream holds the lock,
        /// and disposing it releases the lock and deletes the file. Returns null when the file
        /// cannot be opened, for example when another holder has it. Throws a MELRADEXException
        /// with the NotFound category and job-fail severity when the folder is missing. Anything
        /// else is recorded and rethrown.
        /// </summary>
        public FileStream MELRADEX_FileLockSet(string Path)
        {
            int LenStack = 0;
            FileStream LockStream = null;
            try
            {
                // Enter comes before the open, so the Exit in finally pops this routine whether
                // the open succeeds, fails or throws.
                LenStack = this.MELRADEXEnter("MELRADEXBase.MELRADEX_FileLockSet", MELRADEXBase.EnterExitTraceLevels.Normal);
                // FileShare.Read lets other openers read but refuses them write access, so a
                // second lock attempt on the same path fails with IOException while this stream
                // stays open.
                LockStream = new FileStream(Path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 16, FileOptions.DeleteOnClose);
                this.cMELRADEXLog.InsertMsg("MELRADEX_FileLockSet Locked Path=" + Path, true, true);
            }
            catch (DirectoryNotFoundException DirNotFoundException_)
            {
                MELRADEXException DirNotFoundMELRADEXException_ = new MELRADEXException("", DirNotFoundException_);
                if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                {
                    DirNotFoundMELRADEXException_.SetMessage("Unable to access lock folder. Path=" + Path);
                }
                else
                {
                    DirNotFoundMELRADEXException_.SetMessage("Unable to access lock folder. Path=" + Path);
                }
                DirNotFoundMELRADEXException_.EventCategory = MELRADEXBase.EventCategory.NotFound;
                DirNotFoundMELRADEXException_.EventSeverity = MELRADEXBase.EventSeverity.Event_JobFail;
                throw DirNotFoundMELRADEXException_;
            }
            catch (IOException e)
            {
                // A busy lock is recorded through MELRADEX_ErrAttach, which turns an exception
                // with no severity into a warning, and is then swallowed, so LockStream stays
                // null.
                this.MELRADEX_ErrAttach(0, "MELRADEX_FileLockSet Unable to lock Path=" + Path, false, -1, false, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, e, "");
            }
            catch (Exception e2)
            {
                this.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, e2, "");
                throw;
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
            return LockStream;
        }

        public void MELRADEX_SleepRandom(int MinDuration, int MaxDuration)
        {
            // Random.Next excludes its upper bound, so the sleep lasts from MinDuration up to
            // MaxDuration minus 1 milliseconds. MaxDuration below MinDuration throws
            // ArgumentOutOfRangeException.
            Thread.Sleep(this.GetRandomNumber(MinDuration, MaxDuration));
        }

        /// <summary>
        /// Pushes a call-flow entry for the current task and returns the stack depth after the
        /// push. Callers pass that value to MELRADEXExit in a finally block. Exit pops back to that
        /// depth, so a nested routine that skipped its own Exit is cleaned up by its caller's Exit.
        /// This always creates the task entry if it is missing.
        /// </summary>
        public int MELRADEXEnter(string RoutineName, MELRADEXBase.EnterExitTraceLevels Trace = MELRADEXBase.EnterExitTraceLevels.Normal)
        {
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(true);
            // Each entry gets its own running stopwatch; MELRADEXExit reads it for the Dur=
            // figure.
            MELRADEXBase.ProgFlowStackEntry ProgFlowStackEntry = new MELRADEXBase.ProgFlowStackEntry();
            ProgFlowStackEntry.RoutineName = RoutineName;
            ProgFlowStackEntry.RoutineStopwatch = new Stopwatch();
            ProgFlowStackEntry.RoutineStopwatch.Start();
            int Length;
            switch (Trace)
            {
                // Normal inherits the tracing flag of the entry on top of the stack, but only once
                // the stack holds two or more entries; with none or one, tracing is on. A flag set
                // through MELRADEX_TraceStack therefore carries into the routines called below it.
                case MELRADEXBase.EnterExitTraceLevels.Normal:
                    // ProgFlow is locked for every read or change because other threads walk it,
                    // for example TaskDictionaryStatus.
                    lock (taskStatus.ProgFlow)
                    {
                        if (taskStatus.ProgFlow.Count > 1)
                        {
                            ProgFlowStackEntry.TraceStack = taskStatus.ProgFlow[taskStatus.ProgFlow.Count - 1].TraceStack;
                        }
                        else
                        {
                            ProgFlowStackEntry.TraceStack = true;
                        }
                    }
                    break;
                case MELRADEXBase.EnterExitTraceLevels.NoTracing:
                    ProgFlowStackEntry.TraceStack = false;
                    break;
                case MELRADEXBase.EnterExitTraceLevels.ForceTracing:
                    ProgFlowStackEntry.TraceStack = true;
                    break;
                default:
                    ProgFlowStackEntry.TraceStack = true;
                    break;
            }
            if (this.cMELRADEXLog.LogIsActive && ProgFlowStackEntry.TraceStack)
            {
                this.cMELRADEXLog.InsertMsg("Enter " + RoutineName, true, true);
            }
            // Length is the count after the push, which is the 1-based position of the new entry;
            // MELRADEXExit removes from that position up.
            Length = 0;
            lock (taskStatus.ProgFlow)
            {
                taskStatus.ProgFlow.Add(ProgFlowStackEntry);
                Length = taskStatus.ProgFlow.Count;
            }
            // Cleanup runs after more than 1000 new keys since the last release, when the
            // scheduled time has passed while the application log is active, or when that time is
            // under two minutes away. Each run schedules the next six minutes ahead, so the third
            // test fires four minutes later: after a run at minute 0, the first Enter from minute
            // 4 on runs another. The initial seven-minute schedule puts the first run at minute 5.
            if (this.m_TaskDictionary.Count > this.m_LastTaskDictionaryCountForRelease + 1000 || (DateTime.UtcNow > this.m_NextTaskCleanup && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive) || DateTime.UtcNow.AddMinutes(2.0) > this.m_NextTaskCleanup)
            {
                this.m_NextTaskCleanup = DateTime.UtcNow.AddMinutes(6.0);
                this.ReleaseInactiveThreads();
            }
            return Length;
        }

        public bool MELRADEX_TraceStack
        {
            get
            {
                // Reads and writes only the top entry and creates no task entry; without an entry
                // or with an empty stack the getter gives false and the setter does nothing.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                bool result;
                if (taskStatus == null)
                {
                    result = false;
                }
                else
                {
                    lock (taskStatus.ProgFlow)
                    {
                        if (taskStatus.ProgFlow.Count < 1)
                        {
                            result = false;
                        }
                        else
                        {
                            result = taskStatus.ProgFlow[taskStatus.ProgFlow.Count - 1].TraceStack;
                        }
                    }
                    return result;
                }
                return result;
            }
            set
            {
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                if (taskStatus != null)
                {
                    lock (taskStatus.ProgFlow)
                    {
                        if (taskStatus.ProgFlow.Count >= 1)
                        {
                            taskStatus.ProgFlow[taskStatus.ProgFlow.Count - 1].TraceStack = value;
                        }
                    }
                }
            }
        }

        public void MELRADEXExit(int RoutinePushLevel)
        {
            // This lookup creates an entry when the task has none, and the empty stack then leaves
            // nothing to pop.
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(true);
            string TraceLine = "";
            lock (taskStatus.ProgFlow)
            {
                if (taskStatus.ProgFlow.Count >= 1)
                {
                    // 0 means pop only the top entry. A caller whose Enter threw before returning
                    // still holds 0 in its finally block and takes this path.
                    if (RoutinePushLevel == 0)
                    {
                        RoutinePushLevel = taskStatus.ProgFlow.Count;
                    }
                    // An out-of-range level leaves the stack alone. When the log is active, a
                    // diagnostic with the stack trace and the routine names is built here and
                    // written after the lock is released.
                    if (RoutinePushLevel <= 0 || RoutinePushLevel > taskStatus.ProgFlow.Count)
                    {
                        if (this.cMELRADEXLog.LogIsActive)
                        {
                            StringBuilder DebugProg = new StringBuilder(256);
                            if (taskStatus.ProgFlow.Count >= 1)
                            {
                                DebugProg.Append(Environment.NewLine);
                                DebugProg.Append("ProgFlow: ");
                                foreach (MELRADEXBase.ProgFlowStackEntry P in taskStatus.ProgFlow)
                                {
                                    DebugProg.Append(Environment.NewLine);
                                    DebugProg.AppendFormat("    {0}", P.RoutineName);
                                }
                            }
                            TraceLine = string.Format("Invalid MELRADEXExit index={0:n0}", RoutinePushLevel) + Environment.NewLine + MELRADEXBase.StackTrace(true, 1) + DebugProg.ToString();
                        }
                    }
                    else
                    {
                        MELRADEXBase.ProgFlowStackEntry Stack = taskStatus.ProgFlow[RoutinePushLevel - 1];
                        // Removes the entry at the given level and every entry above it. Example:
                        // with five entries, Exit(3) removes entries 3, 4 and 5 and leaves two.
                        taskStatus.ProgFlow.RemoveRange(RoutinePushLevel - 1, taskStatus.ProgFlow.Count - RoutinePushLevel + 1);
                        if (this.cMELRADEXLog.LogIsActive && Stack.TraceStack)
                        {
                            // The duration comes from the popped entry's stopwatch; FormatDuration
                            // shows milliseconds up to 2000 and TimeSpan text above.
                            Stack.RoutineStopwatch.Stop();
                            TraceLine = "Exit  " + Stack.RoutineName + " Dur=" + MELRADEXBase.FormatDuration(Stack.RoutineStopwatch.Elapsed.TotalMilliseconds);
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(TraceLine))
            {
                this.cMELRADEXLog.InsertMsg(TraceLine, true, true);
            }
        }

        public int MELRADEX_StackEntries
        {
            get
            {
                // Size of the current task's call-flow stack, 0 when the task has no entry; no
                // entry is created.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                int result;
                if (taskStatus == null)
                {
                    result = 0;
                }
                else
                {
                    result = taskStatus.ProgFlow.Count;
                }
                return result;
            }
        }

        public bool MELRADEX_VerifyEmptyRoutineTrace()
        {
            // True when the task has no entry or an empty stack; no entry is created.
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
            bool result;
            if (taskStatus == null)
            {
                result = true;
            }
            else
            {
                result = (taskStatus.ProgFlow.Count < 1);
            }
            return result;
        }

        public string MELRADEX_DumpRoutineTrace()
        {
            // Reads the stack under its lock and gives empty text when the task has no entry or
            // the stack is empty; no entry is created.
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
            string result;
            if (taskStatus == null)
            {
                result = "";
            }
            else
            {
                StringBuilder RoutineTrace = new StringBuilder();
                lock (taskStatus.ProgFlow)
                {
                    if (taskStatus.ProgFlow.Count > 0)
                    {
                        for (int Index = taskStatus.ProgFlow.Count - 1; Index >= 0; Index--)
                        {
                            RoutineTrace.Insert(0, taskStatus.ProgFlow[Index].RoutineName);
                            RoutineTrace.Append(", ");
                        }
                        RoutineTrace.Length -= 2;
                    }
                }
                result = RoutineTrace.ToString();
            }
            return result;
        }

        public void MELRADEX_ErrClear()
        {
            // Replaces the stored exception with a fresh empty one; a task with no entry is left
            // without one.
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
            if (taskStatus != null)
            {
                taskStatus.TaskException = new MELRADEXException(this, "", false, 0);
            }
        }

        /// <summary>
        /// Records an error for the current task. Without AddToSaved it replaces the task's
        /// exception: a MELRADEXException passed in is stored as is, and anything else is wrapped
        /// in a new one. With AddToSaved the details are added to the exception already stored, so
        /// the task must already have an entry. RaiseIt throws whichever exception ends up stored.
        /// </summary>
        public void MELRADEX_ErrAttach(int Number = 0, string Desc = "", bool RaiseIt = false, int DLLErrorCode = -1, bool AddToSaved = false, MELRADEXBase.EventSeverity EventSeverity = MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory EventCategory = MELRADEXBase.EventCategory.None, Exception Exception = null, string Suffix = "")
        {
            // A DLL error code other than -1 becomes a negative number when no number was given:
            // DLLErrorCode 5 gives Number -5, and -5 also gives -5.
            if (DLLErrorCode != -1 && Number == 0)
            {
                Number = -Math.Abs(DLLErrorCode);
            }
            if (!AddToSaved)
            {
                // An exception passed without a severity is stored as a warning in the Exception
                // category, replacing whatever category was passed.
                if (Exception != null && EventSeverity == MELRADEXBase.EventSeverity.Event_None)
                {
                    EventSeverity = MELRADEXBase.EventSeverity.Event_Warning;
                    EventCategory = MELRADEXBase.EventCategory.Exception;
                }
                // A MELRADEXException is stored as given; Number, Desc, severity, category and
                // Suffix are not applied to it in this branch, which writes it to the log when the
                // log is active.
                if (Exception != null && Exception is MELRADEXException)
                {
                    this.MELRADEX_ThreadException = (MELRADEXException)Exception;
                    if (this.cMELRADEXLog.LogIsActive)
                    {
                        string TraceLine = this.MELRADEX_ThreadException.ToString();
                        // Warnings and worse get the process's thread, handle and memory figures
                        // appended to the trace line, unless the message already contains a
                        // Threads= part.
                        if (this.MELRADEX_ThreadException.EventSeverity >= MELRADEXBase.EventSeverity.Event_Warning && !this.MELRADEX_ThreadException.Message.Contains("Threads="))
                        {
                            Process proc = System.Diagnostics.Process.GetCurrentProcess();
                            TraceLine += Environment.NewLine + string.Format("Threads={0:n0}, HandleCount={1:n0}, PrivateMemorySize={2}, WorkingSet={3}", proc.Threads.Count, proc.HandleCount, MELRADEXBase.FormatByteCount(proc.PrivateMemorySize64, false, false, false), MELRADEXBase.FormatByteCount(proc.WorkingSet64, false, false, false));
                        }
                        this.cMELRADEXLog.InsertMsg(TraceLine, true, true);
                    }
                    if (RaiseIt)
                    {
                        throw this.MELRADEX_ThreadException;
                    }
                }
                else
                {
                    // Anything else, including a plain description with no exception, is wrapped
                    // in a new MELRADEXException built from the arguments.
                    MELRADEXException MELRADEXExceptionObj = new MELRADEXException(this, true, Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
                    this.MELRADEX_ThreadException = MELRADEXExceptionObj;
                    if (RaiseIt)
                    {
                        throw MELRADEXExceptionObj;
                    }
                }
                return;
            }
            // MELRADEX_ThreadException is null when the current task has no entry.
            MELRADEXException MELRADEXException_ = this.MELRADEX_ThreadException;
            // AddNew adds these details to the exception already stored.
            MELRADEXException_.AddNew(Exception, Number, Desc, EventSeverity, EventCategory, Suffix);
            if (RaiseIt)
            {
                throw MELRADEXException_;
            }
        }

        /// <summary>
        /// Throws the current task's stored exception, first setting its number to 1010 (Fail in
        /// MELRADEXErrCodes) if it has none. Does nothing when the current task has no entry.
        /// </summary>
        public void MELRADEX_ErrRaise()
        {
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
            if (taskStatus != null)
            {
                if (taskStatus.TaskException.ErrNumber == 0)
                {
                    taskStatus.TaskException.ErrNumber = 1010;
                }
                if (this.cMELRADEXLog.LogIsActive)
                {
                    this.cMELRADEXLog.InsertMsg(string.Format("Raising error #{0}: {1}; StackTrace={2}", taskStatus.TaskException.ErrNumber, MELRADEXException.MELRADEX_ExceptionMessage(taskStatus.TaskException), taskStatus.TaskException.StackTrace), true, true);
                }
                throw taskStatus.TaskException;
            }
        }

        public string MELRADEX_StringFromObj(object ObjVal)
        {
            string tempMELRADEX_StringFromObj;
            // null and DBNull both give empty text; other values go through Convert.ToString with
            // the current culture.
            if (ObjVal is null)
            {
                tempMELRADEX_StringFromObj = "";
            }
            else if (Convert.IsDBNull(ObjVal))
            {
                tempMELRADEX_StringFromObj = "";
            }
            else
            {
                tempMELRADEX_StringFromObj = ObjVal is null ? null : Convert.ToString(ObjVal);
            }
            return tempMELRADEX_StringFromObj;
        }

        public string MELRADEX_GetAppPath()
        {
            try
            {
                // The folder of the process's main module with a trailing backslash, cached after
                // the first successful lookup; a failure is recorded and rethrown.
                if (!string.IsNullOrWhiteSpace(this.MELRADEX_GetAppPath_ApplPath))
                {
                    return this.MELRADEX_GetAppPath_ApplPath;
                }
                this.MELRADEX_GetAppPath_ApplPath = this.MELRADEX_BackslashAtEnd(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "\\");
            }
            catch (Exception e)
            {
                this.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Event_None, MELRADEXBase.EventCategory.None, e, "");
                throw;
            }
            return this.MELRADEX_GetAppPath_ApplPath;
        }

        public double MELRADEX_DBDuration(DateTime DateVal)
        {
            double tempMELRADEX_DBDuration;
            // Turns a duration stored as a date into seconds, choosing the base by range: before
            // the earlier cutoff it is measured from DateZero, from there up to DBDateZero from
            // that cutoff, after the later cutoff only the time of day counts, and the rest is
            // measured from DBDateZero. Example: DBDateZero plus 90 seconds gives 90.
            if (DateVal < new DateTime(1899, 12, 30))
            {
                tempMELRADEX_DBDuration = DateVal.Subtract(MELRADEXBase.DateZero).TotalSeconds;
            }
            else if (DateVal < MELRADEXBase.DBDateZero)
            {
                tempMELRADEX_DBDuration = DateVal.Subtract(new DateTime(1899, 12, 30)).TotalSeconds;
            }
            else if (DateVal > new DateTime(2000, 1, 1))
            {
                tempMELRADEX_DBDuration = DateVal.TimeOfDay.TotalSeconds;
            }
            else
            {
                tempMELRADEX_DBDuration = DateVal.Subtract(MELRADEXBase.DBDateZero).TotalSeconds;
            }
            return tempMELRADEX_DBDuration;
        }

        public string MELRADEX_MarshalString(IntPtr ptrString, int NumCharacters = -1)
        {
            string tempMELRADEX_MarshalString;
            // A negative count reads up to the first NUL; 0 gives empty text without touching the
            // pointer; a positive count reads exactly that many UTF-16 characters and then drops
            // one trailing NUL, and only one.
            if (NumCharacters < 0)
            {
                tempMELRADEX_MarshalString = Marshal.PtrToStringUni(ptrString);
            }
            else if (NumCharacters == 0)
            {
                tempMELRADEX_MarshalString = "";
            }
            else
            {
                tempMELRADEX_MarshalString = Marshal.PtrToStringUni(ptrString, NumCharacters);
                if (tempMELRADEX_MarshalString.EndsWith('\0'.ToString()))
                {
                    tempMELRADEX_MarshalString = tempMELRADEX_MarshalString.Substring(0, tempMELRADEX_MarshalString.Length - 1);
                }
            }
            return tempMELRADEX_MarshalString;
        }

        public string[] MELRADEX_MarshalMultiString(IntPtr ptrBuffer, int BufferSize)
        {
            // BufferSize is in bytes and halved to a character count. The buffer holds
            // NUL-terminated strings one after another; reading stops at an empty string, a NUL
            // right at the current position, or when no NUL remains.
            string StrBuffer = Marshal.PtrToStringUni(ptrBuffer, BufferSize / 2);
            string[] SaveElements = new string[0];
            int CurPos1 = 1;
            while (CurPos1 < BufferSize / 2)
            {
                // Positions are 1-based. Example: ab, NUL, c, NUL, NUL in 12 bytes gives ab, then
                // c, and the loop ends at position 6, which reaches the 6-character limit.
                int NextPos1 = StrBuffer.IndexOf('\0', CurPos1 - 1) + 1;
                if (NextPos1 == CurPos1 || NextPos1 <= 0)
                {
                    break;
                }
                // The array grows by one slot for each string found.
                Array.Resize<string>(ref SaveElements, SaveElements.GetUpperBound(0) + 2);
                SaveElements[SaveElements.GetUpperBound(0)] = StrBuffer.Substring(CurPos1 - 1, NextPos1 - CurPos1);
                CurPos1 = NextPos1 + 1;
            }
            string[] tempMELRADEX_MarshalMultiString = new string[SaveElements.Length];
            Array.Copy(SaveElements, tempMELRADEX_MarshalMultiString, SaveElements.Length);
            return tempMELRADEX_MarshalMultiString;
        }

        public string MELRADEX_DisplayArray(string[] StringArray, bool SingleLine = false)
        {
            return MELRADEXBase.DisplayArray(StringArray, SingleLine);
        }

        public static string DisplayArray(string[] StringArray, bool SingleLine = false)
        {
            StringBuilder sb = new StringBuilder(32);
            // null gives empty text; elements are joined by ', ' or by line breaks.
            if (StringArray != null)
            {
                for (int Index = 0; Index <= StringArray.GetUpperBound(0); Index++)
                {
                    if (Index > 0)
                    {
                        if (SingleLine)
                        {
                            sb.Append(", ");
                        }
                        else
                        {
                            sb.Append(Environment.NewLine);
                        }
                    }
                    sb.Append(StringArray[Index]);
                }
            }
            return sb.ToString();
        }

        public string MELRADEX_RemoveLikeCharacters(string InputStr)
        {
            StringBuilder Outstr = new StringBuilder(260);
            int MaxPos = InputStr.Length;
            // Wraps each [ and # in brackets, so in patterns that read [x] as a one-character set
            // they match themselves: a#b[ becomes a[#]b[[]. null throws.
            for (int CurPos1 = 1; CurPos1 <= MaxPos; CurPos1++)
            {
                string Chr = InputStr.Substring(CurPos1 - 1, 1);
                if (Chr == "[" || Chr == "#")
                {
                    Outstr.Append("[" + InputStr.Substring(CurPos1 - 1, 1) + "]");
                }
                else
                {
                    Outstr.Append(InputStr.Substring(CurPos1 - 1, 1));
                }
            }
            return Outstr.ToString();
        }

        public string MELRADEX_DumpMemory(IntPtr ptrMemory, int NumBytes)
        {
            return MELRADEXBase.DisplayMemory(ptrMemory, NumBytes, false);
        }

        public static string DisplayMemory(IntPtr ptrMemory, int NumBytes)
        {
            return MELRADEXBase.DisplayMemory(ptrMemory, NumBytes, false);
        }

        public static string DisplayMemory(IntPtr ptrMemory, int NumBytes, bool RelativeAddr)
        {
            // Hex dump at 16 bytes per line: the address, four groups of four bytes in uppercase
            // hex, and the printable characters between asterisks. Rows equal to the last printed
            // row collapse into one --Same-- line; the test runs only while more than 16 bytes
            // remain, so the last row is always printed. NumBytes bytes must be readable from
            // ptrMemory.
            StringBuilder DumpMemory = new StringBuilder(1024);
            StringBuilder CharString = new StringBuilder(18);
            int[] CurrentData = new int[4];
            int[] LastData = new int[4];
            bool SkippedData = false;
            int ByteOffset = 0;
            int RemainingBytes = NumBytes;

            while (RemainingBytes > 0)
            {
                bool PrintBuffer;
                if (RemainingBytes <= 16)
                {
                    PrintBuffer = true;
                }
                else
                {
                    // The 16 bytes are read as four ints only to compare them with the last
                    // printed row.
                    CurrentData[0] = Marshal.ReadInt32(ptrMemory, 0);
                    CurrentData[1] = Marshal.ReadInt32(ptrMemory, 4);
                    CurrentData[2] = Marshal.ReadInt32(ptrMemory, 8);
                    CurrentData[3] = Marshal.ReadInt32(ptrMemory, 12);
                    // The first row is always printed, because the output is still empty.
                    if (CurrentData[0] == LastData[0] && CurrentData[1] == LastData[1] && CurrentData[2] == LastData[2] && CurrentData[3] == LastData[3] && DumpMemory.Length > 0)
                    {
                        SkippedData = true;
                        ptrMemory = IntPtr.Add(ptrMemory, 16);
                        ByteOffset += 16;
                        RemainingBytes -= 16;
                        continue;
                    }
                    PrintBuffer = true;
                }
                // The marker goes out just before the next printed row, so a run of skipped rows
                // shows as a single marker.
                if (SkippedData & PrintBuffer)
                {
                    SkippedData = false;
                    DumpMemory.Append(Environment.NewLine);
                    DumpMemory.Append("          --Same--");
                }

                LastData[0] = CurrentData[0];
                LastData[1] = CurrentData[1];
                LastData[2] = CurrentData[2];
                LastData[3] = CurrentData[3];

                DumpMemory.Append(Environment.NewLine);
                if (RelativeAddr)
                {
                    // Relative offsets print in decimal and hex, offset 16 giving +0016 0x0010;
                    // absolute mode prints the pointer value in hex.
                    DumpMemory.Append(string.Format("+{0:d4} 0x{0:x4}", ByteOffset));
                }
                else
                {
                    DumpMemory.Append(ptrMemory.ToInt64().ToString("x8"));
                }
                DumpMemory.Append("  ");
                if (CharString.Length > 0)
                {
                    CharString.Remove(0, CharString.Length);
                }
                // The character column opens with '*' and gets one character per byte, 17 in a
                // full row; short rows are padded to 17 so the closing '*' lines up.
                CharString.Append("*");
                int CurPos;
                for (CurPos = 1; CurPos <= 4; CurPos++)
                {
                    if (RemainingBytes >= 4)
                    {
                        MELRADEXBase.DisplayHexFromPtr(ptrMemory, 4, ref DumpMemory, ref CharString);
                        DumpMemory.Append(' ');
                    }
                    else
                    {
                        MELRADEXBase.DisplayHexFromPtr(ptrMemory, RemainingBytes, ref DumpMemory, ref CharString);
                        // Pads a short group to full width: two spaces per missing byte, one for
                        // the gap after the group, and nine for each group not reached. Example:
                        // one byte left in group 2 gives 3 times 2, plus 1, plus 18, that is 25
                        // spaces.
                        DumpMemory.Append(new string(' ', (4 - RemainingBytes) * 2 + 1 + 9 * (4 - CurPos)));
                        CharString.Append(new string(' ', 17 - CharString.Length));
                    }
                    ptrMemory = IntPtr.Add(ptrMemory, 4);
                    ByteOffset += 4;
                    RemainingBytes -= 4;
                    // When the data ends exactly at a group boundary before the fourth group, the
                    // unreached groups are padded at nine characters each: an 8-byte tail ends
                    // after group 2 and gets 18 spaces.
                    if (RemainingBytes <= 0)
                    {
                        if (CharString.Length >= 17)
                        {
                            break;
                        }
                        DumpMemory.Append(new string(' ', 9 * (4 - CurPos)));
                        CharString.Append(new string(' ', 17 - CharString.Length));
                        break;
                    }
                }
                DumpMemory.Append(CharString);
                DumpMemory.Append('*');
            }
            return DumpMemory.ToString();
        }

        public static unsafe string DumpHexFromBytes(byte[] byteArray)
        {
            // Pins the array so the garbage collector cannot move it while DisplayMemory reads
            // through the pointer; offsets are shown relative to the start, and an empty array
            // gives empty text.
            fixed (byte* ptr = byteArray)
            {
                byte* ptrByteArray = ptr;
                return MELRADEXBase.DisplayMemory((IntPtr)ptrByteArray, byteArray.Length, true);
            }
        }

        private static void DisplayHexFromPtr(IntPtr Pointer, int DataLen, ref StringBuilder HexString, ref StringBuilder CharString)
        {
            // Appends two uppercase hex digits per byte to HexString and one character to
            // CharString: the byte itself when it is a letter, digit, space or one of the listed
            // punctuation marks, else '.'. Example: 0x41 adds 41 and A, and 0x0A adds 0A and '.'.
            for (int Index = 1; Index <= DataLen; Index++)
            {
                byte Piece = Marshal.ReadByte(Pointer);
                char ch = (char)Piece;
                if (" 01234567890abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ~!@#$%^&*()_+`{}[]:;\"'<>,.?/|\\".IndexOf(ch) >= 0)
                {
                    CharString.Append(ch);
                }
                else
                {
                    CharString.Append('.');
                }
                // High nibble, then low nibble, each used as an index into the digit string.
                int hInt = (int)((Piece & 240) >> 4);
                int lInt = (int)(Piece & 15);
                HexString.Append("0123456789ABCDEF".Substring(hInt, 1));
                HexString.Append("0123456789ABCDEF".Substring(lInt, 1));

                Pointer = IntPtr.Add(Pointer, 1);
            }
        }

        public string MELRADEX_TimeSpanDisplay(TimeSpan Interval, bool FractionalSeconds = false)
        {
            // The instance form always shows seconds.
            return MELRADEXBase.TimeSpanDisplay(Interval, true, FractionalSeconds);
        }

        public static string TimeSpanDisplay(TimeSpan Interval, bool ShowSeconds = false, bool FractionalSeconds = false)
        {
            // A negative interval is shown by its size, and a zero one reads as zero minutes.
            if (Interval.Ticks < 0L)
            {
                Interval = new TimeSpan(-Interval.Ticks);
            }
            if (Interval.TotalSeconds <= 0.0)
            {
                return "zero minutes";
            }
            StringBuilder DispDays = new StringBuilder();
            if (Interval.Days != 0)
            {
                if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                {
                    if (Interval.Days > 1)
                    {
                        DispDays.AppendFormat("{0:n0} days", Interval.Days);
                    }
                    else
                    {
                        DispDays.Append("1 day");
                    }
                }
                else if (Interval.Days > 1)
                {
                    DispDays.AppendFormat("{0:n0} days", Interval.Days);
                }
                else
                {
                    DispDays.Append("1 day");
                }
            }
            // This binds as (under two days or ShowSeconds) and a nonzero hour, since && is weaker
            // than |. Example: 3 days 5 hours without ShowSeconds prints only 3 days, because
            // hours need under two days and minutes need under four hours.
            if (Interval.TotalDays < 2.0 | ShowSeconds && Interval.Hours != 0)
            {
                // Text already present means an earlier part was written, so a separator goes
                // first; the same test recurs for each later part.
                if (DispDays.Length > 1)
                {
                    DispDays.Append(", ");
                }
                if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                {
                    if (Interval.Hours != 1)
                    {
                        DispDays.AppendFormat("{0:n0} hours", Interval.Hours);
                    }
                    else
                    {
                        DispDays.Append("1 hour");
                    }
                }
                else if (Interval.Hours != 1)
                {
                    DispDays.AppendFormat("{0:n0} hours", Interval.Hours);
                }
                else
                {
                    DispDays.Append("1 hour");
                }
            }
            // Minutes appear below four hours or when seconds are shown; with ShowSeconds a zero
            // minute count is left out.
            if (Interval.TotalHours < 4.0 | ShowSeconds)
            {
                if (Interval.Minutes != 0 || (Interval.Minutes == 0 && !ShowSeconds))
                {
                    if (DispDays.Length > 1)
                    {
                        DispDays.Append(", ");
                    }
                    if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                    {
                        // Without seconds, short intervals fold the seconds into a one-decimal
                        // minute count: 90 seconds gives 1.5 minutes.
                        if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                        {
                            double DecMins = (double)Interval.Minutes + (double)Interval.Seconds / 60.0;
                            DispDays.AppendFormat("{0:n1} minutes", DecMins);
                        }
                        else if (Interval.Minutes != 1)
                        {
                            DispDays.AppendFormat("{0:n0} minutes", Interval.Minutes);
                        }
                        else
                        {
                            DispDays.Append("1 minute");
                        }
                    }
                    else if (!ShowSeconds && Interval.TotalMinutes < 5.0)
                    {
                        double DecMins = (double)Interval.Minutes + (double)Interval.Seconds / 60.0;
                        DispDays.AppendFormat("{0:n1} minutes", DecMins);
                    }
                    else if (Interval.Minutes != 1)
                    {
                        DispDays.AppendFormat("{0:n0} minutes", Interval.Minutes);
                    }
                    else
                    {
                        DispDays.Append("1 minute");
                    }
                }
            }
            if (ShowSeconds)
            {
                // Seconds plus milliseconds with three decimals: 2.5 seconds gives 2.500 seconds.
                // A zero value writes nothing.
                if (FractionalSeconds)
                {
                    double TotalSeconds = (double)Interval.Seconds + (double)Interval.Milliseconds / 1000.0;
                    if (TotalSeconds != 0.0)
                    {
                        if (DispDays.Length > 1)
                        {
                            DispDays.Append(", ");
                        }
                        DispDays.Append(TotalSeconds.ToString("0.000"));
                        if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                        {
                            if (TotalSeconds != 1.0)
                            {
                                DispDays.Append(" seconds");
                            }
                            else
                            {
                                DispDays.Append(" second");
                            }
                        }
                        else if (TotalSeconds != 1.0)
                        {
                            DispDays.Append(" seconds");
                        }
                        else
                        {
                            DispDays.Append(" second");
                        }
                    }
                }
                else if (Interval.Seconds != 0)
                {
                    if (DispDays.Length > 1)
                    {
                        DispDays.Append(", ");
                    }
                    DispDays.Append(Interval.Seconds.ToString());
                    if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                    {
                        if (Interval.Seconds != 1)
                        {
                            DispDays.Append(" seconds");
                        }
                        else
                        {
                            DispDays.Append(" second");
                        }
                    }
                    else if (Interval.Seconds != 1)
                    {
                        DispDays.Append(" seconds");
                    }
                    else
                    {
                        DispDays.Append(" second");
                    }
                }
            }
            return DispDays.ToString();
        }

        /// <summary>
        /// Returns "" at or below MELRADEX_MinimumEstimate, which is 5 s by default. Otherwise it
        /// uses the largest unit whose total is above one: days, then total hours, then total
        /// minutes, then seconds rounded to the nearest ten. Examples: 1 day 5 h gives 29 hours
        /// remaining, and 84 s gives 80 seconds remaining.
        /// </summary>
        public string MELRADEX_DescribeEstimate(ref TimeSpan Estimate)
        {
            if (TimeSpan.Compare(Estimate, this.MELRADEX_MinimumEstimate) <= 0)
            {
                return "";
            }
            string tempMELRADEX_DescribeEstimate;
            // Both branches apply the same thresholds; the second passes each text through
            // MELRADEX_Msg.
            if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
            {
                int Days = Estimate.Days;
                if (Days > 1)
                {
                    string text = string.Format("{0:n0} days remaining", Days);
                    return text;
                }
                // Each step folds the larger unit in: 1 hour 30 minutes gives Hours 1, which is
                // not above 1, so Minutes becomes 30 plus 60 and the text reads 90 minutes
                // remaining.
                int Hours = Estimate.Hours + Days * 24;
                if (Hours > 1)
                {
                    string text = string.Format("{0:n0} hours remaining", Hours);
                    return text;
                }
                int Minutes = Estimate.Minutes + Hours * 60;
                if (Minutes > 1)
                {
                    string text = string.Format("{0:n0} minutes remaining", Minutes);
                    return text;
                }
                int Seconds = Estimate.Seconds + Minutes * 60;
                // Integer rounding to the nearest ten with halves going up: 85 becomes 90.
                Seconds = (Seconds + 5) / 10 * 10;
                tempMELRADEX_DescribeEstimate = string.Format("{0:n0} seconds remaining", Seconds);
            }
            else
            {
                int Days = Estimate.Days;
                if (Days > 1)
                {
                    string text = MELRADEXBaseSource.MELRADEX_Msg(string.Format("{0:n0} days remaining", Days));
                    return text;
                }
                int Hours = Estimate.Hours + Days * 24;
                if (Hours > 1)
                {
                    string text = MELRADEXBaseSource.MELRADEX_Msg(string.Format("{0:n0} hours remaining", Hours));
                    return text;
                }
                int Minutes = Estimate.Minutes + Hours * 60;
                if (Minutes > 1)
                {
                    string text = MELRADEXBaseSource.MELRADEX_Msg(string.Format("{0:n0} minutes remaining", Minutes));
                    return text;
                }
                int Seconds = Estimate.Seconds + Minutes * 60;
                Seconds = (Seconds + 5) / 10 * 10;
                tempMELRADEX_DescribeEstimate = MELRADEXBaseSource.MELRADEX_Msg(string.Format("{0:n0} seconds remaining", Seconds));
            }
            return tempMELRADEX_DescribeEstimate;
        }

        public static string MELRADEX_RemoveStringsInParens(string InString)
        {
            // Keeps each pair of parentheses and removes what lies between them: f(a, b) x(y)
            // gives f() x(). An unclosed '(' keeps the rest of the text, and null or blank input
            // gives empty text.
            if (string.IsNullOrWhiteSpace(InString))
            {
                return "";
            }
            StringBuilder Outstr = new StringBuilder(260);
            int FromStart = 0;
            int FromEnd = 0;
            do
            {
                FromEnd = InString.IndexOf('(', FromEnd);
                if (FromEnd < 0)
                {
                    break;
                }
                // FromEnd now points just past the '(' that goes into the copied piece; copying
                // resumes at the matching ')'.
                FromEnd++;
                Outstr.Append(InString.Substring(FromStart, FromEnd - FromStart));
                FromStart = FromEnd;
                FromEnd = InString.IndexOf(')', FromEnd);
                if (FromEnd < 0)
                {
                    break;
                }
                FromStart = FromEnd;
            }
            while (true);
            if (FromStart < InString.Length)
            {
                Outstr.Append(InString.Substring(FromStart));
            }
            return Outstr.ToString();
        }

        public string MELRADEX_DisplayObject(object Obj)
        {
            return MELRADEXBase.DisplayObject(Obj);
        }

        public static string DisplayObject(object Obj)
        {
            // null and DBNull get placeholders. Integers are grouped, 1234567 giving 1,234,567 in
            // English cultures; decimals get four places, float and double the general format, and
            // DateTime a fixed year-first 24-hour pattern. Other types use ToString.
            if (Obj is null)
            {
                return "(Nothing)";
            }
            if (Convert.IsDBNull(Obj))
            {
                return "(DBNull)";
            }
            if (Obj is string)
            {
                return Obj.ToString();
            }
            else if (Obj is long)
            {
                return System.Convert.ToInt64(Obj).ToString("n0");
            }
            else if (Obj is int)
            {
                return System.Convert.ToInt32(Obj).ToString("n0");
            }
            if (Obj is decimal)
            {
                return System.Convert.ToDecimal(Obj).ToString("n4");
            }
            else if (Obj is float)
            {
                return System.Convert.ToSingle(Obj).ToString("g");
            }
            else if (Obj is double)
            {
                return System.Convert.ToDouble(Obj).ToString("g");
            }
            else if (Obj is Guid)
            {
                return ((Guid)Obj).ToString();
            }
            else if (Obj is DateTime)
            {
                return System.Convert.ToDateTime(Obj).ToString("yyyy-MM-dd HH:mm:ss");
            }
            return Obj.ToString();
        }

        public string ThreadSessionId
        {
            get
            {
                // The getter creates no entry and gives empty text without one.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                string result;
                if (taskStatus == null)
                {
                    result = "";
                }
                else
                {
                    result = taskStatus.SessionId;
                }
                return result;
            }
            set
            {
                // Only a non-empty value creates the task entry; clearing a task that has none
                // does nothing, and null is stored as empty text.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(!string.IsNullOrEmpty(value));
                if (taskStatus != null)
                {
                    taskStatus.SessionId = (value ?? "");
                }
            }
        }

        private MELRADEXBase.TaskStatus CurrentTaskStatus(bool AllowCreate)
        {
            MELRADEXBase.TaskStatus taskStatus = null;
            // The loop repeats only when a ThreadAbortException interrupts the lookup; otherwise
            // the first pass returns.
            while (taskStatus == null)
            {
                try
                {
                    taskStatus = null;
                    // Key computation, lookup and insertion all happen under the m_TaskDictionary
                    // lock, so two threads with the same key cannot both add an entry.
                    lock (this.m_TaskDictionary)
                    {
                        string TaskKey = this.CurrentTaskKey();
                        if (!this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                        {
                            if (!AllowCreate)
                            {
                                return null;
                            }
                            taskStatus = new MELRADEXBase.TaskStatus();
                            taskStatus.TaskKey = TaskKey;
                            taskStatus.LogForTaskKey = null;
                            taskStatus.SessionId = "";
                            // Each new entry starts with an empty stored exception, so
                            // TaskException is not null for an entry built here.
                            taskStatus.TaskException = new MELRADEXException(this, "", false, 0);
                            this.m_TaskDictionary.Add(TaskKey, taskStatus);
                            if (this.m_TaskDictionary.Count > this.m_MaxTaskDictionaryCount)
                            {
                                this.m_MaxTaskDictionaryCount = this.m_TaskDictionary.Count;
                            }
                        }
                        // Records every managed thread that has used this key, since async work
                        // can run on several; only trace output reads the set.
                        taskStatus.ManagedThreadIdList.Add(Thread.CurrentThread.ManagedThreadId);
                    }
                }
                catch (ThreadAbortException)
                {
                    taskStatus = null;
                }
            }
            return taskStatus;
        }

        /// <summary>
        /// Lets a log register itself against a task key; ExitExecutionContext later calls
        /// TaskReleaseByKey on every log in the list. Unknown keys are ignored, so no entry is
        /// created here.
        /// </summary>
        internal void AddLogReference(string TaskKey, MELRADEXLog Log)
        {
            lock (this.m_TaskDictionary)
            {
                MELRADEXBase.TaskStatus taskStatus = null;
                if (this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                {
                    taskStatus.AssociatedLogs.Add(Log);
                }
            }
        }

        /// <summary>
        /// Undoes AddLogReference; unknown keys are ignored.
        /// </summary>
        internal void RemoveLogReference(string TaskKey, MELRADEXLog Log)
        {
            lock (this.m_TaskDictionary)
            {
                MELRADEXBase.TaskStatus taskStatus = null;
                if (this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                {
                    taskStatus.AssociatedLogs.Remove(Log);
                }
            }
        }

        public void ExitExecutionContext()
        {
            // Called at the end of each task started by the launchers in this class. The entry is
            // removed under the lock, and its logs are told afterwards, outside it.
            string TaskKey = this.CurrentTaskKey();
            List<string> LogsToClean = new List<string>();
            MELRADEXBase.TaskStatus taskStatus = null;
            lock (this.m_TaskDictionary)
            {
                if (!this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                {
                    return;
                }
                this.m_TaskDictionary.Remove(TaskKey);
            }
            // These writes happen after the entry is gone, so the count shown already excludes
            // this key.
            foreach (MELRADEXLog TaskLog in taskStatus.AssociatedLogs)
            {
                if (TaskLog.LogIsActive)
                {
                    TaskLog.InsertMsg(string.Format("{0} Removed TaskKey={1}, m_TaskDictionary.Count={2:n0}, m_MaxTaskDictionaryCount={3:n0}, ManagedThreadIdList: {4}", new object[]
                    {
                        "ExitExecutionContext",
                        TaskKey,
                        this.m_TaskDictionary.Count,
                        this.m_MaxTaskDictionaryCount,
                        string.Join<int>(",", taskStatus.ManagedThreadIdList)
                    }), true, true);
                }
            }
            // Each associated log drops its own state for this key.
            foreach (MELRADEXLog TaskLog in taskStatus.AssociatedLogs)
            {
                TaskLog.TaskReleaseByKey(TaskKey);
            }
            taskStatus.AssociatedLogs.Clear();
            // Takes this key out of every LogTaskId's user set and notes the ids left with no
            // users.
            lock (this.m_TaskDictionary)
            {
                foreach (KeyValuePair<string, MELRADEXBase.TaskLogStatus> TaskLog2 in this.m_TaskLogs)
                {
                    if (TaskLog2.Value.TaskKeysUsingLog.Remove(TaskKey) && TaskLog2.Value.TaskKeysUsingLog.Count == 0)
                    {
                        LogsToClean.Add(TaskLog2.Key);
                    }
                }
            }
            foreach (string TaskLogKey in LogsToClean)
            {
                MELRADEXLog LogToClean = null;
                lock (this.m_TaskDictionary)
                {
                    MELRADEXBase.TaskLogStatus TaskLogStatus;
                    // The status is fetched again under a fresh lock because another task may have
                    // joined or closed the id between the two passes.
                    if (this.m_TaskLogs.TryGetValue(TaskLogKey, out TaskLogStatus))
                    {
                        if (TaskLogStatus.TaskKeysUsingLog.Count > 0)
                        {
                            continue;
                        }
                        // An unused log is closed only when it allows inactive close or the
                        // program is terminating; otherwise it stays in m_TaskLogs for
                        // ReleaseInactiveTasks to judge later.
                        if (!TaskLogStatus.LogForLogTaskId.AllowInactiveClose && !MELRADEXBaseSource.cMELRADEX.MELRADEX_TerminateProgram)
                        {
                            continue;
                        }
                        LogToClean = TaskLogStatus.LogForLogTaskId;
                        this.m_TaskLogs.Remove(TaskLogKey);
                    }
                }
                if (LogToClean != null)
                {
                    LogToClean.Dispose();
                    LogToClean = null;
                }
            }
        }

        public void ReleaseInactiveThreads()
        {
            // With AsyncLocal keys, the default, the work goes to ReleaseInactiveTasks; the rest
            // serves the thread-keyed mode.
            if (s_UseAsyncLocal)
            {
                ReleaseInactiveTasks();
                return;
            }
            try
            {
                Dictionary<Guid, LogToRelease> LogsToRelease = new Dictionary<Guid, LogToRelease>();
                lock (this.m_TaskDictionary)
                {
                    List<string> KeysToDelete = new List<string>();
                    // In thread-keyed mode each entry is queued for removal whatever its state; a
                    // thread that still runs gets a new entry the next time one is created for it.
                    foreach (var kv in this.m_TaskDictionary)
                    {
                        MELRADEXBase.TaskStatus taskStatus = kv.Value;
                        KeysToDelete.Add(kv.Key);
                        // Logs are gathered only for thread keys, or when no LogTaskId logs exist.
                        // Each log is listed once by its UniqueId and marked for disposal when any
                        // of its keys has no LogTaskId; the application log is added unmarked for
                        // keys with no log of their own.
                        if (taskStatus.TaskKey.StartsWith("M") || this.m_TaskLogs.Count == 0)
                        {
                            if (taskStatus.LogForTaskKey != null)
                            {
                                LogToRelease LogToRelease;
                                if (!LogsToRelease.TryGetValue(taskStatus.LogForTaskKey.UniqueId, out LogToRelease))
                                {
                                    LogToRelease = new LogToRelease();
                                    LogToRelease.cLog = taskStatus.LogForTaskKey;
                                    LogToRelease.DisposeLog = false;
                                    LogsToRelease.Add(LogToRelease.cLog.UniqueId, LogToRelease);
                                }
                                LogToRelease.TaskIdsToRelease.Add(taskStatus.TaskKey);
                                if (string.IsNullOrEmpty(taskStatus.LogTaskId))
                                {
                                    LogToRelease.DisposeLog = true;
                                }
                            }
                            else if (m_MELRADEXLog != null && !LogsToRelease.ContainsKey(this.m_MELRADEXLog.UniqueId))
                            {
                                LogToRelease LogToRelease = new LogToRelease();
                                LogToRelease.cLog = this.m_MELRADEXLog;
                                LogToRelease.DisposeLog = false;
                                LogToRelease.TaskIdsToRelease.Add(taskStatus.TaskKey);
                                LogsToRelease.Add(LogToRelease.cLog.UniqueId, LogToRelease);
                            }
                        }
                    }
                    foreach (string Key in KeysToDelete)
                    {
                        this.m_TaskDictionary.Remove(Key);
                    }
                }
                // Marked logs are disposed after the lock is released.
                foreach (LogToRelease LogToRelease2 in LogsToRelease.Values)
                {
                    if (LogToRelease2.DisposeLog)
                    {
                        LogToRelease2.cLog.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ReleaseInactiveTasks()
        {
            // The caller's LogTaskId is saved here so it can be assigned again after each log is
            // disposed.
            string OriginalLogTaskId = MELRADEXBaseSource.cMELRADEX.LogTaskId;
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("ReleaseInactiveTasks m_TaskDictionary.Count={0:n0}, m_TaskLogs.Count={1:n0}, m_MaxTaskDictionaryCount={2:n0}", this.m_TaskDictionary.Count, this.m_TaskLogs.Count, this.m_MaxTaskDictionaryCount), true, true);
            }
            List<string> TaskLogsToClean = new List<string>();
            List<string> KeysToDelete = new List<string>();
            lock (this.m_TaskDictionary)
            {
                foreach (KeyValuePair<string, MELRADEXBase.TaskStatus> kv in this.m_TaskDictionary)
                {
                    MELRADEXBase.TaskStatus taskStatus = kv.Value;
                    // An entry with no LogTaskId and no routine on its stack drops its log
                    // references, which lets the next test remove it.
                    if (string.IsNullOrEmpty(taskStatus.LogTaskId) && taskStatus.AssociatedLogs.Count > 0 && taskStatus.ProgFlow.Count == 0)
                    {
                        taskStatus.AssociatedLogs.Clear();
                    }
                    // Entries with no log references and an empty call-flow stack are removed and
                    // taken out of their LogTaskId's user set; entries with routines still on the
                    // stack stay.
                    if (taskStatus.AssociatedLogs.Count == 0 && taskStatus.ProgFlow.Count == 0)
                    {
                        string key = kv.Key;
                        KeysToDelete.Add(key);
                        if (!string.IsNullOrEmpty(taskStatus.LogTaskId))
                        {
                            MELRADEXBase.TaskLogStatus taskLogStatus;
                            if (this.m_TaskLogs.TryGetValue(taskStatus.LogTaskId, out taskLogStatus))
                            {
                                taskLogStatus.TaskKeysUsingLog.Remove(key);
                            }
                        }
                    }
                }
                foreach (string Key in KeysToDelete)
                {
                    this.m_TaskDictionary.Remove(Key);
                }
                // Candidate logs: no users, no access through LogTaskId for at least two minutes,
                // and the log object either absent or inactive.
                DateTime ExpireTime = DateTime.UtcNow.AddMinutes(-2.0);
                List<string> FromAdd = (from kv in this.m_TaskLogs
                                        where kv.Value.TaskKeysUsingLog.Count == 0 && kv.Value.LogTaskId_LastAccess <= ExpireTime && (kv.Value.LogForLogTaskId == null || !kv.Value.LogForLogTaskId.LogIsActive)
                                        select kv.Key).ToList<string>();
                TaskLogsToClean.AddRange(FromAdd);
            }
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Removed {0:n0} TaskKeys. ", KeysToDelete.Count) + Environment.NewLine + "    TaskKeysRemoved: " + string.Join(", ", KeysToDelete), true, true);
            }
            int TempCounter = 0;
            foreach (string TaskLogKey in TaskLogsToClean)
            {
                MELRADEXLog LogToClean = null;
                lock (this.m_TaskDictionary)
                {
                    MELRADEXBase.TaskLogStatus TaskLogStatus;
                    if (this.m_TaskLogs.TryGetValue(TaskLogKey, out TaskLogStatus))
                    {
                        // A candidate is closed only when the program is terminating or the log
                        // allows inactive close. A candidate without a log object stays in
                        // m_TaskLogs.
                        if (TaskLogStatus.LogForLogTaskId != null && (MELRADEXBaseSource.cMELRADEX.MELRADEX_TerminateProgram || TaskLogStatus.LogForLogTaskId.AllowInactiveClose))
                        {
                            LogToClean = TaskLogStatus.LogForLogTaskId;
                            this.m_TaskLogs.Remove(TaskLogKey);
                            TempCounter++;
                            // Keys that still name this log are detached, so their next
                            // cMELRADEXLog call does not return the disposed log.
                            foreach (string TaskKey in TaskLogStatus.TaskKeysUsingLog)
                            {
                                MELRADEXBase.TaskStatus taskStatus;
                                if (this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                                {
                                    taskStatus.LogTaskId = "";
                                    taskStatus.LogForTaskKey = null;
                                }
                            }
                        }
                        else
                        {
                            LogToClean = null;
                        }
                    }
                }
                if (LogToClean != null)
                {
                    LogToClean.Dispose();
                    LogToClean = null;
                    // Assigning the saved id again leaves the caller with the LogTaskId it had on
                    // entry.
                    MELRADEXBaseSource.cMELRADEX.LogTaskId = OriginalLogTaskId;
                }
            }
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Released {0:n0} logs. ", TempCounter), true, true);
            }
            // Closing logs can free more entries, so another pass runs; the passes stop at the
            // first one that closes nothing.
            if (TempCounter > 0)
            {
                this.ReleaseInactiveTasks();
            }
            // This is the baseline for the "more than 1000 new keys" trigger in MELRADEXEnter.
            this.m_LastTaskDictionaryCountForRelease = this.m_TaskDictionary.Count;
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                this.cMELRADEXLog.InsertMsg(this.SystemStatusMessage(), true, true);
            }
        }

        public string MELRADEX_DisplayDictionary(System.Collections.IDictionary Dictionary, bool SingleLine = false)
        {
            return MELRADEXBase.DisplayDictionary(Dictionary, SingleLine);
        }

        public static string DisplayDictionary(System.Collections.IDictionary Dictionary, bool SingleLine = false)
        {
            // Entries print as key=value joined by ', ' or line breaks; a null value shows
            // (Nothing) in multi-line form and nothing at all in single-line form.
            StringBuilder sb = new StringBuilder(32);
            foreach (System.Collections.DictionaryEntry de in Dictionary)
            {
                if (sb.Length > 0)
                {
                    if (SingleLine)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        sb.Append(Environment.NewLine);
                    }
                }
                sb.Append(de.Key.ToString());
                sb.Append('=');
                if (de.Value is null)
                {
                    if (!SingleLine)
                    {
                        sb.Append("(Nothing)");
                    }
                }
                else
                {
                    sb.Append(de.Value.ToString());
                }
            }
            return sb.ToString();
        }

        public static string DisplayNameValueCollection(System.Collections.Specialized.NameValueCollection NVCollection, bool SingleLine = false)
        {
            // The indexer joins several values stored under one key with commas, so a key holding
            // 1 and 2 prints as key=1,2.
            StringBuilder sb = new StringBuilder(32);
            string[] allKeys = NVCollection.AllKeys;
            for (int index = 0; index < allKeys.Length; index++)
            {
                string key = allKeys[index];
                if (sb.Length > 0)
                {
                    if (SingleLine)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        sb.Append(Environment.NewLine);
                    }
                }
                sb.Append(key);
                sb.Append('=');
                sb.Append(NVCollection[key]);
            }
            return sb.ToString();
        }

        public string MELRADEX_DisplayCollection(System.Collections.ICollection Collection, bool SingleLine = false)
        {
            return MELRADEXBase.DisplayCollection(Collection, SingleLine);
        }

        public static string DisplayCollection(System.Collections.ICollection Collection, bool SingleLine = false)
        {
            // A null member shows (Nothing) in multi-line form. In single-line form it is blank,
            // and a leading null writes a space so that the separator test, which checks for
            // existing text, still puts ', ' before the next member.
            StringBuilder sb = new StringBuilder(32);
            foreach (object member in Collection)
            {
                if (sb.Length > 0)
                {
                    if (SingleLine)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        sb.Append(Environment.NewLine);
                    }
                }
                if (member is null)
                {
                    if (!SingleLine)
                    {
                        sb.Append("(Nothing)");
                    }
                    else if (sb.Length == 0)
                    {
                        sb.Append(' ');
                    }
                }
                else
                {
                    sb.Append(member.ToString());
                }
            }
            return sb.ToString();
        }

        public static string DisplayIEnumerable<T>(IEnumerable<T> Collection, bool SingleLine = false)
        {
            // Same layout as DisplayCollection, but any member equal to default(T) counts as null,
            // so for value types zero also shows as (Nothing): a list of 0 and 5 gives (Nothing),
            // a line break, then 5.
            StringBuilder sb = new StringBuilder(32);
            foreach (T member in Collection)
            {
                if (sb.Length > 0)
                {
                    if (SingleLine)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        sb.Append(Environment.NewLine);
                    }
                }
                if (object.Equals((object)member, default(T)))
                {
                    if (!SingleLine)
                    {
                        sb.Append("(Nothing)");
                    }
                    else if (sb.Length == 0)
                    {
                        sb.Append(' ');
                    }
                }
                else
                {
                    sb.Append(member.ToString());
                }
            }
            return sb.ToString();
        }

        public string MELRADEX_GetComputerName()
        {
            return MELRADEXBase.LocalMachineName;
        }

        public string ProductName
        {
            get
            {
                // Computed when blank: None gives the generic name, the MFT hub and server
                // categories share one name, and other ids use MELRADEX_ProductNameFromId. The
                // category lookup can throw for ids without a category. A name passed to the
                // constructor that is not blank is used as is.
                if (string.IsNullOrWhiteSpace(this.m_ProductName))
                {
                    if (this.MELRADEX_ProductId == MELRADEXBase.ProductIds.None)
                    {
                        this.m_ProductName = "MELRADEX";
                    }
                    else if (this.ProductCategory == MELRADEXBase.ProductCategories.MFTHub || this.ProductCategory == MELRADEXBase.ProductCategories.MFTServer)
                    {
                        this.m_ProductName = "SureSync MFT";
                    }
                    else
                    {
                        this.m_ProductName = this.MELRADEX_ProductNameFromId(this.MELRADEX_ProductId);
                    }
                }
                return this.m_ProductName;
            }
            set
            {
                this.m_ProductName = value;
            }
        }

        public string MELRADEX_ProgramName
        {
            get
            {
                return this.m_ProgramName;
            }
        }

        public void Dispose()
        {
            // Passes false, which takes the full teardown path.
            this.Dispose(false);
        }

        /// <summary>
        /// Runs at most once. Disposing is set first, so a second call, or a call made while
        /// shutting down, returns at once, and cMELRADEXLog switches to the application log. With
        /// FromFinalize only the flag is set. The two log loops below share one ten-second
        /// deadline.
        /// </summary>
        protected virtual void Dispose(bool FromFinalize)
        {
            if (this.Disposing)
            {
                return;
            }
            this.Disposing = true;
            int LenStack = 0;
            try
            {
                if (FromFinalize)
                {
                    this.Disposing = true;
                }
                else
                {
                    // Enter and Exit still work here because cMELRADEXLog returns the application
                    // log once Disposing is set.
                    LenStack = this.MELRADEXEnter("MELRADEXBase.Dispose", MELRADEXBase.EnterExitTraceLevels.Normal);
                    // Cleanup runs first, and then a status snapshot is logged while the
                    // structures still exist.
                    this.ReleaseInactiveThreads();
                    if (this.cMELRADEXLog.LogIsActive)
                    {
                        this.cMELRADEXLog.InsertMsg(this.SystemStatusMessage() + Environment.NewLine + this.TaskDictionaryStatus(), true, true);
                    }
                    this.MELRADEXExit(LenStack);
                    this.Disposing = true;
                    DateTime EndDate;
                    DateTime UtcNow = DateTime.UtcNow;
                    EndDate = UtcNow.AddSeconds(10.0);
                    // Each pass removes task entries until it meets one whose LogTaskId log is
                    // still registered, unregisters that log and disposes it outside the lock.
                    // Entries are removed as they are scanned, so the loop ends once the
                    // dictionary is empty or the deadline passes.
                    while (DateTime.UtcNow < EndDate)
                    {
                        MELRADEXLog TempLog = null;
                        lock (this.m_TaskDictionary)
                        {
                            foreach (string TaskKey in new List<string>(this.m_TaskDictionary.Keys))
                            {
                                MELRADEXBase.TaskStatus taskStatus = this.m_TaskDictionary[TaskKey];
                                this.m_TaskDictionary.Remove(TaskKey);
                                if (taskStatus.LogForTaskKey != null && !string.IsNullOrWhiteSpace(taskStatus.LogTaskId) && this.m_TaskLogs.ContainsKey(taskStatus.LogTaskId))
                                {
                                    TempLog = taskStatus.LogForTaskKey;
                                    this.m_TaskLogs.Remove(taskStatus.LogTaskId);
                                    break;
                                }
                            }
                        }
                        if (TempLog is null)
                        {
                            break;
                        }
                        if (TempLog == this.m_MELRADEXLog)
                        {
                            this.m_MELRADEXLog = null;
                        }
                        TempLog.Dispose();
                    }
                    // Disposes the LogTaskId logs that no remaining entry pointed to, one per
                    // pass; statuses without a log object are removed along the way.
                    while (DateTime.UtcNow < EndDate)
                    {
                        MELRADEXLog TempLog = null;
                        lock (this.m_TaskDictionary)
                        {
                            foreach (string MELRADEXLogKey in new List<string>(this.m_TaskLogs.Keys))
                            {
                                TempLog = this.m_TaskLogs[MELRADEXLogKey].LogForLogTaskId;
                                this.m_TaskLogs.Remove(MELRADEXLogKey);
                                if (TempLog != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (TempLog is null)
                        {
                            break;
                        }
                        if (TempLog == this.m_MELRADEXLog)
                        {
                            this.m_MELRADEXLog = null;
                        }
                        TempLog.Dispose();
                    }
                    if (this.m_TrappingUnhandledExceptions)
                    {
                        try
                        {
                            // The cancel source is disposed only on this path, that is, for the
                            // instance that hooked the handlers.
                            this.MELRADEXAppCancelSource.Dispose();
                            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(this.UnhandledExceptionHandler);
                            TaskScheduler.UnobservedTaskException -= new EventHandler<UnobservedTaskExceptionEventArgs>(this.HandleUnobserveredTaskExceptions);
                            this.m_TrappingUnhandledExceptions = false;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    MELRADEXLog TempLog2 = this.m_MELRADEXLog;
                    if (TempLog2 != null)
                    {
                        this.m_MELRADEXLog = null;
                        TempLog2.Dispose();
                    }
                    // The process default is cleared only when it is this instance, so the static
                    // helpers stop reaching a disposed object.
                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized && MELRADEXBaseSource.cMELRADEX == this)
                    {
                        MELRADEXBaseSource.cMELRADEX = null;
                    }
                }
            }
            catch (Exception)
            {
                this.Disposing = true;
            }
        }

        [SecurityCritical]
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            // Recorded as an application failure, after which every active log's wrap trace is
            // dumped and flushed.
            this.MELRADEX_ErrAttach(0, string.Format("Unhandled Exception, IsTerminating={0}", args.IsTerminating), false, -1, false, MELRADEXBase.EventSeverity.Event_AppFail, MELRADEXBase.EventCategory.Exception, (Exception)args.ExceptionObject, "");
            this.DumpWrapTracesForAllTasks();
        }

        private void HandleUnobserveredTaskExceptions(object sender, UnobservedTaskExceptionEventArgs args)
        {
            try
            {
                // SetObserved marks the exception as handled for the runtime before it is
                // recorded; any failure while recording is swallowed.
                args.SetObserved();
                this.MELRADEX_ErrAttach(0, "UnobservedTaskException caught. ", false, -1, false, MELRADEXBase.EventSeverity.Event_AppFail, MELRADEXBase.EventCategory.Exception, args.Exception, "");
                this.DumpWrapTracesForAllTasks();
            }
            catch (Exception)
            {
            }
        }

        public MELRADEXLog cMELRADEXLog
        {
            get
            {
                // During disposal only the application log is used, and a fresh one is created
                // when the field has been cleared.
                if (this.Disposing)
                {
                    if (this.m_MELRADEXLog is null)
                    {
                        this.m_MELRADEXLog = new MELRADEXLog(this, "", "AppLog", ".MELRADEX_Log");
                    }
                    return this.m_MELRADEXLog;
                }
                // Reading the log creates a task entry when there is none. The order is: the
                // entry's cached log, then the shared log for its LogTaskId, then the application
                // log.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(true);
                if (taskStatus.LogForTaskKey != null)
                {
                    return taskStatus.LogForTaskKey;
                }
                if (!string.IsNullOrEmpty(taskStatus.LogTaskId))
                {
                    lock (this.m_TaskDictionary)
                    {
                        MELRADEXBase.TaskLogStatus TaskLogStatus;
                        if (!this.m_TaskLogs.TryGetValue(taskStatus.LogTaskId, out TaskLogStatus))
                        {
                            TaskLogStatus = new MELRADEXBase.TaskLogStatus();
                            this.m_TaskLogs.Add(taskStatus.LogTaskId, TaskLogStatus);
                        }
                        // The id becomes the file name prefix of the shared log, so each LogTaskId
                        // writes its own file. A task joining an id that already has its log
                        // shares that log.
                        if (TaskLogStatus.LogForLogTaskId is null)
                        {
                            TaskLogStatus.LogForLogTaskId = new MELRADEXLog(this, "", "AppLog", ".MELRADEX_Log");
                            TaskLogStatus.LogForLogTaskId.LogFileNamePrefix = taskStatus.LogTaskId;
                        }
                        // Each lookup refreshes the id's last-access time and registers this key
                        // as a user; the set ignores repeats.
                        TaskLogStatus.LogTaskId_LastAccess = DateTime.UtcNow;
                        TaskLogStatus.TaskKeysUsingLog.Add(taskStatus.TaskKey);
                        taskStatus.LogForTaskKey = TaskLogStatus.LogForLogTaskId;
                    }
                    // A one-time notice for a flagged entry records where the default id was
                    // applied; the flag is cleared afterwards.
                    if (taskStatus.ForcedDefaultLogTaskId && taskStatus.LogForTaskKey.LogIsActive)
                    {
                        taskStatus.LogForTaskKey.InsertMsg(string.Format("** LogTaskId '{0}' was set by DefaultLogTaskId value.", taskStatus.LogTaskId) + Environment.NewLine + MELRADEXBase.StackTrace(true, 1), true, true);
                        taskStatus.ForcedDefaultLogTaskId = false;
                    }
                    return taskStatus.LogForTaskKey;
                }
                if (m_MELRADEXLog is null)
                {
                    m_MELRADEXLog = new MELRADEXLog(this, "", "AppLog", ".MELRADEX_Log");
                }
                return m_MELRADEXLog;
            }
        }

        public string LogTaskId
        {
            get
            {
                // Empty text during disposal or when the task has no entry; no entry is created.
                if (this.Disposing)
                {
                    return "";
                }
                lock (this.m_TaskDictionary)
                {
                    string TaskKey = this.CurrentTaskKey();
                    MELRADEXBase.TaskStatus taskStatus = null;
                    if (!this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                    {
                        return "";
                    }
                    if (!string.IsNullOrEmpty(taskStatus.LogTaskId))
                    {
                        MELRADEXBase.TaskLogStatus taskLogStatus;
                        if (this.m_TaskLogs.TryGetValue(taskStatus.LogTaskId, out taskLogStatus))
                        {
                            // Reading the id refreshes its last-access time, which keeps
                            // ReleaseInactiveTasks from treating the log as idle for two more
                            // minutes.
                            taskLogStatus.LogTaskId_LastAccess = DateTime.UtcNow;
                        }
                    }
                    return taskStatus.LogTaskId;
                }
            }
            set
            {
                if (this.Disposing)
                {
                    return;
                }
                string TaskKey = this.CurrentTaskKey();
                // null is treated as empty text.
                string newLogTaskId = value ?? "";
                MELRADEXBase.TaskStatus taskStatus = null;
                lock (this.m_TaskDictionary)
                {
                    if (!this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                    {
                        // Clearing the id of a task that has no entry does nothing.
                        if (string.IsNullOrEmpty(newLogTaskId))
                        {
                            return;
                        }
                        // Monitor locks are re-entrant, so creating the entry while this thread
                        // already holds m_TaskDictionary is allowed.
                        taskStatus = this.CurrentTaskStatus(true);
                    }
                }
                // Setting the same id again changes nothing.
                if (String.Equals(newLogTaskId, taskStatus.LogTaskId))
                {
                    return;
                }
                if (!string.IsNullOrWhiteSpace(taskStatus.LogTaskId))
                {
                    // Dropping the cached log makes the next cMELRADEXLog call resolve against the
                    // new id.
                    taskStatus.LogForTaskKey = null;
                    lock (this.m_TaskDictionary)
                    {
                        MELRADEXBase.TaskLogStatus taskLogStatus;
                        if (this.m_TaskLogs.TryGetValue(taskStatus.LogTaskId, out taskLogStatus))
                        {
                            // The key leaves the old id's user set. The old log is not closed
                            // here; ExitExecutionContext, ReleaseInactiveTasks or LogTaskIdClose
                            // may close it later.
                            taskLogStatus.TaskKeysUsingLog.Remove(TaskKey);
                        }
                    }
                }
                taskStatus.LogTaskId = newLogTaskId;
                if (!string.IsNullOrWhiteSpace(newLogTaskId))
                {
                    lock (this.m_TaskDictionary)
                    {
                        MELRADEXBase.TaskLogStatus taskLogStatus;
                        // value can stand in for newLogTaskId here: a null value became empty text
                        // and was ruled out by the whitespace test, so the two are equal.
                        if (!this.m_TaskLogs.TryGetValue(value, out taskLogStatus))
                        {
                            taskLogStatus = new MELRADEXBase.TaskLogStatus();
                            this.m_TaskLogs.Add(value, taskLogStatus);
                        }
                        // This may leave LogForTaskKey null when the id has no log object yet.
                        // cMELRADEXLog then creates the log on first use.
                        taskStatus.LogForTaskKey = taskLogStatus.LogForLogTaskId;
                        taskLogStatus.LogTaskId_LastAccess = DateTime.UtcNow;
                        taskLogStatus.TaskKeysUsingLog.Add(TaskKey);
                    }
                }
            }
        }

        public void LogTaskIdClose()
        {
            // Closes the log of the current task's id; a task without an entry is left alone and
            // no entry is created.
            MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
            if (taskStatus != null)
            {
                this.LogTaskIdClose(taskStatus.LogTaskId);
            }
        }

        public void LogTaskIdClose(string CurLogTaskId)
        {
            // Removes the id's status, clears the id and cached log of every task that used it,
            // and disposes the log outside the lock. Blank or unknown ids do nothing. Those tasks
            // fall back to the application log on their next cMELRADEXLog call.
            if (!string.IsNullOrWhiteSpace(CurLogTaskId))
            {
                MELRADEXLog CurLog = null;
                lock (this.m_TaskDictionary)
                {
                    MELRADEXBase.TaskLogStatus taskLogStatus;
                    if (this.m_TaskLogs.TryGetValue(CurLogTaskId, out taskLogStatus))
                    {
                        CurLog = taskLogStatus.LogForLogTaskId;
                        this.m_TaskLogs.Remove(CurLogTaskId);
                        foreach (string TaskKey in taskLogStatus.TaskKeysUsingLog)
                        {
                            MELRADEXBase.TaskStatus taskStatus;
                            if (this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                            {
                                taskStatus.LogTaskId = "";
                                taskStatus.LogForTaskKey = null;
                            }
                        }
                    }
                }
                if (CurLog != null)
                {
                    CurLog.Dispose();
                    CurLog = null;
                }
            }
        }

        /// <summary>
        /// Shared generator; Random is not built for concurrent use, so both GetRandomNumber
        /// overloads lock on it.
        /// </summary>
        readonly Random m_Random = new Random();
        /// <summary>
        /// Event log source name; blank means MELRADEX_LogEvent fills it with the program name on
        /// first use.
        /// </summary>
        public string MELRADEX_LogEventAppName { get; set; } = "";
        /// <summary>
        /// Cancelled by setting MELRADEX_TerminateProgram; Dispose disposes it only when the
        /// exception handlers were hooked.
        /// </summary>
        public CancellationTokenSource MELRADEXAppCancelSource = new CancellationTokenSource();
        /// <summary>
        /// Set from the constructor; ProductName recomputes it when blank.
        /// </summary>
        private string m_ProductName = "";
        private readonly string m_ProgramName = "";
        /// <summary>
        /// Version text from the constructor; the registry key and shared-folder properties take
        /// the major number from the part before the first dot.
        /// </summary>
        private readonly string m_ProductVersion = "";
        private readonly string m_AssemblyVersion = "";
        /// <summary>
        /// One entry per task key. Both this dictionary and m_TaskLogs are guarded by locking this
        /// one, and keys compare ordinally.
        /// </summary>
        private readonly Dictionary<string, MELRADEXBase.TaskStatus> m_TaskDictionary = new Dictionary<string, MELRADEXBase.TaskStatus>(256, StringComparer.Ordinal);
        /// <summary>
        /// One status per LogTaskId, holding the shared log, its last access time and the keys
        /// using it.
        /// </summary>
        private readonly Dictionary<string, MELRADEXBase.TaskLogStatus> m_TaskLogs = new Dictionary<string, MELRADEXBase.TaskLogStatus>(256, StringComparer.Ordinal);
        /// <summary>
        /// The next scheduled cleanup time, in UTC. MELRADEXEnter reads it and moves it forward.
        /// </summary>
        private DateTime m_NextTaskCleanup = DateTime.UtcNow.AddMinutes(7.0);
        /// <summary>
        /// Serializes TraceCPUUsageForProcess and the flag reset in InitializeCPUCounter; both wait
        /// on it through MELRADEXMutexWait.
        /// </summary>
        private readonly System.Threading.Mutex TraceCPUUsageForProcess_LockRoutine = new System.Threading.Mutex(false);

        public string DefaultLogTaskId { get; set; } = "";

        /// <summary>
        /// Estimates at or below this are not described; five seconds by default.
        /// </summary>
        public TimeSpan MELRADEX_MinimumEstimate { get; set; } = new TimeSpan(0, 0, 5);
        /// <summary>
        /// A new GUID for each instance.
        /// </summary>
        public readonly Guid InstanceId = Guid.NewGuid();
        /// <summary>
        /// Created and active task counts per name for TrackNewTask and TrackNewTaskWithResult,
        /// guarded by locking the dictionary itself.
        /// </summary>
        private Dictionary<string, MELRADEXBase.TaskTracking> m_TaskCountsByName = new Dictionary<string, MELRADEXBase.TaskTracking>();

        /// <summary>
        /// State for one task key: the LogTaskId and its cached log, the stored exception, the
        /// call-flow stack, the session id, the managed threads that used the key, and the logs
        /// that registered it.
        /// </summary>
        private class TaskStatus
        {
            public string TaskKey { get; set; }

            public string LogTaskId { get; set; } = "";

            public bool ForcedDefaultLogTaskId { get; set; }

            public HashSet<int> ManagedThreadIdList { get; } = new HashSet<int>();

            public MELRADEXException TaskException { get; set; }

            /// <summary>
            /// Call-flow stack pushed by MELRADEXEnter and popped by MELRADEXExit; code that reads
            /// or changes it locks on the list itself.
            /// </summary>
            public List<ProgFlowStackEntry> ProgFlow { get; set; } = new List<ProgFlowStackEntry>(16);

            /// <summary>
            /// The log resolved by cMELRADEXLog, cached; it is cleared whenever the LogTaskId
            /// changes or the id's log is closed.
            /// </summary>
            public MELRADEXLog LogForTaskKey { get; set; }

            /// <summary>
            /// Logs registered through AddLogReference; ExitExecutionContext notifies and then
            /// clears them.
            /// </summary>
            public List<MELRADEXLog> AssociatedLogs { get; } = new List<MELRADEXLog>(4);

            public string SessionId { get; set; } = "";
        }

        /// <summary>
        /// State for one LogTaskId. The log stays null until cMELRADEXLog first needs it, and the
        /// key set tracks which tasks are using the id.
        /// </summary>
        private class TaskLogStatus
        {
            public MELRADEXLog LogForLogTaskId;
            public DateTime LogTaskId_LastAccess;
            public HashSet<string> TaskKeysUsingLog = new HashSet<string>();
        }

        /// <summary>
        /// One call-flow frame: the routine name, its stopwatch, and whether its Enter and Exit
        /// lines are traced.
        /// </summary>
        private class ProgFlowStackEntry
        {
            public Stopwatch RoutineStopwatch { get; set; }

            public string RoutineName { get; set; }

            public bool TraceStack { get; set; }
        }

        /// <summary>
        /// A log gathered by ReleaseInactiveThreads, with a flag saying whether to dispose it.
        /// </summary>
        private class LogToRelease
        {
            public MELRADEXLog cLog;
            public bool DisposeLog;
            public HashSet<string> TaskIdsToRelease = new HashSet<string>();
        }

        /// <summary>
        /// Counts for one task name; the active count goes up at start and down when the function
        /// returns.
        /// </summary>
        private class TaskTracking
        {
            public int NumberOfTasksCreated { get; set; }
            public int NumberOfActiveTasks { get; set; }
        }

        internal enum APIErrors : int
        {
            INVALID_HANDLE_VALUE = -1,
            ERROR_SUCCESS = 0,
            NO_ERROR = 0,
            ERROR_FILE_NOT_FOUND = 2,
            ERROR_PATH_NOT_FOUND = 3,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_DATA = 13,
            ERROR_INVALID_DRIVE = 15,
            ERROR_HANDLE_EOF = 38,
            ERROR_INVALID_NAME = 123,
            ERROR_EXTENDED_ERROR = 1208
        }

        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified,
            ComputerNameMax
        }

        /// <summary>
        /// Only NoTracing, Normal and ForceTracing are distinct values; each alias shares Normal's
        /// value and behaves exactly like it in MELRADEXEnter.
        /// </summary>
        public enum EnterExitTraceLevels
        {
            NoTracing,
            Normal,
            ForceTracing,
            // The names other parts use for the normal level.
            Basic = Normal,
            BusMajor = Normal,
            DebugWARN = Normal,
            EetDEBUG = Normal,
            Full = Normal,
            Gross = Normal,
            Important = Normal,
            Info = Normal,
            Information = Normal,
            L1 = Normal,
            Leaves = Normal,
            Low = Normal,
            MELRADEXEnterExitTraceMethodNameCalls = Normal,
            Medium = Normal,
            Method = Normal,
            Relevant = Normal,
            Small = Normal,
            TraceAllOps = Normal,
            UI = Normal
        }

        /// <summary>
        /// Aliases share values with other members, so ToString on such a value may print either
        /// name; EventCategoryText falls back to ToString.
        /// </summary>
        public enum EventCategory : short
        {
            None = 0,
            JobStart = 1,
            Rep = 2,
            Del = 3,
            Stamp = 4,
            Add = 5,
            ArchAdd = 6,
            ArchDel = 7,
            ArchAttr = 8,
            UserRescan = 9,
            FileLocked = 10,
            NoStart = 11,
            Abort = 12,
            RelationSkip = 13,
            PathSkip = 14,
            NoFRN = 15,
            RenameNew = 16,
            ActionBusy = 17,
            RelDateRetry = 18,
            FileSizeRetry = 19,
            FlushingJrnl = 20,
            Mismatch = 21,
            MultChanges = 22,
            ProcessFault = 23,
            CannotStamp = 24,
            CannotDelete = 25,
            DirReadError = 26,
            NoSecCopy = 27,
            RenameNonMonitored = 28,
            ReturnToQueue = 29,
            BadState = 30,
            AccessDenied = 31,
            StreamsErr = 32,
            DiskFull = 33,
            NoJournal = 34,
            USNTooOld = 35,
            SchedMissed = 36,
            License = 37,
            FileSize = 38,
            CannotCreate = 39,
            CannotDate = 40,
            Changed = 41,
            FileBusy = 42,
            NoDate = 43,
            Resolved = 44,
            NewFolder = 45,
            FileCancel = 46,
            JobCancel = 47,
            Timeout = 48,
            RetryPath = 49,
            VolumeChanged = 50,
            RenameFail = 51,
            DailyTerm = 52,
            NotFound = 53,
            InvalidSyntax = 54,
            OpenFile = 55,
            RetriesFailed = 56,
            HashMismatch = 57,
            DeltaHash = 58,
            AlreadyExists = 59,
            DroppedPath = 60,
            AdvOpenFileRetry = 61,
            RelStart = 62,
            RelEnd = 63,
            JobEnd = 64,
            ScheduleTerm = 65,
            ReSchedule = 66,
            JobCounts = 67,
            RelCounts = 68,
            IntCounts = 69,
            StoreAndForward = 70,
            WaitingOnTrigger = 71,
            CanceledByUser = 72,
            Trace = 73,
            Monitor = 77,
            StreamSkip = 78,
            Compare = 102,
            NameTooLong = 104,
            FolderNotEmpty = 105,
            DBError = 106,
            AgentRestored = 107,
            AgentNoResp = 108,
            StatusChanged = 109,
            EncryNoSup = 111,
            AlertFail = 114,
            AgentLogon = 115,
            CompareUnEq = 116,
            NoVolInfo = 117,
            RuleRemapped = 118,
            NoServerInfo = 119,
            DestinationLocked = 120,
            ArchiveBase = 121,
            AgentNotConn = 122,
            PathLogonFail = 123,
            LongNameSup = 124,
            MonRestored = 125,
            MonFail = 126,
            NoResponse = 127,
            ArchSeq = 128,
            NumDelWarning = 129,
            ReQueue = 130,
            FullFolderScan = 131,
            FolderScan = 132,
            Exception = 133,
            JournalStats = 134,
            ClearedBusy = 135,
            Info = 136,
            DBConcurrency = 137,
            UnexpectedValue = 138,
            AgentConnecting = 139,
            AlreadyCanceled = 140,
            BetweenIntervals = 141,
            PreserveSecurityFailed = 142,
            AuditFolderDelete = 143,
            TruncateDelete = 144,
            AccountAuthentication = 145,
            DeadlineMissed = 146,
            MachineAuthentication = 147,
            Completion = 148,
            CommFailure = 149,
            AlreadyDeleted = 150,
            DoesNotExist = 151,
            // The names other parts use for the categories above, and the categories of the
            // program's own code.
            Undefined = None,
            Cancelled = CanceledByUser,
            Busy = ActionBusy,
            Database = DBError,
            Data = DBError,
            CatError = Exception,
            Success = Completion,
            DetailedDebugging = Trace,
            AppMisc = 200,
            General = 201,
            GeneralApp = General,
            Code = 202,
            ProgramControl = 203,
            MELRADEXLib = 204,
            Setup = 205,
            UserEvent = 206
        }

        /// <summary>
        /// Values are ordered by severity. MELRADEX_ErrAttach compares with &gt;= Event_Warning, so
        /// new members must keep that numeric order.
        /// </summary>
        public enum EventSeverity
        {
            Event_None = 0,
            Event_Trace = 6,
            Event_Detail = 10,
            Event_JobSum = 20,
            Event_Exception = 30,
            Event_Warning = 50,
            Event_JobFail = 70,
            Event_AppFail = 90,
            // The names other parts use for the severities above.
            None = Event_None,
            Undefined = Event_None,
            Info = Event_Detail,
            Informational = Event_Detail,
            esrInformation = Event_Detail,
            Warning = Event_Warning,
            Error = Event_JobFail,
            Severe = Event_AppFail,
            Critical = Event_AppFail,
            UnexpectedGeneralFailure = Event_AppFail
        }

        private enum LocaleDefaultType
        {
            LOCALE_SYSTEM_DEFAULT = 2048,
            LOCALE_USER_DEFAULT = 1024
        }

        private enum LocaleTypes
        {
            LOCALE_FONTSIGNATURE = 88,
            LOCALE_ICENTURY = 36,
            LOCALE_ICOUNTRY = 5,
            LOCALE_ICURRDIGITS = 25,
            LOCALE_ICURRENCY = 27,
            LOCALE_IDATE = 33,
            LOCALE_IDAYLZERO = 38,
            LOCALE_IDEFAULTCODEPAGE = 11,
            LOCALE_IDEFAULTCOUNTRY = 10,
            LOCALE_IDEFAULTLANGUAGE = 9,
            LOCALE_IDIGITS = 17,
            LOCALE_IINTLCURRDIGITS = 26,
            LOCALE_ILANGUAGE = 1,
            LOCALE_ILDATE = 34,
            LOCALE_ILZERO = 18,
            LOCALE_IMEASURE = 13,
            LOCALE_IMONLZERO = 39,
            LOCALE_INEGCURR = 28,
            LOCALE_INEGNUMBER = 4112,
            LOCALE_INEGSEPBYSPACE = 87,
            LOCALE_INEGSIGNPOSN = 83,
            LOCALE_INEGSYMPRECEDES = 86,
            LOCALE_IPOSSEPBYSPACE = 85,
            LOCALE_IPOSSIGNPOSN = 82,
            LOCALE_IPOSSYMPRECEDES = 84,
            LOCALE_ITIME = 35,
            LOCALE_ITLZERO = 37,
            LOCALE_NOUSEROVERRIDE = -2147483648,
            LOCALE_S1159 = 40,
            LOCALE_S2359 = 41,
            LOCALE_SABBREVCTRYNAME = 7,
            LOCALE_IFIRSTDAYOFWEEK = 4108,
            LOCALE_SABBREVDAYNAME1 = 49,
            LOCALE_SABBREVDAYNAME2 = 50,
            LOCALE_SABBREVDAYNAME3 = 51,
            LOCALE_SABBREVDAYNAME4 = 52,
            LOCALE_SABBREVDAYNAME5 = 53,
            LOCALE_SABBREVDAYNAME6 = 54,
            LOCALE_SABBREVDAYNAME7 = 55,
            LOCALE_SABBREVLANGNAME = 3,
            LOCALE_SABBREVMONTHNAME1 = 68,
            LOCALE_SABBREVMONTHNAME10 = 77,
            LOCALE_SABBREVMONTHNAME11 = 78,
            LOCALE_SABBREVMONTHNAME12 = 79,
            LOCALE_SABBREVMONTHNAME13 = 4111,
            LOCALE_SABBREVMONTHNAME2 = 69,
            LOCALE_SABBREVMONTHNAME3 = 70,
            LOCALE_SABBREVMONTHNAME4 = 71,
            LOCALE_SABBREVMONTHNAME5 = 72,
            LOCALE_SABBREVMONTHNAME6 = 73,
            LOCALE_SABBREVMONTHNAME7 = 74,
            LOCALE_SABBREVMONTHNAME8 = 75,
            LOCALE_SABBREVMONTHNAME9 = 76,
            LOCALE_SCOUNTRY = 6,
            LOCALE_SCURRENCY = 20,
            LOCALE_SDATE = 29,
            LOCALE_SDAYNAME1 = 42,
            LOCALE_SDAYNAME2 = 43,
            LOCALE_SDAYNAME3 = 44,
            LOCALE_SDAYNAME4 = 45,
            LOCALE_SDAYNAME5 = 46,
            LOCALE_SDAYNAME6 = 47,
            LOCALE_SDAYNAME7 = 48,
            LOCALE_SDECIMAL = 14,
            LOCALE_SENGCOUNTRY = 4098,
            LOCALE_SENGLANGUAGE = 4097,
            LOCALE_SGROUPING = 16,
            LOCALE_SINTLSYMBOL = 21,
            LOCALE_SLANGUAGE = 2,
            LOCALE_SLIST = 12,
            LOCALE_SLONGDATE = 32,
            LOCALE_SMONDECIMALSEP = 22,
            LOCALE_SMONGROUPING = 24,
            LOCALE_SMONTHNAME1 = 56,
            LOCALE_SMONTHNAME10 = 65,
            LOCALE_SMONTHNAME11 = 66,
            LOCALE_SMONTHNAME12 = 67,
            LOCALE_SMONTHNAME2 = 57,
            LOCALE_SMONTHNAME3 = 58,
            LOCALE_SMONTHNAME4 = 59,
            LOCALE_SMONTHNAME5 = 60,
            LOCALE_SMONTHNAME6 = 61,
            LOCALE_SMONTHNAME7 = 62,
            LOCALE_SMONTHNAME8 = 63,
            LOCALE_SMONTHNAME9 = 64,
            LOCALE_SMONTHOUSANDSEP = 23,
            LOCALE_SNATIVECTRYNAME = 8,
            LOCALE_SNATIVEDIGITS = 19,
            LOCALE_SNATIVELANGNAME = 4,
            LOCALE_SNEGATIVESIGN = 81,
            LOCALE_SPOSITIVESIGN = 80,
            LOCALE_SSHORTDATE = 31,
            LOCALE_STHOUSAND = 15,
            LOCALE_STIME = 30,
            LOCALE_STIMEFORMAT = 4099
        }

        public enum ProductCategories
        {
            None = 0,
            MFTServer = 1,
            MFTClient = 2,
            SureSync = 3,
            SyncLockStatus = 4,
            MELRADEXComService = 5,
            MigratePro = 6,
            SQLProtect = 7,
            SyncEndpoint = 9,
            MFTHub = 10,
            MELRADEXSyncWeb = 11
        }

        /// <summary>
        /// ProductCategoryFromId, ProductTracePrefixFromId and the two name methods each handle
        /// their own subset of these ids.
        /// </summary>
        public enum ProductIds
        {
            None = 0,
            SureSync = 1,
            SyncRT3 = 2,
            SureSync3 = 3,
            SureSync4 = 4,
            Archive = 5,
            MELRADEXAgent4 = 6,
            BootBack = 8,
            Archive4 = 9,
            AdvOpenFile = 10,
            SureSync5 = 11,
            MELRADEXAgent5 = 12,
            Archive5 = 15,
            SysWideLock = 16,
            MigratePro = 17,
            SureSync6 = 18,
            MELRADEXAgent6 = 19,
            Archive6 = 20,
            ICM = 21,
            SysWideLock6 = 22,
            SyncLockStatus6 = 23,
            SureSync7 = 24,
            Archive7 = 26,
            SysWideLock7 = 27,
            SyncLockStatus7 = 28,
            MigratePro2 = 29,
            MELRADEXComService6 = 30,
            MELRADEXComService7 = 31,
            MigratePro7 = 32,
            SQLProtect7 = 33,
            SyncEndpoint7 = 35,
            MFTServer = 36,
            MFTClient = 37,
            SureSync8 = 38,
            Archive8 = 39,
            SysWideLock8 = 40,
            SyncLockStatus8 = 41,
            MELRADEXComService8 = 42,
            MigratePro8 = 43,
            SQLProtect8 = 44,
            SyncEndpoint8 = 46,
            MFTHub = 47,
            MELRADEXSyncWeb = 49,
            SureSync9 = 50,
            Archive9 = 51,
            SysWideLock9 = 52,
            SyncLockStatus9 = 53,
            MELRADEXComService9 = 54,
            SQLProtect9 = 55,
            SyncEndpoint9 = 56,
            MFTBasic = 57,
            SureSync10 = 58,
            Archive10 = 59,
            SysWideLock10 = 60,
            SyncLockStatus10 = 61,
            MELRADEXComService10 = 62,
            SQLProtect10 = 63,
            MFTOptUDP = 64,
            MFTOptArchive = 65,
            MFTServer3 = 66,
            MFTClient3 = 67,
            Undefined = None,
            Motif = ICM,
            DTSyncSvcFT = 100,
            LogEventSvc = 101,
            DTMMCFT = 102,
            LogManagerFT = 103,
            DTSyncSvcMFT = 104,
            DTSyncSvcDFT = 105,
            DTOEMAgent = 106,
            DTAgent = 107,
            DTAgentSecure = 108,
            DTSni = 109,
            LogManager = 110,
            SelfUpdate = 111,
            DTSyncSvc = 112,
            DTMMC = 113,
            MFT = 114,
            MFT3 = 115,
            MFTMgmtService = 116,
            MFTMgmtServiceSetup = 117,
            MFTSecurityManager = 118,
            MFTSecurityManager3 = 119,
            S9 = 120,
            S9MgmtService = 121,
            S9MgmtServiceSetup = 122,
            S9SecurityManager = 123,
            S10 = 124,
            S10MgmtService = 125,
            S10MgmtServiceSetup = 126,
            S10SecurityManager = 127
        }

        public enum MELRADEXAppOption
        {
            None,
            Turbo
        }

        public enum MELRADEXErrCodes
        {
            UserCancel = 1001,
            FileNotFound = 1002,
            UnableToCreate = 1003,
            NewFile = 1004,
            APIError = 1005,
            WrongClass = 1006,
            WorkspaceOpenFail = 1007,
            DBOpenFail = 1008,
            NotFound = 1009,
            Fail = 1010,
            NoTemp = 1011,
            OpenFail = 1012,
            FileAttrFail = 1013,
            NoFileHandle = 1014,
            FileAttrChanged = 1015,
            RenameFail = 1016,
            DeleteFail = 1017,
            DateStampFail = 1018,
            WrongStatus = 1019,
            Unlicensed = 1020,
            LicMalfunction = 1021,
            MsgInitFailed = 1022,
            NoAgent = 1023,
            ExObj = 1024,
            NullReference = 1025,
            AppDomainUnloaded = 1026,
            Application = 1027,
            Argument = 1028,
            ArgumentNull = 1029,
            ArgumentOutOfRange = 1030,
            Arithmetic = 1031,
            ArrayTypeMismatch = 1032,
            BadImageFormat = 1033,
            CannotUnloadAppDomain = 1034,
            DivideByZero = 1036,
            DllNotFound = 1037,
            DuplicateWaitObject = 1038,
            Format = 1039,
            IndexOutOfRange = 1040,
            InvalidCast = 1041,
            InvalidOperation = 1042,
            NotFiniteNumber = 1043,
            ObjectDisposed = 1044,
            Overflow = 1045,
            MELRADEXException = 1046,
            DataConstraint = 1047,
            DataException = 1048,
            DBConcurrency = 1049,
            DeletedRowInaccessible = 1050,
            DuplicateName = 1051,
            DataEvaluate = 1052,
            InRowChangingEvent = 1053,
            InvalidConstraint = 1054,
            DataInvalidExpression = 1055,
            MissingPrimaryKey = 1056,
            NoNullAllowed = 1057,
            DataOperationAborted = 1058,
            RowNotInTable = 1059,
            DataStrongTyping = 1060,
            DataSyntaxError = 1061,
            TypedDataSetGenerator = 1062,
            DataVersionNotFound = 1063,
            InvalidUser = 1064,
            InvalidPswd = 1065,
            NotAuthorized = 1066
        }

        public enum MELRADEXProgramIds
        {
            Unknown = 0,
            Miscellaneous = 1,
            SyncFiles = 2,
            SyncDeskTop = 3,
            SyncScheduler = 4,
            SyncStatus = 5,
            SyncPreview = 6,
            SyncCmd = 7,
            MELRADEXAlert = 8,
            SyncStatusD = 9,
            ComService = 10,
            SyncLockStatus = 11,
            SyncSchedMgr = 12,
            SyncEndpoint = 13,
            MELRADEXComConfig = 14,
            MELRADEXServiceUpdate = 15,
            SyncLog = 17,
            MELRADEXRemoteCmd = 18,
            SyncEndpointAgent = 19,
            MFTStatus = 20,
            Website = 21,
            Communications = 22,
            ClientAgentConfig = 23,
            MFTAPI = 24,
            MFTAPIWebsite = 25,
            MFTAPIConfig = 26
        }

        public static readonly DateTime DateZero = Convert.ToDateTime("12:00:00 AM");
        /// <summary>
        /// Marker for an empty database date; the time converters pass it through unchanged and
        /// ValidFileTime's lower bound derives from it.
        /// </summary>
        public static readonly DateTime DBDateZero = new DateTime(1900, 1, 1);
        public static readonly DateTime DBDateSafeMax = new DateTime(2078, 12, 31);
        public static readonly DateTime DBDateMax = new DateTime(9999, 12, 31);
        /// <summary>
        /// Bounds for ValidFileTime. ToFileTime treats these unspecified-kind values as local time,
        /// so the bounds shift with the machine's time zone.
        /// </summary>
        public static readonly long MinFileTime = MELRADEXBase.DBDateZero.ToFileTime();
        public static readonly long MaxFileTime = new DateTime(2099, 12, 31).ToFileTime();

        /// <summary>
        /// Execution id for CurrentTaskKey. It flows with the ExecutionContext, and inside a task
        /// started with flow suppressed it reads 0.
        /// </summary>
        private static System.Threading.AsyncLocal<int> s_AsyncId = new System.Threading.AsyncLocal<int>();
        /// <summary>
        /// Chooses the key scheme: true keys by execution context, false by managed thread and
        /// sends cleanup through the thread-keyed path. It is read on every call, so changing it
        /// while entries exist leaves the old keys unmatched.
        /// </summary>
        public static bool s_UseAsyncLocal = true;

        /// <summary>
        /// The first instance created becomes MELRADEXBaseSource.cMELRADEX, the process default
        /// that the static helpers use. The unhandled and unobserved exception handlers are
        /// installed only when the instance is built on a non-background thread named "Main
        /// Thread".
        /// </summary>
        public MELRADEXBase(string ProductName, MELRADEXBase.ProductIds ProductId, string ProductVersion, string AssemblyVersion, bool HasUserInterface = true, MELRADEXBase.MELRADEXProgramIds ProgramId = MELRADEXBase.MELRADEXProgramIds.Unknown)
        {
            this.m_ProductName = ProductName;
            this._ProductId = ProductId;
            this._MELRADEXProgramId = ProgramId;
            this.m_ProductVersion = ProductVersion;
            this.m_AssemblyVersion = AssemblyVersion;
            this.m_NoUserInterface = !HasUserInterface;
            try
            {
                this.MELRADEXAppCancelToken = this.MELRADEXAppCancelSource.Token;
                // The program name is the executable file name without its extension. A name with
                // no '.' makes Substring throw, and any failure leaves "MELRADEX".
                this.m_ProgramName = this.MELRADEX_GetFileFromPath(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                this.m_ProgramName = this.m_ProgramName.Substring(0, this.m_ProgramName.LastIndexOf('.'));
            }
            catch (Exception)
            {
                this.m_ProgramName = "MELRADEX";
            }
            if (!MELRADEXBaseSource.IsMELRADEXCommonInitialized)
            {
                MELRADEXBaseSource.cMELRADEX = this;
            }
            MELRADEXBaseSource.MELRADEX_MsgToken(14194554857475423291UL, true);
            try
            {
                // The catch below swallows failures in hooking the handlers or in the version
                // trace, so construction goes on.
                if (Thread.CurrentThread.Name == "Main Thread" && !Thread.CurrentThread.IsBackground)
                {
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.UnhandledExceptionHandler);
                    TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(this.HandleUnobserveredTaskExceptions);
                    this.m_TrappingUnhandledExceptions = true;
                }
                this.TraceDLLVersion();
            }
            catch (Exception)
            {
            }
        }

        public MELRADEXBase.ProductIds MELRADEX_ProductId
        {
            get
            {
                return this._ProductId;
            }
            set
            {
                // Only the category cache is reset; ProductName and the registry key caches keep
                // values computed from the old id.
                this._ProductId = value;
                this._ProductCategory = MELRADEXBase.ProductCategories.None;
            }
        }

        public string MELRADEX_ProductNameFromId(MELRADEXBase.ProductIds ProductId)
        {
            // Each versioned id of a family returns the family name; an unlisted id gives an
            // "Unsupported Product Code=" text with the enum name instead of throwing.
            switch (ProductId)
            {
                case MELRADEXBase.ProductIds.SureSync:
                case MELRADEXBase.ProductIds.SureSync3:
                case MELRADEXBase.ProductIds.SureSync4:
                case MELRADEXBase.ProductIds.SureSync5:
                case MELRADEXBase.ProductIds.SureSync6:
                case MELRADEXBase.ProductIds.SureSync7:
                case MELRADEXBase.ProductIds.SureSync8:
                case MELRADEXBase.ProductIds.SureSync9:
                case MELRADEXBase.ProductIds.SureSync10:
                    return "SureSync";
                case MELRADEXBase.ProductIds.SyncRT3:
                    return "SureSync Real-Time Option";
                case MELRADEXBase.ProductIds.Archive:
                    return "SureSync ArchiveSync Option";
                case MELRADEXBase.ProductIds.MELRADEXAgent4:
                case MELRADEXBase.ProductIds.MELRADEXAgent5:
                case MELRADEXBase.ProductIds.MELRADEXAgent6:
                    return "MELRADEXAgent";
                case MELRADEXBase.ProductIds.BootBack:
                    return "BootBack";
                case MELRADEXBase.ProductIds.Archive4:
                case MELRADEXBase.ProductIds.Archive5:
                case MELRADEXBase.ProductIds.Archive6:
                case MELRADEXBase.ProductIds.Archive7:
                case MELRADEXBase.ProductIds.Archive8:
                case MELRADEXBase.ProductIds.Archive9:
                case MELRADEXBase.ProductIds.Archive10:
                    return "ArchiveSync";
                case MELRADEXBase.ProductIds.AdvOpenFile:
                    return "SureSync Advanced Open File Option";
                case MELRADEXBase.ProductIds.MigratePro:
                case MELRADEXBase.ProductIds.MigratePro2:
                case MELRADEXBase.ProductIds.MigratePro7:
                case MELRADEXBase.ProductIds.MigratePro8:
                    return "MigratePro";
                case MELRADEXBase.ProductIds.SysWideLock:
                case MELRADEXBase.ProductIds.SysWideLock6:
                case MELRADEXBase.ProductIds.SysWideLock7:
                case MELRADEXBase.ProductIds.SysWideLock8:
                case MELRADEXBase.ProductIds.SysWideLock9:
                case MELRADEXBase.ProductIds.SysWideLock10:
                    return "File Locking";
                case MELRADEXBase.ProductIds.ICM:
                    return "Image Competition Manager";
                case MELRADEXBase.ProductIds.SyncLockStatus6:
                case MELRADEXBase.ProductIds.SyncLockStatus7:
                case MELRADEXBase.ProductIds.SyncLockStatus8:
                case MELRADEXBase.ProductIds.SyncLockStatus9:
                case MELRADEXBase.ProductIds.SyncLockStatus10:
                    return "SyncLockStatus";
                case MELRADEXBase.ProductIds.MELRADEXComService6:
                case MELRADEXBase.ProductIds.MELRADEXComService7:
                case MELRADEXBase.ProductIds.MELRADEXComService8:
                case MELRADEXBase.ProductIds.MELRADEXComService9:
                case MELRADEXBase.ProductIds.MELRADEXComService10:
                    return "Communications Agent";
                case MELRADEXBase.ProductIds.SQLProtect7:
                case MELRADEXBase.ProductIds.SQLProtect8:
                case MELRADEXBase.ProductIds.SQLProtect9:
                case MELRADEXBase.ProductIds.SQLProtect10:
                    return "SQL Protection";
                case MELRADEXBase.ProductIds.SyncEndpoint7:
                case MELRADEXBase.ProductIds.SyncEndpoint8:
                case MELRADEXBase.ProductIds.SyncEndpoint9:
                    return "SureSync Endpoint";
                case MELRADEXBase.ProductIds.MFTServer:
                case MELRADEXBase.ProductIds.MFTServer3:
                    return "MFT Server";
                case MELRADEXBase.ProductIds.MFTBasic:
                    return "MFT Basic";
                case MELRADEXBase.ProductIds.MFTClient:
                case MELRADEXBase.ProductIds.MFTClient3:
                    return "MFT Workstation";
                case MELRADEXBase.ProductIds.MFTHub:
                    return "MFT Hub";
                case MELRADEXBase.ProductIds.MELRADEXSyncWeb:
                    return "SureSync Status Web";
                default:
                    return "Unsupported Product Code=" + ProductId.ToString();
            }
        }

        public string MELRADEX_ProductNameAndVersionFromId(MELRADEXBase.ProductIds ProductId)
        {
            string ProductName = this.MELRADEX_ProductNameFromId(ProductId);
            // Appends a version by generation; a few older ids get a whole replacement text, and
            // ids not listed keep the bare name.
            switch (ProductId)
            {
                case MELRADEXBase.ProductIds.SureSync:
                    ProductName += " v2.1";
                    break;
                case MELRADEXBase.ProductIds.SyncRT3:
                    ProductName = "SureSync v3 Real-Time Option";
                    break;
                case MELRADEXBase.ProductIds.SureSync3:
                    ProductName += " v3";
                    break;
                case MELRADEXBase.ProductIds.SureSync4:
                case MELRADEXBase.ProductIds.MELRADEXAgent4:
                case MELRADEXBase.ProductIds.Archive4:
                    ProductName += " v4.1";
                    break;
                case MELRADEXBase.ProductIds.Archive:
                    ProductName = "SureSync v4.1 ArchiveSync Option";
                    break;
                case MELRADEXBase.ProductIds.ICM:
                    ProductName += " v3";
                    break;
                case MELRADEXBase.ProductIds.MigratePro:
                    ProductName += " v1";
                    break;
                case MELRADEXBase.ProductIds.MigratePro2:
                    ProductName += " v6";
                    break;
                case MELRADEXBase.ProductIds.SureSync5:
                case MELRADEXBase.ProductIds.MELRADEXAgent5:
                case MELRADEXBase.ProductIds.Archive5:
                case MELRADEXBase.ProductIds.SysWideLock:
                    ProductName += " v5";
                    break;
                case MELRADEXBase.ProductIds.SureSync6:
                case MELRADEXBase.ProductIds.MELRADEXAgent6:
                case MELRADEXBase.ProductIds.Archive6:
                case MELRADEXBase.ProductIds.SysWideLock6:
                case MELRADEXBase.ProductIds.SyncLockStatus6:
                case MELRADEXBase.ProductIds.MELRADEXComService6:
                    ProductName += " v6";
                    break;
                case MELRADEXBase.ProductIds.SureSync7:
                case MELRADEXBase.ProductIds.Archive7:
                case MELRADEXBase.ProductIds.SysWideLock7:
                case MELRADEXBase.ProductIds.SyncLockStatus7:
                case MELRADEXBase.ProductIds.MELRADEXComService7:
                case MELRADEXBase.ProductIds.MigratePro7:
                case MELRADEXBase.ProductIds.SQLProtect7:
                case MELRADEXBase.ProductIds.SyncEndpoint7:
                    ProductName += " v7";
                    break;
                case MELRADEXBase.ProductIds.SureSync8:
                case MELRADEXBase.ProductIds.Archive8:
                case MELRADEXBase.ProductIds.SysWideLock8:
                case MELRADEXBase.ProductIds.SyncLockStatus8:
                case MELRADEXBase.ProductIds.MELRADEXComService8:
                case MELRADEXBase.ProductIds.MigratePro8:
                case MELRADEXBase.ProductIds.SQLProtect8:
                case MELRADEXBase.ProductIds.SyncEndpoint8:
                    ProductName += " v8";
                    break;
                case MELRADEXBase.ProductIds.SureSync9:
                case MELRADEXBase.ProductIds.Archive9:
                case MELRADEXBase.ProductIds.SysWideLock9:
                case MELRADEXBase.ProductIds.SyncLockStatus9:
                case MELRADEXBase.ProductIds.MELRADEXComService9:
                case MELRADEXBase.ProductIds.SQLProtect9:
                case MELRADEXBase.ProductIds.SyncEndpoint9:
                    ProductName += " v9";
                    break;
                case MELRADEXBase.ProductIds.SureSync10:
                case MELRADEXBase.ProductIds.Archive10:
                case MELRADEXBase.ProductIds.SysWideLock10:
                case MELRADEXBase.ProductIds.SyncLockStatus10:
                case MELRADEXBase.ProductIds.MELRADEXComService10:
                case MELRADEXBase.ProductIds.SQLProtect10:
                    ProductName += " v10";
                    break;
                case MELRADEXBase.ProductIds.MFTServer:
                case MELRADEXBase.ProductIds.MFTClient:
                case MELRADEXBase.ProductIds.MFTHub:
                case MELRADEXBase.ProductIds.MELRADEXSyncWeb:
                case MELRADEXBase.ProductIds.MFTBasic:
                    ProductName += " v2";
                    break;
                case MELRADEXBase.ProductIds.MFTServer3:
                case MELRADEXBase.ProductIds.MFTClient3:
                    ProductName += " v3";
                    break;
            }
            return ProductName;
        }

        public string ProductVersion
        {
            get
            {
                return this.m_ProductVersion;
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return this.m_AssemblyVersion;
            }
        }

        public bool NoUserInterface
        {
            get
            {
                return this.m_NoUserInterface;
            }
            set
            {
                this.m_NoUserInterface = value;
            }
        }

        /// <summary>
        /// These go through MELRADEX_ThreadException, which is null for a task with no entry, so
        /// they need an existing entry.
        /// </summary>
        public MELRADEXBase.EventSeverity MELRADEXErr_EventSeverity
        {
            get
            {
                return this.MELRADEX_ThreadException.EventSeverity;
            }
            set
            {
                this.MELRADEX_ThreadException.EventSeverity = value;
            }
        }

        public MELRADEXBase.EventCategory MELRADEXErr_EventCategory
        {
            get
            {
                return this.MELRADEX_ThreadException.EventCategory;
            }
            set
            {
                this.MELRADEX_ThreadException.EventCategory = value;
            }
        }

        public int MELRADEXErr_Number
        {
            get
            {
                // The getter gives 0 without an entry and creates none; the setter creates one.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                int result;
                if (taskStatus == null)
                {
                    result = 0;
                }
                else
                {
                    result = taskStatus.TaskException.ErrNumber;
                }
                return result;
            }
            set
            {
                this.CurrentTaskStatus(true).TaskException.ErrNumber = value;
            }
        }

        public string MELRADEXErr_Description
        {
            get
            {
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                string result;
                if (taskStatus == null)
                {
                    result = "";
                }
                else
                {
                    result = MELRADEXException.MELRADEX_ExceptionMessage(taskStatus.TaskException);
                }
                return result;
            }
            set
            {
                // Only a non-empty description creates the entry; clearing one that does not exist
                // does nothing.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(!string.IsNullOrEmpty(value));
                if (taskStatus != null)
                {
                    taskStatus.TaskException.SetMessage(value);
                }
            }
        }

        public MELRADEXException MELRADEX_ThreadException
        {
            get
            {
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                MELRADEXException result;
                if (taskStatus == null)
                {
                    result = null;
                }
                else
                {
                    result = taskStatus.TaskException;
                }
                return result;
            }
            set
            {
                // A non-null exception creates the entry; null is stored only into an existing
                // one.
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(value != null);
                if (taskStatus != null)
                {
                    taskStatus.TaskException = value;
                }
            }
        }

        public string MELRADEXErr_Source
        {
            get
            {
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                string result;
                if (taskStatus == null)
                {
                    result = "";
                }
                else
                {
                    result = taskStatus.TaskException.StackTrace;
                }
                return result;
            }
        }

        public MELRADEXException MELRADEXErr_LastException
        {
            get
            {
                MELRADEXBase.TaskStatus taskStatus = this.CurrentTaskStatus(false);
                MELRADEXException result;
                if (taskStatus == null)
                {
                    result = null;
                }
                else
                {
                    result = taskStatus.TaskException;
                }
                return result;
            }
        }

        public static string HTMLStripOutTags(string HTML)
        {
            if (string.IsNullOrWhiteSpace(HTML))
            {
                return "";
            }
            // Paragraph and break tags become line breaks and a few entities are decoded before
            // the tag pattern runs, so an escaped tag such as &lt;b&gt; is decoded and then
            // removed too. Only the listed spellings are handled; <br/> without a space is removed
            // with no line break.
            StringBuilder sb = new StringBuilder(HTML);
            sb.Replace("<p>", Environment.NewLine);
            sb.Replace("<P>", Environment.NewLine);
            sb.Replace("</p>", "");
            sb.Replace("</P>", "");
            sb.Replace("<br>", Environment.NewLine);
            sb.Replace("<BR>", Environment.NewLine);
            sb.Replace("<br />", Environment.NewLine);
            sb.Replace("<BR />", Environment.NewLine);
            sb.Replace("&lt;", "<");
            sb.Replace("&LT;", "<");
            sb.Replace("&gt;", ">");
            sb.Replace("&GT;", ">");
            sb.Replace("&amp;", "&");
            sb.Replace("&AMP;", "&");
            sb.Replace("&nbsp;", " ");
            sb.Replace("&NBSP;", " ");
            HTML = sb.ToString();
            return Regex.Replace(HTML, "<[^>]*>", "");
        }

        public void ReplaceFileContents(string Path, string NewContent, Encoding Encoding = null)
        {
            int LenStack = 0;
            try
            {
                LenStack = this.MELRADEXEnter("MELRADEXBase.ReplaceFileContents", MELRADEXBase.EnterExitTraceLevels.Normal);
                // OpenOrCreate followed by SetLength(0) replaces the content of an existing file
                // or creates a new one.
                FileStream fileStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write);
                fileStream.SetLength(0L);
                fileStream.Seek(0L, SeekOrigin.Begin);
                if (Encoding is null)
                {
                    // The default encoder throws on text it cannot encode, such as a lone
                    // surrogate. GetBytes adds no byte-order mark.
                    Encoding = new UTF8Encoding(true, true);
                }
                byte[] bytes = Encoding.GetBytes(NewContent);
                fileStream.Write(bytes, 0, bytes.Length);
                fileStream.Close();
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
        }

        public int ProcessAndThreadId()
        {
            // Builds a number from the low 15 bits of the process id and of the managed thread id
            // joined by a '0', keeping the last eight digits so the result fits an int. Example:
            // process 12345 and thread 678 give 123450678, cut to 23450678.
            int ThreadId = Environment.CurrentManagedThreadId;
            int ProcessId = Process.GetCurrentProcess().Id;
            ProcessId &= 32767;
            ThreadId &= 32767;
            string IdString = string.Format("{0}0{1}", ProcessId, ThreadId);
            if (IdString.Length > 8)
            {
                IdString = IdString.Substring(IdString.Length - 8);
            }
            return int.Parse(IdString);
        }

        public long MELRADEX_BytesInFolder(string FolderPath, bool ProcessSubfolders = true)
        {
            int LenStack = 0;
            long TotalBytes = 0L;
            try
            {
                LenStack = this.MELRADEXEnter("MELRADEXBase.MELRADEX_BytesInFolder", MELRADEXBase.EnterExitTraceLevels.Normal);
                SearchOption InFolder = SearchOption.AllDirectories;
                if (!ProcessSubfolders)
                {
                    InFolder = SearchOption.TopDirectoryOnly;
                }
                // All matching paths are collected before summing. A missing folder is recorded
                // and gives 0; any other failure is recorded and rethrown.
                string[] Files = Directory.GetFiles(FolderPath, "*", InFolder);
                int PathCount = 0;
                foreach (string Path in Files)
                {
                    FileInfo File = new FileInfo(Path);
                    TotalBytes += File.Length;
                    PathCount++;
                }
            }
            catch (DirectoryNotFoundException e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
            catch (Exception e2)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e2);
                throw;
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
            return TotalBytes;
        }

        public CultureInfo MELRADEX_LookupCulture(string CultureName)
        {
            int LenStack = 0;
            CultureInfo FoundCulture = null;
            try
            {
                LenStack = this.MELRADEXEnter("MELRADEXBase.MELRADEX_LookupCulture", MELRADEXBase.EnterExitTraceLevels.Normal);
                // Blank names return null. Otherwise the first culture whose display, internal,
                // English, two-letter or native name matches, ignoring case, is returned and
                // logged; with no match the result is null, and a failure gives the current
                // culture.
                if (string.IsNullOrWhiteSpace(CultureName))
                {
                    return FoundCulture;
                }
                CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
                for (int Index = 0; Index < cultures.Length; Index++)
                {
                    CultureInfo CultureExamine = cultures[Index];
                    string uCultureName = CultureName.ToUpperInvariant();
                    if (uCultureName == CultureExamine.DisplayName.ToUpperInvariant() || uCultureName == CultureExamine.Name.ToUpperInvariant() || uCultureName == CultureExamine.EnglishName.ToUpperInvariant() || uCultureName == CultureExamine.TwoLetterISOLanguageName.ToUpperInvariant() || uCultureName == CultureExamine.ThreeLetterISOLanguageName || uCultureName == CultureExamine.ThreeLetterWindowsLanguageName || uCultureName == CultureExamine.NativeName.ToUpperInvariant())
                    {
                        FoundCulture = CultureExamine;
                        this.cMELRADEXLog.InsertMsg(string.Format("Found CultureName={0} from Display Name={1}.", CultureExamine.Name, CultureName), true, true);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                FoundCulture = CultureInfo.CurrentCulture;
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
            return FoundCulture;
        }

        public bool Is_x64
        {
            get
            {
                // The expansion result is computed once per instance and cached.
                if (!this.Is_x64_Initialized)
                {
                    string x8664 = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
                    this.Is_x64_x64 = (x8664.Length > 0);
                    this.Is_x64_Initialized = true;
                }
                return this.Is_x64_x64;
            }
        }

        public bool Is_x64Mode
        {
            get
            {
                // True when this process runs as a 64-bit process.
                return IntPtr.Size == 8;
            }
        }

        public long ValidFileTime(long FileTime)
        {
            bool tempRangeError = false;
            return ValidFileTime(FileTime, ref tempRangeError);
        }

        public long ValidFileTime(long FileTime, ref bool RangeError)
        {
            long tempValidFileTime = FileTime;
            RangeError = false;
            // 0 passes unchanged without an error; other values are clamped to the file-time
            // range, and RangeError reports whether clamping happened.
            if (FileTime != 0L)
            {
                if (FileTime < MELRADEXBase.MinFileTime)
                {
                    tempValidFileTime = MELRADEXBase.MinFileTime;
                    RangeError = true;
                }
                else if (FileTime > MELRADEXBase.MaxFileTime)
                {
                    tempValidFileTime = MELRADEXBase.MaxFileTime;
                    RangeError = true;
                }
            }
            return tempValidFileTime;
        }

        public DateTime DateFromFileTime(long FileTime)
        {
            bool tempRangeError = false;
            return DateFromFileTime(FileTime, ref tempRangeError);
        }

        public DateTime DateFromFileTime(long FileTime, ref bool RangeError)
        {
            // The clamped value is converted to local time by FromFileTime; 0 is passed through
            // and gives the file-time epoch.
            return System.DateTime.FromFileTime(ValidFileTime(FileTime, ref RangeError));
        }

        public string MELRADEX_FormalName(string FirstName, string LastName, string MiddleName = "", string NameSuffix = "", string Honors = "", string NamePrefix = "")
        {
            StringBuilder sbName = new StringBuilder(260);
            // Builds prefix, first, middle and last names, then ", suffix" and ", honors",
            // skipping blank optional parts; LastName is appended even when blank.
            if (!string.IsNullOrWhiteSpace(NamePrefix))
            {
                sbName.Append(NamePrefix);
                sbName.Append(' ');
            }
            if (!string.IsNullOrWhiteSpace(FirstName))
            {
                sbName.Append(FirstName);
                sbName.Append(' ');
            }
            if (!string.IsNullOrWhiteSpace(MiddleName))
            {
                sbName.Append(MiddleName);
                sbName.Append(' ');
            }
            sbName.Append(LastName);
            if (!string.IsNullOrWhiteSpace(NameSuffix))
            {
                sbName.Append(", ");
                sbName.Append(NameSuffix);
            }
            if (!string.IsNullOrWhiteSpace(Honors))
            {
                sbName.Append(", ");
                sbName.Append(Honors);
            }
            return sbName.ToString();
        }

        public bool ValidEMailAddress(string EMailAddress)
        {
            int LenStack = 0;
            bool tempValidEMailAddress;
            try
            {
                LenStack = this.MELRADEXEnter("MELRADEXBase.ValidEMailAddress", MELRADEXBase.EnterExitTraceLevels.Normal);
                if (string.IsNullOrWhiteSpace(EMailAddress))
                {
                    tempValidEMailAddress = false;
                }
                else
                {
                    // The pattern is not anchored, so the check passes when an address-shaped part
                    // appears anywhere in the text, for example inside a sentence.
                    tempValidEMailAddress = Regex.IsMatch(EMailAddress, "\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*");
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
            return tempValidEMailAddress;
        }

        public string SharedDataFolder
        {
            get
            {
                // PUBLIC first, then the common application data folder, then a fixed fallback;
                // the result has no trailing backslash.
                string publicPath = Environment.GetEnvironmentVariable("PUBLIC");
                if (string.IsNullOrWhiteSpace(publicPath))
                {
                    publicPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (string.IsNullOrWhiteSpace(publicPath))
                    {
                        publicPath = "c:\\Traces";
                    }
                }
                return this.MELRADEX_NoBackslashAtEnd(publicPath, "");
            }
        }

        /// <summary>
        /// Example: version 10.1 gives the shared folder, then BravaDor, then the product name
        /// followed by 10 and a trailing backslash. A major of 0 leaves the number off.
        /// </summary>
        public string SharedDataFolderForProductVersion
        {
            get
            {
                int MajorVersion;
                int.TryParse(this.m_ProductVersion.Split('.')[0], out MajorVersion);
                if (MajorVersion == 0)
                {
                    return this.SharedDataFolder + "\\BravaDor\\" + this.m_ProductName + "\\";
                }
                return this.SharedDataFolder + "\\BravaDor\\" + this.m_ProductName + MajorVersion.ToString() + "\\";
            }
        }

        public string SharedDataFolderForPriorProductVersion
        {
            get
            {
                int MajorVersion;
                int.TryParse(this.m_ProductVersion.Split('.')[0], out MajorVersion);
                // Empty text below version 1; version 1 gives a folder numbered 0, and version
                // 10.1 one numbered 9.
                if (MajorVersion < 1)
                {
                    return "";
                }
                return this.SharedDataFolder + "\\BravaDor\\" + this.m_ProductName + (MajorVersion - 1).ToString() + "\\";
            }
        }

        public bool SharedDataFolderForProductVersionCreate()
        {
            int LenStack = 0;
            try
            {
                // Enter and Exit go through the process default instance, which may differ from
                // this one.
                LenStack = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXBase.SharedDataFolderForProductVersionCreate", MELRADEXBase.EnterExitTraceLevels.Normal);
                string FolderPath = this.SharedDataFolderForProductVersion;
                if (!Directory.Exists(FolderPath))
                {
                    Directory.CreateDirectory(FolderPath);
                }
                // True when the folder already holds files, false when it is new or empty.
                return Directory.GetFiles(FolderPath).Length != 0;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(LenStack);
            }
        }

        public string BaseFolderForProduct
        {
            get
            {
                // A relative fragment with a leading backslash and no trailing one.
                return "\\BravaDor\\" + this.m_ProductName;
            }
        }

        public string[] InactiveLogTaskIds(DateTime ExpireDate)
        {
            List<string> InactiveIds = new List<string>();
            // Ids whose last access is earlier than ExpireDate, read under the dictionary lock;
            // the recorded access times are UTC, so ExpireDate must be too.
            lock (this.m_TaskDictionary)
            {
                foreach (KeyValuePair<string, MELRADEXBase.TaskLogStatus> TaskLog in this.m_TaskLogs)
                {
                    if (TaskLog.Value.LogTaskId_LastAccess < ExpireDate)
                    {
                        InactiveIds.Add(TaskLog.Key);
                    }
                }
            }
            return InactiveIds.ToArray();
        }

        public static TimeSpan RoundSeconds(TimeSpan Duration, int NumSeconds = 1)
        {
            // Out-of-range steps fall back to 1.
            if (NumSeconds < 1 || NumSeconds > 60)
            {
                NumSeconds = 1;
            }
            // Only the minutes-and-seconds part is rounded to a multiple of NumSeconds, halves
            // going to even; days and hours are kept and fractions of a second dropped. Example: 1
            // h 2 m 44 s with 15 gives 164 over 15, 10.93, rounded to 11, 165 s, so 1 h 2 m 45 s.
            // A result of 3600 seconds carries into the next hour.
            int RoundedSeconds = Convert.ToInt32((double)(Duration.Minutes * 60 + Duration.Seconds) / (double)NumSeconds) * NumSeconds;
            TimeSpan Result = TimeSpan.FromDays((double)Duration.Days);
            Result = Result.Add(TimeSpan.FromHours((double)Duration.Hours));
            return Result.Add(TimeSpan.FromSeconds((double)RoundedSeconds));
        }

        public static string StackTrace(bool NeedFileInfo, int SkipFrames = 1)
        {
            return MELRADEXBase.StackTrace((Exception)null, NeedFileInfo, SkipFrames);
        }

        /// <summary>
        /// Formats frames as "at Type.Method", with file name and line when NeedFileInfo is set and
        /// the line is known. Output stops at the first System frame from the fifth frame on, and
        /// at the first async state-machine MoveNext frame. A SkipFrames value at or beyond the
        /// frame count falls back to showing every frame. A first frame inside the
        /// MELRADEXException constructor is left out.
        /// </summary>
        public static string StackTrace(Exception Ex, bool NeedFileInfo, int SkipFrames = 0)
        {
            StringBuilder sb = new StringBuilder(2048);
            System.Diagnostics.StackTrace Trace;
            if (Ex == null)
            {
                Trace = new System.Diagnostics.StackTrace(NeedFileInfo);
            }
            else
            {
                Trace = new System.Diagnostics.StackTrace(Ex, NeedFileInfo);
            }
            int StartFrame = SkipFrames;
            if (StartFrame >= Trace.FrameCount)
            {
                StartFrame = 0;
            }
            for (int FrameIndex = StartFrame; FrameIndex < Trace.FrameCount; FrameIndex++)
            {
                System.Diagnostics.StackFrame Frame = Trace.GetFrame(FrameIndex);
                MethodBase Method = Frame.GetMethod();
                // A frame without a reflected type gives a name that starts with the dot.
                string MethodName = (Method != null ? Method.ReflectedType?.FullName : null) + "." + (Method != null ? Method.Name : null);
                if (FrameIndex > StartFrame + 3 && MethodName.Contains("System."))
                {
                    break;
                }
                if (FrameIndex != 0 || !MethodName.Contains("MELRADEXException..ctor"))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(Environment.NewLine);
                    }
                    sb.Append("at ");
                    sb.Append(MethodName);
                    if (NeedFileInfo && Frame.GetFileLineNumber() > 0)
                    {
                        sb.Append(" in ");
                        sb.Append(Path.GetFileName(Frame.GetFileName()));
                        sb.Append(", Line=");
                        sb.Append(Frame.GetFileLineNumber());
                    }
                    if (MethodName.EndsWith(".MoveNext") && MethodName.Contains("+"))
                    {
                        break;
                    }
                }
            }
            return sb.ToString();
        }

        public static string StackFrame(bool NeedFileInfo, int SkipFrames = 1)
        {
            System.Diagnostics.StackTrace FrameTrace = new System.Diagnostics.StackTrace(SkipFrames, NeedFileInfo);
            string[] Lines = MELRADEXBase.MELRADEX_RemoveStringsInParens(FrameTrace.ToString()).Split(new string[] { Environment.NewLine }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (Lines.Length == 0)
            {
                return "";
            }
            string[] Parts = Lines[0].Trim(' ').Split(new char[] { ' ' }, 3);
            if (Parts.Length < 2)
            {
                return "";
            }
            if (NeedFileInfo && Parts.Length > 2 && Parts[2].Trim(' ').Length > 0)
            {
                return string.Format("{0} in {1}, Line={2}", Parts[1], Path.GetFileName(FrameTrace.GetFrame(0).GetFileName()), FrameTrace.GetFrame(0).GetFileLineNumber());
            }
            return Parts[1];
        }

        public string ForceValidFileName(string FileName)
        {
            // Trims spaces, then the StringBuilder overload does the work.
            StringBuilder sb = new StringBuilder(FileName.Trim(' '));
            this.ForceValidFileName(sb);
            return sb.ToString();
        }

        public void ForceValidFileName(StringBuilder FileName)
        {
            // Only spaces are trimmed from the ends; tabs are replaced with '_' further down.
            while (FileName.Length > 0 && FileName[0] == ' ')
            {
                FileName.Remove(0, 1);
            }
            while (FileName.Length > 0 && FileName[FileName.Length - 1] == ' ')
            {
                FileName.Remove(FileName.Length - 1, 1);
            }
            if (FileName.Length > 0)
            {
                // The invalid-character list depends on the platform, so the explicit replacements
                // after it cover quotes, tabs and line breaks where the list omits them.
                // Typographic single quotes and the 0x93 and 0x94 characters become apostrophes,
                // and the one-character ellipsis becomes three dots.
                foreach (char InvalidChar in Path.GetInvalidFileNameChars())
                {
                    FileName.Replace(InvalidChar, '_');
                }
                FileName.Replace('"', '_');
                FileName.Replace('\u2018', '\'');
                FileName.Replace('\u2019', '\'');
                FileName.Replace('\u0093', '\'');
                FileName.Replace('\u0094', '\'');
                FileName.Replace(Environment.NewLine, "_");
                FileName.Replace('\t', '_');
                FileName.Replace('\r', '_');
                FileName.Replace('\n', '_');
                FileName.Replace("\u2026", "...");
            }
        }

        public static bool StringArraysMatch(string[] Array1, string[] Array2, StringComparison ComparisonType = StringComparison.Ordinal)
        {
            // null and an empty array count as equal. Arrays longer than ten elements are compared
            // in parallel; each body only ever writes false, so any mismatch gives false, but the
            // loop does not stop early. A null element throws.
            bool tempStringArraysMatch = false;
            if (Array1 == null)
            {
                return Array2 == null || Array2.Length == 0;
            }
            if (Array2 == null)
            {
                return Array1.Length == 0;
            }
            if (Array1.Length != Array2.Length)
            {
                return false;
            }
            tempStringArraysMatch = true;
            if (Array1.Length > 10)
            {
                Parallel.For(0, Array1.Length, (int idx) =>
                {
                    if (!Array1[idx].Equals(Array2[idx], ComparisonType))
                    {
                        tempStringArraysMatch = false;
                    }
                });
            }
            else
            {
                for (int Index = 0; Index < Array1.Length; Index++)
                {
                    if (!Array1[Index].Equals(Array2[Index], ComparisonType))
                    {
                        tempStringArraysMatch = false;
                        break;
                    }
                }
            }
            return tempStringArraysMatch;
        }

        public static string MELRADEX_AssemblyFileVersion()
        {
            // Reports the file version of the assembly whose code called this method, not of this
            // class's own assembly.
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion;
        }

        public static string MELRADEX_ProductVersion()
        {
            // Same, for the product version text.
            return FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
        }

        public void DumpWrapTracesForAllTasks()
        {
            // Each pass dumps one active LogTaskId log not yet dumped, working outside the lock.
            // The id is recorded before the activity check, so every id is visited once and the
            // loop ends. The current task's log is dumped last.
            HashSet<string> DumpedLogTaskIds = new HashSet<string>();
            while (true)
            {
                MELRADEXLog LogToDump = null;
                lock (this.m_TaskDictionary)
                {
                    foreach (KeyValuePair<string, MELRADEXBase.TaskLogStatus> TaskLog in this.m_TaskLogs)
                    {
                        if (!DumpedLogTaskIds.Contains(TaskLog.Key))
                        {
                            DumpedLogTaskIds.Add(TaskLog.Key);
                            if (TaskLog.Value.LogForLogTaskId != null && TaskLog.Value.LogForLogTaskId.LogIsActive)
                            {
                                LogToDump = TaskLog.Value.LogForLogTaskId;
                                break;
                            }
                        }
                    }
                }
                if (LogToDump == null)
                {
                    break;
                }
                LogToDump.DumpWrapTrace(false);
                LogToDump.FlushBufferedLinesSince(double.MaxValue);
            }
            this.cMELRADEXLog.DumpWrapTrace(false);
            this.cMELRADEXLog.FlushBufferedLinesSince(double.MaxValue);
        }

        public byte[] ParseVersionString(string VersionString)
        {
            return MELRADEXBase.ConvertVersionStringToBytes(VersionString);
        }

        public static byte[] ConvertVersionStringToBytes(string VersionString)
        {
            // Up to four dot-separated parts, each parsed as a byte; a part that does not parse or
            // exceeds 255 becomes 0, and extra parts are ignored. Example: 10.2.300.4.9 gives 10,
            // 2, 0, 4. null gives four zeros.
            byte[] VersionBytes = new byte[4];
            if (VersionString != null)
            {
                string[] VersionParts = VersionString.Split('.');
                for (int Index = 0; Index <= VersionParts.GetUpperBound(0); Index++)
                {
                    if (Index > 3)
                    {
                        break;
                    }
                    byte.TryParse(VersionParts[Index], out VersionBytes[Index]);
                }
            }
            return VersionBytes;
        }

        public int BytesToInt(byte[] bytes)
        {
            return MELRADEXBase.ConvertBytesToInt(bytes);
        }

        public static int ConvertBytesToInt(byte[] bytes)
        {
            // Reads the bytes big-endian; a copy is reversed so the caller's array is untouched.
            // Example: 0, 0, 1, 2 gives 258. At least four bytes are needed, and in a longer array
            // the last four count after the reversal.
            if (BitConverter.IsLittleEndian)
            {
                bytes = (byte[])bytes.Clone();
                Array.Reverse(bytes);
            }
            return BitConverter.ToInt32(bytes, 0);
        }

        public static void DeleteFileIfExists(string Path)
        {
            // Keeps trying for 15 seconds. After a successful Delete it polls every 250 ms for the
            // file to vanish and returns quietly if it has not by the deadline; an IOException is
            // retried until the deadline and then rethrown. Other exceptions, such as access
            // denied, leave at once.
            DateTime EndTime = DateTime.UtcNow.AddSeconds(15.0);
            while (File.Exists(Path))
            {
                try
                {
                    File.Delete(Path);
                    while (File.Exists(Path))
                    {
                        if (DateTime.UtcNow > EndTime)
                        {
                            return;
                        }
                        Thread.Sleep(250);
                    }
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EndTime)
                    {
                        throw;
                    }
                    Thread.Sleep(250);
                }
            }
        }

        public void MoveFileWithRetry(string SourceFileName, string DestFileName)
        {
            // IOException is retried every 250 ms for 15 seconds and then rethrown. An existing
            // destination also raises IOException, so that case waits the full 15 seconds before
            // failing.
            DateTime EndTime = DateTime.UtcNow.AddSeconds(15.0);
            if (this.cMELRADEXLog.LogIsActive)
            {
                this.cMELRADEXLog.InsertMsg(string.Format("Moving '{0}' to '{1}'", SourceFileName, DestFileName), true, true);
            }
            while (true)
            {
                try
                {
                    File.Move(SourceFileName, DestFileName);
                    break;
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > EndTime)
                    {
                        throw;
                    }
                    Thread.Sleep(250);
                }
            }
        }

        public string SingleSpaceBetweenWords(string SourceText)
        {
            // null becomes empty text, and whitespace is trimmed from both ends. Only runs of
            // spaces collapse; tabs are kept. Text without a double space is returned after the
            // trim alone.
            string TrimmedText = (SourceText ?? "").Trim();
            if (!TrimmedText.Contains("  "))
            {
                return TrimmedText;
            }
            StringBuilder sb = new StringBuilder(TrimmedText.Length);
            bool LastWasSpace = false;
            for (int Index = 0; Index < TrimmedText.Length; Index++)
            {
                if (TrimmedText.Substring(Index, 1) == " ")
                {
                    if (LastWasSpace)
                    {
                        continue;
                    }
                    LastWasSpace = true;
                }
                else
                {
                    LastWasSpace = false;
                }
                sb.Append(TrimmedText.Substring(Index, 1));
            }
            return sb.ToString();
        }

        public string ConvertToTitleCase(string InputString)
        {
            // Lower-casing first matters because ToTitleCase leaves all-capital words alone: ABC
            // DEF becomes Abc Def. null throws.
            return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(InputString.ToLowerInvariant());
        }

        public double GetRandomNumber()
        {
            lock (this.m_Random)
            {
                return this.m_Random.NextDouble();
            }
        }

        public int GetRandomNumber(int MinValue, int MaxValue)
        {
            lock (this.m_Random)
            {
                return this.m_Random.Next(MinValue, MaxValue);
            }
        }

        public static string TimeSpanDisplayShort(TimeSpan Interval)
        {
            // Adding half a second and cutting at the decimal separator rounds to the nearest
            // second: 1:02:03.6 becomes 1:02:04.1 and then 1:02:04.
            string Display = (Interval + TimeSpan.FromSeconds(0.5)).ToString("g");
            string DecimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            int SeparatorPos = Display.LastIndexOf(DecimalSeparator);
            if (SeparatorPos < 0)
            {
                return Display;
            }
            return Display.Substring(0, SeparatorPos);
        }

        public string EventCategoryText(MELRADEXBase.EventCategory EventCategory)
        {
            // Friendly text for some categories; the rest print their enum names.
            switch (EventCategory)
            {
                case MELRADEXBase.EventCategory.AccessDenied:
                    return "Access Denied";
                case MELRADEXBase.EventCategory.AccountAuthentication:
                    return "Account Authentication";
                case MELRADEXBase.EventCategory.ActionBusy:
                    return "Action Already Busy";
                case MELRADEXBase.EventCategory.AgentNoResp:
                    return "No Response from Agent";
                case MELRADEXBase.EventCategory.AgentNotConn:
                    return "Not Connected";
                case MELRADEXBase.EventCategory.AgentRestored:
                    return "Connection Restored";
                case MELRADEXBase.EventCategory.AlreadyCanceled:
                    return "Already Canceled";
                case MELRADEXBase.EventCategory.AlreadyExists:
                    return "Already Exists";
                case MELRADEXBase.EventCategory.BetweenIntervals:
                    return "Already Exists";
                case MELRADEXBase.EventCategory.DestinationLocked:
                    return "Destination Locked";
                case MELRADEXBase.EventCategory.FileLocked:
                    return "File Locked";
                case MELRADEXBase.EventCategory.FileSizeRetry:
                    return "File Size";
                case MELRADEXBase.EventCategory.OpenFile:
                    return "Open File";
                case MELRADEXBase.EventCategory.RenameNew:
                case MELRADEXBase.EventCategory.RenameNonMonitored:
                case MELRADEXBase.EventCategory.RenameFail:
                    return "Rename";
                case MELRADEXBase.EventCategory.ReSchedule:
                    return "Reschedule";
                case MELRADEXBase.EventCategory.TruncateDelete:
                    return "Truncate Delete";
                case MELRADEXBase.EventCategory.WaitingOnTrigger:
                    return "Waiting on Trigger";
                default:
                    return EventCategory.ToString();
            }
        }

        public void TraceDLLVersion()
        {
            // Writes the entry assembly's file name, the calling assembly's file name and its file
            // version, only when the log is active.
            if (this.cMELRADEXLog.LogIsActive)
            {
                Assembly EntryAssembly = Assembly.GetEntryAssembly();
                string EntryName = "";
                if (EntryAssembly != null)
                {
                    EntryName = Path.GetFileName(EntryAssembly.Location) + ", ";
                }
                this.cMELRADEXLog.InsertMsg(string.Format("{0}{1}, MELRADEX_AssemblyFileVersion={2}", EntryName, Path.GetFileName(Assembly.GetCallingAssembly().Location), FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion), true, true);
            }
        }

        public double TraceCPUUsageForProcess(bool ForceReporting = false)
        {
            // Within ten seconds of the last sample the stored percentage is returned without
            // sampling, unless reporting is forced.
            if (this.TraceCPUUsageForProcess_LastMonitor > MELRADEXBase.DBDateZero && !ForceReporting)
            {
                if ((DateTime.UtcNow - this.TraceCPUUsageForProcess_LastMonitor).TotalSeconds < 10.0)
                {
                    return this.TraceCPUUsageForProcess_LastPercent;
                }
            }
            try
            {
                using (new MELRADEXMutexWait(this.TraceCPUUsageForProcess_LockRoutine))
                {
                    // The machine counter is started once, on a background task. The log id and
                    // session id are captured first because the new task runs under a fresh key.
                    if (this.m_CPUCounter == null && !this.m_CPUCounterInitializing)
                    {
                        this.m_CPUCounterInitializing = true;
                        string LocalLogTaskId = this.LogTaskId;
                        string LocalSessionId = this.ThreadSessionId;
                        this.StartNewTask(() =>
                        {
                            this.LogTaskId = LocalLogTaskId;
                            this.ThreadSessionId = LocalSessionId;
                            this.InitializeCPUCounter();
                        }, TaskCreationOptions.None);
                    }
                    Process CurrentProcess = Process.GetCurrentProcess();
                    DateTime MonitorTime = DateTime.UtcNow;
                    if (this.TraceCPUUsageForProcess_LastMonitor == MELRADEXBase.DBDateZero)
                    {
                        this.TraceCPUUsageForProcess_LastTotalCPU = CurrentProcess.TotalProcessorTime;
                        this.TraceCPUUsageForProcess_LastMonitor = MonitorTime;
                        return 0.0;
                    }
                    double IntervalSeconds = (MonitorTime - this.TraceCPUUsageForProcess_LastMonitor).TotalSeconds;
                    if (IntervalSeconds < 10.0 && !ForceReporting)
                    {
                        return this.TraceCPUUsageForProcess_LastPercent;
                    }
                    bool ReportUsage = ForceReporting;
                    TimeSpan TotalCPU = CurrentProcess.TotalProcessorTime;
                    double CPUSeconds = (TotalCPU - this.TraceCPUUsageForProcess_LastTotalCPU).TotalSeconds;
                    this.TraceCPUUsageForProcess_LastMonitor = MonitorTime;
                    this.TraceCPUUsageForProcess_LastTotalCPU = TotalCPU;
                    // Process CPU seconds over wall seconds, shared across all processors: 4 CPU
                    // seconds in a 10-second interval on 4 processors gives 10 percent.
                    double ProcessPercent = CPUSeconds * 100.0 / IntervalSeconds / Environment.ProcessorCount;
                    // A change of more than ten points in either figure writes a report line even
                    // without ForceReporting.
                    if (Math.Abs(ProcessPercent - this.TraceCPUUsageForProcess_LastPercent) > 10.0)
                    {
                        ReportUsage = true;
                    }
                    this.TraceCPUUsageForProcess_LastPercent = ProcessPercent;
                    // The machine figure is sampled only once initialization has finished.
                    if (this.m_CPUCounter != null && !this.m_CPUCounterInitializing)
                    {
                        float MachinePercent = this.m_CPUCounter.NextValue();
                        if (Math.Abs(MachinePercent - this.MachineCPUPercent) > 10.0)
                        {
                            ReportUsage = true;
                        }
                        this.MachineCPUPercent = MachinePercent;
                    }
                    if (this.cMELRADEXLog.LogIsActive & ReportUsage)
                    {
                        this.cMELRADEXLog.InsertMsg(string.Format("Process CPU Usage={0:n1}%, Machine CPU={1:n1}%, TotalProcessorTime={2}, UserProcessorTime={3}, ProcessorCount={4:n0}, Interval Duration={5:n1} secs", new object[]
                        {
                            this.TraceCPUUsageForProcess_LastPercent,
                            this.MachineCPUPercent,
                            TotalCPU,
                            CurrentProcess.UserProcessorTime,
                            Environment.ProcessorCount,
                            IntervalSeconds
                        }), true, true);
                    }
                    return this.TraceCPUUsageForProcess_LastPercent;
                }
            }
            catch (Exception e)
            {
                // Failures are recorded at trace severity, and the last percentage is returned.
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Event_Trace, MELRADEXBase.EventCategory.None, e, "");
                return this.TraceCPUUsageForProcess_LastPercent;
            }
        }

        private void InitializeCPUCounter()
        {
            try
            {
                // The first NextValue of a processor-time counter returns 0, so it is read once
                // here before any real sample. The flag is cleared under the mutex the reader
                // holds. If construction throws, the flag stays set and no new attempt starts.
                PerformanceCounter CPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                this.m_CPUCounter = CPUCounter;
                this.m_CPUCounter.NextValue();
                if (this.cMELRADEXLog.LogIsActive)
                {
                    this.cMELRADEXLog.InsertMsg("m_CPUCounter has been initialized. ", true, true);
                }
                using (new MELRADEXMutexWait(this.TraceCPUUsageForProcess_LockRoutine))
                {
                    this.m_CPUCounterInitializing = false;
                }
            }
            catch (Exception e)
            {
                this.m_CPUCounter = null;
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
        }

        public static string Mid(string str, int Start, int Length = 0)
        {
            // VB-style 1-based substring: Length 0 means to the end, a length past the end is
            // clipped, and a start beyond the end gives empty text. Examples: Mid(abcdef, 2, 3) is
            // bcd and Mid(abc, 2, 10) is bc. Start must be at least 1.
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            if (Start > str.Length)
            {
                return "";
            }
            if (Length == 0)
            {
                return str.Substring(Start - 1);
            }
            if (Start - 1 + Length >= str.Length)
            {
                return str.Substring(Start - 1);
            }
            return str.Substring(Start - 1, Length);
        }

        public static string Left(string str, int Length)
        {
            // The first Length characters, the whole text when it is shorter, and empty text for
            // null, empty input or Length 0.
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            if (Length == 0)
            {
                return "";
            }
            if (Length >= str.Length)
            {
                return str;
            }
            return str.Substring(0, Length);
        }

        public static string Right(string str, int Length)
        {
            // The last Length characters, with the same rules as Left.
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            if (Length == 0)
            {
                return "";
            }
            if (Length >= str.Length)
            {
                return str;
            }
            return str.Substring(str.Length - Length);
        }

        public static int MELRADEXThreadId
        {
            get
            {
                // Windows gives the native thread id and other platforms the managed one; the two
                // come from different numbering schemes and do not match.
                if (IsWindows)
                {
                    return GetCurrentThreadId();
                }
                return Environment.CurrentManagedThreadId;
            }
        }

        public static string DecodeAPIError(int APIErrorCode)
        {
            if (!IsWindows)
            {
                return "";
            }
            string ErrorText = "";
            int LenStack = 0;
            try
            {
                LenStack = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MELRADEXBase." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.Normal);
                // This full code is matched before the masking below, which would lose it.
                if (APIErrorCode == -2144272384)
                {
                    return "Unable to unlock BitLocker locked drive. ";
                }
                int MessageLength = 0;
                int ResponseError = 0;
                StringBuilder ErrorMessage = new StringBuilder(FORMAT_MESSAGE_FROM_SYSTEM);
                // Only the low 16 bits are kept, so an HRESULT maps to its Win32 code: -2147024891
                // becomes 5. A result of 0 gives empty text.
                APIErrorCode = Math.Abs(APIErrorCode & 65535);
                if (APIErrorCode == 0)
                {
                    return ErrorText;
                }
                if (APIErrorCode == 12003)
                {
                    MessageLength = ErrorMessage.Capacity;
                    ErrorMessage.Append(Environment.NewLine);
                    // When the first call fails with error 122 the buffer is grown to the reported
                    // length plus two and the call is made once more.
                    if (InternetGetLastResponseInfo(ref ResponseError, ErrorMessage, ref MessageLength) == 0 && Marshal.GetLastWin32Error() == 122)
                    {
                        ErrorMessage.Capacity = MessageLength + 2;
                        MessageLength = ErrorMessage.Capacity;
                        InternetGetLastResponseInfo(ref ResponseError, ErrorMessage, ref MessageLength);
                    }
                }
                else if (APIErrorCode >= 12000 && APIErrorCode <= 12999)
                {
                    // The rest of the 12000 range is looked up in the wininet message table, which
                    // works only when that library is already loaded.
                    IntPtr hModule = GetModuleHandle("wininet.dll");
                    if (hModule != IntPtr.Zero)
                    {
                        int Arguments = 0;
                        MessageLength = FormatMessageFromHandle(6656, hModule, APIErrorCode, 0, ErrorMessage, ErrorMessage.Capacity, ref Arguments);
                    }
                    else
                    {
                        ErrorMessage.Append("(Cannot decode error because cannot load wininet.dll. ");
                    }
                }
                else if (APIErrorCode == ERROR_EXTENDED_ERROR)
                {
                    // The extended error code defers to the network provider's own error text.
                    ErrorMessage.Append(MELRADEXBase.MELRADEX_GetNetError());
                }
                else
                {
                    int Arguments = 0;
                    // Everything else comes from the system message table with inserts ignored, so
                    // messages with placeholders come back unfilled instead of failing.
                    MessageLength = FormatMessageFromHandle(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS, IntPtr.Zero, APIErrorCode, 0, ErrorMessage, ErrorMessage.Capacity, ref Arguments);
                }
                // Line breaks become spaces and surrounding spaces go; a failure gives a fixed
                // placeholder text instead.
                ErrorText = ErrorMessage.ToString().Replace(Environment.NewLine, " ").Trim(' ');
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                ErrorText = "(Unable to decode API Error Code.) ";
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(LenStack);
            }
            return ErrorText;
        }

        private static string MELRADEX_GetNetError()
        {
            if (!IsWindows)
            {
                return "";
            }
            string NetError = "";
            StringBuilder ErrorBuf = new StringBuilder(2048);
            StringBuilder NameBuf = new StringBuilder(256);
            int ProviderError = 0;
            // Only a successful call produces text: the provider name, the provider code in
            // decimal and hex, and the message; otherwise the result is empty.
            if (WNetGetLastError(ref ProviderError, ErrorBuf, ErrorBuf.Capacity, NameBuf, NameBuf.Capacity) == NO_ERROR)
            {
                NetError = string.Format(" Provider={0}, ProviderError={1} 0x{1:x}, {2}", NameBuf.ToString(), ProviderError, ErrorBuf.ToString());
            }
            return NetError;
        }

        public static Task WaitOneAsync(WaitHandle waitHandle)
        {
            if (waitHandle == null)
            {
                throw new ArgumentNullException("waitHandle");
            }
            // The task completes when the handle is signalled. The registration has no timeout and
            // fires once, and it is unregistered when the task finishes; the task never faults or
            // cancels.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            RegisteredWaitHandle rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle, (state, timedOut) =>
            {
                tcs.TrySetResult(true);
            }, null, -1, true);
            Task<bool> WaitTask = tcs.Task;
            WaitTask.ContinueWith<bool>(antecedent => rwh.Unregister(null));
            return WaitTask;
        }

        public static string FormatDuration(double Duration)
        {
            // Milliseconds: up to 2000 they print with three decimals and ms, 12.3456 giving
            // 12.346ms; above that as TimeSpan text such as 00:00:02.5000000.
            if (Duration > 2000.0)
            {
                return TimeSpan.FromMilliseconds(Duration).ToString();
            }
            return Duration.ToString("n3") + "ms";
        }

        public static string FormatDuration(TimeSpan Duration)
        {
            return MELRADEXBase.FormatDuration(Duration.TotalMilliseconds);
        }

        public static string LocalMachineClusterName
        {
            get
            {
                // Cached after the first read. The DNS host name is compared with the physical
                // one, ignoring case; when they match, off Windows, or on failure, empty text is
                // cached.
                if (_LocalMachineClusterName == null)
                {
                    StringBuilder NameBuffer = new StringBuilder(1024);
                    int NameSize = NameBuffer.Capacity;
                    if (IsWindows && GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, NameBuffer, ref NameSize))
                    {
                        _LocalMachineClusterName = NameBuffer.ToString();
                        if (_LocalMachineClusterName.ToUpperInvariant() == LocalMachineName.ToUpperInvariant())
                        {
                            _LocalMachineClusterName = "";
                        }
                    }
                    else
                    {
                        _LocalMachineClusterName = "";
                    }
                }
                return _LocalMachineClusterName;
            }
        }

        public static string LocalMachineName
        {
            get
            {
                // The physical DNS host name, or (unknown) off Windows or when the call fails; the
                // result is cached for the process.
                if (_LocalMachineName == null)
                {
                    StringBuilder NameBuffer = new StringBuilder(1024);
                    int NameSize = NameBuffer.Capacity;
                    if (!IsWindows || !GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, NameBuffer, ref NameSize))
                    {
                        NameBuffer.Append("(unknown)");
                    }
                    _LocalMachineName = NameBuffer.ToString();
                }
                return _LocalMachineName;
            }
        }

        public static bool MELRADEXLike(string text, string pattern)
        {
            // Empty or null patterns never match.
            if (string.IsNullOrEmpty(pattern))
            {
                return false;
            }
            StringBuilder RegexPattern = new StringBuilder(pattern);
            // Runs of ? and * collapse to a single *, so a?*b also matches ab. The backslash is
            // escaped first so the backslashes added for the other characters are not doubled;
            // brackets, braces and | are not escaped and keep their regex meaning.
            while (RegexPattern.ToString().IndexOf("?*") != -1)
            {
                RegexPattern.Replace("?*", "*");
            }
            while (RegexPattern.ToString().IndexOf("*?") != -1)
            {
                RegexPattern.Replace("*?", "*");
            }
            while (RegexPattern.ToString().IndexOf("**") != -1)
            {
                RegexPattern.Replace("**", "*");
            }
            RegexPattern.Replace("\\", "\\\\");
            RegexPattern.Replace("$", "\\$");
            RegexPattern.Replace("^", "\\^");
            RegexPattern.Replace("+", "\\+");
            RegexPattern.Replace("-", "\\-");
            RegexPattern.Replace(".", "\\.");
            RegexPattern.Replace("(", "\\(");
            RegexPattern.Replace(")", "\\)");
            // * becomes .* and ? one character; the pattern is anchored at both ends and ignores
            // case. Example: *.txt becomes ^.*\.txt$. A null text throws.
            RegexPattern.Replace("*", ".*");
            RegexPattern.Replace("?", ".");
            RegexPattern.Insert(0, "^");
            RegexPattern.Append("$");
            Regex LikeRegex = new Regex(RegexPattern.ToString(), RegexOptions.IgnoreCase);
            return LikeRegex.IsMatch(text);
        }

        public static bool MELRADEXIsDate(object expression)
        {
            // null is false; anything else is converted with ToString and parsed with the current
            // culture.
            if (expression == null)
            {
                return false;
            }
            DateTime DateValue;
            return DateTime.TryParse(expression.ToString(), out DateValue);
        }

        public static bool MELRADEXIsNumeric(object expression)
        {
            if (expression == null)
            {
                return false;
            }
            // Strings parse with any number style in the current culture, then as hex after 0x or
            // &H, so &HFF counts. Other values parse their ToString text. As a last step the texts
            // True and False count as numeric too.
            if (expression is string)
            {
                string StringValue = (string)expression;
                double DoubleValue;
                if (double.TryParse(StringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out DoubleValue))
                {
                    return true;
                }
                long HexValue;
                if (StringValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    if (long.TryParse(StringValue.Substring("0x".Length), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out HexValue))
                    {
                        return true;
                    }
                }
                else if (StringValue.StartsWith("&H", StringComparison.OrdinalIgnoreCase) && long.TryParse(StringValue.Substring("&H".Length), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out HexValue))
                {
                    return true;
                }
            }
            else
            {
                double DoubleValue;
                if (double.TryParse(expression.ToString(), out DoubleValue))
                {
                    return true;
                }
            }
            bool BoolValue;
            return bool.TryParse(expression.ToString(), out BoolValue);
        }

        public void MELRADEX_LogEvent(string LogMessage, EventLogEntryType EventType, int EventID = 0)
        {
            this.MELRADEX_LogEvent(LogMessage, true, EventType, EventID);
        }

        internal void MELRADEX_LogEvent(string LogMessage, bool AllowTrace, EventLogEntryType EventType, int EventID = 0)
        {
            // Windows only; any failure, such as a source that cannot be registered, is swallowed.
            if (!IsWindows)
            {
                return;
            }
            try
            {
                // The source name defaults to the program name on first use and keeps that value
                // afterwards.
                if (string.IsNullOrWhiteSpace(this.MELRADEX_LogEventAppName))
                {
                    this.MELRADEX_LogEventAppName = this.MELRADEX_ProgramName;
                }
                using (EventLog AppEventLog = new EventLog("Application"))
                {
                    AppEventLog.Source = this.MELRADEX_LogEventAppName;
                    AppEventLog.MachineName = this.MELRADEX_GetComputerName();
                    // Each message is prefixed with the program name and assembly version on a
                    // line of its own.
                    LogMessage = string.Format("{0} ({1}): ", this.MELRADEX_ProgramName, this.AssemblyVersion) + Environment.NewLine + LogMessage;
                    if (EventID != 0)
                    {
                        AppEventLog.WriteEntry(LogMessage, EventType, EventID);
                        if (AllowTrace)
                        {
                            this.cMELRADEXLog.InsertMsg("MELRADEX_LogEvent: EventType=" + EventType.ToString() + ", EventId=" + EventID.ToString() + ", Message=" + LogMessage, true, true);
                        }
                    }
                    else
                    {
                        AppEventLog.WriteEntry(LogMessage, EventType);
                        if (AllowTrace)
                        {
                            this.cMELRADEXLog.InsertMsg("MELRADEX_LogEvent: EventType=" + EventType.ToString() + ", Message=" + LogMessage, true, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public T RunAsTask<T>(Func<T> func)
        {
            // Captures the caller's LogTaskId and session id, runs func on a new long-running task
            // with flow suppressed so it gets its own key, and blocks until it ends. The task's
            // entry is removed when func returns normally; an exception reaches the caller wrapped
            // in AggregateException from Wait.
            T ReturnValue = default(T);
            string LocalLogTaskId = "";
            string LocalThreadSessionId = "";
            lock (this.m_TaskDictionary)
            {
                string TaskKey = this.CurrentTaskKey();
                MELRADEXBase.TaskStatus taskStatus;
                if (this.m_TaskDictionary.TryGetValue(TaskKey, out taskStatus))
                {
                    LocalLogTaskId = taskStatus.LogTaskId;
                    LocalThreadSessionId = taskStatus.SessionId;
                }
            }
            using (ExecutionContext.SuppressFlow())
            {
                Task RunTask = new Task(() =>
                {
                    this.ThreadSessionId = LocalThreadSessionId;
                    this.LogTaskId = LocalLogTaskId;
                    ReturnValue = func();
                    this.ExitExecutionContext();
                }, TaskCreationOptions.LongRunning);
                RunTask.Start();
                RunTask.Wait();
            }
            return ReturnValue;
        }

        public string SystemStatusMessage()
        {
            Process CurrentProcess = Process.GetCurrentProcess();
            StringBuilder sb = new StringBuilder();
            // A three-line snapshot; the buffer figure is added only when nonzero.
            sb.AppendFormat("SystemStatus m_TaskDictionary.Count={0:n0}", this.m_TaskDictionary.Count);
            sb.AppendFormat(", m_TaskLogs.Count={0:n0}", this.m_TaskLogs.Count);
            sb.AppendFormat(", Threads={0:n0}", CurrentProcess.Threads.Count);
            sb.AppendFormat(", ProcessorCount={0:n0}", Environment.ProcessorCount);
            sb.AppendFormat(", m_MaxTaskDictionaryCount={0:n0}", this.m_MaxTaskDictionaryCount);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    HandleCount={0:n0}", CurrentProcess.HandleCount);
            sb.AppendFormat(", TotalProcessorTime={0}", MELRADEXBase.TimeSpanDisplayShort(CurrentProcess.TotalProcessorTime));
            sb.AppendFormat(", UserProcessorTime={0}", MELRADEXBase.TimeSpanDisplayShort(CurrentProcess.UserProcessorTime));
            sb.Append(Environment.NewLine);
            long ManagedMemory = GC.GetTotalMemory(false);
            sb.AppendFormat("    Total Managed Memory={0}", MELRADEXBase.FormatByteCount(ManagedMemory, false, false, false));
            sb.AppendFormat(", WorkingSet={0}", MELRADEXBase.FormatByteCount(CurrentProcess.WorkingSet64, false, false, false));
            sb.AppendFormat(", PrivateMemorySize={0}", MELRADEXBase.FormatByteCount(CurrentProcess.PrivateMemorySize64, false, false, false));
            sb.AppendFormat(", PeakWorkingSet={0}", MELRADEXBase.FormatByteCount(CurrentProcess.PeakWorkingSet64, false, false, false));
            if (BufferManager.BytesInBufferList > 0L)
            {
                sb.AppendFormat(", BytesInBufferList={0}", MELRADEXBase.FormatByteCount(BufferManager.BytesInBufferList, false, false, false));
            }
            return sb.ToString();
        }

        public string TaskDictionaryStatus()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Cleanup runs first so the listing shows only entries that survive it; failures
                // are appended to the text instead of thrown.
                this.ReleaseInactiveTasks();
                sb.AppendFormat("TaskDictionaryStatus m_TaskDictionary.Count={0:n0}", this.m_TaskDictionary.Count);
                sb.AppendFormat(", m_TaskLogs.Count={0:n0}", this.m_TaskLogs.Count);
                sb.AppendFormat(", m_MaxTaskDictionaryCount={0:n0}", this.m_MaxTaskDictionaryCount);
                sb.AppendFormat(", m_NextTaskCleanup={0:yyyy-MM-dd HH:mm:ss}", this.m_NextTaskCleanup.ToLocalTime());
                lock (this.m_TaskDictionary)
                {
                    foreach (KeyValuePair<string, MELRADEXBase.TaskStatus> kv in this.m_TaskDictionary)
                    {
                        MELRADEXBase.TaskStatus taskStatus = kv.Value;
                        sb.Append(Environment.NewLine);
                        sb.AppendFormat("    TaskKey={0}", kv.Key);
                        sb.AppendFormat(", LogTaskId={0}", taskStatus.LogTaskId);
                        if (!string.IsNullOrEmpty(taskStatus.SessionId))
                        {
                            sb.AppendFormat(", SessionId={0}", taskStatus.SessionId);
                        }
                        if (taskStatus.ManagedThreadIdList.Count > 0)
                        {
                            sb.Append(", ManagedThreadIdList=");
                            foreach (int ManagedThreadId in taskStatus.ManagedThreadIdList)
                            {
                                sb.AppendFormat("{0};", ManagedThreadId);
                            }
                        }
                        if (taskStatus.AssociatedLogs.Count > 0)
                        {
                            sb.AppendFormat(", AssociatedLogs.Count={0:n0}", taskStatus.AssociatedLogs.Count);
                        }
                        lock (taskStatus.ProgFlow)
                        {
                            sb.AppendFormat(", ProgFlow.Count={0:n0}", taskStatus.ProgFlow.Count);
                            if (taskStatus.ProgFlow.Count > 0)
                            {
                                MELRADEXBase.ProgFlowStackEntry LastEntry = taskStatus.ProgFlow.Last();
                                sb.Append(", Routine=" + LastEntry.RoutineName);
                                sb.Append(string.Format(", Dur={0}", LastEntry.RoutineStopwatch.Elapsed));
                            }
                        }
                    }
                    sb.Append(Environment.NewLine);
                    sb.Append(string.Format("m_TaskLogs.Count={0:n0}", this.m_TaskLogs.Count));
                    foreach (KeyValuePair<string, MELRADEXBase.TaskLogStatus> TaskLog in this.m_TaskLogs)
                    {
                        MELRADEXLog Log = TaskLog.Value.LogForLogTaskId;
                        sb.Append(Environment.NewLine);
                        sb.AppendFormat("    LogTaskId={0}", TaskLog.Key);
                        if (Log != null)
                        {
                            sb.Append(", Log=");
                            if (Log.LogIsOpen())
                            {
                                sb.Append("LogIsOpen");
                            }
                            else if (Log.LogIsActive)
                            {
                                sb.Append("Wrap");
                            }
                            else
                            {
                                sb.Append("Inactive");
                            }
                        }
                        sb.AppendFormat(", LastAccess={0:yyyy-MM-dd HH:mm:ss}", TaskLog.Value.LogTaskId_LastAccess.ToLocalTime());
                        sb.Append(", TaskKeys=");
                        foreach (string TaskKey in TaskLog.Value.TaskKeysUsingLog)
                        {
                            sb.Append(TaskKey + ";");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.Append(Environment.NewLine);
                sb.Append(ex.ToString());
            }
            return sb.ToString();
        }

        public TResult ExecuteAsyncFunction<TResult>(Func<Task<TResult>> function)
        {
            return this.ExecuteAsyncFunction<TResult>(function, (string)null);
        }

        public TResult ExecuteAsyncFunction<TResult>(Func<Task<TResult>> function, string TaskName)
        {
            // Runs the async function on the thread pool and blocks on Result, so exceptions
            // arrive wrapped in AggregateException. On managed thread 1 with a context other than
            // the recorded T1 one, the work runs with flow suppressed under a new key, which is
            // removed at the end.
            if (Environment.CurrentManagedThreadId == 1)
            {
                if (s_AsyncId.Value != this.s_T1ExecutionId)
                {
                    using (ExecutionContext.SuppressFlow())
                    {
                        int? MainAsyncTaskId = 0;
                        Task<TResult> MainTask = Task.Run(async () =>
                        {
                            MainAsyncTaskId = Task.CurrentId;
                            TResult Result = await function();
                            this.ExitExecutionContext();
                            return Result;
                        });
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            // The short sleep gives the task time to record its id for the log
                            // line; it can still read 0.
                            Thread.Sleep(1);
                            this.cMELRADEXLog.InsertMsg(string.Format("ExecuteAsyncFunction: TaskName={0}, TaskId={1}", TaskName, MainAsyncTaskId), true, true);
                        }
                        return MainTask.Result;
                    }
                }
                // In the T1 context the work is handed the recorded T1 execution id, so it keys as
                // E followed by that id.
                int? T1AsyncTaskId = 0;
                Task<TResult> T1Task = Task.Run(async () =>
                {
                    T1AsyncTaskId = Task.CurrentId;
                    s_AsyncId.Value = this.s_T1ExecutionId;
                    return await function();
                });
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    Thread.Sleep(1);
                    this.cMELRADEXLog.InsertMsg(string.Format("ExecuteAsyncFunction: TaskName={0}, TaskId={1}", TaskName, T1AsyncTaskId), true, true);
                }
                return T1Task.Result;
            }
            int? AsyncTaskId = 0;
            // On other threads the caller's context flows into the work, so it shares the caller's
            // key.
            Task<TResult> AsyncTask = Task.Run(async () =>
            {
                AsyncTaskId = Task.CurrentId;
                return await function();
            });
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                Thread.Sleep(1);
                this.cMELRADEXLog.InsertMsg(string.Format("ExecuteAsyncFunction: TaskName={0}, TaskId={1}", TaskName, AsyncTaskId), true, true);
            }
            return AsyncTask.Result;
        }

        public Task StartNewTask(Action function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            // Flow is suppressed so the new task gets its own key, and that key's entry is removed
            // when the action returns; an exception skips the removal and faults the returned
            // task.
            using (ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew(() =>
                {
                    function();
                    this.ExitExecutionContext();
                }, creationOptions);
            }
        }

        public Task<TResult> StartNewTaskWithResult<TResult>(Func<TResult> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            using (ExecutionContext.SuppressFlow())
            {
                return Task.Factory.StartNew<TResult>(() =>
                {
                    TResult Result = function();
                    this.ExitExecutionContext();
                    return Result;
                }, creationOptions);
            }
        }

        public Task TrackNewTask(Action function, string TaskName, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            Task NewTask = null;
            using (ExecutionContext.SuppressFlow())
            {
                NewTask = new Task(() =>
                {
                    function();
                    lock (this.m_TaskCountsByName)
                    {
                        MELRADEXBase.TaskTracking Tracking = null;
                        if (this.m_TaskCountsByName.TryGetValue(TaskName, out Tracking))
                        {
                            Tracking.NumberOfActiveTasks--;
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} End {1}, NumberOfActiveTasks={2:n0}, NumberOfTasksCreated={3:n0}", new object[] { "TrackNewTask", TaskName, Tracking.NumberOfActiveTasks, Tracking.NumberOfTasksCreated }), true, true);
                            }
                        }
                    }
                    MELRADEXBaseSource.cMELRADEX.ExitExecutionContext();
                }, creationOptions);
                NewTask.Start();
            }
            lock (this.m_TaskCountsByName)
            {
                MELRADEXBase.TaskTracking Tracking = null;
                if (!this.m_TaskCountsByName.TryGetValue(TaskName, out Tracking))
                {
                    Tracking = new MELRADEXBase.TaskTracking();
                    this.m_TaskCountsByName.Add(TaskName, Tracking);
                }
                Tracking.NumberOfTasksCreated++;
                Tracking.NumberOfActiveTasks++;
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} Start {1}, TaskId={2}, NumberOfActiveTasks={3:n0}, NumberOfTasksCreated={4:n0}", new object[] { "TrackNewTask", TaskName, NewTask.Id, Tracking.NumberOfActiveTasks, Tracking.NumberOfTasksCreated }), true, true);
                }
            }
            return NewTask;
        }

        public Task<TResult> TrackNewTaskWithResult<TResult>(Func<TResult> function, string TaskName, TaskCreationOptions creationOptions = TaskCreationOptions.None)
        {
            Task<TResult> NewTask = null;
            using (ExecutionContext.SuppressFlow())
            {
                NewTask = new Task<TResult>(() =>
                {
                    TResult Result = function();
                    lock (this.m_TaskCountsByName)
                    {
                        MELRADEXBase.TaskTracking Tracking = null;
                        if (this.m_TaskCountsByName.TryGetValue(TaskName, out Tracking))
                        {
                            Tracking.NumberOfActiveTasks--;
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} {1} NumberOfActiveTasks={2:n0}, NumberOfTasksCreated={3:n0}", new object[] { "TrackNewTaskWithResult", TaskName, Tracking.NumberOfActiveTasks, Tracking.NumberOfTasksCreated }), true, true);
                            }
                        }
                    }
                    this.ExitExecutionContext();
                    return Result;
                }, creationOptions);
                NewTask.Start();
            }
            lock (this.m_TaskCountsByName)
            {
                MELRADEXBase.TaskTracking Tracking = null;
                if (!this.m_TaskCountsByName.TryGetValue(TaskName, out Tracking))
                {
                    Tracking = new MELRADEXBase.TaskTracking();
                    this.m_TaskCountsByName.Add(TaskName, Tracking);
                }
                Tracking.NumberOfTasksCreated++;
                Tracking.NumberOfActiveTasks++;
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} Starting {1}, TaskId={2}, NumberOfActiveTasks={3:n0}, NumberOfTasksCreated={4:n0}", new object[] { "TrackNewTaskWithResult", TaskName, NewTask.Id, Tracking.NumberOfActiveTasks, Tracking.NumberOfTasksCreated }), true, true);
                }
            }
            return NewTask;
        }

        public string TrackedTasksSummary(int MinCount = 2)
        {
            StringBuilder sb = new StringBuilder();
            lock (this.m_TaskCountsByName)
            {
                int TotalTasks = 0;
                foreach (MELRADEXBase.TaskTracking Tracking in this.m_TaskCountsByName.Values)
                {
                    TotalTasks += Tracking.NumberOfActiveTasks;
                }
                sb.AppendFormat("Active Task Counts: Names={0:n0}, TotalTasks={1:n0}, MinCount={2:n0}", this.m_TaskCountsByName.Count, TotalTasks, MinCount);
                foreach (KeyValuePair<string, MELRADEXBase.TaskTracking> kv in this.m_TaskCountsByName)
                {
                    MELRADEXBase.TaskTracking Tracking = kv.Value;
                    if (Tracking.NumberOfActiveTasks >= MinCount)
                    {
                        sb.Append(Environment.NewLine);
                        sb.AppendFormat("    {0} ", kv.Key);
                        sb.AppendFormat("NumberOfActiveTasks={0:n0}", Tracking.NumberOfActiveTasks);
                        sb.AppendFormat(", NumberOfTasksCreated={0:n0}", Tracking.NumberOfTasksCreated);
                    }
                }
            }
            return sb.ToString();
        }

        public string DisplayThreadList()
        {
            StringBuilder sb = new StringBuilder();
            ProcessThreadCollection Threads = Process.GetCurrentProcess().Threads;
            sb.AppendFormat("Thread Count={0:n0}", Threads.Count);
            foreach (ProcessThread ProcThread in Threads)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("    ThreadId={0:n0}", ProcThread.Id);
                sb.AppendFormat(", ThreadState={0}", ProcThread.ThreadState);
                sb.AppendFormat(", CurrentPriority={0}", ProcThread.CurrentPriority);
                sb.AppendFormat(", StartTime={0:yyyy-MM-dd HH:mm:ss}", ProcThread.StartTime);
                sb.AppendFormat(", TotalProcessorTime={0}", ProcThread.TotalProcessorTime);
                sb.AppendFormat(", UserProcessorTime={0}", ProcThread.UserProcessorTime);
            }
            return sb.ToString();
        }

        public static Guid CreateGuidFromString(string GuidString)
        {
            if (string.IsNullOrEmpty(GuidString))
            {
                return Guid.Empty;
            }
            return new Guid(GuidString);
        }

        /// <summary>
        /// Files sorted by full name are grouped by base name: the text before a " yyMMdd " date
        /// part that is followed by exactly 14 characters. Names without that pattern fall into one
        /// group. Within a group, files older than OldestToKeep are deleted, except the group's
        /// first file, which is kept when a later file in the same group is still recent. Returns
        /// null on success and a MELRADEXException, not thrown, on failure. A single failed delete
        /// is only traced.
        /// </summary>
        public MELRADEXException PurgeObsoleteTraces(string TracePath, DateTime OldestToKeep)
        {
            int DeletedCount = 0;
            int LenStack = 0;
            try
            {
                LenStack = this.MELRADEXEnter("MELRADEXBase.PurgeObsoleteTraces", MELRADEXBase.EnterExitTraceLevels.Normal);
                if (!Directory.Exists(TracePath))
                {
                    return null;
                }
                DirectoryInfo TraceFolder = new DirectoryInfo(TracePath);
                IEnumerable<FileInfo> LogFiles = TraceFolder.EnumerateFiles("*.MELRADEX_Log", SearchOption.AllDirectories);
                List<FileInfo> FilesToDelete = new List<FileInfo>();
                List<FileInfo> SortedFiles = LogFiles.OrderBy(f => f.FullName).ToList();
                if (this.cMELRADEXLog.LogIsActive)
                {
                    this.cMELRADEXLog.InsertMsg(string.Format("{0:n0} log files will be examined, OldestToKeep={1:yyyy-MM-dd HH:mm:ss} ", SortedFiles.Count, OldestToKeep), true, true);
                }
                string LastBaseName = "";
                FileInfo PendingFile = null;
                foreach (FileInfo LogFile in SortedFiles)
                {
                    string BaseName = "";
                    if (LogFile.Name.Length > 22)
                    {
                        int LastSpace = LogFile.Name.LastIndexOf(" ");
                        if (LogFile.Name.Length - LastSpace == 15 && LogFile.Name.Substring(LastSpace - 7, 1) == " ")
                        {
                            string DatePart = LogFile.Name.Substring(LastSpace - 6, 6);
                            DateTime LogDate = MELRADEXBase.DBDateZero;
                            if (DateTime.TryParse("20" + DatePart.Substring(0, 2) + "-" + DatePart.Substring(2, 2) + "-" + DatePart.Substring(4, 2), out LogDate))
                            {
                                BaseName = LogFile.Name.Substring(0, LastSpace - 7);
                            }
                        }
                    }
                    if (BaseName != LastBaseName)
                    {
                        if (PendingFile != null)
                        {
                            FilesToDelete.Add(PendingFile);
                            PendingFile = null;
                        }
                        LastBaseName = BaseName;
                        if (LogFile.LastWriteTimeUtc < OldestToKeep)
                        {
                            PendingFile = LogFile;
                        }
                    }
                    else if (LogFile.LastWriteTimeUtc >= OldestToKeep)
                    {
                        PendingFile = null;
                    }
                    else
                    {
                        FilesToDelete.Add(LogFile);
                    }
                }
                if (PendingFile != null)
                {
                    FilesToDelete.Add(PendingFile);
                    PendingFile = null;
                }
                foreach (FileInfo FileToDelete in FilesToDelete)
                {
                    try
                    {
                        File.Delete(FileToDelete.FullName);
                        DeletedCount++;
                        if (this.cMELRADEXLog.LogIsActive)
                        {
                            this.cMELRADEXLog.InsertMsg(string.Format("ModDate={0:yyyy-MM-dd HH:mm:ss} deleted {1}", FileToDelete.LastWriteTime, FileToDelete.FullName), true, true);
                        }
                    }
                    catch (Exception)
                    {
                        if (this.cMELRADEXLog.LogIsActive)
                        {
                            this.cMELRADEXLog.InsertMsg(string.Format("Failed to delete ModDate={0:yyyy-MM-dd HH:mm:ss}, {1}", FileToDelete.LastWriteTime, FileToDelete.FullName) + Environment.NewLine + "    " + MELRADEXException.MELRADEX_ExceptionMessage(this.MELRADEXErr_LastException), true, true);
                        }
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return new MELRADEXException(this, e, 0, "Failed to purge obsolete traces. ", MELRADEXBase.EventSeverity.Event_Warning, MELRADEXBase.EventCategory.Exception, "");
            }
            finally
            {
                this.MELRADEXExit(LenStack);
            }
        }

        public void StartProcessForUrl(string url)
        {
            if (this.cMELRADEXLog.LogIsActive)
            {
                this.cMELRADEXLog.InsertMsg(string.Format("StartProcessForUrl url={0}", url), true, true);
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Process.Start("xdg-open", url);
                return;
            }
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start("open", url);
                return;
            }
            throw new ApplicationException("OS Platform was not recognized. ");
        }

        /// <summary>
        /// The operating system's description and version, for trace headers.
        /// </summary>
        public static string OSVersionString()
        {
            return RuntimeInformation.OSDescription + " (" + Environment.OSVersion.VersionString + ", " + RuntimeInformation.OSArchitecture + ")";
        }
    }
}

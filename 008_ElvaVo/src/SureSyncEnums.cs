/*
 * Holds shared constants and enum types for schedules, queued scans, rules, root paths, products,
 * servers, relations and desktop folders, all nested in one class with no methods. Enums marked
 * with the flags attribute mostly use separate power-of-two values, so several options combine
 * into one integer with bitwise OR and are tested with a mask. The other enums are plain numbered
 * choices where a variable holds one value at a time. Nothing here converts or validates raw
 * values, so callers compare the stored numbers and letters directly.
 */
using System;
using System.Linq;

namespace ElvaVo
{
    /// <summary>
    /// A plain container with no instance members, so everything is reached through the class name,
    /// as in SureSyncEnums.ScheduleStatus_Ready.
    /// </summary>
    public class SureSyncEnums
    {
        /// <summary>
        /// Schedule statuses are one-character strings, not an enum, so they are compared by string
        /// value. They are static readonly rather than const, so they are read at run time and
        /// cannot be used as switch case labels or attribute arguments. The six letters are
        /// distinct, and between-interval waiting uses M.
        /// </summary>
        public static readonly string ScheduleStatus_Hold = "H";       // Held, waiting for someone to start it
        public static readonly string ScheduleStatus_Ready = "R";      // Ready, waiting for a time to start
        public static readonly string ScheduleStatus_Waiting = "W";        // Waiting, waiting for it's intervals
        public static readonly string ScheduleStatus_Busy = "B";       // Busy processing it
        public static readonly string ScheduleStatus_Done = "D";       // Done
        public static readonly string ScheduleStatus_BetweenIntervals = "M";  // Waiting for next interval Start

        /// <summary>
        /// A length limit of 400 for a relative scan path key, kept as an int; nothing in this
        /// class checks it.
        /// </summary>
        public static readonly int QueuedScan_RelativeScanPathKey_MaxLength = 400;

        /// <summary>
        /// Each member is its own bit, so they combine. For example, ScanSubfolders | RescanFolder
        /// is 1 + 4 = 5, and HasFlag(RescanFolder) is true for that value. The member none (0)
        /// means no bit is set.
        /// </summary>
        [FlagsAttribute()]
        public enum QueuedScan_Flags : int
        {
            none = 0,
            ScanSubfolders = 1,
            FromSubfolder = 2,
            RescanFolder = 4,
            ForRelativeDateRule = 8,
            BackupRootThin = 0x10
        }

        /// <summary>
        /// Stored in a 32-bit int. Bit 0x1000 (4096) sits between TraceJrnlSkipped and LockFiles
        /// and has no member, so ToString on a value with that bit set returns a number. The
        /// highest bit used is RemoteEndScript at 0x10000000.
        /// </summary>
        [FlagsAttribute()]
        public enum SchedulesFlags : int // DWORD
        {
            // besure to keep CloneScheduleThread::CloneScheduleFlags synced with these.

            None = 0,
            WasHeld = 1,
            WasDone = 2,
            Retry = 4,
            InheritSecurity = 8, // aka: SESC_DESTBLANKCRCATEND
            AlertMissed = 16,
            DailyTerm = 32,
            AnyServer = 64,
            TraceJob = 128,
            TraceWrap = 256,
            TraceIO = 512,
            TraceJrnl = 1024,
            TraceJrnlSkipped = 2048,
            LockFiles = 8192,
            TraceDriver = 0x4000,   // not used anywhere in SureSync, but exists in DB
            WriteFileStatistics = 0x8000,
            CancelCopiesAtIntervalEnd = 0x10000,   // when terminating due to daily schedule termination
            TraceDetails = 0x20000,
            SQLProtection = 0x40000,
            ClearLocks = 0x80000,   // Removes current Rule Copy files from File Locking Driver tables.
            TraceTransHeaders = 0x100000, // Trace messages cant be turned off that appear frequently, so we need these filters
            TraceMemory = 0x200000,

            /// <summary>
            /// The two backup kinds are adjacent bits, as are the two IsSQL bits further down. A
            /// value can therefore carry both bits of a pair at once, because nothing in the enum
            /// makes them exclusive.
            /// </summary>
            SQLBackupDifferential = 0x400000,
            SQLBackupLog = 0x800000,

            IsEndpoint = 0x1000000,

            IsSQLDifferential = 0x2000000,
            IsSQLLog = 0x4000000,

            RemoteStartScript = 0x8000000,
            RemoteEndScript = 0x10000000,
        }

        /// <summary>
        /// The underlying type defaults to int. Value 2 has no member, so the first two members are
        /// 1 and 4, and the bits above that run without a gap up to the sign bit.
        /// </summary>
        [FlagsAttribute()]
        public enum RulesFlags
        {
            CopyLatest = 1,
            AttrOnCopies = 4,
            Permissions = 8,
            Auditing = 16,
            CopyOwner = 32,
            ClearSourceArchive = 64,
            CopyOpen = 128,
            ForceDestClosed = 256,
            FileMustExist = 512,
            FolderMustExist = 1024,
            KeepOrigSecurity = 2048,
            CopyFolderSecurity = 4096,
            CopyFileSecurity = 8192,
            SizeDiffDateSame = 16384,
            SizeDiffDateSameOpts = 32768,
            AllDestinations = 65536,
            NetwareTrustees = 131072,
            CompareBytes = 262144,
            CompareOneCRC = 524288,
            NetwareExtendAttr = 1048576,
            RestorePermissions = 2097152,
            ArchivingSecurity = 4194304,
            ArchiveAccessInherit = 8388608,
            ArchiveAccessCopied = 16777216,
            ArchiveAccessCustom = 33554432,
            ScanAllSecurity = 67108864,
            OnlyUserAlters = 134217728,
            AdvCopyOpen = 0x10000000,
            AdvCopyOpenForce = 0x20000000,
            ForceDeltasOff = 0x40000000,
            /// <summary>
            /// 0x80000000 does not fit in a positive int, so it is cast with unchecked onto the
            /// sign bit. ForceDeltasOn is therefore -2147483648, and any combination that includes
            /// it is a negative int.
            /// </summary>
            ForceDeltasOn = unchecked((int)0x80000000)
        }

        /// <summary>
        /// A second int flag set whose 23 members fill every bit from 1 up to 4194304 (1 &lt;&lt;
        /// 22) with no gaps.
        /// </summary>
        [FlagsAttribute()]
        public enum RulesFlags2
        {
            CopyShares = 1,
            CopyLocalGroups = 2,
            CopyLocalUsers = 4,
            RemoveSourceShare = 8,
            CopyOfflineFiles = 16,
            ReplaceShare = 32,
            CopyShareAddPrefix = 64,
            CopyShareAddSuffix = 128,
            CopyUserAddPrefix = 256,
            CopyUserAddSuffix = 512,
            AddSourceGroupMembers = 1024,
            ReplaceGroup = 2048,
            CopyGroupAddPrefix = 4096,
            CopyGroupAddSuffix = 8192,
            AlwaysCompress = 16384,
            MatchSourceCompression = 32768,
            InheritCompression = 65536,
            DoNotCopyStreams = 131072,
            ForcePwdChange = 262144,
            CopyReparseStream = 524288,
            UseFolderAttributes_OBSOLETE = 1048576, // OBSOLETE
            CopyIndexAttr = 2097152,    // Copy the Index Not Content Indexed File Attribute
            DoNotMoveFolders = 4194304
        }

        /// <summary>
        /// Stored in one byte with consecutive values from 0. Casting an unrecognised byte such as
        /// 3 to this type raises no error but matches none of the three names.
        /// </summary>
        public enum ScheduleTypes : byte
        {
            Schedule = 0,     // normal schedule
            Monitor = 1,     // Server Monitoring
            LogReceiver = 2     // Log Receiver record
        }

        /// <summary>
        /// A plain choice, not flags. FromStart is 1 and FromEnd is 2, and value 3 has no name.
        /// </summary>
        public enum SchedulesRepeatValues : byte
        {
            None = 0,
            FromStart = 1,
            FromEnd = 2
        }

        // Job Scanning Reasons
        public enum ScanReasons : short
        {
            none = 0,
            ArchiveThin = 1,
            NoJournal = 2,
            AgentOptimize = 3,
            RenameUnMon = 4,
            RenameFail = 5,
            RulesChange = 6,
            Requested = 7,
            FirstUse = 8,
            JobChanged = 9,
            NotEnoughHistory = 10,
            FRNNotFound = 11,
            VolChanged = 12,
            Retry = 13,
            OpenFileRetry = 14,
            LargeJrnl = 15,
            BadUSN = 16,
            NewJournalId = 17,
            FileSizeRetry = 18,
            ReQueue = 19,
            TruncateDelete = 20,
            Changed = 21,
            RetryPath = 22,
            AdvOpenFileRetry = 23,
            BackupRootThin = 24,
            AttemptFolderDelete = 25,
        }

        // internal replacements for absdt
        public enum SyncActions : byte
        {
            SyncAction_NoOverride = 0,
            SyncAction_DoesNotExist = 1,  // n/a
            SyncAction_Unknown = 2,
            SyncAction_None = 3,  // n/a
            SyncAction_Source = 4,
            SyncAction_Add = 5,
            SyncAction_Replace = 6,
            SyncAction_Move = 7,
            SyncAction_Remove = 8,
            SyncAction_Stamp = 9,  // n/a
            SyncAction_Flag = 10,  // n/a
            SyncAction_MisMatch = 11,
            SyncAction_Multiple = 12,
            SyncAction_Skip = 13,
            SyncAction_Compare = 14,
            SyncAction_ArchAddDelRec = 15,
            SyncAction_ArchAdd = 16,
            SyncAction_ArchSource = 17,
            SyncAction_ArchAttr = 18,
            SyncAction_ArchAddDelDirRec = 19,
            SyncAction_ArchAddCreDirRec = 20,
            /// <summary>
            /// MaxIdx equals the last real code, so an array indexed by action needs MaxIdx + 1 =
            /// 21 entries to cover codes 0 through 20.
            /// </summary>
            SyncAction_MaxIdx = 20   // keep up to date !
        }

        // internal replacements for absdt
        public enum RuleMethods : short
        {
            RuleMethod_Unknown = 0,
            RuleMethod_Mirror = 1,
            RuleMethod_MultiMirror = 2,
            RuleMethod_Exchanging = 3,
            RuleMethod_RecentMaster = 4,
            RuleMethod_DifferingMaster = 5,
            RuleMethod_ForcedMaster = 6,
            RuleMethod_Skip = 7,
            RuleMethod_Delete = 8,
            RuleMethod_Move = 9,
            RuleMethod_Compare = 10,
            RuleMethod_RestoreAll = 11,
            RuleMethod_RestoreDiff = 12,
            RuleMethod_RestoreLatest = 13,
            RuleMethod_Migrate = 14,
            RuleMethod_MigrateMerge = 15,
            RuleMethod_MaxIdx = 15   // keep up to date !
        }

        /// <summary>
        /// Int flags with 31 members using every bit from 1 up to 0x40000000 without a gap. The
        /// sign bit is unused, so any combination stays non-negative. The move from decimal to hex
        /// at 0x80000 changes only the notation.
        /// </summary>
        [FlagsAttribute()]
        public enum RootPathFlags
        {
            ConvertUNC = 1,
            CreateRoot = 2,
            NoDates = 4,
            IgnoreCase = 8,
            Permissions = 16,
            RasAutoClose = 32,
            SuprsVolCheck = 64,
            DateCreated = 128,
            FirstUse = 256,
            Archive = 512,
            ArchiveClean = 1024,
            DeletePending = 2048,
            FtpPathAbsolute = 4096,
            IsSQLServer = 8192,
            SQLProtection = 16384,
            UseSQLWindowsAuth = 32768,
            UseSQLAuth = 65536,
            DisableRootPath = 131072,
            NoSymbolicLinkCheck = 262144,
            SQLRestoreStateStandby = 0x80000,
            SQLVerifyBkupAfterCopy = 0x100000,
            SQLVerifyBkupBeforeRest = 0x200000,
            SQLRestoreStateUnrecover = 0x400000,
            SQLRestoreAllFilesToCommonPath = 0x800000,
            SQLRestoreFilesToFileMap = 0x1000000,
            IsSQLDbFile = 0x2000000,
            IsSQLDbDestFile = 0x4000000,
            IsSQLLogFile = 0x8000000,
            IsLPClientRoot = 0x10000000,
            SQLCloseExistingConnections = 0x20000000,
            PurgeHistory = 0x40000000
        }

        /// <summary>
        /// Value 64 has no member, so the named bits are not one contiguous run; a mask of 0 equals
        /// none.
        /// </summary>
        [Flags]
        public enum ProductFlags // WARNING KEEP IN SYNC WITH Common Enums! (FromDB::Get_MELRADEX_ProductFlags, database)
        {
            none = 0,
            SureSync = 1,
            MigratePro = 2,
            ComAgent = 4,   // obsolete style
            ArchiveSource = 8,
            Locking = 16,
            SQLProtect = 32,
            SyncEndpoint = 128,
            ComAgentLicenseRequired = 256,
        }

        /// <summary>
        /// Members after NotProcessing take implicit values 1 through 5 in declaration order.
        /// Inserting or moving a member would renumber every member after it.
        /// </summary>
        public enum SyncRunModes : int
        {
            NotProcessing = 0,
            PreviewMode,
            FromPreview,
            RuleCopies,
            StartFromPreview,
            TrialRun
        }

        /// <summary>
        /// The three states before Processing are negative (-3 to -1), and Processing is 0.
        /// WaitForCompletion through JobComplete take 1 to 5 implicitly, so comparing a value with
        /// 0 separates the negative states from the rest.
        /// </summary>
        public enum SyncStsTypes : int
        {
            StatusBetweenIntervals = -3,
            StatusIdle = -2,
            NotStarted = -1,
            Processing = 0,
            WaitForCompletion,
            SkipFolder,
            CancelRelation,
            CancelJob,
            JobComplete
        }

        /// <summary>
        /// Only nine scattered bits from 0x02 to 0x800000 are named. Bit 0x01 and many bits in
        /// between are unnamed, so ToString on a value with any of them set returns a number.
        /// </summary>
        [Flags()]
        public enum ServersFlags : int // WARNING KEEP IN SYNC WITH Common Enums! (FromDB::Get_ServerFlags, database)
        {
            Workstation= 0x02,
            DFS_Root = 0x20,
            FTP = 0x40,
            LockingDriverInstalled = 0x200,
            SyncEndpointClient = 0x400,
            SyncEndpointClientEnabled = 0x800,
            CompressTransmissions = 0x4000,
            IsLogReceiver = 0x8000,
            RequiresActivation = 0x800000,
        };

        /// <summary>
        /// Bit 0x4 is unnamed; every other bit from 0x1 to 0x80000 has a member.
        /// </summary>
        [Flags]
        public enum RelationFlags : int  // WARNING KEEP IN SYNC WITH Common Enums! (FromDB::Get_Relation_Flags, database)
        {
            PreviewOnlyActions = 0x1,
            PreviewRuleFiles = 0x2,
            UseCRC = 0x8,
            FirstLevelFolders = 0x10,
            FirstUse = 0x20,
            CopyEvenIfStreams = 0x40,
            RulesChanged = 0x80,
            RestoreRelation = 0x100,
            DeltaLAN = 0x200,
            VerifyAllFiles = 0x400,
            InheritSecurity = 0x800,
            UseChangeJournals = 0x1000,
            SaveMultiWayHistory = 0x2000,
            SQLProtection = 0x4000,
            NoFolderTruncate = 0x8000,
            MultiAgentCopies = 0x10000,
            SkipTemporaryFiles = 0x20000,
            SkipHiddenSystemFiles = 0x40000,
            DeletePending = 0x80000
        };

        /// <summary>
        /// None plus eight consecutive bits from 1 to 128, so every combination fits in the low
        /// byte of the int.
        /// </summary>
        [Flags]
        public enum DesktopFolders_Flags // WARNING KEEP IN SYNC WITH Common Enums! (FromDB::Get_DesktopFolders_Flags, database)
        {
            None = 0,
            SQLProtection = 1,
            IsRootFolder = 2,
            IsEndpoint = 4,
            DisplayStandAloneJobs = 8,
            PromptForStartComment = 16,
            PromptForStopComment = 32,
            IsLogReceiver = 64,
            InheritSecurity = 128,
        };

        /// <summary>
        /// A plain choice numbered 0, 1 and 2 by position. Resched, at 0, is the default value of
        /// an uninitialised field of this type.
        /// </summary>
        public enum JobMissedOptions
        {
            Resched = 0,
            Run,
            RunIfInRange
        };

        /// <summary>
        /// Only one bit is defined, so a value built from these members is either None (0) or
        /// Destination (1).
        /// </summary>
        [Flags]
        public enum RulePathFlags
        {
            None = 0,
            Destination = 1,
        };

        /// <summary>
        /// Explicit codes 0 to 3. ftpUseIePreConfig is 0 and so is also the default value.
        /// </summary>
        public enum FtpAccessMethods
        {
            ftpUseIePreConfig = 0,
            ftpDirect = 1,
            ftpUserIdAndSite = 2,
            ftpUserIdAndSiteAndPort = 3
        };
    }
}

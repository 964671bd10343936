using System;
using System.Linq;


// Use this file to hold Enum values used by the MFT system
namespace ElvaVo
{
	public class MFTEnums
	{
		/// <summary>
		/// Changes to the Rule_Methods enum may require changes to the MergeArchives application
		/// </summary>
		public enum Rule_Methods : short
		{
			Unknown = 0,
			Copy = 1,
			Skip = 7,
			Delete = 8,
			Move = 9,   // Move if the source is older
			RestoreAll = 11,   // Just copies everything
			RestoreDiff = 12,   // Just copies different files
			RestoreLatest = 13, // Just copies when the archived time is newer than the dest time
			/// <summary>
			/// MaxIdx shares the value 13 with RestoreLatest, so it is an alias and not a separate
			/// method; a range check of 0..MaxIdx accepts every declared value, including the gaps
			/// at 2-6 and 10, so a value inside the range is not proof that it is defined.
			/// </summary>
			MaxIdx = 13 // keep this last for typechecking routines...
		}

		/// <summary>
		/// Changes to the Rule_DefTypes enum may require changes to the MergeArchives application
		/// </summary>
		public enum Rule_DefTypes : int
		{
			Unknown = 0,
			Mirror = 1,
			MultiMirror = 2,
			Exchanging = 3,
			RecentMaster = 4,
			DifferingMaster = 5,
			ForcedMaster = 6,
			Skip = 7,
			Delete = 8,
			Move = 9,   // Move if the source is older
			Compare = 10,   // Compare if the source is older
			RestoreAll = 11,   // Just copies everything
			RestoreDiff = 12,   // Just copies different files
			RestoreLatest = 13, // Just copies when the archived time is newer than the dest time
			/// <summary>
			/// Same alias pattern as Rule_Methods: MaxIdx equals RestoreLatest (13). Values 7-13
			/// match Rule_Methods number for number, so a value converted between the two enums
			/// keeps its meaning only while both keep these numbers.
			/// </summary>
			MaxIdx = 13
		}

		/// <summary>
		/// Single-letter codes for the kind of change recorded. Each letter must stay unique and
		/// unchanged, because a stored code is matched against these strings.
		/// </summary>
		public static string ArchFT_File
		{ get; } = "F";
		public static string ArchFT_FileCr
		{ get; } = "G";
		public static string ArchFT_Delete
		{ get; } = "D";
		public static string ArchFT_DirAdd
		{ get; } = "B";//add directory - by full storage access not supported on Azure
		public static string ArchFT_DirAddCr
		{ get; } = "C";//can assume rule is not storage full access if we are getting a create
		public static string ArchFT_DirDel
		{ get; } = "R";//remove directory
		public static string ArchFT_Attr
		{ get; } = "A";//existingfile, with just attirbute change
		public static string ArchFT_AttrCr
		{ get; } = "K"; //linux create file primitive - combined with attributes (never combined with data)

		/// <summary>
		/// Fixed identifiers that must match the same rows wherever they are stored; a change here
		/// separates existing records from these constants.
		/// </summary>
		public static Guid AlwaysOnIntervalId
		{ get; } = new Guid( "B7999BC2-0E25-44A8-B43A-187434282271" );
		public static Guid ManualStartScheduleId
		{ get; } = new Guid( "18B95A17-18F0-4FFE-9F18-7946A17235CE" );

		public static int AzureMaxFolderSize
		{ get; } = 1024 - 256; //MB //Azure free downloads are limited to 1gb per version; on the other hand, we don't want tons of tiny sets.  We're going to say "empty files" don't count at all towards volume...
		/// <summary>
		/// Unlike its neighbours this is a public mutable field rather than a get-only property, so
		/// any caller can change the limit for the whole process.
		/// </summary>
		public static int MaxPathKeyLength = 400;

		/// <summary>
		/// Each ServerFolderId_ constant has a ServerFolder_Types member of the same name (Hubs = 1
		/// through FileCatalystServers = 10), except UserDefined, which has no fixed identifier.
		/// </summary>
		public static Guid ServerFolderId_Hubs
		{ get; } = new Guid( "{F4AA7D87-1A86-4F98-95CC-8BE1B6D7D05F}" );
		public static Guid ServerFolderId_Servers
		{ get; } = new Guid( "{17FC5A06-22B7-4B41-998D-29F36F9BB411}" );
		public static Guid ServerFolderId_Workstations
		{ get; } = new Guid( "{32D96F10-A29D-46B8-8DBD-90506E50084A}" );
		public static Guid ServerFolderId_StorageAccounts 
		{ get; } = new Guid( "{19C844D4-0A2A-4EAB-A6E0-4EF6B9D680D5}" );
		public static Guid ServerFolderId_AmazonAccounts
		{ get; } = new Guid( "{EB774E54-FA91-45CF-9BD8-1B2CAD74F9C8}" );
		public static Guid ServerFolderId_AzureAccounts
		{ get; } = new Guid( "{0E8D8AB1-1430-4DEE-84E7-6B9A744D5F3B}" );
		public static Guid ServerFolderId_GoogleAccounts
		{ get; } = new Guid( "{1777DAE2-9637-47E4-AA7F-1AFD22BC88F1}" );
		public static Guid ServerFolderId_FTPServers
		{ get; } = new Guid( "{9194241D-464C-4254-85E9-9576D6EC5EF8}" );
		public static Guid ServerFolderId_FileCatalystServers
		{ get; } = new Guid( "{803C7D33-A3E0-4ABF-A7E5-697356E44A42}" );

		/// <summary>
		/// The bits are powers of two, so products can be combined. The value 64 is not used, which
		/// leaves a gap between SQLProtect (32) and SyncEndpoint (128).
		/// </summary>
		[Flags]
		public enum ProductFlags : int
		{
			none = 0,
			SureSync = 1,
			MigratePro = 2,
			ComAgent = 4,
			ArchiveSource = 8,
			Locking = 16,
			SQLProtect = 32,
			SyncEndpoint = 128,
			ComAgentLicenseRequired = 256,
			MFTHub = 512,
			MFTServer = 1024,
			MFTClient = 2048,
			MFTBasic = 4096
		}

		#region Enums
		[Flags]
		public enum IntervalSizeFilter_Flags
		{
			None = 0,
			LessThan = 1,
			GreaterThan = 2,
			GreaterThanZero = 4,
			OnlyZeroBytes = 8
		}

		[Flags]
		public enum ArchiveRuleInterval_Flags
		{
			None = 0,
			Days = 1,
			Weeks = 2, //not relevant from the database creation perspective, but it is relevant from the history query perspective
			Months = 4,
			Years = 8
		}

		[Flags]
		public enum JobStatistics_Flags
		{
			None = 0,
			JobCompleted = 1
		}

		[Flags]
		public enum HistoryDatabase_Flags
		{
			None = 0
		}


		[Flags]
		public enum AgentConfig_Flags
		{
			None = 0,
			AnnounceToDiscovery = 1,
			DiscoveryProxy = 4,
			Discovered = 8,
			LocalDefinition = 16,
			Defaulted = 32,
			UseForConfiguration = 64,
			/// <summary>
			/// As the note below warns, 4194304 is the bit to avoid here. The other flag enums
			/// declare it elsewhere, for example RootPath_Flags.RootIsBeingDeleted and
			/// Rule_Flags.ArchivingSecurity.
			/// </summary>
			OmitAsDefaultConnection = 128
			//NOTE: Do NOT use 0x400000 (AKA 4194304)
			//		Jet has issues with bit comparison when using this value
		}

		[Flags]
		public enum AgentConnnection_Flags
		{
			None = 0,
			Defaulted = 1

		}

		[Flags]
		public enum AlertDefn_Flags
		{
			None = 0,
			WriteToEventLog = 1,
			SuppressEMail = 2
		}

		public enum AlertFilter_FilterTypes : Int16
		{
			NotSet = 0,
			JobFail = 1,
			Offline = 2,
			DeadlineMissed = 3,
			MultiChanges = 4,
			Unlicensed = 5,
			MachineAuthentication = 6,
			AccountAuthentication = 7,
			Warning = 8,
			Exception = 9,
			Completion = 10,
			RuleSetEnabled = 11,
			RuleSetDisabled = 12,
			RootPathEnabled = 13,
			RootPathDisabled = 14,
			ScheduleForRootStarted = 15,
			RuleSetDeletes = 16,
			RuleSetAlters = 17,
			RestoreActions = 18,
			/// <summary>
			/// LastEnumValue is an alias of RestoreActions (18). Any new alert type has to move it,
			/// and AlertFilter_FilterTypeName needs a matching case or the new type shows as
			/// "Unknown".
			/// </summary>
			LastEnumValue = 18
		}

		/// <summary>
		/// Maps an alert type to its display text. NotSet and any undefined value fall through to
		/// "Unknown"; the results are not localized.
		/// </summary>
		public static string AlertFilter_FilterTypeName( AlertFilter_FilterTypes FilterType )
		{
			switch ( FilterType )
			{
				case AlertFilter_FilterTypes.JobFail:
					return "Job Failure";
				case AlertFilter_FilterTypes.Offline:
					return "Offline";
				case AlertFilter_FilterTypes.DeadlineMissed:
					return "Schedule Missed";
				case AlertFilter_FilterTypes.MultiChanges:
					return "File changed in multiple locations";
				case AlertFilter_FilterTypes.Unlicensed:
					return "Unlicensed";
				case AlertFilter_FilterTypes.MachineAuthentication:
					return "Machine Identification";
				case AlertFilter_FilterTypes.AccountAuthentication:
					return "Login Failure";
				case AlertFilter_FilterTypes.Warning:
					return "Other Warnings";
				case AlertFilter_FilterTypes.Exception:
					return "Other Exceptions";
				case AlertFilter_FilterTypes.Completion:
					return "Completion";
				case AlertFilter_FilterTypes.RuleSetDisabled:
					return "Job Disabled";
				case AlertFilter_FilterTypes.RuleSetEnabled:
					return "Job Enabled";
				case AlertFilter_FilterTypes.RootPathDisabled:
					return "Root Path Disabled";
				case AlertFilter_FilterTypes.RootPathEnabled:
					return "Root Path Enabled";
				case AlertFilter_FilterTypes.ScheduleForRootStarted:
					return "Schedule Started";
				case AlertFilter_FilterTypes.RuleSetAlters:
					return "Job or Root Path is Added or Altered";
				case AlertFilter_FilterTypes.RuleSetDeletes:
					return "Job or Root Path is Deleted";
				case AlertFilter_FilterTypes.RestoreActions:
					return "Restore Action Completed";
				default:
					return "Unknown";
			}
		}

		[Flags]
		public enum AlertFilter_Flags
		{
			None = 0,
			BlockAlert = 1
		}

		/// <summary>
		/// No member is 0, so default(AlertFilter_States) is not a named state.
		/// </summary>
		public enum AlertFilter_States
		{
			Inherited = 1,
			Alert = 2,
			Block = 3
		}

		[Flags]
		public enum Alert_Flags : Int32
		{
			None = 0,
			FromCompletedAction = 1,
			AlertNeedsToBeSent = 2
		}

		/// <summary>
		/// The values are not consecutive (1, 2, 15, 16), so code that loops over a numeric range
		/// cannot assume every number in it is a binding.
		/// </summary>
		public enum BindingTypes : Int32
		{
			NetNamedPipe = 1,
			NetTcp = 2,
			UDP = 15,
			ServiceBus = 16
		}

		[Flags]
		public enum ChangeLog_Flags
		{
			None = 0
		}

		[Flags]
		public enum CompletedActions_Flags
		{
			None = 0,
			IsFolder = 1,
			IsInfo = 2
		}

		[Flags]
		public enum DesktopFolders_Flags
		{
			None = 0,
			InheritSecurity = 1,
			PromptForEnableComment = 2,
			PromptForDisableComment = 4,
			IsEndpointGroup = 8,
			UsesSchedule = 16,
			Disabled = 32,
			HoldSchedule = 64,
			IsRestoreGroup = 128,
			UseOnlyPreferredHub = 256
		}

		public enum DesktopRootNodeTypes
		{
			Computers = 1,
			RuleSets = 2,
			Schedules = 3,
			IntervalSets = 4,
			EndpointClients = 5,
			Restores = 6,
			Triggers = 7,
			TriggerEventGroups = 8
		}

		public enum Schedule_RepeatValues : byte
		{
			None = 0,
			FromStart = 1,
			FromEnd = 2
		}

		/// <summary>
		/// SyncAgent SnycConfig flags
		/// </summary>
		public enum EncryptionTypes
		{
			/// <summary>
			/// Do nothing
			/// </summary>
			UseDefault = 0,

			/// <summary>
			/// Resonance standard password hash
			/// </summary>
			ResonanceStandard = 101,

			/// <summary>
			/// No security (not yet supported)
			/// </summary>
			None = 255
		}

		/// <summary>
		/// Endpoint Client Root Path Flags
		/// </summary>
		[Flags]
		public enum EndpointRootPath_Flags
		{
			/// <summary>
			/// Do nothing
			/// </summary>
			None = 0,

			/// <summary>
			/// EI used to generate a "reverse job" from a guaranteed copy to be used as an archive destination
			/// </summary>
			ArchiveDestination = 1
		}

		[Flags]
		public enum HubControl_Flags
		{
			None = 0
		}

		[Flags]
		public enum RootGroup_Flags
		{
			None = 0,

			RootGroupIsBeingDeleted = 1
		}

		[Flags]
		public enum RootPath_Flags
		{
			None = 0,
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
			Delete = 2048,
			FtpPathAbsolute = 4096,
			RuleSetChanged = 8192,
			DisableMonitoring = 16384,
			BlockFileActions = 32768,
			InheritSecurity = 65536,
			FirstLevelFolders = 131072,

			// This was added specifically for schedule interval replication using Git Hub repositories
			// The schedule replication happens very fast... limit to once per day to limit repository bloat and get
			//	clients off of the 'Always On' schedule chaos.
			ScanNotNeededOnScheduleStart = 262144,

			ClientMachineVariableSubstituted = 524288,
			HoldSchedule = 1048576,

			/// <summary>
			/// This archive removal attributes will be removed if there is a live item with the same file name.
			///  The idea is that if something is broken, switched from archive to replica, and then back... we should
			///  be able to end up back on the archive.
			/// </summary>
			RemoveDuplicateArchiveAttributes = 2097152,

			/// <summary>
			/// This is the root the item deletes will be placed at.  It is never a real path, but the DB
			/// expects a root.  It should not be shown in the UI
			/// </summary>
			RootIsBeingDeleted = 4194304
		}

		[Flags]
		public enum RuleSet_Flags
		{
			None = 0,
			UseLocking = 1,
			CopyEvenIfStreams = 2,
			UseChangeJournals = 4,
			NoFolderTruncate = 8,
			FirstLevelFolders = 16,
			InheritSecurity = 32,
			BlockFileActions = 64,
			SkipTemporaryFiles = 128,
			SkipHiddenSystemFiles = 256,
			IsRestoreRuleSet = 512,
			AllowStoreAndForward = 1024,
			AdHoc = 2048,
			DeleteFilesOutsideRules = 4096,
			UsesSchedule = 8192,
			HoldSchedule = 16384,
			UseOnlyPreferredHub = 32768,

			/// <summary>
			/// Enables LAN version of Rsync protocol - syncs files in a manner more resilient to errors in low bandwidth and high latency environemnts
			/// </summary>
			DeltaLAN = 65536,

			/// <summary>
			/// Experimental... compress network payloads
			/// </summary>
			CompressTransmissions = 131072,
		}

		[Flags]
		public enum RuleSet_Flags2
		{
			None = 0,
			TraceWrap = 1,
			TraceHubActions = 2,
			TraceHubScanning = 8,
			TraceFileIO = 64,
			TraceJournal = 128,
			TraceMemory = 256,
			TraceSecurityDescriptors = 512,
			TraceSkippedEvents = 1024,
			TraceTransmissionBuffers = 2048,
			TraceTransmissionHeader = 4096,
			TraceTransmissionSizes = 8192
		}

		[Flags]
		public enum Rule_Flags
		{
			None = 0,
			CopyLatest = 1,
			AttrOnCopies = 4,
			Permissions = 8,
			Auditing = 16,
			CopyOwner = 32,
			/// <summary>
			/// From here on the values are single bits; 2, 131072 and 1048576 are not used.
			/// </summary>
			ClearSourceArchive = 64,
			CopyOpen = 128,		//DEPRECATED - see AdvCopyOpen
			ForceDestClosed = 256,
			FileMustExist = 512,	//Use method of SKIP instead !!!
			FolderMustExist = 1024,
			KeepOrigSecurity = 2048,
			CopyFolderSecurity = 4096,
			CopyFileSecurity = 8192,
			SizeDiffDateSame = 16384,
			SizeDiffDateSameOpts = 32768,
			AllDestinations = 65536,
			CompareBytes = 262144,
			CompareOneCRC = 524288,
			RestorePermissions = 2097152,
			ArchivingSecurity = 4194304,			//Use NEW FILE SECURITY
			ArchiveAccessInherit = 8388608,		//Use NEW FILE SECURITY
			ArchiveAccessCopied = 16777216,		//Use NEW FILE SECURITY
			ArchiveAccessCustom = 33554432,		//Use NEW FILE SECURITY
			ScanAllSecurity = 67108864,
			OnlyUserAlters = 134217728,
			AdvCopyOpen = 268435456,	//REPLACEMENT for CopyOpen
			/// <summary>
			/// The comment names CopyOpen, but the rule it states has to be enforced by whoever
			/// sets these flags; the enum cannot enforce it.
			/// </summary>
			AdvCopyOpenForce = 536870912,	//MUST have CopyOpen
			ForceDeltasOff = 1073741824,	//Channel usage.
			/// <summary>
			/// This is the sign bit of a 32-bit int (0x80000000), so a Rule_Flags value holding it
			/// is negative; comparisons such as "flags &gt; 0" treat it as unset, and widening to
			/// long sign-extends it.
			/// </summary>
			ForceDeltasOn = -2147483648    //Channel usage.
		}
		[Flags]
		public enum Rule_Flags2
		{
			None = 0,
			AlwaysCompress = 16384,
			MatchSourceCompression = 32768,
			InheritCompression = 65536,
			DoNotCopyStreams = 131072,  //Applies to linux only... Azure does not support alt streams, and actually behaves badly
			CopyReparseStream = 524288, //Windows stream / linux symlink
			CopyIndexAttr = 2097152,

			//New, better way to indicate exchanging issues
			UseMirrorMethod = 4194304,       //Never triggers exchanging, even if newer and size different, never deletes
			UseDifferingMethod = 8388608,    //Exchange if newer but size different
			UseRecentMethod = 16777216,   //Exchange if current copy is older regardless of content
			UseForcedMethod = 33554432,  //Use back end if content is same, otherwise use local copy
			UseMultiWayMethod = 67108864,    //Exchange based on transmission comparison with all other files
			UseExchangingMethod = 134217728, //Same as Recent, also exchanges with deleted files
			DoNotMoveFolders = 268435456
			//Defaults: in the event copy is needed, only when backend exists, otherwise use client
		}

		[Flags]
		public enum Rule_PermissionMaskEnum
		{
			/// <summary>
			/// These are bit masks: RuleCopyAllSecurityObj = 7 is Permissions | Auditing | Owner (1
			/// | 2 | 4), and 0 means no security is copied.
			/// </summary>
			RuleCopyNoSecurity = 0,
			RuleCopyPermissions = 1,
			RuleCopyAuditing = 2,
			RuleCopyOwner = 4,
			RuleCopyAllSecurityObj = 7
		}

		[Flags]
		public enum Schedule_Flags
		{
			None = 0,
			WasHeld = 1,
			WasDone = 2,
			Retry = 4,
			InheritSecurity = 8,
			AlertMissed = 16,
			DailyTerm = 32,
			AnyServer = 64,
			TraceJob = 128,
			TraceWrap = 256,
			TraceIO = 512,
			TraceJrnl = 1024,
			TraceJrnlSkipped = 2048,
			BlockLevel = 4096,
			LockFiles = 8192,
			TraceDriver = 16384,
			WriteFileStatistics = 32768,
			CancelCopiesAtIntervalEnd = 65536,
			TraceDetails = 131072,
			Held = 262144,
			ClearLocks = 524288,
			TraceTransHeaders = 1048576,
			TraceMemory = 2097152,
			/// <summary>
			/// Bits 4194304 through 67108864 are skipped, so the script flags sit well above the
			/// trace flags.
			/// </summary>
			RemoteStartScript = 134217728,
			RemoteEndScript = 268435456
		}

		/// <summary>
		/// There is no 0 member, so a value with no flags set has no name and ToString() prints
		/// "0".
		/// </summary>
		[Flags]
		public enum ServerFolder_Flags
		{
			InheritSecurity = 1,
			IsStatic = 2
		}

		public enum ServerFolder_Types : byte
		{
			Hubs = 1,
			Servers = 2,
			Workstations = 3,
			UserDefined = 4,
			StorageAccounts = 5,
			AmazonAccounts = 6,
			AzureAccounts = 7,
			GoogleAccounts = 8,
			FTPServers = 9,
			FileCatalystServers = 10
		}

		[Flags]
		public enum Server_Flags
		{
			None = 0,
			HubCanInitiateConnection = 1,
			Workstation = 2,
			CheckLicense = 4,
			TraceAllJobsHub = 8,
			TraceAllJobsWrap = 16,
			DFS_Root = 32,
			FTP = 64,
			TraceAllJobsIO = 128,
			InheritSecurity = 256,
			LockingDriverInstalled = 512,
			EndpointClient = 1024,
			EndpointClientEnabled = 2048,
			UseSQLWindowsAuth = 4096,
			UseSQLAuth = 8192,
			/// <summary>
			/// Experimental... compress network payloads
			/// </summary>
			CompressTransmissions = 16384,
			ForceUDPProtocol = 32768,
			BlockFileActions = 65536,
			TraceAllJobsJournal = 131072,
			UseLocalSystemForIO = 262144,
			/// <summary>
			/// Bits 524288 through 4194304 are not used.
			/// </summary>
			RequiresActivation = 8388608
		}

		[Flags]
		public enum Server_ServiceConfigsFlags
		{
			None = 0,
			TraceIO = 1,
			TraceIOWrap = 2,
			TraceJournal = 4,
			TraceJournalWrap = 8,
			TraceStatus = 16,
			TraceStatusWrap = 32,
			DiscoverOtherServices = 64,
			Scheduler = 128,
			TraceDriver = 256,
			ImportedConfig = 512,
			ManualAdd = 1024,
			IsWorkstation = 2048,
			TraceClientJob = 4096,
			TraceClientIO = 8192,
			TraceClientJournal = 16384,
			TraceClientWrap = 32768,
			TraceTrayApp = 65536,
			TraceHubService = 131072,
			TraceHubServiceWrap = 262144,
			DisplayUACPrompt = 524288,
			TraceIOForAllRuleSets = 1048576,
			TraceJournalForAllRuleSets = 2097152,
			ImportedConfigFile = 4194304,
			IncludeStandAloneJobs = 8388608,
			ClientCreatesConnection = 16777216,
			OpenHandlesOnLockedReplicaFiles = 33554432,
			TraceTransmissionHeaders = 67108864
		}

		[Flags]
		public enum SmtpProfile_Flags
		{
			None = 0,
			UseTLSEncryption = 1
		}

		/// <summary>
		/// The values are stored as Int16 and 3 is not used; a 3 coming from storage would not
		/// match any named type.
		/// </summary>
		public enum StorageTypes : Int16
		{
			WindowsFileSystem = 0,
			FTP = 1,
			AzureBlob = 2,
			AzureTable = 4,
			AzureFile = 5,
			Amazon = 6,
			Google = 7,
			FileCatalyst = 8
		}

		[Flags]
		public enum TestConnection_Options
		{
			None = 0,
			CreateDefaultIfNeeded = 1
		}

		public enum Tombstone_DeleteTypes : Int32
		{
			None = 0,
			RootPath = 1,
			Volume = 2,
			RuleSet = 3,
			Server = 4,
			RootGroup = 5
		}

		[Flags]
		public enum Tombstone_Flags : Int32
		{
			None = 0
		}

		[Flags]
		public enum TriggerAction_Flags
		{
			None = 0,
			OnlyOnSuccess = 1
		}
		[Flags]
		public enum TriggerAction_Flags2
		{
			None = 0
		}

		public enum TriggerAction_Types : Int16
		{
			RunSchedule = 1,
			RunScript = 2
		}

		/// <summary>
		/// LogicalOR and LogicalAND are separate bits, so a group could carry both; which operator
		/// applies then depends on the code that reads the flags.
		/// </summary>
		[Flags]
		public enum TriggerEventGroup_Flags
		{
			None = 0,
			LogicalOR = 1,
			LogicalAND = 2,
			InheritSecurity = 4,
			LogicalNOT = 8
		}

		[Flags]
		public enum TriggerEvent_Flags
		{
			None = 0,
			OnlyOnSuccess = 1
		}

		public enum TriggerEvent_TriggerEventTypes : Int16
		{
			ScheduleComplete = 1,
			RootFullySynced = 2,
			TriggerSatisfied = 3,
			TriggerActionCompleted = 4,
			FileChanged = 5,
			EventGroup = 6
		}

		[Flags]
		public enum Trigger_Flags
		{
			None = 0,
			InheritSecurity = 1
		}

		public enum Trigger_Types : Int16
		{
			None = 0
		}

		[Flags]
		public enum Volume_Flags
		{
			None = 0,
			NTFS = 1,
			/// <summary>
			/// 4 is not used, so the bits go from ReFS (2) straight to UnexpectedVolumeChange (8).
			/// </summary>
			ReFS = 2,
			UnexpectedVolumeChange = 8,
			SupportsStreams = 16,
			SupportsEncryption = 32,
			UsesLocalTimeZones = 64,
			SupportsPersistantACLs = 128,
			VolumeIsBeingDeleted = 256
		}
		#endregion
	}
}

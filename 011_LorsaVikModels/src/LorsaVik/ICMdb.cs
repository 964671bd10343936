/*
 * Manages a local SQLite database. It finds the data folder and the database file through an XML
 * config file, builds one cached connection string and creates EF Core contexts over it. On first
 * setup it creates the schema, rebuilds three tables and installs delete triggers. A ControlValues
 * table serves as a typed key-value store and as the source of id blocks, which
 * ControlNumIncrement reserves in the database and hands out from per-instance caches under a
 * mutex. Delete triggers write Tombstones rows, so callers can use them together with AlterDate
 * filters to collect rows changed or deleted after a checkpoint. The constructor stores the passed
 * trace object in MELRADEXBaseSource.cMELRADEX, which the other members read for tracing, logging
 * and the shared data folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelviRo;
using LandaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using LorsaVik.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.VisualBasic;
using System.IO;

namespace LorsaVik
{ 
    /// <summary>
    /// Each instance carries its own id caches and mutex. The config, path and connection-string
    /// members are static and shared by every instance in the process.
    /// </summary>
    public class ICMdb
    {
        #region ICM database setup stuff

        /// <summary>
        /// Schema version that CreateDBAsync stores under the DBVersion control item;
        /// UpgradeDB_to_CurrentAsync only logs it beside the version it is given.
        /// </summary>
        public int ExpectedDBVersion => 20;
        /// <summary>
        /// Seconds, used both as the connection's default timeout and as the EF command timeout
        /// given to each context. The connection string is built once, so changing this value later
        /// reaches only the command timeout of contexts created afterwards.
        /// </summary>
        public static int DefaultTimeout = 120;
        /// <summary>
        /// Cache of the TempNum block used by NextTempNum: the block's last number and the last
        /// number handed out. Zero in either field means no block is held, and the next call then
        /// reads the database.
        /// </summary>
        private long NextTempNum_EndOfRange = 0;
        private long NextTempNum_LastNumAllocated = 0;

        /// <summary>
        /// Per-kind caches for the GetNew*Id methods, one pair per id kind, passed by ref to
        /// ControlNumIncrement. Being instance fields, each ICMdb object reserves its own blocks;
        /// the stored ControlValues row is what moves forward between blocks.
        /// </summary>
        private long m_UserIdLastAllocated;
        private long m_UserIdEndOfRange;
        private long m_AnswerIdLastAllocated;
        private long m_AnswerIdEndOfRange;
        private long m_CategoryIdLastAllocated;
        private long m_CategoryIdEndOfRange;
        private long m_LanguageIdLastAllocated;
        private long m_LanguageIdEndOfRange;
        private long m_MsgIdLastAllocated;
        private long m_MsgIdEndOfRange;
        private long m_OrgIdLastAllocated;
        private long m_OrgIdEndOfRange;
        private long m_QuestionIdLastAllocated;
        private long m_QuestionIdEndOfRange;
        private long m_RoleIdLastAllocated;
        private long m_RoleIdEndOfRange;
        private long m_SurveyIdLastAllocated;
        private long m_SurveyIdEndOfRange;

        /// <summary>
        /// Delete kinds stored in Tombstones.DeleteType. AwardsGranted is 1 and each later member
        /// is one higher, so ExportDefns is 6. AddDBRelationshipsAndTriggersAsync formats these
        /// numbers into the trigger SQL when the triggers are created, and DeletesGetAsync filters
        /// on them. Renumbering therefore leaves triggers in an existing database writing the old
        /// values.
        /// </summary>
        public enum TombstoneDeleteTypes
        {
            AwardsGranted = 1,
            ImageFiles,
            ImageJudgings,
            ImagesInCompetition,
            ShowStyles,
            ExportDefns
        }

        public static string MyDocumentsFolder
        {
            get
            {
                // The folder comes from the shared trace object and is created on first use, so
                // the config file can be saved into it without a separate existence check.
                string FolderPath = MELRADEXBaseSource.cMELRADEX.SharedDataFolderForProductVersion;
                if (!Directory.Exists(FolderPath))
                    Directory.CreateDirectory(FolderPath);
                return FolderPath;
            }
        }
        /// <summary>
        /// Text placed in both the config file name and the database file name, so different
        /// suffixes give separate configs and databases in the same folders. A null suffix formats
        /// as empty text.
        /// </summary>
        public static string? ConfigSuffix { get; set; } = "";
        /// <summary>
        /// Folder and name are joined with no separator added. For suffix T the file is
        /// ICMT.config; with an empty suffix it is ICM.config.
        /// </summary>
        public static string ConfigPath
        {
            get
            {
                return string.Format("{0}ICM{1}.config", MyDocumentsFolder, ConfigSuffix);
            }
        }
        /// <summary>
        /// Cache for DataRootFolder, filled lazily from the config file or by the setter.
        /// </summary>
        private static string _DataRootFolder;
        public static string DataRootFolder
        {
            get
            {
                // The config is read only while the cache is empty, so a config without a DataPath
                // attribute is read again on every get. When no config file exists and nothing has
                // been set, the property returns null.
                if (string.IsNullOrEmpty(_DataRootFolder) && File.Exists(ConfigPath))
                {
                    //'set value from app setting
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(ConfigPath);
                    var configElement = xmlDoc.DocumentElement;
                    if (configElement != null)
                    {
                        // GetAttribute yields empty text for a missing attribute, which leaves the
                        // cache empty and falls through to the return below.
                        _DataRootFolder = configElement.GetAttribute("DataPath");

                        // A trailing backslash is added through the helper, so DatabaseFilePath
                        // can append the file name directly.
                        if ((_DataRootFolder ?? string.Empty).Length > 0)
                            _DataRootFolder = MELRADEXBaseSource.cMELRADEX.MELRADEX_BackslashAtEnd(_DataRootFolder, @"\");
                    }
                }
                return _DataRootFolder;
            }
            // Setting this after DBProviderConnectionString has been read does not change the
            // cached connection string, which keeps pointing at the old folder.
            set
            {
                // The value is normalised the same way as on read. Only the DataPath attribute is
                // rewritten, so other attributes of an existing config, such as HostRegion,
                // survive.
                _DataRootFolder = MELRADEXBaseSource.cMELRADEX.MELRADEX_BackslashAtEnd(value, @"\");
                var xmlDoc = new XmlDocument();
                XmlElement? configElement = null;
                if (File.Exists(ConfigPath))
                {
                    xmlDoc.Load(ConfigPath);
                    configElement = xmlDoc.DocumentElement;
                }
                // A missing file, or a file loaded without a root element, gets a new ICMConfig
                // root before the attribute is set.
                if (configElement == null)
                {
                    configElement = xmlDoc.CreateElement("ICMConfig");
                    xmlDoc.AppendChild(configElement);
                }
                configElement.SetAttribute("DataPath", _DataRootFolder);
                xmlDoc.Save(ConfigPath);
            }
        }
        /// <summary>
        /// Cache for HostRegionString, loaded lazily from the HostRegion attribute of the same
        /// config file.
        /// </summary>
        private static string _HostRegionString = null;
        public static string HostRegionString
        {
            get
            {
                // Same lazy rule as DataRootFolder: the file is read only while the cache is null
                // or empty, and no backslash is added here.
                if ((_HostRegionString ?? string.Empty).Length == 0 && File.Exists(ConfigPath))
                {
                    //'set value from app setting
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(ConfigPath);
                    var configElement = xmlDoc.DocumentElement;
                    if (configElement != null)
                    {
                        _HostRegionString = configElement.GetAttribute("HostRegion");
                    }
                }
                return _HostRegionString;
            }
            set
            {
                // The file is written only when the value differs from the cache. A null value
                // compares as empty text, so setting null while the cache is still null writes the
                // file as well.
                if ((value ?? "") != _HostRegionString)
                {
                    _HostRegionString = value;
                    var xmlDoc = new XmlDocument();
                    XmlElement? configElement = null;
                    if (File.Exists(ConfigPath))
                    {
                        xmlDoc.Load(ConfigPath);
                        configElement = xmlDoc.DocumentElement;
                    }
                    if (configElement == null)
                    {
                        configElement = xmlDoc.CreateElement("ICMConfig");
                        xmlDoc.AppendChild(configElement);
                    }
                    // As in the DataRootFolder setter, only this attribute is replaced, and the
                    // whole document is saved back to ConfigPath.
                    configElement.SetAttribute("HostRegion", _HostRegionString);
                    xmlDoc.Save(ConfigPath);
                }
            }
        }
        /// <summary>
        /// Prefix for the routine names passed to MELRADEXEnter, such as ICMdb.CreateDBAsync.
        /// </summary>
        private static readonly string ModuleName = "ICMdb";

        /// <summary>
        /// Cache for DBProviderConnectionString; once set, it is not rebuilt for the rest of the
        /// process.
        /// </summary>
        private static string _DBProviderConnectionString;

        /// <summary>
        /// Database file inside the data root: root R\ with suffix T gives R\ICMDataT.db. When
        /// DataRootFolder is null or empty, the result is the bare file name, ICMData.db for an
        /// empty suffix.
        /// </summary>
        public static string DatabaseFilePath
        {
            get
            {
                return string.Format(@"{0}ICMData{1}.db", DataRootFolder, ConfigSuffix);
            }
        }
        public static string DBProviderConnectionString
        {
            get
            {
                // Built on the first get and then cached. Later changes to DataRootFolder,
                // ConfigSuffix or DefaultTimeout are not reflected in the returned string.
                if ((_DBProviderConnectionString ?? "") == "")
                {
                    SqliteConnectionStringBuilder sb = new SqliteConnectionStringBuilder();
                    sb.Cache = SqliteCacheMode.Default;
                    sb.DataSource = DatabaseFilePath;
                    sb.DefaultTimeout = DefaultTimeout;
                    // ForeignKeys makes the provider turn on SQLite foreign-key enforcement for
                    // each connection opened with this string, which the cascade clauses added in
                    // AddDBRelationshipsAndTriggersAsync depend on. ReadWriteCreate creates the
                    // file if it is missing, and RecursiveTriggers lets statements run by a
                    // trigger fire further triggers.
                    sb.ForeignKeys = true;
                    sb.Mode = SqliteOpenMode.ReadWriteCreate;
                    sb.RecursiveTriggers = true;
                    _DBProviderConnectionString = sb.ConnectionString;
                    // The full string is logged once, when it is first built.
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DBProviderConnectionString: " + _DBProviderConnectionString, AutoIndent: true);
                }
                return _DBProviderConnectionString;
            }
        }

        /// <summary>
        /// Returns the connection string with the user id segment and the one segment after it
        /// replaced by a marker. Example: Server=a;User ID=u;Password=p;Database=d becomes
        /// Server=a;(SQL credentials);Database=d.
        /// </summary>
        internal static string DisplayableConnectionString(string ConnectionString)
        {
            string x;
            ConnectionString = ConnectionString ?? "";
            // The key is found case-insensitively through an upper-cased copy. UID= is tried only
            // when USER ID= is absent, and a string with neither comes back unchanged, with null
            // turned into empty text.
            int nPos = ConnectionString.ToUpperInvariant().IndexOf("USER ID=");
            if (nPos < 0)
            {
                nPos = ConnectionString.ToUpperInvariant().IndexOf("UID=");
                if (nPos < 0)
                    return ConnectionString;
            }

            // The text before the key is kept. When the key starts the string, nothing precedes
            // the marker.
            if (nPos > 0)
                x = ConnectionString.Substring(0, nPos);
            else
                x = "";
            x = x + "(SQL credentials);";
            // Two semicolons are skipped from the key onward: the key's own segment and the next
            // one. If the string ends within or right after either segment, only the prefix and
            // the marker are returned.
            nPos = ConnectionString.IndexOf(";", nPos);
            if (nPos > 0)
            {
                nPos += 1;
                if (nPos >= ConnectionString.Length)
                    return x;
                nPos = ConnectionString.IndexOf(";", nPos);
                if (nPos > 0)
                {
                    nPos += 1;
                    if (nPos >= ConnectionString.Length)
                        return x;
                    x = x + ConnectionString.Substring(nPos);
                }
            }
            return x;
        }

        /// <summary>Returns the next unique temp num to be used in writing temporary records to the DB.</summary>
        public int NextTempNum()
        {
            const string ItemName = "TempNum";
            // Block size for TempNum, so the database row is written once per ten temp numbers on
            // the plain path.
            int Increment = 10;
            long NewNum = ControlNumIncrement(ItemName, Increment, ref NextTempNum_LastNumAllocated, ref NextTempNum_EndOfRange);
            // The reserved number is negated, so on a fresh database the calls return -1, -2 and
            // onward. These numbers differ in sign from the positive values ControlNumIncrement
            // returns.
            return (int)-NewNum; // can just be unique negative number
        }

        /// <summary>
        /// Unnamed Mutex owned by this instance, so it serialises ControlNumIncrement only among
        /// callers of this object. A Mutex must be released on the thread that acquired it, which
        /// is why ControlNumIncrement runs synchronously while holding it.
        /// </summary>
        private Mutex ControlNumIncrement_LockDB = new Mutex();

        /// <summary>
        /// Stores clsSPI in the static MELRADEXBaseSource.cMELRADEX before anything else, because
        /// the trace calls that follow and the static folder and log members read that slot. A
        /// later instance built with another object replaces it for every instance.
        /// </summary>
        public ICMdb(MELRADEXBase clsSPI)
        {
            int RoutineIdx = 0;
            try
            {
                MELRADEXBaseSource.cMELRADEX = clsSPI;
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ICMdb", MELRADEXBase.EnterExitTraceLevels.Normal);
                MELRADEXBaseSource.cMELRADEX.TraceDLLVersion();
                EntityHelper.SetMELRADEXCommon(clsSPI); // give the entity helper a pointer to the SPI trace system
            }
            catch (Exception exc)
            {
                // This pattern recurs in the methods below: the error is attached to the trace and
                // then rethrown unchanged, and the finally block closes the trace entry opened by
                // MELRADEXEnter whether or not the try succeeded.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Returns a new context that the caller owns and must dispose. The blank check guards the
        /// static connection string, which its getter builds on first access.
        /// </summary>
        public ICMContext CreateICMContext(bool SuspendExecutionStrategy = false)
        {
            if (string.IsNullOrWhiteSpace(DBProviderConnectionString))
            {
                throw new ApplicationException("You cannot access the database before setting " + nameof(DBProviderConnectionString) + ".");
            }
            DbContextOptionsBuilder<ICMContext> optionsBuilder = new DbContextOptionsBuilder<ICMContext>();
            optionsBuilder.UseSqlite(DBProviderConnectionString, providerOptions => providerOptions.CommandTimeout(DefaultTimeout));
            optionsBuilder.EnableDetailedErrors();
            // Sensitive data logging lets EF include parameter values in its log and exception
            // text, alongside the detailed errors enabled above.
            optionsBuilder.EnableSensitiveDataLogging();
            ICMContext db;
            db = new ICMContext(optionsBuilder.Options);
            return db;
        }
        
        /// <summary>
        /// The wrapper receives this instance, so it uses the same id caches and mutex as its
        /// creator.
        /// </summary>
        public ICMContextWrapper CreateICMContextWrapper()
        {
            return new ICMContextWrapper(this);
        }

        /// <summary>
        /// Creates the database and its extra structure in a fixed order: EF schema, then the table
        /// rebuild and triggers, then the DBVersion item. Each later step needs the tables made by
        /// the earlier ones.
        /// </summary>
        public async Task<bool> CreateDBAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".CreateDBAsync", MELRADEXBase.EnterExitTraceLevels.Normal);

                DbContextOptionsBuilder<ICMContext> optionsBuilder = new DbContextOptionsBuilder<ICMContext>();
                optionsBuilder.UseSqlite(DBProviderConnectionString, providerOptions => providerOptions.CommandTimeout(DefaultTimeout));
                optionsBuilder.EnableDetailedErrors();
                optionsBuilder.EnableSensitiveDataLogging();
                // EnsureCreatedAsync builds the tables from the EF model when the database does
                // not exist and does nothing when it already exists. This first context is
                // disposed before any hand-written SQL runs.
                using (ICMContext db = new ICMContext(optionsBuilder.Options))
                {
                    await db.Database.EnsureCreatedAsync();
                }

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("DBProviderConnectionString={0}",
                                                                       DBProviderConnectionString),
                                                         AutoIndent: true);

                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    await ExecuteSqlCommandAsync(EntitiesContext, "PRAGMA foreign_keys = ON; ");

                    await AddDBRelationshipsAndTriggersAsync(EntitiesContext);
                }

                // Stored through the int overload, so the version lands in BigIntValue and is read
                // back by the int or long ControlValueGetAsync.
                await ControlValueSetAsync("DBVersion", ExpectedDBVersion);
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Logs CurDBVersion next to ExpectedDBVersion and returns true for any version it is
        /// given.
        /// </summary>
        public async Task<bool> UpgradeDB_to_CurrentAsync(ICMContext EntitiesContext, int CurDBVersion)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".UpgradeDB_to_CurrentAsync", MELRADEXBase.EnterExitTraceLevels.Normal);

                //nothing to do; will just carry the 2018 version forward as is

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("CurDBVersion={0}, ExpectedDBVersion={1}",
                                                         CurDBVersion,
                                                         ExpectedDBVersion),
                                         AutoIndent: true);

                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Drops Awards, ImageFiles and ImagesInCompetition and recreates them from hand-written
        /// SQL that adds cascading foreign keys and indexes. It then installs two maintenance
        /// triggers and six tombstone triggers. Each statement goes through ExecuteSqlCommandAsync
        /// separately and is awaited in turn, because each CREATE needs the DROP before it finished
        /// and the triggers name tables that must already exist. Rows held in the three dropped
        /// tables are lost.
        /// </summary>
        private async Task<bool> AddDBRelationshipsAndTriggersAsync(ICMContext EntitiesContext)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".AddDBRelationshipsAndTriggersAsync", MELRADEXBase.EnterExitTraceLevels.Normal);

                // DROP TABLE has no IF EXISTS here, so the table must already exist; otherwise the
                // command throws and CreateDBAsync fails.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"DROP TABLE 'Awards'; ");
                // Awards gets a cascading foreign key to AwardSets: deleting or re-keying an award
                // set deletes or re-keys its awards.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE TABLE 'Awards'  ('AwardId' TEXT NOT NULL CONSTRAINT 'PK_Awards' PRIMARY KEY, 'AwardSetId' TEXT NOT NULL,  'AwardName' TEXT NULL, 'AwardShortName' TEXT NULL, 'AwardNameJudge' TEXT NULL,  'AwardShortNameJudge' TEXT NULL, 'Description' TEXT NULL, 'CultureCode' TEXT NULL,  'AwardNumeric' INTEGER NOT NULL, 'HighestAwardNumeric' INTEGER NOT NULL,  'LowestAwardNumeric' INTEGER NOT NULL, 'MinScore' INTEGER NOT NULL, 'MaxScore' INTEGER NOT NULL,  'OnlyWildlife' INTEGER NOT NULL, 'ByLevels' INTEGER NOT NULL, 'MultiComp' INTEGER NOT NULL,  'MinToGrant' INTEGER NOT NULL, 'MaxToGrant' INTEGER NOT NULL, 'PctToGrant' INTEGER NOT NULL,  'MinEntriesToGrant' INTEGER NOT NULL, 'Flags' INTEGER NOT NULL, 'AlterUser' INTEGER NOT NULL,  'AlterDate' datetime NOT NULL, FOREIGN KEY([AwardSetId]) REFERENCES [AwardSets] ([AwardSetId]) ON UPDATE CASCADE ON DELETE CASCADE); ");
                // Indexes on AlterDate support the checkpoint queries in UpdatesGetAsync, which
                // filter on that column.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_Awards_AlterDate' ON 'Awards' ('AlterDate'); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_Awards_AwardSetId' ON 'Awards' ('AwardSetId'); ");

                await ExecuteSqlCommandAsync(EntitiesContext,
@"DROP TABLE 'ImageFiles'; ");
                // ImageFiles cascades from Images by ImageId, so deleting an image removes its
                // file rows, and each removed row then fires the ImageFiles tombstone trigger
                // created below.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE TABLE 'ImageFiles' ('FileId' TEXT NOT NULL CONSTRAINT 'PK_ImageFiles' PRIMARY KEY, 'OwnerId' INTEGER NOT NULL,  'ImageId' INTEGER NOT NULL, 'PixelWidth' INTEGER NOT NULL, 'PixelHeight' INTEGER NOT NULL, 'ImageSizeK' INTEGER NOT NULL,  'FileSuffix' TEXT NULL, 'PixelFormat' INTEGER NOT NULL, 'FileExists' INTEGER NOT NULL, 'IsActive' INTEGER NOT NULL,  'PurgeDate' datetime NOT NULL, 'FileDate' datetime NOT NULL, 'Flags' INTEGER NOT NULL, 'ImageSizeType' INTEGER NOT NULL,  'IsPrimary' INTEGER NOT NULL, 'AlterUser' INTEGER NOT NULL, 'AlterDate' datetime NOT NULL, FOREIGN KEY([ImageId]) REFERENCES [Images] ([ImageId]) ON UPDATE CASCADE ON DELETE CASCADE); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_ImageFiles_AlterDate' ON 'ImageFiles' ('AlterDate'); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_ImageFiles_ImageId' ON 'ImageFiles' ('ImageId'); ");

                await ExecuteSqlCommandAsync(EntitiesContext,
@"DROP TABLE 'ImagesInCompetition'; ");
                // Composite primary key (CompetitionId, ImageId), with TitleOverride defaulting to
                // empty text. The two extra indexes cover lookups by competition and sequence id,
                // and by competition, level sequence and sequence.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE TABLE 'ImagesInCompetition' ( 'CompetitionId' TEXT NOT NULL, 'ImageId' INTEGER NOT NULL, 'CompLevelId' TEXT NOT NULL,  'CompLevelSequence' INTEGER NOT NULL, 'Sequence' INTEGER NOT NULL, 'SeqImageNum' INTEGER NOT NULL,  'SeqNumImages' INTEGER NOT NULL, 'SeqId' INTEGER NOT NULL, 'OrigClubId' INTEGER NOT NULL, 'FileId' TEXT NOT NULL,  'Place' INTEGER NOT NULL, 'Score' INTEGER NOT NULL, 'Rank' INTEGER NOT NULL, 'ComputedRank' REAL NOT NULL,  'RealScore' REAL NOT NULL, 'AllowSubmitToParentClub' INTEGER NOT NULL, 'ShowTransition' INTEGER NOT NULL,  'ShowTransTime' INTEGER NOT NULL, 'ShowInterval' INTEGER NOT NULL, 'Flags' INTEGER NOT NULL, 'AlterUser' INTEGER NOT NULL,  'AlterDate' datetime NOT NULL, 'VoteValue' REAL NOT NULL, 'VoteCount' INTEGER NOT NULL,   'TitleOverride' TEXT NULL DEFAULT '', CONSTRAINT 'PK_ImagesInCompetition' PRIMARY KEY ('CompetitionId', 'ImageId'), FOREIGN KEY([ImageId]) REFERENCES [Images] ([ImageId]) ON UPDATE CASCADE ON DELETE CASCADE); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_ImagesInCompetition_AlterDate' ON 'ImagesInCompetition' ('AlterDate'); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_ImagesInCompetition_CompIdSeqId' ON 'ImagesInCompetition' ('CompetitionId', 'SeqId'); ");
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE INDEX 'IX_ImagesInCompetition_ID_CompLevelSeq_Seq' ON 'ImagesInCompetition' ('CompetitionId', 'CompLevelSequence', 'Sequence'); ");

                // Deleting an award set also deletes the rows with the same AwardSetId in Awards,
                // CompAwardSets and CompTypeAwardSets.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE TRIGGER [AwardSets_Delete_Trigger] AFTER DELETE ON [AwardSets] BEGIN Delete from Awards Where AwardSetId = Old.AwardSetId; Delete from CompAwardSets Where AwardSetId = Old.AwardSetId; Delete from CompTypeAwardSets Where AwardSetId = Old.AwardSetId; END ");
                // When an ImageSeqs row is deleted, the competition entry whose ImageId equals the
                // deleted SubImageId and whose SeqId equals the deleted ImageId leaves the
                // sequence. SeqId becomes 0, Sequence drops by one, SeqImageNum and SeqNumImages
                // become 1, and AlterDate is stamped, so ImagesInCompetitionUpdatesGetAsync picks
                // up the change.
                await ExecuteSqlCommandAsync(EntitiesContext,
@"CREATE TRIGGER [ImageSeqs_DeleteTrigger] AFTER DELETE ON [ImageSeqs] BEGIN update ImagesInCompetition Set SeqId=0, [Sequence]=[Sequence] - 1, [SeqImageNum]=1, [SeqNumImages]=1, [AlterDate]=CURRENT_TIMESTAMP where ImageId=Old.SubImageId and SeqId=Old.ImageId; END ");

                // Each tombstone trigger copies the deleted row's key into GuidKey and has its
                // enum value formatted in as a literal, so the number is fixed in the database
                // when the trigger is created. CREATE TRIGGER has no IF NOT EXISTS, so this throws
                // on a database that still holds a trigger of the same name.
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [AwardsGranted_DeleteTrigger] AFTER DELETE ON [AwardsGranted] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.AwardGrantedId, '00000000-0000-0000-0000-000000000000', 0, 0, {0}, CURRENT_TIMESTAMP, 'AwardGranted'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.AwardsGranted));
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [ImageFiles_DeleteTrigger] AFTER DELETE ON [ImageFiles] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.FileId, '00000000-0000-0000-0000-000000000000', 0, 0, {0}, CURRENT_TIMESTAMP, 'ImageFiles'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.ImageFiles));
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [ImageJudgings_DeleteTrigger] AFTER DELETE ON [ImageJudgings] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.JudgingId, '00000000-0000-0000-0000-000000000000', 0, 0, {0}, CURRENT_TIMESTAMP, 'ImageJudgings'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.ImageJudgings));
                // ImagesInCompetition has a two-part key, so CompetitionId goes to GuidKey and
                // ImageId to BigIntKey. DeletesGetAsync returns GuidKey only.
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [ImagesInCompetition_DeleteTrigger] AFTER DELETE ON [ImagesInCompetition] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.CompetitionId, '00000000-0000-0000-0000-000000000000', Old.ImageId, 0, {0}, CURRENT_TIMESTAMP, 'ImagesInCompetition'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.ImagesInCompetition));
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [ShowStyles_DeleteTrigger] AFTER DELETE ON [ShowStyles] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.ShowStyleId, '00000000-0000-0000-0000-000000000000', 0, 0, {0}, CURRENT_TIMESTAMP, 'ShowStyles'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.ShowStyles));
                await ExecuteSqlCommandAsync(EntitiesContext,
                    String.Format(
@"CREATE TRIGGER [ExportDefns_DeleteTrigger] AFTER DELETE ON [ExportDefns] BEGIN Insert into Tombstones (GuidKey, GuidKey2, BigIntKey, BigIntKey2, DeleteType, DeleteDate, Description) " +
@"Values (Old.ExportDefnId, '00000000-0000-0000-0000-000000000000', 0, 0, {0}, CURRENT_TIMESTAMP, 'ExportDefns'); " +
@"END ",
                                  (int)TombstoneDeleteTypes.ExportDefns));

                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Passes the context, the SQL, the cached connection string and the parameters to
        /// EntityHelper and returns its list.
        /// </summary>
        public List<T> SqlQuery<T>(ICMContext EntitiesContext,
                                   string sql,
                                   params object[] parameters)
        {
            return EntityHelper.SqlQuery<T>(EntitiesContext, sql, DBProviderConnectionString, parameters);
        }

        /// <summary>
        /// Runs the async save through the trace object's ExecuteAsyncFunction and returns its int
        /// result to a synchronous caller. The StackFrame value is taken here, outside the
        /// delegate, and handed to EntityHelper as CallingRoutine.
        /// </summary>
        public int SaveChanges(ICMContext EntitiesContext)
        {
            //Sends a long-running query to the back-end server of SQL
            string CallingRoutine = MELRADEXBase.StackFrame(true, 1);
            int iResponse = MELRADEXBaseSource.cMELRADEX.ExecuteAsyncFunction<int>(async delegate ()
            {
                return await EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallingRoutine);
            });
            return iResponse;
        }

        /// <summary>
        /// Same as SaveChanges without the synchronous bridge. The StackFrame value is taken before
        /// the first await.
        /// </summary>
        public async Task<int> SaveChangesAsync(ICMContext EntitiesContext)
        {
            string CallingRoutine = MELRADEXBase.StackFrame(true, 1);
            return await EntityHelper.SaveChangesAsync(EntitiesContext, DBProviderConnectionString, CallingRoutine);
        }

        /// <summary>
        /// The typed getters and setters all key one ControlValues row by ItemName and keep each
        /// type in its own column: strings and Guids in StringValue; int, bool and long in
        /// BigIntValue; double in FloatValue; DateTime in DateValue. An item written through one
        /// type and read through a type using another column returns that column's content or the
        /// default.
        /// </summary>
        public async Task<string> ControlValueGetAsync(string ItemName, string DefaultValue)
        {
            int RoutineIdx = 0;
            string Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    Response = await EntitiesContext.ControlValues
                                         .Where(i => i.ItemName == ItemName)
                                         .Select(i => i.StringValue)
                                         .FirstOrDefaultAsync();
                    // A missing row and a stored null, empty or whitespace string all give
                    // DefaultValue.
                    if (string.IsNullOrWhiteSpace(Response))
                        Response = DefaultValue;
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {                
                // Logged in finally, so a read that throws is still logged, with DefaultValue as
                // the result.
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                         ItemName,
                                                         Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Updates the row with this ItemName or adds a new one. Only StringValue and the audit
        /// fields change, so the row's other typed columns keep their values. Returns the count
        /// from SaveChangesAsync.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, string NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);

                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    // Null is stored as empty text, which the string getter turns back into its
                    // DefaultValue.
                    newControlValue.StringValue = NewValue ?? "";
                    newControlValue.AlterDate = DateTime.UtcNow;
                    // Every control write stamps AlterDate in UTC and leaves AlterUser empty.
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                                         ItemName,
                                                                         NewValue ?? ""),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Projecting into an anonymous object separates a missing row, which gives DefaultValue,
        /// from a row whose BigIntValue is null, which Convert.ToInt32 turns into 0. A stored value
        /// outside the int range makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        public async Task<int> ControlValueGetAsync(string ItemName, int DefaultValue)
        {
            int RoutineIdx = 0;
            int Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    var ControlValue = await EntitiesContext.ControlValues
                                         .Where(i => i.ItemName == ItemName)
                                         .Select(i => new { i.BigIntValue })
                                         .FirstOrDefaultAsync();
                    if (ControlValue == null)
                        Response = DefaultValue;
                    else
                        Response = Convert.ToInt32(ControlValue.BigIntValue);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {                
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1:n0}",
                                             ItemName,
                                             Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Same projection as the int getter: no row gives DefaultValue, a null column gives false,
        /// and any nonzero value gives true, so a stored 5 reads as true.
        /// </summary>
        public async Task<bool> ControlValueGetAsync(string ItemName, bool DefaultValue)
        {
            int RoutineIdx = 0;
            bool Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    var ControlValue = await EntitiesContext.ControlValues
                                         .Where(i => i.ItemName == ItemName)
                                         .Select(i => new { i.BigIntValue })
                                         .FirstOrDefaultAsync();
                    if (ControlValue == null)
                        Response = DefaultValue;
                    else
                        Response = Convert.ToBoolean(ControlValue.BigIntValue);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1}",
                                             ItemName,
                                             Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// The int is widened to long in BigIntValue, the column that the int, long and bool
        /// getters all read.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, int NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.BigIntValue = (long)NewValue;
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                                         ItemName,
                                                                         NewValue),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Convert.ToInt64 stores true as 1 and false as 0.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, bool NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.BigIntValue = Convert.ToInt64(NewValue);
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                                         ItemName,
                                                                         NewValue),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Same projection as the int getter: no row gives DefaultValue and a null column gives 0,
        /// with no range limit beyond long.
        /// </summary>
        public async Task<long> ControlValueGetAsync(string ItemName, long DefaultValue)
        {
            int RoutineIdx = 0;
            long Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    var ControlValue = await EntitiesContext.ControlValues
                                         .Where(i => i.ItemName == ItemName)
                                         .Select(i => new { i.BigIntValue })
                                         .FirstOrDefaultAsync();
                    if (ControlValue == null)
                        Response = DefaultValue;
                    else
                        Response = Convert.ToInt64(ControlValue.BigIntValue);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1:n0}",
                                             ItemName,
                                             Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Writes the long as is into BigIntValue, which the int getter can read only while the
        /// value fits int.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, long NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.BigIntValue = NewValue;
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1:n0}",
                                                                         ItemName,
                                                                         NewValue),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Here the column itself is projected, so a missing row and a row with a null FloatValue
        /// both yield null and return DefaultValue.
        /// </summary>
        public async Task<double> ControlValueGetAsync(string ItemName, double DefaultValue)
        {
            int RoutineIdx = 0;
            double Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    double? ControlValue = await EntitiesContext.ControlValues
                                         .Where(i => i.ItemName == ItemName)
                                         .Select(i => i.FloatValue)
                                         .FirstOrDefaultAsync();
                    if (ControlValue == null)
                        Response = DefaultValue;
                    else
                        Response = Convert.ToDouble(ControlValue);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1}",
                                             ItemName,
                                             Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Writes FloatValue only; the BigIntValue of the same item is left as it was.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, double NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.FloatValue = NewValue;
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                                         ItemName,
                                                                         NewValue),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// As with the double getter, a missing row and a null DateValue both return DefaultValue.
        /// </summary>
        public async Task<DateTime> ControlValueGetAsync(string ItemName, DateTime DefaultValue)
        {
            int RoutineIdx = 0;
            DateTime Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    DateTime? ControlValue = await EntitiesContext.ControlValues
                                                            .Where(i => i.ItemName == ItemName)
                                                            .Select(i => i.DateValue)
                                                            .FirstOrDefaultAsync();
                    if (ControlValue == null)
                        Response = DefaultValue;
                    else
                        Response = Convert.ToDateTime(ControlValue);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1}",
                                             ItemName,
                                             Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Strings.Len counts null as 0, so a missing row or empty text gives DefaultValue. Any
        /// other text goes to new Guid, which throws FormatException for text that is not a GUID,
        /// whitespace-only text included.
        /// </summary>
        public async Task<Guid> ControlValueGetAsync(string ItemName, Guid DefaultValue)
        {
            int RoutineIdx = 0;
            Guid Response = DefaultValue;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueGetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    string x = await EntitiesContext.ControlValues
                                 .Where(i => i.ItemName == ItemName)
                                 .Select(i => i.StringValue)
                                 .FirstOrDefaultAsync();
                    if (Strings.Len(x) == 0)
                        Response = DefaultValue;
                    else
                        Response = new Guid(x);
                }
                return Response;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} returned as {1}",
                                                                         ItemName,
                                                                         Response),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// The DateTime is stored as given, with no conversion to UTC, unlike AlterDate.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, DateTime NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                        .Where(i => i.ItemName == ItemName)
                                                                        .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.DateValue = NewValue;
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Item={0} saved in the database as {1}",
                                                                         ItemName,
                                                                         NewValue),
                                         AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// ToString gives the hyphenated 32-digit form that the Guid getter parses back. It shares
        /// StringValue with the string overloads.
        /// </summary>
        public async Task<int> ControlValueSetAsync(string ItemName, Guid NewValue)
        {
            int iResponse = 0;
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlValueSetAsync", MELRADEXBase.EnterExitTraceLevels.Normal);
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = await EntitiesContext.ControlValues
                                                                         .Where(i => i.ItemName == ItemName)
                                                                         .FirstOrDefaultAsync();
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }
                    newControlValue.StringValue = NewValue.ToString();
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    iResponse = await SaveChangesAsync(EntitiesContext);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg
                            (String.Format("Item={0} saved in the database as {1}",
                                           ItemName,
                                           NewValue),
                             AutoIndent: true);
                return iResponse;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Hands out ascending numbers for ItemName in blocks of Increment. LastNumAllocated and
        /// EndOfRange are the caller's cache: while both are nonzero and the next number is below
        /// EndOfRange, that number is returned without touching the database. Otherwise a new block
        /// is reserved by moving the stored BigIntValue to the block's end. Example with Increment
        /// 10 and a stored 0: the first call stores 10 and returns 1, the next calls return 2
        /// through 9 from the cache, and the call after 9 stores 20 and returns 11.
        /// </summary>
        public long ControlNumIncrement(string ItemName,
                                        int Increment,
                                        ref long LastNumAllocated,
                                        ref long EndOfRange,
                                        bool Mod11 = false)
        {
            long iResponse = 0;
            int RoutineIdx = 0;
            iResponse = 0;
            try
            {
                //'this can be locked and unlocked at this point because the routine does not use async internally
                ControlNumIncrement_LockDB.WaitOne();

                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ControlNumIncrement", MELRADEXBase.EnterExitTraceLevels.Normal);
                // Cache path. The early return still runs finally, which records the returned
                // number as LastNumAllocated and releases the mutex.
                if (LastNumAllocated != 0 && EndOfRange != 0)
                {
                    // With Mod11, the next number is the next value carrying a valid check digit,
                    // such as 27 after 19, rather than the last number plus one.
                    if (Mod11)
                        iResponse = CheckDigitMod11Next(LastNumAllocated);
                    else
                        iResponse = LastNumAllocated + 1;

                    if (iResponse < EndOfRange)
                        return iResponse;
                }

                // Reserve path. The row is read and created synchronously, because all the work
                // here must stay on the thread holding the mutex.
                using (ICMContext EntitiesContext = CreateICMContext())
                {
                    ControlValue newControlValue = EntitiesContext.ControlValues
                                                                  .Where(i => i.ItemName == ItemName)
                                                                  .FirstOrDefault();
                    // A first call for an unknown ItemName adds a row starting at 0, so its first
                    // block begins at 1, or at 19 with Mod11.
                    if (newControlValue == null)
                    {
                        newControlValue = new ControlValue()
                        {
                            ItemName = ItemName,
                            BigIntValue = 0
                        };
                        EntitiesContext.ControlValues.Add(newControlValue);
                    }

                    //if can't safely add the increment, re-start the sequence
                    if ((decimal)(newControlValue.BigIntValue ?? 0) >= new decimal(Int32.MaxValue) - Increment)
                        newControlValue.BigIntValue = 1;

                    // Mod11 treats the stored value as a number that already carries a check
                    // digit. A stored 0 leads to 19, because digit 1 weighted by 2 gives 2, and 11
                    // minus 2 is 9.
                    if (Mod11)
                        newControlValue.BigIntValue = CheckDigitMod11Next(Convert.ToInt32(newControlValue.BigIntValue));
                    else
                        newControlValue.BigIntValue = newControlValue.BigIntValue + 1;
                    // On the plain path, the reset above keeps this value within int, so the
                    // conversion does not overflow.
                    iResponse = Convert.ToInt32(newControlValue.BigIntValue);

                    // The block runs from iResponse to iResponse + Increment - 1. With Increment 1
                    // the block is that single number, so every call reaches the database.
                    EndOfRange = iResponse + Increment - 1;
                    if (EndOfRange < iResponse) //for overflows
                        EndOfRange = iResponse;

                    // The block end is stored, so the next reservation from any ICMdb using this
                    // database starts after it. The save that follows blocks on Result, so the
                    // reservation is written before the number is returned.
                    newControlValue.BigIntValue = EndOfRange;
                    newControlValue.AlterDate = DateTime.UtcNow;
                    newControlValue.AlterUser = "";
                    // 'OK to do NOT async here since we have the mutex in the way
                    _ = SaveChangesAsync(EntitiesContext).Result;
                }
                return iResponse;
            }
            catch (Exception exc)
            {
                // A block whose save failed is not reserved, so none of it is served.
                iResponse = 0;
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                // Runs on every exit: the cache's last number becomes the returned value, or 0
                // after a failure, which makes the next call reserve a new block.
                LastNumAllocated = iResponse;
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Returning ItemName={0}, NextNum={1:n0}, EndOfRange={2:n0}",
                                                                         ItemName,
                                                                         LastNumAllocated,
                                                                         EndOfRange),
                                         AutoIndent: true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
                // Released last, after both ref values have been updated, so another caller of
                // this object never sees a half-updated cache.
                ControlNumIncrement_LockDB.ReleaseMutex();
            }
        }

        /// <summary>
        /// Drops the last digit of WithCheckDigit, then tries each following base until
        /// CheckDigitMod11 gives a nonzero result. Example: from 124 the base 12 becomes 13, whose
        /// weighted sum 3×2 + 1×3 = 9 gives check digit 2, so 132 is returned.
        /// </summary>
        private long CheckDigitMod11Next(long WithCheckDigit)
        {
            //picks up any changes to the check-digit such as needing a two-digit number 
            long iResponse = 0;
            // Integer division strips the check digit: 124 / 10 = 12.
            long WithoutCheckDigit = WithCheckDigit / 10;
            do
            {
                WithoutCheckDigit += 1;
                iResponse = CheckDigitMod11(WithoutCheckDigit);
            }
            while (iResponse <= 0);

            return iResponse;
        }

        /// <summary>
        /// Weights the digits from the right by 2, 3 and up to 9, then starts again at 2. It sums
        /// the products and appends 11 minus the sum mod 11 as the last decimal digit. Example: 12
        /// gives 2×2 + 1×3 = 7 and check digit 11 - 7 = 4, so the result is 124. When the check
        /// digit would be 10 or 11, that is a sum mod 11 of 1 or 0, the method returns 0; an input
        /// of 0 also returns 0.
        /// </summary>
        private long CheckDigitMod11(long WithoutCheckDigit)
        {
            //' this should return 0 in the cases where the number is not checkdigitable
            long iResponse = 0;
            int Multiplier = 0;
            long ModSum = 0;
            long Mod11Num = 0;
            long Remainder = 0;

            Remainder = WithoutCheckDigit;
            Multiplier = 2;
            ModSum = 0;
            while (Remainder != 0)
            {
                Mod11Num = Remainder % 10;
                ModSum = ModSum + Mod11Num * Multiplier;
                Multiplier = Multiplier + 1;
                // Weights wrap after 9, so the eighth digit from the right is weighted 9 and the
                // ninth is weighted 2 again.
                if ((long)Multiplier > 9L)
                    Multiplier = 2;
                Remainder = Remainder / 10;
            }

            // Example: a sum of 23 gives 23 mod 11 = 1, so the check digit would be 10 and the
            // method returns 0.
            Mod11Num = 11 - ModSum % 11;
            if ((long)Mod11Num > 9L)
                iResponse = 0;
            else
                iResponse = WithoutCheckDigit * 10 + Mod11Num;
            return iResponse;
        }

        /// <summary>
        /// Synchronous form: passes the SQL, the cached connection string and the parameters to
        /// EntityHelper and returns its int result.
        /// </summary>
        public int ExecuteSqlCommand(ICMContext EntitiesContext,
                                     string sql,
                                     params object[] parameters)
        {
            return EntityHelper.ExecuteSqlCommand(EntitiesContext,
                                                  sql,
                                                  DBProviderConnectionString,
                                                  parameters);
        }

        /// <summary>
        /// The StackFrame value is taken at depth 2, one level deeper than in SaveChangesAsync, and
        /// handed to EntityHelper together with the SQL.
        /// </summary>
        public async Task<int> ExecuteSqlCommandAsync(ICMContext EntitiesContext,
                                                                   string sql,
                                                                   params object[] parameters)
        {
            string FrameStackID = MELRADEXBase.StackFrame(true, 2);
            return await EntityHelper.ExecuteSqlCommandAsync(EntitiesContext,
                                                             sql,
                                                             DBProviderConnectionString,
                                                             FrameStackID,
                                                             parameters);
        }

        /// <summary>
        /// Block sizes per id kind: User, Language, Org, Role and Survey ids reserve one number per
        /// database write; Answer ids reserve 100, Category ids 5, and Msg and Question ids 10.
        /// Numbers left in a block when the object goes away are not handed out later, since the
        /// stored row already points past them.
        /// </summary>
        public long GetNewUserId()
        {
            return ControlNumIncrement("NextUserId", 1, ref m_UserIdLastAllocated, ref m_UserIdEndOfRange);
        }
        public long GetNewAnswerId()
        {
            // With 100 per block, a fresh database hands out answer ids 1 through 99 and then 101,
            // which starts the next block.
            return ControlNumIncrement("NextAnswerId", 100, ref m_AnswerIdLastAllocated, ref m_AnswerIdEndOfRange);
        }
        public long GetNewCategoryId()
        {
            return ControlNumIncrement("NextCategoryId", 5, ref m_CategoryIdLastAllocated, ref m_CategoryIdEndOfRange);
        }
        public long GetNewLanguageId()
        {
            return ControlNumIncrement("NextLanguageId", 1, ref m_LanguageIdLastAllocated, ref m_LanguageIdEndOfRange);
        }
        public long GetNewMsgId()
        {
            return ControlNumIncrement("NextMsgId", 10, ref m_MsgIdLastAllocated, ref m_MsgIdEndOfRange);
        }
        public long GetNewOrgId()
        {
            return ControlNumIncrement("NextOrgId", 1, ref m_OrgIdLastAllocated, ref m_OrgIdEndOfRange);
        }
        public long GetNewQuestionId()
        {
            return ControlNumIncrement("NextQuestionId", 10, ref m_QuestionIdLastAllocated, ref m_QuestionIdEndOfRange);
        }
        public long GetNewRoleId()
        {
            return ControlNumIncrement("NextRoleId", 1, ref m_RoleIdLastAllocated, ref m_RoleIdEndOfRange);
        }
        public long GetNewSurveyId()
        {
            return ControlNumIncrement("NextSurveyId", 1, ref m_SurveyIdLastAllocated, ref m_SurveyIdEndOfRange);
        }
        #endregion 

        #region Changes since a checkpoint, for the upload to the server

        /// <summary>The rows of a table altered after the checkpoint.</summary>
        private static Task<List<T>> UpdatesGetAsync<T>(IQueryable<T> Rows, DateTime Checkpoint) where T : class
        {
            // EF.Property reads AlterDate by name, so T must map a DateTime property called
            // AlterDate, or the query fails when EF translates it. The comparison is strictly
            // greater, so a row stamped exactly at Checkpoint is left out.
            return Rows.Where(r => EF.Property<DateTime>(r, "AlterDate") > Checkpoint).ToListAsync();
        }

        /// <summary>The keys that the delete triggers wrote to Tombstones for DeleteType after the checkpoint.</summary>
        private static Task<List<Guid>> DeletesGetAsync(ICMContext EntitiesContext, TombstoneDeleteTypes DeleteType, DateTime Checkpoint)
        {
            // DeleteType is compared as short, matching the enum values the triggers wrote. Only
            // GuidKey is returned. DeleteDate comes from SQLite CURRENT_TIMESTAMP, which is UTC,
            // so Checkpoint must be in UTC for the comparison to line up.
            return EntitiesContext.Tombstones.Where(t => t.DeleteType == (short)DeleteType && t.DeleteDate > Checkpoint).Select(t => t.GuidKey).ToListAsync();
        }

        /// <summary>
        /// One update query per table, each run on the caller's context, which tracks the returned
        /// rows as ToListAsync on a DbSet does by default.
        /// </summary>
        public Task<List<AwardsGranted>> AwardsGrantedUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.AwardsGranteds, Checkpoint);
        public Task<List<ImageFile>> ImageFilesUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ImageFiles, Checkpoint);
        public Task<List<ImageJudging>> ImageJudgingUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ImageJudgings, Checkpoint);
        public Task<List<Image>> ImagesUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.Images, Checkpoint);
        public Task<List<ImageSeq>> ImageSeqsUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ImageSeqs, Checkpoint);
        public Task<List<ImagesInCompetition>> ImagesInCompetitionUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ImagesInCompetitions, Checkpoint);
        public Task<List<ShowStyle>> ShowStylesUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ShowStyles, Checkpoint);
        public Task<List<ExportDefn>> ExportDefnsUpdatesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => UpdatesGetAsync(EntitiesContext.ExportDefns, Checkpoint);

        /// <summary>
        /// One delete query per tombstone kind; each list holds the GuidKey values that the
        /// matching trigger copied from the deleted rows.
        /// </summary>
        public Task<List<Guid>> AwardsGrantedDeletesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => DeletesGetAsync(EntitiesContext, TombstoneDeleteTypes.AwardsGranted, Checkpoint);
        public Task<List<Guid>> ImageFilesDeletesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => DeletesGetAsync(EntitiesContext, TombstoneDeleteTypes.ImageFiles, Checkpoint);
        public Task<List<Guid>> ImageJudgingDeletesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => DeletesGetAsync(EntitiesContext, TombstoneDeleteTypes.ImageJudgings, Checkpoint);
        public Task<List<Guid>> ShowStylesDeletesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => DeletesGetAsync(EntitiesContext, TombstoneDeleteTypes.ShowStyles, Checkpoint);
        public Task<List<Guid>> ExportDefnsDeletesGetAsync(ICMContext EntitiesContext, DateTime Checkpoint) => DeletesGetAsync(EntitiesContext, TombstoneDeleteTypes.ExportDefns, Checkpoint);
        #endregion
    }
}

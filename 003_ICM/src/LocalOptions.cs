/*
 * Keeps local settings for the running app: flags and strings read once from control values in the
 * local database file, and per-club login and user values held in a LocalClub row for
 * ICMGlobals.g_ClubId. When the database file is missing, the getters return defaults and cache
 * nothing, so a later call reads the file once it exists. Setters write back through
 * ControlValueSetAsync or through SaveChanges on one lazily created context, then raise
 * PropertyChanged. LocalClubInfo reloads the row whenever the global club id changes, and raises
 * change events so bound views refresh.
 */
using isolib = LandaRia.MELRADEXBase;
using static MELRADEXBaseSource;
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using LorsaVik;
using LorsaVik.Models;
using System.IO;

namespace ICM
{
    public class LocalOptions : INotifyPropertyChanged
    {
        // this is private so it does not trigger DBContext creation
        ICMContext? _Local_ClubEntities = null;
        #region private variables
        /// <summary>
        /// Each nullable cache stays null until its first successful read; null means "not loaded
        /// yet", not "false" or "empty".
        /// </summary>
        bool? _UseTCP = null;
        bool? _TraceDBChanges = null;
        string _BlobConnectionString = null;
        string _APIBaseAddress = null;
        int _LastAlterUserId = 0;
        string _LastLoginName = "";
        LocalClub? _LocalClubInfo = null;
        /// <summary>
        /// Starts at 0, so while g_ClubId is also 0, LocalClubInfo returns the empty cache without
        /// querying.
        /// </summary>
        int _LastClubId = 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion private variables

        #region Private properties

        /// <summary>
        /// One context is created on first use and reused, so the row that LocalClubInfo loads or
        /// adds is tracked by the same context that the setters pass to SaveChanges.
        /// </summary>
        ICMContext Local_ClubEntities
        {
            get
            {
                if (_Local_ClubEntities == null)
                    _Local_ClubEntities = ICMGlobals.g_cICMDb.CreateICMContext(false);
                return _Local_ClubEntities;
            }
        }
        #endregion Private properties

        #region Public properties

        public bool UseTCP //if True the club uses TCP connections between CMP and DB instead if WCF.
        {
            get
            {
                if (_UseTCP == null)
                {
                    // Without the database file this returns true and leaves the cache null.
                    if (!File.Exists(ICMdb.DatabaseFilePath))
                        return true;
                    try
                    {
                        // The control value is read with 1 as its default and converted to bool.
                        _UseTCP = Convert.ToBoolean(cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueGetAsync("UseTCP", 1), "ControlValueGetAsync"));
                    }
                    catch (Exception Ex)
                    {
                        cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, LandaRia.MELRADEXBase.EventSeverity.esrInformation, LandaRia.MELRADEXBase.EventCategory.CatError, Ex);
                        // A failed read is logged as information and cached as true, so the read
                        // is not retried on later calls.
                        _UseTCP = true;
                    }
                }
                return Convert.ToBoolean(_UseTCP);
            }
            set
            {
                // Nothing is written and no event is raised when the cached value already equals
                // the new one.
                if ((_UseTCP == null) || (_UseTCP != value))
                {
                    _UseTCP = value;
                    // Without the database file only the in-memory cache changes, so the value is
                    // lost when this object goes away.
                    if (File.Exists(ICMdb.DatabaseFilePath))
                    {
                        int OptionNumeric = 0;
                        // Stores true as 1 and false as 0.
                        if (_UseTCP ?? true)
                            OptionNumeric = 1;
                        cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueSetAsync("UseTCP", OptionNumeric), "ControlValueSetAsync");
                    }
                    OnPropertyChanged("UseTCP");
                }
            }
        } //UseTCP

        public bool TraceDBChanges //if True the DB will log all INSERTs, UPDATEs, and DELETEs to activity_log
        {
            get
            {
                if (_TraceDBChanges == null)
                {
                    if (!File.Exists(ICMdb.DatabaseFilePath))
                        return true;
                    // Unlike UseTCP there is no catch here: a failed read throws to the caller and
                    // the cache stays null, so the next call retries.
                    _TraceDBChanges = Convert.ToBoolean(cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueGetAsync("TraceDBChanges", 1), "ControlValueGetAsync"));
                }
                return Convert.ToBoolean(_TraceDBChanges);
            }
            set
            {
                if ((_TraceDBChanges == null) || (_TraceDBChanges != value))
                {
                    _TraceDBChanges = value;
                    if (File.Exists(ICMdb.DatabaseFilePath))
                    {
                        int OptionNumeric = 0;
                        if (_TraceDBChanges ?? false)
                            OptionNumeric = 1;
                        cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueSetAsync("TraceDBChanges", OptionNumeric), "ControlValueSetAsync");
                    }
                    OnPropertyChanged("TraceDBChanges");
                }
            }
        } //TraceDBChanges

        public string BlobConnectionString //if set, image files and thumbnails go to this blob storage (e.g. the Azurite emulator) instead of the hosting region's
        {
            get
            {
                if (_BlobConnectionString == null)
                {
                    if (!File.Exists(ICMdb.DatabaseFilePath))
                        return "";
                    // Read-only and read once. The empty string default is returned when the
                    // control value is absent.
                    _BlobConnectionString = cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueGetAsync("BlobConnectionString", ""), "ControlValueGetAsync");
                }
                return _BlobConnectionString;
            }
        } //BlobConnectionString

        public string APIBaseAddress //if set, the address of the web API the sync talks to
        {
            get
            {
                if (_APIBaseAddress == null)
                {
                    if (!File.Exists(ICMdb.DatabaseFilePath))
                        return "";
                    _APIBaseAddress = cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueGetAsync("APIBaseAddress", ""), "ControlValueGetAsync");
                }
                return _APIBaseAddress;
            }
        } //APIBaseAddress

        public int LastAlterUserId
        {
            get
            {
                // Falls back to the field when there is no LocalClub row, for example before a
                // club is chosen or when the file is missing.
                if (LocalClubInfo() == null)
                    return _LastAlterUserId;
                else
                    return LocalClubInfo().LastUserId;
            }
            set
            {
                _LastAlterUserId = value;
                // The field is set on every call, but the row is updated, saved and announced only
                // when a row exists and its value differs.
                if ((LocalClubInfo() != null) && (value != LocalClubInfo().LastUserId))
                {
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} '{1}'", "LastAlterUserId changing from", LocalClubInfo().LastUserId)
                            + string.Format(" to '{0}'", value), true);

                    LocalClubInfo().LastUserId = value;
                    // SaveChanges also persists a LocalClub row that LocalClubInfo added but did
                    // not save.
                    int recsSaved = ICMGlobals.g_cICMDb.SaveChanges(Local_ClubEntities);
                    if ((recsSaved > 0) && cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0:n0} updates saved. ", recsSaved), true);
                    OnPropertyChanged("LastAlterUserId");
                }
            }
        } //LastAlterUserId

        public string LastLoginName
        {
            get
            {
                if (LocalClubInfo() == null)
                    return _LastLoginName;
                else
                    return LocalClubInfo().LastLogin;
            }
            set
            {
                _LastLoginName = value;
                if ((LocalClubInfo() != null) && (value != LocalClubInfo().LastLogin))
                {
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} '{1}'", "LastLoginName changing from", LocalClubInfo().LastLogin)
                            + string.Format(" to '{0}'", value), true);

                    // The row is saved here, but unlike LastAlterUserId the saved count is not
                    // logged.
                    LocalClubInfo().LastLogin = value;
                    ICMGlobals.g_cICMDb.SaveChanges(Local_ClubEntities);
                }
                // Raised on every set, even when the row is missing or the value is unchanged.
                OnPropertyChanged("LastLoginName");
            }
        } //LoginName

        #endregion Public properties

        #region Internal methods

        /// <summary>
        /// Returns the cached row unless the global club id changed or ForceReload is true.
        /// Otherwise it finds or creates the row for the current club. Example: with g_ClubId 5 and
        /// _LastClubId 0 it loads, and a second call with 5 returns the cache.
        /// </summary>
        internal LocalClub? LocalClubInfo(bool ForceReload = false)
        {
            if (!File.Exists(ICMdb.DatabaseFilePath))
                return null;

            // Also returns null when no row could be found or created for this club.
            if ((ICMGlobals.g_ClubId == _LastClubId) && (!ForceReload))
                return _LocalClubInfo;
            //else we're reading this entity for a different club than last time
            _LastClubId = ICMGlobals.g_ClubId;
            // _LastClubId is already updated, so this getter's own call to LocalClubInfo takes the
            // cached branch instead of recursing. It returns the previous club's row, so its login
            // name carries over to a new row.
            string LoginName = LastLoginName;

            _LocalClubInfo = Local_ClubEntities.LocalClubs
                .FirstOrDefault(lc => lc.ClubId == ICMGlobals.g_ClubId);
            if (_LocalClubInfo == null)
            {
                Club? dbClubInfo;
                // A new row is created only if the club exists in Clubs; otherwise the cache stays
                // null until the club id changes or a reload is forced.
                dbClubInfo = (from ci in Local_ClubEntities.Clubs
                              where ci.ClubId == ICMGlobals.g_ClubId
                              select ci).FirstOrDefault();
                if (dbClubInfo != null)
                {
                    _LocalClubInfo = new LocalClub()
                    {
                        ClubId = ICMGlobals.g_ClubId,
                        AlterDate = DateTime.UtcNow,
                        ExpirationDate = isolib.DBDateZero,
                        Flags = 0,
                        LastLogin = LoginName,
                        LastSyncDate = isolib.DBDateZero,
                        LastUserId = 0,
                        SyncMaxCompDaysFull = 30,
                        SyncMaxCompDaysThumb = 30,
                        SyncMinCompDaysFull = 30,
                        SyncMinCompDaysThumb = 30,
                    };
                    // Added to the context but not saved here. It is written by the next
                    // SaveChanges on Local_ClubEntities, such as a setter's.
                    Local_ClubEntities.LocalClubs.Add(_LocalClubInfo);
                }
            }
            // These events fire on every reload, even when the row is null, so bindings re-read
            // the getters for the new club.
            OnPropertyChanged("LocalClubInfo");
            // try forcing a whole bunch of PropertyChanged Events...
            OnPropertyChanged("UseTCP");
            OnPropertyChanged("LastAlterUserId");
            OnPropertyChanged("LastLoginName");
            OnPropertyChanged("LastAlterUserId");

            return _LocalClubInfo;
        } //LocalClubInfo

        #endregion Internal methods

    } //LocalOptions
}

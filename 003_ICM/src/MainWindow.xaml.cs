using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using LandaRia;
using LorsaVik;
using VPEnumsLib;
using static MELRADEXBaseSource;

namespace ICM
{
    /// <summary>
    /// The program's main window: its tabs, and the busy indicator through which long tasks
    /// (synchronization, image loading) report. The Busy members may be set from any thread; each
    /// setter raises PropertyChanged only when the value differs.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private const string ModuleName = "MainWindow";

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            SubscribeToEvents();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string _AppVersion;
        /// <summary>
        /// The product version of the program, read once. It is read before the shared core
        /// exists, which the version read allows.
        /// </summary>
        public string AppVersion
        {
            get
            {
                if (_AppVersion == null)
                {
                    _AppVersion = MELRADEX_ProductVersion();
                }
                return _AppVersion;
            }
        }

        /// <summary>
        /// May be called from any thread; the title is set on the window's own.
        /// </summary>
        public void SetWindowTitle(string NewTitle)
        {
            if (Dispatcher.CheckAccess())
            {
                Title = NewTitle;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => Title = NewTitle));
            }
        }

        #region Busy indicator

        private string _BusyTaskMessage = "";
        /// <summary>
        /// The task under way; the indicator shows while it is not empty. Starting a new task clears
        /// a cancel request left from the last one.
        /// </summary>
        public string BusyTaskMessage
        {
            get { return _BusyTaskMessage; }
            set
            {
                value ??= "";
                if (value != _BusyTaskMessage)
                {
                    if (value.Length > 0 && _BusyTaskMessage.Length == 0)
                    {
                        ICMGlobals.g_BusyCancelRequested = false;
                    }
                    _BusyTaskMessage = value;
                    OnPropertyChanged(nameof(BusyTaskMessage));
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        public bool IsBusy => _BusyTaskMessage.Length > 0;

        private string _BusyProgressMessage = "";
        public string BusyProgressMessage
        {
            get { return _BusyProgressMessage; }
            set
            {
                if (value != _BusyProgressMessage)
                {
                    _BusyProgressMessage = value;
                    OnPropertyChanged(nameof(BusyProgressMessage));
                }
            }
        }

        private string _BusyProgressNoWrap = "";
        /// <summary>
        /// A progress line shown unwrapped under the message, such as a file name.
        /// </summary>
        public string BusyProgressNoWrap
        {
            get { return _BusyProgressNoWrap; }
            set
            {
                if (value != _BusyProgressNoWrap)
                {
                    _BusyProgressNoWrap = value;
                    OnPropertyChanged(nameof(BusyProgressNoWrap));
                }
            }
        }

        private DateTime _BusyStartTime = MELRADEXBase.DBDateZero;
        /// <summary>
        /// When the task started; DBDateZero shows no start time.
        /// </summary>
        public DateTime BusyStartTime
        {
            get { return _BusyStartTime; }
            set
            {
                if (value != _BusyStartTime)
                {
                    _BusyStartTime = value;
                    OnPropertyChanged(nameof(BusyStartTime));
                    OnPropertyChanged(nameof(BusyStartText));
                }
            }
        }

        public string BusyStartText => _BusyStartTime == MELRADEXBase.DBDateZero ? "" : $"Started at {_BusyStartTime:T}";

        private Visibility _BusyCancelVisibility = Visibility.Collapsed;
        /// <summary>
        /// Shown while the task can be cancelled.
        /// </summary>
        public Visibility BusyCancelVisibility
        {
            get { return _BusyCancelVisibility; }
            set
            {
                if (value != _BusyCancelVisibility)
                {
                    _BusyCancelVisibility = value;
                    OnPropertyChanged(nameof(BusyCancelVisibility));
                }
            }
        }

        /// <summary>
        /// The running task checks g_BusyCancelRequested and stops at its next check.
        /// </summary>
        private void btnBusyCancel_Click(object sender, RoutedEventArgs e)
        {
            ICMGlobals.g_BusyCancelRequested = true;
            BusyCancelVisibility = Visibility.Hidden;
        }

        #endregion

        #region Settings kept in the database

        /// <summary>
        /// The hosting region chosen in the data location form; North America, the form's default,
        /// when none was saved.
        /// </summary>
        public VPEnums.HostingRegions SelectedHostingRegion
        {
            get
            {
                if (Enum.TryParse(ICMdb.HostRegionString, out VPEnums.HostingRegions Region))
                {
                    return Region;
                }
                return VPEnums.HostingRegions.NorthAmerica;
            }
        }

        private int? _LastLocalImageRetentionMonths;
        /// <summary>
        /// How many months local image files are kept; 12 until another value is saved.
        /// </summary>
        public int LastLocalImageRetentionMonths
        {
            get
            {
                if (_LastLocalImageRetentionMonths == null)
                {
                    _LastLocalImageRetentionMonths = ControlValueGet("LastLocalImageRetentionMonths", 12);
                }
                return _LastLocalImageRetentionMonths.Value;
            }
            set
            {
                if (value != LastLocalImageRetentionMonths)
                {
                    _LastLocalImageRetentionMonths = value;
                    ControlValueSet("LastLocalImageRetentionMonths", value);
                    OnPropertyChanged(nameof(LastLocalImageRetentionMonths));
                }
            }
        }

        private int? _LastSyncMinCompDaysFull;
        /// <summary>
        /// How many days back full-size images of competitions are synchronized; 30 until another
        /// value is saved.
        /// </summary>
        public int LastSyncMinCompDaysFull
        {
            get
            {
                if (_LastSyncMinCompDaysFull == null)
                {
                    _LastSyncMinCompDaysFull = ControlValueGet("LastSyncMinCompDaysFull", 30);
                }
                return _LastSyncMinCompDaysFull.Value;
            }
            set
            {
                if (value != LastSyncMinCompDaysFull)
                {
                    _LastSyncMinCompDaysFull = value;
                    ControlValueSet("LastSyncMinCompDaysFull", value);
                    OnPropertyChanged(nameof(LastSyncMinCompDaysFull));
                }
            }
        }

        /// <summary>
        /// Without a database file the default is given and nothing is kept.
        /// </summary>
        private static int ControlValueGet(string ItemName, int DefaultValue)
        {
            if (!File.Exists(ICMdb.DatabaseFilePath))
            {
                return DefaultValue;
            }
            return cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueGetAsync(ItemName, DefaultValue), "ControlValueGetAsync");
        }

        private static void ControlValueSet(string ItemName, int NewValue)
        {
            if (File.Exists(ICMdb.DatabaseFilePath))
            {
                cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.ControlValueSetAsync(ItemName, NewValue), "ControlValueSetAsync");
            }
        }

        #endregion

        /// <summary>
        /// Ends the "retrieving organizations" step of the synchronization, on the window's thread.
        /// On success the organizations offered to the user and NeedNewDB (the server's database
        /// differs from the local one, so a new local database is needed before synchronizing) are
        /// kept for the next step of the start.
        /// </summary>
        internal void GetClubListCompleted(MELRADEXException Ex, Dictionary<int, string> ClubList, bool NeedNewDB)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => GetClubListCompleted(Ex, ClubList, NeedNewDB)));
                return;
            }
            int TraceIndex = 0;
            try
            {
                TraceIndex = cMELRADEX.MELRADEXEnter(ModuleName + ".GetClubListCompleted");
                BusyCancelVisibility = Visibility.Collapsed;
                BusyTaskMessage = "";
                if (Ex != null)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("The organization list could not be retrieved. " + MELRADEXException.MELRADEX_ExceptionMessage(Ex));
                    return;
                }
                this.ClubList = ClubList;
                ClubListNeedsNewDB = NeedNewDB;
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// The organizations (id, name) of the last organization list retrieval.
        /// </summary>
        internal Dictionary<int, string> ClubList { get; private set; }

        /// <summary>
        /// Set by the last organization list retrieval: the local database must be made anew.
        /// </summary>
        internal bool ClubListNeedsNewDB { get; private set; }

        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            btnBusyCancel.Click += btnBusyCancel_Click;
        }
    }
}

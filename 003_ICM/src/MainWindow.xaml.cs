using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Microsoft.Data.Sqlite;
using GalbeTec;
using LandaRia;
using LorsaVik;
using LorsaVik.Models;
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
            // AppInit reads this window's version through g_MainWindow.
            ICMGlobals.g_MainWindow = this;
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
            Loaded += MainWindow_Loaded;
            btnStartJudging.Click += Command_Click;
            btnStartShow.Click += Command_Click;
            foreach (RadMenuItem Command in new RadMenuItem[] { menuSync, menuImportImages, menuExport, menuDataLocation, menuExit, menuHelp })
            {
                Command.Click += Command_Click;
            }
        }

        #region The start and the commands

        private SyncWithServer m_Sync;
        private string m_LoginName;
        private ShowOptionsControl m_JudgingStyle;
        private ShowOptionsControl m_ShowStyle;
        private SelectedCompsControl m_JudgingComps;
        private SelectedCompsControl m_ShowComps;

        /// <summary>
        /// The data folder is asked for while it is unset or missing, and the start waits while the
        /// database can't be opened; then the sign-in and the synchronization run.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = cMELRADEX.MELRADEXEnter(ModuleName + ".MainWindow_Loaded");
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                if (!Directory.Exists(ICMdb.DataRootFolder ?? ""))
                {
                    new DataLocationForm { Owner = this }.ShowDialog();
                    if (!Directory.Exists(ICMdb.DataRootFolder ?? ""))
                    {
                        Close();
                        return;
                    }
                }
                if (File.Exists(ICMdb.DatabaseFilePath) && !DBBusyWindow.DatabaseCanBeOpened())
                {
                    DBBusyWindow BusyWindow = new DBBusyWindow { Owner = this };
                    BusyWindow.ShowDialog();
                    if (!BusyWindow.CanOpenDatabase)
                    {
                        Close();
                        return;
                    }
                }
                await SignInAndSyncAsync();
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
        /// The menu items and the start buttons. Import and Export are enabled once the
        /// organization's database is ready.
        /// </summary>
        private async void Command_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender == menuSync)
                {
                    await SignInAndSyncAsync();
                }
                else if (sender == menuImportImages)
                {
                    new ImportImagesWindow { Owner = this }.ShowDialog();
                }
                else if (sender == menuExport)
                {
                    new ExportWindow { Owner = this }.ShowDialog();
                }
                else if (sender == menuDataLocation)
                {
                    new DataLocationForm { Owner = this }.ShowDialog();
                }
                else if (sender == menuHelp)
                {
                    new HelpWindow { Owner = this }.Show();
                }
                else if (sender == menuExit)
                {
                    Close();
                }
                else
                {
                    StartImageController(sender == btnStartJudging);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
        }

        /// <summary>
        /// Signs in first (again after a failed sign-in), then synchronizes the organization's
        /// database with the server, sets the organization's globals from it and shows its data.
        /// </summary>
        private async Task SignInAndSyncAsync()
        {
            try
            {
                if (m_Sync == null && !await SignInAsync())
                {
                    return;
                }
                BusyTaskMessage = "Synchronizing with the server...";
                BusyStartTime = DateTime.Now;
                DateTime Today = DateTime.UtcNow.Date;
                // Full images of the competitions from LastSyncMinCompDaysFull days back to 30 days
                // ahead; thumbnails, and the local images kept, back to LastLocalImageRetentionMonths.
                await m_Sync.SyncDatabaseWithServerAsync(Today.AddDays(-LastSyncMinCompDaysFull), Today.AddDays(30),
                    Today.AddMonths(-LastLocalImageRetentionMonths), Today.AddDays(30), Today.AddMonths(-LastLocalImageRetentionMonths), false);
            }
            finally
            {
                BusyTaskMessage = "";
                BusyStartTime = MELRADEXBase.DBDateZero;
            }

            int UserId;
            using (ICMContextWrapper Db = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                ICMContext Context = Db.ICMContext;
                int ClubId = ICMGlobals.g_ClubId;
                string Login = m_LoginName.ToUpper();
                ICMGlobals.g_ClubShortName = Context.Clubs.Where(c => c.ClubId == ClubId).Select(c => c.ShortName).FirstOrDefault() ?? "";
                ICMGlobals.g_UserDictionary = Context.Users.Select(u => new UserInfo
                {
                    UserId = u.UserId, InformalName = u.InformalName ?? "", FirstName = u.FirstName, MiddleName = u.MiddleName,
                    LastName = u.LastName, NameSuffix = u.NameSuffix, Honors = u.Honors,
                    IsCompetingMember = u.UsersInClubs.Any(uic => uic.ClubId == ClubId && uic.Active && uic.Competing)
                }).ToDictionary(u => u.UserId);
                UserId = Context.Users.Where(u => u.LogonName.ToUpper() == Login).Select(u => u.UserId).FirstOrDefault();
            }
            // The organization's row of this computer is read anew: the synchronization may have
            // just brought it.
            ICMGlobals.g_LocalOptions.LocalClubInfo(true);
            ICMGlobals.g_LocalOptions.LastLoginName = m_LoginName;
            ICMGlobals.g_LocalOptions.LastAlterUserId = UserId;
            // This loads the show styles and the export definitions too.
            CompTreeItem.RefeshTree();

            // The controls are made once, now that the core, the organization and its database
            // are ready for their constructors and Loaded handlers.
            if (m_JudgingComps == null)
            {
                tabCompetitions.Content = new CompSelectControl();
                tabImages.Content = new CompImagesControl();
                hostJudgingStyle.Child = m_JudgingStyle = new ShowOptionsControl { ForJudging = true };
                hostJudgingComps.Child = m_JudgingComps = new SelectedCompsControl { SelCompsForJudging = true };
                hostShowStyle.Child = m_ShowStyle = new ShowOptionsControl { ForJudging = false };
                hostShowComps.Child = m_ShowComps = new SelectedCompsControl();
                tabClubMembers.Content = new MemberListControl();
                menuImportImages.IsEnabled = true;
                menuExport.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks for the login (the name kept for the organization last used here is offered),
        /// retrieves the organizations and asks which one when there are several, then makes the
        /// local database or brings it up to date for it. False when cancelled or failed; the
        /// failure has been reported.
        /// </summary>
        private async Task<bool> SignInAsync()
        {
            if (m_LoginName == null && File.Exists(ICMdb.DatabaseFilePath))
            {
                using (ICMContextWrapper Db = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMGlobals.g_ClubId = Db.ICMContext.LocalClubs.Select(lc => lc.ClubId).FirstOrDefault();
                }
            }
            int LastClubId = ICMGlobals.g_ClubId;
            TextBox txtLogin = new TextBox { Text = m_LoginName ?? ICMGlobals.g_LocalOptions.LastLoginName };
            PasswordBox txtPassword = new PasswordBox();
            if (!AskUser("Sign in", ("Login name", txtLogin), ("Password", txtPassword)))
            {
                return false;
            }
            string LoginName = txtLogin.Text.Trim();
            SyncWithServer Sync = new SyncWithServer(LoginName, txtPassword.Password);
            BusyTaskMessage = "Signing in...";
            if (!await Sync.GetClubListAsync() || ClubList == null)
            {
                return false;
            }

            ComboBox comboClubs = new ComboBox { ItemsSource = ClubList, DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = LastClubId };
            if (comboClubs.SelectedIndex < 0)
            {
                comboClubs.SelectedIndex = 0;
            }
            if ((ClubList.Count > 1 && !AskUser("Organization", ("Organization", comboClubs))) || comboClubs.SelectedItem == null)
            {
                return false;
            }
            KeyValuePair<int, string> Club = (KeyValuePair<int, string>)comboClubs.SelectedItem;
            ICMGlobals.g_ClubId = Club.Key;
            ICMGlobals.g_ClubName = Club.Value;
            ICMGlobals.g_ClubNames = ClubList;

            if (ClubListNeedsNewDB)
            {
                // The local database was made from another server database: it is set aside (with
                // the name of the backups, which are purged after 90 days) and made anew.
                SqliteConnection.ClearAllPools();
                File.Move(ICMdb.DatabaseFilePath, $"{ICMdb.DatabaseFilePath[..^3]},{DateTime.Now:yyyy-MM-dd-HHmmss}.bak");
            }
            BusyTaskMessage = "Preparing the database...";
            TaskCompletionSource<MELRADEXException> Provisioned = new TaskCompletionSource<MELRADEXException>();
            Sync.ProvisionClubCompleted += Ex => Provisioned.TrySetResult(Ex);
            Sync.ProvisionClub();
            MELRADEXException ProvisionEx = await Provisioned.Task;
            BusyTaskMessage = "";
            if (ProvisionEx != null)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ProvisionEx, this);
                return false;
            }
            ICMGlobals.g_DatabaseAvailable = true;
            Sync.SyncDatabaseWithServerCompleted += Ex =>
            {
                if (Ex != null)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("The synchronization did not finish. " + MELRADEXException.MELRADEX_ExceptionMessage(Ex), this);
                }
            };
            m_Sync = Sync;
            m_LoginName = LoginName;
            return true;
        }

        /// <summary>
        /// A small modal dialog of labelled fields and OK; false when it is closed otherwise.
        /// </summary>
        private bool AskUser(string Title, params (string Label, Control Field)[] Fields)
        {
            StackPanel Panel = new StackPanel { Margin = new Thickness(10), MinWidth = 280 };
            foreach ((string Label, Control Field) in Fields)
            {
                Panel.Children.Add(new TextBlock { Text = Label });
                Field.Margin = new Thickness(0, 2, 0, 8);
                Panel.Children.Add(Field);
            }
            Button btnOK = new Button { Content = "OK", IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
            Panel.Children.Add(btnOK);
            Window Dialog = new Window { Title = Title, Owner = this, Content = Panel, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            btnOK.Click += (s, e) => Dialog.DialogResult = true;
            Dialog.Loaded += (s, e) => Fields[0].Field.Focus();
            ICMGlobals.g_WPFThemes.SetWindowToTheme(Dialog);
            return Dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Runs a judging or a show of the competitions selected, in the order of that tab's list and
        /// in the style chosen there, on a screen other than the main window's when there is one.
        /// </summary>
        private void StartImageController(bool ForJudging)
        {
            ShowOptionsControl Options = ForJudging ? m_JudgingStyle : m_ShowStyle;
            if (Options?.SelectedShowStyle == null)
            {
                ICMGlobals.g_WPFThemes.DisplayAlert("Please select a Style. ", this);
                return;
            }
            CompTreeItem.SortedSelectedCompetitions = (ForJudging ? m_JudgingComps : m_ShowComps).SaveSortedList;
            ScreenHandler.UpdateMainWindowMonitor();
            ScreenInfoData Screen = WPFScreen.AllScreens().Select(s => new ScreenInfoData(s)).FirstOrDefault(s => s != ScreenHandler.MainWindowScreen) ?? ScreenHandler.MainWindowScreen;
            using (ImageController Controller = new ImageController(Options.SelectedShowStyle))
            {
                Controller.StartImageController(ForJudging, Screen);
            }
        }

        #endregion
    }
}

/*
 * Lets the user pick a show style, or a judging style when ForJudging is true, and remembers the
 * choice per club in the database. On Loaded the control themes itself and awaits
 * InitializeControlAsync. That fills the combo from ShowStyleItem.JudgeShowStyles or
 * ShowShowStyles and restores the stored id while m_SkipEvents mutes the selection handler. Later
 * selections are written back by comboStyles_SelectionChanged under a key built from the mode
 * prefix and g_ClubId. The edit button opens ShowStyleEdit and, when a style is added, selects it
 * by name, which saves it through the same handler.
 */
using System;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Telerik.Windows.Controls;

namespace ICM
{
    /// <summary>
    /// Interaction logic for ShowOptionsControl.xaml
    /// </summary>
    public partial class ShowOptionsControl : UserControl
    {
        private const string ModuleName = "ShowOptionsControl";

        /// <summary>
        /// Registered in the static constructor with a default of true.
        /// </summary>
        public static readonly DependencyProperty ForJudgingProperty;

        /// <summary>
        /// True for the duration of InitializeControlAsync, so selections set while loading are not
        /// saved back. It is reset in finally even on an early return or an exception.
        /// </summary>
        private bool m_SkipEvents = false;

        static ShowOptionsControl()
        {
            ICMGlobals.AppInit();

            try
            {
                // Default true: a control that never sets ForJudging works with the judging styles
                // and the JudgeStyleId_ key.
                var defaultProgressBarStyleMetadata = new FrameworkPropertyMetadata(
                   true,
                   FrameworkPropertyMetadataOptions.AffectsParentMeasure);

                // Register the attached dependency property

                ForJudgingProperty = DependencyProperty.Register("ForJudging", typeof(bool), typeof(FrameworkElement), defaultProgressBarStyleMetadata);
            }
            catch (Exception)
            {
            }
        }

        public ShowOptionsControl()
        {
            ICMGlobals.AppInit();
            InitializeComponent();

            // Use below for subscribing to events and preferrably don't disturb InitializeComponent();
            SubscribeToEvents();
        }

        /// <summary>
        /// Picks the style list and the storage-key prefix in both InitializeControlAsync and
        /// comboStyles_SelectionChanged.
        /// </summary>
        public bool ForJudging
        {
            get { return Convert.ToBoolean(base.GetValue(ForJudgingProperty)); }
            set { base.SetValue(ForJudgingProperty, value); }
        }

        /// <summary>
        /// Null when the combo has no selection.
        /// </summary>
        public ShowStyleItem SelectedShowStyle
        {
            get
            {
                return (ShowStyleItem)this.comboStyles.SelectedItem;
            }
        }

        /// <summary>
        /// Because this handler is async void, the rethrown exception surfaces on the dispatcher's
        /// synchronization context. MELRADEXExit runs only after the awaited initialisation
        /// finishes.
        /// </summary>
        private async void ShowOptionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ShowOptionsControl.ShowOptionsControl_Loaded");
                ICMGlobals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(this.panelPage);

                DataContext = this;
                await InitializeControlAsync();
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Returns false, leaving the combo untouched, when the database file is missing. Otherwise
        /// it fills the combo, restores the stored style and returns true.
        /// </summary>
        public async Task<Boolean> InitializeControlAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ShowOptionsControl.InitializeControlAsync");
                m_SkipEvents = true;

                if (!File.Exists(LorsaVik.ICMdb.DatabaseFilePath))
                {
                    return false;
                }

                String currentStyleId = null;
                if (ForJudging)
                {
                    this.comboStyles.ItemsSource = ShowStyleItem.JudgeShowStyles;
                    // The key includes the club id, so each club keeps its own choice;
                    // Guid.Empty's text is passed as the second argument.
                    currentStyleId = await ICMGlobals.g_cICMDb.ControlValueGetAsync($"JudgeStyleId_{ICMGlobals.g_ClubId}", Guid.Empty.ToString());
                }
                else
                {
                    this.comboStyles.ItemsSource = ShowStyleItem.ShowShowStyles;
                    currentStyleId = await ICMGlobals.g_cICMDb.ControlValueGetAsync($"ShowStyleId_{ICMGlobals.g_ClubId}", Guid.Empty.ToString());
                }

                // new Guid throws on text that is not a GUID; that exception is attached,
                // rethrown, and m_SkipEvents is still reset by finally.
                Guid CurrentStyleGuid = new Guid(currentStyleId);
                // An empty id selects the first item if there is one. For example, a club with no
                // stored id and three styles gets index 0.
                if (CurrentStyleGuid == Guid.Empty)
                {
                    if (this.comboStyles.HasItems)
                    {
                        this.comboStyles.SelectedIndex = 0;
                    }
                }
                else
                {
                    // WPF matches this against each item's selected value; if no item matches, the
                    // combo ends up with nothing selected.
                    this.comboStyles.SelectedValue = CurrentStyleGuid;
                }
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                m_SkipEvents = false;
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        #region Event subscriptions
        /// <summary>
        /// Keeps SubscribeToEvents from attaching each handler more than once.
        /// </summary>
        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;

            Loaded += ShowOptionsControl_Loaded;
            this.btnStyleEdit.Click += btnStyleEdit_Click;
            this.comboStyles.SelectionChanged += comboStyles_SelectionChanged;
        }
        #endregion Event subscriptions

        #region CODE_REGION="UI Events"
        /// <summary>
        /// btnStyleEdit_Click()
        ///
        /// Opens the Style editor for the selected Style
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnStyleEdit_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ShowOptionsControl.btnStyleEdit_Click");
                if (this.comboStyles.SelectedIndex == -1)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please select a Style to edit. ", null);
                    return;
                }
                // ShowDialog blocks until the editor closes; the editor gets the mode and the
                // current style.
                var showStyleWindow = new ShowStyleEdit(this.ForJudging, this.SelectedShowStyle);
                showStyleWindow.Owner = Application.Current.MainWindow;
                showStyleWindow.ShowDialog();
                // A non-null AddedStyleItem means the editor created a style. It goes into the
                // list matching the mode, LoadShowStyles runs, and the first combo item with the
                // same StyleName is selected.
                if (showStyleWindow.AddedStyleItem != null)
                {
                    if (this.ForJudging)
                    {
                        ShowStyleItem.JudgeShowStyles.Add(showStyleWindow.AddedStyleItem);
                    }
                    else
                    {
                        ShowStyleItem.ShowShowStyles.Add(showStyleWindow.AddedStyleItem);
                    }
                    ShowStyleItem.LoadShowStyles();
                    // Select the Added item
                    foreach (var item in this.comboStyles.Items)
                    {
                        if (((ShowStyleItem)item).StyleName == showStyleWindow.AddedStyleItem.StyleName)
                        {
                            // Set our new item
                            this.comboStyles.SelectedItem = item;
                            break;
                        }
                    }
                }

                // Falls back to the first item when the combo ends up with no selection; that
                // choice is saved too.
                if (this.comboStyles.SelectedIndex == -1 && this.comboStyles.HasItems)
                {
                    this.comboStyles.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// comboStyles_SelectionChanged()
        ///
        /// Saves the Style selected for the current club
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void comboStyles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int RoutineIdx = 0;
            // Ignores selections made by InitializeControlAsync.
            if (m_SkipEvents)
                return;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ShowOptionsControl.comboStyles_SelectionChanged");
                string value = null;
                // A cleared selection writes nothing, so the stored id keeps its last value.
                if (e.AddedItems.Count == 0 || e.AddedItems[0] == null)
                {
                    value = Guid.Empty.ToString();
                    return;
                }

                // The id is stored as text and parsed back with new Guid in
                // InitializeControlAsync.
                value = ((ShowStyleItem)e.AddedItems[0]).ShowStyle.ShowStyleId.ToString();
                // For club id 7, the key is JudgeStyleId_7 in judging mode and ShowStyleId_7
                // otherwise.
                if (ForJudging)
                {
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync($"JudgeStyleId_{ICMGlobals.g_ClubId}", value);
                }
                else
                {
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync($"ShowStyleId_{ICMGlobals.g_ClubId}", value);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        #endregion
    }
}

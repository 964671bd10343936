/*
 * Shows a modal dialog listing the critiques of one image, with the ImageInfo as the data context
 * and its ImageCritiques collection feeding listCritiques. DisplayCritiques fills the window and
 * then blocks in ShowDialog until btnClose or the window frame closes it. While the dialog is
 * open, the Loaded handler applies the theme and fits the window onto the screen. The first
 * Activated then sizes the window to a fraction of its Owner's width and centers it over the
 * Owner. Each traced method pairs a MELRADEXEnter with a MELRADEXExit in finally and reports
 * exceptions through DebugNotify without rethrowing.
 */
namespace ICM
{
    #region Using Directives

    using LandaRia;
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using GalbeTec;
    using Telerik.Windows.Controls;

    #endregion Using Directives

    /// <summary>
    /// Interaction logic for CritiquesWindow
    /// </summary>
    public partial class CritiquesWindow : Window
    {
        #region Private Properties

        private const string ModuleName = "CritiquesWindow";
        /// <summary>
        /// Set by the first Activated so that later activations, such as switching back from
        /// another window, leave the dialog's size and position alone.
        /// </summary>
        private bool CritiquesWindow_Activated_DidOnce = false;

        #endregion Private Properties

        //________________________________________________________________________________________________________________
        internal void DisplayCritiques(ImageInfo ImageInfo)
        {
            int MELRADEXTrans = 0;
            try
            {
                // The handle returned here is what MELRADEXExit in finally receives; if this call
                // itself throws, finally still runs with the initial 0.
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                DataContext = ImageInfo;
                listCritiques.ItemsSource = ImageInfo.ImageCritiques;
                // With an empty collection the list is replaced by panelNoCritiques; Hidden keeps
                // the list's layout space reserved, unlike Collapsed.
                if (ImageInfo.ImageCritiques.Count == 0)
                {
                    panelNoCritiques.Visibility = Visibility.Visible;
                    listCritiques.Visibility = Visibility.Hidden;
                }
                // ShowDialog blocks until the window closes, so the MELRADEXExit in finally is
                // reached only after the user dismisses the dialog.
                ShowDialog();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(MELRADEXTrans);
            }
        }

        //________________________________________________________________________________________________________________
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        //________________________________________________________________________________________________________________
        private void CritiquesWindow_Activated(object sender, EventArgs e)
        {
            int MELRADEXTrans = 0;
            if (CritiquesWindow_Activated_DidOnce)
            {
                return;
            }
            // The flag is set before the try, so a failure in the sizing below is not retried on
            // the next activation.
            CritiquesWindow_Activated_DidOnce = true;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // Scales the width to 700/1024 of the owner's width, e.g. an owner 1024 wide gives
                // 700 and an owner 1600 wide gives 1093.75. Owner must be set before the dialog is
                // shown, or this line throws and the error goes to DebugNotify.
                double _CritiquesWindowWidth = (Owner.Width * 700) / 1024;
                Width = _CritiquesWindowWidth;
                // Fitting comes before centering so the offsets below are computed from the size
                // that FitOntoScreen leaves.
                WPFScreen.FitOntoScreen(this);

                // Centers vertically only when the owner is taller than the dialog, e.g. owner Top
                // 100 and Height 800 with a dialog 500 high gives Top = 100 + (800 - 500) / 2 =
                // 250; otherwise Top stays as it is.
                if (Owner.Height > Height)
                {
                    Top = Owner.Top + ((Owner.Height - Height) / 2);
                }

                // Same centering rule horizontally, using the width just assigned and fitted
                // above.
                if (Owner.Width > Width)
                {
                    Left = Owner.Left + ((Owner.Width - Width) / 2);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(MELRADEXTrans);
            }
        }

        //________________________________________________________________________________________________________________
        private void CritiquesWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // The theme is applied to the window before the panel, and the fit runs last so it
                // measures the themed layout.
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true);
                WPFScreen.FitOntoScreen(this);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(MELRADEXTrans);
            }
        }
        #region Constructors

        public CritiquesWindow()
        {
            InitializeComponent();
            // Subscribing must follow InitializeComponent, because btnClose is only created there.
            SubscribeToEvents();
        }

        private bool EventsSubscribed;

        //________________________________________________________________________________________________________________
        private void SubscribeToEvents()
        {
            // The guard keeps a repeated call from attaching every handler a second time, which
            // would make each event run its handler twice.
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            btnClose.Click += btnClose_Click;
            Activated += CritiquesWindow_Activated;
            Loaded += CritiquesWindow_Loaded;
        }

        #endregion
    }
}

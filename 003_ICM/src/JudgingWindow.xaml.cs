/*
 * Drives a WPF window for judging competition images; nearly all of the work is handed to the
 * ImageController passed in, which is also the window's DataContext. The constructor moves the
 * controller on by one image and then attaches the window's own event handlers once. On Loaded,
 * the left panel is collapsed unless judging is on, and the controller goes full screen or reloads
 * the current image. On Closing, changes are saved while judging. Command handlers enable
 * themselves only when a current competition and subgroup exist, then sort, resequence or award
 * the images of that subgroup.
 */
using static MELRADEXBaseSource;
using LandaRia;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VPEnumsLib;

namespace ICM
{
    /// <summary>
    /// Interaction logic for JudgingWindow.xaml
    /// </summary>
    public partial class JudgingWindow : Window
    {

        #region Constants and Data Members

        private const string ModuleName = "JudgingWindow";

        /// <summary>
        /// Set once in the constructor and never replaced. Only the CanExecute handlers and Closing
        /// test it for null; other handlers dereference it directly.
        /// </summary>
        ImageController m_ImageController;
        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached only once. A second `+=` would make
        /// Closing save twice and each key press be handled twice.
        /// </summary>
        private bool EventsSubscribed = false;
        #endregion

        #region Constructors

        public JudgingWindow(
            ImageController ImageController)
        {
            InitializeComponent();
            m_ImageController = ImageController;
            this.DataContext = ImageController;
            // Advances the controller by one image before the window is shown. Loaded later calls
            // AdvanceImage(0) or ViewFullScreen, so this step is not repeated there.
            m_ImageController.AdvanceImage(1);
            SubscribeToEvents();
        }
        private void JudgingWindow_Closing(
            object sender,
            System.ComponentModel.CancelEventArgs e)
        {
            const string strModName = ModuleName + ".JudgingWindow_Closing";

            // Starts at 0 so that MELRADEXExit in the finally block still gets a value when
            // MELRADEXEnter itself throws.
            int PerfLoggingID = 0;

            try
            {
                // The id returned here is passed to MELRADEXExit in finally, so the exit call runs
                // whether the save succeeds or throws.
                PerfLoggingID = cMELRADEX.MELRADEXEnter(strModName);

                // Save the judging window data before we lose it
                if (ICMGlobals.g_IsJudging && m_ImageController != null)
                {
                    m_ImageController.SaveChanges();
                }

            }
            catch (Exception ex)
            {
                // Exceptions are reported but not rethrown, and e.Cancel is left unchanged, so the
                // window still closes after a failed save.
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(PerfLoggingID);
            }
        }
        private void JudgingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            const string strModName = ModuleName + ".JudgingWindow_Loaded";

            int PerfLoggingID = 0;

            try
            {
                PerfLoggingID = cMELRADEX.MELRADEXEnter(strModName);

                // Outside judging, column 0 of gridMain is given zero width, hiding that panel. A
                // double-click on the vertical splitter can widen it again.
                if (!ICMGlobals.g_IsJudging)
                {
                    this.gridMain.ColumnDefinitions[0].Width = new GridLength(0);
                };

                // Either dual-monitor mode or a show style set to full screen sends the controller
                // to full screen. Otherwise the current image is reloaded in place.
                if (m_ImageController.IsDualMonitor ||
                    m_ImageController.ShowStyleItem.ShowStyle.ShowFullScreen)
                {
                    m_ImageController.ViewFullScreen();
                }
                else
                {
                    // Reload the current active image; a step of 0 stays on it
                    m_ImageController.AdvanceImage(0);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(PerfLoggingID);
            }
        }

        #endregion

        #region Private Methods

        private void JudgingWindow_KeyDown(Object sender, KeyEventArgs e)
        {

            bool isOK = false;
            // The controller decides what the key does and returns whether the window should
            // close. The isOK value it may set through ref is not read afterwards. Because this
            // handler is attached to PreviewKeyDown, it sees keys before the focused child control
            // does.
            bool CloseWindow = m_ImageController.Window_KeyDown(sender, e, ref isOK);
            if (CloseWindow)
            {
                this.Close();
            }
        }

        #endregion

        private void splitterVertical_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Expand the judging images panel to the width of the thumbnails plus 22, as
            // ThumbWinnersWidth gives it while judging
            this.gridMain.ColumnDefinitions[0].Width = new GridLength(m_ImageController.ThumbDisplaySize + 22);
        }

        #region Command Event Handlers

        private void CmdExit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
        private void CmdPriorSubgroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Change Prior Subgroup  
            m_ImageController.AdvanceSubgroup(-1);
        }
        private void cmdPriorSubgroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The same three-part check is used by most CanExecute handlers here. The command is
            // disabled unless a controller, a current competition and a current subgroup all
            // exist.
            e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null);

        }
        private void CmdNextSubgroup_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Change Next Subgroup
            m_ImageController.AdvanceSubgroup(1);
        }
        private void cmdNextSubgroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null);

        }
        private void CmdHelp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            m_ImageController.DisplayHelp();
        }
        private void cmdSortScores_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
              e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null);
        }
        private void cmdSortVotes_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Vote sorting is additionally allowed only when the competition flags contain the
            // member-voting bit or the public-voting bit. For example, with only AllowPublicVoting
            // set, the second AND is nonzero, so the command is enabled. With neither bit set,
            // both ANDs give 0 and it stays disabled.
            e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null && ((m_ImageController.CurCompetitionInfo.DBData.Flags & (int)VPEnumsLib.VPEnums.Competitions_Flags.AllowMemberVoting) != 0 || (m_ImageController.CurCompetitionInfo.DBData.Flags & (int)VPEnumsLib.VPEnums.Competitions_Flags.AllowPublicVoting) != 0));
        }
        private void CmdSortScores_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Sort the images in the current subgroup by score.
            if (e.Handled || m_ImageController.CurCompetitionInfo == null || m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
            {
                return;
            }
            // Marking the event handled stops the routed command from reaching other handlers for
            // the same command.
            e.Handled = true;

            // The chosen sort option is stored on the subgroup before the sort is run. Each sort
            // handler below follows the same order.
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.CurrentSortOption = VPEnums.ShowStyle_SortOptions.ByAscPlaceDescScore;
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.SortByAscAwardNumericDescScore();
        }
        private void CmdSortVotesAsc_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Sort the images in the current subgroup by votes asc.
            if (e.Handled || m_ImageController.CurCompetitionInfo == null || m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
            {
                return;
            }
            e.Handled = true;

            m_ImageController.CurCompetitionInfo.CurImageSubgroup.CurrentSortOption = VPEnums.ShowStyle_SortOptions.ByVotingAsc;
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.SortByVotesAsc();
        }
        private void CmdSortVotesDesc_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Sort the images in the current subgroup by votes desc.
            if (e.Handled || m_ImageController.CurCompetitionInfo == null || m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
            {
                return;
            }
            e.Handled = true;

            m_ImageController.CurCompetitionInfo.CurImageSubgroup.CurrentSortOption = VPEnums.ShowStyle_SortOptions.ByVotingDesc;
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.SortByVotesDesc();
        }
        private void cmdSortRandom_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null);
        }
        private void CmdSortRandom_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Sort the images in the current subgroup by shuffle random.
            if (e.Handled || m_ImageController.CurCompetitionInfo == null || m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
            {
                return;
            }
            e.Handled = true;

            m_ImageController.CurCompetitionInfo.CurImageSubgroup.CurrentSortOption = VPEnums.ShowStyle_SortOptions.Random;
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.SortByRandomForJudge(false);
        }
        private void cmdSaveSequence_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (m_ImageController != null && m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null);
        }
        private void CmdSaveSequence_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Save the current sort order, incrementing by 1 starting with 0
            if (e.Handled || m_ImageController.CurCompetitionInfo == null || m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
            {
                return;
            }
            e.Handled = true;

            // If the user declines this warning, nothing is changed.
            if (!ICMGlobals.g_WPFThemes.DisplayConfirm("Saving the current order of the images in the competition will permanently assign new sequence numbers to the images in this competition. The current sequence will become the 'random' sequence for these images and you will be unable to recover the original random sequence. " +
                Environment.NewLine + Environment.NewLine + "Do you want to alter the 'random' order of your images to match the current sequence of your thumbnails, including those with awards? ", null, null, WindowStartupLocation.CenterOwner
                , null, 400, true))
            {
                return;
            }

            // The prompt is prefilled with "0". A null or empty answer is treated as a
            // cancellation.
            string strStartSeq = ICMGlobals.g_WPFThemes.DisplayPrompt(@"
            Please enter the starting sequence number to be assigned. ", this, null, WindowStartupLocation.CenterOwner
            , null, 400, "0");
            if (String.IsNullOrEmpty(strStartSeq))
            {
                ICMGlobals.g_WPFThemes.DisplayAlert("Action cancelled by the user. ", null, null, WindowStartupLocation.CenterOwner
                    , null, 400);
                return;
            }
            int intStartSeq = 0;
            if (!Int32.TryParse(strStartSeq, out intStartSeq))
            {
                ICMGlobals.g_WPFThemes.DisplayAlert("Your starting sequence number is not numeric. ", null, null, WindowStartupLocation.CenterOwner
                    , null, 400);
                return;
            }
            // Valid starts run from 0 to MaxRandomSeq - 1000. For example, with MaxRandomSeq 5000,
            // 4000 is accepted and 4001 is rejected. If MaxRandomSeq is below 1000, the upper
            // bound is negative and every value, including 0, is rejected.
            if (intStartSeq < 0 || intStartSeq > m_ImageController.CurCompetitionInfo.DBData.MaxRandomSeq - 1000)
            {
                ICMGlobals.g_WPFThemes.DisplayAlert("Your starting sequence number is not valid. " +
                    String.Format("It must be from zero to {0}. ", m_ImageController.CurCompetitionInfo.DBData.MaxRandomSeq - 1000), null, null, WindowStartupLocation.CenterOwner
                    , null, 400);
                return;
            }

            // Runs only after confirmation, a non-empty answer, a numeric parse and the range
            // check have all passed.
            m_ImageController.CurCompetitionInfo.CurImageSubgroup.SaveCurrentSequence(intStartSeq);

        }
        private void CmdAwards_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Update the awards on the active image
            if (e.Handled ||
                m_ImageController.CurCompetitionInfo == null ||
                m_ImageController.CurCompetitionInfo.CurImageSubgroup == null ||
                m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo == null ||
                m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType != ICM.ImageInfo.ImageInfoTypes.Image)
            {
                // Awards apply only when the active item is of type Image. Any other
                // ImageInfoType, or any missing link in the chain, leaves the command unhandled.
                return;
            }
            e.Handled = true;

            ImageInfo ImageInfo = m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo;

            AwardSelectWindow dlgAwardSelect = new AwardSelectWindow(ImageInfo);
            // On a single monitor with an open show window, the dialog is owned by that show
            // window. Otherwise it is owned by the window containing this one.
            if (!m_ImageController.IsDualMonitor && m_ImageController.ShowWindow != null)
            {
                dlgAwardSelect.Owner = m_ImageController.ShowWindow;
            }
            else
            {
                dlgAwardSelect.Owner = Window.GetWindow(this);
            }
            // ShowDialog blocks until the award dialog closes, so the flags read below reflect the
            // user's final choice.
            dlgAwardSelect.ShowDialog();

            // SelectNextImage takes precedence over AwardsChanged. When it is set, only the thumbs
            // are repopulated, with no resort. The work is queued through the thumbs dispatcher
            // with BeginInvoke, so it runs after this handler returns, using the captured
            // ImageInfo.
            if (dlgAwardSelect.SelectNextImage)
            {
                // Hidden images stay in place and need to be reloaded but not resorted.
                ImageInfo.CompetitionInfo.ImageController.ThumbsDispatcher.BeginInvoke(new Action(() =>
                {
                    ImageInfo.ImageSubgroup.PopulateJudingThumbs(false);
                }));
            }
            else if (dlgAwardSelect.AwardsChanged)
            {
                // Update the display of All the images that are selected.
                foreach (ImageInfo CurImageInfo in ImageInfo.ImageSubgroup.SelectedImages())
                {
                    CurImageInfo.ResetAwardsGranted();
                }
                // Re-sort the images and re-load the thumbs.
                m_ImageController.CurCompetitionInfo.CurImageSubgroup.SortImagesAndLoadThumbnails(false);
            }
        }
        private void cmdAwards_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Mirrors the guard in CmdAwards_Executed, so the command is disabled exactly when
            // that handler would return early.
            e.CanExecute = (m_ImageController != null && 
                            m_ImageController.CurCompetitionInfo != null && 
                            m_ImageController.CurCompetitionInfo.CurImageSubgroup != null && 
                            m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null && 
                            m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image);
        }

        private void CommandUnhide_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Unhide All images in the current competition.

            const string strModName = ModuleName + ".CommandUnhide_Executed";

            // Set performance profiling
            int PerfLoggingID = 0;
            // A missing competition returns before the try block, so no MELRADEXEnter/MELRADEXExit
            // pair is recorded for that case.
            if (m_ImageController.CurCompetitionInfo == null)
            {
                return;
            }

            try
            {
                PerfLoggingID = cMELRADEX.MELRADEXEnter(strModName);

                // Hidden, disqualified and excluded images are shown from now on, so they can be
                // unhidden or restored; passing true rebuilds the thumbs keeping the selections.
                // CurImageSubgroup is not checked here, so a null subgroup throws and is caught
                // below.
                m_ImageController.ShowHiddenAndDisqualified = true;
                m_ImageController.CurCompetitionInfo.CurImageSubgroup.PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(PerfLoggingID);
            }
        }
        #endregion Command Event Handlers

        /// <summary>
        /// Called only from the constructor. Loaded and Closing are attached here rather than in
        /// XAML, and the flag keeps any repeat call from doubling them.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (this.EventsSubscribed)
            {
                return;
            }
            this.EventsSubscribed = true;

            this.Closing += new System.ComponentModel.CancelEventHandler(JudgingWindow_Closing);
            this.Loaded += new RoutedEventHandler(this.JudgingWindow_Loaded);
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.JudgingWindow_KeyDown);

            // The splitter handler widens column 0 to the thumbnail size plus 22. This restores
            // the panel that Loaded hides when judging is off.
            this.splitterVertical.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.splitterVertical_MouseDoubleClick);
        }
    }
}

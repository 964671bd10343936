/*
 * Presents one image as a thumbnail card bound to an ImageInfo, and turns clicks, double clicks,
 * key presses and drag events on the card into actions on that image and its ImageSubgroup. Most
 * actions first make this image the subgroup's active one through ActiveImageInfoSelect. They then
 * act either on this image or on the subgroup's current selection. The follow-up work
 * (repopulating thumbs, renumbering, or opening the full-screen view) is queued with BeginInvoke,
 * so it runs after the handler returns. The ImageInfo getter also links the ImageInfo back to this
 * control through ThumbnailControl. The traced methods pair MELRADEXEnter with MELRADEXExit and
 * report exceptions without rethrowing, except Thumbnail_Loaded, which rethrows.
 */
namespace ICM
{
    #region Using Directives

    using Telerik.Windows.Controls.GridView;
    using Telerik.Windows.Controls.GridView.Export;
    using Telerik.Windows.Controls.Input;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    #endregion Using Directives


    //====================================================================================================================
    /// <summary>
    /// Interaction logic for Image Thumbnail display
    /// </summary>
    public partial class Thumbnail : UserControl
    {
        #region Private Properties

        private const string ModuleName = "Thumbnail";

        #endregion Private Properties

        #region Public Properties

        // The property for the bound image
        public static readonly DependencyProperty ImageInfoProperty;

        //________________________________________________________________________________________________________________
        public ImageInfo ImageInfo
        {
            // Returns null when nothing has been assigned. The first read that finds
            // ThumbnailControl null points it at this control, and a later thumbnail reading the
            // same ImageInfo leaves an existing link in place.
            get
            {
                ImageInfo _ImageInfo = (ImageInfo)GetValue(ImageInfoProperty);
                // Ensure linkage back to this objecxt from the image info
                if (_ImageInfo != null)
                {
                    if (_ImageInfo.ThumbnailControl == null)
                    {
                        _ImageInfo.ThumbnailControl = this;
                    }
                }
                return _ImageInfo;
            }
            set
            {
                // Assigning through this wrapper also makes the ImageInfo the DataContext for the
                // card's bindings. WPF bindings and styles that target ImageInfoProperty call
                // SetValue directly and skip this wrapper, so DataContext follows only assignments
                // made through the property.
                SetValue(ImageInfoProperty, value);
                this.DataContext = value;
            }
        }

        #endregion Public Properties

        //================================================================================================================
        static Thumbnail()
        {
            // AppInit runs before the registration, so the application globals are initialized the
            // first time this type is touched.
            ICMGlobals.AppInit();
            try
            {
                ImageInfoProperty = DependencyProperty.Register("ImageInfo", typeof(ImageInfo), typeof(FrameworkElement));
            }
            catch (Exception ex)
            {
                // Avoid Hot Reload AccessViolationException: conflicting static initialization
            }
        }

        //________________________________________________________________________________________________________________
        public Thumbnail()
        {
            // AppInit is called again for each instance. SubscribeToEvents must follow
            // InitializeComponent, because btnHide, numScore and the other named elements are
            // created there.
            ICMGlobals.AppInit();
            this.InitializeComponent();
            SubscribeToEvents();
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // ex. Highlight gallery page if needed
            borderDropLeft.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            // ex. Unhighlight gallery page if needed
            borderDropLeft.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // ex. Unhighlight gallery page if needed
            borderDropLeft.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_MouseEnter(object sender, MouseEventArgs e)
        {
            //do a flag to trigger this thumbnails IsUnderMouse property to reveal the controls
            ImageInfo.IsUnderMouse = true;
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_MouseLeave(object sender, MouseEventArgs e)
        {
            //do a flag to trigger this thumbnails IsUnderMouse property to hide the controls
            ImageInfo.IsUnderMouse = false;
        }

        //________________________________________________________________________________________________________________
        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // The clicked image is made active before the selection is read, so the loop below
                // works on the selection as it stands after that call.
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo);
                // The loop runs over a snapshot copy of SelectedImages, so changes to the
                // selection made while IsHidden is being set do not disturb the enumeration.
                foreach (ImageInfo _ImageInfo in new List<ImageInfo>(ImageInfo.ImageSubgroup.SelectedImages()))
                {
                    // Images holding at least one award are skipped and stay visible; e.g. of
                    // three selected images where one has an award, only two become hidden.
                    if (_ImageInfo.AwardsGranted.Count == 0)
                    {
                        _ImageInfo.IsHidden = true;
                    }
                }
                // if hidden images are not shown, populate the thumbs and page data to show new changes
                if (!ImageInfo.CompetitionInfo.ImageController.ShowHiddenAndDisqualified)
                {
                    // The rebuild is queued on ThumbsDispatcher and runs after this handler has
                    // returned and its trace has exited.
                    ImageInfo.CompetitionInfo.ImageController.ThumbsDispatcher.BeginInvoke(() =>
                    {
                        ImageInfo.ImageSubgroup.PopulateJudingThumbs(false);
                    });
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
        private void btnUnhide_Click(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // Make this image active first, as in the hide handler.
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo);
                // Unlike hiding, unhiding applies to every selected image, whatever awards it
                // holds.
                foreach (ImageInfo _ImageInfo in new List<ImageInfo>(ImageInfo.ImageSubgroup.SelectedImages()))
                {
                    _ImageInfo.IsHidden = false;
                }

                // Renumbering is queued whether or not hidden images are displayed; the thumbs are
                // not repopulated here.
                ImageInfo.CompetitionInfo.ImageController.ThumbsDispatcher.BeginInvoke(() =>
                {
                    ImageInfo.ImageSubgroup.ComputeImageDisplayNumbers();
                });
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
        private void btnFullScreen_Click(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // Passes true as the second argument, unlike the hide, unhide, awards and
                // critiques handlers. The full-screen view is then queued on the main window's
                // dispatcher rather than on ThumbsDispatcher, so it opens only after this handler
                // returns.
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo, true);
                // Queue to dispatcher
                ICMGlobals.g_MainWindow.Dispatcher.BeginInvoke(() =>
                {
                    ImageInfo.CompetitionInfo.ImageController.ViewFullScreen();
                });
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
        private void btnAwards_Click(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.btnAwards_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo);
                // The dialog is owned by the window that hosts this thumbnail, and ShowDialog
                // blocks until the user closes it.
                AwardSelectWindow _AwardSelectWindow = new AwardSelectWindow(ImageInfo)
                {
                    Owner = Window.GetWindow(this)
                };
                _AwardSelectWindow.ShowDialog();
                // SelectNextImage takes precedence over AwardsChanged. When it is set, the thumbs
                // are repopulated asynchronously and FixImageSequencePositions is skipped. When
                // neither flag is set, nothing is refreshed.
                if (_AwardSelectWindow.SelectNextImage)
                {
                    ImageInfo.CompetitionInfo.ImageController.ThumbsDispatcher.BeginInvoke(() =>
                    {
                        ImageInfo.ImageSubgroup.PopulateJudingThumbs(false);
                    });
                }
                else if (_AwardSelectWindow.AwardsChanged)
                {
                    ImageInfo.ImageSubgroup.FixImageSequencePositions(true);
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
        private void numScore_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only while the score box is visible and holds keyboard focus.
            if (numScore.Visibility == Visibility.Visible)
            {
                if (numScore.IsKeyboardFocusWithin)
                {
                    // Digits from either the top row or the keypad, the period, and the Up and
                    // Down arrows return at once and leave editing to the control itself.
                    if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 || e.Key == Key.OemPeriod || e.Key == Key.Up || e.Key == Key.Down)
                    {
                        return;
                    }

                    // Any other key, such as Enter or Tab, commits the typed text. The text is
                    // parsed with the current culture and copied to Value only if it lies within
                    // Minimum and Maximum inclusive. For example, with a range of 0 to 10, a typed
                    // 8.5 becomes the value, while 12 or unparsable text leaves Value unchanged.
                    double iScore = 0;
                    if (double.TryParse(numScore.ContentText, out iScore))
                    {
                        if (iScore >= numScore.Minimum && iScore <= numScore.Maximum)
                        {
                            numScore.Value = iScore;
                        }
                    }
                }
            }
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // Double-clicking the card does the same as btnFullScreen: it activates the image
                // with true and queues the full-screen view on the main window's dispatcher.
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo, true);
                // Queue to dispatcher
                ICMGlobals.g_MainWindow.Dispatcher.BeginInvoke(() =>
                {
                    ImageInfo.CompetitionInfo.ImageController.ViewFullScreen();
                });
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
        private void btnCritiques_Click(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // This image is made active before the controller's DisplayCritiques runs, and
                // that call receives no image argument.
                ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo);
                ImageInfo.CompetitionInfo.ImageController.DisplayCritiques();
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
        private bool EventsSubscribed;

        //________________________________________________________________________________________________________________
        private void SubscribeToEvents()
        {
            // The guard attaches each handler only once, however many times this method is called.
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            DragEnter += Thumbnail_DragEnter;
            DragLeave += Thumbnail_DragLeave;
            Drop += Thumbnail_Drop;
            MouseEnter += Thumbnail_MouseEnter;
            MouseLeave += Thumbnail_MouseLeave;
            btnHide.Click += btnHide_Click;
            btnUnhide.Click += btnUnhide_Click;
            btnFullScreen.Click += btnFullScreen_Click;
            btnAwards.Click += btnAwards_Click;
            numScore.KeyDown += numScore_KeyDown;
            MouseDoubleClick += Thumbnail_MouseDoubleClick;
            btnCritiques.Click += btnCritiques_Click;
        }

        // _______________________________________________________________________________________________________________
        // FocusOnScore
        // _______________________________________________________________________________________________________________
        public void FocusOnScore()
        {
            int MELRADEXTrans = 0;
            try
            {
                // Public entry for callers that want the score box focused; it does nothing while
                // the box is not visible.
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);

                // Give focus to score
                if (numScore.Visibility == Visibility.Visible)
                {
                    numScore.Focus();
                }
            }
            catch (Exception ex)
            {
                // Errors here are attached and swallowed, so a failed focus attempt never reaches
                // the caller.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(MELRADEXTrans);
            }
        }

        //________________________________________________________________________________________________________________
        private void Thumbnail_Loaded(object sender, RoutedEventArgs e)
        {
            int MELRADEXTrans = 0;
            try
            {
                MELRADEXTrans = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.MELRADEXEnterExitTraceMethodNameCalls);
                // Reading the property runs the ImageInfo getter, which links the ImageInfo back
                // to this control through ThumbnailControl if no link exists yet; the local is not
                // used further.
                ImageInfo _ImageInfo = ImageInfo;
            }
            catch (Exception ex)
            {
                // Unlike the click handlers, an error here is attached and then rethrown to the
                // caller.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(MELRADEXTrans);
            }
        }
    }
}

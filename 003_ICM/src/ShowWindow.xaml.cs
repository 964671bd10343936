/*
 * Runs a slideshow window over an ImageController, which is both the DataContext and the source of
 * the PropertyChanged notices that drive the window. A new active image queues NewImageLoaded,
 * which chooses and installs the slide transition, then starts the caption fade. A proposed image
 * stops the fade, and an end-of-slide notice starts it again. Keys go first to the numeric score
 * box, then to the controller's Window_KeyDown, whose results close the window, restart the fade
 * or pause it. The controller must be set through the m_ImageController property so its handler is
 * attached, and Closing saves through it before detaching it.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LandaRia;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls.TransitionControl;
using Telerik.Windows.Controls.TransitionEffects;
using System.Windows.Controls.Primitives;
using VPEnumsLib;

namespace ICM
{
/// <summary>
/// Interaction logic for ShowWindow.xaml
/// </summary>
public partial class ShowWindow
{
    private const string ModuleName = nameof(ShowWindow);

    /// <summary>
    /// Assign only through m_ImageController so the PropertyChanged handler moves with the value;
    /// writing this field directly would leave the old controller's handler attached.
    /// </summary>
    private ImageController _m_ImageController;
    private ImageController m_ImageController
    {
        get
        {
            return _m_ImageController;
        }

        // Synchronized locks on this window while the setter runs, so two assignments cannot
        // interleave the detach and attach steps; the getter takes no lock.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        set
        {
            // Detaching the old controller first stops a replaced or cleared controller from still
            // calling into this window; assigning null, as Closing does, only detaches.
            if (_m_ImageController != null)
            {
                _m_ImageController.PropertyChanged -= m_ImageController_PropertyChanged;
            }

            _m_ImageController = value;
            if (value != null)
            {
                _m_ImageController.PropertyChanged += m_ImageController_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// Taken from the window resources in the constructor and reused for every caption. Its first
    /// child is a keyframe animation whose frames 1 to 4 are retimed before each start.
    /// </summary>
    private Storyboard m_CaptionOpacityStoryboard;
    /// <summary>
    /// True only between a Begin in StartCaptionAnimation and the next StopCaptionAnimation; the
    /// Space pause and resume and the ProposedImageInfo stop both check it.
    /// </summary>
    private bool m_CaptionAnimationStarted = false;
    /// <summary>
    /// When true, Loaded advances the controller by one image.
    /// </summary>
    private bool m_AdvanceOnLoad = true;

    public ShowWindow(ImageController ImageController, bool AdvanceOnLoad)
    {
        InitializeComponent();
        // The controller goes through the property before anything else uses it, so its handler is
        // attached; it is read right below, so a null controller throws here.
        this.m_ImageController = ImageController;
        DataContext = ImageController;
        m_AdvanceOnLoad = AdvanceOnLoad;

        m_CaptionOpacityStoryboard = (Storyboard)Resources["CaptionOpacityStoryboard"];

        // When the caption may not overlay the image, or critiques are shown, the caption gets a
        // grid row of its own. With DisplayCaptionFooterOutsideImage set in Option1, row 0 sizes
        // to its content and the image panel moves to the star-sized row 1; otherwise the caption
        // area itself moves to row 1. The JudgingButtonsVisibility handler repeats this layout.
        if (m_ImageController.ShowStyleItem.AllowTitleToOverlayImage == false
            || m_ImageController.ShowStyleItem.DisplayCritiques == true)
        {
            if ((m_ImageController.ShowStyleItem.ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayCaptionFooterOutsideImage) != 0)
            {
                // Adjust layout to Fill main portion of X/Y Grid
                gridWindow.RowDefinitions[0].Height = GridLength.Auto;
                gridWindow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(panelTransition, 1);
            }
            else
            {
                Grid.SetRow(panelCaptionArea, 1);
            }

            lblNonTitleArea.Visibility = Visibility.Collapsed;
            
        }

        // Runs after the controller is set, since handlers such as Loaded use it at once.
        SubscribeToEvents();
    }

    private void ShowWindow_Closing(object sender, CancelEventArgs e)
    {
        int procId = 0;
        const string doing = "ShowWindow.ShowWindow_Closing";
        try
        {
            // MELRADEXEnter returns an id that the finally block passes to MELRADEXExit, whether
            // or not a step throws.
            procId     = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(doing);

            // Give Image Controller a chance to persist any changes
            m_ImageController.SaveChanges();

            // Stop the caption animation
            StopCaptionAnimation();
            // The fade is stopped before this line, while the storyboard is still referenced.
            // Clearing the controller through its setter detaches PropertyChanged, and any
            // StartCaptionAnimation or NewImageLoaded still queued on the Dispatcher then returns
            // at its null check.
            this.m_CaptionOpacityStoryboard =null;
            m_ImageController = null;
        }
        catch (Exception ex)
        {
            // Errors go to DebugNotify and are not rethrown; e.Cancel is never set, so the close
            // goes ahead.
            var withBlock = ICMGlobals.g_WPFThemes;
            withBlock.DebugNotify(ex, this, "./WindowsForms/ShowWindow/winShow_Closing", "#Main");
        }

        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(procId);
        }
    }

    private void ShowWindow_Loaded(object sender, RoutedEventArgs e)
    {
        int procId = 0;
        const string doing = "ShowWindow.ShowWindow_Loaded";
        try
        {
            procId     = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(doing);

            ICMGlobals.g_WPFThemes.SetWindowToTheme(this);

            // An EaseInOut cubic curve makes each slide transition start and end slowly.
            var ease = new CubicEase();
            ease.EasingMode = EasingMode.EaseInOut;
            panelTransition.Easing = ease;

            // Set by the constructor's AdvanceOnLoad argument.
            if (m_AdvanceOnLoad)
            {
                m_ImageController.AdvanceImage(1);
            }
        }
        catch (Exception ex)
        {
            var withBlock = ICMGlobals.g_WPFThemes;
            withBlock.DebugNotify(ex, this, "./WindowsForms/ShowWindow/winShow_Closing", "#Main");
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(procId);
        }
    }
    private void StopCaptionAnimation()
    {
        // Does nothing unless a fade was begun, so StartCaptionAnimation can call it before every
        // Begin and on every non-image entry.
        if (m_CaptionAnimationStarted == true)
        {
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StopCaptionAnimation");
            }
            // Stop halts the controllable clocks on panelCaption and Remove detaches them, so the
            // next Begin applies fresh clocks.
            m_CaptionOpacityStoryboard.Stop();
            m_CaptionOpacityStoryboard.Remove(panelCaption);
            m_CaptionAnimationStarted = false;
        }
    }
    internal void StartCaptionAnimation()
    {
        // Returns when Closing has already cleared the controller, since calls queued on the
        // Dispatcher can still arrive after it.
        if (m_ImageController == null)
        {
            return;
        }
        // The fade runs only when the proposed entry is of type Image. For any other type, or when
        // a link in the chain is null, the else branch logs which check failed and stops any
        // running fade.
        if (m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null 
            && m_ImageController.CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
        {
            // Stop first so a restart never stacks a second clock on panelCaption. The fade then
            // always restarts from the start, with the key times the controller gives now: the
            // fade-in ends with the slide transition, the caption stays for the style's
            // ImageTitleDuration (a pinned caption for a day) and then fades out.
            StopCaptionAnimation();
            // Frame 0 keeps its XAML time. Frames 1 to 4 read the controller's times on every
            // start, so a new show-style timing takes effect on the next caption.
            var KeyFrames = ((DoubleAnimationUsingKeyFrames)m_CaptionOpacityStoryboard.Children[0]).KeyFrames;
            KeyFrames[1].KeyTime = m_ImageController.CaptionOpacityStart;
            KeyFrames[2].KeyTime = m_ImageController.CaptionOpacityStartEnd;
            KeyFrames[3].KeyTime = m_ImageController.CaptionOpacityDuration;
            KeyFrames[4].KeyTime = m_ImageController.CaptionOpacityEnd;
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StartCaptionAnimation Starting caption/footer storyboard.");
            }

            // Passing true makes the run controllable, which Stop, Remove, Pause and Resume
            // through panelCaption all need.
            m_CaptionOpacityStoryboard.Begin(panelCaption, true);
            m_CaptionAnimationStarted = true;
        }
        else
        {
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                if (m_ImageController.CurCompetitionInfo == null)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StartCaptionAnimation m_ImageController.CurCompetitionInfo Is Nothing");
                }
                else if (m_ImageController.CurCompetitionInfo.CurImageSubgroup == null)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StartCaptionAnimation CurImageSubgroup Is Nothing");
                }
                else if (m_ImageController.CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo == null)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StartCaptionAnimation ProposedImageInfo Is Nothing");
                }
                else
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("ShowWindow.StartCaptionAnimation ImageInfoType=" + m_ImageController.CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo.ImageInfoType.ToString());
                }
            }
            StopCaptionAnimation();
        }
    }

    #region "Image Transitions"
    /// <summary>
    /// Built on the first random pick and kept for the window's lifetime, so the same order of
    /// transitions 1 to 10 repeats in a cycle.
    /// </summary>
    private List<VPEnums.ShowStyle_TransitionTypes> NewImageLoaded_RandomTransList = null;
    private int NewImageLoaded_IdxRandomTrans = 0;
    /// <summary>
    /// Starts as Random, a value TransType can no longer hold when it is compared below, so the
    /// first call always installs a transition.
    /// </summary>
    private VPEnums.ShowStyle_TransitionTypes NewImageLoaded_LastTransType = VPEnums.ShowStyle_TransitionTypes.Random;
    /// <summary>
    /// Queued through the Dispatcher after ActiveImageInfo or JudgingButtonsVisibility changes. It
    /// picks the transition type, sets the duration, builds a new transition object only when the
    /// type changed, then starts the caption fade and focuses the score box if it is shown.
    /// </summary>
    private void NewImageLoaded(bool StartAnimationNow = true)
    {
        if (m_ImageController == null)
        {
            return;
        }
        var TransType = (VPEnums.ShowStyle_TransitionTypes)m_ImageController.ShowStyleItem.ShowStyle.DefaultTransition;
        if (TransType == VPEnums.ShowStyle_TransitionTypes.Random)
        {
            // Random Transitions
            if (NewImageLoaded_RandomTransList == null)
            {
                // Draws without replacement: each pick is removed from tempList, so each of the
                // ten values lands in the list exactly once.
                var tempList = new List<VPEnums.ShowStyle_TransitionTypes>(10);
                for (int TransitionNum = 1; TransitionNum <= 10; TransitionNum++)
                {
                    tempList.Add((VPEnums.ShowStyle_TransitionTypes)TransitionNum);
                }
                NewImageLoaded_RandomTransList = new List<VPEnums.ShowStyle_TransitionTypes>(tempList.Count);
                var rand = new Random();
                do
                {
                    int Pick = rand.Next(0, tempList.Count - 1);
                    NewImageLoaded_RandomTransList.Add(tempList[Pick]);
                    tempList.RemoveAt(Pick);
                }
                while (tempList.Count > 0);
            }

            // Example: after the tenth image the index reaches 10, equals Count and wraps to 0, so
            // the eleventh image reuses the first transition.
            TransType = NewImageLoaded_RandomTransList[NewImageLoaded_IdxRandomTrans];
            NewImageLoaded_IdxRandomTrans++;
            if (NewImageLoaded_IdxRandomTrans >= NewImageLoaded_RandomTransList.Count)
            {
                NewImageLoaded_IdxRandomTrans = 0;
            }
        }

        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
        {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"ShowWindow.NewImageLoaded TransType={TransType}");
        }
        // Set on every call before the switch, so a DefaultTransTime of 2 gives a two-second
        // transition even when the transition object is kept.
        panelTransition.Duration = TimeSpan.FromSeconds(m_ImageController.ShowStyleItem.ShowStyle.DefaultTransTime);

        // When the type repeats, the switch is skipped and the existing transition object is
        // reused instead of building a new one for each image.
        if (TransType != NewImageLoaded_LastTransType)
        {
            NewImageLoaded_LastTransType = TransType;
            switch (TransType)
            {
                case VPEnums.ShowStyle_TransitionTypes.CrossFade:
                    panelTransition.Transition = new FadeTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.FlipWarp:
                    panelTransition.Transition = new FlipWarpTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.LayoutClip:
                    var LayoutClip = new LayoutClipTransition();
                    LayoutClip.Orientation = Orientation.Horizontal;
                    panelTransition.Transition = LayoutClip;
                    break;
                case VPEnums.ShowStyle_TransitionTypes.LinearFade:
                    panelTransition.Transition = new LinearFadeTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.MappedLight:
                    panelTransition.Transition = new MappedLightTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.MotionBlurredZoom:
                    panelTransition.Transition = new MotionBlurredZoomTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.PerspectiveRotation:
                    panelTransition.Transition = new PerspectiveRotationTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.Pixelate:
                    panelTransition.Transition = new PixelateTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.Roll:
                    panelTransition.Transition = new RollTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.SlideAndZoom:
                    panelTransition.Transition = new SlideAndZoomTransition();
                    break;
                case VPEnums.ShowStyle_TransitionTypes.Wave:
                    panelTransition.Transition = new WaveTransition();
                    break;

                // Any other type gets a FadeTransition of zero duration, so the new image replaces
                // the old one at once.
                default:
                    panelTransition.Duration = TimeSpan.Zero;
                    panelTransition.Transition = new FadeTransition();
                    break;
            }
        }

        if (StartAnimationNow == true)
        {
            StartCaptionAnimation();
        }

        // The score box gets focus with each new image, so typed digits land in it without a
        // click.
        if (numScore.Visibility == Visibility.Visible)
        {
            numScore.Focus();
        }
    }

    #endregion

    #region "Event Handling"


    private void ShowWindow_KeyDown(object sender, KeyEventArgs e)
    {
        #region "Numeric Score field handling"

        // While the score box has focus, digits and arrow keys return here so the box handles them
        // and the controller never sees them. Any other key commits the typed text first: with
        // Minimum 1 and Maximum 10, text 7 becomes Value 7 and the key goes on to the controller,
        // while 12 or unparsable text moves focus to btnNext and drops the key.
        if (numScore.Visibility == Visibility.Visible && numScore.IsKeyboardFocusWithin == true)
        {
            // ignore key presses 0-9 and up/down arrow keys
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || e.Key == Key.Up || e.Key == Key.Down)
            {
                return;
            }

            // Let the decimal key through if allowed for this comp
            if (e.Key == Key.OemPeriod && m_ImageController.CurCompetitionInfo.CompetitionType.ScoreDecimals != 0)
            {
                return;
            }

            // Get rid of the numeric field terrible keyboard logic
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"ShowWindow_KeyDown in numScore Key={e.Key}");
            }

            double numValue = 0;
            if (double.TryParse(numScore.ContentText, out numValue) == true)
            {
                // set field to entered value that is in range
                if (numValue >= numScore.Minimum && numValue <= numScore.Maximum)
                {
                    numScore.Value = numValue;
                }
                else
                {
                    // just toggle back to Advance buttons
                    btnNext.Focus();
                    return;
                }
            }
            else
            {
                // just toggle back to Advance buttons
                btnNext.Focus();
                return;
            }
        }

        #endregion

        var CloseWindow = false;
        // A true return closes this window. CloseWindow, set through the ref argument, does not
        // close anything; below, it restarts the caption fade.
        if (m_ImageController.Window_KeyDown(sender, e, ref CloseWindow) == true)
        {
            Close();
            return;
        }

        // When the controller handled Space, the fade follows PauseTimer: paused while the timer
        // is paused, resumed otherwise. This acts only on a running fade, since Pause and Resume
        // need the controllable Begin.
        if (e.Handled == true && e.Key == Key.Space)
        {
            // Pausing/Resuming takes preceedence over animations
            if (m_CaptionAnimationStarted == true)
            {
                if (m_ImageController.PauseTimer == true)
                {
                    m_CaptionOpacityStoryboard.Pause(panelCaption);
                }
                else
                {
                    m_CaptionOpacityStoryboard.Resume(panelCaption);
                }
            }
        }
        if (CloseWindow == true)
        {
            StartCaptionAnimation();
        }
    }

    private void m_ImageController_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Send priority runs ahead of Normal work already queued, so the fade stops before a
            // pending NewImageLoaded or StartCaptionAnimation.
            case "ProposedImageInfo":
                {
                    // Start it after all of the bindings pass
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"m_ImageController_PropertyChanged PropertyName={e.PropertyName}");
                    }
                    if (m_CaptionAnimationStarted == true)
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => StopCaptionAnimation()));
                    }

                    break;
                }

            case "ActiveImageInfo":
                {
                    // Start it after all of the bindings pass
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"m_ImageController_PropertyChanged PropertyName={e.PropertyName}");
                    }
                    // Queued rather than called inline, so it runs after this PropertyChanged
                    // notice returns.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action (() => NewImageLoaded()));

                    break;
                }

            case "EndSlide":
                {
                    // Start it after all of the bindings pass
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"m_ImageController_PropertyChanged PropertyName={e.PropertyName}");
                    }
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action (() => StartCaptionAnimation()));

                    break;
                }

            case "JudgingButtonsVisibility":
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive == true)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"m_ImageController_PropertyChanged PropertyName={e.PropertyName}");
                    }
                    // In full single-screen judging, the caption row layout from the constructor
                    // is applied whatever the overlay setting. Otherwise it is applied only when
                    // the title may not overlay the image.
                    if (m_ImageController.IsFullSingleScreenJudging == true)
                    {
                        if ((m_ImageController.ShowStyleItem.ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayCaptionFooterOutsideImage) != 0)
                        {
                            // Adjust layout to Fill main portion of X/Y Grid
                            gridWindow.RowDefinitions[0].Height = GridLength.Auto;
                            gridWindow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                            Grid.SetRow(panelTransition, 1);
                        }
                        else
                        {
                            Grid.SetRow(panelCaptionArea, 1);
                        }
                        lblNonTitleArea.Visibility = Visibility.Collapsed;
                        // The text width shrinks by 80 for the image counter and 80 for the timer
                        // when shown: 780 with neither, 700 with one, 620 with both.
                        txtCaptionText.Width = 780;

                        // Account for our width in grid
                        if (m_ImageController.ShowStyleItem.DisplayImageCounter == true)
                        {
                            txtCaptionText.Width -= 80;
                        }
                        if (m_ImageController.ShowStyleItem.DisplayTimer == true)
                        {
                            txtCaptionText.Width -= 80;
                        }
                    }
                    else if (m_ImageController.ShowStyleItem.AllowTitleToOverlayImage == false)
                    {
                        if ((m_ImageController.ShowStyleItem.ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayCaptionFooterOutsideImage) != 0)
                        {
                            // Adjust layout to Fill main portion of X/Y Grid
                            gridWindow.RowDefinitions[0].Height = GridLength.Auto;
                            gridWindow.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                            Grid.SetRow(panelTransition, 1);
                        }
                        else
                        {
                            Grid.SetRow(panelCaptionArea, 1);
                        }
                        lblNonTitleArea.Visibility = Visibility.Collapsed;
                    }

                    // Start it after all of the bindings pass
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => NewImageLoaded()));

                    break;
                }
        }
    }

    private void winShow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        int procId = 0;
        const string doing = "ShowWindow.winShow_MouseDoubleClick";
        try
        {
            procId     = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(doing);

            // Double-clicks already handled by a child control are left alone.
            if (e.Handled == false)
            {
                // A double-click toggles full screen only during full single-screen judging and
                // only on an Image entry.
                if (m_ImageController.IsFullSingleScreenJudging == true)
                {
                    if (m_ImageController.CurCompetitionInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null && m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                    {
                        // A negative Y means the click lies above panelCaptionDock, a Y past its
                        // height below it (captions at top). Double-clicks on the caption bar
                        // itself do not toggle full screen.
                        if (panelCaptionDock.Visibility == Visibility.Hidden || e.GetPosition(panelCaptionDock).Y < 0 || e.GetPosition(panelCaptionDock).Y > panelCaptionDock.ActualHeight)
                        {
                            // Not over the caption bar
                            m_ImageController.ToggleFullScreen();
                            // Marking the event handled stops parent handlers from acting on the
                            // same double-click.
                            e.Handled = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            var withBlock = ICMGlobals.g_WPFThemes;
            withBlock.DebugNotify(ex, this, "./WindowsForms/ShowWindow/winShow_MouseDoubleClick", "#Main");
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(procId);
        }
    }

    private void btnAwards_Click(object sender, RoutedEventArgs e)
    {
        int procId = 0;
        const string doing = "ShowWindow.btnAwards_Click";
        try
        {
            procId     = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(doing);

            // Kept before the dialog opens, so the follow-up below works on the image the dialog
            // was opened for, even if the dialog changes the active image.
            var curImageInfo = m_ImageController.CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo;

            var winSelectAward = new AwardSelectWindow(curImageInfo); ;
            // In dual-monitor mode with a thumbnail window, that window owns the dialog so it
            // stays above it; otherwise the window holding this one is the owner.
            if (m_ImageController.IsDualMonitor && m_ImageController.ThumbnailWindow != null)
            {
                winSelectAward.Owner = m_ImageController.ThumbnailWindow;
            }
            else
            {
                winSelectAward.Owner = Window.GetWindow(this);
            }

            // ShowDialog blocks until the dialog closes, so SelectNextImage and AwardsChanged are
            // final when read below.
            winSelectAward.ShowDialog();

            if (winSelectAward.SelectNextImage == true)
            {
                // The AwardSelect Window handled changing Active image, just repopulate thumbs to
                // reflect new image and update non-bound captions and score
                curImageInfo.ImageSubgroup.PopulateJudingThumbs(true);
            }
            else if (winSelectAward.AwardsChanged == true)
            {
                // Update cascaded award info and repopulate thumbs to reflect possible
                // changes of awards by others.
                curImageInfo.ResetAwardsGranted();
                curImageInfo.ImageSubgroup.PopulateJudingThumbs(true);
            }
        }
        catch (Exception ex)
        {
            var withBlock = ICMGlobals.g_WPFThemes;
            withBlock.DebugNotify(ex, this, "./WindowsForms/ShowWindow/winShow_Closing", "#Main");
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(procId);
        }
    }

    private void btnPrior_Click(object sender, RoutedEventArgs e)
    {
        // -1 steps back one image; btnNext and Loaded pass 1 to step forward.
        m_ImageController.AdvanceImage(-1);
    }
    private void btnNext_Click(object sender, RoutedEventArgs e)
    {
        m_ImageController.AdvanceImage(1);
    }
    private void btnExit_Click(object sender, RoutedEventArgs e)
    {
        int procId = 0;
        const string doing = "ShowWindow.btnExit_Click";
        try
        {
            procId     = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(doing);

            // The timer is stopped and the window is hidden rather than closed, so Closing and its
            // SaveChanges do not run here and the window can be shown again.
            m_ImageController.StopTimer();
            Hide();
        }
        catch (Exception ex)
        {
            var withBlock = ICMGlobals.g_WPFThemes;
            withBlock.DebugNotify(ex, this, "./WindowsForms/ShowWindow/winShow_Closing", "#Main");
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(procId);
        }
    }

    #endregion

    /// <summary>
    /// Guards SubscribeToEvents so each handler is attached once; a second attach would make every
    /// event run its handler twice.
    /// </summary>
    private bool EventsSubscribed = false;
    private void SubscribeToEvents()
    {
        if (EventsSubscribed == true)
            return;
        EventsSubscribed = true;

        Closing += ShowWindow_Closing;
        Loaded += ShowWindow_Loaded;
        KeyDown += ShowWindow_KeyDown;
        winShow.MouseDoubleClick += winShow_MouseDoubleClick;
        btnPrior.Click += btnPrior_Click;
        btnNext.Click += btnNext_Click;
        btnExit.Click += btnExit_Click;
    }

}}

/*
 * Runs a slide show or judging session over the selected competitions, one competition at a time.
 * StartImageController opens a modal judging (thumbnail) window or a modal show window and does
 * not return until that window closes. Key events passed to Window_KeyDown move through images,
 * subgroups and competitions with AdvanceImage, AdvanceSubgroup and ChangeCompetition. Each move
 * sits between InitForNewImage and InitForNewImageEnd, which stop the countdown, reset the caption
 * and start the timer for the new item. A System.Timers.Timer counts down each item and, when time
 * runs out, can queue AdvanceImage back onto a window dispatcher. In judging, function keys grant
 * or remove awards in the current competition's entity context and rewrite places, and bindable
 * properties keep the windows' captions, timers and buttons in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using LandaRia;
using Telerik.Windows.Data;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;
using static ICM.ICMGlobals;
using static ICM.ScreenHandler;
using static MELRADEXBaseSource;
using static LandaRia.MELRADEXBase;
using static VPEnumsLib.VPEnums;

namespace ICM
{
    /// <summary>
    /// This class will control the display of images as well as the awarding of awards. 
    /// 
    /// ICM Normally (but not exclusively- ICMRO) starts with a list of competitions. One competition is displayed at a time-regardless
    /// of how many competitions are in the list.
    /// 
    /// Each competition has multiple subgroups. A subgroup can be a set of images or a title slide. Each subgroup contains an 
    /// observable collection of "ImageInfo" object(s). Normally, there is one or more "ImageInfo" object(s) in a subgroup.
    /// These are generally classified as an ImageInfoType.Image type of an ImageInfo. If there is stats information for a subgroup,
    /// the stats information is saved in an ImageInfo with an ImageInfoType.title type.If the subgroup is a title slide, it would
    /// consist of a single ImageInfo object of imageinfotype.title type. "Blank trailers" are another ImageInfoType, that are sometimes
    /// used between subgroups. 
    /// </summary>
    public class ImageController : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Prefix for the trace names passed to MELRADEXEnter.
        /// </summary>
        private const string ModuleName = nameof(ImageController);
        /// <summary>
        /// Screen chosen for the show. StartImageController compares it with the main window's
        /// screen to decide dual-monitor mode, and ViewFullScreen reuses it to place a show window
        /// opened later in a judging session.
        /// </summary>
        private ScreenInfoData m_FullScreenConfig;
        /// <summary>
        /// Index into CompTreeItem.SortedSelectedCompetitions of the competition being shown.
        /// ChangeCompetition moves it, and SetNextTimerInterval counts the images of every
        /// competition before it as already shown.
        /// </summary>
        private int m_IdxCompInfo;
        /// <summary>
        /// UTC time at which the current countdown step began. Each tick subtracts the real time
        /// elapsed since then, so a late tick still counts its full delay.
        /// </summary>
        private DateTime m_LastTimerStart;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Type of the proposed item seen at the last ActiveImageInfo change. The caption key-time
        /// notifications are raised only when this type changes from one such change to the next.
        /// </summary>
        private ImageInfo.ImageInfoTypes _CurCompetitionInfo_PropertyChanged_LastImageInfoType;

        /// <summary>
        /// Dispatcher of the judging window, or null when there is none. Thumbnail repopulation is
        /// queued on it so that it runs on that window's thread.
        /// </summary>
        internal System.Windows.Threading.Dispatcher ThumbsDispatcher
        {
            get { return _ThumbnailWindow != null? _ThumbnailWindow.Dispatcher : null; }
        }

        private Visibility _ShowContentVisibility;
        /// <summary>
        /// Hidden while the show is blanked with B or the period key, and Visible by default.
        /// CaptionAreaVisibility is raised too, because its getter returns Collapsed unless content
        /// is visible.
        /// </summary>
        public Visibility ShowContentVisibility
        {
            get { return _ShowContentVisibility; }
            set
            {
                if(value != _ShowContentVisibility)
                {
                    _ShowContentVisibility = value;
                    OnPropertyChanged(nameof(ShowContentVisibility));
                    OnPropertyChanged(nameof(CaptionAreaVisibility));
                }
            }
        }


        /// <summary>
        /// Hidden is the timed caption state that InitForNewImage restores for every new item.
        /// Visible pins the caption on screen.
        /// </summary>
        private Visibility _ImageCaptionState = Visibility.Hidden;
        public Visibility ImageCaptionState
        {
            get { return _ImageCaptionState; }
            set
            {
                if(value != _ImageCaptionState)
                {
                    _ImageCaptionState = value;
                    if(cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(
                            $"{nameof(ImageCaptionState)}={_ImageCaptionState}",
                            true,
                            true
                        );
                    OnPropertyChanged(nameof(ImageCaptionVisibility));
                    // The caption timing key times depend on this state; the show window reads
                    // them each time it starts the caption storyboard.
                    OnPropertyChanged(nameof(CaptionOpacityDuration));
                    OnPropertyChanged(nameof(CaptionOpacityEnd));
                }
            }
        }

        /// <summary>
        /// Toggled by M. While it is set, AdjustCaptionAnimation keeps the caption pinned.
        /// </summary>
        public bool ShowMetadata { get; set; }

        private bool _ShowCritiques;
        /// <summary>
        /// Starts from the show style's DisplayCritiques bit in the constructor. DisplayCritiques
        /// flips it when critiques are shown as a panel rather than in a separate window.
        /// </summary>
        public bool ShowCritiques
        {
            get { return _ShowCritiques; }
            set
            {
                if (value != _ShowCritiques)
                {
                    _ShowCritiques = value;
                    OnPropertyChanged(nameof(ShowCritiques));
                }
            }
        }

        /// <summary>
        /// When false, hiding the first selected image with H makes the judging thumbnails
        /// repopulate.
        /// </summary>
        public bool ShowHiddenAndDisqualified { get; set; }

        /// <summary>
        /// Flipped by the A key and cleared by InitForNewImage for each new item. Any of the three
        /// force flags pins the caption in AdjustCaptionAnimation.
        /// </summary>
        public bool ShowAuthorForce { get; set; }

        /// <summary>
        /// Set, not toggled, by T and cleared by InitForNewImage, so the title stays forced only
        /// until the item changes.
        /// </summary>
        public bool ShowTitleForce { get; set; }


        /// <summary>
        /// Judging controls appear only while the single-screen full view is up. ViewFullScreen
        /// raises this after opening that view.
        /// </summary>
        public Visibility JudgingButtonsVisibility
        {
            get
            {
                return IsFullSingleScreenJudging ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Award buttons also need the active item to be an image rather than a title or a blank
        /// trailer. This is re-raised on each ActiveImageInfo change from the current competition.
        /// </summary>
        public Visibility AwardsButtonsVisibility
        {
            get
            {
                if (IsFullSingleScreenJudging 
                    && CurCompetitionInfo != null 
                    && CurCompetitionInfo.CurImageSubgroup != null
                    && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null 
                    && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image
                    )
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Judging window. StartImageController creates it for judging or dual-monitor sessions;
        /// Escape and Dispose clear it.
        /// </summary>
        private JudgingWindow _ThumbnailWindow;

        internal JudgingWindow ThumbnailWindow
        {
            get { return _ThumbnailWindow; }
        }

        /// <summary>
        /// Show window. In judging it exists only while the full view is open; Escape,
        /// ToggleFullScreen, ExitFullScreenView and Dispose clear it.
        /// </summary>
        private ShowWindow _ShowWindow;
        internal ShowWindow ShowWindow
        {
            get { return _ShowWindow; }
        }

        private bool _IsDualMonitor;
        /// <summary>
        /// Fixed in StartImageController. It is true when the configured show screen differs from
        /// the main window's screen or when a dual screen is simulated.
        /// </summary>
        public bool IsDualMonitor
        {
            get { return _IsDualMonitor; }
        }

        /// <summary>
        /// True when judging on one monitor with the show window visible over the judging window.
        /// Button visibility, help ownership and award-form ownership depend on it.
        /// </summary>
        public bool IsFullSingleScreenJudging
        {
            get
            {
                return g_IsJudging
                    && !IsDualMonitor
                    && this.ShowWindow != null
                    && this.ShowWindow.IsVisible;
            }
        }

        private double? _ThumbDisplaySize;
        /// <summary>
        /// Loaded on first read from the stored control value ThumbDisplaySize, defaulting to
        /// FitImageSizes.ThumbWidth, through cMELRADEX.ExecuteAsyncFunction. The setter stores and
        /// persists a value only after the getter has loaded one and only when it differs, so a set
        /// before the first read is ignored.
        /// </summary>
        public double ThumbDisplaySize
        {
            get
            {
                if (_ThumbDisplaySize == null)
                {
                    _ThumbDisplaySize = cMELRADEX.ExecuteAsyncFunction(() =>
                        g_cICMDb.ControlValueGetAsync("ThumbDisplaySize", Convert.ToDouble(FitImageSizes.ThumbWidth)),
                        "ControlValueGetAsync"
                    );
                }
                return Convert.ToDouble(_ThumbDisplaySize);
            }

            set
            {
                if(_ThumbDisplaySize != null 
                    && value != Convert.ToDouble(_ThumbDisplaySize))
                {
                    _ThumbDisplaySize = value;
                    cMELRADEX.ExecuteAsyncFunction(() =>
                        g_cICMDb.ControlValueSetAsync("ThumbDisplaySize", Convert.ToDouble(_ThumbDisplaySize))
                    );
                    OnPropertyChanged("ThumbDisplaySize");
                    // ThumbWinnersWidth is derived from this size, so its binding must refresh as
                    // well.
                    OnPropertyChanged("ThumbWinnersWidth");
                }
            }
        }

        /// <summary>
        /// Thumb size plus 22 while judging, so 150 gives 172. It is 0 outside judging.
        /// </summary>
        public double ThumbWinnersWidth
        {
            get { return g_IsJudging ? ThumbDisplaySize + 22 : 0; }
        }

        private bool _PauseTimer;
        /// <summary>
        /// Only key handling and navigation change it. Setting true stops the timer.
        /// SetNextTimerInterval then returns early while paused. On unpause it restarts the
        /// countdown from the full duration of the current item rather than resuming the time that
        /// was left.
        /// </summary>
        public bool PauseTimer
        {
            get { return _PauseTimer; }
            private set
            {
                _PauseTimer = value;
                cMELRADEX.cMELRADEXLog.InsertMsg(
                    $"{nameof(PauseTimer)}={_PauseTimer}",
                    true,
                    true
                );
                if (_PauseTimer)
                    m_Timer.Stop();
                SetNextTimerInterval();
            }
        }

        private ShowStyleItem _ShowStyleItem;
        public ShowStyleItem ShowStyleItem
        {
            get { return _ShowStyleItem; }
        }

        /// <summary>
        /// Seconds into the transition at which the caption starts fading in, so that the fade-in
        /// ends with the transition. A 1.0 s transition with the 0.125 s fade gives 0.875 s. With
        /// no style, no transition, or a transition shorter than the fade, the start is 0.
        /// </summary>
        double CaptionOpacityStartTime
        {
            get
            {
                double Retval = 0.0;
                if (ShowStyleItem == null
                    || ShowStyleItem.ShowStyle.DefaultTransition == 0
                    || ShowStyleItem.ShowStyle.DefaultTransTime < CaptionOpacityFadeInDuration
                    )
                {
                    Retval = 0;
                }
                else
                {
                    Retval = ShowStyleItem.ShowStyle.DefaultTransTime - CaptionOpacityFadeInDuration;
                }

                return Retval;
            }
        }

        /// <summary>
        /// Fixed fade length in seconds. It is used for the fade-in and for the step from
        /// CaptionOpacityDuration to CaptionOpacityEnd.
        /// </summary>
        double CaptionOpacityFadeInDuration
        {
            get { return 0.125; }
        }

        /// <summary>
        /// Key time at which the caption fade-in begins.
        /// </summary>
        public KeyTime CaptionOpacityStart
        {
            get
            {
                return KeyTime.FromTimeSpan(TimeSpan.FromSeconds(CaptionOpacityStartTime));
            }
        }

        /// <summary>
        /// Key time at which the fade-in ends: the start plus 0.125 s, which is 1.0 s for a 1.0 s
        /// transition.
        /// </summary>
        public KeyTime CaptionOpacityStartEnd
        {
            get
            {
                return KeyTime.FromTimeSpan(TimeSpan.FromSeconds(CaptionOpacityStartTime + CaptionOpacityFadeInDuration));
            }
        }

        /// <summary>
        /// Key time up to which the caption stays shown. In the timed state it is the style's
        /// ImageTitleDuration after the fade-in ends, so a 5 s duration with a 1.0 s transition
        /// gives 0.875 + 0.125 + 5 = 6.0 s. In any other state it is one day, which keeps the
        /// caption up. ShowStyleItem must be set in the timed state.
        /// </summary>
        public KeyTime CaptionOpacityDuration
        {
            get
            {
                KeyTime Retval;

                Retval = new KeyTime();
                if (ImageCaptionState == Visibility.Hidden
                    && CurCompetitionInfo != null
                    && CurCompetitionInfo.CurImageSubgroup != null
                    && CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo != null
                    )
                {
                    Retval = KeyTime.FromTimeSpan(
                        TimeSpan.FromSeconds(
                            ShowStyleItem.ShowStyle.ImageTitleDuration
                            + CaptionOpacityStartTime
                            + CaptionOpacityFadeInDuration
                        )
                    );
                }
                else if (ImageCaptionState == Visibility.Hidden)
                {
                    Retval = KeyTime.FromTimeSpan(
                        TimeSpan.FromSeconds(
                            ShowStyleItem.ShowStyle.ImageTitleDuration
                            + CaptionOpacityStartTime
                            + CaptionOpacityFadeInDuration
                        )
                    );
                }
                else
                {
                    Retval = KeyTime.FromTimeSpan(TimeSpan.FromDays(1));
                }

                return Retval;
            }
        }

        /// <summary>
        /// One fade length after CaptionOpacityDuration, so 6.125 s for the example above. The log
        /// line is written only while logging is active.
        /// </summary>
        public KeyTime CaptionOpacityEnd
        {
            get
            {
                TimeSpan tsEnd = CaptionOpacityDuration.TimeSpan.Add(TimeSpan.FromSeconds(CaptionOpacityFadeInDuration));
                KeyTime Retval = KeyTime.FromTimeSpan(tsEnd);
                
                if(cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(
                        $"CaptionOpacity Start={CaptionOpacityStartTime}, Duration={CaptionOpacityDuration.TimeSpan}, End={tsEnd}",
                        true,
                        true
                    );

                return Retval;
            }
        }

        public Visibility ImageCaptionVisibility
        {
            get
            {
                // The timed state shows the caption unless the style's titles are off or their
                // duration is 0, which collapses it entirely. Any other state is passed through
                // unchanged.
                if(ImageCaptionState == Visibility.Hidden)
                    if(!ShowStyleItem.DisplayTitles || ShowStyleItem.ShowStyle.ImageTitleDuration == 0)
                        return Visibility.Collapsed;
                    else
                        return Visibility.Visible;
                return ImageCaptionState;
            }
        }

        /// <summary>
        /// Stored choice, toggled by the C key and by AdjustCaptionAnimation.
        /// </summary>
        private Visibility _CaptionAreaVisibility = Visibility.Visible;

        /// <summary>
        /// The getter honours the stored value only while content is shown and the active item is
        /// not a title slide. Otherwise it returns Collapsed.
        /// </summary>
        public Visibility CaptionAreaVisibility
        {
            get 
            {
                if(ShowContentVisibility == Visibility.Visible
                    && CurCompetitionInfo != null
                    && CurCompetitionInfo.CurImageSubgroup != null
                    && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null
                    && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType != ImageInfo.ImageInfoTypes.Title
                    )
                {
                    return _CaptionAreaVisibility;
                }
                return Visibility.Collapsed;
            }
            set
            {
                // The test and the notification use the stored field. Setting the same value again
                // raises nothing, even when the computed result would differ.
                if(value != _CaptionAreaVisibility)
                {
                    _CaptionAreaVisibility = value;
                    if(cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(
                            $"{nameof(CaptionAreaVisibility)}={CaptionAreaVisibility}",
                            true,
                            true
                        );
                    OnPropertyChanged(nameof(CaptionAreaVisibility));
                }
            }
        }

        /// <summary>
        /// Top when bit 2048 of the style's Option1 is set, otherwise Bottom.
        /// </summary>
        public Dock CaptionDockLocation
        {
            get
            {
                return (ShowStyleItem.ShowStyle.Option1 & 2048) != 0 ?
                                                Dock.Top : Dock.Bottom;
            }
        }

        /// <summary>
        /// CaptionFontScalingFactor is a percentage of an 18-point base, so 100 gives 18 and 150
        /// gives 27.
        /// </summary>
        public double CaptionFontSize
        {
            get
            {
                return 18.0 * ShowStyleItem.CaptionFontScalingFactor / 100.0;
            }
        }

        /// <summary>
        /// Navy for high-contrast captions; otherwise black at alpha 128 of 255, about half
        /// transparent. A new brush is built on every read.
        /// </summary>
        public Brush CaptionBackground
        {
            get
            {
                if (ShowStyleItem.HighContrastCaptions)
                    return new SolidColorBrush(Colors.Navy);
                return new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
            }
        }

        /// <summary>
        /// Backing field. Assign through _CurCompetitionInfo so that the PropertyChanged
        /// subscription follows the current competition.
        /// </summary>
        private CompetitionInfo __CurCompetitionInfo;
        /// <summary>
        /// Moves this controller's PropertyChanged handler from the old competition to the new one,
        /// so events from a competition no longer shown are not relayed. Synchronized locks on this
        /// instance, so sets arriving from different threads run one at a time.
        /// </summary>
        private CompetitionInfo _CurCompetitionInfo
        {
            get { return __CurCompetitionInfo; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if(__CurCompetitionInfo != null)
                    __CurCompetitionInfo.PropertyChanged -= _CurCompetitionInfo_PropertyChanged;
                __CurCompetitionInfo = value;
                if (value != null)
                    __CurCompetitionInfo.PropertyChanged += _CurCompetitionInfo_PropertyChanged;
            }
        }
        /// <summary>
        /// Only ChangeCompetition and AdvanceImage pick the competition, through the private
        /// setter. The notification fires only on a real change.
        /// </summary>
        public CompetitionInfo CurCompetitionInfo
        {
            get
            {
                return _CurCompetitionInfo;
            }
            private set
            {
                if (value != _CurCompetitionInfo)
                {
                    _CurCompetitionInfo = value;
                    OnPropertyChanged("CurCompetitionInfo");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the named property. Methods here call it to refresh computed
        /// properties whose inputs changed elsewhere.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        private List<Award> _AvailableAwards = null;
        /// <summary>
        /// Awards that the function keys can grant, sorted by AwardNumeric, built on first read and
        /// kept afterwards. With no award set on the show style, it gathers the AwardsToGrant of
        /// the selected competitions; with several competitions, an award shared by them is kept
        /// once, the first in numeric order. With an award set, it loads that set's awards from the
        /// database.
        /// </summary>
        public List<Award> AvailableAwards
        {
            get
            {
                if (_AvailableAwards == null)
                {
                    using(var ctxw = g_cICMDb.CreateICMContextWrapper())
                    {
                        var CtxAwardsGranted = ctxw.ICMContext;
                        if (ShowStyleItem.ShowStyle.AwardId == Guid.Empty)
                        {
                            // Flattens each competition's awards into one list ordered by
                            // AwardNumeric. OrderBy is stable, so ties keep the competitions'
                            // order.
                            var foo = (from c in CompTreeItem.SelectedCompetitions
                                       from a in c.AwardsToGrant
                                       select new { c, a }).OrderBy(a => a.a.AwardNumeric).Select(a => a.a).ToList();
                            if (CompTreeItem.SelectedCompetitions.Count == 1)
                                _AvailableAwards = foo;
                            else
                            {
                                var AwardIdHashSet = new HashSet<Guid>();
                                _AvailableAwards = new List<Award>();
                                foreach (var a in foo)
                                {
                                    if (!AwardIdHashSet.Contains(a.AwardId))
                                    {
                                        AwardIdHashSet.Add(a.AwardId);
                                        _AvailableAwards.Add(a);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // ToList runs the query inside the using block, before the context is
                            // disposed.
                            _AvailableAwards = (from AwardInList in ctxw.ICMContext.Awards
                                                where AwardInList.AwardSetId == this.ShowStyleItem.ShowStyle.AwardId
                                                orderby AwardInList.AwardNumeric
                                                select AwardInList).ToList();
                        }
                    }
                }

                return _AvailableAwards;
            }
        }

        /// <summary>
        /// TimeSpan.MaxValue means no countdown. While it holds, ImageTimeLeft is empty and ticks
        /// change nothing.
        /// </summary>
        private TimeSpan m_ImageTimeLeft = TimeSpan.MaxValue;
        private System.Timers.Timer _m_Timer;
        /// <summary>
        /// Replacing the timer moves the Elapsed handler with it, so the old timer's handler is
        /// detached. Synchronized locks on this instance.
        /// </summary>
        private System.Timers.Timer m_Timer
        {
            get { return _m_Timer; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_Timer != null)
                    _m_Timer.Elapsed -= m_Timer_Elapsed;
                _m_Timer = value;
                if (_m_Timer != null)
                    _m_Timer.Elapsed += m_Timer_Elapsed;
            }
        }

        /// <summary>
        /// Time left as minutes and seconds, rounded to whole seconds, so 125 s gives "2:05". Once
        /// overdue, both parts are negated and the sign goes in front; integer division truncates
        /// toward zero, so -75 s gives -1 and -15, shown as "-1:15". The sign test uses
        /// TotalMinutes, so -30 s shows as "-0:30".
        /// </summary>
        public string ImageTimeLeft
        {
            get
            {
                string Retval = "";

                if (CurCompetitionInfo == null
                    || CurCompetitionInfo.CurImageSubgroup == null
                    || m_ImageTimeLeft == TimeSpan.MaxValue
                    )
                {
                    return "";
                }

                int ts = Convert.ToInt32(m_ImageTimeLeft.TotalSeconds);
                int tsM = ts / 60;
                ts = ts % 60;
                if (m_ImageTimeLeft.TotalMinutes < 0)
                {
                    Retval = string.Format("-{0}:{1:00}", -tsM, -ts);
                }
                else
                {
                    Retval = string.Format("{0}:{1:00}", tsM, ts);
                }

                return Retval;
            }
        }

        /// <summary>
        /// True once the countdown has passed zero, and raised with ImageTimeLeft on each tick.
        /// With the MaxValue sentinel it is false.
        /// </summary>
        public bool ImageTimeLeft_Negative
        {
            get { return m_ImageTimeLeft.TotalSeconds < 0; }
        }

        /// <summary>
        /// Follows only the style's DisplayTimer. Whether a countdown runs at all is decided in
        /// SetNextTimerInterval.
        /// </summary>
        public Visibility ImageTimeLeft_Visibility
        {
            get
            {
                return (ShowStyleItem.DisplayTimer ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Cached sum of TotalImages over the selected competitions, null until first read.
        /// </summary>
        private int? _TotalImageCount;

        public int TotalImageCount
        {
            get
            {
                // The total is summed once over the selected competitions and then kept. Deadline
                // timing splits the time left over what remains of it.
                if (_TotalImageCount == null)
                {
                    _TotalImageCount = 0;

                    foreach (var s in CompTreeItem.SortedSelectedCompetitions)
                        _TotalImageCount += s.TotalImages;
                }

                return Convert.ToInt32(_TotalImageCount);
            }
        }

        /// <summary>
        /// Set by Dispose(bool), so a second Dispose does nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Runs the whole session. It returns only after the modal window closes, and its finally
        /// stops and disposes the timer. ForJudging goes into the global g_IsJudging, which many
        /// members here read. A judging or dual-monitor session opens the JudgingWindow on the main
        /// window's screen; a single-screen show opens the ShowWindow on the configured screen.
        /// With full-screen displays the window takes the whole monitor with no chrome; otherwise
        /// it is centred on its owner.
        /// </summary>
        public void StartImageController(bool ForJudging, ScreenInfoData FullScreenConfig)
        {
            int ProcIdx = 0;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.DisplayForShow", EnterExitTraceLevels.Low);

                g_IsJudging = ForJudging;
                // The timer is created stopped, with a one-second tick, and SetNextTimerInterval
                // starts it once an item is current. It exists before the competition check, so
                // even the early return below reaches the finally that disposes it.
                m_Timer = new System.Timers.Timer();
                m_Timer.Interval = 1000;
                // Starts with no countdown until an item is shown.
                m_ImageTimeLeft = TimeSpan.MaxValue;

                m_FullScreenConfig = FullScreenConfig;
                // The main window's monitor is refreshed first, so the dual-screen test and the
                // screen bounds below are taken from where the main window currently is.
                ScreenHandler.UpdateMainWindowMonitor();
                // A show screen other than the main window's screen, or the simulate setting, puts
                // the session in dual-monitor mode.
                _IsDualMonitor = m_FullScreenConfig != ScreenHandler.MainWindowScreen || g_SimulateDualScreen;

                //if program is loaded, but no competition is selected, ask user to select a competition
                if (CompTreeItem.SortedSelectedCompetitions.Count == 0)
                {
                    // With nothing selected the session ends here; the finally still disposes the
                    // timer.
                    g_WPFThemes.DisplayAlert("Please select a competition.", null, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                if (ForJudging || IsDualMonitor)
                {
                    _ThumbnailWindow = new JudgingWindow(this);
                    _ThumbnailWindow.Owner = Application.Current.MainWindow;
                    var MonitorBounds = ScreenHandler.GetScreenBounds(_ThumbnailWindow, ScreenHandler.MainWindowScreen, false);

                    // Only single-screen judging with full-screen displays makes the judging
                    // window cover the main monitor. Every dual-monitor case centres it on the
                    // main window.
                    if (!IsDualMonitor && g_UseFullScreenDisplays)
                    {
                        _ThumbnailWindow.Top = MonitorBounds.Top;
                        _ThumbnailWindow.Left = MonitorBounds.Left;
                        _ThumbnailWindow.Width = MonitorBounds.Width;
                        _ThumbnailWindow.Height = MonitorBounds.Height;
                        _ThumbnailWindow.WindowStyle = WindowStyle.None;
                        _ThumbnailWindow.ShowInTaskbar = false;
                        _ThumbnailWindow.ResizeMode = ResizeMode.NoResize;
                    }
                    else
                        _ThumbnailWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    // Blocks until the judging window closes. During judging, ToggleFullScreen and
                    // ViewFullScreen open the show window while this call waits.
                    _ThumbnailWindow.ShowDialog();
                }
                else
                {
                    _ShowWindow = new ShowWindow(this, true);
                    _ShowWindow.Owner = Application.Current.MainWindow;
                    var MonitorBounds = ScreenHandler.GetScreenBounds(_ShowWindow, FullScreenConfig, false);

                    if (g_UseFullScreenDisplays)
                    {
                        _ShowWindow.Top = MonitorBounds.Top;
                        _ShowWindow.Left = MonitorBounds.Left;
                        _ShowWindow.Width = MonitorBounds.Width;
                        _ShowWindow.Height = MonitorBounds.Height;
                        _ShowWindow.WindowStyle = WindowStyle.None;
                        _ShowWindow.ShowInTaskbar = false;
                        _ShowWindow.ResizeMode = ResizeMode.NoResize;
                    }
                    else
                        _ShowWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                    // Blocks until the show window closes.
                    _ShowWindow.ShowDialog();
                }
            }
            catch (Exception e)
            {
                g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                // Runs on every exit, including the early return and exceptions. The null check
                // covers a Dispose that already cleared the timer.
                if (m_Timer != null)
                {
                    m_Timer.Stop();
                    m_Timer.Dispose();
                    m_Timer = null;
                }

                cMELRADEX.MELRADEXExit(ProcIdx);
            }
        }

        /// <summary>
        /// Moves IdxChange competitions from the current one and keeps stepping the same way until
        /// a competition has a subgroup to show: going back it opens the last subgroup, otherwise
        /// the first. IdxChange 0 tries the current index, then steps forward one at a time. It
        /// returns false once the index leaves the list. For example, from index 1 with IdxChange
        /// 1, where competition 2 offers no subgroup, it tries 2 and then 3.
        /// </summary>
        private bool ChangeCompetition(int IdxChange)
        {
            bool ChangeSuccessful = false;
            int ProcIdx = 0;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.ChangeCompetition", EnterExitTraceLevels.Low);

                ChangeSuccessful = false;
                int NewIdxCompInfo = m_IdxCompInfo + IdxChange;
                while (!ChangeSuccessful)
                {
                    if(NewIdxCompInfo < 0 || NewIdxCompInfo >= CompTreeItem.SortedSelectedCompetitions.Count)
                    {
                        if(cMELRADEX.cMELRADEXLog.LogIsActive)
                            cMELRADEX.cMELRADEXLog.InsertMsg(
                                $"ChangeCompetition IdxChange={IdxChange}, now out of range. SortedSelectedCompetitions.Count={CompTreeItem.SortedSelectedCompetitions.Count}",
                                true,
                                true
                            );
                        return ChangeSuccessful;
                    }
                    m_IdxCompInfo = NewIdxCompInfo;
                    // The outgoing competition's entity context is reset before switching. The
                    // field is cleared directly, so no change notification fires for the passing
                    // null.
                    if (_CurCompetitionInfo != null)
                    {
                        _CurCompetitionInfo.ResetCompEntitiesContext();

                        _CurCompetitionInfo = null;
                    }

                    CurCompetitionInfo = CompTreeItem.SortedSelectedCompetitions[m_IdxCompInfo];
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg(
                            $"ChangeCompetition IdxChange={IdxChange}, m_IdxCompInfo={m_IdxCompInfo}" + "\r\n" +
                            $"CompetitionTitle={CurCompetitionInfo.DBData.CompetitionTitle}",
                            true,
                            true
                        );
                    // The flag tells the competition whether it is the last one selected.
                    CurCompetitionInfo.LoadSubgroupsToProcess(m_IdxCompInfo == CompTreeItem.SortedSelectedCompetitions.Count - 1);
                    if (IdxChange < 0)
                    {
                        if (CurCompetitionInfo.ChangeToLastSubgroup())
                        {
                            ChangeSuccessful = true;
                            break;
                        }
                    }
                    else if (CurCompetitionInfo.ChangeImageSubgroup(0))
                    {
                        ChangeSuccessful = true;
                        break;
                    }
                    // With IdxChange 0 the same index would be retried forever, so the loop steps
                    // forward by one instead.
                    NewIdxCompInfo += IdxChange;
                    if (IdxChange == 0)
                        NewIdxCompInfo++;
                }

                return ChangeSuccessful;
            }
            catch (Exception e)
            {
                g_WPFThemes.DebugNotify(e);
                return ChangeSuccessful;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
            }
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread. The work is handed to cMELRADEX.RunAsTask and the
        /// handler returns at once.
        /// </summary>
        private void m_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            cMELRADEX.RunAsTask(() =>
            {
                ProcessTimer_Elapsed(sender, e);
                return true;
            });
        }
        /// <summary>
        /// Each tick disables the timer first, so ticks do not overlap, and re-enables it only
        /// while time remains and the show is not paused. The real time since m_LastTimerStart is
        /// subtracted, not a fixed second. When time runs out and the style advances with the
        /// timer, AdvanceImage(1) is queued on the judging window's dispatcher, else on the show
        /// window's, or called directly when neither exists. Without auto-advance the countdown
        /// keeps running below zero.
        /// </summary>
        private void ProcessTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            m_Timer.Enabled = false;

            try
            {
                // Ends quietly while the program shuts down; the timer stays disabled.
                if (cMELRADEX.MELRADEX_TerminateProgram)
                    return;
                if (m_ImageTimeLeft != TimeSpan.MaxValue)
                {
                    TimeSpan tsDif = DateTime.UtcNow - m_LastTimerStart;
                    m_ImageTimeLeft -= tsDif;

                    if (m_ImageTimeLeft.TotalSeconds < 0 && ShowStyleItem.ShowStyle.AdvanceWithTimer)
                    {
                        if (ThumbnailWindow != null)
                        {
                            ThumbnailWindow.Dispatcher.BeginInvoke(() =>
                                AdvanceImage(1)
                            );
                        }
                        else if (ShowWindow != null)
                        {
                            ShowWindow.Dispatcher.BeginInvoke(
                                (Action)(() => 
                                    AdvanceImage(1)
                                )
                            );
                        }
                        else
                            AdvanceImage(1);
                    }
                    else
                    {
                        // With under one second left, the next tick is shortened to land just past
                        // zero, so 0.4 s left gives 420 ms. SetNextTimerInterval sets the interval
                        // back to 1000 for the next item.
                        if (m_ImageTimeLeft.TotalSeconds < 1 && ShowStyleItem.ShowStyle.AdvanceWithTimer)
                            m_Timer.Interval = m_ImageTimeLeft.TotalMilliseconds + 20;
                        // While paused the timer stays off. m_LastTimerStart is stamped again only
                        // when the timer restarts.
                        if (!PauseTimer)
                        {
                            m_LastTimerStart = DateTime.UtcNow;
                            OnPropertyChanged("ImageTimeLeft");
                            OnPropertyChanged("ImageTimeLeft_Negative");
                            m_Timer.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the timer stays disabled afterwards.
                cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, EventSeverity.Error, EventCategory.GeneralApp, ex);
            }
        }

        /// <summary>
        /// Shared key handler for the show and judging windows. It returns true when the calling
        /// window should close, and sets RestartCaptionStoryboard when the caller must restart the
        /// caption animation. Keys already handled, or arriving with neither window open, are
        /// ignored. Many show-only keys return unhandled when the show window is not visible,
        /// leaving e.Handled false.
        /// </summary>
        internal bool Window_KeyDown(object sender, KeyEventArgs e, ref bool RestartCaptionStoryboard)
        {
            bool QuitWindow = false;

            RestartCaptionStoryboard = false;
            
            if (e.Handled)
                return QuitWindow;

            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(
                    $"{nameof(Window_KeyDown)} sender={sender.GetType().ToString()}, {nameof(e.Key)}={e.Key.ToString()}",
                    true,
                    true
                );

            if(ShowWindow == null && ThumbnailWindow == null)
                return QuitWindow;

            // While the show is blanked, Pause, Escape, B, F, period and question mark keep their
            // normal meaning. Space, End, Home, S and Play unblank, unpause and then also run
            // their normal handling below, so Space and S then flip the pause that was just
            // cleared. Any other key only unblanks and is consumed.
            if (ShowContentVisibility == Visibility.Hidden)
            {
                switch (e.Key)
                {
                    case Key.Pause:
                    case Key.Escape:
                    case Key.B:
                    case Key.F:
                    case Key.OemPeriod:
                    case Key.OemQuestion:
                        break;

                    case Key.Space:
                    case Key.End:
                    case Key.Home:
                    case Key.S:
                    case Key.Play:
                        {
                            ShowContentVisibility = Visibility.Visible;
                            PauseTimer = false;
                            RestartCaptionStoryboard = true;
                            break;
                        }
                    default:
                        {
                            ShowContentVisibility = Visibility.Visible;
                            PauseTimer = false;
                            e.Handled = true;
                            RestartCaptionStoryboard = true;
                            return QuitWindow;
                        }
                }
            }

            switch (e.Key)
            {
                case Key.Space:
                case Key.S:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        // Toggles pause. Unpausing restarts the countdown from the item's full
                        // duration.
                        PauseTimer = !PauseTimer;
                        e.Handled = true;
                        break;
                    }

                case Key.B:
                case Key.OemPeriod:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        // Blanking also pauses; unblanking resumes and restarts the caption
                        // animation.
                        if (ShowContentVisibility == Visibility.Visible)
                        {
                            ShowContentVisibility = Visibility.Hidden;
                            PauseTimer = true;
                        }
                        else
                        {
                            ShowContentVisibility = Visibility.Visible;
                            PauseTimer = false;
                            RestartCaptionStoryboard = true;
                        }
                        e.Handled = true;
                        break;
                    }

                case Key.Pause:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        PauseTimer = true;
                        e.Handled = true;
                        break;
                    }

                case Key.Play:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        PauseTimer = false;
                        e.Handled = true;
                        break;
                    }
            
                case Key.A:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        // Each caption toggle re-evaluates the caption state, then calls
                        // ResetAwardsGranted on the active item.
                        ShowAuthorForce = !ShowAuthorForce;
                        AdjustCaptionAnimation(ref RestartCaptionStoryboard);
                        if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                            CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
                        e.Handled = true;
                        break;
                    }

                case Key.OemQuestion:
                    {
                        e.Handled = true;
                        DisplayHelp();
                        break;
                    }

                // In judging with an image active, H hides or unhides each selected image, but an
                // image holding any award is always unhidden. If the first selected image ends up
                // hidden and hidden images are not shown, the judging thumbnails are rebuilt on
                // their window's thread. In any other case H shows help.
                case Key.H:
                    {
                        e.Handled = true;
                        if (g_IsJudging
                            && CurCompetitionInfo != null
                            && CurCompetitionInfo.CurImageSubgroup != null 
                            && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null
                            && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image
                            )
                        {
                            foreach (var imageInfo in CurCompetitionInfo.CurImageSubgroup.SelectedImages())
                            {
                                if (imageInfo.AwardsGranted.Count > 0) 
                                    imageInfo.IsHidden = false;
                                else
                                    imageInfo.IsHidden = !imageInfo.IsHidden;
                            }
                            if (CurCompetitionInfo.CurImageSubgroup.SelectedImages()[0].IsHidden
                                && !ShowHiddenAndDisqualified)
                            {
                                ThumbsDispatcher.BeginInvoke(() =>
                                    CurCompetitionInfo.CurImageSubgroup.PopulateJudingThumbs(false)
                                );
                            }
                        }
                        else
                            DisplayHelp();
                        break;
                    }

                case Key.M:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        ShowMetadata = !ShowMetadata;
                        AdjustCaptionAnimation(ref RestartCaptionStoryboard);
                        e.Handled = true;
                        if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                            CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
                        break;
                    }

                case Key.C:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        // If the caption area is up and the caption is pinned or still partly
                        // visible, C pins the state and collapses the area. Otherwise it pins the
                        // caption, shows the area and restarts the animation.
                        if (CaptionAreaVisibility == Visibility.Visible
                            && (ImageCaptionState == Visibility.Visible ||
                                _ShowWindow.panelCaption.Opacity > 0))
                        {
                            ImageCaptionState = Visibility.Visible;
                            CaptionAreaVisibility = Visibility.Collapsed;
                        }
                        else
                        {
                            ImageCaptionState = Visibility.Visible;
                            CaptionAreaVisibility = Visibility.Visible;
                            RestartCaptionStoryboard = true;
                            if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                                CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
                        }

                        e.Handled = true;
                        break;
                    }

                case Key.T:
                    {
                        if (_ShowWindow == null || _ShowWindow.Visibility != Visibility.Visible)
                            return QuitWindow;
                        ShowTitleForce = true;
                        AdjustCaptionAnimation(ref RestartCaptionStoryboard);
                        if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                            CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
                        e.Handled = true;
                        break;
                    }

                // Critiques work in both modes and from either window; the key is left unhandled.
                case Key.K:
                    {
                        DisplayCritiques();
                        break;
                    }

                case Key.PageDown:
                case Key.Right:
                case Key.Down:
                    {
                        // Ctrl with a forward key moves a whole subgroup, but only when a subgroup
                        // is loaded; otherwise the key stays unhandled. Without Ctrl it steps one
                        // item.
                        if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                        {
                            if (CurCompetitionInfo != null
                                && CurCompetitionInfo.CurImageSubgroup != null)
                            {
                                e.Handled = true;
                                AdvanceSubgroup(1);
                            }
                        }
                        else
                        {
                            e.Handled = true;
                            AdvanceImage(1);
                        }
                        break;
                    }
                case Key.PageUp:
                case Key.Left:
                case Key.Up:
                    {
                        if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                        {
                            if (CurCompetitionInfo != null
                                && CurCompetitionInfo.CurImageSubgroup != null)
                            {
                                e.Handled = true;
                                // Backward moves also ask the caller to restart the caption
                                // animation. The forward branch above does not set the flag.
                                AdvanceSubgroup(-1);
                                RestartCaptionStoryboard = true;
                            }
                        }
                        else
                        {
                            e.Handled = true;
                            AdvanceImage(-1);
                            RestartCaptionStoryboard = true;
                        }
                        break;
                    }

                // N and P step like the arrows but ignore Ctrl and never request a caption
                // restart.
                case Key.N:
                    {
                        AdvanceImage(1);
                        e.Handled = true;
                        break;
                    }

                case Key.P:
                    {
                        AdvanceImage(-1);
                        e.Handled = true;
                        break;
                    }
                // Escape or minus ends a view. With two monitors both windows close and the
                // session quits. In a plain show only the reference is dropped, and QuitWindow
                // tells the caller to close. In single-screen judging only the sender's reference
                // is dropped: the judging window or the full view.
                case Key.Escape:
                case Key.OemMinus:
                    {
                        m_Timer.Stop();
                        if (IsDualMonitor)
                        {
                            this.ShowWindow.Close();
                            _ShowWindow = null;
                            ShowContentVisibility = Visibility.Visible;

                            if (ThumbnailWindow != null)
                            {
                                ThumbnailWindow.Close();
                                _ThumbnailWindow = null;
                            }
                            QuitWindow = true;
                        }
                        else if (!g_IsJudging)
                        {
                            _ShowWindow = null;
                            ShowContentVisibility = Visibility.Visible;
                            QuitWindow = true;
                        }
                        else
                        {
                            if (sender == _ThumbnailWindow)
                                _ThumbnailWindow = null;
                            else
                            {
                                _ShowWindow = null;
                                ShowContentVisibility = Visibility.Visible;
                            }
                            QuitWindow = true;
                        }
                        e.Handled = true;
                        break;
                    }
                // Home and End jump within the current subgroup, using the same InitForNewImage
                // and InitForNewImageEnd bracket as other moves but without starting the
                // countdown.
                case Key.Home:
                    {
                        if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null)
                        {
                            InitForNewImage();
                            CurCompetitionInfo.CurImageSubgroup.MoveToFirstImage();
                            InitForNewImageEnd(false);
                            e.Handled = true;
                            RestartCaptionStoryboard = true;
                        }
                        break;
                    }

                case Key.End:
                    {
                        if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null)
                        {
                            InitForNewImage();
                            CurCompetitionInfo.CurImageSubgroup.MoveToLastImage();
                            InitForNewImageEnd(false);
                            e.Handled = true;
                            RestartCaptionStoryboard = true;
                        }
                        break;
                    }

                // F toggles the single-screen full view during judging only. A restart is
                // requested only if the full view is open after the toggle.
                case Key.F:
                    {
                        if (g_IsJudging)
                        {
                            ToggleFullScreen();
                            e.Handled = true;
                            if (_ShowWindow != null)
                                RestartCaptionStoryboard = true;
                        }

                        break;
                    }
                default:
                    {
                        // Function keys act only in judging with an image active. F1 to F10 try to
                        // grant or remove the award with that AwardNumeric; F10 can also arrive as
                        // Key.System, because WPF reports F10 as a system key. F11 uses
                        // AwardNumeric 101, and F12 opens the award form. Outside that case, F1
                        // shows help.
                        if (g_IsJudging 
                            && CurCompetitionInfo != null 
                            && CurCompetitionInfo.CurImageSubgroup != null 
                            && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null
                            && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image
                            )
                        {
                            var imageInfo = CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo;
                            switch (e.Key)
                            {
                                case Key.F12:
                                    {
                                        e.Handled = true;
                                        DisplayAwardForm(imageInfo);
                                        break;
                                    }

                                case Key.F1:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(1, imageInfo);
                                        break;
                                    }
                                case Key.F2:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(2, imageInfo);
                                        break;
                                    }
                                case Key.F3:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(3, imageInfo);
                                        break;
                                    }
                                case Key.F4:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(4, imageInfo);
                                        break;
                                    }
                                case Key.F5:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(5, imageInfo);
                                        break;
                                    }
                                case Key.F6:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(6, imageInfo);
                                        break;
                                    }
                                case Key.F7:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(7, imageInfo);
                                        break;
                                    }
                                case Key.F8:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(8, imageInfo);
                                        break;
                                    }
                                case Key.F9:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(9, imageInfo);
                                        break;
                                    }
                                case Key.F10:
                                case Key.System:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(10, imageInfo);
                                        break;
                                    }
                                case Key.F11:
                                    {
                                        e.Handled = true;
                                        ProcessAwardsButton(101, imageInfo);
                                        break;
                                    }
                            }
                        }
                        else if(e.Key == Key.F1)
                        {
                            e.Handled = true;
                            DisplayHelp();
                        }

                        break;
                    }
            }

            return QuitWindow;
        }

        /// <summary>
        /// Pins the caption while any force flag is set, requesting a restart only if it was not
        /// already pinned. In the timed state it shows the caption area and always requests a
        /// restart. A pinned caption with no force flag is left as it is. Both notifications are
        /// raised in every case.
        /// </summary>
        internal void AdjustCaptionAnimation(ref bool RestartCaptionStoryboard)
        {
            if (ShowAuthorForce || ShowMetadata || ShowTitleForce)
            {
                if(ImageCaptionState != Visibility.Visible)
                {
                    ImageCaptionState = Visibility.Visible;
                    RestartCaptionStoryboard = true;
                }
                CaptionAreaVisibility = Visibility.Visible;
            }
            else if (ImageCaptionState == Visibility.Hidden)
            {
                if (CaptionAreaVisibility != Visibility.Visible)
                {
                    CaptionAreaVisibility = Visibility.Visible;
                }
                RestartCaptionStoryboard = true;
            }
            OnPropertyChanged("CaptionAreaVisibility");
            OnPropertyChanged("ImageCaptionVisibility");
        }
        /// <summary>
        /// Handles an award function key for the selected images, doing nothing when none is
        /// selected. With several selected images from different sequences, or when the award
        /// cannot be chosen unambiguously, it opens the award form instead. Otherwise it toggles
        /// the one qualifying award with this AwardNumeric on the image: it removes the award if
        /// the image already holds it and grants it if not. It then updates places, saves and
        /// refreshes the thumbnails.
        /// </summary>
        private void ProcessAwardsButton(int AwardNumeric, ImageInfo ImageInfo)
        {
            var SelectedImages = CurCompetitionInfo.CurImageSubgroup.SelectedImages();
            if (SelectedImages.Count == 0)
                return;
            else if (SelectedImages.Count > 1)
            {
                // Selected images from one sequence are treated as that sequence. The award goes
                // to the member of the active image's sequence whose SeqImageNum is at most 1.
                if (SelectedImages.Select(s => s.ImageInCompetition.SeqId).Distinct().Count() > 1)
                {
                    DisplayAwardForm(ImageInfo);
                    return;
                }
                else
                    ImageInfo = SelectedImages.Where(
                        s => s.ImageInCompetition.SeqId == ImageInfo.ImageInCompetition.SeqId
                            && s.ImageInCompetition.SeqImageNum <= 1
                    ).FirstOrDefault();
            }

            // From here on, any return before the grant leaves DisplayAwardFormNeeded true, so the
            // finally opens the award form. That happens when no award matches the key, when none
            // qualifies, or when more than one does.
            int ProcIdx = 0;
            bool DisplayAwardFormNeeded = true;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{nameof(ImageController)}.{nameof(ProcessAwardsButton)}", EnterExitTraceLevels.Low);

                var compTypeFlags = ImageInfo.CompetitionInfo.DBData.CompTypeId;
                var CompIdList = new List<Guid>();
                CompIdList.Add(ImageInfo.CompetitionInfo.DBData.CompetitionId);
                var CompLevelId = ImageInfo.ImageInCompetition.CompLevelId;
                var ImageId = ImageInfo.DBImage.ImageId;
                var Score = ImageInfo.RealScore;
                var ImagesInCompCount = ImageInfo.ImagesInCompCount;
                // When the image has a subgroup, its image count replaces the competition count.
                // That count drives the percentage caps and the minimum-entries rule.
                if (ImageInfo.ImageSubgroup != null)
                    ImagesInCompCount = ImageInfo.ImageSubgroup.NumImages;
                // CombineLevels clears the level, and an empty level matches grants at any level
                // in the query below.
                if (ShowStyleItem.ShowStyle.CombineLevels)
                    CompLevelId = Guid.Empty;

                // get award that matches button key to be granted
                foreach (var aw in AvailableAwards)
                {
                    // If any available award is multi-competition, grants in all selected
                    // competitions count for every award considered here, not only that one.
                    if (aw.MultiComp)
                    {
                        CompIdList = (from s in CompTreeItem.SelectedCompetitions select s.DBData.CompetitionId).ToList();
                        break;
                    }
                }
                // Pairs each available award with this AwardNumeric with its grants already
                // recorded in the competitions and level in scope. An award with no grants still
                // appears, with an empty group.
                var UndoGranted =
                    (from aw in AvailableAwards.Where(aw => aw.AwardNumeric == AwardNumeric)
                     join g in CurCompetitionInfo.CompEntitiesContext.AwardsGranteds.Where(x => CompIdList.Contains(x.CompetitionId) && (x.CompLevelId == CompLevelId || CompLevelId == Guid.Empty))
                     on aw.AwardId equals g.AwardId into Granted
                     orderby aw.AwardNumeric, aw.AwardName
                     select new { aw, Granted }).ToList();

                if (UndoGranted.Count == 0)  // this award/key is not available for this comp
                    return;

                Award AwardToGrant = null;
                AwardsGranted AwardsGrantedToRemove = null;

                foreach (var AwardsList in UndoGranted)
                {
                    var AwardInList = AwardsList.aw;
                    int MaxToGrant = AwardInList.MaxToGrant;
                    // A percentage cap replaces MaxToGrant: MinToGrant plus the rounded share of
                    // the image count. With 40 images, 10 percent and MinToGrant 1, the cap is 1 +
                    // 4 = 5. Math.Round rounds halves to even, so 25 images at 10 percent gives 2,
                    // not 3.
                    if (AwardInList.PctToGrant > 0)
                    {
                        MaxToGrant = AwardInList.MinToGrant + Convert.ToInt32(Math.Round(ImagesInCompCount * AwardInList.PctToGrant / 100d, 0));
                    }

                    if (Score < AwardInList.MinScore)
                        continue;

                    // A MaxScore of 0 means no upper limit.
                    if (AwardInList.MaxScore != 0 && Score > AwardInList.MaxScore)
                        continue;

                    if (ImagesInCompCount < AwardInList.MinEntriesToGrant)
                        continue;

                    // Only grants to other images count toward the cap, so an image that already
                    // holds the award can still have it removed once the cap is reached. A cap of
                    // 0 means unlimited.
                    if (MaxToGrant > 0 && AwardsList.Granted.Where(g => g.ImageId != ImageId).Count() >= MaxToGrant)
                        continue;

                    // A second qualifying award makes the key ambiguous. Returning here lets the
                    // finally open the award form.
                    if (AwardToGrant != null)
                        return;

                    AwardToGrant = AwardsList.aw;
                    AwardsGrantedToRemove = AwardsList.Granted.Where(g => g.ImageId == ImageId).FirstOrDefault();
                }

                if (AwardToGrant == null)
                    return;

                try
                {
                    // Cleared before the work, so only an exception in this inner block brings
                    // back the award form.
                    DisplayAwardFormNeeded = false;
                    if (AwardsGrantedToRemove == null)
                    {
                        // Competition title and type flags for the new grant. First throws if the
                        // competition row is missing, and the inner catch then opens the award
                        // form.
                        var awardTitle = CurCompetitionInfo.CompEntitiesContext.Competitions.Where(c => c.CompetitionId == ImageInfo.ImageInCompetition.CompetitionId)
                            .Join(
                                CurCompetitionInfo.CompEntitiesContext.CompetitionTypes,
                                c => c.CompTypeId,
                                ct => ct.CompTypeId,
                                (c, ct) => new
                                {
                                    CompetitionTitle = c.CompetitionTitle,
                                    CompTypeFlags = ct.Flags
                                })
                            .First();

                        string awardLevelName = "";
                        if (ImageInfo.ImageInCompetition.CompLevelId != Guid.Empty)
                        {
                            awardLevelName = CurCompetitionInfo.CompEntitiesContext.CompetitionLevels.Where(cl => cl.CompLevelId == ImageInfo.ImageInCompetition.CompLevelId).Select(cl => cl.LevelName).FirstOrDefault();
                        }
                        var UserInfo = CurCompetitionInfo.CompEntitiesContext.Users.Where(u => u.UserId == ImageInfo.DBImage.OwnerId).Select
                            (
                                u => new
                                {
                                    u.FirstName,
                                    u.MiddleName,
                                    u.LastName,
                                    u.NameSuffix,
                                    u.Honors
                                }
                            ).FirstOrDefault();
                        var ImageOwnerName = "";
                        ImageOwnerName = cMELRADEX.MELRADEX_FormalName(UserInfo.FirstName, UserInfo.LastName, UserInfo.MiddleName, UserInfo.NameSuffix, UserInfo.Honors, "");

                        // The grant stores the award, club, competition, level, owner and title
                        // names alongside the ids. Its Score is the image's RealScore rounded to
                        // an integer.
                        var NewAwardGranted = new AwardsGranted
                        {
                            AwardGrantedId = Guid.NewGuid(),
                            AlterDate = DateTime.UtcNow,
                            AlterUser = g_LocalOptions.LastAlterUserId,
                            AwardId = AwardToGrant.AwardId,
                            AwardName = AwardToGrant.AwardName,
                            AwardNumeric = AwardToGrant.AwardNumeric,
                            AwardShortName = AwardToGrant.AwardShortName,
                            ClubId = g_ClubId,
                            ClubName = g_ClubName,
                            CompetitionId = ImageInfo.ImageInCompetition.CompetitionId,
                            CompetitionTitle = awardTitle.CompetitionTitle,
                            CompLevelId = ImageInfo.ImageInCompetition.CompLevelId,
                            CompLevelName = awardLevelName,
                            DateAwarded = DateTime.UtcNow,
                            Flags = 0,
                            ImageId = ImageInfo.DBImage.ImageId,
                            ImageOwnerName = ImageOwnerName,
                            ImageTitle = ImageInfo.DBImage.Title,
                            Score = Convert.ToInt32(ImageInfo.ImageInCompetition.RealScore),
                            UserId = ImageInfo.DBImage.OwnerId
                        };
                        if (AwardToGrant.MultiComp)
                        {
                            NewAwardGranted.Flags |= (int)VPEnums.AwardGranted_Flags.MultiCompAward;
                        }
                        else if (!AwardToGrant.ByLevels && (awardTitle.CompTypeFlags & (int)VPEnums.CompetitionTypes_Flags.NoMemberLevels) == 0)
                        {
                            // Level not associated with award and competition type does not combine levels
                            // yet award was granted to a competition level, so mark as derived
                            NewAwardGranted.Flags |= (int)VPEnums.AwardGranted_Flags.MultiLevelAward;
                        }

                        CurCompetitionInfo.CompEntitiesContext.AwardsGranteds.Add(NewAwardGranted);

                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            cMELRADEX.cMELRADEXLog.InsertMsg($"Granted award: {NewAwardGranted.ToString()}", true, true);
                    }
                    else
                    {
                        CurCompetitionInfo.CompEntitiesContext.AwardsGranteds.Remove(AwardsGrantedToRemove);

                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            cMELRADEX.cMELRADEXLog.InsertMsg($"Removed award: {AwardsGrantedToRemove.ToString()}", true, true);
                    }

                    // adjust place in comp if needed
                    if (ImageInfo.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_MultiLevelSpecialAwards
                        && ImageInfo.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_MultiCompSpecialAwards
                        && ImageInfo.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_NonWinningAcceptances
                        )
                    {
                        // Places are rewritten only for ordinary subgroups; the three
                        // special-award groups are left alone. The place becomes the smallest
                        // AwardNumeric among the image's grants in the competition, or 200 when
                        // none remain.
                        int NewPlace = 200;
                        Guid DeletedAwardGrantedId = Guid.Empty;
                        if (AwardsGrantedToRemove == null)
                        {
                            NewPlace = AwardToGrant.AwardNumeric;
                        }
                        else
                            DeletedAwardGrantedId = AwardsGrantedToRemove.AwardGrantedId;

                        // This query reads the database, where the pending add or remove is not
                        // saved yet. A removed grant is still there, so its id is excluded; a new
                        // grant is not, so NewPlace starts at its AwardNumeric. Granting 3 to an
                        // image that holds 1 gives place 1; removing its only grant gives 200.
                        var LowestAward = (from ag in CurCompetitionInfo.CompEntitiesContext.AwardsGranteds
                                           where ag.CompetitionId == ImageInfo.ImageInCompetition.CompetitionId
                                              && ag.ImageId == ImageInfo.DBImage.ImageId
                                              && ag.AwardGrantedId != DeletedAwardGrantedId
                                           orderby ag.AwardNumeric
                                           select ag.AwardNumeric).ToList();
                        if (LowestAward.Count > 0 && LowestAward[0] < NewPlace)
                            NewPlace = LowestAward[0];

                        // Every row of the image in the competition gets the new place, plus every
                        // row of its sequence when SeqId is nonzero.
                        var funk = from iicToChange in CurCompetitionInfo.CompEntitiesContext.ImagesInCompetitions
                                   where iicToChange.CompetitionId == ImageInfo.ImageInCompetition.CompetitionId
                                      && (iicToChange.ImageId == ImageInfo.DBImage.ImageId
                                         || (iicToChange.SeqId == ImageInfo.ImageInCompetition.SeqId && ImageInfo.ImageInCompetition.SeqId != 0)
                                         )
                                   select iicToChange;
                        var wark = funk.ToList();
                        foreach (var q in wark)
                            q.Place = NewPlace;
                    }

                    // SaveChanges stamps changed rows and saves them. The image's awards are then
                    // refreshed and the subgroup re-sorted, because places may have moved.
                    SaveChanges();
                    ImageInfo.ResetAwardsGranted();
                    CurCompetitionInfo.CurImageSubgroup.SortImagesAndLoadThumbnails(false);
                }
                catch (Exception e)
                {
                    // Logs the error and falls back to the award form for a manual choice.
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                    DisplayAwardFormNeeded = true;
                }
            }

            catch (Exception e)
            {
                cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, EventSeverity.Error, EventCategory.GeneralApp, e, "");
            }

            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
                // The exit trace runs before the modal award form, which may stay open for some
                // time.
                if (DisplayAwardFormNeeded)
                    DisplayAwardForm(ImageInfo);
            }
        }

        /// <summary>
        /// Shows the award form modally. Its owner is the full view when that view is up on the
        /// main window's screen, otherwise the judging window. Afterwards, a request for the next
        /// image repopulates the judging thumbnails on their window's thread. A change to awards
        /// without that request refreshes the image's awards and re-sorts the subgroup.
        /// </summary>
        private void DisplayAwardForm(ImageInfo ImageInfo)
        {

            var AwardSelectWindow = new AwardSelectWindow(ImageInfo);
            if (!IsDualMonitor && this.ShowWindow != null && this.ShowWindow.IsVisible && this.ShowWindow.Owner == Application.Current.MainWindow)
                AwardSelectWindow.Owner = this.ShowWindow;
            else
                AwardSelectWindow.Owner = ThumbnailWindow;

            AwardSelectWindow.ShowDialog();

            if(AwardSelectWindow.SelectNextImage)
            {
                if (ThumbsDispatcher != null)
                {
                    ThumbsDispatcher.BeginInvoke(() =>
                        ImageInfo.ImageSubgroup.PopulateJudingThumbs(false)
                    );
                }
            }
            else if(AwardSelectWindow.AwardsChanged)
            {
                ImageInfo.ResetAwardsGranted();
                CurCompetitionInfo.CurImageSubgroup.SortImagesAndLoadThumbnails(false);
            }
        }
        /// <summary>
        /// Judging help is owned by the window in front, which is the full view in single-screen
        /// judging. Show help is owned by the judging window when one exists.
        /// </summary>
        public void DisplayHelp()
        {
            if (g_IsJudging)
            {
                var HelpJudgingKeysWindow = new HelpJudgingKeysWindow();
                if (IsFullSingleScreenJudging)
                    HelpJudgingKeysWindow.Owner = _ShowWindow;
                else
                    HelpJudgingKeysWindow.Owner = ThumbnailWindow;
                HelpJudgingKeysWindow.ShowDialog();
            }
            else
            {
                var HelpSHowKeysWindow = new HelpShowKeysWindow();
                if (ThumbnailWindow != null)
                    HelpSHowKeysWindow.Owner = ThumbnailWindow;
                else
                    HelpSHowKeysWindow.Owner = _ShowWindow;
                HelpSHowKeysWindow.ShowDialog();
            }
        }
        /// <summary>
        /// Does nothing unless an image is active. A separate critiques window over the judging
        /// window is used when that window is visible and the show window is not, or when the style
        /// puts critiques over the thumbnails on two monitors. Otherwise the critiques panel on the
        /// show is toggled.
        /// </summary>
        public void DisplayCritiques()
        {
            if (CurCompetitionInfo == null
                || CurCompetitionInfo.CurImageSubgroup == null
                || CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo == null
                || CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType != ImageInfo.ImageInfoTypes.Image
                )
                return;
            if (ThumbnailWindow != null && ThumbnailWindow.Visibility == Visibility.Visible
                && (ShowWindow == null || ShowWindow.Visibility != Visibility.Visible || (ShowStyleItem.CritiquesOverThumbs && IsDualMonitor))
                )
            {
                var CritiquesWindow = new CritiquesWindow();
                CritiquesWindow.Owner = ThumbnailWindow;
                CritiquesWindow.DisplayCritiques(CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo);
            }
            else
            {
                ShowCritiques = !ShowCritiques;
                CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.CritiquesPanelVisibilityChanged();
            }
        }

        /// <summary>
        /// Moves IdxChange items through the show, passing to the next or previous subgroup and
        /// competition when the subgroup runs out, after saving pending changes. On the first call
        /// no competition is current yet: it binds every selected competition to this controller,
        /// loads the first and sets IdxChange to 0, so the first item is shown, not skipped. Moving
        /// backward pauses. At the end the show loops when LoopShow is set; otherwise it raises
        /// EndSlide and starts no countdown. Exceptions are logged and rethrown.
        /// </summary>
        public void AdvanceImage(int IdxChange)
        {
            bool QuitWindow = false;
            int ProcIdx = 0;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.{nameof(AdvanceImage)}", EnterExitTraceLevels.Low);

                if(_CurCompetitionInfo != null && CurCompetitionInfo.CompEntitiesContext != null)
                    SaveChanges();

                InitForNewImage();
                if (CurCompetitionInfo == null)
                {
                    if (CompTreeItem.SortedSelectedCompetitions.Count == 0)
                        return;
                    foreach(var c in CompTreeItem.SortedSelectedCompetitions)
                        c.ImageController = this;
                    m_IdxCompInfo = 0;
                    CurCompetitionInfo = CompTreeItem.SortedSelectedCompetitions[0];
                    CurCompetitionInfo.LoadSubgroupsToProcess(m_IdxCompInfo == CompTreeItem.SortedSelectedCompetitions.Count - 1);
                    IdxChange = 0;
                }
                if (IdxChange < 0)
                    PauseTimer = true;
                if (CurCompetitionInfo.CurImageSubgroup == null
                    || !CurCompetitionInfo.CurImageSubgroup.AdvanceImageInSubgroup(IdxChange)
                )
                {
                    QuitWindow = AdvanceSubgroup(IdxChange);
                    if (QuitWindow && ShowStyleItem.LoopShow)
                    {
                        QuitWindow = false;
                        // Resetting the index first makes ChangeCompetition(0) start at
                        // competition 0 and step forward past any competition with nothing to
                        // show.
                        m_IdxCompInfo = 0;
                        ChangeCompetition(0);
                    }
                }
                InitForNewImageEnd(!QuitWindow);
                if (QuitWindow)
                    OnPropertyChanged("EndSlide");
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
            }
        }

        /// <summary>
        /// Moves to the next or previous subgroup, or to another competition when the current one
        /// has none left in that direction. It returns true when neither move succeeds, which is
        /// the end of the show. CurCompetitionInfo must already be set. As in AdvanceImage, pending
        /// changes are saved first and moving backward pauses.
        /// </summary>
        internal bool AdvanceSubgroup(int IdxChange)
        {
            bool QuitWindow = false;
            int ProcIdx = 0;

            QuitWindow = false;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.{nameof(AdvanceSubgroup)}", EnterExitTraceLevels.Low);
                if(_CurCompetitionInfo != null && CurCompetitionInfo.CompEntitiesContext != null)
                    SaveChanges();

                InitForNewImage();
                if (IdxChange < 0)
                    PauseTimer = true;
                if (!CurCompetitionInfo.ChangeImageSubgroup(IdxChange)
                    && !ChangeCompetition(IdxChange)
                )
                {
                    QuitWindow = true;
                }
                InitForNewImageEnd(!QuitWindow);
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
            }

            return QuitWindow;
        }

        /// <summary>
        /// First half of every move: stops the countdown, clears the forced author and title,
        /// returns the caption to its timed state and shows the caption area. Pair it with
        /// InitForNewImageEnd once the new item is current.
        /// </summary>
        internal void InitForNewImage()
        {
            m_Timer.Stop();

            ShowAuthorForce = false;
            ShowTitleForce = false;
            ImageCaptionState = Visibility.Hidden;
            CaptionAreaVisibility = Visibility.Visible;
        }
        /// <summary>
        /// Second half of a move. It restarts the countdown for the new item unless AllowTimerStart
        /// is false, refreshes the counter and caption bindings, re-evaluates the caption and calls
        /// ResetAwardsGranted on the active item. The caption restart request it gets is discarded;
        /// callers that need a restart set the flag themselves.
        /// </summary>
        internal void InitForNewImageEnd(bool AllowTimerStart = true)
        {
            if(AllowTimerStart)
                SetNextTimerInterval();

            OnPropertyChanged("ImageCounter");
            OnPropertyChanged("CaptionAreaVisibility");
            bool restartCaptionSB = false;
            AdjustCaptionAnimation(ref restartCaptionSB);
            if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
        }
        /// <summary>
        /// Starts the countdown for the active item when the style uses a timer or a deadline. A
        /// title uses SubgroupTitleDuration, an image uses DefaultInterval or a share of the
        /// deadline, and a blank trailer uses BlankDuration. While paused it returns with the time
        /// left unchanged. With no timed style or no active item, the countdown is switched off
        /// with the MaxValue sentinel.
        /// </summary>
        private void SetNextTimerInterval()
        {
            if (ShowStyleItem.ShowStyle.UseDeadLine || ShowStyleItem.ShowStyle.UseTimer)
            {
                if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                {
                    if (PauseTimer)
                        return;

                    switch (CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageInfoType)
                    {
                        case ImageInfo.ImageInfoTypes.Title:
                            m_ImageTimeLeft = TimeSpan.FromSeconds(ShowStyleItem.ShowStyle.SubgroupTitleDuration);
                            break;
                        case ImageInfo.ImageInfoTypes.Image:
                            m_ImageTimeLeft = TimeSpan.FromSeconds(ShowStyleItem.ShowStyle.DefaultInterval);
                            if (ShowStyleItem.ShowStyle.UseDeadLine)
                            {
                                // The deadline is compared only as a time of day against the UTC
                                // clock. A result below zero means the deadline falls after
                                // midnight, so one day is added. The time left is split over the
                                // images still to come, this one included: the images of earlier
                                // competitions and subgroups and those numbered before it count as
                                // shown. For example, a deadline of 21:00 with the clock at 20:00
                                // gives 3600 s; with 120 images still to come that is 30 s each.
                                var TotalSecondsLeft = (ShowStyleItem.ShowStyle.DeadlineTime.TimeOfDay - DateTime.UtcNow.TimeOfDay).TotalSeconds;
                                if (TotalSecondsLeft < 0)
                                    TotalSecondsLeft = TotalSecondsLeft + 86400;
                                int ImagesShown = CompTreeItem.SortedSelectedCompetitions.Take(m_IdxCompInfo).Sum(c => c.TotalImages)
                                    + CurCompetitionInfo.ImagesBeforeCurSubgroup + CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ImageDisplayNum - 1;
                                // Math.Max keeps the divisor at least 1, so the last image, or a
                                // count that has gone past the total, gets all the remaining time.
                                m_ImageTimeLeft = TimeSpan.FromSeconds(TotalSecondsLeft / Math.Max(1, TotalImageCount - ImagesShown));
                            }
                            break;
                        case ImageInfo.ImageInfoTypes.BlankTrailer:
                            m_ImageTimeLeft = TimeSpan.FromSeconds(ShowStyleItem.ShowStyle.BlankDuration);
                            break;
                    }
                    // Restores the one-second tick, in case the previous item ended on a shortened
                    // final tick.
                    m_Timer.Interval = 1000;
                    m_LastTimerStart = DateTime.UtcNow;
                    m_Timer.Enabled = true;
                    OnPropertyChanged("ImageTimeLeft");
                    OnPropertyChanged("ImageTimeLeft_Negative");
                    return;
                }
            }
            
            m_ImageTimeLeft = TimeSpan.MaxValue;
            cMELRADEX.cMELRADEXLog.InsertMsg("SetNextTimerInterval Timer disabled", true, true);

        }



        /// <summary>
        /// Dispose pattern that runs once: stops and releases the timer, closes both windows and
        /// resets the current competition's entity context.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (m_Timer != null)
                    {
                        m_Timer.Stop();
                        m_Timer.Dispose();
                        m_Timer = null;
                    }

                    if (this.ShowWindow != null)
                    {
                        this.ShowWindow.Close();
                        _ShowWindow = null;
                    }

                    if (ThumbnailWindow != null)
                    {
                        ThumbnailWindow.Close();
                        _ThumbnailWindow = null;
                    }

                    if (_CurCompetitionInfo != null)
                    {
                        _CurCompetitionInfo.ResetCompEntitiesContext();

                        _CurCompetitionInfo = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Keeps the show style, sets the critiques default from the DisplayCritiques bit of
        /// Option1, and binds each selected competition to this controller, logging each one while
        /// logging is active.
        /// </summary>
        public ImageController(ShowStyleItem ShowStyleItem)
        {
            _ShowStyleItem = ShowStyleItem;

            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                cMELRADEX.cMELRADEXLog.InsertMsg(
                    "ImageControler.New" + "\r\n" +
                    ShowStyleItem.ToString(),
                    true,
                    true
                );

            ShowCritiques = (_ShowStyleItem.ShowStyle.Option1 & (int)ShowStyle_Option1.DisplayCritiques) != 0;
            foreach (var c in CompTreeItem.SortedSelectedCompetitions)
            {
                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(
                        $"Selected {nameof(CompetitionInfo.DBData.CompetitionId)}={c.DBData.CompetitionId}, {nameof(CompetitionInfo.DBData.CompDate)}={c.DBData.CompDate}, {nameof(c.DBData.CompetitionTitle)}={c.DBData.CompetitionTitle}",
                        true,
                        true
                    );
                c.ImageController = this;
            }
        }

        /// <summary>
        /// Relays competition changes to bindings on this controller. ProposedImageInfo is passed
        /// on. ActiveImageInfo is passed on too and also refreshes the award buttons and, when the
        /// proposed item's type has changed, the caption key times. Other property names are
        /// ignored.
        /// </summary>
        private void _CurCompetitionInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ProposedImageInfo":
                    OnPropertyChanged("ProposedImageInfo");
                    break;
                case "ActiveImageInfo":
                    if (CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo != null &&
                        CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo.ImageInfoType != _CurCompetitionInfo_PropertyChanged_LastImageInfoType)
                    {
                        _CurCompetitionInfo_PropertyChanged_LastImageInfoType = CurCompetitionInfo.CurImageSubgroup.ProposedImageInfo.ImageInfoType;
                        OnPropertyChanged("CaptionOpacityDuration");
                        OnPropertyChanged("CaptionOpacityEnd");
                    }

                    OnPropertyChanged("AwardsButtonsVisibility");

                    OnPropertyChanged(e.PropertyName);
                    break;
            }
        }

        
        /// <summary>
        /// Works only when judging on one monitor. It opens the full view if it is not showing;
        /// otherwise it closes the view and unblanks.
        /// </summary>
        public void ToggleFullScreen()
        {
            if (g_IsJudging && !IsDualMonitor)
            {
                if(this.ShowWindow == null || !this.ShowWindow.IsVisible)
                {
                    ViewFullScreen();
                }
                else
                {
                    this.ShowWindow.Close();
                    _ShowWindow = null;
                    ShowContentVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Opens the full view without blocking, so the judging window stays usable. An existing
        /// ShowWindow is shown again; a new one is placed on the configured show screen. The
        /// caption is then reset as for a new item without starting the countdown, and the active
        /// image is selected again.
        /// </summary>
        public void ViewFullScreen()
        {
            int ProcIdx = 0;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.{nameof(ViewFullScreen)}", EnterExitTraceLevels.Low);

                if (this.ShowWindow == null)
                {
                    _ShowWindow = new ShowWindow(this, false);
                    this.ShowWindow.Owner = Application.Current.MainWindow;

                    Rect ScreenBounds = ScreenHandler.GetScreenBounds(this.ShowWindow, m_FullScreenConfig, false);

                    if (!g_UseFullScreenDisplays)
                    {
                        this.ShowWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        this.ShowWindow.Top = ScreenBounds.Top;
                        this.ShowWindow.Left = ScreenBounds.Left;
                        this.ShowWindow.Width = ScreenBounds.Width;
                        this.ShowWindow.Height = ScreenBounds.Height;
                        this.ShowWindow.WindowStyle = WindowStyle.None;
                        this.ShowWindow.ShowInTaskbar = false;
                        // Topmost only on a real second monitor, so a simulated dual screen on one
                        // monitor does not stay above the judging window.
                        this.ShowWindow.Topmost = IsDualMonitor && !g_SimulateDualScreen;
                        this.ShowWindow.ResizeMode = ResizeMode.NoResize;
                    }
                }

                this.ShowWindow.Show();
                OnPropertyChanged("CaptionOpacityDuration");
                OnPropertyChanged("CaptionOpacityEnd");
                OnPropertyChanged("JudgingButtonsVisibility");

                InitForNewImage();
                bool restartCaptionSB = false;
                AdjustCaptionAnimation(ref restartCaptionSB);
                if (CurCompetitionInfo != null && CurCompetitionInfo.CurImageSubgroup != null && CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo != null)
                {
                    CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo.ResetAwardsGranted();
                    CurCompetitionInfo.CurImageSubgroup.ActiveImageInfoSelect(CurCompetitionInfo.CurImageSubgroup.ActiveImageInfo, true, true);
                }
                InitForNewImageEnd(false);
                OnPropertyChanged("ImageCaptionVisibility");
            }
            catch (Exception e)
            {
                g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
            }
        }

        /// <summary>
        /// Closes the full view and unblanks. With no full view open, the exception goes to
        /// DebugNotify.
        /// </summary>
        public void ExitFullScreenView()
        {
            int ProcIdx = 0;

            try
            {
                ProcIdx = cMELRADEX.MELRADEXEnter($"{ModuleName}.{nameof(ExitFullScreenView)}", EnterExitTraceLevels.Low);

                this.ShowWindow.Close();
                _ShowWindow = null;
                ShowContentVisibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                g_WPFThemes.DebugNotify(e);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(ProcIdx);
            }
        }

        /// <summary>
        /// Stops the countdown without changing the time left. It does nothing once the timer has
        /// been disposed and cleared.
        /// </summary>
        public void StopTimer()
        {
            if (m_Timer != null)
                m_Timer.Stop();
        }

        /// <summary>
        /// Prepares changed ImagesInCompetition rows, then saves the current competition's entity
        /// context. For each changed row, Score is set to RealScore rounded to an integer;
        /// Convert.ToInt32 rounds halves to even, so 7.5 gives 8 and 8.5 gives 8. AlterDate and
        /// AlterUser are stamped only when RealScore, Place, SeqId, SeqImageNum or TitleOverride
        /// differ from the loaded values.
        /// </summary>
        internal void SaveChanges()
        {
            if(CurCompetitionInfo != null)
            {
                foreach (var Entry in CurCompetitionInfo.CompEntitiesContext.ChangeTracker.Entries<ImagesInCompetition>())
                {
                    if (Entry.State != EntityState.Unchanged)
                    {
                        var OrgValues = Entry.OriginalValues;
                        // The casts require the stored types: float, int, int, short and string,
                        // in that order.
                        var AnyComponentChanged =
                            (float)(OrgValues["RealScore"]) != Entry.Entity.RealScore
                            || (int)(OrgValues["Place"]) != Entry.Entity.Place
                            || (int)(OrgValues["SeqId"]) != Entry.Entity.SeqId
                            || (short)(OrgValues["SeqImageNum"]) != Entry.Entity.SeqImageNum
                            || (string)(OrgValues["TitleOverride"]) != Entry.Entity.TitleOverride;
                         
                        Entry.Entity.Score = Convert.ToInt32(Entry.Entity.RealScore);
                        if (AnyComponentChanged)
                        {
                            Entry.Entity.AlterDate = DateTime.UtcNow;
                            Entry.Entity.AlterUser = g_LocalOptions.LastAlterUserId;
                        }
                    }
                }

                g_cICMDb.SaveChanges(CurCompetitionInfo.CompEntitiesContext);
            }

        }
    }
}

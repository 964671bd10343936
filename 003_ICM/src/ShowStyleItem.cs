/*
 * Wraps a ShowStyle database entity so WPF bindings can edit it, turning each bit of its Option1
 * integer into a bool property that raises PropertyChanged. Static members hold one shared
 * ICMContext and two lazily filled collections, split by StyleType 0 and 1. LoadShowStyles fills
 * both collections in one pass, marks rows that lack the MigratedToV5 bit, and saves through that
 * same context. Items from the collections wrap the loaded entities by reference, so property
 * setters change those entities directly. Clone builds a new entity with a fresh Guid, and
 * SortOptions supplies fixed text and enum pairs for a picker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using LandaRia;
using LorsaVik.Models;
using VPEnumsLib;
using WelviRo;

namespace ICM
{
    public class ShowStyleItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Prefix for the trace name passed to MELRADEXEnter, giving
        /// "ShowStyleItem.LoadShowStyles".
        /// </summary>
        static string ModuleName = "ShowStyleItem";
        /// <summary>
        /// One context shared by every instance and by the static loader. It is created on first
        /// read of ShowEntitiesContext and only assigned while null, so later loads and saves reuse
        /// it.
        /// </summary>
        private static ICMContext _ShowEntitiesContext;
        /// <summary>
        /// Once created, these two collections are cleared and refilled on reload rather than
        /// replaced. Bindings that hold the same instance therefore see the new contents.
        /// </summary>
        private static ObservableCollection<ShowStyleItem> _ShowShowStyles;
        private static ObservableCollection<ShowStyleItem> _JudgeShowStyles;
        /// <summary>
        /// The wrapped entity. Every flag property reads and writes its Option1 field in place.
        /// </summary>
        private ShowStyle _ShowStyle;
        /// <summary>
        /// Built once on first read of SortOptions, then shared by all callers.
        /// </summary>
        private static List<SortOptionItem> _SortOptions;

        public event PropertyChangedEventHandler PropertyChanged;

        // this method is called by the Set accessor of each property
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Creates the context on first access with CreateICMContext(false) and returns the same
        /// object afterwards.
        /// </summary>
        public static ICMContext ShowEntitiesContext
        {
            get
            {
                if (_ShowEntitiesContext == null)
                {
                    _ShowEntitiesContext = ICMGlobals.g_cICMDb.CreateICMContext(false);
                }
                return _ShowEntitiesContext;
            }
        }

        /// <summary>
        /// Reading either this property or JudgeShowStyles while its field is null loads both
        /// lists. If the database is unavailable, LoadShowStyles returns at once, so this getter
        /// returns null and tries again on the next read.
        /// </summary>
        public static ObservableCollection<ShowStyleItem> ShowShowStyles
        {
            get
            {
                if (_ShowShowStyles == null)
                {
                    LoadShowStyles();
                }
                return _ShowShowStyles;
            }
        }

        /// <summary>
        /// Runs two queries, one for StyleType 0 into _ShowShowStyles and one for StyleType 1 into
        /// _JudgeShowStyles. Each query takes rows for the current club plus rows with ClubId 0,
        /// sorted by StyleName. It applies the V5 flag migration to each row, wraps it, and saves
        /// the context once at the end.
        /// </summary>
        public static void LoadShowStyles()
        {
            // Stays 0 if MELRADEXEnter itself throws, and that value is what the finally block
            // then passes to MELRADEXExit.
            int slot = 0;

            // This return comes before the try block, so no trace is entered or exited, and both
            // collections keep their current contents, null included.
            if (!ICMGlobals.g_DatabaseAvailable)
            {
                return;
            }

            try
            {
                // The slot from MELRADEXEnter is passed to MELRADEXExit in the finally block, so enter and
                // exit stay paired even when a query throws.
                slot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadShowStyles", MELRADEXBase.EnterExitTraceLevels.L1);

                // The first call creates the collection; later calls clear the existing one so
                // bound views stay attached to it.
                if (_ShowShowStyles == null)
                {
                    _ShowShowStyles = new ObservableCollection<ShowStyleItem>();
                }
                else
                {
                    _ShowShowStyles.Clear();
                }

                // ToList runs inside the lambda, so the query executes within ExecuteLinqQuery.
                // The second argument is passed through to that helper as a label.
                foreach (ShowStyle showStyle in EntityHelper.ExecuteLinqQuery(() =>
                    ShowEntitiesContext.ShowStyles
                        .Where(ss => (ss.ClubId == ICMGlobals.g_ClubId || ss.ClubId == 0) && ss.StyleType == 0)
                        .OrderBy(ss => ss.StyleName).ToList(), "ShowStyleItems"))
                {
                    // One-time migration for rows without the MigratedToV5 bit: the bit is set,
                    // and DisplayTitles is turned on when ImageTitleDuration is positive. For
                    // example, an unmigrated row with duration 5.0 gets both bits, while one with
                    // 0.0 gets only MigratedToV5. Rows already marked are skipped, so a user's
                    // later choice to clear DisplayTitles is not undone by a reload.
                    if ((showStyle.Option1 & (int)VPEnums.ShowStyle_Option1.MigratedToV5) == 0)
                    {
                        showStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.MigratedToV5;
                        if (showStyle.ImageTitleDuration > 0.0)
                        {
                            showStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayTitles;
                        }
                    }
                    _ShowShowStyles.Add(new ShowStyleItem(showStyle));
                }

                // Same steps as the first list, but for StyleType 1 rows.
                if (_JudgeShowStyles == null)
                {
                    _JudgeShowStyles = new ObservableCollection<ShowStyleItem>();
                }
                else
                {
                    _JudgeShowStyles.Clear();
                }

                foreach (ShowStyle showStyle in EntityHelper.ExecuteLinqQuery(() =>
                    ShowEntitiesContext.ShowStyles
                        .Where(ss => (ss.ClubId == ICMGlobals.g_ClubId || ss.ClubId == 0) && ss.StyleType == 1)
                        .OrderBy(ss => ss.StyleName).ToList(), "ShowStyleItems"))
                {
                    if ((showStyle.Option1 & (int)VPEnums.ShowStyle_Option1.MigratedToV5) == 0)
                    {
                        showStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.MigratedToV5;
                        if (showStyle.ImageTitleDuration > 0.0)
                        {
                            showStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayTitles;
                        }
                    }
                    _JudgeShowStyles.Add(new ShowStyleItem(showStyle));
                }
                // Saves the shared context so the Option1 changes made by the migration above are
                // stored.
                ICMGlobals.g_cICMDb.SaveChanges(ShowEntitiesContext);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, null, "", "");
            }
            finally
            {
                // Runs on success and failure alike, so every MELRADEXEnter above gets its
                // matching exit.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(slot);
            }
        }

        public static ObservableCollection<ShowStyleItem> JudgeShowStyles
        {
            get
            {
                if (_JudgeShowStyles == null)
                {
                    LoadShowStyles();
                }
                return _JudgeShowStyles;
            }
        }

        /// <summary>
        /// Writes to the entity and raises the notice only when the name really changes.
        /// </summary>
        public string StyleName
        {
            get { return ShowStyle.StyleName; }
            set
            {
                if (value != ShowStyle.StyleName)
                {
                    ShowStyle.StyleName = value;
                    this.OnPropertyChanged("StyleName");
                }
            }
        }

        /// <summary>
        /// Exposes the wrapped entity itself, not a copy; Clone and ToString read its fields
        /// through this property.
        /// </summary>
        public ShowStyle ShowStyle { get { return _ShowStyle; } }

        /// <summary>
        /// This getter and setter pair is the pattern for most flags below. The getter tests one
        /// Option1 bit; the setter ORs the bit in for true or ANDs it out for false, then raises
        /// PropertyChanged even if the bit was already in that state.
        /// </summary>
        public bool DisplayImageBorders
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayImageBorder) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayImageBorder;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayImageBorder;
                }
                this.OnPropertyChanged("DisplayImageBorders");
            }
        }

        public bool LoopShow
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.LoopShow) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.LoopShow;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.LoopShow;
                }
                this.OnPropertyChanged("LoopShow");
            }
        }

        public bool DisplayVoting
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayVoting) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayVoting;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayVoting;
                }
                this.OnPropertyChanged("DisplayVoting");
            }
        }

        public bool WildlifeCaption
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.WildlifeCaption) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.WildlifeCaption;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.WildlifeCaption;
                }
                this.OnPropertyChanged("WildlifeCaption");
            }
        }

        public bool DisplayCritiques
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayCritiques) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayCritiques;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayCritiques;
                }
                this.OnPropertyChanged("DisplayCritiques");
            }
        }

        public bool CritiquesOverThumbs
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.CritiquesOverThumbs) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.CritiquesOverThumbs;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.CritiquesOverThumbs;
                }
                this.OnPropertyChanged("CritiquesOverThumbs");
            }
        }

        public bool CaptionsAtTop
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.CaptionsAtTop) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.CaptionsAtTop;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.CaptionsAtTop;
                }
                this.OnPropertyChanged("CaptionsAtTop");
            }
        }

        /// <summary>
        /// The property name differs from the bit it maps to, UseOnlyMultiCompAwards, so bindings
        /// must use MultiCompMode.
        /// </summary>
        public bool MultiCompMode
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.UseOnlyMultiCompAwards) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.UseOnlyMultiCompAwards;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.UseOnlyMultiCompAwards;
                }
                this.OnPropertyChanged("MultiCompMode");
            }
        }

        public bool DisplayUserId
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayUserId) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayUserId;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayUserId;
                }
                this.OnPropertyChanged("DisplayUserId");
            }
        }

        public bool DisplayMemberId
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayMemberId) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayMemberId;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayMemberId;
                }
                this.OnPropertyChanged("DisplayMemberId");
            }
        }

        /// <summary>
        /// Maps to the SelectOnlyWildlife bit.
        /// </summary>
        public bool OnlyWildlife
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.SelectOnlyWildlife) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.SelectOnlyWildlife;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.SelectOnlyWildlife;
                }
                this.OnPropertyChanged("OnlyWildlife");
            }
        }

        public bool SortByOrigOrg
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.SortByOrigOrg) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.SortByOrigOrg;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.SortByOrigOrg;
                }
                this.OnPropertyChanged("SortByOrigOrg");
            }
        }

        /// <summary>
        /// Stores the given entity by reference, so edits through this item change that same object
        /// and any other holder of it sees them.
        /// </summary>
        public ShowStyleItem(ShowStyle ShowStyle)
        {
            _ShowStyle = ShowStyle;
        }

        public bool DisplayImageCounter
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayImageCounter) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayImageCounter;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayImageCounter;
                }
                this.OnPropertyChanged("DisplayImageCounter");
            }
        }

        public bool DisplayCompLevelCode
        {
            get { return ((_ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayCompLevelCode) != 0); }
            set
            {
                if (value)
                {
                    _ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayCompLevelCode;
                }
                else
                {
                    _ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayCompLevelCode;
                }
                this.OnPropertyChanged("DisplayCompLevelCode");
            }
        }

        /// <summary>
        /// True when the style belongs to a specific club (ClubId not 0), or when the current
        /// global club id is 1. For example, a ClubId 0 style gives false while g_ClubId is 5, and
        /// true while g_ClubId is 1.
        /// </summary>
        public bool AllowSave
        {
            get
            {
                return ((ShowStyle.ClubId != 0) || (ICMGlobals.g_ClubId == 1));
            }
        }

        public static readonly int AwardFilter_AllImagesNumeric = 999;
        public static readonly int AwardFilter_AutoNumeric = 998;

        /// <summary>
        /// An unchangeable pair of display text and sort enum for a selector. SortOptionValue is
        /// given as an int to match the numeric SortOption field that ToString casts back to the
        /// enum.
        /// </summary>
        public class SortOptionItem
        {
            private string _DisplayText;
            private VPEnums.ShowStyle_SortOptions _SortOptionValue;
            public string DisplayText { get { return _DisplayText; } }
            public int SortOptionValue { get { return (int)(_SortOptionValue); } }

            public SortOptionItem(string DisplayText, VPEnums.ShowStyle_SortOptions SortOptionValue)
            {
                _DisplayText = DisplayText;
                _SortOptionValue = SortOptionValue;
            }
        }

        /// <summary>
        /// The order of the Add calls is the order shown to the user. The same list object is
        /// returned on every call, so a change one caller makes to it is seen by all others.
        /// </summary>
        public static List<SortOptionItem> SortOptions
        {
            get
            {
                if (_SortOptions == null)
                {
                    _SortOptions = new List<SortOptionItem>();
                    _SortOptions.Add(new SortOptionItem("Random Sequence", VPEnums.ShowStyle_SortOptions.Random));
                    _SortOptions.Add(new SortOptionItem("Competition Level and Random Sequence", VPEnums.ShowStyle_SortOptions.ByLevelAndRandom));
                    _SortOptions.Add(new SortOptionItem("By Titles", VPEnums.ShowStyle_SortOptions.ByTitle));
                    _SortOptions.Add(new SortOptionItem("By ascending Award Numeric, descending Scores", VPEnums.ShowStyle_SortOptions.ByAscPlaceDescScore));
                    _SortOptions.Add(new SortOptionItem("By descending Award Numeric, ascending Scores", VPEnums.ShowStyle_SortOptions.ByDescPlaceAscScore));
                    _SortOptions.Add(new SortOptionItem("By descending Award Numeric", VPEnums.ShowStyle_SortOptions.ByDescAwardNumericRandom));
                    _SortOptions.Add(new SortOptionItem("By Author", VPEnums.ShowStyle_SortOptions.ByAuthor));
                    _SortOptions.Add(new SortOptionItem("By Author, descending", VPEnums.ShowStyle_SortOptions.ByAuthorDesc));
                    _SortOptions.Add(new SortOptionItem("By Rank (manual sort order set in judging)", VPEnums.ShowStyle_SortOptions.ByRank));
                    _SortOptions.Add(new SortOptionItem("By ascending Votes", VPEnums.ShowStyle_SortOptions.ByVotingAsc));
                    _SortOptions.Add(new SortOptionItem("By descending Votes", VPEnums.ShowStyle_SortOptions.ByVotingDesc));
                }
                return _SortOptions;
            }
        }

        /// <summary>
        /// Instance wrapper that lets a binding on a single item reach the static SortOptions list.
        /// </summary>
        public List<SortOptionItem> SortOptionList
        {
            get
            {
                return SortOptions;
            }
        }

        /// <summary>
        /// True only when UseTimer is on and the HideTimer bit is clear.
        /// </summary>
        public bool DisplayTimer
        {
            get
            {
                return (ShowStyle.UseTimer && ((ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.HideTimer) == 0));
            }
            // Clears HideTimer only when the timer is in use and the value is true; every other
            // case sets HideTimer. So while UseTimer is false, setting true still sets HideTimer
            // and the getter stays false. The notice is raised only when Option1 actually changes.
            set
            {
                int tmpOption1 = ShowStyle.Option1;
                if (ShowStyle.UseTimer && value)
                {
                    tmpOption1 &= ~(int)VPEnums.ShowStyle_Option1.HideTimer;
                }
                else
                {
                    tmpOption1 |= (int)VPEnums.ShowStyle_Option1.HideTimer;
                }
                if (tmpOption1 != ShowStyle.Option1)
                {
                    ShowStyle.Option1 = tmpOption1;
                    this.OnPropertyChanged("DisplayTimer");
                }
            }
        }

        /// <summary>
        /// Reversed sense: true means the TitleBelowImage bit is clear. Setting true clears the
        /// bit, setting false sets it, and a change notice is sent only when Option1 changes.
        /// </summary>
        public bool AllowTitleToOverlayImage
        {
            get
            {
                return ((ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.TitleBelowImage) == 0);
            }
            set
            {
                int tmpOption1 = ShowStyle.Option1;
                if (value)
                {
                    tmpOption1 &= ~(int)VPEnums.ShowStyle_Option1.TitleBelowImage;
                }
                else
                {
                    tmpOption1 |= (int)VPEnums.ShowStyle_Option1.TitleBelowImage;
                }
                if (tmpOption1 != ShowStyle.Option1)
                {
                    ShowStyle.Option1 = tmpOption1;
                    this.OnPropertyChanged("AllowTitleToOverlayImage");
                }
            }
        }

        /// <summary>
        /// Builds the new Option1 in a temporary value and compares it, so a notice is raised only
        /// when the bit really flips.
        /// </summary>
        public bool HighContrastCaptions
        {
            get
            {
                return ((ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.HighContrastCaptions) != 0);
            }
            set
            {
                int tmpOption1 = ShowStyle.Option1;
                if (value)
                {
                    tmpOption1 |= (int)VPEnums.ShowStyle_Option1.HighContrastCaptions;
                }
                else
                {
                    tmpOption1 &= ~(int)VPEnums.ShowStyle_Option1.HighContrastCaptions;
                }
                if (tmpOption1 != ShowStyle.Option1)
                {
                    ShowStyle.Option1 = tmpOption1;
                    this.OnPropertyChanged("HighContrastCaptions");
                }
            }
        }

        /// <summary>
        /// A stored 0.0 is treated as unset and reported as 100.0. The setter also maps 0 to 100,
        /// so it never stores 0.
        /// </summary>
        public double CaptionFontScalingFactor
        {
            get
            {
                if ((ShowStyle.FloatOption1 == 0.0))
                    return 100.0;
                return ShowStyle.FloatOption1;
            }
            // Setting 100 on an entity whose stored value is still 0.0 compares 100 with 0, so it
            // stores 100 and raises the notice even though the getter already returned 100.
            set
            {
                if (value == 0.0)
                    value = 100.0;
                if (value != ShowStyle.FloatOption1)
                {
                    ShowStyle.FloatOption1 = value;
                    this.OnPropertyChanged("CaptionFontScalingFactor");
                }
            }
        }

        /// <summary>
        /// Turning the timer on also clears HideTimer, so DisplayTimer reads true at once. Turning
        /// it off leaves HideTimer as it is, and DisplayTimer reads false either way. DisplayTimer
        /// is notified too because its value depends on this one.
        /// </summary>
        public bool UseTimer
        {
            get
            {
                return ShowStyle.UseTimer;
            }
            set
            {
                if (value != ShowStyle.UseTimer)
                {
                    ShowStyle.UseTimer = value;
                    if (value)
                    {
                        ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.HideTimer;
                    }
                    this.OnPropertyChanged("DisplayTimer");
                    this.OnPropertyChanged("UseTimer");
                }
            }
        }

        /// <summary>
        /// Turning titles on when ImageTitleDuration is 0.0 sets the duration to 9999 so it is no
        /// longer zero. Turning them off clears only the bit and leaves the duration as it is.
        /// </summary>
        public bool DisplayTitles
        {
            get
            {
                return ((ShowStyle.Option1 & (int)VPEnums.ShowStyle_Option1.DisplayTitles) != 0);
            }
            set
            {
                if (value)
                {
                    if ((ShowStyle.ImageTitleDuration == 0.0))
                    {
                        ShowStyle.ImageTitleDuration = 9999f;
                    }
                    ShowStyle.Option1 |= (int)VPEnums.ShowStyle_Option1.DisplayTitles;
                }
                else
                {
                    ShowStyle.Option1 &= ~(int)VPEnums.ShowStyle_Option1.DisplayTitles;
                }
                this.OnPropertyChanged("DisplayTitles");
            }
        }

        /// <summary>
        /// Copies the listed entity fields into a new ShowStyle with a new Guid, AlterDate set to
        /// the current UTC time, and AlterUser taken from local options. StyleName is copied
        /// unchanged. The copy is only wrapped and returned, not added to either static list.
        /// </summary>
        public ShowStyleItem Clone()
        {
            ShowStyle newCopy = new ShowStyle
            {
                ShowStyleId = Guid.NewGuid(),
                AdvanceWithTimer = ShowStyle.AdvanceWithTimer,
                AlterDate = DateTime.UtcNow,
                AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                AwardFilter = ShowStyle.AwardFilter,
                AwardId = ShowStyle.AwardId,
                BlankDuration = ShowStyle.BlankDuration,
                ClubId = ShowStyle.ClubId,
                CombineLevels = ShowStyle.CombineLevels,
                DeadlineTime = ShowStyle.DeadlineTime,
                DefaultInterval = ShowStyle.DefaultInterval,
                DefaultTransition = ShowStyle.DefaultTransition,
                DefaultTransTime = ShowStyle.DefaultTransTime,
                FillScreen = ShowStyle.FillScreen,
                Flags = ShowStyle.Flags,
                FloatOption1 = ShowStyle.FloatOption1,
                FloatOption2 = ShowStyle.FloatOption2,
                GroupAcceptances = ShowStyle.GroupAcceptances,
                ImageTitleDuration = ShowStyle.ImageTitleDuration,
                MinScore = ShowStyle.MinScore,
                Option1 = ShowStyle.Option1,
                Option2 = ShowStyle.Option2,
                ShowAuthors = ShowStyle.ShowAuthors,
                ShowFullScreen = ShowStyle.ShowFullScreen,
                ShowFullScreenTitles = ShowStyle.ShowFullScreenTitles,
                ShowNonWinningAuthors = ShowStyle.ShowNonWinningAuthors,
                ShowScores = ShowStyle.ShowScores,
                ShowWinners = ShowStyle.ShowWinners,
                SortOption = ShowStyle.SortOption,
                StyleDescription = ShowStyle.StyleDescription,
                StyleName = ShowStyle.StyleName,
                StyleType = ShowStyle.StyleType,
                SubgroupTitleDuration = ShowStyle.SubgroupTitleDuration,
                UseDeadLine = ShowStyle.UseDeadLine,
                UseTimer = ShowStyle.UseTimer
            };
            // Overrides the copied ClubId: 0 when the current club id is 1, otherwise the current
            // club. Combined with AllowSave, a clone made under club 5 gets ClubId 5, and one made
            // under club 1 gets 0 while g_ClubId is 1, so both read AllowSave true for the club
            // that made them.
            if (ICMGlobals.g_ClubId == 1)
            {
                newCopy.ClubId = 0;
            }
            else
            {
                newCopy.ClubId = ICMGlobals.g_ClubId;
            }
            return new ShowStyleItem(newCopy);
        }

        /// <summary>
        /// Builds a multi-line text dump for diagnostics, with roughly six to nine values per line
        /// separated by newlines.
        /// </summary>
        public override string ToString()
        {
            // Starts with a large capacity so the appends rarely need to grow the buffer.
            StringBuilder tmp = new StringBuilder(8000);
            tmp.AppendFormat("ShowStyleItem StyleName={0}", ShowStyle.StyleName);
            // Casts the numeric fields StyleType, DefaultTransition, Option1 and SortOption to
            // their VPEnums types so the output shows enum text rather than bare numbers.
            tmp.AppendFormat(", StyleDescription={0}", (VPEnums.ShowStyle_StyleTypes)(ShowStyle.StyleType));
            tmp.Append(Environment.NewLine);
            tmp.AppendFormat("SubgroupTitleDuration={0:n1}", ShowStyle.SubgroupTitleDuration);
            tmp.AppendFormat(", ImageTitleDuration={0:n1}", ShowStyle.ImageTitleDuration);
            tmp.AppendFormat(", DefaultInterval={0:n1}", ShowStyle.DefaultInterval);
            tmp.AppendFormat(", DefaultTransTime={0:n2}", ShowStyle.DefaultTransTime);
            tmp.AppendFormat(", BlankDuration={0:n1}", ShowStyle.BlankDuration);
            tmp.AppendFormat(", DefaultTransition={0}", (VPEnums.ShowStyle_TransitionTypes)(ShowStyle.DefaultTransition));
            tmp.Append(Environment.NewLine);
            // These lines read the computed properties, not raw fields, so derived results such as
            // DisplayTimer (UseTimer combined with the HideTimer bit) appear as the UI sees them.
            tmp.AppendFormat("AllowSave={0}", AllowSave);
            tmp.AppendFormat(", AllowTitleToOverlayImage={0}", AllowTitleToOverlayImage);
            tmp.AppendFormat(", DisplayCompLevelCode={0}", DisplayCompLevelCode);
            tmp.AppendFormat(", DisplayImageCounter={0}", DisplayImageCounter);
            tmp.AppendFormat(", DisplayMemberId={0}", DisplayMemberId);
            tmp.AppendFormat(", DisplayTimer={0}", DisplayTimer);
            tmp.AppendFormat(", DisplayTitles={0}", DisplayTitles);
            tmp.AppendFormat(", DisplayUserId={0}", DisplayUserId);
            tmp.Append(Environment.NewLine);
            tmp.AppendFormat("MultiCompMode={0}", MultiCompMode);
            tmp.AppendFormat(", OnlyWildlife={0}", OnlyWildlife);
            tmp.AppendFormat(", UseTimer={0}", UseTimer);
            tmp.AppendFormat(", AdvanceWithTimer={0}", ShowStyle.AdvanceWithTimer);
            tmp.AppendFormat(", AlterDate={0}", ShowStyle.AlterDate);
            tmp.AppendFormat(", AlterUser={0}", ShowStyle.AlterUser);
            tmp.Append(Environment.NewLine);
            tmp.AppendFormat("AwardFilter={0}", ShowStyle.AwardFilter);
            tmp.AppendFormat(", AwardId={0}", ShowStyle.AwardId);
            tmp.AppendFormat(", ClubId={0}", ShowStyle.ClubId);
            tmp.AppendFormat(", CombineLevels={0}", ShowStyle.CombineLevels);
            tmp.AppendFormat(", DeadlineTime={0}", ShowStyle.DeadlineTime);
            tmp.AppendFormat(", FillScreen={0}", ShowStyle.FillScreen);
            tmp.AppendFormat(", Flags={0}", ShowStyle.Flags);
            tmp.AppendFormat(", FloatOption1={0}", ShowStyle.FloatOption1);
            tmp.AppendFormat(", FloatOption2={0}", ShowStyle.FloatOption2);
            tmp.Append(Environment.NewLine);
            tmp.AppendFormat("GroupAcceptances={0}", ShowStyle.GroupAcceptances);
            tmp.AppendFormat(", MinScore={0:n0}", ShowStyle.MinScore);
            tmp.AppendFormat(", Option1={0}", (VPEnums.ShowStyle_Option1)(ShowStyle.Option1));
            tmp.AppendFormat(", Option2={0}", ShowStyle.Option2);
            tmp.AppendFormat(", ShowAuthors={0}", ShowStyle.ShowAuthors);
            tmp.AppendFormat(", ShowFullScreen={0}", ShowStyle.ShowFullScreen);
            tmp.AppendFormat(", ShowFullScreenTitles={0}", ShowStyle.ShowFullScreenTitles);
            tmp.Append(Environment.NewLine);
            tmp.AppendFormat("ShowNonWinningAuthors={0}", ShowStyle.ShowNonWinningAuthors);
            tmp.AppendFormat(", ShowScores={0}", ShowStyle.ShowScores);
            tmp.AppendFormat(", ShowStyleId={0}", ShowStyle.ShowStyleId);
            tmp.AppendFormat(", ShowWinners={0}", ShowStyle.ShowWinners);
            tmp.AppendFormat(", SortOption={0}", (VPEnums.ShowStyle_SortOptions)(ShowStyle.SortOption));
            tmp.AppendFormat(", StyleDescription={0}", ShowStyle.StyleDescription);
            tmp.AppendFormat(", UseDeadLine={0}", ShowStyle.UseDeadLine);
            tmp.AppendFormat(", UseTimer={0}", ShowStyle.UseTimer);

            return tmp.ToString();
        }
    }
}

/*
 * A WPF dialog for editing one ShowStyleItem in judging or show mode, which saves, copies, renames
 * or deletes it through the context shared by all ShowStyleItems,
 * ShowStyleItem.ShowEntitiesContext. The constructor stores the mode and the item and wires the
 * handlers. Loaded sets the theme and remembers the description that later renames may replace.
 * The bound list properties build their data on first read: award filters and award sets come from
 * database queries limited to ICMGlobals.g_ClubId, and transitions come from a fixed table. Each
 * button handler saves the shared context, sets m_KeepChanges and closes; any other close sets
 * modified ShowStyle entries back to Unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelviRo;

namespace ICM
{
    /// <summary>
    /// Interaction logic for ShowStyleEdit.xaml
    /// </summary>
    public partial class ShowStyleEdit : Window
    {
        #region Class-local vars

        /// <summary>
        /// Prefix for the trace names passed to MELRADEXEnter, giving names such as
        /// "ShowStyleEdit.btnStyleSave_Click".
        /// </summary>
        private const string ModuleName = "ShowStyleEdit";

        /// <summary>
        /// Set just before Close by each handler whose save succeeded, so the Closing handler
        /// leaves the tracked entries as they are.
        /// </summary>
        private bool m_KeepChanges;
        /// <summary>
        /// Holds the description that Rename and Save As treat as still unedited. It is the loaded
        /// description only for styles with ClubId 0, and an empty string for all others.
        /// </summary>
        private string m_OriginalDescription;

        #endregion

        #region --- Data Properties ---

        private bool _ForJudging;
        public bool ForJudging
        {
            get
            {
                return _ForJudging;
            }
        }
        public bool ForShow
        {
            get
            {
                return !ForJudging;
            }
        }

        /// <summary>
        /// Stays null unless Save As completes; the caller can read it after the dialog closes to
        /// find the copy that was created.
        /// </summary>
        private ShowStyleItem _AddedStyleItem;
        public ShowStyleItem AddedStyleItem
        {
            get
            {
                return _AddedStyleItem;
            }
        }
        /// <summary>
        /// Collapsed rather than Hidden, so the controls bound to this property take no layout
        /// space in show mode.
        /// </summary>
        public Visibility VisibilityOnlyWhenJudging
        {
            get
            {
                if (ForJudging)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public Visibility VisibilityOnlyWhenShow
        {
            get
            {
                if (ForJudging)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Reads StyleItem.AllowSave when the binding evaluates. The window raises no change
        /// notification for it, so the value is fixed once the binding has read it.
        /// </summary>
        public Visibility SaveVisibility
        {
            get
            {
                if (StyleItem.AllowSave)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        private ShowStyleItem _StyleItem;
        public ShowStyleItem StyleItem
        {
            get
            {
                return _StyleItem;
            }
        }

        /// <summary>
        /// Built on the first read and cached for the life of the window.
        /// </summary>
        private List<AwardFilterItem> _AwardFilterList;
        public List<AwardFilterItem> AwardFilterList
        {
            get
            {
                if (_AwardFilterList == null)
                {
                    // The wrapper is disposed at the end of the using block, so all three queries
                    // must be materialised with ToList inside it.
                    using (LorsaVik.ICMContextWrapper lCtxt = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        LorsaVik.Models.ICMContext CurrentEntityContext = lCtxt.ICMContext;

                        // Collects the award sets that the club's competition types refer to. The
                        // next statement adds those that the club's individual competitions refer
                        // to, and an id found in both lists is harmless to the Contains filter.
                        List<System.Guid> AwardSetIds =
                           (from a in CurrentEntityContext.CompTypeAwardSets
                            join ct in CurrentEntityContext.CompetitionTypes on a.CompTypeId equals ct.CompTypeId
                            where ct.ClubId == ICMGlobals.g_ClubId
                            select a.AwardSetId).Distinct().ToList();

                        AwardSetIds.AddRange(
                          (from a in CurrentEntityContext.CompAwardSets
                           join c in CurrentEntityContext.Competitions on a.CompetitionId equals c.CompetitionId
                           where c.ClubId == ICMGlobals.g_ClubId
                           select a.AwardSetId).Distinct().ToList()
                          );

                        // Sorting by AwardNumeric places awards with equal numbers next to each
                        // other, which the merge loop below depends on.
                        _AwardFilterList =
                          (from aw in CurrentEntityContext.Awards
                           where AwardSetIds.Contains(aw.AwardSetId)
                           orderby aw.AwardNumeric
                           select new AwardFilterItem()
                           {
                               AwardName = aw.AwardNameJudge,
                               AwardNumeric = aw.AwardNumeric,
                               AwardId = aw.AwardId,
                           }).ToList();
                    }

                    //Combine juniors and seniors.
                    for (int i = _AwardFilterList.Count - 2; i >= 0; i--)
                    {
                        // The loop walks backward so that RemoveAt(i + 1) never shifts an index
                        // not yet visited. For example, [10 Gold, 10 Gold, 20 Silver, 20 Merit]
                        // becomes [10 Gold, 20 (Various Awards)]. A run of three merges from its
                        // end toward its start. An empty or one-item list skips the loop.
                        if (_AwardFilterList[i].AwardNumeric == _AwardFilterList[i + 1].AwardNumeric)
                        {
                            if (_AwardFilterList[i].AwardName != _AwardFilterList[i + 1].AwardName)
                            {
                                _AwardFilterList[i].AwardName = "(Various Awards)";
                            }
                            _AwardFilterList.RemoveAt(i + 1);
                        }
                    }

                    // Appended after the merge, so this entry is always last and never merged with
                    // a real award.
                    AwardFilterItem c_AllImages = new AwardFilterItem();
                    c_AllImages.AwardName = "[All Images]";
                    c_AllImages.AwardNumeric = ShowStyleItem.AwardFilter_AllImagesNumeric;

                    _AwardFilterList.Add(c_AllImages);

                    // Inserted at index 0, so it is always the first entry.
                    AwardFilterItem c_Auto = new AwardFilterItem();
                    c_Auto.AwardName = "[Use Award Set Definitions]";
                    c_Auto.AwardNumeric = ShowStyleItem.AwardFilter_AutoNumeric;

                    _AwardFilterList.Insert(0, c_Auto);
                }

                return _AwardFilterList;
            }
        }

        /// <summary>
        /// Built on the first read and cached; it uses the same two club-scoped award set queries
        /// as AwardFilterList.
        /// </summary>
        private List<AwardSetListItem> _AwardSetList;
        public List<AwardSetListItem> AwardSetList
        {
            get
            {
                if (_AwardSetList == null)
                {
                    using (LorsaVik.ICMContextWrapper lCtxt = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        LorsaVik.Models.ICMContext CurrentEntityContext = lCtxt.ICMContext;
                        List<System.Guid> AwardSetIds =
                           (from a in CurrentEntityContext.CompTypeAwardSets
                            join ct in CurrentEntityContext.CompetitionTypes on a.CompTypeId equals ct.CompTypeId
                            where ct.ClubId == ICMGlobals.g_ClubId
                            select a.AwardSetId).Distinct().ToList();

                        AwardSetIds.AddRange(
                          (from a in CurrentEntityContext.CompAwardSets
                           join c in CurrentEntityContext.Competitions on a.CompetitionId equals c.CompetitionId
                           where c.ClubId == ICMGlobals.g_ClubId
                           select a.AwardSetId).Distinct().ToList()
                            );

                        _AwardSetList =
                          (from aw in CurrentEntityContext.AwardSets
                           where AwardSetIds.Contains(aw.AwardSetId)
                           select new AwardSetListItem() { AwardSetId = aw.AwardSetId, AwardSetName = aw.SetName }).Distinct().OrderBy(x => x.AwardSetName).ToList(); ;

                        // The "[Auto]" entry uses Guid.Empty as its id and is inserted ahead of
                        // the name-sorted sets.
                        AwardSetListItem lAutoAwardSet = new AwardSetListItem();
                        lAutoAwardSet.AwardSetId = System.Guid.Empty;
                        lAutoAwardSet.AwardSetName = "[Auto]";

                        _AwardSetList.Insert(0, lAutoAwardSet);
                    }
                }

                return _AwardSetList;
            }
        }

        /// <summary>
        /// A fixed table built once. The list order is the display order: None, then Random, then
        /// the remaining names alphabetically. The ids do not follow that order, so an entry has to
        /// be found by TransTypeId and not by its position in the list.
        /// </summary>
        private List<TransTypeItem> _TransTypeList;
        public List<TransTypeItem> TransTypeList
        {
            get
            {
                if (_TransTypeList == null)
                {
                    _TransTypeList = new List<TransTypeItem>();

                    TransTypeItem lNone = new TransTypeItem();
                    lNone.TransTypeId = 0;
                    lNone.TransName = "None";
                    _TransTypeList.Add(lNone);

                    TransTypeItem lRandom = new TransTypeItem();
                    lRandom.TransTypeId = 255;
                    lRandom.TransName = "Random";
                    _TransTypeList.Add(lRandom);

                    TransTypeItem lCrossFade = new TransTypeItem();
                    lCrossFade.TransTypeId = 1;
                    lCrossFade.TransName = "Cross Fade";
                    _TransTypeList.Add(lCrossFade);

                    TransTypeItem lFlipWarp = new TransTypeItem();
                    lFlipWarp.TransTypeId = 2;
                    lFlipWarp.TransName = "Flip Warp";
                    _TransTypeList.Add(lFlipWarp);

                    TransTypeItem lLinearFade = new TransTypeItem();
                    lLinearFade.TransTypeId = 3;
                    lLinearFade.TransName = "Linear Fade";
                    _TransTypeList.Add(lLinearFade);

                    TransTypeItem lMappedLight = new TransTypeItem();
                    lMappedLight.TransTypeId = 8;
                    lMappedLight.TransName = "Mapped Light";
                    _TransTypeList.Add(lMappedLight);

                    TransTypeItem lMotionBlurredZoom = new TransTypeItem();
                    lMotionBlurredZoom.TransTypeId = 4;
                    lMotionBlurredZoom.TransName = "Motion Blurred Zoom";
                    _TransTypeList.Add(lMotionBlurredZoom);

                    TransTypeItem lPerspectiveRotation = new TransTypeItem();
                    lPerspectiveRotation.TransTypeId = 9;
                    lPerspectiveRotation.TransName = "Perspective Rotation";
                    _TransTypeList.Add(lPerspectiveRotation);

                    TransTypeItem lPixelate = new TransTypeItem();
                    lPixelate.TransTypeId = 10;
                    lPixelate.TransName = "Pixelate";
                    _TransTypeList.Add(lPixelate);

                    TransTypeItem lRoll = new TransTypeItem();
                    lRoll.TransTypeId = 5;
                    lRoll.TransName = "Roll";
                    _TransTypeList.Add(lRoll);

                    TransTypeItem lSlideZoom = new TransTypeItem();
                    lSlideZoom.TransTypeId = 6;
                    lSlideZoom.TransName = "Slide and Zoom";
                    _TransTypeList.Add(lSlideZoom);

                    TransTypeItem lWave = new TransTypeItem();
                    lWave.TransTypeId = 7;
                    lWave.TransName = "Wave";
                    _TransTypeList.Add(lWave);

                }

                return _TransTypeList;
            }
        }

        #endregion

        #region --- Window events ---

        /// <summary>
        /// Closing without a kept change puts every modified ShowStyle entry back to Unchanged, so
        /// the shared context's later SaveChanges will not write edits abandoned here. Setting the
        /// state also puts the edited property values back to their original values.
        /// </summary>
        private void ShowStyleEdit_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A Cancel click, the title-bar close, and a close after a handler caught an exception
            // all arrive here with m_KeepChanges still false.
            if (!m_KeepChanges)
            {
                foreach (var lEntry in ShowStyleItem.ShowEntitiesContext.ChangeTracker.Entries<LorsaVik.Models.ShowStyle>())
                {
                    if (lEntry.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
                    {
                        lEntry.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                    }
                }
            }
        }

        private void ShowStyleEdit_Loaded(object sender, RoutedEventArgs e)
        {

            int retval = 0;
            try
            {
                // retval pairs this entry with the MELRADEXExit in finally, which also runs on
                // early returns and after exceptions.
                retval = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ShowStyleEdit_Loaded", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage);

                // Also set in the constructor. Setting it again here means the bindings read the
                // properties after the theme has been applied.
                this.DataContext = this;
                // A reopened or reused window does not report a copy left over from an earlier
                // Save As.
                _AddedStyleItem = null;

                // For example, a ClubId 0 style described "Club Night" records "Club Night", and a
                // later rename to "Spring" also changes the description to "Spring" if it has not
                // been edited. For any other club the recorded value is "", so only an empty
                // description is replaced.
                if (StyleItem.ShowStyle.ClubId == 0)
                {
                    m_OriginalDescription = StyleItem.ShowStyle.StyleDescription;
                }
                else
                {
                    m_OriginalDescription = "";
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(retval);
            }
        }

        /// <summary>
        /// StyleItem must be non-null before the bindings read SaveVisibility and before Loaded
        /// runs, both of which dereference it without a check.
        /// </summary>
        public ShowStyleEdit(bool ForJudging, ShowStyleItem StyleItem)
        {
            InitializeComponent();

            _ForJudging = ForJudging;
            _StyleItem = StyleItem;

            this.DataContext = this;

            SubscribeToEvents();
        }

        #endregion

        #region --- Button events ---

        /// <summary>
        /// Closing runs with m_KeepChanges false, so edits made in the dialog are dropped from the
        /// shared context.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnStyleSave_Click(object sender, RoutedEventArgs e)
        {
            int retval = 0;
            try
            {
                retval = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnStyleSave_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);
                //Saving has to shift focus
                btnStyleSave.Focus();

                // Stamps the alter fields on every ShowStyle the context tracks as changed,
                // including added or deleted ones, not just on StyleItem.
                foreach (var lEntry in ShowStyleItem.ShowEntitiesContext.ChangeTracker.Entries<LorsaVik.Models.ShowStyle>())
                {
                    if (lEntry.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
                    {
                        lEntry.Entity.AlterDate = DateTime.UtcNow;
                        lEntry.Entity.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                    }
                }

                // If this save throws, the catch reports the error and the window stays open with
                // m_KeepChanges still false.
                ICMGlobals.g_cICMDb.SaveChanges(ShowStyleItem.ShowEntitiesContext);

                m_KeepChanges = true;

                this.Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(retval);
            }
        }

        private void btnStyleSaveAs_Click(object sender, RoutedEventArgs e)
        {
            int retval = 0;
            try
            {
                retval = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnStyleSaveAs_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                // Interaction.InputBox returns an empty string when the user cancels, so the empty
                // check below covers both a cancel and a blank name.
                string Reply = Microsoft.VisualBasic.Interaction.InputBox("Enter the new name for your Style. ", "");
                // Only spaces are trimmed; tabs and other whitespace stay in the name.
                Reply = Reply.Trim(' ');

                if (string.IsNullOrEmpty(Reply))
                {
                    return;
                }

                // When g_ClubId is 1, a "*" is added to names that lack one, so "Blue" becomes
                // "*Blue". Any other club has leading stars stripped, so "**Blue" becomes "Blue".
                // The uniqueness check below runs on this adjusted name.
                if (ICMGlobals.g_ClubId == 1)
                {
                    if (!Reply.StartsWith("*"))
                    {
                        Reply = "*" + Reply;
                    }
                }
                else
                {
                    Reply = Reply.TrimStart('*');
                }

                // Name uniqueness is checked per ClubId on the name as it is saved.
                if (ShowStyleItem.ShowEntitiesContext.ShowStyles.Where(s => s.StyleName == Reply && s.ClubId == StyleItem.ShowStyle.ClubId).Select(s => s.ShowStyleId).Count() > 0)
                {
                    // The handler returns without saving or closing, so the user can try again
                    // with the edits still in place.
                    ICMGlobals.g_WPFThemes.DisplayAlert("Your style name already exists. Please try again with a new name. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
                    return;
                }

                // The copy is taken before the reload below, so it starts from the values as they
                // stood in the dialog.
                ShowStyleItem newStyle = StyleItem.Clone();
                newStyle.StyleName = Reply;

                // Uses the same rule as Rename: the copy's description takes the new name only
                // when it still equals m_OriginalDescription. This is skipped when g_ClubId is 1.
                if (ICMGlobals.g_ClubId != 1)
                {
                    if (newStyle.ShowStyle.StyleDescription == m_OriginalDescription)
                    {
                        newStyle.ShowStyle.StyleDescription = newStyle.StyleName;
                    }
                }

                //Reload from DB to force a fresh default so it doesn't end up being a duplicate DB entry
                ShowStyleItem.ShowEntitiesContext.Entry(StyleItem.ShowStyle).Reload();

                // The copy's ShowStyle is tracked as Added, and the save inserts it as a new row.
                ShowStyleItem.ShowEntitiesContext.ShowStyles.Add(newStyle.ShowStyle);

                // At this point the original has been reloaded as Unchanged, so in practice the
                // stamps go mainly to the new copy.
                foreach (var lEntry in ShowStyleItem.ShowEntitiesContext.ChangeTracker.Entries<LorsaVik.Models.ShowStyle>())
                {
                    if (lEntry.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
                    {
                        lEntry.Entity.AlterDate = DateTime.UtcNow;
                        lEntry.Entity.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                    }
                }

                ICMGlobals.g_cICMDb.SaveChanges(ShowStyleItem.ShowEntitiesContext);

                // Published before closing so the caller can find the copy it now has to show.
                _AddedStyleItem = newStyle;

                m_KeepChanges = true;
                this.Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(retval);
            }
        }

        private void btnStyleDelete_Click(object sender, RoutedEventArgs e)
        {
            int retval = 0;
            try
            {
                retval = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnStyleDelete_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                if (!ICMGlobals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete the style '{0}'? ", StyleItem.StyleName)))
                {
                    return;
                }

                // StyleType selects the static list that holds the item: 0 means the show list and
                // any other value the judge list. The item is removed from that list before the
                // entity is marked deleted.
                if (StyleItem.ShowStyle.StyleType == 0)
                {
                    ShowStyleItem.ShowShowStyles.Remove(StyleItem);
                }
                else
                {
                    ShowStyleItem.JudgeShowStyles.Remove(StyleItem);
                }

                ShowStyleItem.ShowEntitiesContext.ShowStyles.Remove(StyleItem.ShowStyle);

                // The shared context is saved, so any other pending ShowStyle edits are written as
                // well, without alter stamps.
                ICMGlobals.g_cICMDb.SaveChanges(ShowStyleItem.ShowEntitiesContext);

                m_KeepChanges = true;
                this.Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(retval);
            }
        }

        private void btnRename_Click(object sender, RoutedEventArgs e)
        {
            int retval = 0;

            try
            {
                retval = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnRename_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                // The current name is offered as the default, so accepting the prompt unchanged
                // skips the rename branch.
                string Reply = Microsoft.VisualBasic.Interaction.InputBox("Enter the new name for your Style. ", "", StyleItem.StyleName);
                Reply = Reply.Trim(' ');

                if (string.IsNullOrEmpty(Reply))
                {
                    return;
                }

                // When the name is unchanged, the handler goes straight to the save below. It then
                // behaves like Save, but stamps no alter fields.
                if (Reply != StyleItem.StyleName)
                {
                    if (ICMGlobals.g_ClubId == 1)
                    {
                        if (!Reply.StartsWith("*"))
                        {
                            Reply = "*" + Reply;
                        }
                    }
                    else
                    {
                        Reply = Reply.TrimStart('*');
                    }

                    // Unlike Save As, this check leaves out the style's own ShowStyleId, so
                    // renaming a style to its current name after star handling does not count as a
                    // clash.
                    if (ShowStyleItem.ShowEntitiesContext.ShowStyles.Where(s => s.StyleName == Reply && s.ClubId == StyleItem.ShowStyle.ClubId && s.ShowStyleId != StyleItem.ShowStyle.ShowStyleId).Select(s => s.ShowStyleId).Count() > 0)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("Your style name already exists. Please try again with a new name. ", null, null, WindowStartupLocation.CenterOwner, null, 400);
                        return;
                    }

                    StyleItem.StyleName = Reply;
                    StyleItem.ShowStyle.AlterDate = DateTime.UtcNow;
                    StyleItem.ShowStyle.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;

                    // Renames the description only when it has not been edited away from the value
                    // recorded in Loaded.
                    if (StyleItem.ShowStyle.StyleDescription == m_OriginalDescription)
                    {
                        StyleItem.ShowStyle.StyleDescription = StyleItem.StyleName;
                    }
                }

                ICMGlobals.g_cICMDb.SaveChanges(ShowStyleItem.ShowEntitiesContext);

                m_KeepChanges = true;
                this.Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(retval);
            }
        }

        #endregion

        #region --- Class definition ---

        /// <summary>
        /// One row of the award filter list: a real award, a merged group with the same
        /// AwardNumeric, or one of the two synthetic entries.
        /// </summary>
        public class AwardFilterItem
        {
            public System.Guid AwardId { get; set; }
            public string AwardName { get; set; }
            public int AwardNumeric { get; set; }

            /// <summary>
            /// Values at or above AwardFilter_AutoNumeric show the name alone. Lower values show
            /// the number first, for example "10 - Gold".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (AwardNumeric >= ShowStyleItem.AwardFilter_AutoNumeric)
                    {
                        return AwardName;
                    }
                    else
                    {
                        return string.Format("{0} - {1}", AwardNumeric, AwardName);
                    }
                }
            }
        }

        /// <summary>
        /// One row of the award set list; AwardSetId is Guid.Empty for the "[Auto]" entry.
        /// </summary>
        public class AwardSetListItem
        {
            public System.Guid AwardSetId { get; set; }
            public string AwardSetName { get; set; }
        }

        /// <summary>
        /// One transition choice. TransTypeId is a short, and TransName is the text shown to the
        /// user.
        /// </summary>
        public class TransTypeItem
        {
            public string TransName { get; set; }
            public short TransTypeId { get; set; }
        }

        #endregion

        #region Events

        /// <summary>
        /// Guards SubscribeToEvents so that a second call would not attach every handler twice.
        /// </summary>
        private bool EventsSubscribed = false;

        /// <summary>
        /// Called once from the constructor, after InitializeComponent has created the buttons it
        /// attaches handlers to.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventsSubscribed) { return; }
            EventsSubscribed = true;

            this.Closing += new System.ComponentModel.CancelEventHandler(ShowStyleEdit_Closing);
            this.Loaded += new RoutedEventHandler(ShowStyleEdit_Loaded);

            btnCancel.Click += new RoutedEventHandler(btnCancel_Click);
            btnStyleSave.Click += new RoutedEventHandler(btnStyleSave_Click);
            btnStyleSaveAs.Click += new RoutedEventHandler(btnStyleSaveAs_Click);
            btnStyleDelete.Click += new RoutedEventHandler(btnStyleDelete_Click);
            btnRename.Click += new RoutedEventHandler(btnRename_Click);
        }

        #endregion
    }
}

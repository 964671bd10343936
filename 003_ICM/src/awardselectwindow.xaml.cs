/*
 * Lets the user grant or remove awards for one image, or for the selected images of its subgroup,
 * and disqualify or exclude those images. The constructor fixes the image set and counts the true
 * images, those with SeqImageNum of 1 or less. The Loaded handler fills AvailableAwardItems as
 * checkbox rows, and the override checkbox rebuilds them from the stored grants. Save compares
 * each true image against every row with a definite tick, adds or removes AwardsGranted rows in
 * the image's EntitiesContext, and then sets Place from the image's lowest award numeric.
 * AwardsChanged and SelectNextImage stay readable after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using LorsaVik.Models;

namespace ICM
{
    public partial class AwardSelectWindow : Window
    {
        /// <summary>
        /// Prefix for every name passed to MELRADEXEnter, so each handler is identified as this
        /// window plus its method.
        /// </summary>
        private const string ModuleName = "AwardSelectWindow";

        #region Private variables

        /// <summary>
        /// Images a change applies to, filled once in the constructor. It can hold sequence images
        /// (SeqImageNum above 1), which LoadAvailableAwards and Save filter out.
        /// </summary>
        private List<ImageInfo> m_SelectedImages;

        /// <summary>
        /// The image the window was opened for. It is also the DataContext, and its score, subgroup
        /// and competition drive the award limits.
        /// </summary>
        private ImageInfo _ImageInfo;

        private ImageInfo ImageInfo
        {
            get { return _ImageInfo; }
        }

        /// <summary>
        /// Set by Save whenever a grant is added or removed. Nothing resets it, so once one image
        /// changes, the later images in the same Save loop are treated as changed too.
        /// </summary>
        private bool _AwardsChanged;

        public bool AwardsChanged
        {
            get { return _AwardsChanged; }
        }

        /// <summary>
        /// Set only by the disqualify and exclude handlers, for a subgroup image whose controller
        /// hides disqualified and hidden images.
        /// </summary>
        public bool SelectNextImage { get; set; }

        #endregion

        /// <summary>
        /// Defaults to 1 and is recomputed only when a subgroup has more than one image selected.
        /// It feeds only the label text.
        /// </summary>
        private int m_TrueImageCount = 1;

        /// <summary>
        /// Rows bound to listAwards. LoadAvailableAwards clears and refills this same collection,
        /// so the bound list follows each reload.
        /// </summary>
        public ObservableCollection<AvailableAwardItem> AvailableAwardItems { get; set; } = new ObservableCollection<AvailableAwardItem>();

        /// <summary>
        /// Grants held by the selected images for awards that are missing from the competition's
        /// current award list. Rebuilt on every load.
        /// </summary>
        private List<OrphanedAward> m_OrphanedAwards = new List<OrphanedAward>();

        /// <summary>
        /// One checkbox row. IsSelected null means only some selected true images hold the award,
        /// and IsThreeState is true only in that mixed case.
        /// </summary>
        public class AvailableAwardItem
        {
            public Guid AwardId { get; set; }
            public int AwardNumeric { get; set; }
            public bool ByLevels { get; set; }
            public bool MultiComp { get; set; }
            public bool? IsSelected { get; set; }
            public string AwardDisplayName { get; set; }
            public bool IsThreeState { get; set; }
        }

        /// <summary>
        /// Pairs an existing grant with its Award and award set name, so a row can be labelled with
        /// the set it came from.
        /// </summary>
        private class OrphanedAward
        {
            public Guid AwardGrantedId { get; set; }
            public Award Award { get; set; }
            public string AwardSetName { get; set; }
        }

        /// <summary>
        /// Errors during setup are reported through DebugNotify instead of being thrown, so
        /// construction always completes.
        /// </summary>
        public AwardSelectWindow(ImageInfo ImageInfo)
        {
            int enterCount = 0;
            try
            {
                // The count returned here goes to MELRADEXExit in finally, which pairs each enter
                // with an exit even when an exception is thrown.
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.New");
                InitializeComponent();

                _ImageInfo = ImageInfo;
                m_SelectedImages = new List<ImageInfo>();

                // Set which images we are to set the award to. In case the image is a group the only the selected images in the group are set.
                if (ImageInfo.ImageSubgroup == null)
                {
                    // A top-level image without a subgroup is the only image changed.
                    m_SelectedImages.Add(ImageInfo);
                }
                else
                {
                    // The Contains check lists each image once even if SelectedImages yields it
                    // twice.
                    foreach (ImageInfo info in ImageInfo.ImageSubgroup.SelectedImages())
                    {
                        if (!m_SelectedImages.Contains(info))
                        {
                            m_SelectedImages.Add(info);
                        }
                    }

                    // Determine the number of true images selected
                    // In order to determine the number of awards we can assign with the selected award type,
                    // we need to know the number of true images selected.
                    if (m_SelectedImages.Count > 1)
                    {
                        // Counts the images with SeqImageNum 0 or 1. For example, three selected
                        // images where one has SeqImageNum 2 gives 2, and the label appears only
                        // when the count is above 1.
                        m_TrueImageCount = m_SelectedImages.Where(i => i.ImageInCompetition.SeqImageNum <= 1).Count();
                        if (m_TrueImageCount > 1)
                        {
                            lblAdditionalImages.Text = $"Changes will affect {m_TrueImageCount:n0} selected images. ";
                            panelAdditionalImages.Visibility = Visibility.Visible;
                        }
                    }
                }

                // Need to adjust the display if the image is disqualified
                if (ImageInfo.ImageInCompetition.Place >= 220)
                {
                    // The button becomes a toggle. btnDisqualify_Click checks the same 220
                    // threshold on Place to choose between setting and clearing.
                    btnDisqualify.Content = "Remove Disqualification";
                    btnExclude.Visibility = Visibility.Collapsed;
                }

                // if the image belongs to the special awards group, hide the disqualify and excluded button
                if (ImageInfo.ImageSubgroup != null)
                {
                    // The three special subgroups take neither disqualification nor exclusion, so
                    // both buttons are hidden.
                    if (ImageInfo.ImageSubgroup.CompLevelId == ImageSubgroup.LevelId_MultiLevelSpecialAwards ||
                        ImageInfo.ImageSubgroup.CompLevelId == ImageSubgroup.LevelId_MultiCompSpecialAwards ||
                        ImageInfo.ImageSubgroup.CompLevelId == ImageSubgroup.LevelId_NonWinningAcceptances)
                    {
                        btnDisqualify.Visibility = Visibility.Collapsed;
                        btnExclude.Visibility = Visibility.Collapsed;
                    }
                }

                // Makes the window's bindings read from the image it was opened for.
                DataContext = ImageInfo;
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, null);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }

            // Runs outside the try block, so the handlers are attached even when setup failed. The
            // EventsSubscribed flag keeps a second call from attaching them twice.
            SubscribeToEvents();
        }

        private void AwardSelectWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int enterCount = 0;
            try
            {
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.AwardSelectWindow_Loaded");
                // The theme is applied before the awards are loaded and bound.
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage);
                // The rows are filled before ItemsSource is set. Later reloads refill the same
                // observable collection, so the list stays bound.
                LoadAvailableAwards();
                listAwards.ItemsSource = AvailableAwardItems;
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Fills AvailableAwardItems with the awards that may be granted to the selected images,
        /// in award order. Unless the limits are overridden, an award is offered only when the
        /// score lies within its range, the competition has enough entries, a wildlife-only award
        /// meets a wildlife image, and its cap leaves room for the selected images. Awards the
        /// images already hold are always listed, including ones no longer in the competition's
        /// award sets, so they can be taken away. A box is ticked when every selected image holds
        /// the award and left in between when only some do.
        /// </summary>
        private void LoadAvailableAwards()
        {
            int enterCount = 0;
            try
            {
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.LoadAvailableAwards");
                // Grants are read from this context, and Save writes to the same context type
                // through ImageInfo.
                var context = ImageInfo.EntitiesContext;
                CompetitionInfo CompInfo = ImageInfo.CompetitionInfo;
                // Uses the controller's award list when a controller exists, otherwise the
                // competition's AwardsToGrant.
                List<Award> Awards = (CompInfo.ImageController != null) ? CompInfo.ImageController.AvailableAwards : CompInfo.AwardsToGrant;
                // Only true images are counted against caps and used to decide holding.
                var TrueImages = m_SelectedImages.Where(i => i.ImageInCompetition.SeqImageNum <= 1).ToList();
                var ImageIds = TrueImages.Select(i => i.ImageIdForAwards).ToList();
                // Competitions selected in the tree, plus the current one, added only if it is not
                // already there.
                var CompIds = CompTreeItem.SelectedCompetitions.Select(c => c.DBData.CompetitionId).ToList();
                if (!CompIds.Contains(CompInfo.DBData.CompetitionId))
                {
                    CompIds.Add(CompInfo.DBData.CompetitionId);
                }
                // Grants of every competition in scope, so caps of multi-competition awards count
                // them all.
                var Granted = context.AwardsGranteds.Where(ag => CompIds.Contains(ag.CompetitionId)).ToList();
                // Grants the selected true images hold in the current competition only. These
                // decide which boxes are ticked.
                var ImagesGrants = Granted.Where(ag => ag.CompetitionId == CompInfo.DBData.CompetitionId && ImageIds.Contains(ag.ImageId)).ToList();
                double Score = ImageInfo.RealScore;
                // Subgroup size when there is a subgroup, else the competition's image count. Used
                // for MinEntriesToGrant and the percentage cap.
                int ImagesInCompCount = (ImageInfo.ImageSubgroup != null) ? ImageInfo.ImageSubgroup.NumImages : ImageInfo.ImagesInCompCount;
                bool OverrideLimits = chkOverrideLimits.IsChecked == true;

                AvailableAwardItems.Clear();
                foreach (Award aw in Awards)
                {
                    // Counts distinct images, so one image holding the same award twice counts
                    // once.
                    int NumHolding = ImagesGrants.Where(ag => ag.AwardId == aw.AwardId).Select(ag => ag.ImageId).Distinct().Count();
                    // Awards already held by any selected image, or all awards when the override
                    // is ticked, skip every limit check.
                    if (NumHolding == 0 && !OverrideLimits)
                    {
                        int MaxToGrant = aw.MaxToGrant;
                        if (aw.PctToGrant > 0)
                        {
                            // A percentage replaces MaxToGrant. For example, MinToGrant 1,
                            // PctToGrant 10 and 47 images gives 4.7, which rounds to 5, so the cap
                            // is 6. Math.Round rounds halves to even, so 2.5 becomes 2.
                            MaxToGrant = aw.MinToGrant + Convert.ToInt32(Math.Round(ImagesInCompCount * aw.PctToGrant / 100d, 0));
                        }
                        // Grants to other images, in this competition (or all for a
                        // multi-competition award) and in this level for a by-level award.
                        int NumGranted = Granted.Where(ag => ag.AwardId == aw.AwardId && !ImageIds.Contains(ag.ImageId) &&
                                                             (aw.MultiComp || ag.CompetitionId == CompInfo.DBData.CompetitionId) &&
                                                             (!aw.ByLevels || ag.CompLevelId == ImageInfo.ImageInCompetition.CompLevelId)).Count();
                        // A MaxScore or MaxToGrant of 0 means no bound. Example: cap 3, 2 already
                        // granted to other images, and 2 true images selected gives 4 > 3, so the
                        // award is skipped.
                        if (Score < aw.MinScore || (aw.MaxScore != 0 && Score > aw.MaxScore) ||
                            ImagesInCompCount < aw.MinEntriesToGrant ||
                            (aw.OnlyWildlife && !ImageInfo.DBImage.Wildlife) ||
                            (MaxToGrant > 0 && NumGranted + TrueImages.Count > MaxToGrant))
                        {
                            continue;
                        }
                    }
                    // Ticks come from NumHolding compared with the number of true images.
                    AvailableAwardItems.Add(NewAwardItem(aw.AwardId, aw.AwardNumeric, aw.ByLevels, aw.MultiComp, aw.AwardName, NumHolding, TrueImages.Count));
                }

                // Grants of awards that are not in the list above.
                var AwardIds = Awards.Select(a => a.AwardId).ToList();
                // Inner joins with Awards and AwardSets, so a grant whose award or set row no
                // longer exists gives no row.
                m_OrphanedAwards = (from ag in ImagesGrants.Where(ag => !AwardIds.Contains(ag.AwardId))
                                    join a in context.Awards on ag.AwardId equals a.AwardId
                                    join s in context.AwardSets on a.AwardSetId equals s.AwardSetId
                                    select new OrphanedAward() { AwardGrantedId = ag.AwardGrantedId, Award = a, AwardSetName = s.SetName }).ToList();
                // Grouping by award gives one row per award even when several images hold it.
                foreach (var Orphan in m_OrphanedAwards.GroupBy(o => o.Award.AwardId))
                {
                    Award aw = Orphan.First().Award;
                    int NumHolding = ImagesGrants.Where(ag => ag.AwardId == aw.AwardId).Select(ag => ag.ImageId).Distinct().Count();
                    // The set name in brackets tells these rows apart from awards in the current
                    // list.
                    AvailableAwardItems.Add(NewAwardItem(aw.AwardId, aw.AwardNumeric, aw.ByLevels, aw.MultiComp, $"{aw.AwardName} ({Orphan.First().AwardSetName})", NumHolding, TrueImages.Count));
                }
            }
            catch (Exception ex)
            {
                // Rethrows, so the Loaded and override handlers report the error through their own
                // DebugNotify.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Example with NumImages 3: NumHolding 0 gives false, 3 gives true, and 1 gives null with
        /// three-state on. When NumImages is 0 the row is false, because NumHolding is also 0.
        /// </summary>
        private static AvailableAwardItem NewAwardItem(Guid AwardId, int AwardNumeric, bool ByLevels, bool MultiComp, string AwardName, int NumHolding, int NumImages)
        {
            return new AvailableAwardItem()
            {
                AwardId = AwardId,
                AwardNumeric = AwardNumeric,
                ByLevels = ByLevels,
                MultiComp = MultiComp,
                AwardDisplayName = $"{AwardNumeric} - {AwardName}",
                IsSelected = (NumHolding == 0) ? false : (NumHolding >= NumImages) ? true : (bool?)null,
                // Only a mixed selection can stay in between, leaving each image as it is.
                IsThreeState = NumHolding > 0 && NumHolding < NumImages
            };
        }

        /// <summary>
        /// Closes without writing anything. Ticks live only in AvailableAwardItems until Save runs.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each true image is handled in turn: its grants change, the change is saved, its Place is
        /// updated, and its award cache is reset. The window closes only after every image
        /// succeeds.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int enterCount = 0;
            try
            {
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.btnSave_Click");
                var context = ImageInfo.EntitiesContext;
                // Ids of every listed row, orphaned awards included. They limit the grants queried
                // for each image.
                var AvailableAwardItemIds = AvailableAwardItems.Select(a => a.AwardId).ToList();
                foreach (ImageInfo SelectedImage in m_SelectedImages)
                {
                    // Sequence images with SeqImageNum above 1 get no grants of their own. Their
                    // Place is set later through the shared SeqId.
                    if (SelectedImage.ImageInCompetition.SeqImageNum <= 1)  // Only handle true images
                    {
                        foreach (var AvailableAwardItem in AvailableAwardItems)
                        {
                            // Rows left in between (null) are skipped, which leaves each image's
                            // mixed state unchanged.
                            if (AvailableAwardItem.IsSelected.HasValue)
                            {
                                // Re-queried for every row, so it reflects this image's grants for
                                // the listed awards at that moment.
                                var awardsGranted = context.AwardsGranteds
                                    .Where(ag => ag.CompetitionId == SelectedImage.ImageInCompetition.CompetitionId &&
                                                 ag.ImageId == SelectedImage.ImageIdForAwards &&
                                                 AvailableAwardItemIds.Contains(ag.AwardId)).ToList();
                                var originalAward = awardsGranted.Where(a => a.AwardId == AvailableAwardItem.AwardId).FirstOrDefault();
                                // Ticked and not held adds a grant. Ticked and already held
                                // changes nothing.
                                if (AvailableAwardItem.IsSelected.Value)
                                {
                                    if (originalAward == null)
                                    {
                                        _AwardsChanged = true;
                                        // Add award
                                        // Note this might be an editable award so the awardId will be a new value.
                                        Guid AwardId = AvailableAwardItem.AwardId;

                                        // First throws if the award row is gone. The outer catch
                                        // then reports it and the window stays open.
                                        var databaseAward = context.Awards.Where(a => a.AwardId == AwardId).First();
                                        // Joins the competition with its type to get both the
                                        // title and the type flags in one query.
                                        var comp = context.Competitions
                                            .Join(context.CompetitionTypes, c => c.CompTypeId, ct => ct.CompTypeId,
                                                  (c, ct) => new { c, ct })
                                            .Where(x => x.c.CompetitionId == SelectedImage.ImageInCompetition.CompetitionId)
                                            .Select(x => new { x.c.CompetitionTitle, CompTypeFlags = x.ct.Flags }).First();
                                        string CompLevelName = "";
                                        // Guid.Empty means no level, so CompLevelName stays empty.
                                        if (SelectedImage.ImageInCompetition.CompLevelId != Guid.Empty)
                                        {
                                            CompLevelName = context.CompetitionLevels
                                            .Where(cl => cl.CompLevelId == SelectedImage.ImageInCompetition.CompLevelId)
                                            .Select(cl => cl.LevelName).FirstOrDefault();
                                        }
                                        // Get the owner of the image
                                        string ImageOwnerName = "";
                                        UserInfo? uio = null;
                                        // The owner's formal name comes from the global user
                                        // dictionary. It is left empty when the owner is not
                                        // found.
                                        if (ICMGlobals.g_UserDictionary.TryGetValue(SelectedImage.DBImage.OwnerId, out uio))
                                        {
                                            ImageOwnerName = uio.FormalName;
                                        }
                                        // The grant stores copies of the names, numbers and titles
                                        // as they are now. Convert.ToInt32 rounds the score to the
                                        // nearest integer, with halves going to even.
                                        var awardGranted = new AwardsGranted()
                                        {
                                            AwardGrantedId = Guid.NewGuid(),
                                            AlterDate = DateTime.UtcNow,
                                            AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                                            AwardId = databaseAward.AwardId,
                                            AwardName = databaseAward.AwardName,
                                            AwardNumeric = databaseAward.AwardNumeric,
                                            AwardShortName = databaseAward.AwardShortName,
                                            ClubId = ICMGlobals.g_ClubId,
                                            ClubName = ICMGlobals.g_ClubName,
                                            CompetitionId = SelectedImage.ImageInCompetition.CompetitionId,
                                            CompetitionTitle = comp.CompetitionTitle,
                                            CompLevelId = SelectedImage.ImageInCompetition.CompLevelId,
                                            CompLevelName = CompLevelName,
                                            DateAwarded = DateTime.UtcNow,
                                            Flags = 0,
                                            ImageId = SelectedImage.ImageIdForAwards,
                                            ImageOwnerName = ImageOwnerName,
                                            ImageTitle = SelectedImage.DBImage.Title,
                                            Score = Convert.ToInt32(SelectedImage.RealScore),
                                            UserId = SelectedImage.DBImage.OwnerId
                                        };
                                        // Flag bit 1 is set for a multi-competition award. Bit 2
                                        // is set when the award is not by levels and the
                                        // competition type has flag bit 1 clear. Otherwise Flags
                                        // stays 0.
                                        if (databaseAward.MultiComp)
                                        {
                                            awardGranted.Flags |= 1;
                                        }
                                        else if (databaseAward.ByLevels == false && (comp.CompTypeFlags & 1) == 0)
                                        {
                                            awardGranted.Flags |= 2;
                                        }
                                        context.AwardsGranteds.Add(awardGranted);
                                        // The log message is built only when logging is active.
                                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                        {
                                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Assigning Award Name={databaseAward.AwardName}, ImageId={SelectedImage.ImageIdForAwards}, AuthorId={SelectedImage.DBImage.OwnerId}, AwardId={databaseAward.AwardId}", true, true);
                                        }
                                        _AwardsChanged = true;

                                        // If there are other awards that had been granted, ask whether to remove them
                                        if (awardsGranted.Count > 0)
                                        {
                                            // Ask
                                            if (ICMGlobals.g_WPFThemes.DisplayConfirm("Other awards have been granted to your image. Do you want awards previously assigned to be removed? ", null))
                                            {
                                                // Remove other awards
                                                foreach (var awardGrantedA in awardsGranted)
                                                {
                                                    context.AwardsGranteds.Remove(awardGrantedA);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Unticking removes only the first matching grant.
                                    if (originalAward != null)
                                    {
                                        context.AwardsGranteds.Remove(originalAward);
                                        _AwardsChanged = true;
                                    }
                                }
                            }
                        }
                        // A top-level image is saved and re-placed only when something changed. A
                        // subgroup image outside the special groups is re-placed on every save. A
                        // special-group image is saved when changed, but its Place is left alone.
                        if ((AwardsChanged && SelectedImage.ImageSubgroup == null) ||
                            (SelectedImage.ImageSubgroup != null &&
                                (SelectedImage.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_MultiLevelSpecialAwards &&
                                 SelectedImage.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_MultiCompSpecialAwards &&
                                 SelectedImage.ImageSubgroup.CompLevelId != ImageSubgroup.LevelId_NonWinningAcceptances)))
                        {
                            if (SelectedImage.CompetitionInfo.ImageController != null)
                            {
                                // The controller's pending changes are saved before the database
                                // context.
                                SelectedImage.CompetitionInfo.ImageController.SaveChanges();
                            }
                            ICMGlobals.g_cICMDb.SaveChanges(context);
                            // Award ids of every selected competition. Only grants of these awards
                            // decide Place.
                            var selectedAwardIds = CompTreeItem.SelectedCompetitions.SelectMany(c => c.AwardsToGrant, (c, a) => a.AwardId).Distinct().ToList();
                            Guid CompId = SelectedImage.CompetitionInfo.DBData.CompetitionId;
                            int IdForAwards = SelectedImage.ImageIdForAwards;
                            var existingAwards = context.AwardsGranteds
                                .Where(ag => ag.CompetitionId == CompId &&
                                             ag.ImageId == IdForAwards &&
                                             selectedAwardIds.Contains(ag.AwardId)).OrderBy(ag => ag.AwardNumeric);
                            // Sorted ascending, so the first entry is the lowest numeric. For
                            // example, grants numbered 3 and 7 give Place 3, and no grants give
                            // 200.
                            var numbersUsed = existingAwards.Select(ag => ag.AwardNumeric).ToList();
                            int NewPlace = 200;
                            if (numbersUsed.Count == 0)
                            {
                                NewPlace = 200;
                            }
                            else
                            {
                                NewPlace = numbersUsed[0];
                            }
                            if (SelectedImage.ImageSubgroup != null)
                            {
                                // Matches the image itself plus every image sharing a nonzero
                                // SeqId, so a whole sequence gets the same Place. A SeqId of 0
                                // matches nothing extra.
                                var imagesInGroup = SelectedImage.ImageSubgroup.ImagesInSubgroup
                                    .Where(i => i.ImageInCompetition.ImageId == SelectedImage.DBImage.ImageId || (i.ImageInCompetition.SeqId == SelectedImage.ImageInCompetition.SeqId && SelectedImage.ImageInCompetition.SeqId != 0))
                                    .ToList();
                                foreach (var image in imagesInGroup)
                                {
                                    image.ImageInCompetition.Place = NewPlace;
                                }
                            }
                            else
                            {
                                // Without a subgroup, the same matching is done against the
                                // competition's stored rows.
                                var imagesInCompetition = context.ImagesInCompetitions
                                    .Where(iic =>
                                        iic.CompetitionId == SelectedImage.ImageInCompetition.CompetitionId &&
                                        (iic.ImageId == SelectedImage.DBImage.ImageId ||
                                         (iic.SeqId == SelectedImage.ImageInCompetition.SeqId &&
                                          SelectedImage.ImageInCompetition.SeqId != 0))).ToList();
                                foreach (var image in imagesInCompetition)
                                {
                                    image.Place = NewPlace;
                                }
                            }
                            // A second save stores the new Place values.
                            if (SelectedImage.CompetitionInfo.ImageController != null)
                            {
                                SelectedImage.CompetitionInfo.ImageController.SaveChanges();
                            }
                            ICMGlobals.g_cICMDb.SaveChanges(context);
                        }
                        else if (AwardsChanged)
                        {
                            if (SelectedImage.CompetitionInfo.ImageController != null)
                            {
                                SelectedImage.CompetitionInfo.ImageController.SaveChanges();
                            }
                            ICMGlobals.g_cICMDb.SaveChanges(context);
                        }
                        // Runs for every true image, changed or not, after its changes are saved.
                        SelectedImage.ResetAwardsGranted();
                    }
                }
                // Reached only when every image was handled. An exception leaves the window open.
                Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Rebuilds the rows from the stored grants, so ticks the user changed and did not save are
        /// lost.
        /// </summary>
        private void chkOverrideLimits_Click(object sender, RoutedEventArgs e)
        {
            int enterCount = 0;
            try
            {
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.chkOverrideLimits_Click");
                LoadAvailableAwards();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Toggles disqualification using the Place of the image the window was opened for.
        /// </summary>
        private void btnDisqualify_Click(object sender, RoutedEventArgs e)
        {
            int enterCount = 0;
            try
            {
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.btnDisqualify_Click");
                if (ImageInfo.ImageSubgroup == null)
                {
                    // Top level image has no group.
                    ImageInfo.IsDisqualified = (ImageInfo.ImageInCompetition.Place < 220);
                    // The flag change on a top-level image is saved at once.
                    ICMGlobals.g_cICMDb.SaveChanges(ImageInfo.EntitiesContext);
                }
                else
                {
                    // Called before any flags change on the subgroup images.
                    ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo, false, false);
                    // This determines whether we want to remove the selection (Disqualification or Exclusion)
                    // or whether we should set the selection.
                    var ToSelect = ImageInfo.ImageInCompetition.Place < 220;
                    ImageSubgroup sg = null;
                    // Every selected image, sequence images included, gets the state decided from
                    // the opened image. sg ends as the last image's subgroup.
                    foreach (var image in m_SelectedImages)
                    {
                        sg = image.ImageSubgroup;
                        image.IsDisqualified = ToSelect;
                    }

                    if (sg != null)
                    {
                        // When the controller hides disqualified images, the caller is asked to
                        // move on. Otherwise the subgroup's display numbers are recomputed.
                        if (!ImageInfo.CompetitionInfo.ImageController.ShowHiddenAndDisqualified)
                        {
                            SelectNextImage = true;
                        }
                        else
                        {
                            sg.ComputeImageDisplayNumbers();
                        }
                    }
                }
                // Closes after either path. On an exception the window stays open.
                Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Unlike disqualify, this only ever sets exclusion. The constructor hides the button for
        /// disqualified images.
        /// </summary>
        private void btnExclude_Click(object sender, RoutedEventArgs e)
        {
            int enterCount = 0;
            try
            {
                // The method name is read by reflection, giving the same prefix format as the
                // other handlers.
                enterCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.{System.Reflection.MethodBase.GetCurrentMethod().Name}");
                if (ImageInfo.ImageSubgroup == null)
                {
                    ImageInfo.IsExcluded = true;
                    // A top-level image is saved at once. Subgroup images only have the flag set
                    // here.
                    ICMGlobals.g_cICMDb.SaveChanges(ImageInfo.EntitiesContext);
                }
                else
                {
                    ImageInfo.ImageSubgroup.ActiveImageInfoSelect(ImageInfo, false, false);
                    ImageSubgroup sg = null;
                    foreach (var image in m_SelectedImages)
                    {
                        sg = image.ImageSubgroup;
                        image.IsExcluded = true;
                    }
                    // Same follow-up as disqualify: either flag that the next image should be
                    // selected, or renumber the subgroup.
                    if (sg != null)
                    {
                        if (!ImageInfo.CompetitionInfo.ImageController.ShowHiddenAndDisqualified)
                        {
                            SelectNextImage = true;
                        }
                        else
                        {
                            sg.ComputeImageDisplayNumbers();
                        }
                    }
                }
                Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(enterCount);
            }
        }

        /// <summary>
        /// Guards SubscribeToEvents so each handler is attached at most once.
        /// </summary>
        private bool EventsSubscribed = false;

        /// <summary>
        /// Attaches the Loaded, Cancel, Save, override and disqualify handlers together, once per
        /// window.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;
            Loaded += AwardSelectWindow_Loaded;
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
            chkOverrideLimits.Click += chkOverrideLimits_Click;
            btnDisqualify.Click += btnDisqualify_Click;
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using LorsaVik.Models;
using VPEnumsLib;
using static MELRADEXBaseSource;

namespace ICM
{
    /// <summary>
    /// Building the subgroup, stepping through it, counting its images and following selections.
    /// </summary>
    public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
    {
        private CompetitionInfo m_CompetitionInfo;

        /// <summary>
        /// Sequence ids of the selection changes not processed yet by SelectionsAlteredTask.
        /// </summary>
        private readonly HashSet<int> SelectionsAlteredTask_SeqIds = new HashSet<int>();

        /// <summary>
        /// Loads the entries of one group of CompInfo (see LoadSubgroupsToProcess) and sorts them by
        /// the show style's sort option. A level group holds the images of its levels; the
        /// acceptances group the images without an award; the special awards group the images
        /// holding an across-level award; the multi-competition group the images holding a
        /// multi-competition award, or every image while judging. A show leaves out disqualified
        /// and excluded images and those the style's award, score and wildlife filters leave out,
        /// opens the group with a title slide when the style gives titles a duration, and ends the
        /// last group with a blank trailer when the style gives one.
        /// </summary>
        public ImageSubgroup(CompetitionInfo CompInfo, List<Guid> CompLevelIdList, bool IsLast)
        {
            if (!InstanceFieldsInitialized)
            {
                InitializeInstanceFields();
                InstanceFieldsInitialized = true;
            }
            int TraceIndex = 0;
            try
            {
                TraceIndex = cMELRADEX.MELRADEXEnter(ModuleName + ".New");
                m_CompetitionInfo = CompInfo;
                m_ImageController = CompInfo.ImageController;
                IgnoreImagesIdsFromSelections = new List<ImageInfo>();
                _CompLevelIdList = CompLevelIdList;
                _CompLevelId = CompLevelIdList.Count == 1 ? CompLevelIdList[0] : Guid.Empty;
                SetLevelTitleAndCode();

                ShowStyle Style = m_ImageController.ShowStyleItem.ShowStyle;
                LoadImagesInSubgroup(Style);
                if (!ICMGlobals.g_IsJudging && Style.SubgroupTitleDuration > 0)
                {
                    ImagesInSubgroup.Insert(0, NewSlide(ImageInfo.ImageInfoTypes.Title));
                }
                if (IsLast && !ICMGlobals.g_IsJudging && Style.BlankDuration > 0)
                {
                    ImagesInSubgroup.Add(NewSlide(ImageInfo.ImageInfoTypes.BlankTrailer));
                }
                for (int idx = 0; idx < ImagesInSubgroup.Count; idx++)
                {
                    ImagesInSubgroup[idx].ImageIndex = idx;
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    cMELRADEX.cMELRADEXLog.InsertMsg($"CompLevelId={_CompLevelId}, CompLevelTitle={_CompLevelTitle}, IsLast={IsLast}, ImagesInSubgroup.Count={ImagesInSubgroup.Count:n0}", true, true);
                }
                SortImagesAndLoadThumbnails(true);
            }
            catch (Exception ex)
            {
                MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        private void SetLevelTitleAndCode()
        {
            _CompLevelCode = "";
            if (_CompLevelId == LevelId_NonWinningAcceptances)
            {
                _CompLevelTitle = "Acceptances";
            }
            else if (_CompLevelId == LevelId_MultiLevelSpecialAwards)
            {
                _CompLevelTitle = "Special Awards";
            }
            else if (_CompLevelId == LevelId_MultiCompSpecialAwards)
            {
                _CompLevelTitle = "Multi-Competition Awards";
            }
            else if (_CompLevelIdList.Count > 1)
            {
                _CompLevelTitle = "Combined Levels";
            }
            else
            {
                CompLevelItem Level = m_CompetitionInfo.CompLevels.FirstOrDefault(cl => cl.CompetitionLevel.CompLevelId == _CompLevelId);
                _CompLevelTitle = Level?.CompetitionLevel.LevelName ?? "";
                _CompLevelCode = Level?.CompetitionLevel.CompLevelCode ?? "";
            }
        }

        /// <summary>
        /// Each subgroup has its own entries for the competition's images, so an image shown in two
        /// groups knows the group it is shown in. The entities are shared, so changes reach both.
        /// </summary>
        private void LoadImagesInSubgroup(ShowStyle Style)
        {
            Guid CompId = m_CompetitionInfo.DBData.CompetitionId;
            ICMContext Ctx = m_CompetitionInfo.CompEntitiesContext;
            var Grants = Ctx.AwardsGranteds.Where(ag => ag.CompetitionId == CompId)
                .Join(Ctx.Awards, ag => ag.AwardId, a => a.AwardId, (ag, a) => new { ag.ImageId, a.MultiComp, a.ByLevels, a.AwardSetId })
                .ToList();
            if (Style.AwardId != Guid.Empty)
            {
                Grants = Grants.Where(g => g.AwardSetId == Style.AwardId).ToList();
            }
            HashSet<int> Winners = Grants.Where(g => !g.MultiComp).Select(g => g.ImageId).ToHashSet();
            HashSet<int> AcrossLevelWinners = Grants.Where(g => !g.MultiComp && !g.ByLevels).Select(g => g.ImageId).ToHashSet();
            HashSet<int> MultiCompWinners = Grants.Where(g => g.MultiComp).Select(g => g.ImageId).ToHashSet();
            // With acceptances grouped first, the level groups show only the winners.
            bool WinnersOnly = !ICMGlobals.g_IsJudging && Style.ShowWinners && Style.GroupAcceptances;
            // The award filter holds an award numeric, or stands for all images or the award set's
            // own definitions, which filter nothing here.
            bool AwardFiltered = Style.AwardFilter > 0 && Style.AwardFilter < ShowStyleItem.AwardFilter_AutoNumeric;
            bool OnlyWildlife = (Style.Option1 & (int)VPEnums.ShowStyle_Option1.SelectOnlyWildlife) != 0;

            foreach (ImageInfo CompImage in m_CompetitionInfo.ImagesInComp)
            {
                ImagesInCompetition iic = CompImage.ImageInCompetition;
                int IdForAwards = CompImage.ImageIdForAwards;
                bool InSubgroup;
                if (_CompLevelId == LevelId_MultiCompSpecialAwards)
                {
                    InSubgroup = ICMGlobals.g_IsJudging || MultiCompWinners.Contains(IdForAwards);
                }
                else if (_CompLevelId == LevelId_MultiLevelSpecialAwards)
                {
                    InSubgroup = AcrossLevelWinners.Contains(IdForAwards);
                }
                else if (_CompLevelId == LevelId_NonWinningAcceptances)
                {
                    InSubgroup = !Winners.Contains(IdForAwards);
                }
                else
                {
                    InSubgroup = _CompLevelIdList.Contains(iic.CompLevelId) && (!WinnersOnly || Winners.Contains(IdForAwards));
                }
                // A show takes only the images the style's filters let in: a place up to the award
                // numeric chosen, a score of at least MinScore, and wildlife when asked for only.
                if (!ICMGlobals.g_IsJudging)
                {
                    InSubgroup = InSubgroup && (!AwardFiltered || iic.Place <= Style.AwardFilter) && iic.RealScore >= Style.MinScore
                        && (!OnlyWildlife || CompImage.DBImage.Wildlife);
                }
                // Judging keeps disqualified and excluded images, so the judge can see and restore them.
                if (InSubgroup && (ICMGlobals.g_IsJudging || iic.Place < (int)VPEnums.CompetitionPlaces.Disqualified))
                {
                    ImagesInSubgroup.Add(new ImageInfo(m_CompetitionInfo, this, iic, CompImage.DBImage, CompImage.LocalImageExists, CompImage.LocalThumbExists,
                        Ctx, ImageInfo.ImageInfoTypes.Image, CompImage.ImagesInCompCount));
                }
            }
        }

        /// <summary>
        /// A title slide or trailer: no image, and a blank entry row that is in no context.
        /// </summary>
        private ImageInfo NewSlide(ImageInfo.ImageInfoTypes SlideType)
        {
            var BlankEntry = new ImagesInCompetition
            {
                CompetitionId = m_CompetitionInfo.DBData.CompetitionId,
                CompLevelId = _CompLevelId
            };
            var Slide = new ImageInfo(m_CompetitionInfo, this, BlankEntry, null, false, false, m_CompetitionInfo.CompEntitiesContext, SlideType, m_CompetitionInfo.TotalImages);
            if (SlideType == ImageInfo.ImageInfoTypes.Title)
            {
                Slide.Title = _CompLevelTitle.Length > 0
                    ? m_CompetitionInfo.DBData.CompetitionTitle + "\r\n" + _CompLevelTitle
                    : m_CompetitionInfo.DBData.CompetitionTitle;
            }
            return Slide;
        }

        /// <summary>
        /// Sorts by CurrentSortOption and rebuilds the thumbnails, keeping the selections. With
        /// ResetSortOption the option is first taken from the show style; otherwise the one chosen
        /// last (for example from the judging menu) stays.
        /// </summary>
        internal void SortImagesAndLoadThumbnails(bool ResetSortOption)
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = cMELRADEX.MELRADEXEnter(ModuleName + ".SortImagesAndLoadThumbnails");
                if (ResetSortOption)
                {
                    CurrentSortOption = (VPEnums.ShowStyle_SortOptions)m_ImageController.ShowStyleItem.ShowStyle.SortOption;
                }
                switch (CurrentSortOption)
                {
                    case VPEnums.ShowStyle_SortOptions.Random:
                    case VPEnums.ShowStyle_SortOptions.ByLevelAndRandom:
                        if (ICMGlobals.g_IsJudging)
                        {
                            SortByRandomForJudge(false);
                        }
                        else
                        {
                            SortByRandomForShow();
                        }
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByTitle:
                        SortByTitles();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByAscPlaceDescScore:
                        SortByAscAwardNumericDescScore();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByDescPlaceAscScore:
                        SortByDescAwardNumericAscScore();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByDescAwardNumericRandom:
                        SortByDescAwardNumericRandom();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByAuthor:
                        SortByAuthor();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByAuthorDesc:
                        SortByAuthorDesc();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByRank:
                        // Judging keeps the awarded images first and ranks within them.
                        if (ICMGlobals.g_IsJudging)
                        {
                            SortByRandomForJudge(true);
                        }
                        else
                        {
                            SortByRank();
                        }
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByVotingAsc:
                        SortByVotesAsc();
                        break;
                    case VPEnums.ShowStyle_SortOptions.ByVotingDesc:
                        SortByVotesDesc();
                        break;
                    default:
                        SortByImageIndex();
                        break;
                }
            }
            catch (Exception ex)
            {
                MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Whether stepping through the group stops on the entry. Titles and trailers always; an
        /// image unless it is disqualified or excluded, or hidden while judging, and those too when
        /// the controller shows hidden and disqualified images.
        /// </summary>
        private bool IsShown(ImageInfo Entry)
        {
            if (Entry.ImageInfoType != ImageInfo.ImageInfoTypes.Image || m_ImageController.ShowHiddenAndDisqualified)
            {
                return true;
            }
            return IsCounted(Entry);
        }

        private static bool IsCounted(ImageInfo Entry)
        {
            return Entry.ImageInCompetition.Place < (int)VPEnums.CompetitionPlaces.Disqualified && !(ICMGlobals.g_IsJudging && Entry.IsHidden);
        }

        /// <summary>
        /// The index of the first shown entry from From on in the direction of Step, or -1.
        /// </summary>
        private int FindShown(int From, int Step)
        {
            for (int idx = From; idx >= 0 && idx < ImagesInSubgroup.Count; idx += Step)
            {
                if (IsShown(ImagesInSubgroup[idx]))
                {
                    return idx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Moves IdxChange shown entries forward or back from the active one and makes that entry
        /// active. Zero stays on the active entry while it is shown, else takes the next shown one
        /// after it, else the last before it; with no active entry it takes the first. Returns
        /// false, changing nothing, when the move runs past either end of the group.
        /// </summary>
        internal bool AdvanceImageInSubgroup(int IdxChange)
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = cMELRADEX.MELRADEXEnter(ModuleName + $".AdvanceImageInSubgroup IdxChange={IdxChange}");
                int Current = ActiveImageInfo == null ? -1 : ImagesInSubgroup.IndexOf(ActiveImageInfo);
                int Target;
                if (IdxChange == 0)
                {
                    Target = FindShown(Math.Max(Current, 0), 1);
                    if (Target < 0)
                    {
                        Target = FindShown(Current - 1, -1);
                    }
                }
                else
                {
                    int Step = Math.Sign(IdxChange);
                    Target = Current;
                    for (int n = 0; n < Math.Abs(IdxChange) && Target != -2; n++)
                    {
                        Target = FindShown(Target + Step, Step);
                        if (Target < 0)
                        {
                            Target = -2;
                        }
                    }
                }
                if (Target < 0)
                {
                    return false;
                }
                ActiveImageInfoSelect(ImagesInSubgroup[Target], true, true);
                return true;
            }
            catch (Exception ex)
            {
                MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Returns true only if there was a last shown entry to select.
        /// </summary>
        public bool MoveToLastImage()
        {
            bool retbool = false;
            int fnIndex = 0;
            try
            {
                fnIndex = cMELRADEX.MELRADEXEnter(ModuleName + ".MoveToLastImage");
                if (NumImages > 0)
                {
                    int Last = FindShown(ImagesInSubgroup.Count - 1, -1);
                    if (Last >= 0)
                    {
                        ActiveImageInfoSelect(ImagesInSubgroup[Last], true, true);
                        retbool = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(fnIndex);
            }
            return retbool;
        }

        /// <summary>
        /// Numbers the counted images in the order the thumbnails show them (the awards list, then
        /// the others), one number per entry: the later images of a sequence share the number of
        /// its first. Hidden (while judging), disqualified and excluded images get 0 and are
        /// counted apart, once per entry.
        /// </summary>
        internal void ComputeImageDisplayNumbers()
        {
            int Num = 0;
            int Hidden = 0;
            int Disqualified = 0;
            var Numbers = new Dictionary<ImageInfo, int>();
            var SeqNumbers = new Dictionary<int, int>();
            foreach (ImageInfo Entry in _ImagesWithAwards.Concat(_ImagesWithoutAwards))
            {
                if (Entry.ImageInfoType != ImageInfo.ImageInfoTypes.Image || !IsCounted(Entry) || Numbers.ContainsKey(Entry))
                {
                    continue;
                }
                int SeqId = Entry.ImageInCompetition.SeqId;
                if (SeqId != 0 && SeqNumbers.TryGetValue(SeqId, out int SeqNum))
                {
                    Numbers[Entry] = SeqNum;
                }
                else
                {
                    Num++;
                    Numbers[Entry] = Num;
                    if (SeqId != 0)
                    {
                        SeqNumbers[SeqId] = Num;
                    }
                }
            }
            foreach (ImageInfo Entry in ImagesInSubgroup)
            {
                if (Entry.ImageInfoType != ImageInfo.ImageInfoTypes.Image)
                {
                    continue;
                }
                Entry.ImageDisplayNum = Numbers.TryGetValue(Entry, out int DisplayNum) ? DisplayNum : 0;
                if (Entry.ImageInCompetition.SeqImageNum > 1)
                {
                    continue;
                }
                if (Entry.ImageInCompetition.Place >= (int)VPEnums.CompetitionPlaces.Disqualified)
                {
                    Disqualified++;
                }
                else if (ICMGlobals.g_IsJudging && Entry.IsHidden)
                {
                    Hidden++;
                }
            }
            NumImages = Num;
            NumHiddenImages = Hidden;
            NumDisqualifiedImages = Disqualified;
        }

        /// <summary>
        /// The counter above the thumbnails: "Image 3 of 12" while an image is active, else
        /// "12 images"; with IncludeHiddenCounts the hidden and excluded counts follow while judging,
        /// for example "Image 3 of 12, 2 Hidden, 1 Excluded".
        /// </summary>
        internal string GetThumbsImageCounter(bool IncludeHiddenCounts)
        {
            string Counter;
            if (ActiveImageInfo != null && ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image && ActiveImageInfo.ImageDisplayNum > 0)
            {
                Counter = $"Image {ActiveImageInfo.ImageDisplayNum:n0} of {NumImages:n0}";
            }
            else
            {
                Counter = NumImages == 1 ? "1 image" : $"{NumImages:n0} images";
            }
            if (IncludeHiddenCounts && ICMGlobals.g_IsJudging)
            {
                if (NumHiddenImages > 0)
                {
                    Counter += $", {NumHiddenImages:n0} Hidden";
                }
                if (NumDisqualifiedImages > 0)
                {
                    Counter += $", {NumDisqualifiedImages:n0} Excluded";
                }
            }
            return Counter;
        }

        /// <summary>
        /// Called by an entry whose IsSelected changed. A change this class made itself was recorded
        /// in IgnoreImagesIdsFromSelections before the list edit that caused it, and is used up here.
        /// Any other change (the judge's own) is remembered and handed to SelectionsAlteredTask.
        /// </summary>
        internal void ImageSelectionAltered(ImageInfo AlteredImage)
        {
            if (IgnoreImagesIdsFromSelections.Remove(AlteredImage))
            {
                return;
            }
            if (AlteredImage.IsSelected)
            {
                LastSelectedImage = AlteredImage;
            }
            LastSeqIdSelected = AlteredImage.ImageInCompetition.SeqId;
            lock (SelectionsAlteredTask_SeqIds)
            {
                if (LastSeqIdSelected != 0)
                {
                    SelectionsAlteredTask_SeqIds.Add(LastSeqIdSelected);
                }
            }
            cMELRADEX.TrackNewTask(() => SelectionsAlteredTask(), nameof(SelectionsAlteredTask));
        }

        /// <summary>
        /// Waits for a burst of selection changes to settle, then runs ProcessAlteredSelections once
        /// on the thumbnails dispatcher with the sequences changed meanwhile. Events that arrive
        /// inside the wait window are dropped, as their sequences are already in the set read then.
        /// </summary>
        private void SelectionsAlteredTask()
        {
            const int WaitBeforeProcessing_ms = 250;
            lock (m_ImageController)
            {
                if (DateTime.UtcNow < SelectionsAlteredTask_LastProcessTime)
                {
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        cMELRADEX.cMELRADEXLog.InsertMsg("SelectionsAlteredTask ignoring duplicate event.", true, true);
                    }
                    return;
                }
                SelectionsAlteredTask_LastProcessTime = DateTime.UtcNow.AddMilliseconds(WaitBeforeProcessing_ms);
            }

            Thread.Sleep(WaitBeforeProcessing_ms);

            if (m_ImageController.ThumbsDispatcher is not null)
            {
                m_ImageController.ThumbsDispatcher.BeginInvoke(new Action(() =>
                {
                    HashSet<int> SeqIds;
                    lock (SelectionsAlteredTask_SeqIds)
                    {
                        SeqIds = new HashSet<int>(SelectionsAlteredTask_SeqIds);
                        SelectionsAlteredTask_SeqIds.Clear();
                    }
                    ProcessAlteredSelections(SeqIds);
                }));
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Takes the CollectionChanged handlers off the four lists (through the private properties)
        /// and disposes the subgroup's own entries. A second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _ImagesWithAwards = null;
                    _SelectedImagesWithAwards = null;
                    _ImagesWithoutAwards = null;
                    _SelectedImagesWithoutAwards = null;
                    foreach (ImageInfo Entry in ImagesInSubgroup)
                    {
                        Entry.Dispose();
                    }
                    ImagesInSubgroup.Clear();
                    IgnoreImagesIdsFromSelections?.Clear();
                    _ActiveImageInfo = null;
                    _ProposedImageInfo = null;
                    _LastSelectedImage = null;
                    m_CompetitionInfo = null;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

/*
 * Keeps awards in step with the ImagesWithAwards list of an image subgroup. When images leave that
 * list, their granted awards are deleted from the database; when images join it, the one eligible
 * award is granted to each of them, up to a computed number of winners, and saved. Both paths map
 * each item to the image that holds the sequence's awards, may rewrite the Place of the subgroup's
 * other images, and end with ResetAwardsGranted on that image. The m_SkipEvents flag keeps nested
 * calls out, and an Add ends by queuing RefreshAfterMoveTask. FindImageInfoItem looks up an image
 * by id, first in the subgroup and otherwise in the whole competition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorsaVik.Models;
using System.Collections.Specialized;
using Microsoft.EntityFrameworkCore;
using VPEnumsLib;

namespace ICM
{
    public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
    {
        /*** ----------------------------------------------------------- _ImagesWithAwards_CollectionChanged ------- ***/
        private void _ImagesWithAwards_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Guards against re-entry: while one call is running, any nested call of this handler
            // returns at once. The finally block clears the flag on every exit path, including the
            // early return and exceptions.
            if (m_SkipEvents) { return; }
            m_SkipEvents = true;
            int ndx = 0;
            try
            {
                // Keep ndx for the matching MELRADEXExit in finally. It stays 0 if MELRADEXEnter itself
                // throws.
                ndx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ImagesWithAwards_CollectionChanged");
                // The log line lists the ImageId of each Image-type entry and the type name of any
                // other entry, comma separated, for both the old and the new items.
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    string NewList = "";
                    if (e.NewItems != null)
                    {
                        foreach (ImageInfo Q in e.NewItems)
                        {
                            if (NewList.Length > 0) { NewList += ", "; }
                            if (Q.ImageInfoType == ImageInfo.ImageInfoTypes.Image) { NewList += Q.DBImage.ImageId; } else { NewList += Q.ImageInfoType; }
                        }
                    }
                    string OldList = "";
                    if (e.OldItems != null)
                    {
                        foreach (ImageInfo Q in e.OldItems)
                        {
                            if (OldList.Length > 0) { OldList += ", "; }
                            if (Q.ImageInfoType == ImageInfo.ImageInfoTypes.Image) { OldList += Q.DBImage.ImageId; } else { OldList += Q.ImageInfoType; }

                        }
                    }
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"OldItems={OldList}, NewItems={NewList}", true, true);
                }
                bool NeedRefresh = false;
                // Remove path: for each removed item, every award held by the awards image of its
                // sequence is deleted, both in the database and in memory. Then, if needed, the
                // places of the other images are recomputed from the awards that still remain.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    if (e.OldItems != null && e.OldItems.Count > 0)
                    {
                        NeedRefresh = true;
                   
                        foreach (ImageInfo Q in e.OldItems)
                        {
                            ImageInfo SelectedImage = Q;
                            ImageInfo ImageForAwards = SelectedImage;

                            /*** Ignore this if this image is not the first in the sequence ***/
                            if (SelectedImage.ImageInCompetition.SeqImageNum > 1) { continue; }

                            bool ForceUpdatePlaces = false;
                            /*** Get the ImageInfo object for awards. We will run through it
                             *** ImagesInSubgroup to insure we pick up the one that has awards if there
                             *** is more than one image in this sequence ***/
                            if (SelectedImage.ImageIdForAwards != SelectedImage.DBImage.ImageId)
                            {
                                // The awards image is the first image in the subgroup whose
                                // ImageIdForAwards matches the selected image's value.
                                ImageForAwards = ImagesInSubgroup.Where(i => i.ImageIdForAwards == SelectedImage.ImageIdForAwards).FirstOrDefault();
                            }

                            /*** 
                            *** Remove any awards granted to this image ***/
                            for (int ndx2 = ImageForAwards.AwardsGranted.Count - 1; ndx2 >= 0; ndx2--)
                            {
                                AwardsGranted GrantedAward = ImageForAwards.AwardsGranted[ndx2];
                                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing Award={GrantedAward.AwardName} from ImageId={ImageForAwards.DBImage.ImageId}, Title={ImageForAwards.DBImage.Title}", true, true);
                                }
                                // The database row is deleted by its AwardGrantedId before the
                                // in-memory entry is removed. The Award definition is then fetched
                                // to decide whether places must be recomputed.
                                ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageForAwards.CompetitionInfo.CompEntitiesContext, "delete from AwardsGranted Where AwardGrantedId={0} ",
                                    GrantedAward.AwardGrantedId);
                                ImageForAwards.AwardsGranted.RemoveAt(ndx2);
                                var Awd = ImageForAwards.CompetitionInfo.CompEntitiesContext.Awards
                                    .Where(a => a.AwardId == GrantedAward.AwardId).FirstOrDefault();

                                // Places are only touched when the show style has no award set of
                                // its own and the award is neither wildlife-only nor
                                // multi-competition. The award must also be granted by levels, or
                                // the competition type must have the NoMemberLevels flag. Example:
                                // Place 1 and AwardNumeric 3 give 1 <= 3, so the places are
                                // recomputed.
                                if (ImageForAwards.CompetitionInfo.ImageController.ShowStyleItem.ShowStyle.AwardId == Guid.Empty
                                    && !Awd.OnlyWildlife && !Awd.MultiComp)
                                {
                                    if (Awd.ByLevels || ((ImageForAwards.CompetitionInfo.CompetitionType.Flags & (int)VPEnums.CompetitionTypes_Flags.NoMemberLevels) != 0))
                                    {
                                        if (ImageForAwards.ImageInCompetition.Place <= Awd.AwardNumeric) { ForceUpdatePlaces = true; }
                                    }
                                }
                            }

                            if (ForceUpdatePlaces)
                            {
                                /*** ---- Maybe this is a competition where awards are determined by level. If the 
                                 ***      image previously had an award that changed its place, then it may no longer
                                 ***      have an award. The other images in the same level need to get the place of 
                                 ***      the best award this image still holds ***/
                                Guid CompId = ImageForAwards.CompetitionInfo.DBData.CompetitionId;
                                var IdForAwards = ImageForAwards.ImageIdForAwards;
                                // This query runs after the deletes above and is limited to this
                                // competition, this awards image and the award ids that can
                                // currently be granted. Results are sorted ascending, so the first
                                // entry is the best remaining place.
                                List<Guid> AwardIdsToGrant = ImageForAwards.CompetitionInfo.AwardsToGrant.Select(aw => aw.AwardId).ToList();

                                List<int> RemainingAwards = ImageForAwards.CompetitionInfo.CompEntitiesContext.AwardsGranteds
                                    .Where(ag => ag.CompetitionId == CompId && ag.ImageId == IdForAwards && AwardIdsToGrant.Contains(ag.AwardId))
                                    .OrderBy(ag => ag.AwardNumeric)
                                    .Select(ag => ag.AwardNumeric).ToList();

                                // If no award remains, the new place falls back to 200. For
                                // example, remaining numerics of 2 and 5 give a new place of 2.
                                int NewPlace = 200;
                                if (RemainingAwards.Count > 0) { NewPlace = RemainingAwards[0]; }

                                // Every image in the subgroup except the awards image gets the new
                                // place. The list is copied with ToList before the loop, and one
                                // SaveChanges call stores all the changes.
                                foreach (var LI in ImageForAwards.ImageSubgroup.ImagesInSubgroup.Where(i => i != ImageForAwards).ToList())
                                {
                                    LI.ImageInCompetition.Place = NewPlace;
                                }
                                ICMGlobals.g_cICMDb.SaveChanges(ImageForAwards.CompetitionInfo.CompEntitiesContext);
                            }

                            // ResetAwardsGranted is called for each processed removal, whether or
                            // not the places changed.
                            ImageForAwards.ResetAwardsGranted();
                        }
                    }
                }

                else if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    if (e.NewItems != null && e.NewItems.Count > 0)
                    {
                        // Only the CompetitionInfo of the first new item is used to build the
                        // candidate award list, which then applies to all new items.
                        ImageInfo NewItem1 = (ImageInfo)e.NewItems[0];
                        List<Award> pAwardsToGrant = null;
                        // A show style with its own award set grants from that set. Otherwise
                        // every award to grant is a candidate.
                        if (m_ImageController.ShowStyleItem.ShowStyle.AwardId != Guid.Empty)
                        {
                            pAwardsToGrant = NewItem1.CompetitionInfo.AwardsToGrant.Where(aw => aw.AwardSetId == m_ImageController.ShowStyleItem.ShowStyle.AwardId).ToList();
                        }
                        else
                        {
                            pAwardsToGrant = NewItem1.CompetitionInfo.AwardsToGrant.Where(aw => aw.AwardId != m_ImageController.ShowStyleItem.ShowStyle.AwardId).ToList();
                        }

                        /*** Determine the max winning place across all places based on percentages. This can be used to 
                         *** quickly skip images that could not win even if we wanted to make sure that only one award
                         *** is chosen for the image ***/
                        int MaxWinningPlace = 0;

                        int NumHMsToGrant = 0;
                        foreach (var iA in pAwardsToGrant)
                        {
                            // A percentage award can win MinToGrant plus the rounded share of
                            // NumImages, capped by MaxToGrant when that is positive. Example: 40
                            // images at 10% with Min 1 give 1 + 4 = 5, and Max 3 caps this to 3.
                            // Math.Round rounds halves to even, so 25 images at 10% give 2.
                            int NumACanWin = iA.MaxToGrant;
                            if (iA.PctToGrant > 0)
                            {
                                NumACanWin = iA.MinToGrant + Convert.ToInt32(Math.Round((double)NumImages * (double)iA.PctToGrant / 100, 0));
                                if (iA.MaxToGrant > 0 && iA.MaxToGrant < NumACanWin) { NumACanWin = iA.MaxToGrant; }
                            }
                            else if (iA.MaxToGrant == 0)
                            {
                                // No percentage and no maximum means the award is unlimited. The
                                // loop stops at this point, so an HM award later in the list never
                                // sets NumHMsToGrant.
                                MaxWinningPlace = int.MaxValue;
                                break;
                            }
                            // MaxWinningPlace is the sum of the capped counts over all candidates.
                            // An award with no percentage but a positive MaxToGrant adds
                            // MaxToGrant.
                            MaxWinningPlace += NumACanWin;
                            /** Save the greatest number of HM awards that can be granted **/
                            if (iA.AwardNumeric == (int)VPEnums.CompetitionPlaces.HM) { NumHMsToGrant = NumACanWin; }
                        }

                        // Wildlife-only awards are dropped only when there is more than one
                        // candidate. This filter runs after the totals above, so wildlife-only
                        // awards still count toward MaxWinningPlace.
                        if (pAwardsToGrant.Count > 1)
                        {
                            pAwardsToGrant = pAwardsToGrant.Where(pa => pa.OnlyWildlife == false).ToList();
                        }

                        // Granting needs exactly one candidate. With none or with several, an
                        // alert is shown asynchronously on ThumbsDispatcher, or, without a
                        // dispatcher, logged when logging is active.
                        if (pAwardsToGrant.Count != 1)
                        {
                            if (pAwardsToGrant.Count == 0)
                            {
                                if (m_ImageController.ThumbsDispatcher != null)
                                {
                                    m_ImageController.ThumbsDispatcher.BeginInvoke(() => ICMGlobals.g_WPFThemes.DisplayAlert
                                    ($"Cannot set winner because no HM awards (Award Numeric = 200) have been defined."));
                                }
                                else
                                {
                                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                    {
                                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Cannot set winner because no HM awards (Award Numeric = 200) have been defined.", true, true);
                                    }

                                }
                            }
                            else
                            {
                                if (m_ImageController.ThumbsDispatcher != null)
                                {
                                    m_ImageController.ThumbsDispatcher.BeginInvoke(() => ICMGlobals.g_WPFThemes.DisplayAlert
                                    ($"Cannot set winner because multiple HM awards (Award Numeric = 200) have been defined."));
                                }
                                else
                                {
                                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                    {
                                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Cannot set winner because multiple HM awards (Award Numeric = 200) have been defined.", true, true);
                                    }

                                }

                            }
                            // This return skips the RefreshAfterMoveTask queued at the end of the
                            // Add path, but the finally block still runs.
                            return;
                        }

                        // NewAwardsAdded counts the grants made in this call and feeds the
                        // capacity check below.
                        int NewAwardsAdded = 0;
                        List<int> NewImageIds = new List<int>();
                        foreach (ImageInfo NewItem in e.NewItems)
                        {
                            NewImageIds.Add(NewItem.DBImage.ImageId);
                        }

                        // Counts images whose own awards image already holds an HM award.
                        int HMsGranted = ImagesWithAwards
                            .Where(iwa => iwa.AwardsGranted.Where(ag =>  ag.AwardNumeric == (int)VPEnums.CompetitionPlaces.HM && ag.ImageId==iwa.ImageIdForAwards).FirstOrDefault() != null)
                            .Count();

                        foreach (var Q in e.NewItems)
                        {
                            ImageInfo SelectedImage = (ImageInfo)Q;
                            ImageInfo ImageForAwards = SelectedImage;

                            /*** Ignore this if this image is not the first in the sequence ***/
                            if (SelectedImage.ImageInCompetition.SeqImageNum > 1) { continue; }
                            /*** Get the ImageInfo object for awards. We will run through it
                             *** ImagesInSubgroup to insure we pick up the one that has awards if there
                             *** is more than one image in this sequence ***/
                            if (SelectedImage.ImageIdForAwards != SelectedImage.DBImage.ImageId)
                            {
                                ImageForAwards = ImagesInSubgroup.Where(i => i.ImageIdForAwards == SelectedImage.ImageIdForAwards).FirstOrDefault();
                            }
                            // An awards image that already holds any award is skipped, so this
                            // path never gives a second award to the same image.
                            if (ImageForAwards.AwardsGranted.Count > 0) { continue; }

                            Award AwardToGrant = pAwardsToGrant[0];

                            // The count of ImagesWithAwards minus the new items, plus the grants
                            // made so far, is tested against MaxWinningPlace. Both limits must be
                            // reached to block a grant. Example: 6 images with 2 new, none granted
                            // yet, and MaxWinningPlace 5 give 4 < 5, so the grant goes ahead.
                            if (ImagesWithAwards.Count - e.NewItems.Count + NewAwardsAdded >= MaxWinningPlace && HMsGranted >= NumHMsToGrant)
                            {

                                if (m_ImageController.ThumbsDispatcher != null)
                                {
                                    m_ImageController.ThumbsDispatcher.BeginInvoke(() => ICMGlobals.g_WPFThemes.DisplayAlert
                                        ($"Cannot set winner because max winners of {NumHMsToGrant} have already been set."));
                                }
                                else
                                {
                                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                    {
                                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Cannot set winner because max winners of {NumHMsToGrant:n0} have already been set.", true, true);
                                    }

                                }

                                NeedRefresh = true;

                                // Once the limit is hit, break stops all the remaining new items,
                                // not just this one.
                                break;
                            }

                            string CompTitle = m_ImageController.CurCompetitionInfo.DBData.CompetitionTitle;
                            string CompLevelName = "";
                            // The level name is read from CompetitionLevels only when CompLevelId
                            // differs from Guid.Empty; otherwise it stays empty.
                            if (ImageForAwards.ImageInCompetition.CompLevelId != Guid.Empty)
                            {
                                CompLevelName = ImageForAwards.CompetitionInfo.CompEntitiesContext.CompetitionLevels
                                   .Where(cl => cl.CompLevelId == ImageForAwards.ImageInCompetition.CompLevelId)
                                   .Select(cl => cl.LevelName).FirstOrDefault();
                            }
                            string ImageOwnerName = "";
                            UserInfo ImageOwner = null;
                            // The owner's formal name comes from the global user dictionary, keyed
                            // by AuthorId, and stays empty if that key is missing.
                            if (ICMGlobals.g_UserDictionary.TryGetValue(ImageForAwards.DBImage.AuthorId, out ImageOwner))
                            {
                                ImageOwnerName = ImageOwner.FormalName;
                            }

                            // The grant record copies the award, club, competition and image
                            // details. It is attached to ImageIdForAwards, so the whole sequence
                            // shares one award.
                            AwardsGranted G = new AwardsGranted
                            {
                                AwardGrantedId = Guid.NewGuid(), AlterDate = DateTime.UtcNow,
                                AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId, AwardId = AwardToGrant.AwardId, AwardName = AwardToGrant.AwardName,
                                AwardNumeric = AwardToGrant.AwardNumeric, AwardShortName = AwardToGrant.AwardShortName, ClubId = ICMGlobals.g_ClubId, ClubName = ICMGlobals.g_ClubName,
                                CompetitionId = ImageForAwards.ImageInCompetition.CompetitionId, CompetitionTitle = CompTitle, CompLevelId = CompLevelId, CompLevelName = CompLevelName,
                                DateAwarded = DateTime.UtcNow, Flags = 0, ImageId = ImageForAwards.ImageIdForAwards, ImageOwnerName = ImageOwnerName, ImageTitle = ImageForAwards.DBImage.Title,
                                Score = Convert.ToInt32(ImageForAwards.RealScore), UserId = ImageForAwards.DBImage.OwnerId
                            };
                            // A multi-competition award is flagged MultiCompAward. Otherwise, an
                            // award that is not by levels, in a competition type without
                            // NoMemberLevels, is flagged MultiLevelAward. Any other case keeps
                            // Flags at 0.
                            if (AwardToGrant.MultiComp) { G.Flags |= (int)VPEnums.AwardGranted_Flags.MultiCompAward; }
                            else if (!AwardToGrant.ByLevels && (m_ImageController.CurCompetitionInfo.CompetitionType.Flags & (int)VPEnums.CompetitionTypes_Flags.NoMemberLevels) == 0)
                            {
                                G.Flags |= (int)VPEnums.AwardGranted_Flags.MultiLevelAward;
                            }
                            // Both counters go up before the next item is processed, so the
                            // capacity check for that item already sees this grant.
                            NewAwardsAdded++;
                            HMsGranted++;
                            ImageForAwards.CompetitionInfo.CompEntitiesContext.AwardsGranteds.Add(G);
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Adding Award={G.AwardName} to ImageId={ImageForAwards.DBImage.ImageId}, Title={ImageForAwards.DBImage.Title}", true, true);
                            }
                            // The awards image is removed from ImagesWithoutAwards while
                            // m_SkipEvents is still set, and the grant is saved right away.
                            ImagesWithoutAwards.Remove(ImageForAwards);
                            
                            ICMGlobals.g_cICMDb.SaveChanges(ImageForAwards.CompetitionInfo.CompEntitiesContext);

                            // This mirrors the removal rules. When the awards image's place is
                            // worse than the award numeric, the other subgroup images take that
                            // numeric. Example: Place 200 and AwardNumeric 3 set the others to 3.
                            if (ImageForAwards.CompetitionInfo.ImageController.ShowStyleItem.ShowStyle.AwardId == Guid.Empty
                                && !AwardToGrant.OnlyWildlife && !AwardToGrant.MultiComp)
                            {
                                if (AwardToGrant.ByLevels || ((ImageForAwards.CompetitionInfo.CompetitionType.Flags & (int)VPEnums.CompetitionTypes_Flags.NoMemberLevels) != 0))
                                {
                                    if (ImageForAwards.ImageInCompetition.Place > AwardToGrant.AwardNumeric)
                                    {
                                        foreach (var LI in ImageForAwards.ImageSubgroup.ImagesInSubgroup.Where(i => i != ImageForAwards).ToList())
                                        {
                                            LI.ImageInCompetition.Place = AwardToGrant.AwardNumeric;
                                        }
                                        ICMGlobals.g_cICMDb.SaveChanges(ImageForAwards.CompetitionInfo.CompEntitiesContext);
                                    }
                                }
                            }
                            ImageForAwards.ResetAwardsGranted();
                        }

                    }
                    // The refresh is queued for every Add event that gets past the candidate
                    // check, including one that stopped early at the capacity limit. The Remove
                    // path does not queue it.
                    MELRADEXBaseSource.cMELRADEX.TrackNewTask(() => RefreshAfterMoveTask(true), "RefreshAfterMoveTask");
                }
            }

            catch (Exception e1)
            {
                // Any exception is passed to DebugNotify and not rethrown, so the collection
                // change itself stands.
                ICMGlobals.g_WPFThemes.DebugNotify(e1);
            }
            finally 
            {
                // On exit, the sizes of the three lists are logged, and the same happens after an
                // early return or an exception.
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"On exit, ImagesInSubgroup={ImagesInSubgroup.Count:n0}, ImagesWithAwards={ImagesWithAwards.Count:n0}, ImagesWithoutAwards={ImagesWithoutAwards.Count:n0}", true, true);
                }
                // The index from MELRADEXEnter must be passed back to MELRADEXExit to close the same entry.
                m_SkipEvents = false; MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ndx);
            }
        }

        /*** ------------------------------------------------------------------- FindImageInfoItem ------------ ***/
        internal ImageInfo FindImageInfoItem(int ImageId)
        {
            ImageInfo RetImageInfo = null;
            // An image is looked up only among entries that have a DBImage. When the subgroup
            // holds any images, only the subgroup is searched, with no fallback, so a miss there
            // returns null.
            if (ImagesInSubgroup.Count > 0)
            {
                RetImageInfo = ImagesInSubgroup.Where(i => i.DBImage != null && i.DBImage.ImageId == ImageId).FirstOrDefault();
            }
            else
            {
                // With an empty subgroup, the search moves to every image of the current
                // competition.
                RetImageInfo = m_ImageController.CurCompetitionInfo.ImagesInComp
                    .Where(i => i.DBImage != null && i.DBImage.ImageId == ImageId).FirstOrDefault();
            }
            // The result is null when no entry matches the id.
            return RetImageInfo;
        }
    }
}

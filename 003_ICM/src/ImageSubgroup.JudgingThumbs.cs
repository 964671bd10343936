/*
 * Splits a subgroup's images into two thumbnail lists, those with awards granted and those
 * without, and reorders the subgroup's image list in both directions between the two.
 * PopulateJudingThumbs rebuilds both lists from ImagesInSubgroup, filtered by judging mode, hidden
 * state and a Place cutoff of 220. It can also restore earlier selections that fall on the same
 * awards side as the active image. The three sort methods pick sort keys from competition flag
 * bits and the SortByOrigOrg option, refill ImagesInSubgroup in the new order, then call
 * PopulateJudingThumbs(true) so the thumbnails follow that order. OrderImagesFromThumbs works the
 * other way, rewriting ImagesInSubgroup from the two thumbnail lists. Every method brackets its
 * work with MELRADEXEnter and MELRADEXExit, calling Exit in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using VPEnumsLib;

namespace ICM
{
    public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
    {
        /// <summary> PopulateJudingThumbs </summary>
        /// <param name="KeepSelections"></param>
        internal void PopulateJudingThumbs(bool KeepSelections)
        {
            // Starts at 0 so the finally block always has a value to pass to MELRADEXExit, even
            // when MELRADEXEnter itself throws.
            int iLog = 0;
            try
            {
                iLog = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + string.Format(".PopulateJudingThumbs KeepSelections={0}", KeepSelections));
                // Stays true for the whole rebuild while lists are cleared and refilled; the
                // finally block resets it to false whether the method succeeds or throws.
                m_SkipEvents = true;

                // Selections are copied here because the Clear calls below would otherwise lose
                // them before the restore step.
                List<ImageInfo> SelectionsSave = new List<ImageInfo>();
                if (KeepSelections)
                {
                    SelectionsSave.AddRange(SelectedImagesWithAwards);
                    SelectionsSave.AddRange(SelectedImagesWithoutAwards);
                }
                // Current selections are added to this list whether or not KeepSelections is set.
                // Entries are appended without a duplicate check, and nothing in this method
                // clears the list.
                IgnoreImagesIdsFromSelections.AddRange(SelectedImagesWithAwards);
                IgnoreImagesIdsFromSelections.AddRange(SelectedImagesWithoutAwards);

                // Both lists are emptied first, so each call rebuilds them entirely from
                // ImagesInSubgroup rather than merging with earlier contents.
                _ImagesWithAwards.Clear();
                _ImagesWithoutAwards.Clear();

                SelectedImagesWithAwards.Clear();
                SelectedImagesWithoutAwards.Clear();

                // Only entries of type Image are sorted into the thumbnail lists; title entries
                // are skipped.
                foreach (ImageInfo imageinfo in ImagesInSubgroup)
                {
                    if (imageinfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                    {
                        // Every image's IsSelected flag is reset here. This is what lets the
                        // !IsSelected test in the restore loops below pass for images of this
                        // subgroup.
                        imageinfo.IsSelected = false;

                        // Only judging mode looks at IsHidden, ShowHiddenAndDisqualified and
                        // AwardsGranted; the other mode uses Place alone.
                        if (ICMGlobals.g_IsJudging)
                        {
                            // An image is included when it is visible with Place below 220, or
                            // always when ShowHiddenAndDisqualified is on. Example: a visible
                            // image with Place 220 is left out when the option is off and included
                            // when it is on.
                            if ((!imageinfo.IsHidden && imageinfo.ImageInCompetition.Place < 220) || m_ImageController.ShowHiddenAndDisqualified)
                            {
                                // The split depends only on whether any award is granted; one
                                // award and several awards both go to the awards list.
                                if (imageinfo.AwardsGranted.Count > 0)
                                {
                                    _ImagesWithAwards.Add(imageinfo);
                                }
                                else
                                {
                                    _ImagesWithoutAwards.Add(imageinfo);
                                }
                            }
                        }
                        else
                        {
                            // Outside judging, hidden images with Place below 220 are still
                            // included. Every included image goes to the without-awards list, so
                            // the awards list stays empty.
                            if (imageinfo.ImageInCompetition.Place < 220)
                            {
                                _ImagesWithoutAwards.Add(imageinfo);
                            }
                        }
                    }
                }

                // With no active image, no selections are restored, even when KeepSelections is
                // true.
                if (ActiveImageInfo != null)
                {
                    // If the new current image is in the Contest Awards, then keep selections that are.. in contest awards
                    // Else this image is not in contest awards, so keep selections that are.. not in contest awards
                    if (ActiveImageInfo.IsInAwardsList)
                    {
                        // Only saved selections on the same awards side as the active image are
                        // restored. Example: the active image is in the awards list and the saved
                        // selections are A (in the list) and B (not); only A returns to
                        // SelectedImagesWithAwards and B is dropped.
                        foreach (ImageInfo iiPrev in SelectionsSave)
                        {
                            // The Contains check stops the same image being added twice when it
                            // appears more than once in SelectionsSave.
                            if (iiPrev.IsInAwardsList && !iiPrev.IsSelected && !SelectedImagesWithAwards.Contains(iiPrev))
                            {
                                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Adding ImageId={0} to {1}, Title={2}", iiPrev.DBImage?.ImageId, "SelectedImagesWithAwards", iiPrev.Title));
                                }
                                // A restored image is added to IgnoreImagesIdsFromSelections as
                                // well as to the selection list.
                                IgnoreImagesIdsFromSelections.Add(iiPrev);
                                SelectedImagesWithAwards.Add(iiPrev);
                            }
                        }
                    }
                    else
                    {
                        foreach (ImageInfo iiPrev in SelectionsSave)
                        {
                            if (!iiPrev.IsInAwardsList && !iiPrev.IsSelected && !SelectedImagesWithoutAwards.Contains(iiPrev))
                            {
                                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                                {
                                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Adding ImageId={0} to {1}, Title={2}", iiPrev.DBImage?.ImageId, "SelectedImagesWithoutAwards", iiPrev.Title));
                                }
                                IgnoreImagesIdsFromSelections.Add(iiPrev);
                                SelectedImagesWithoutAwards.Add(iiPrev);
                            }
                        }
                    }
                }

                // The sort methods pass true, so only callers that discard selections reach
                // AdvanceImage(0).
                if (!KeepSelections)
                {
                    m_ImageController.AdvanceImage(0);
                }

                // Display numbers are recomputed after the thumbnail lists are rebuilt.
                ComputeImageDisplayNumbers();

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    // The log message is built only when logging is active, so the loops below
                    // cost nothing otherwise.
                    StringBuilder sbLog = new StringBuilder(4096);
                    sbLog.AppendFormat("ImagesWithAwards.Count={0:n0}", _ImagesWithAwards.Count);
                    sbLog.AppendFormat(", ImagesWithoutAwards.Count={0:n0}", _ImagesWithoutAwards.Count);
                    sbLog.Append(Environment.NewLine);
                    sbLog.Append("    SelectedImagesWithAwards:  ");
                    foreach (ImageInfo ii in SelectedImagesWithAwards)
                    {
                        // Non-image entries are logged by their type name because the image-id
                        // branch reads DBImage.
                        if (ii.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                        {
                            sbLog.AppendFormat("{0}, ", ii.DBImage.ImageId);
                        }
                        else
                        {
                            sbLog.AppendFormat("{0}, ", ii.ImageInfoType);
                        }
                    }
                    // Trims the trailing ", " left after the last id. With an empty list, it
                    // instead removes the two spaces at the end of the "SelectedImagesWithAwards:
                    // " label.
                    sbLog.Length -= 2;
                    sbLog.Append(Environment.NewLine);
                    sbLog.Append("    SelectedImagesWithoutAwards:  ");
                    foreach (ImageInfo ii in SelectedImagesWithoutAwards)
                    {
                        if (ii.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                        {
                            sbLog.AppendFormat("{0}, ", ii.DBImage.ImageId);
                        }
                        else
                        {
                            sbLog.AppendFormat("{0}, ", ii.ImageInfoType);
                        }
                    }
                    // Same trim for the second list. With an empty list, the label's two trailing
                    // spaces are removed.
                    sbLog.Length -= 2;

                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(sbLog.ToString());
                }
            }
            catch (Exception exc)
            {
                // The exception is recorded and then rethrown; the finally block still resets
                // m_SkipEvents and closes the trace.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                m_SkipEvents = false;
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iLog);
            }
        }
        /// <summary>
        /// Rewrites ImagesInSubgroup as titles first, then the awards thumbnails, then the
        /// non-award thumbnails, then any set-aside hidden or Place &gt;= 220 images. Unlike the
        /// other methods, it records exceptions without rethrowing them, so the caller carries on.
        /// </summary>
        private void OrderImagesFromThumbs()
        {
            int iLog = 0;

            try
            {
                iLog = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".OrderImagesFromThumbs");
                // Holds hidden and Place >= 220 images so they can be put back after the
                // thumbnails.
                List<ImageInfo> ImagesHiddenOrDQ = new List<ImageInfo>();

                // Remove the Images; keep the titles
                for (int i = ImagesInSubgroup.Count - 1; i >= 0; i--)
                {
                    // Every Image entry is removed, and only non-image entries such as titles
                    // remain. Image entries that are neither in a thumbnail list nor set aside are
                    // not reinserted.
                    if (ImagesInSubgroup[i].ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                    {
                        // Set aside the Hidden and DQ images for the end of the sub-category
                        if (!m_ImageController.ShowHiddenAndDisqualified)
                        {
                            // Set-aside images are collected only when ShowHiddenAndDisqualified
                            // is off; otherwise they come back only through the thumbnail lists.
                            if (ImagesInSubgroup[i].IsHidden || ImagesInSubgroup[i].ImageInCompetition.Place >= 220)
                            {
                                // The loop walks backwards so RemoveAt does not shift entries it
                                // has not yet visited; inserting at 0 restores forward order.
                                // Example: hidden images at positions 2 and 5 are visited 5 then 2
                                // and end up as [2, 5].
                                ImagesHiddenOrDQ.Insert(0, ImagesInSubgroup[i]);
                            }
                        }
                        ImagesInSubgroup.RemoveAt(i);
                    }
                }

                // If every remaining entry is a title, the loop ends with index equal to Count,
                // and the thumbnails are appended at the end.
                int index = 0;
                // Find the index to the first non-title image
                for (index = 0; index < ImagesInSubgroup.Count; index++)
                {
                    if (ImagesInSubgroup[index].ImageInfoType != ImageInfo.ImageInfoTypes.Title)
                    {
                        break;
                    }
                }

                // Add Thumbs to this list
                foreach (ImageInfo imageinfo in ImagesWithAwards)
                {
                    // Increasing the insert position after each insert keeps the thumbnail order
                    // and places the whole block before the first non-title entry.
                    ImagesInSubgroup.Insert(index, imageinfo);
                    index++;
                }

                // Add Thumbs to this list
                foreach (ImageInfo imageinfo in ImagesWithoutAwards)
                {
                    // Non-award thumbnails go directly after the awards block, at the same running
                    // index.
                    ImagesInSubgroup.Insert(index, imageinfo);
                    index++;
                }

                // Add hidden and DQ images at the end of the section
                if (!m_ImageController.ShowHiddenAndDisqualified)
                {
                    // Set-aside images go after both thumbnail blocks, still ahead of any
                    // non-title entries that followed the titles.
                    foreach (ImageInfo imageinfo in ImagesHiddenOrDQ)
                    {
                        ImagesInSubgroup.Insert(index, imageinfo);
                        index++;
                    }
                }

                // Display numbers are recomputed for the new order.
                ComputeImageDisplayNumbers();
            }
            catch (Exception exc)
            {
                // The exception is not rethrown, so a failure midway can leave ImagesInSubgroup
                // partly rebuilt.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iLog);
            }
        }

        /// <summary>
        /// Sorts first by lowest award numeric, then by highest RealScore. Tie-breaker keys depend
        /// on competition flags, and SortByOrigOrg adds OrigClubId as the first key after type.
        /// </summary>
        internal void SortByAscAwardNumericDescScore()
        {
            int iLog = 0;

            try
            {
                // The trace entry is named from reflection rather than a literal, so it always
                // matches this method's name.
                iLog = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);
                List<ImageInfo> imagesInSubgroupSorted = null;
                // When bit value 8 of Flags2 is set, the vote-based branch is used and takes
                // precedence over the Flags mask below.
                if ((m_ImageController.CurCompetitionInfo.DBData.Flags2 & 8) != 0)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                    {
                        // In this ascending order, a VoteValue of 0 is compared as 30000f.
                        // Example: votes 0, 2 and 5 sort as 2, 5, 0, so unvoted images follow
                        // voted ones.
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenBy(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))  // Show the images with vote=0 towrds the bottom.

                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        // Same keys as the branch above without OrigClubId, so images from
                        // different clubs interleave.
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenBy(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))  // Show the images with vote=0 towrds the bottom.

                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else if ((m_ImageController.CurCompetitionInfo.DBData.Flags & 1835008) != 0)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenByDescending(i => i.ImageInCompetition.VoteValue)
                            .ThenByDescending(i => i.ImageInCompetition.VoteCount)
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenByDescending(i => i.ImageInCompetition.VoteValue)
                            .ThenByDescending(i => i.ImageInCompetition.VoteCount)
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else
                {
                    // With neither flag condition, ties after RealScore fall straight to Sequence
                    // and SeqImageNum.
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenByDescending(i => i.ImageInCompetition.RealScore)
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }

                // The existing collection is refilled in place rather than replaced, so anything
                // holding a reference to ImagesInSubgroup sees the new order.
                ImagesInSubgroup.Clear();
                foreach (ImageInfo ii in imagesInSubgroupSorted)
                {
                    ImagesInSubgroup.Add(ii);
                }
                // Passing true rebuilds the thumbnails in the new order, keeps the current
                // selections and skips AdvanceImage.
                PopulateJudingThumbs(true);
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iLog);
            }
        }

        /// <summary>
        /// Orders images by vote value from highest to lowest. It uses the same Flags2 bit and
        /// SortByOrigOrg choices as the award sort but never checks the Flags mask.
        /// </summary>
        internal void SortByVotesDesc()
        {
            int iLog = 0;
            try
            {
                iLog = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);
                List<ImageInfo> imagesInSubgroupSorted = null;
                // In this branch a VoteValue of 0 is compared as 30000f inside a descending sort,
                // and VoteCount is not used.
                if ((m_ImageController.CurCompetitionInfo.DBData.Flags2 & 8) != 0)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)                                          // Titles alway float to the top of a category
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenByDescending(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))  // Show the images with vote=0 towrds the bottom.
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)                                          // Titles alway float to the top of a category
                            .ThenByDescending(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))  // Show the images with vote=0 towrds the bottom.
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                {
                    imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                        .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                        .ThenBy(i => i.ImageInCompetition.OrigClubId)
                        .ThenByDescending(i => i.ImageInCompetition.VoteValue)
                        .ThenByDescending(i => i.ImageInCompetition.VoteCount)
                        .ThenBy(i => i.ImageInCompetition.Sequence)
                        .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }
                else
                {
                    imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                        .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                        .ThenByDescending(i => i.ImageInCompetition.VoteValue)
                        .ThenByDescending(i => i.ImageInCompetition.VoteCount)
                        .ThenBy(i => i.ImageInCompetition.Sequence)
                        .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }

                // The list is refilled in sorted order in place, as in the award sort.
                ImagesInSubgroup.Clear();
                foreach (ImageInfo ii in imagesInSubgroupSorted)
                {
                    ImagesInSubgroup.Add(ii);
                }
                // The thumbnail lists are rebuilt to follow the new order, with selections kept.
                PopulateJudingThumbs(true);
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iLog);
            }
        }

        /// <summary>
        /// Orders images by vote value from lowest to highest, mirroring SortByVotesDesc with the
        /// direction of every vote key reversed.
        /// </summary>
        internal void SortByVotesAsc()
        {
            int iLog = 0;
            try
            {
                iLog = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);
                List<ImageInfo> imagesInSubgroupSorted = null;
                // In this branch a VoteValue of 0 is compared as 30000f in an ascending sort, and
                // VoteCount is not used.
                if ((m_ImageController.CurCompetitionInfo.DBData.Flags2 & 8) != 0)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))   // Show the images with the voter not directly assigning them votes first as tied
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                            .ThenBy(i => (i.ImageInCompetition.VoteValue == 0 ? 30000f : i.ImageInCompetition.VoteValue))   // Show the images with the voter not directly assigning them votes first as tied
                            .ThenBy(i => i.ImageInCompetition.Sequence)
                            .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else if (m_ImageController.ShowStyleItem.SortByOrigOrg)
                {
                    imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                        .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                        .ThenBy(i => i.ImageInCompetition.OrigClubId)
                        .ThenBy(i => i.ImageInCompetition.VoteValue)
                        .ThenBy(i => i.ImageInCompetition.VoteCount)
                        .ThenBy(i => i.ImageInCompetition.Sequence)
                        .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }
                else
                {
                    imagesInSubgroupSorted = ImagesInSubgroup.AsParallel()
                        .OrderBy(i => i.ImageInfoType)              // Titles alway float to the top of a category
                        .ThenBy(i => i.ImageInCompetition.VoteValue)
                        .ThenBy(i => i.ImageInCompetition.VoteCount)
                        .ThenBy(i => i.ImageInCompetition.Sequence)
                        .ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }

                // The list is refilled in sorted order in place, as in the other sorts.
                ImagesInSubgroup.Clear();
                foreach (ImageInfo ii in imagesInSubgroupSorted)
                {
                    ImagesInSubgroup.Add(ii);
                }
                // The thumbnail lists are rebuilt to follow the new order, with selections kept.
                PopulateJudingThumbs(true);
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(iLog);
            }
        }
    }
}

/*
 * Reorders the images in ImagesInSubgroup for judging and for showing, and saves the current order
 * back through the database context. Each sort method builds a sorted copy with a LINQ key chain.
 * That chain always starts with ImageInfoType, puts OrigClubId second when
 * ShowStyleItem.SortByOrigOrg is true, and always ends with Sequence then SeqImageNum. The method
 * then clears ImagesInSubgroup, re-adds the sorted items and calls PopulateJudingThumbs(true).
 * SaveCurrentSequence writes the list's present order into Sequence values, so later sorts that
 * fall back on Sequence keep that order among images whose earlier keys tie. MoveToFirstImage
 * selects the first entry that FindShown reports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using VPEnumsLib;

namespace ICM
{
    public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The keys depend on two flags. With ShowWinners true, MinAwardNumeric descending and
        /// RealScore ascending come before the author names. Otherwise only the author names follow
        /// the type and optional club keys, last name then first name, both descending. Example:
        /// two winners of the same type with MinAwardNumeric 3 and 1 come out with 3 first; if both
        /// are 3, the lower RealScore leads, and only a tie there falls through to the names.
        /// </summary>
        private void SortByAuthorDesc()
        {
            // Starts at 0 so the finally block still has a value to pass to MELRADEXExit if
            // MELRADEXEnter itself throws.
            int TraceIndex = 0;
            try
            {
                // The index returned here must reach MELRADEXExit in the finally block, so every
                // path out of the method, including a rethrown exception, closes the matching
                // Enter.
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                List<ImageInfo> _imagesInSubgroup = null;

                if (m_ImageController.ShowStyleItem.ShowStyle.ShowWinners == true)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        // OrderBy and ThenBy give a stable sort, and Sequence then SeqImageNum are
                        // the last tie-breakers, so images equal on every earlier key stay in
                        // their saved sequence order.
                        _imagesInSubgroup = ImagesInSubgroup
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenByDescending(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.RealScore)
                            .ThenByDescending(i => i.AuthorLastName)
                            .ThenByDescending(i => i.AuthorFirstName)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup = ImagesInSubgroup
                            .OrderBy(i => i.ImageInfoType)
                            .ThenByDescending(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.RealScore)
                            .ThenByDescending(i => i.AuthorLastName)
                            .ThenByDescending(i => i.AuthorFirstName)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        _imagesInSubgroup = ImagesInSubgroup
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenByDescending(i => i.AuthorLastName)
                            .ThenByDescending(i => i.AuthorFirstName)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup = ImagesInSubgroup
                            .OrderBy(i => i.ImageInfoType)
                            .ThenByDescending(i => i.AuthorLastName)
                            .ThenByDescending(i => i.AuthorFirstName)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }

                // The sorted copy had to be materialised with ToList first: the query reads
                // ImagesInSubgroup lazily, and clearing the collection before enumerating would
                // leave nothing to sort. Refilling keeps the same ImagesInSubgroup instance
                // instead of assigning a new list.
                ImagesInSubgroup.Clear();
                foreach (ImageInfo i in _imagesInSubgroup)
                {
                    ImagesInSubgroup.Add(i);
                }
                PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                // The error is attached and then rethrown with a bare throw, which keeps the
                // original stack trace for the caller.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Orders by ComputedRank ascending within each type, and within each club when
        /// SortByOrigOrg is set, so rank 1 comes before rank 2. No check for unranked images is
        /// made here, so any image with ComputedRank 0 sorts ahead of rank 1.
        /// </summary>
        private void SortByRank()
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                List<ImageInfo> _imagesInSubgroup = null;

                if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                {
                    _imagesInSubgroup = ImagesInSubgroup
                        .OrderBy(i => i.ImageInfoType)
                        .ThenBy(i => i.ImageInCompetition.OrigClubId)
                        .ThenBy(i => i.ImageInCompetition.ComputedRank)
                        .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }
                else
                {
                    _imagesInSubgroup = ImagesInSubgroup
                        .OrderBy(i => i.ImageInfoType)
                        .ThenBy(i => i.ImageInCompetition.ComputedRank)
                        .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }

                ImagesInSubgroup.Clear();
                foreach (ImageInfo i in _imagesInSubgroup)
                {
                    ImagesInSubgroup.Add(i);
                }
                PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Same shape as SortByRank, but keyed on ImageIndex, which is read from ImageInfo itself
        /// rather than from ImageInCompetition.
        /// </summary>
        private void SortByImageIndex()
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                List<ImageInfo> _imagesInSubgroup = null;

                if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                {
                    _imagesInSubgroup = ImagesInSubgroup
                        .OrderBy(i => i.ImageInfoType)
                        .ThenBy(i => i.ImageInCompetition.OrigClubId)
                        .ThenBy(i => i.ImageIndex)
                        .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }
                else
                {
                    _imagesInSubgroup = ImagesInSubgroup
                        .OrderBy(i => i.ImageInfoType)
                        .ThenBy(i => i.ImageIndex)
                        .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                        .ToList();
                }

                ImagesInSubgroup.Clear();
                foreach (ImageInfo i in _imagesInSubgroup)
                {
                    ImagesInSubgroup.Add(i);
                }
                PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Show order. With ByLevelAndRandom, CompLevelSequence is the main key. Otherwise
        /// the saved Sequence alone decides the order within each type.
        /// </summary>
        private void SortByRandomForShow()
        {
            // CurrentSortOption decides whether CompLevelSequence is added as a key. SortByOrigOrg
            // independently decides whether OrigClubId is added, which gives four possible key
            // chains.
            int TraceIndex = 0;
            try
            {
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                List<ImageInfo> _imagesInSubgroup = null;

                if (this.CurrentSortOption == VPEnums.ShowStyle_SortOptions.ByLevelAndRandom)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        // AsParallel sorts with PLINQ. An ordered PLINQ query keeps its sort order
                        // through ToList, so the result matches what the sequential chain would
                        // produce.
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.ImageInCompetition.CompLevelSequence)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.CompLevelSequence)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }

                ImagesInSubgroup.Clear();
                foreach (ImageInfo i in _imagesInSubgroup)
                {
                    ImagesInSubgroup.Add(i);
                }
                PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Judge order always places MinAwardNumeric ascending right after the type and optional
        /// club keys. The rank branch then adds ComputedRank, the ByLevelAndRandom branch adds
        /// CompLevelSequence, and otherwise Sequence decides directly. UseRank is passed by value,
        /// so clearing it below affects only this call.
        /// </summary>
        internal void SortByRandomForJudge(bool UseRank)
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                List<ImageInfo> _imagesInSubgroup = null;

                if (UseRank == true)
                {
                    // Counts images whose ComputedRank is 0. With two or more of them, ranking is
                    // dropped and the level or sequence branches are used instead; a single
                    // zero-rank image still allows ranking. Example: ranks {0,0,3} give a count of
                    // 2, so UseRank becomes false, while ranks {0,2,3} give 1 and ranking stays.
                    var scoredImages = ImagesInSubgroup.Where(i => i.ImageInCompetition.ComputedRank == 0).Count();
                    if (scoredImages > 1)
                    {
                        UseRank = false;
                    }
                }

                // Rank takes precedence over ByLevelAndRandom: CurrentSortOption is consulted only
                // when UseRank is false, either as passed in or after the zero-rank check.
                if (UseRank == true)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.ComputedRank)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.ComputedRank)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }

                }
                else if (this.CurrentSortOption == VPEnums.ShowStyle_SortOptions.ByLevelAndRandom)
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.CompLevelSequence)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.CompLevelSequence)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }
                else
                {
                    if (m_ImageController.ShowStyleItem.SortByOrigOrg == true)
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.ImageInCompetition.OrigClubId)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                    else
                    {
                        _imagesInSubgroup =
                            ImagesInSubgroup.AsParallel()
                            .OrderBy(i => i.ImageInfoType)
                            .ThenBy(i => i.MinAwardNumeric)
                            .ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum)
                            .ToList();
                    }
                }

                // As in the other sorts, the ToList above has already copied the sorted items, so
                // clearing the source before refilling is safe for the query.
                ImagesInSubgroup.Clear();

                foreach (ImageInfo i in _imagesInSubgroup)
                {
                    ImagesInSubgroup.Add(i);
                }
                PopulateJudingThumbs(true);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Walks ImagesInSubgroup in its current order and gives each image a Sequence value. The
        /// value advances by 10 whenever an image has SeqImageNum of 1 or less, so follow-on images
        /// with a higher SeqImageNum share the preceding image's Sequence and keep their relative
        /// order through SeqImageNum. Example: StartingNum 100 with SeqImageNum values 1, 2, 1
        /// gives Sequence values 110, 110 and 120.
        /// </summary>
        internal void SaveCurrentSequence(int StartingNum)
        {
            int TraceIndex = 0;
            try
            {
                TraceIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SaveCurrentSequence");
                int currPosition = StartingNum;
                // Holds the context of the current block of images. It is set from the first image
                // of each block and is null until the first such image is reached.
                LorsaVik.Models.ICMContext db = null;

                foreach (ImageInfo ii in ImagesInSubgroup)
                {
                    if (ii.ImageInCompetition.SeqImageNum <= 1)
                    {
                        currPosition += 10;
                        // Before switching to the next block's CompEntitiesContext, pending
                        // changes on the previous context are saved, so no block's edits are left
                        // unsaved when db is reassigned.
                        if (db != null)
                        {
                            ICMGlobals.g_cICMDb.SaveChanges(db);
                        }

                        db = ii.CompetitionInfo.CompEntitiesContext;
                    }

                    ii.ImageInCompetition.Sequence = currPosition;
                }

                // Saves the final block, which the loop never reaches a later block boundary to
                // save.
                ICMGlobals.g_cICMDb.SaveChanges(db);
                // Shown only when every save succeeded, because any exception jumps straight to
                // the catch.
                ICMGlobals.g_WPFThemes.DisplayAlert("The sequence of your images has been saved.", null, null, WindowStartupLocation.CenterOwner, null, 400);

            }

            catch (Exception ex)
            {
                // Unlike the sort methods, failures here are reported through DebugNotify and not
                // rethrown. Callers get no exception, and any Sequence values already set in
                // memory before the failure stay set.
                ICMGlobals.g_WPFThemes.DebugNotify(ex);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceIndex);
            }
        }

        /// <summary>
        /// Returns true only if there was a first shown entry to select.
        /// </summary>
        public bool MoveToFirstImage()
        {
            bool retbool = false;
            int fnIndex = 0;

            retbool = false;
            try
            {
                fnIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);

                // FindShown is searched only when NumImages is positive. A negative result means
                // no entry qualified, which leaves retbool false.
                if (NumImages > 0)
                {
                    int First = FindShown(0, 1);
                    if (First >= 0)
                    {
                        ActiveImageInfoSelect(ImagesInSubgroup[First], true, true);
                        retbool = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported and swallowed, so a failure during the search or the
                // selection also makes the method return false.
                ICMGlobals.g_WPFThemes.DebugNotify(ex);
            }
            finally { MELRADEXBaseSource.cMELRADEX.MELRADEXExit(fnIndex); }

            return retbool;
        }
    }
}

/*
 * Keeps two selection collections in step with each image's IsSelected flag: one for images in the
 * awards list and one for images outside it. It can also widen or narrow a selection so that
 * images sharing a non-zero SeqId (a sequence) are selected together. A change to
 * ImagesWithoutAwards starts a debounced pass. After a 250 ms wait, that pass applies the
 * thumbnails' order on the thumbs dispatcher, then moves each sequence's later images directly
 * after its first one, and repopulates the judging thumbnails when needed. Entries changed by
 * ProcessAlteredSelections are first added to IgnoreImagesIdsFromSelections. Two predicates decide
 * from the show style, the multi-competition mode and CompLevelId whether an award applies, and
 * one of them also requires the award's set to match the show style.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WelviRo;
using SPIImagingLib;
using LandaRia;
using static MELRADEXBaseSource;
using VallaDex;
using GalbeTec;
using System.Threading;
using System.ComponentModel;
using static VPEnumsLib.VPEnums;
using static LandaRia.MELRADEXBase;
using Telerik.Windows.Controls.GridView;
using LorsaVik;
using Telerik.Windows.Controls.SlideView;
using System.Collections.Specialized;
using Telerik.Windows.Controls;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;
using System.Xml.Linq;

namespace ICM
{
    public partial class ImageSubgroup : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
    {

        /// <summary>
        /// Fixed level ids held as static readonly fields, so every instance compares against the
        /// same values; the three differ only in their first two fields.
        /// </summary>
        public static readonly Guid LevelId_NonWinningAcceptances = new(0x00000001, 0x0001, 0x0000, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00);
        public static readonly Guid LevelId_MultiLevelSpecialAwards = new(0x00000002, 0x0002, 0x0000, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00);
        public static readonly Guid LevelId_MultiCompSpecialAwards = new(0x00000003, 0x0003, 0x0000, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00);


        /// <summary>
        /// Handles change events from both selected-image collections; sender tells which one
        /// raised it. It logs the change, copies removals and additions into each image's
        /// IsSelected flag, and when a sequence image was removed it may queue re-activation of
        /// another selected image of the same sequence.
        /// </summary>
        private void SelectedImages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Token returned by MELRADEXEnter and handed to MELRADEXExit in the finally block, so
            // the trace exit runs on every path, including the rethrow; it starts at 0 in case
            // Enter itself throws.
            int iSPIEnter = 0;
            try
            {
                iSPIEnter = cMELRADEX.MELRADEXEnter(ModuleName + ".SelectedImages_CollectionChanged");

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    // Builds a comma-separated list of the added entries: image entries show their
                    // ImageId, other entry kinds show their ImageInfoType name; OldItems below
                    // uses the same format.
                    string NewItems = "";
                    if (e.NewItems != null)
                    {
                        foreach (ImageInfo SelectedImage in e.NewItems)
                        {
                            if (NewItems.Length > 0)
                                NewItems = NewItems + ", ";

                            if (SelectedImage.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                                NewItems = NewItems + SelectedImage.DBImage.ImageId;
                            else
                                NewItems = NewItems + SelectedImage.ImageInfoType;
                        }
                    }

                    string OldItems = "";
                    if (e.OldItems != null)
                    {
                        foreach (ImageInfo SelectedImage in e.OldItems)
                        {
                            if (OldItems.Length > 0)
                                OldItems = OldItems + ", ";

                            if (SelectedImage.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                                OldItems = OldItems + SelectedImage.DBImage.ImageId;
                            else
                                OldItems = OldItems + SelectedImage.ImageInfoType;
                        }
                    }

                    // The sender is compared by reference with the awards collection to pick the
                    // name and count written to the log line.
                    if (sender == _SelectedImagesWithAwards)
                        cMELRADEX.cMELRADEXLog.InsertMsg($"SelectedImagesWithAwards.CollectionChanged OldItems={OldItems}, NewItems={NewItems}, m_SkipEvents={m_SkipEvents}, Action={e.Action}, Count={_SelectedImagesWithAwards.Count:n0}");
                    else
                        cMELRADEX.cMELRADEXLog.InsertMsg($"SelectedImagesWithoutAwards.CollectionChanged OldItems={OldItems}, NewItems={NewItems}, m_SkipEvents={m_SkipEvents}, Action={e.Action}, Count={_SelectedImagesWithoutAwards.Count:n0}");

                    // Only evaluated while logging is active; when either image list is null it
                    // returns before any IsSelected syncing or re-activation below.
                    if (ImagesWithAwards is null || ImagesWithoutAwards is null)
                    {
                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            cMELRADEX.cMELRADEXLog.InsertMsg("Not initialized. ");
                        return;
                    }

                    // A full dump of both selections is written only when either selection holds
                    // more than one entry.
                    if (_SelectedImagesWithAwards.Count > 1 || _SelectedImagesWithoutAwards.Count > 1)
                    {
                        StringBuilder sb = new StringBuilder(4096);
                        sb.AppendFormat("ImagesWithAwards.Count={0:n0}", _ImagesWithAwards.Count);
                        sb.AppendFormat(", ImagesWithoutAwards.Count={0:n0}", _ImagesWithoutAwards.Count);
                        sb.Append(Environment.NewLine);
                        sb.Append($"    SelectedImagesWithAwards:  ");
                        foreach (ImageInfo ii in SelectedImagesWithAwards) {
                            if (ii.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                                sb.AppendFormat("{0}, ", ii.DBImage.ImageId);
                            else
                                sb.AppendFormat("{0}, ", ii.ImageInfoType);
                        }
                        // Drops the trailing ", " after the last id; with an empty collection it
                        // drops the two trailing spaces of the header instead, leaving the label
                        // intact.
                        sb.Length -= 2;
                        sb.Append(Environment.NewLine);
                        sb.Append($"    SelectedImagesWithoutAwards:  ");
                        foreach (ImageInfo ii in SelectedImagesWithoutAwards)
                        {
                            if (ii.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                                sb.AppendFormat("{0}, ", ii.DBImage.ImageId);
                            else
                                sb.AppendFormat("{0}, ", ii.ImageInfoType);
                        }
                        sb.Length -= 2;
                        cMELRADEX.cMELRADEXLog.InsertMsg(sb.ToString());
                    }
                }


                // A removed entry loses IsSelected only if it belongs to the collection that
                // raised the event: awards-list images for the awards collection, all others for
                // the other one. An entry removed from the collection it does not belong to keeps
                // its flag.
                if (e.OldItems != null)
                {
                    foreach (ImageInfo SelectedImage in e.OldItems)
                    {
                        if (SelectedImage.IsSelected)
                            if ((sender == _SelectedImagesWithAwards && SelectedImage.IsInAwardsList) ||
                                (sender != _SelectedImagesWithAwards && !SelectedImage.IsInAwardsList))
                                SelectedImage.IsSelected = false;
                    }
                }

                // Every added entry is marked selected; the check avoids setting a flag that is
                // already true.
                if (e.NewItems != null)
                {
                    foreach (ImageInfo SelectedImage in e.NewItems)
                    {
                        if (!SelectedImage.IsSelected)
                            SelectedImage.IsSelected = true;
                    }
                }


                // Only the first removed entry is examined. If it is in a sequence and the
                // remaining selection lies wholly in one collection whose first entry is in that
                // same sequence, that entry is activated later via a dispatcher. Example: removing
                // image 2 of sequence 7 while image 1 of sequence 7 is first in
                // SelectedImagesWithAwards and nothing is selected without awards queues
                // DelayForceActiveImage on image 1.
                if (e.OldItems != null && e.OldItems.Count > 0 &&
                    ((ImageInfo)e.OldItems[0]).ImageInCompetition is not null)
                {
                    int SeqId = ((ImageInfo)e.OldItems[0]).ImageInCompetition.SeqId;
                    if (SeqId != 0 && SelectedImagesWithAwards.Count >= 1 && SelectedImagesWithoutAwards.Count == 0)
                    {
                        ImageInfo NewActiveImage = SelectedImagesWithAwards[0];
                        if (NewActiveImage.ImageInCompetition.SeqId == SeqId)
                        {
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                cMELRADEX.cMELRADEXLog.InsertMsg($"Queuing {nameof(NewActiveImage.DelayForceActiveImage)} for ImageId={NewActiveImage.DBImage?.ImageId}, Title={NewActiveImage.Title}");

                            // The call goes to the show window's dispatcher when a show window
                            // exists, otherwise to the thumbnail window's; with neither, nothing
                            // is queued. BeginInvoke does not wait for the activation to run.
                            if (m_ImageController.ShowWindow == null)
                            {
                                if (m_ImageController.ThumbnailWindow is not null)
                                {
                                    var x = m_ImageController.ThumbnailWindow.Dispatcher.BeginInvoke(new System.Action(() => { NewActiveImage.DelayForceActiveImage(); }));
                                }
                            }
                            else
                            {
                                var x = m_ImageController.ShowWindow.Dispatcher.BeginInvoke(new System.Action(() => { NewActiveImage.DelayForceActiveImage(); }));
                            }
                        }
                    }
                    else if (SeqId != 0 && SelectedImagesWithAwards.Count == 0 && SelectedImagesWithoutAwards.Count >= 1)
                    {
                        ImageInfo NewActiveImage = SelectedImagesWithoutAwards[0];
                        if (NewActiveImage.ImageInCompetition.SeqId == SeqId)
                        {
                            if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                cMELRADEX.cMELRADEXLog.InsertMsg($"Queuing {nameof(NewActiveImage.DelayForceActiveImage)} for ImageId={NewActiveImage.DBImage?.ImageId}, Title={NewActiveImage.Title}");

                            if (m_ImageController.ShowWindow == null)
                            {
                                if (m_ImageController.ThumbnailWindow is not null)
                                {
                                    var x = m_ImageController.ThumbnailWindow.Dispatcher.BeginInvoke(new System.Action(() => { NewActiveImage.DelayForceActiveImage(); }));
                                }
                            }
                            else
                            {
                                var x = m_ImageController.ShowWindow.Dispatcher.BeginInvoke(new System.Action(() => { NewActiveImage.DelayForceActiveImage(); }));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported and rethrown here, unlike ProcessAlteredSelections and
                // FixImageSequencePositions, which report and continue.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(iSPIEnter);
            }
        }



        /// <summary>
        /// Limits the selection to one side (awards list or not) and makes sequence membership
        /// all-or-nothing. For each SeqId in SeqIdList held by a selected image on the chosen side,
        /// all images of that sequence are selected. Selected images of any other non-zero sequence
        /// are deselected. Images with SeqId 0 on the chosen side are left as they are, and the
        /// chosen image becomes active in the finally block.
        /// </summary>
        private void ProcessAlteredSelections(HashSet<int> SeqIdList)
        {
            int iSPIEnter = 0;
            ImageInfo ImageToSelect = null;
            try
            {
                iSPIEnter = cMELRADEX.MELRADEXEnter(ModuleName + ".ProcessAlteredSelections");
                // The chosen image is the active image, or else the last selected image if it is
                // still selected. If that is missing or unselected, the first entry of the awards
                // selection is used, then the first entry of the other selection.
                ImageToSelect = ActiveImageInfo;
                if (ImageToSelect == null && LastSelectedImage != null && LastSelectedImage.IsSelected)
                    ImageToSelect = LastSelectedImage;
                if (ImageToSelect == null || !ImageToSelect.IsSelected)
                {
                    if (SelectedImagesWithAwards.Count > 0)
                        ImageToSelect = SelectedImagesWithAwards[0];
                    else if (SelectedImagesWithoutAwards.Count > 0)
                        ImageToSelect = SelectedImagesWithoutAwards[0];
                    else
                    {
                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                            cMELRADEX.cMELRADEXLog.InsertMsg($"There are no selected images to process. ");
                        // Returns with nothing selected; the finally block still runs, and if
                        // ImageToSelect is still the unselected active image it makes no call.
                        return;
                    }
                }

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg($"ActiveImageInfo.ImageId={ActiveImageInfo?.DBImage?.ImageId}, ImageToSelect.ImageId={ImageToSelect?.DBImage?.ImageId}");

                // The chosen image's side decides which selection is kept; selected images on the
                // other side are removed in the loop below.
                bool SelectImageInAwardsList = ImageToSelect.IsInAwardsList;
                List<ImageInfo> ImagesListToCheckSelectionsIn = new List<ImageInfo>();
                if (SelectImageInAwardsList)
                    ImagesListToCheckSelectionsIn.AddRange(SelectedImagesWithAwards);
                else
                    ImagesListToCheckSelectionsIn.AddRange(SelectedImagesWithoutAwards);

                if (ImagesListToCheckSelectionsIn.Count == 0)
                {
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg($"There are no selected images to process. ");
                    return;
                }

                // Distinct SeqIds from the chosen side that also appear in SeqIdList. Example:
                // SeqIdList {7, 9} with the chosen side holding images of sequences 7 and 12 gives
                // [7]. Every image of sequence 7 is then selected, and selected images of
                // sequences 9 or 12 are deselected.
                List<int> SeqIdToSelectList = ImagesListToCheckSelectionsIn.Where(i => SeqIdList.Contains(i.ImageInCompetition.SeqId)).Select(i => i.ImageInCompetition.SeqId).Distinct().ToList();

                // Every change made in this loop is added to IgnoreImagesIdsFromSelections before
                // the collection is modified.
                foreach (ImageInfo i in ImagesInSubgroup)
                {
                    if (i.IsSelected)
                    {
                        // Selected images on the side other than the chosen image's are removed
                        // from their collection.
                        if (i.IsInAwardsList)
                        {
                            if (!SelectImageInAwardsList)
                            {
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                    cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={i.DBImage?.ImageId} from {nameof(SelectedImagesWithAwards)}, Title={i.Title}");
                                IgnoreImagesIdsFromSelections.Add(i);
                                _SelectedImagesWithAwards.Remove(i);
                            }
                        }
                        else
                        {
                            if (SelectImageInAwardsList)
                            {
                                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                    cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={i.DBImage?.ImageId} from {nameof(SelectedImagesWithoutAwards)}, Title={i.Title}");
                                IgnoreImagesIdsFromSelections.Add(i);
                                _SelectedImagesWithoutAwards.Remove(i);
                            }
                        }
                    }

                    // Images outside any sequence are left alone in this part.
                    if (i.ImageInCompetition.SeqId != 0)
                    {
                        // An image of a listed sequence is added to the collection of its own side
                        // if it is not selected and not already there; this can be the side other
                        // than the chosen image's. A selected image of any other sequence is
                        // removed from its collection if present.
                        if (SeqIdToSelectList.Contains(i.ImageInCompetition.SeqId))
                        {
                            if (!i.IsSelected)
                            {
                                if (i.IsInAwardsList)
                                {
                                    if (!_SelectedImagesWithAwards.Contains(i))
                                    {
                                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                            cMELRADEX.cMELRADEXLog.InsertMsg($"Adding ImageId={i.DBImage?.ImageId} to {nameof(SelectedImagesWithAwards)}, Title={i.Title}");
                                        IgnoreImagesIdsFromSelections.Add(i);
                                        _SelectedImagesWithAwards.Add(i);
                                    }
                                }
                                else
                                {
                                    if (!_SelectedImagesWithoutAwards.Contains(i))
                                    {
                                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                            cMELRADEX.cMELRADEXLog.InsertMsg($"Adding ImageId={i.DBImage?.ImageId} to {nameof(SelectedImagesWithoutAwards)}, Title={i.Title}");
                                        IgnoreImagesIdsFromSelections.Add(i);
                                        _SelectedImagesWithoutAwards.Add(i);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (i.IsSelected)
                            {
                                if (i.IsInAwardsList)
                                {
                                    if (_SelectedImagesWithAwards.Contains(i))
                                    {
                                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                            cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={i.DBImage?.ImageId} from {nameof(SelectedImagesWithAwards)}, Title={i.Title}");
                                        IgnoreImagesIdsFromSelections.Add(i);
                                        _SelectedImagesWithAwards.Remove(i);
                                    }
                                }
                                else
                                {
                                    if (_SelectedImagesWithoutAwards.Contains(i))
                                    {
                                        if (cMELRADEX.cMELRADEXLog.LogIsActive)
                                            cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={i.DBImage?.ImageId} from {nameof(SelectedImagesWithoutAwards)}, Title={i.Title}");
                                        IgnoreImagesIdsFromSelections.Add(i);
                                        _SelectedImagesWithoutAwards.Remove(i);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported and not rethrown; the finally block still activates the
                // chosen image.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns: the chosen image is made
                // active unless it already is.
                if (ImageToSelect is not null && ActiveImageInfo != ImageToSelect)
                    ActiveImageInfoSelect(ImageToSelect);
                cMELRADEX.MELRADEXExit(iSPIEnter);
            }
        }


        #region ThumbsList CollectionChanged Processing

        /// <summary>
        /// This is ignored while m_SkipEvents is set. A refresh is requested only when items were
        /// added.
        /// </summary>
        private void _ImagesWithoutAwards_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_SkipEvents)
                return;

            // Same item formatting as SelectedImages_CollectionChanged, built only when the log is
            // active.
            if (cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                string NewItems = "";
                if (e.NewItems != null)
                {
                    foreach (ImageInfo SelectedImage in e.NewItems)
                    {
                        if (NewItems.Length > 0)
                            NewItems = NewItems + ", ";

                        if (SelectedImage.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                            NewItems = NewItems + SelectedImage.DBImage.ImageId;
                        else
                            NewItems = NewItems + SelectedImage.ImageInfoType;
                    }
                }

                string OldItems = "";
                if (e.OldItems != null)
                {
                    foreach (ImageInfo SelectedImage in e.OldItems)
                    {
                        if (OldItems.Length > 0)
                            OldItems = OldItems + ", ";

                        if (SelectedImage.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                            OldItems = OldItems + SelectedImage.DBImage.ImageId;
                        else
                            OldItems = OldItems + SelectedImage.ImageInfoType;
                    }
                }
                cMELRADEX.cMELRADEXLog.InsertMsg($"ImagesWithoutAwards.CollectionChanged OldItems={OldItems}, NewItems={NewItems}, m_SkipEvents={m_SkipEvents}");
            }

            bool NeedRefresh = e.NewItems != null && e.NewItems.Count > 0;

            // RefreshAfterMoveTask blocks for its wait window, so it is started through
            // TrackNewTask under its own name rather than being run in this handler.
            cMELRADEX.TrackNewTask(() => RefreshAfterMoveTask(NeedRefresh), nameof(RefreshAfterMoveTask));
        }

        /// <summary>
        /// This task looks for new images being added to the ThumbsList.  This happens for the Number of Images By Prefix group mode
        /// and must re-sort the images based on the sequences on new or moved images.
        /// </summary>
        /// <param name="NeedRefresh"></param>
        private void RefreshAfterMoveTask(bool NeedRefresh)
        {
            // Length of the debounce window and of the sleep before the work is dispatched.
            const int WaitBeforeProcessing_ms = 250;
            // The lock keeps the deadline check and the flag update atomic between copies of this
            // task running at the same time.
            lock (m_ImageController)
            {
                // RefreshAfterMoveTask_LastProcessTime holds the end of the current window, not
                // the time of the last run. Example: an event at t=0 ms sets it to 250 ms and
                // sleeps. An event at t=100 ms falls inside the window, ORs its flag into the
                // saved one and returns, so only the first task dispatches work.
                if (DateTime.UtcNow < RefreshAfterMoveTask_LastProcessTime)
                {
                    RefreshAfterMoveTask_SavedNeedRefresh |= NeedRefresh;
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                        cMELRADEX.cMELRADEXLog.InsertMsg($"RefreshAfterMoveTask ignoring duplicate event.");
                    return;
                }
                RefreshAfterMoveTask_LastProcessTime = DateTime.UtcNow.AddMilliseconds(WaitBeforeProcessing_ms);

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg($"RefreshAfterMoveTask scheduling for {RefreshAfterMoveTask_LastProcessTime:hh:mm:ss.fff}");

                // The saved flag is set here, joined by the events dropped in the wait window, and
                // the dispatched work reads it after the wait.
                RefreshAfterMoveTask_SavedNeedRefresh = NeedRefresh;
            }

            // Sleeps outside the lock so that events arriving during the wait can still join the
            // saved flag.
            Thread.Sleep(WaitBeforeProcessing_ms);

            // With no thumbs dispatcher the work is skipped. Otherwise the thumbnails' order is
            // applied first, then sequence positions are fixed using the saved flag as it stands
            // when the dispatched work runs.
            if (m_ImageController.ThumbsDispatcher is not null)
            {
                m_ImageController.ThumbsDispatcher.BeginInvoke(new System.Action(() =>
                {
                    OrderImagesFromThumbs();
                    FixImageSequencePositions(RefreshAfterMoveTask_SavedNeedRefresh);
                }));
            }
        }

        /// <summary>
        /// Processes ThumbsList on Images/Seq that are out of position.  Call before abd after removing an image 
        /// to make sure the thumbslist is sorted properly.  ThumbsList has to then be checked against MoveToList.
        /// </summary>
        internal void FixImageSequencePositions(bool NeedRefresh)
        {
            // Token for the trace exit in the finally block.
            int iSPIEnter = 0;
            try
            {
                iSPIEnter = cMELRADEX.MELRADEXEnter($"{ModuleName}.FixImageSequencePositions");

                // Primary images are image 1 (SeqImageNum 1) of each non-zero sequence; each one
                // drives a repair of its sequence's later images.
                List<ImageInfo> PrimarySeqImages = ImagesInSubgroup.Where(s => s.ImageInCompetition.SeqId != 0 && s.ImageInCompetition.SeqImageNum == 1).ToList();
                bool NeedsDisplayPositionCorrection = false;
                if (PrimarySeqImages.Count > 0)
                {
                    foreach (ImageInfo ImageSeq in PrimarySeqImages)
                    {
                        // The later images are taken in SeqImageNum order, so each one is placed
                        // after its predecessors, which were already fixed in this pass.
                        List<ImageInfo> Images = ImagesInSubgroup.Where(s => s.ImageInCompetition.SeqId == ImageSeq.ImageInCompetition.SeqId && s.ImageInCompetition.SeqImageNum > 1).OrderBy(s => s.ImageInCompetition.SeqImageNum).ToList();
                        int MainSeqPos = ImagesInSubgroup.IndexOf(ImageSeq);
                        bool NeedsSequenceCorrection = false;
                        foreach (ImageInfo s in Images)
                        {
                            int SeqPos = ImagesInSubgroup.IndexOf(s);
                            // Image n of a sequence belongs n-1 places after the primary. Example:
                            // primary at 4, image 2 at 5, image 3 at 1. Image 3 is removed, which
                            // shifts the primary to 3 and image 2 to 4, and image 3 is inserted at
                            // 3+2=5.
                            if (SeqPos != MainSeqPos + s.ImageInCompetition.SeqImageNum - 1)
                            {
                                NeedsSequenceCorrection = true;
                                ImagesInSubgroup.Remove(s);
                                // Removing an entry before the primary shifts the primary one
                                // place left, so its index is read again before inserting;
                                // removing an entry after it leaves the index unchanged.
                                if (SeqPos < MainSeqPos)
                                    MainSeqPos = ImagesInSubgroup.IndexOf(ImageSeq);
                                ImagesInSubgroup.Insert(MainSeqPos + s.ImageInCompetition.SeqImageNum - 1, s);
                            }
                        }
                        if (NeedsSequenceCorrection)
                        {
                            NeedsDisplayPositionCorrection = true;
                            // After any move in a sequence, every ImageIndex is renumbered to
                            // match its list position.
                            for (int idx = 0; idx < ImagesInSubgroup.Count; idx++)
                                ImagesInSubgroup[idx].ImageIndex = idx;
                        }
                    }
                }
                // Thumbnails are repopulated, keeping selections, when positions changed or the
                // caller asked for a refresh; otherwise nothing is redrawn.
                if (NeedsDisplayPositionCorrection || NeedRefresh)
                    PopulateJudingThumbs(KeepSelections: true);
            }
            catch (Exception ex)
            {
                // Errors are reported and swallowed, so the list may be left partly reordered.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(iSPIEnter);
            }
        }

        #endregion ThumbsList CollectionChanged Processing

        /// <summary>
        /// Applies the same four rules as IsAwardApplicable, but first rejects any award whose
        /// AwardSetId differs from the show style's AwardId.
        /// </summary>
        private bool IsAwardApplicableInAwardSet(LorsaVik.Models.Award aw)
        {
            if (aw.AwardSetId != m_ImageController.ShowStyleItem.ShowStyle.AwardId)
                return false;
            if (m_ImageController.ShowStyleItem.MultiCompMode && aw.MultiComp)
                return true;
            if (m_ImageController.ShowStyleItem.ShowStyle.CombineLevels && !m_ImageController.ShowStyleItem.MultiCompMode && !aw.MultiComp && !aw.ByLevels)
                return true;
            if (CompLevelId == Guid.Empty && !aw.MultiComp)
                return true;
            if (CompLevelId != Guid.Empty && !m_ImageController.ShowStyleItem.MultiCompMode && !m_ImageController.ShowStyleItem.ShowStyle.CombineLevels && !aw.MultiComp && aw.ByLevels)
                return true;
            return false;
        }
        /// <summary>
        /// An award applies if any rule holds. Rule 1: multi-competition mode with a
        /// multi-competition award. Rule 2: combined levels outside multi-competition mode, with an
        /// award that is neither multi-competition nor by-levels. Rule 3: an empty CompLevelId with
        /// any non-multi-competition award. Rule 4: a set level with neither mode on and a
        /// by-levels, non-multi-competition award. Example: a level set, levels not combined and a
        /// by-levels award gives true; the same award with CombineLevels on gives false.
        /// </summary>
        private bool IsAwardApplicable(LorsaVik.Models.Award aw)
        {
            if (m_ImageController.ShowStyleItem.MultiCompMode && aw.MultiComp)
                return true;
            if (m_ImageController.ShowStyleItem.ShowStyle.CombineLevels && !m_ImageController.ShowStyleItem.MultiCompMode && !aw.MultiComp && !aw.ByLevels)
                return true;
            // This rule checks neither the mode nor the by-levels flag. So with no level set, a
            // by-levels award, or one seen in multi-competition mode, still passes as long as it
            // is not multi-competition.
            if (CompLevelId == Guid.Empty && !aw.MultiComp)
                return true;
            if (CompLevelId != Guid.Empty && !m_ImageController.ShowStyleItem.MultiCompMode && !m_ImageController.ShowStyleItem.ShowStyle.CombineLevels && !aw.MultiComp && aw.ByLevels)
                return true;
            return false;
        }
    }
}

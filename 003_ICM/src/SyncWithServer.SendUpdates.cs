/*
 * Uploads a client's pending database changes to the server in size-bounded batches, and prepares,
 * reconciles and checks the local data that sync relies on. SendUpdatesToServerAsync drains one
 * ICMUpdates object into a series of smaller ICMUpdates batches, taking deletes first and then
 * updates in a fixed category order, and MergeDeleteList moves the delete keys while charging them
 * against the same byte budget. PrepareClientCompetitionsAsync and
 * PrepareClientCompetitionJudgesAsync fill that kind of object from local rows altered since a
 * checkpoint, leaving a list null when nothing changed so the upload skips it.
 * MatchLocalImagesToServerAsync drops cached image files whose dates disagree with the server, and
 * CheckForNewerICMVersionAsync compares version numbers and offers a download. Every method
 * brackets its work with MELRADEXEnter and MELRADEXExit and attaches any exception before it
 * leaves.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik;

namespace ICM
{
    partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Sends every pending change in UpdatesFromClient as one or more upload calls, each built
        /// under a byte budget. The source object is consumed as it goes: keys and records are
        /// moved out of it into the batch, so after a failure it holds only what was not yet sent.
        /// PriorServerCheckpoint and m_ClientChangeContext are passed unchanged with every batch,
        /// and m_NumUpdatesUploaded is advanced after each successful upload.
        /// </summary>
        private async Task SendUpdatesToServerAsync(APIClient cAPIClient, ICMUpdates UpdatesFromClient, long PriorServerCheckpoint)
        {
            // Starts at zero so the finally block has a value to hand to MELRADEXExit even if
            // MELRADEXEnter itself throws.
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.SendUpdatesToServerAsync");

                // The total is fixed once, before any draining, and copied into every batch so the
                // server always sees the same overall count. For example, with 2,500 changes and a
                // first batch of 1,000, that batch reports 1,000 sent of 2,500.
                UpdatesFromClient.TotalUpdateCount = UpdatesFromClient.NumUpdatesPresent;
                UpdatesFromClient.UpdatesSentCount = 0;

                // The first message carries ForceFullScan, which is cleared after the first
                // successful upload. LastMessage is set here and is never cleared in this method.
                VPEnums.SyncActivity SyncActivity = VPEnums.SyncActivity.ForceFullScan | VPEnums.SyncActivity.LastMessage;
                // The loop ends only after a batch has been uploaded with UpdatesEnd set. If the
                // source is already empty, one empty batch is still sent, carrying UpdatesEnd, so
                // the server always receives at least one message.
                while (!SyncActivity.HasFlag(VPEnums.SyncActivity.UpdatesEnd))
                {
                    // A new batch each time means every category list in it starts unassigned and
                    // is filled only by the steps below.
                    ICMUpdates AddSubsetToServerUpdate = new ICMUpdates();
                    AddSubsetToServerUpdate.Flags = 0;
                    AddSubsetToServerUpdate.TotalUpdateCount = UpdatesFromClient.TotalUpdateCount;

                    // Cancellation is checked before each batch is built, so a cancel takes effect
                    // between uploads, never partway through one.
                    if (ICMGlobals.g_BusyCancelRequested)
                    {
                        throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ", LandaRia.MELRADEXBase.EventSeverity.Warning, LandaRia.MELRADEXBase.EventCategory.General, "");
                    }

                    // The budget is reset for every batch. For example, a MaxMessageSize of
                    // 1,048,576 gives 524,288 - 4,096 = 520,192 bytes per batch.
                    int BytesAvailable = (ClubContractsLib.SyncHelper.MaxMessageSize / 2) - (4 * 1024);

                    // The single-pass do/while(false) lets any break jump straight to the upload
                    // once the batch is full, skipping all later categories. The next batch starts
                    // again at the top, so a category gets space only after every category before
                    // it has been fully drained.
                    do
                    {
                        //
                        // First priority is deletes and award grants
                        //
                        List<Guid> SourceGuidKeys = UpdatesFromClient.AwardGrantedDeletes;
                        // Properties can't be passed by ref, so each list is copied to a local,
                        // merged, and then written back to both the batch and the source.
                        List<Guid> DestGuidKeys = AddSubsetToServerUpdate.AwardGrantedDeletes;
                        // GUID keys are charged 32 bytes each here. If true, the remaining keys
                        // stay in the source list and this batch goes out without anything below.
                        bool SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.AwardGrantedDeletes = DestGuidKeys;
                        UpdatesFromClient.AwardGrantedDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        //
                        // ImageInCompetition & CompetitionJudges next because we want those early in the update stream to prevent records from being marked as unmatched or unjudged while the update is still in progress.
                        //
                        List<ICMUpdates.CompoundKey2> SourceCompoundKeys = UpdatesFromClient.ImageInCompetitionDeletes;
                        List<ICMUpdates.CompoundKey2> DestCompoundKeys = AddSubsetToServerUpdate.ImageInCompetitionDeletes;
                        // Compound keys are charged by the size constant that CompoundKey2
                        // declares, not by a fixed number.
                        SubsetIsFull = MergeDeleteList(ref SourceCompoundKeys, ref DestCompoundKeys, ref BytesAvailable, VPAPIMessagesLib.ICMUpdates.CompoundKey2.KeySize);
                        AddSubsetToServerUpdate.ImageInCompetitionDeletes = DestCompoundKeys;
                        UpdatesFromClient.ImageInCompetitionDeletes = SourceCompoundKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        SourceGuidKeys = UpdatesFromClient.CompetitionJudgeDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.CompetitionJudgeDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.CompetitionJudgeDeletes = DestGuidKeys;
                        UpdatesFromClient.CompetitionJudgeDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        SourceGuidKeys = UpdatesFromClient.ImageJudgingDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.ImageJudgingDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.ImageJudgingDeletes = DestGuidKeys;
                        UpdatesFromClient.ImageJudgingDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        //
                        // Images and related records next (before competition and SRG because merge into competition and SRG may cause The Server to do full refresh of image selects/details.
                        //
                        SourceGuidKeys = UpdatesFromClient.ImageSeqDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.ImageSeqDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.ImageSeqDeletes = DestGuidKeys;
                        UpdatesFromClient.ImageSeqDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        SourceGuidKeys = UpdatesFromClient.ImageFileDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.ImageFileDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.ImageFileDeletes = DestGuidKeys;
                        UpdatesFromClient.ImageFileDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        // Image deletes use integer keys and are charged 8 bytes per key.
                        List<int> SourceIntKeys = UpdatesFromClient.ImageDeletes;
                        List<int> DestIntKeys = AddSubsetToServerUpdate.ImageDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceIntKeys, ref DestIntKeys, ref BytesAvailable, 8);
                        AddSubsetToServerUpdate.ImageDeletes = DestIntKeys;
                        UpdatesFromClient.ImageDeletes = SourceIntKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        //
                        // Other deletes (maybe not so important. )
                        // 
                        SourceGuidKeys = UpdatesFromClient.ShowStyleDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.ShowStyleDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.ShowStyleDeletes = DestGuidKeys;
                        UpdatesFromClient.ShowStyleDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        SourceGuidKeys = UpdatesFromClient.ExportDefnDeletes;
                        DestGuidKeys = AddSubsetToServerUpdate.ExportDefnDeletes;
                        SubsetIsFull = MergeDeleteList(ref SourceGuidKeys, ref DestGuidKeys, ref BytesAvailable, 32);
                        AddSubsetToServerUpdate.ExportDefnDeletes = DestGuidKeys;
                        UpdatesFromClient.ExportDefnDeletes = SourceGuidKeys;
                        if (SubsetIsFull)
                        {
                            break;
                        }

                        // A null or empty list is skipped without cost. The Prepare methods set
                        // empty lists to null for exactly this case.
                        if (UpdatesFromClient.CompetitionUpdates != null && UpdatesFromClient.CompetitionUpdates.Count > 0)
                        {
                            // The batch list is created with room for the whole remaining source,
                            // even if only part of it fits.
                            AddSubsetToServerUpdate.CompetitionUpdates = new List<Competition>(UpdatesFromClient.CompetitionUpdates.Count);
                            while (UpdatesFromClient.CompetitionUpdates.Count > 0)
                            {
                                // Records are taken from the end of the source. RemoveAt on the
                                // last index needs no shifting, but the batch receives the records
                                // in reverse of their source order.
                                int NextIdx = UpdatesFromClient.CompetitionUpdates.Count - 1;
                                Competition CurrentUpdate = UpdatesFromClient.CompetitionUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                // A record that does not fit ends this batch. It stays in the
                                // source list and is retried first in the next batch, where the
                                // full budget is available again. A record larger than the whole
                                // budget goes out alone in a batch of its own.
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.CompetitionUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.CompetitionUpdates.RemoveAt(NextIdx);
                                // BytesAvailable can go negative when a record larger than the
                                // budget is admitted into an empty batch. Every later record then
                                // fails the size test, which closes the batch.
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        // Judge updates follow competition updates, and because each category is
                        // drained before the next one starts, all competition updates reach the
                        // server in earlier or equal batches.
                        if (UpdatesFromClient.CompetitionJudgeUpdates != null && UpdatesFromClient.CompetitionJudgeUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.CompetitionJudgeUpdates = new List<CompetitionJudge>(UpdatesFromClient.CompetitionJudgeUpdates.Count);
                            while (UpdatesFromClient.CompetitionJudgeUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.CompetitionJudgeUpdates.Count - 1;
                                CompetitionJudge CurrentUpdate = UpdatesFromClient.CompetitionJudgeUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.CompetitionJudgeUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.CompetitionJudgeUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        // Image records come after the competition and judge records and before
                        // image sequences, files and placements. This preserves the same order the
                        // delete section uses for its related categories.
                        if (UpdatesFromClient.ImageUpdates != null && UpdatesFromClient.ImageUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ImageUpdates = new List<Image>(UpdatesFromClient.ImageUpdates.Count);
                            while (UpdatesFromClient.ImageUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ImageUpdates.Count - 1;
                                Image CurrentUpdate = UpdatesFromClient.ImageUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ImageUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ImageUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        if (UpdatesFromClient.ImageSeqUpdates != null && UpdatesFromClient.ImageSeqUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ImageSeqUpdates = new List<ImageSeq>(UpdatesFromClient.ImageSeqUpdates.Count);
                            while (UpdatesFromClient.ImageSeqUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ImageSeqUpdates.Count - 1;
                                ImageSeq CurrentUpdate = UpdatesFromClient.ImageSeqUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ImageSeqUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ImageSeqUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        if (UpdatesFromClient.ImageFileUpdates != null && UpdatesFromClient.ImageFileUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ImageFileUpdates = new List<ImageFile>(UpdatesFromClient.ImageFileUpdates.Count);
                            while (UpdatesFromClient.ImageFileUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ImageFileUpdates.Count - 1;
                                ImageFile CurrentUpdate = UpdatesFromClient.ImageFileUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ImageFileUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ImageFileUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        // Image-in-competition updates are queued only after images, sequences and
                        // files, so the records they refer to are sent in earlier or equal
                        // batches.
                        if (UpdatesFromClient.ImageInCompetitionUpdates != null && UpdatesFromClient.ImageInCompetitionUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ImageInCompetitionUpdates = new List<ImagesInCompetition>(UpdatesFromClient.ImageInCompetitionUpdates.Count);
                            while (UpdatesFromClient.ImageInCompetitionUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ImageInCompetitionUpdates.Count - 1;
                                ImagesInCompetition CurrentUpdate = UpdatesFromClient.ImageInCompetitionUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ImageInCompetitionUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ImageInCompetitionUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        if (UpdatesFromClient.ImageJudgingUpdates != null && UpdatesFromClient.ImageJudgingUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ImageJudgingUpdates = new List<ImageJudging>(UpdatesFromClient.ImageJudgingUpdates.Count);
                            while (UpdatesFromClient.ImageJudgingUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ImageJudgingUpdates.Count - 1;
                                ImageJudging CurrentUpdate = UpdatesFromClient.ImageJudgingUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ImageJudgingUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ImageJudgingUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        // Award grants are uploaded after image judging records, while their
                        // deletes were sent first of all above.
                        if (UpdatesFromClient.AwardGrantedUpdates != null && UpdatesFromClient.AwardGrantedUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.AwardGrantedUpdates = new List<AwardsGranted>(UpdatesFromClient.AwardGrantedUpdates.Count);
                            while (UpdatesFromClient.AwardGrantedUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.AwardGrantedUpdates.Count - 1;
                                AwardsGranted CurrentUpdate = UpdatesFromClient.AwardGrantedUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.AwardGrantedUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.AwardGrantedUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        if (UpdatesFromClient.ShowStyleUpdates != null && UpdatesFromClient.ShowStyleUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ShowStyleUpdates = new List<ShowStyle>(UpdatesFromClient.ShowStyleUpdates.Count);
                            while (UpdatesFromClient.ShowStyleUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ShowStyleUpdates.Count - 1;
                                ShowStyle CurrentUpdate = UpdatesFromClient.ShowStyleUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    SubsetIsFull = true;
                                    break;
                                }
                                AddSubsetToServerUpdate.ShowStyleUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ShowStyleUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                            if (SubsetIsFull)
                            {
                                break;
                            }
                        }

                        // Last category. Its break only leaves the inner loop, but nothing follows
                        // it, so the batch closes anyway and the unsent records wait for the next
                        // pass.
                        if (UpdatesFromClient.ExportDefnUpdates != null && UpdatesFromClient.ExportDefnUpdates.Count > 0)
                        {
                            AddSubsetToServerUpdate.ExportDefnUpdates = new List<ExportDefn>(UpdatesFromClient.ExportDefnUpdates.Count);
                            while (UpdatesFromClient.ExportDefnUpdates.Count > 0)
                            {
                                int NextIdx = UpdatesFromClient.ExportDefnUpdates.Count - 1;
                                ExportDefn CurrentUpdate = UpdatesFromClient.ExportDefnUpdates[NextIdx];
                                int ClassSize = CurrentUpdate.ClassSize;
                                if (ClassSize > BytesAvailable && AddSubsetToServerUpdate.NumUpdatesPresent > 0)
                                {
                                    break;
                                }
                                AddSubsetToServerUpdate.ExportDefnUpdates.Add(CurrentUpdate);
                                UpdatesFromClient.ExportDefnUpdates.RemoveAt(NextIdx);
                                BytesAvailable -= ClassSize;
                            }
                        }
                    } while (false);

                    //
                    // All done (?), so let the server know if there is more coming.
                    // 
                    UpdatesFromClient.UpdatesSentCount += AddSubsetToServerUpdate.NumUpdatesPresent;
                    // The running total, not the per-batch count, is written into the batch. For
                    // example, batches of 1,000, 1,000 and 500 report 1,000, 2,000 and 2,500.
                    AddSubsetToServerUpdate.UpdatesSentCount = UpdatesFromClient.UpdatesSentCount;

                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        // With TraceDBChanges the whole batch is dumped through ToString.
                        // Otherwise only the three counters are logged.
                        if (ICMGlobals.g_LocalOptions.TraceDBChanges)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("UploadEntityChanges:\r\n" + AddSubsetToServerUpdate.ToString(), true, true);
                        }
                        else
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("UploadEntityChanges UpdatesSentCount={0:n0}, NumUpdatesPresent={1:n0}, TotalUpdateCount={2:n0}",
                                    AddSubsetToServerUpdate.UpdatesSentCount,
                                    AddSubsetToServerUpdate.NumUpdatesPresent,
                                    AddSubsetToServerUpdate.TotalUpdateCount),
                                    true, true);
                        }
                    }

                    // UpdatesEnd is set only when nothing is left in the source. It is also the
                    // loop condition, so this upload is the final one.
                    if (UpdatesFromClient.NumUpdatesPresent == 0)
                    {
                        SyncActivity |= VPEnums.SyncActivity.UpdatesEnd;
                    }

                    // A non-empty returned string means the server rejected the batch. Records
                    // already moved into this batch are no longer in UpdatesFromClient.
                    string ErrMsg = await cAPIClient.UploadUpdatesFromClientAsync(SyncActivity, PriorServerCheckpoint, AddSubsetToServerUpdate, m_ClientChangeContext);

                    // Throwing here stops all later batches. m_NumUpdatesUploaded keeps the count
                    // from the last batch that succeeded.
                    if (!string.IsNullOrEmpty(ErrMsg))
                    {
                        throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Error uploading updates to server: " + ErrMsg, LandaRia.MELRADEXBase.EventSeverity.Error, LandaRia.MELRADEXBase.EventCategory.General, "");
                    }

                    // This is cleared only after a successful upload, so only the first accepted
                    // message carries ForceFullScan.
                    SyncActivity &= ~VPEnums.SyncActivity.ForceFullScan;

                    // The progress total is updated before the message is refreshed, so the new
                    // count is in place when the refresh runs.
                    m_NumUpdatesUploaded = UpdatesFromClient.UpdatesSentCount;

                    UpdateProgressMessage(
                        "Sending updates to the server...",
                        "");
                }

                // This is reached only after the UpdatesEnd batch has gone out, so a cancel raised
                // during the last upload is still reported as a cancellation.
                if (ICMGlobals.g_BusyCancelRequested)
                {
                    throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ", LandaRia.MELRADEXBase.EventSeverity.Warning, LandaRia.MELRADEXBase.EventCategory.General, "");
                }
            }
            catch (Exception ex)
            {
                // The exception is attached to the MELRADEX log and rethrown unchanged. Routine
                // exit is handled in the finally block.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally { MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx); }

            return;
        }

        /// <summary>
        /// Moves delete keys from SourceList to DestList while charging BytesAvailable, and returns
        /// true when the batch must close. Each call costs 16 bytes of list overhead plus KeySize
        /// per key moved. When the whole list fits, the list object itself is handed over and the
        /// source becomes null. Otherwise keys are moved one at a time from the end until the next
        /// key no longer fits.
        /// </summary>
        private bool MergeDeleteList<K>(ref List<K> SourceList, ref List<K> DestList, ref int BytesAvailable, int KeySize)
        {
            // A null source means this category has nothing left to send. It costs nothing and
            // does not touch DestList.
            if (SourceList == null)
            {
                return false;
            }
            else
            {
                // For example, 100 GUID keys at 32 bytes each cost 16 + 3,200 = 3,216 bytes. An
                // empty but non-null list still costs 16.
                int TotalCost = 16 + (SourceList.Count * KeySize);
                if (TotalCost <= BytesAvailable)
                {
                    // The same list instance now belongs to the batch. Nulling the source makes
                    // later batches skip this category through the null check above.
                    DestList = SourceList;
                    SourceList = null;
                    BytesAvailable -= TotalCost;
                    return false;
                }
                else
                {
                    // DestList is replaced with a new list, so whatever it held before the call is
                    // not kept.
                    DestList = new List<K>(SourceList.Count);
                    // The overhead is charged before any key is moved. If the budget was already
                    // below KeySize, the batch gets an empty list and the call reports full.
                    BytesAvailable -= 16;

                    while (SourceList.Count > 0)
                    {
                        // Keys are only moved while a whole key fits, so this loop never drives
                        // BytesAvailable negative.
                        if (KeySize > BytesAvailable)
                        {
                            return true;
                        }

                        // Taking from the end avoids shifting. The keys left in SourceList stay
                        // there for the next batch.
                        DestList.Add(SourceList[SourceList.Count - 1]);
                        SourceList.RemoveAt(SourceList.Count - 1);
                        BytesAvailable -= KeySize;
                    }
                }

                // The partial branch always reports full, so the caller uploads the batch before
                // trying any later category.
                return true;
            }
        }

        /// <summary>
        /// Collects every local CompetitionJudges row whose AlterDate is at or after the
        /// checkpoint, builds a new CompetitionJudge object for each, and stores them in
        /// UpdatesFromClient.CompetitionJudgeUpdates. It returns true on success; query failures
        /// are attached and rethrown.
        /// </summary>
        private async Task<bool> PrepareClientCompetitionJudgesAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientCompetitionJudgesAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // Any list already on UpdatesFromClient is replaced, not extended.
                    UpdatesFromClient.CompetitionJudgeUpdates = new List<CompetitionJudge>();
                    // The comparison is inclusive, so a row altered exactly at the checkpoint is
                    // sent again. The string names the query for ExecuteLinqQueryAsync.
                    foreach (var itm in await WelviRo.EntityHelper.ExecuteLinqQueryAsync(async () =>
                            await (from p in EntityWrapper.ICMContext.CompetitionJudges where p.AlterDate >= PriorClientCheckoint select p).ToListAsync()
                            , "CompetitionJudgeUpdates"))
                    {
                        // A new object is built field by field from each queried row, so the list
                        // holds separate CompetitionJudge objects rather than the query's results.
                        CompetitionJudge NewInfo = new CompetitionJudge
                        {
                            CompetitionId = itm.CompetitionId,
                            JudgeName = itm.JudgeName,
                            AlterDate = itm.AlterDate,
                            AlterUser = itm.AlterUser,
                            Comments = itm.Comments,
                            JudgeId = itm.JudgeId,
                            CompJudgeId = itm.CompJudgeId,
                            Flags = itm.Flags,
                            ScoringMachineId = itm.ScoringMachineId
                        };
                        UpdatesFromClient.CompetitionJudgeUpdates.Add(NewInfo);
                    }
                }
                // The context wrapper is disposed before this result is returned.
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // An empty result becomes null so SendUpdatesToServerAsync skips the category
                // without creating an empty list in any batch.
                if (UpdatesFromClient.CompetitionJudgeUpdates.Count == 0)
                {
                    UpdatesFromClient.CompetitionJudgeUpdates = null;
                }
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Collects every local Competitions row altered at or after the checkpoint into
        /// UpdatesFromClient.CompetitionUpdates, copying each row into a new Competition object. It
        /// returns true on success; errors are attached and rethrown.
        /// </summary>
        private async Task<bool> PrepareClientCompetitionsAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientCompetitionsAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The list is replaced rather than appended to, so calling this twice doesn't
                    // duplicate records.
                    UpdatesFromClient.CompetitionUpdates = new List<Competition>();

                    // This uses an inclusive lower bound on AlterDate, the same as the judge
                    // query.
                    foreach (var itm in await WelviRo.EntityHelper.ExecuteLinqQueryAsync(async () =>
                                await (from p in EntityWrapper.ICMContext.Competitions where p.AlterDate >= PriorClientCheckoint select p).ToListAsync(),
                                "CompetitionUpdates"))
                    {
                        // Only the listed properties are copied into the new object, and its other
                        // properties are left at their defaults.
                        Competition NewInfo = new Competition
                        {
                            ClubId = itm.ClubId,
                            CompetitionId = itm.CompetitionId,
                            AlterDate = itm.AlterDate,
                            AlterUser = itm.AlterUser,
                            Comments = itm.Comments,
                            Flags = itm.Flags,
                            CloseDate = itm.CloseDate,
                            CompDate = itm.CompDate,
                            CompDateDuration = itm.CompDateDuration,
                            CompetitionTitle = itm.CompetitionTitle,
                            CompGroupId = itm.CompGroupId,
                            CompGroupName = itm.CompGroupName,
                            CompTypeId = itm.CompTypeId,
                            CompTypeName = itm.CompTypeName,
                            EntriesPerClub = itm.EntriesPerClub,
                            EntriesPerPerson = itm.EntriesPerPerson,
                            Flags2 = itm.Flags2,
                            IsJudged = itm.IsJudged,
                            IsOpen = itm.IsOpen,
                            Judges = itm.Judges,
                            MaxAwardsPerPerson = itm.MaxAwardsPerPerson,
                            MaxCharsInTitle = itm.MaxCharsInTitle,
                            MaxEntriesPerClub = itm.MaxEntriesPerClub,
                            MaxHeight = itm.MaxHeight,
                            MaxImagesInSeq = itm.MaxImagesInSeq,
                            MaxRandomSeq = itm.MaxRandomSeq,
                            MaxTotalImages = itm.MaxTotalImages,
                            MaxVotesPerUser = itm.MaxVotesPerUser,
                            MaxWidth = itm.MaxWidth,
                            OpenDate = itm.OpenDate,
                            UtccloseDate = itm.UtccloseDate,
                            UtccompDate = itm.UtccompDate,
                            UtcvotingCloseDate = itm.UtcvotingCloseDate
                        };
                        UpdatesFromClient.CompetitionUpdates.Add(NewInfo);
                    }

                    // Returning inside the using block still disposes the wrapper before the
                    // finally block runs.
                    return true;
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Null instead of empty keeps the list out of the upload, which only handles
                // non-null lists with a Count above zero.
                if (UpdatesFromClient.CompetitionUpdates.Count == 0)
                {
                    UpdatesFromClient.CompetitionUpdates = null;
                }
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Reconciles cached local files with the server's dates in two passes: first thumbnails
        /// against Images, then image files against ImageFiles. A file whose write time differs
        /// from the server's ThumbFileDate or FileDate by more than 4 seconds is dropped, and both
        /// its LocalImages row and the file are removed. Otherwise the row's AlterDate is aligned
        /// to the server's date.
        /// </summary>
        private async Task<bool> MatchLocalImagesToServerAsync()
        {
            // Starts at zero so MELRADEXExit receives a defined value even when entry fails.
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.MatchLocalImagesToServerAsync");

                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // Each result pairs a LocalImages row (li) with the server's thumbnail date.
                    // The string names the query for ExecuteLinqQueryAsync.
                    foreach (var itm in await WelviRo.EntityHelper.ExecuteLinqQueryAsync(async () =>
                                                                                        await getLocalImages(EntitiesWrapper.ICMContext),
                                                                                        "LocalThumbs"))
                    {
                        string LocalThumbPath = ICMGlobals.LocalImagePath(itm.li.ImageId, Guid.Empty, "");
                        // GetLastWriteTimeUtc returns a 1601 UTC date for a missing file, so a
                        // missing thumbnail gives a huge delta and its row is removed. For
                        // example, a file written at 10:00:03 against a server date of 10:00:00
                        // gives 3 seconds and is kept.
                        double DeltaSeconds = Math.Abs((System.IO.File.GetLastWriteTimeUtc(LocalThumbPath) - itm.ServerThumbDate).TotalSeconds);
                        if (DeltaSeconds > 4)
                        {
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Discarding obsolete image={0}, local date={1}, ThumbFileDate={2}",
                                                                LocalThumbPath, itm.li.AlterDate, itm.ServerThumbDate), true);
                            }
                            // The row removal is only staged in the context until SaveChangesAsync
                            // runs, while the file is deleted at once.
                            EntitiesWrapper.ICMContext.LocalImages.Remove(itm.li);
                            LandaRia.MELRADEXBase.DeleteFileIfExists(LocalThumbPath);
                        }
                        else if (itm.li.AlterDate != itm.ServerThumbDate)
                        {
                            // A file within tolerance keeps its file, and only the row's AlterDate
                            // is set to the server's date.
                            itm.li.AlterDate = itm.ServerThumbDate;
                        }
                    }

                    // The thumbnail pass is saved before the second query runs, so that query
                    // reads rows as they stand after the first pass's removals and date changes.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesWrapper.ICMContext);

                    foreach (var itm in await WelviRo.EntityHelper.ExecuteLinqQueryAsync(async () =>
                                                                                        await getImagesForLocalImages(EntitiesWrapper.ICMContext),
                                                                                        "LocalImages"))
                    {
                        // Unlike the thumbnail path above, this path is built from both the image
                        // id and the row's FileId.
                        string LocalImagePath = ICMGlobals.LocalImagePath(itm.li.ImageId, itm.li.FileId, "");
                        // This applies the same 4-second rule as the thumbnail pass, but against
                        // the server's FileDate.
                        double DeltaSeconds = Math.Abs((System.IO.File.GetLastWriteTimeUtc(LocalImagePath) - itm.ServerFileDate).TotalSeconds);
                        if (DeltaSeconds > 4)
                        {
                            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                            {
                                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Discarding obsolete image={0}, local date={1}, ServerFileDate={2}",
                                                                LocalImagePath, itm.li.AlterDate, itm.ServerFileDate), true);
                            }
                            EntitiesWrapper.ICMContext.LocalImages.Remove(itm.li);
                            LandaRia.MELRADEXBase.DeleteFileIfExists(LocalImagePath);
                        }
                        else if (itm.li.AlterDate != itm.ServerFileDate)
                        {
                            itm.li.AlterDate = itm.ServerFileDate;
                        }
                    }

                    // This second save commits the image-file pass. If an exception occurs before
                    // it, that pass's staged changes are discarded with the context.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesWrapper.ICMContext);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is attached to the MELRADEX log and rethrown to the caller.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally { MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx); }
        }

        /// <summary>
        /// Returns true only when the server reports a higher program version and the user agrees
        /// to download it. Every other outcome, including errors, returns false.
        /// </summary>
        private async Task<bool> CheckForNewerICMVersionAsync(ClubContractsLib.ServiceVersion ServiceVersion)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.CheckForNewerICMVersionAsync");

                byte[] ThisICMVersionBytes;
                // This is the running program's file version. It is compared below against the
                // version string the server sent.
                string ThisIcmVersionStr = MELRADEXBaseSource.MELRADEX_AssemblyFileVersion();

                // A server that reports no version is treated as nothing newer being available.
                if (string.IsNullOrEmpty(ServiceVersion.CurrentICMVersion))
                {
                    return false;
                }

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("CurrentICMVersion={0}, ThisICMVersion={1}", ServiceVersion.CurrentICMVersion, ThisIcmVersionStr), true);
                }

                // Both strings are converted to byte arrays so they can be compared as single
                // numbers below.
                ThisICMVersionBytes = LandaRia.MELRADEXBase.ConvertVersionStringToBytes(ThisIcmVersionStr);
                byte[] CurrentVersionBytes = LandaRia.MELRADEXBase.ConvertVersionStringToBytes(ServiceVersion.CurrentICMVersion);

                // The comparison only goes ahead when both versions convert to exactly 4 bytes.
                // Any other length is logged and treated as no update.
                if (ThisICMVersionBytes.Length != CurrentVersionBytes.Length ||
                    ThisICMVersionBytes.Length != 4)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Versions strings have incorrect lengths.", true);
                    }
                    return false;
                }

                // Both 4-byte versions are turned into integers, so a single greater-than
                // comparison decides which is newer.
                int ThisICMVersionNum = LandaRia.MELRADEXBase.ConvertBytesToInt(ThisICMVersionBytes);
                // The user is asked only when the server's number is strictly greater, so an equal
                // or older server version returns false without a prompt.
                if (LandaRia.MELRADEXBase.ConvertBytesToInt(CurrentVersionBytes) > ThisICMVersionNum)
                {
                    //
                    // Current server version has higher revision.
                    //
                    if (ICMGlobals.g_WPFThemes.DisplayConfirm(
                        "A newer version of the ICM program is available. We recommend that you always update to the latest version of the ICM program. " +
                        System.Environment.NewLine + System.Environment.NewLine +
                        string.Format("Would you like to download and install the ICM version {0} now? ", ServiceVersion.CurrentICMVersion), null))
                    {
                        // Opens the download page in a separate process. Returning true lets the
                        // caller know the user accepted the download.
                        MELRADEXBaseSource.cMELRADEX.StartProcessForUrl("https://www.softwarevendor.example/d/2880fac2-0d35-4ff8-a31c-cadfe9efb63a");
                        return true;
                    }
                    else
                    {
                        //
                        // User chose not to update, so just proceed.
                        //
                        return false;
                    }
                }
                // Reached when the versions are equal or the local one is higher.
                return false;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                // Unlike the other methods here, a failure is attached to the log and reported as
                // false instead of being rethrown.
                return false;
            }
            finally
            {
                // MELRADEXExit runs on every path, including the early returns above.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        private partial class FileToTransfer
        {
            /// <summary>
            /// This is the image key for this transfer entry, the same kind of ImageId that
            /// LocalImagePath takes above.
            /// </summary>
            public int ImageId { get; set; }
        }
    }
}

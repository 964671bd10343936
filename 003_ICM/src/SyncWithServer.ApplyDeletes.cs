/*
 * Applies deletions sent by the server to the local ICM database during a sync. Each method reads
 * one delete list from an ICMUpdates message and removes the matching rows from one table, or from
 * two tables for competition levels. Most lists are drained in batches of 50, and keys are taken
 * off the message's list as they are batched, so each batch runs in its own fresh context wrapper.
 * The compound-key lists and two of the key lists are run whole in a single context, and those
 * lists are left unchanged. Every method adds its processed key count to DownloadChangesApplied,
 * refreshes the progress text, pairs MELRADEXEnter with MELRADEXExit, and on failure attaches the
 * exception and rethrows, so a true result only ever means the deletes completed.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using LandaRia;
using GalbeTec;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using SPICryptoLib;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Deletes AwardsGranted rows whose AwardGrantedId is in ICMUpdates.AwardGrantedDeletes,
        /// and consumes that list, so it is empty after a normal return. Returns true with no
        /// database work when the list is null or empty. Any failure reaches the caller as an
        /// exception, never as a false result.
        /// </summary>
        private async Task<bool> ApplyAwardGrantedDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            // The guard comes before MELRADEXEnter, so a null or empty list causes no tracking
            // entry or exit, no counter change and no progress refresh.
            if (ICMUpdates.AwardGrantedDeletes == null || ICMUpdates.AwardGrantedDeletes.Count == 0) return true;

            // Starts at 0 so the finally block always has a value to pass to MELRADEXExit, even
            // when MELRADEXEnter itself throws.
            int RoutineIdx = 0;
            try
            {
                // The index returned here is what MELRADEXExit in the finally block must receive
                // to close this entry.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyAwardGrantedDeletesAsync");

                // Keys go to the database at most 50 per statement. For example, 120 keys run as
                // batches of 50, 50 and 20, which is three loop passes and three progress
                // refreshes.
                int MaxInBatch = 50;
                while(ICMUpdates.AwardGrantedDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    // The test is strictly less than. With exactly 50 keys the else branch takes
                    // all 50, RemoveRange leaves the list empty, and the loop ends after one pass.
                    // With 49 keys this branch takes them all at once.
                    if (ICMUpdates.AwardGrantedDeletes.Count < MaxInBatch)
                    {
                        // The keys are copied into a new list before Clear, because the batch must
                        // keep its keys after the source list is emptied.
                        UpdateBatch = new List<Guid>(ICMUpdates.AwardGrantedDeletes);
                        ICMUpdates.AwardGrantedDeletes.Clear();
                    }
                    else
                    {
                        // GetRange and RemoveRange cover the same first 50 keys, so every key goes
                        // into exactly one batch. The keys leave the message list before their
                        // statement runs. If that statement throws, this batch's keys are already
                        // gone, and the list holds only the keys no batch has yet taken.
                        UpdateBatch = new List<Guid>(ICMUpdates.AwardGrantedDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.AwardGrantedDeletes.RemoveRange(0, MaxInBatch);
                    }

                    // A new wrapper is created for each batch and disposed at the end of this
                    // using block, before the next batch is taken.
                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // The batch's keys are turned into the text of the in (...) list, so each
                        // batch costs one delete statement.
                        string SQLString = $"delete from AwardsGranted where AwardGrantedId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    // This adds the number of keys sent in the batch, not the number of rows the
                    // statement actually removed.
                    DownloadChangesApplied += UpdateBatch.Count;
                    // The progress text is refreshed once per batch, so long lists show progress
                    // while they are still being applied.
                    UpdateProgressMessage("Applying updates from server...");
                }

                return true;
            }
            catch (Exception exc)
            {
                // The exception is attached through MELRADEX_AssertErrAttach, and then the bare
                // throw rethrows the same exception with its original stack trace.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                // Runs on both success and failure, so every MELRADEXEnter above is matched by an
                // exit.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes CompAwardSets rows by the CompetitionId and AwardSetId pair held in each
        /// CompoundKey. It runs one statement per key inside a single context, and does not modify
        /// the CompAwardSetDeletes list. Keys deleted before a failing statement stay deleted, but
        /// none of them are counted.
        /// </summary>
        private async Task<bool> ApplyCompAwardSetDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompAwardSetDeletes == null || ICMUpdates.CompAwardSetDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompAwardSetDeletesAsync");

                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                    // There is no batching here: the whole list is walked inside one context
                    // wrapper, one awaited statement at a time.
                    foreach (VPAPIMessagesLib.ICMUpdates.CompoundKey CompoundKeyValue in ICMUpdates.CompAwardSetDeletes)
                    {
                        // Guid1 fills the CompetitionId placeholder {0} and Guid2 fills the
                        // AwardSetId placeholder {1}. The values are passed as arguments instead
                        // of being written into the SQL text.
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from CompAwardSets where CompetitionId={0} and AwardSetId={1} ", CompoundKeyValue.Guid1, CompoundKeyValue.Guid2);
                    }
                }

                // The whole list's count is added only after every statement has finished. An
                // exception in the loop skips this line, so a partial run adds nothing.
                DownloadChangesApplied += ICMUpdates.CompAwardSetDeletes.Count;
                UpdateProgressMessage("Applying updates from server...");
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes CompetitionGroups rows by CompGroupId in one statement covering the whole list,
        /// with no batching. The CompetitionGroupDeletes list is left unchanged.
        /// </summary>
        private async Task<bool> ApplyCompetitionGroupDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionGroupDeletes == null || ICMUpdates.CompetitionGroupDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionGroupDeletesAsync");

                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                    // The in (...) list holds every key in CompetitionGroupDeletes, so its length
                    // grows with the list rather than being capped at 50 like the batched methods.
                    string SQLString = $"delete from CompetitionGroups where CompGroupId in ({VPEnums.ListForSQLIn<Guid>(ICMUpdates.CompetitionGroupDeletes)}) ";
                    await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                }

                // This runs only after the single statement has succeeded, and adds the full list
                // count at once.
                DownloadChangesApplied += ICMUpdates.CompetitionGroupDeletes.Count;
                UpdateProgressMessage("Applying updates from server...");
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes CompetitionJudges rows by CompJudgeId in batches of 50, and empties
        /// CompetitionJudgeDeletes as it goes. Empty or null input returns true at once.
        /// </summary>
        private async Task<bool> ApplyCompetitionJudgeDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionJudgeDeletes == null || ICMUpdates.CompetitionJudgeDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionJudgeDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.CompetitionJudgeDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.CompetitionJudgeDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionJudgeDeletes);
                        ICMUpdates.CompetitionJudgeDeletes.Clear();
                    }
                    else
                    {
                        // This takes the first 50 keys and drops them from the message list, so
                        // the while test sees the remaining count on its next pass.
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionJudgeDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.CompetitionJudgeDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        string SQLString = $"delete from CompetitionJudges where CompJudgeId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    // Counted per batch, after that batch's statement has succeeded.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }

                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes competition levels by CompLevelId in batches of 50, and empties
        /// CompetitionLevelDeletes. For each batch, rows in UserCompetitionLevels that carry those
        /// ids are removed before the CompetitionLevels rows themselves.
        /// </summary>
        private async Task<bool> ApplyCompetitionLevelDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionLevelDeletes == null || ICMUpdates.CompetitionLevelDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionLevelDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.CompetitionLevelDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.CompetitionLevelDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionLevelDeletes);
                        ICMUpdates.CompetitionLevelDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionLevelDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.CompetitionLevelDeletes.RemoveRange(0, MaxInBatch);
                    }

                    // Both statements for a batch run on this one context, and it is disposed
                    // before the next batch is taken.
                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // This step comes first, so that no UserCompetitionLevels row remains with
                        // a CompLevelId whose CompetitionLevels row this batch removes.
                        string SQLString = $"delete from UserCompetitionLevels where CompLevelId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);

                        // The same batch is listed again for the second table. If the first
                        // statement throws, this one never runs for the batch.
                        SQLString = $"delete from CompetitionLevels where CompLevelId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    // Each key is counted once, even though it drives deletes in two tables.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }

                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes Competitions rows by CompetitionId in batches of 50, and empties
        /// CompetitionDeletes. The return value is true on every path that does not throw.
        /// </summary>
        private async Task<bool> ApplyCompetitionDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionDeletes == null || ICMUpdates.CompetitionDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.CompetitionDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.CompetitionDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionDeletes);
                        ICMUpdates.CompetitionDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.CompetitionDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.CompetitionDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // One statement per batch, and each batch has its own context wrapper.
                        string SQLString = $"delete from Competitions where CompetitionId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }

                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes CompTypeAwardSets rows by the CompTypeId and AwardSetId pair in each
        /// CompoundKey, one statement per key in a single context. The CompTypeAwardSetDeletes list
        /// is not modified.
        /// </summary>
        private async Task<bool> ApplyCompTypeAwardSetDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompTypeAwardSetDeletes == null || ICMUpdates.CompTypeAwardSetDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompTypeAwardSetDeletesAsync");

                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                    foreach (VPAPIMessagesLib.ICMUpdates.CompoundKey CompoundKeyValue in ICMUpdates.CompTypeAwardSetDeletes)
                    {
                        // Guid1 fills CompTypeId and Guid2 fills AwardSetId, both passed as
                        // arguments for the placeholders.
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from CompTypeAwardSets where CompTypeId={0} and AwardSetId={1} ", CompoundKeyValue.Guid1, CompoundKeyValue.Guid2);
                    }
                }
                // Added only if every per-key statement succeeded.
                DownloadChangesApplied += ICMUpdates.CompTypeAwardSetDeletes.Count;
                UpdateProgressMessage("Applying updates from server...");
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ImageFiles rows by FileId in batches of 50, and empties ImageFileDeletes.
        /// </summary>
        private async Task<bool> ApplyImageFileDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageFileDeletes == null || ICMUpdates.ImageFileDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageFileDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageFileDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.ImageFileDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageFileDeletes);
                        ICMUpdates.ImageFileDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageFileDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageFileDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // One statement per batch, built from at most 50 FileId values.
                        string SQLString = $"delete from ImageFiles where FileId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ImageJudgings rows by JudgingId in batches of 50, and empties
        /// ImageJudgingDeletes.
        /// </summary>
        private async Task<bool> ApplyImageJudgingDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageJudgingDeletes == null || ICMUpdates.ImageJudgingDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageJudgingDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageJudgingDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.ImageJudgingDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageJudgingDeletes);
                        ICMUpdates.ImageJudgingDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageJudgingDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageJudgingDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // One statement per batch, in its own context wrapper.
                        string SQLString = $"delete from ImageJudgings where JudgingId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ImageReviews rows by ImageReviewId in batches of 50, and empties
        /// ImageReviewDeletes.
        /// </summary>
        private async Task<bool> ApplyImageReviewDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageReviewDeletes == null || ICMUpdates.ImageReviewDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageReviewDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageReviewDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.ImageReviewDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageReviewDeletes);
                        ICMUpdates.ImageReviewDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageReviewDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageReviewDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // One statement per batch, built from at most 50 ImageReviewId values.
                        string SQLString = $"delete from ImageReviews where ImageReviewId in ({VPEnums.ListForSQLIn<Guid>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes Images rows by ImageId in batches of 50, and empties ImageDeletes. Unlike the
        /// other key lists, these ids are ints rather than Guids.
        /// </summary>
        private async Task<bool> ApplyImageDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageDeletes == null || ICMUpdates.ImageDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageDeletes.Count > 0)
                {
                    // The batch is List<int> to match ImageDeletes, and the int element type is
                    // carried through to ListForSQLIn below.
                    List<int> UpdateBatch;
                    if (ICMUpdates.ImageDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<int>(ICMUpdates.ImageDeletes);
                        ICMUpdates.ImageDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<int>(ICMUpdates.ImageDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // The in (...) text is produced from int values here, so the type argument
                        // must stay int to match the batch.
                        string SQLString = $"delete from Images where ImageId in ({VPEnums.ListForSQLIn<int>(UpdateBatch)}) ";
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLString);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ImageSeqs rows by ImageSeqId in batches of 50, and empties ImageSeqDeletes.
        /// Within a batch each id gets its own statement, rather than one in (...) list.
        /// </summary>
        private async Task<bool> ApplyImageSeqDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageSeqDeletes == null || ICMUpdates.ImageSeqDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageSeqDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageSeqDeletes.Count > 0)
                {
                    List<Guid> UpdateBatch;
                    if (ICMUpdates.ImageSeqDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageSeqDeletes);
                        ICMUpdates.ImageSeqDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Guid>(ICMUpdates.ImageSeqDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageSeqDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                        // A full batch of 50 ids runs 50 awaited statements, one after another, on
                        // this one context.
                        foreach (Guid DeleteGuid in UpdateBatch)
                        {
                            // The id is passed as the argument for {0}.
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                                "delete from ImageSeqs where ImageSeqId={0}", DeleteGuid);
                        }
                    }

                    // Counted only after all of the batch's per-id statements have succeeded.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ImagesInCompetition rows by a competition and image key pair, in batches of 50,
        /// and empties ImageInCompetitionDeletes. Each pair in a batch gets its own statement.
        /// </summary>
        private async Task<bool> ApplyImageInCompetitionDeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageInCompetitionDeletes == null || ICMUpdates.ImageInCompetitionDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageInCompetitionDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.ImageInCompetitionDeletes.Count > 0)
                {
                    // The batch elements are CompoundKey2 values, each pairing a Guid with an int.
                    List<VPAPIMessagesLib.ICMUpdates.CompoundKey2> UpdateBatch;
                    if (ICMUpdates.ImageInCompetitionDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.ICMUpdates.CompoundKey2>(ICMUpdates.ImageInCompetitionDeletes);
                        ICMUpdates.ImageInCompetitionDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.ICMUpdates.CompoundKey2>(ICMUpdates.ImageInCompetitionDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageInCompetitionDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                        // Walks the batch on one context, running one statement per key pair.
                        foreach (VPAPIMessagesLib.ICMUpdates.CompoundKey2 CompoundKeyValue in UpdateBatch)
                        {
                            // GuidKey fills CompetitionId and IntKey fills ImageId, both passed as
                            // placeholder arguments.
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                                "delete from ImagesInCompetition where CompetitionId={0} and ImageId={1} ", CompoundKeyValue.GuidKey, CompoundKeyValue.IntKey);
                        }
                    }

                    // Counts the batch's key pairs once all of their statements have succeeded.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes ReviewStdCmts2 rows by ReviewStdCmtId, one statement per Guid in a single
        /// context, with no batching. ReviewStdCmt2Deletes is left unchanged.
        /// </summary>
        private async Task<bool> ApplyReviewStdCmt2DeletesAsync(VPAPIMessagesLib.ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ReviewStdCmt2Deletes == null || ICMUpdates.ReviewStdCmt2Deletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyReviewStdCmt2DeletesAsync");

                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                    foreach (Guid GuidKey in ICMUpdates.ReviewStdCmt2Deletes)
                    {
                        // Each key is passed as the argument for {0}, and the statements run one
                        // at a time in list order.
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from ReviewStdCmts2 where ReviewStdCmtId={0} ", GuidKey);
                    }
                }
                // The count is added only after every key's statement has finished. An exception
                // leaves the counter as it was.
                DownloadChangesApplied += ICMUpdates.ReviewStdCmt2Deletes.Count;
                UpdateProgressMessage("Applying updates from server...");
                return true;
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
    }
}

/*
 * Copies server-supplied records for competition groups, judges, levels, competitions,
 * competition-type award sets and image files into the local ICMContext database, either as
 * inserts or as in-place updates. Each method returns early on an empty or null list. Otherwise it
 * opens a fresh context wrapper and looks up the rows that already exist. It overwrites their
 * fields from the update, creating rows where none exist, then saves and adds the number handled
 * to DownloadChangesApplied. Competitions and image files are drained from their lists in batches
 * of 50, and award sets are matched one at a time on a two-part key.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;
using WelviRo;
using Microsoft.EntityFrameworkCore;
using LandaRia;

namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Upserts competition groups keyed by CompGroupId. The returned value is always true,
        /// because every failure is rethrown instead of being reported through the result.
        /// </summary>
        private async Task<bool> ApplyCompetitionGroupUpdatesAsync(ICMUpdates ICMUpdates)
        {
            // A null or empty list returns before tracing starts and leaves DownloadChangesApplied
            // unchanged.
            if (ICMUpdates.CompetitionGroupUpdates == null || ICMUpdates.CompetitionGroupUpdates.Count == 0)
            {
                return true;
            }

            // RoutineIdx starts at 0 so the finally block has a value to pass to MELRADEXExit, even if
            // MELRADEXEnter itself throws.
            int RoutineIdx = 0;
            try
            {
                // The index returned here is handed back to MELRADEXExit in the finally block, so
                // each successful enter is paired with an exit whether the body succeeds or
                // throws.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionGroupUpdatesAsync");
                // The wrapper is disposed when this block ends, and its context and tracked
                // entities go with it, so every edit has to be saved inside the block.
                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                    // Collecting all keys first lets one query fetch every matching row instead of
                    // one query per update, because EF Core turns the Contains call into an IN
                    // list.
                    List<Guid> KeyList = ICMUpdates.CompetitionGroupUpdates.Select(k => k.CompGroupId).ToList();
                    // Rows loaded here are tracked by EntitiesContext, so the single save below
                    // picks up field changes made to them without any explicit update call.
                    Dictionary<Guid, LorsaVik.Models.CompetitionGroup> ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                    {
                        return await EntitiesContext.CompetitionGroups.Where(a => KeyList.Contains(a.CompGroupId)).ToDictionaryAsync(x => x.CompGroupId);
                    }, "ExistingItems");
                    // If an id appears twice in the list and already exists in the database, both
                    // updates land on the same tracked instance and the later one's values win.
                    foreach (VPAPIMessagesLib.CompetitionGroup UpdateItem in ICMUpdates.CompetitionGroupUpdates)
                    {
                        LorsaVik.Models.CompetitionGroup? DBItem = null;
                        // A key absent from the database gets a new entity that holds only its id
                        // until the assignments below fill in the rest.
                        if (!ExistingItems.TryGetValue(UpdateItem.CompGroupId, out DBItem))
                        {
                            DBItem = new() { CompGroupId = UpdateItem.CompGroupId };
                        }
                        // Each listed field is overwritten from the server copy, so local values
                        // for these columns are replaced rather than merged.
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.ClubId = UpdateItem.ClubId;
                        DBItem.CompGroupName = UpdateItem.CompGroupName;
                        DBItem.CompGroupParentId = UpdateItem.CompGroupParentId;
                        DBItem.EntriesPerClub = UpdateItem.EntriesPerClub;
                        DBItem.EntriesPerPerson = UpdateItem.EntriesPerPerson;
                        DBItem.MaxAwardsPerPerson = UpdateItem.MaxAwardsPerPerson;
                        DBItem.MaxEntriesPerClub = UpdateItem.MaxEntriesPerClub;
                        // Entities fetched by the query are already tracked and so are never
                        // Detached, which means this check adds only the entities created above;
                        // existing rows are saved as modifications.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.CompetitionGroups.Add(DBItem);
                        }
                    }

                    // One save writes every insert and modification for the list. If it throws,
                    // the counter and progress message below are skipped.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // Counted only after the save has completed and the context has been disposed,
                // using the number of updates received rather than the number of distinct rows.
                DownloadChangesApplied += ICMUpdates.CompetitionGroupUpdates.Count;
                UpdateProgressMessage("Applying updates from server...");
            }
            catch (Exception Ex)
            {
                // The exception is attached to the tracing record, and the bare throw then
                // rethrows it with its original stack trace.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                // Closes the routine opened by MELRADEXEnter on every exit path, including the
                // rethrow above.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return true;

        }

        /// <summary>
        /// Upserts competition judges keyed by CompJudgeId with the same load, copy, add-if-new and
        /// save sequence as the group method; it likewise returns true or throws.
        /// </summary>
        private async Task<bool> ApplyCompetitionJudgeUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionJudgeUpdates == null || ICMUpdates.CompetitionJudgeUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionJudgeUpdatesAsync");
                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                    // Keys come from CompJudgeId, the same field the dictionary below is keyed by,
                    // so each update matches at most one loaded row.
                    List<Guid> KeyList = ICMUpdates.CompetitionJudgeUpdates.Select(k => k.CompJudgeId).ToList();
                    Dictionary<Guid, LorsaVik.Models.CompetitionJudge> ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                    {
                        return await EntitiesContext.CompetitionJudges.Where(a => KeyList.Contains(a.CompJudgeId)).ToDictionaryAsync(x => x.CompJudgeId);
                    }, "ExistingItems");
                    foreach (VPAPIMessagesLib.CompetitionJudge UpdateItem in ICMUpdates.CompetitionJudgeUpdates)
                    {
                        LorsaVik.Models.CompetitionJudge? DBItem = null;
                        // A judge id not yet stored becomes a new entity holding only that id, and
                        // the following lines copy in the rest of its fields.
                        if (!ExistingItems.TryGetValue(UpdateItem.CompJudgeId, out DBItem))
                        {
                            DBItem = new() { CompJudgeId = UpdateItem.CompJudgeId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.Comments = UpdateItem.Comments;
                        DBItem.CompetitionId = UpdateItem.CompetitionId;
                        DBItem.Flags = UpdateItem.Flags;
                        DBItem.JudgeId = UpdateItem.JudgeId;
                        DBItem.JudgeName = UpdateItem.JudgeName;
                        DBItem.ScoringMachineId = UpdateItem.ScoringMachineId;
                        // Only the newly created judges are detached and added; the loaded judges
                        // are already tracked and are saved by change detection.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.CompetitionJudges.Add(DBItem);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // Adds the number of judge updates processed, and runs only once the save has
                // succeeded.
                DownloadChangesApplied += ICMUpdates.CompetitionJudgeUpdates.Count;
                UpdateProgressMessage("Applying updates from server...");
            }
            catch (Exception Ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return true;
        }

        /// <summary>
        /// Upserts competition levels keyed by CompLevelId, using a single context and a single
        /// save as the group and judge methods do.
        /// </summary>
        private async Task<bool> ApplyCompetitionLevelUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionLevelUpdates == null || ICMUpdates.CompetitionLevelUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionLevelUpdatesAsync");
                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                    // The lookup is limited to the ids present in this update list, so rows for
                    // other levels are never loaded or touched.
                    List<Guid> KeyList = ICMUpdates.CompetitionLevelUpdates.Select(k => k.CompLevelId).ToList();
                    Dictionary<Guid, LorsaVik.Models.CompetitionLevel> ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                    {
                        return await EntitiesContext.CompetitionLevels.Where(a => KeyList.Contains(a.CompLevelId)).ToDictionaryAsync(x => x.CompLevelId);
                    }, "ExistingItems");
                    foreach (VPAPIMessagesLib.CompetitionLevel UpdateItem in ICMUpdates.CompetitionLevelUpdates)
                    {
                        LorsaVik.Models.CompetitionLevel? DBItem = null;
                        // A level missing locally is created with its CompLevelId set, and every
                        // other column comes from the assignments that follow.
                        if (!ExistingItems.TryGetValue(UpdateItem.CompLevelId, out DBItem))
                        {
                            DBItem = new() { CompLevelId = UpdateItem.CompLevelId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.ClubId = UpdateItem.ClubId;
                        DBItem.CompLevelCode = UpdateItem.CompLevelCode;
                        DBItem.CompTypeId = UpdateItem.CompTypeId;
                        DBItem.Flags = UpdateItem.Flags;
                        DBItem.IsActive = UpdateItem.IsActive;
                        DBItem.LevelName = UpdateItem.LevelName;
                        DBItem.LevelSequence = UpdateItem.LevelSequence;
                        // Adding only detached entities keeps loaded levels from being re-added,
                        // which would otherwise be treated as a second insert of an existing key.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.CompetitionLevels.Add(DBItem);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // The level count is added after the context is disposed, so it reflects a
                // completed save.
                DownloadChangesApplied += ICMUpdates.CompetitionLevelUpdates.Count;
                UpdateProgressMessage("Applying updates from server...");
            }
            catch (Exception Ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return true;
        }

        /// <summary>
        /// Upserts competitions in slices, so that no context tracks more than 50 rows at a time.
        /// Items are removed from ICMUpdates.CompetitionUpdates as they are taken, so the caller's
        /// list is empty on return, and after a failure it holds only the items not yet taken into
        /// a batch.
        /// </summary>
        private async Task<bool> ApplyCompetitionUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionUpdates == null || ICMUpdates.CompetitionUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionUpdatesAsync");
                // Batch size. For example, 120 updates are processed as 50, 50 and 20, and each
                // slice gets its own query, save and progress update.
                int MaxInBatch = 50;
                // Every pass removes at least one item, either the whole remainder or 50, so the
                // loop always reaches an empty list.
                while (ICMUpdates.CompetitionUpdates.Count > 0)
                {
                    List<VPAPIMessagesLib.Competition> UpdateBatch;
                    // With fewer than 50 left, the remainder is copied out and the list is
                    // cleared. Exactly 50 falls to the else branch, which also empties the list,
                    // so the loop ends on either path.
                    if (ICMUpdates.CompetitionUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.Competition>(ICMUpdates.CompetitionUpdates);
                        ICMUpdates.CompetitionUpdates.Clear();
                    }
                    else
                    {
                        // The first 50 are copied into UpdateBatch before they are removed, so the
                        // batch keeps its items after RemoveRange shifts the list.
                        UpdateBatch = new List<VPAPIMessagesLib.Competition>(ICMUpdates.CompetitionUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.CompetitionUpdates.RemoveRange(0, MaxInBatch);
                    }

                    // A new wrapper per batch releases each batch's tracked entities when the
                    // block ends, and each batch is saved on its own. Batches saved before a later
                    // failure are not revisited by this method.
                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        // Keys are taken only from the current batch, so the lookup's IN list
                        // holds at most 50 ids.
                        List<Guid> KeyList = UpdateBatch.Select(k => k.CompetitionId).ToList();
                        Dictionary<Guid, LorsaVik.Models.Competition> ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            return await EntitiesContext.Competitions.Where(a => KeyList.Contains(a.CompetitionId)).ToDictionaryAsync(x => x.CompetitionId);
                        }, "ExistingItems");
                        foreach (VPAPIMessagesLib.Competition UpdateItem in UpdateBatch)
                        {
                            LorsaVik.Models.Competition? DBItem = null;
                            // A competition not yet stored becomes a new entity with only
                            // CompetitionId set before the field copy.
                            if (!ExistingItems.TryGetValue(UpdateItem.CompetitionId, out DBItem))
                            {
                                DBItem = new() { CompetitionId = UpdateItem.CompetitionId };
                            }
                            // Group and type names are copied alongside their ids, and the UTC
                            // date fields are taken as sent rather than derived from the local
                            // ones.
                            DBItem.AlterDate = UpdateItem.AlterDate;
                            DBItem.AlterUser = UpdateItem.AlterUser;
                            DBItem.CloseDate = UpdateItem.CloseDate;
                            DBItem.ClubId = UpdateItem.ClubId;
                            DBItem.Comments = UpdateItem.Comments;
                            DBItem.CompDate = UpdateItem.CompDate;
                            DBItem.CompDateDuration = UpdateItem.CompDateDuration;
                            DBItem.CompetitionTitle = UpdateItem.CompetitionTitle;
                            DBItem.CompGroupId = UpdateItem.CompGroupId;
                            DBItem.CompGroupName = UpdateItem.CompGroupName;
                            DBItem.CompTypeId = UpdateItem.CompTypeId;
                            DBItem.CompTypeName = UpdateItem.CompTypeName;
                            DBItem.EntriesPerClub = UpdateItem.EntriesPerClub;
                            DBItem.EntriesPerPerson = UpdateItem.EntriesPerPerson;
                            DBItem.Flags = UpdateItem.Flags;
                            DBItem.IsJudged = UpdateItem.IsJudged;
                            DBItem.IsOpen = UpdateItem.IsOpen;
                            DBItem.Judges = UpdateItem.Judges;
                            DBItem.MaxAwardsPerPerson = UpdateItem.MaxAwardsPerPerson;
                            DBItem.MaxCharsInTitle = UpdateItem.MaxCharsInTitle;
                            DBItem.MaxEntriesPerClub = UpdateItem.MaxEntriesPerClub;
                            DBItem.MaxHeight = UpdateItem.MaxHeight;
                            DBItem.MaxImagesInSeq = UpdateItem.MaxImagesInSeq;
                            DBItem.MaxRandomSeq = UpdateItem.MaxRandomSeq;
                            DBItem.MaxTotalImages = UpdateItem.MaxTotalImages;
                            DBItem.MaxWidth = UpdateItem.MaxWidth;
                            DBItem.OpenDate = UpdateItem.OpenDate;
                            DBItem.UtccloseDate = UpdateItem.UtccloseDate;
                            DBItem.UtccompDate = UpdateItem.UtccompDate;

                            DBItem.MaxVotesPerUser = UpdateItem.MaxVotesPerUser;
                            DBItem.UtcvotingCloseDate = UpdateItem.UtcvotingCloseDate;

                            DBItem.Flags2 = UpdateItem.Flags2;
                            // Only entities created in this batch are detached, so loaded
                            // competitions are never added twice.
                            if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                            {
                                EntitiesContext.Competitions.Add(DBItem);
                            }
                        }

                        // Saves just this batch's inserts and modifications before the next slice
                        // is taken from the list.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // Counted per batch after its save, so progress advances in steps of up to 50.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }

            }
            catch (Exception Ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return true;
        }

        /// <summary>
        /// Upserts links between competition types and award sets, each identified by the pair
        /// CompTypeId and AwardSetId. This club's links may be cleared first, before the updates
        /// are applied.
        /// </summary>
        private async Task<bool> ApplyCompTypeAwardSetUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompTypeAwardSetUpdates == null || ICMUpdates.CompTypeAwardSetUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompTypeAwardSetUpdatesAsync");
                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                    // When bit 256 of the update flags is set, the links of every award set owned
                    // by ICMGlobals.g_ClubId are deleted before the updates are applied.
                    if (((int)ICMUpdates.Flags & 256) != 0)
                    {
                        // The club id is passed as the {0} parameter instead of being written into
                        // the SQL text, and the subquery limits the delete to links whose award
                        // set has that ClubId.
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from CompTypeAwardSets as d where d.AwardSetId in " +
                            "(Select c.AwardSetId from AwardSets as c where c.ClubId={0}) ", [ICMGlobals.g_ClubId]);
                    }

                    foreach (VPAPIMessagesLib.CompTypeAwardSet UpdateItem in ICMUpdates.CompTypeAwardSetUpdates)
                    {
                        // These rows have no single key to batch on, so each update runs its own
                        // query on both CompTypeId and AwardSetId. The query reads the database,
                        // so links added earlier in this loop and not yet saved are not among its
                        // results.
                        LorsaVik.Models.CompTypeAwardSet? DBItem = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            return await EntitiesContext.CompTypeAwardSets.Where(ctas => ctas.CompTypeId == UpdateItem.CompTypeId
                            && ctas.AwardSetId == UpdateItem.AwardSetId).FirstOrDefaultAsync();
                        }, "DBItem");
                        // When no matching link exists, a new one is created carrying both parts
                        // of its key.
                        if (DBItem == null)
                        {
                            DBItem = new() { CompTypeId = UpdateItem.CompTypeId, AwardSetId = UpdateItem.AwardSetId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.Flags = UpdateItem.Flags;

                        // A link found by the query is tracked and is only modified, while a newly
                        // created link is detached and so gets added.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.CompTypeAwardSets.Add(DBItem);
                        }
                    }

                    // A single save covers every link in the list, and runs after any bulk delete
                    // above.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // Counts the updates applied; rows removed by the bulk delete are not included in
                // the total.
                DownloadChangesApplied += ICMUpdates.CompTypeAwardSetUpdates.Count;
                UpdateProgressMessage("Applying updates from server...");
            }
            catch (Exception Ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return true;
        }

        /// <summary>
        /// Upserts image file records keyed by FileId in batches of 50, draining
        /// ICMUpdates.ImageFileUpdates the same way the competition method drains its list.
        /// </summary>
        private async Task<bool> ApplyImageFileUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ImageFileUpdates == null || ICMUpdates.ImageFileUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyImageFileUpdatesAsync");
                // Same slice size as for competitions. For example, 75 image updates become one
                // batch of 50 and one of 25.
                int MaxInBatch = 50;
                while (ICMUpdates.ImageFileUpdates.Count > 0)
                {
                    List<VPAPIMessagesLib.ImageFile> UpdateBatch;
                    // A remainder under 50 is taken whole and the list cleared; otherwise the
                    // first 50 are copied out and then removed.
                    if (ICMUpdates.ImageFileUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.ImageFile>(ICMUpdates.ImageFileUpdates);
                        ICMUpdates.ImageFileUpdates.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.ImageFile>(ICMUpdates.ImageFileUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.ImageFileUpdates.RemoveRange(0, MaxInBatch);
                    }

                    // Each batch gets its own context, so tracked image entities never accumulate
                    // beyond one batch.
                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

                        List<Guid> KeyList = UpdateBatch.Select(k => k.FileId).ToList();
                        Dictionary<Guid, LorsaVik.Models.ImageFile> ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            return await EntitiesContext.ImageFiles.Where(a => KeyList.Contains(a.FileId)).ToDictionaryAsync(x => x.FileId);
                        }, "ExistingItems");
                        foreach (VPAPIMessagesLib.ImageFile UpdateItem in UpdateBatch)
                        {
                            LorsaVik.Models.ImageFile? DBItem = null;
                            // A file id missing locally yields a new entity that holds only FileId
                            // until the copy below fills in the rest.
                            if (!ExistingItems.TryGetValue(UpdateItem.FileId, out DBItem))
                            {
                                DBItem = new() { FileId = UpdateItem.FileId };
                            }
                            DBItem.AlterDate = UpdateItem.AlterDate;
                            DBItem.AlterUser = UpdateItem.AlterUser;
                            DBItem.FileDate = UpdateItem.FileDate;
                            DBItem.FileExists = UpdateItem.FileExists;
                            DBItem.FileSuffix = UpdateItem.FileSuffix;
                            DBItem.Flags = UpdateItem.Flags;
                            DBItem.ImageId = UpdateItem.ImageId;
                            DBItem.ImageSizeK = UpdateItem.ImageSizeK;
                            DBItem.ImageSizeType = UpdateItem.ImageSizeType;
                            DBItem.IsActive = UpdateItem.IsActive;
                            DBItem.IsPrimary = UpdateItem.IsPrimary;
                            DBItem.OwnerId = UpdateItem.OwnerId;
                            DBItem.PixelFormat = UpdateItem.PixelFormat;
                            DBItem.PixelHeight = UpdateItem.PixelHeight;
                            DBItem.PixelWidth = UpdateItem.PixelWidth;
                            DBItem.PurgeDate = UpdateItem.PurgeDate;
                            // Newly created image files are added here, while loaded ones are
                            // already tracked and saved as changes.
                            if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                            {
                                EntitiesContext.ImageFiles.Add(DBItem);
                            }
                        }

                        // Writes this batch's changes before the loop takes the next slice.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // Advances the applied count and the progress message by this batch's size,
                    // only after its save.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
                }

            }
            catch (Exception Ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(Ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            // Reached once every batch is saved and the list is empty.
            return true;
        }
    }
}

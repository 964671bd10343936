/*
 * Applies deletions and award-related changes downloaded from the server to the local database,
 * with one method for each change list in an ICMUpdates object. Delete lists become SQL delete
 * statements, sent either as one IN-list statement or in batches of 50 with one statement per
 * compound key. Award, award set, granted award and competition award set lists are upserted
 * through Entity Framework change tracking and then saved. Each method returns true when its list
 * is null or empty, adds the number of items it handled to the shared DownloadChangesApplied
 * counter, and refreshes the progress message. Two of them first clear club-wide rows when a bit
 * of ICMUpdates.Flags is set, and the batched methods empty the lists they consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelviRo;
using VPAPIMessagesLib;
using VPEnumsLib;

namespace ICM
{
    using LorsaVik.Models;

    // Apply routines
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Removes the show styles whose ids are in ShowStyleDeletes with a single delete statement
        /// whose IN list comes from VPEnums.ListForSQLIn. The list is left unchanged, and its full
        /// count is added to DownloadChangesApplied once the statement has run.
        /// </summary>
        async Task<bool> ApplyShowStyleDeletesAsync(ICMUpdates ICMUpdates)
        {
            // A null or empty list means there is nothing to do, so the method reports success
            // without entering MELRADEX tracking or opening a database context.
            if (ICMUpdates.ShowStyleDeletes == null ||
                ICMUpdates.ShowStyleDeletes.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                // Each routine is wrapped in MELRADEXEnter/MELRADEXExit. RoutineIdx starts at 0 so that the
                // finally block can still call MELRADEXExit if MELRADEXEnter throws.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyShowStyleDeletesAsync");

                // The context wrapper is disposed as soon as the statement finishes, before the
                // counter is raised, so the counter only grows after the delete has completed
                // without throwing.
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    var SQLDelete = string.Format(@"delete from ShowStyles where ShowStyleId in ({0}) ", VPEnums.ListForSQLIn(ICMUpdates.ShowStyleDeletes));
                    await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLDelete);
                }

                DownloadChangesApplied += ICMUpdates.ShowStyleDeletes.Count;
                UpdateProgressMessage("Applying updates from server...", "");

                return true;
            }
            catch (Exception ex)
            {
                // The exception is attached to the MELRADEX error record and rethrown unchanged,
                // so callers see the original failure; the method itself only ever returns true.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure alike; if MELRADEXEnter threw, RoutineIdx is
                // still 0 when it is passed here.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Same shape as ApplyShowStyleDeletesAsync, applied to ExportDefns rows selected by
        /// ExportDefnId, with the list left unchanged.
        /// </summary>
        async Task<bool> ApplyExportDefnDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ExportDefnDeletes == null ||
                ICMUpdates.ExportDefnDeletes.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyExportDefnDeletesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    var SQLDelete = string.Format(@"delete from ExportDefns where ExportDefnId in ({0}) ", VPEnums.ListForSQLIn(ICMUpdates.ExportDefnDeletes));
                    await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLDelete);
                }

                DownloadChangesApplied += ICMUpdates.ExportDefnDeletes.Count;
                UpdateProgressMessage("Applying updates from server...", "");

                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes user competition levels in batches of at most 50, sending one delete statement
        /// per CompoundKey5 that matches UserId, ClubId and CompTypeId against IntKey1, IntKey2 and
        /// GuidKey.
        /// </summary>
        async Task<bool> ApplyUserCompetitionLevelDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.UserCompetitionLevelDeletes == null ||
                ICMUpdates.UserCompetitionLevelDeletes.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyUserCompetitionLevelDeletesAsync");

                int MaxInBatch = 50;
                // The loop drains UserCompetitionLevelDeletes from the front. For example, 120
                // keys run as batches of 50, 50 and 20, and the list is empty when the method
                // returns.
                while (ICMUpdates.UserCompetitionLevelDeletes.Count != 0)
                {
                    var UpdateBatch = new List<ICMUpdates.CompoundKey5>();
                    // The test is strictly less than, so a list of exactly 50 goes through
                    // GetRange and RemoveRange, which also leaves it empty and ends the loop.
                    if (ICMUpdates.UserCompetitionLevelDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<ICMUpdates.CompoundKey5>(ICMUpdates.UserCompetitionLevelDeletes);
                        ICMUpdates.UserCompetitionLevelDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<ICMUpdates.CompoundKey5>(ICMUpdates.UserCompetitionLevelDeletes.GetRange(0, MaxInBatch));
                        // Keys leave the list before their batch is executed. If a delete throws,
                        // the failing batch and all earlier batches are already gone from the
                        // list, while later batches remain in it.
                        ICMUpdates.UserCompetitionLevelDeletes.RemoveRange(0, MaxInBatch);
                    }

                    // A new context is created for each batch and disposed after it, so every
                    // batch's statements run on a context of their own.
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        foreach (ICMUpdates.CompoundKey5 u in UpdateBatch)
                        {
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(
                                EntitiesContext,
                                "delete from UserCompetitionLevels where UserId={0} and ClubId={1} and CompTypeId={2} ",
                                u.IntKey1, u.IntKey2, u.GuidKey);
                        }
                    }

                    // The counter and the progress message advance once per batch, by the number
                    // of keys sent, not by the number of rows the statements removed.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...", "");
                }
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Deletes users by UserId in batches of at most 50, with one IN-list statement per batch,
        /// draining UserDeletes the same way the competition level deletes are drained.
        /// </summary>
        async Task<bool> ApplyUserDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.UserDeletes == null ||
                ICMUpdates.UserDeletes.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyUserDeletesAsync");

                // Batching keeps each IN list to at most 50 ids, whatever the length of
                // UserDeletes.
                int MaxInBatch = 50;
                while (ICMUpdates.UserDeletes.Count != 0)
                {
                    var UpdateBatch = new List<Int32>();
                    if (ICMUpdates.UserDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<Int32>(ICMUpdates.UserDeletes);
                        ICMUpdates.UserDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<Int32>(ICMUpdates.UserDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.UserDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        // The subquery keeps any user who still appears in UsersInClubs, so such a
                        // user survives even though its id was in the batch. For a batch of ids 5
                        // and 7 where 7 still has a club row, only user 5 is removed.
                        var SQLDelete = string.Format(@"delete from Users as u where u.UserId not in (select c.UserId from UsersInClubs as c) and u.UserId in ({0}) ",
                            VPEnums.ListForSQLIn(UpdateBatch));

                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, SQLDelete);
                    }

                    // Counts every id in the batch, including users that were kept because they
                    // still belong to a club.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...", "");
                }
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Removes club memberships in batches of at most 50, with one statement per CompoundKey6
        /// that uses IntKey1 as ClubId and IntKey2 as UserId, draining UserInClubDeletes as it
        /// goes.
        /// </summary>
        async Task<bool> ApplyUserInClubDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.UserInClubDeletes == null ||
                ICMUpdates.UserInClubDeletes.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyUserInClubDeletesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.UserInClubDeletes.Count != 0)
                {
                    var UpdateBatch = new List<ICMUpdates.CompoundKey6>();
                    if (ICMUpdates.UserInClubDeletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<ICMUpdates.CompoundKey6>(ICMUpdates.UserInClubDeletes);
                        ICMUpdates.UserInClubDeletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<ICMUpdates.CompoundKey6>(ICMUpdates.UserInClubDeletes.GetRange(0, MaxInBatch));
                        ICMUpdates.UserInClubDeletes.RemoveRange(0, MaxInBatch);
                    }

                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        foreach (ICMUpdates.CompoundKey6 u in UpdateBatch)
                        {
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(
                                    EntitiesContext,
                                    "delete from UsersInClubs where ClubId={0} And UserId={1} ",
                                    u.IntKey1, u.IntKey2);
                        }
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...", "");
                }
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Upserts awards. One query loads every existing Award whose AwardId is in the update
        /// list, their fields are overwritten from the server copy, new Award entities are added
        /// for ids not found, and everything is saved with one SaveChangesAsync call.
        /// </summary>
        async Task<bool> ApplyAwardUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.AwardUpdates == null ||
                ICMUpdates.AwardUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyAwardUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // The ids are gathered into a list so that the query can filter with Contains
                    // over AwardId in a single round trip.
                    var KeyList = ICMUpdates.AwardUpdates.Select(k => k.AwardId).ToList();
                    var ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(
                        () => EntitiesContext.Awards.Where(a => KeyList.Contains(a.AwardId)).ToDictionaryAsync(x => x.AwardId),
                        "ExistingItems");

                    // Update items are applied in list order against the dictionary loaded before
                    // the loop; rows added inside the loop are not put into that dictionary.
                    foreach (var u in ICMUpdates.AwardUpdates)
                    {
                        Award record = null;
                        // An id missing from ExistingItems gets a fresh entity with only its key
                        // set; every other column is then filled from the update below.
                        if (!ExistingItems.TryGetValue(u.AwardId, out record))
                        {
                            record = new Award() { AwardId = u.AwardId };
                        }
                        record.AlterDate = u.AlterDate;
                        record.AlterUser = u.AlterUser;
                        record.AwardName = u.AwardName;
                        record.AwardNameJudge = u.AwardNameJudge;
                        record.AwardNumeric = u.AwardNumeric;
                        record.AwardSetId = u.AwardSetId;
                        record.AwardShortName = u.AwardShortName;
                        record.AwardShortNameJudge = u.AwardShortNameJudge;
                        record.ByLevels = u.ByLevels;
                        record.CultureCode = u.CultureCode;
                        record.Description = u.Description;
                        record.Flags = u.Flags;
                        record.HighestAwardNumeric = u.HighestAwardNumeric;
                        record.LowestAwardNumeric = u.LowestAwardNumeric;
                        record.MaxScore = u.MaxScore;
                        record.MaxToGrant = u.MaxToGrant;
                        record.MinEntriesToGrant = u.MinEntriesToGrant;
                        record.MinScore = u.MinScore;
                        record.MinToGrant = u.MinToGrant;
                        record.MultiComp = u.MultiComp;
                        record.OnlyWildlife = u.OnlyWildlife;
                        record.PctToGrant = u.PctToGrant;
                        // Rows loaded by the query are already tracked, so change tracking picks
                        // up the assignments above and saves them as updates. Only the fresh
                        // entities are still Detached, and they must be added so that they are
                        // inserted.
                        if (EntitiesContext.Entry(record).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                        {
                            EntitiesContext.Awards.Add(record);
                        }
                    }

                    // All inserts and updates for the list are saved together, and the counter
                    // below is raised only after the save returns.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                DownloadChangesApplied += ICMUpdates.AwardUpdates.Count;
                UpdateProgressMessage("Applying updates from server...", "");

                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Upserts award sets the same way as ApplyAwardUpdatesAsync, keyed by AwardSetId, copying
        /// the club, flags, name and alter stamp from each update.
        /// </summary>
        async Task<bool> ApplyAwardSetUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.AwardSetUpdates == null ||
                ICMUpdates.AwardSetUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyAwardSetUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    var KeyList = ICMUpdates.AwardSetUpdates.Select(k => k.AwardSetId).ToList();
                    var ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(
                        () => EntitiesContext.AwardSets.Where(a => KeyList.Contains(a.AwardSetId)).ToDictionaryAsync(x => x.AwardSetId),
                        "ExistingItems");

                    foreach (var u in ICMUpdates.AwardSetUpdates)
                    {
                        AwardSet record = null;
                        // Rows missing locally become new AwardSet entities; AwardSetId is
                        // assigned again below with the same value.
                        if (!ExistingItems.TryGetValue(u.AwardSetId, out record))
                        {
                            record = new AwardSet() { AwardSetId = u.AwardSetId };
                        }
                        record.AlterDate = u.AlterDate;
                        record.AlterUser = u.AlterUser;
                        record.AwardSetId = u.AwardSetId;
                        record.ClubId = u.ClubId;
                        record.Flags = u.Flags;
                        record.SetName = u.SetName;
                        if (EntitiesContext.Entry(record).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                        {
                            EntitiesContext.AwardSets.Add(record);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                DownloadChangesApplied += ICMUpdates.AwardSetUpdates.Count;
                UpdateProgressMessage("Applying updates from server...", "");

                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Upserts granted awards in batches of at most 50. Each batch gets its own context, lookup
        /// query and save, and AwardGrantedUpdates is drained as the batches run.
        /// </summary>
        async Task<bool> ApplyAwardGrantedUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.AwardGrantedUpdates == null ||
                ICMUpdates.AwardGrantedUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyAwardGrantedUpdatesAsync");

                int MaxInBatch = 50;
                while (ICMUpdates.AwardGrantedUpdates.Count != 0)
                {
                    var UpdateBatch = new List<VPAPIMessagesLib.AwardsGranted>();
                    if (ICMUpdates.AwardGrantedUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.AwardsGranted>(ICMUpdates.AwardGrantedUpdates);
                        ICMUpdates.AwardGrantedUpdates.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.AwardsGranted>(ICMUpdates.AwardGrantedUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.AwardGrantedUpdates.RemoveRange(0, MaxInBatch);
                    }

                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        // When the 8 bit of ICMUpdates.Flags is set, every AwardsGranted row for
                        // ICMGlobals.g_ClubId is deleted before the first batch is upserted.
                        // Clearing the shared ApplyAwardGrantedUpdates_FirstPass field stops later
                        // batches from deleting rows that earlier batches have just saved. If the
                        // bit is not set, the field keeps its value.
                        if (ApplyAwardGrantedUpdates_FirstPass && ((int)ICMUpdates.Flags & 8) != 0)
                        {
                            ApplyAwardGrantedUpdates_FirstPass = false;
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(
                                EntitiesContext, "delete from AwardsGranted where ClubId={0} ", ICMGlobals.g_ClubId);
                        }

                        // The lookup covers only the ids in this batch, so each batch makes one
                        // query against AwardsGranteds.
                        var KeyList = UpdateBatch.Select(k => k.AwardGrantedId).ToList();
                        var ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(
                            () => EntitiesContext.AwardsGranteds.Where(a => KeyList.Contains(a.AwardGrantedId)).ToDictionaryAsync(x => x.AwardGrantedId),
                            "ExistingItems");

                        foreach (VPAPIMessagesLib.AwardsGranted u in UpdateBatch)
                        {
                            AwardsGranted record = null;
                            if (!ExistingItems.TryGetValue(u.AwardGrantedId, out record))
                            {
                                record = new AwardsGranted() { AwardGrantedId = u.AwardGrantedId };
                            }
                            record.AlterDate = u.AlterDate;
                            record.AlterUser = u.AlterUser;
                            record.AwardGrantedId = u.AwardGrantedId;
                            record.AwardId = u.AwardId;
                            record.AwardName = u.AwardName;
                            record.AwardNumeric = u.AwardNumeric;
                            record.AwardShortName = u.AwardShortName;
                            record.ClubId = u.ClubId;
                            record.ClubName = u.ClubName;
                            record.CompetitionId = u.CompetitionId;
                            record.CompetitionTitle = u.CompetitionTitle;
                            record.CompLevelId = u.CompLevelId;
                            record.CompLevelName = u.CompLevelName;
                            record.DateAwarded = u.DateAwarded;
                            record.Flags = u.Flags;
                            record.ImageId = u.ImageId;
                            record.ImageOwnerName = u.ImageOwnerName;
                            record.ImageTitle = u.ImageTitle;
                            record.Score = u.Score;
                            record.UserId = u.UserId;
                            if (EntitiesContext.Entry(record).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                            {
                                EntitiesContext.AwardsGranteds.Add(record);
                            }
                        }

                        // Each batch is committed on its own. If a later batch fails, earlier
                        // batches stay saved, while the list has already lost the failing batch.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }

                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...", "");
                }
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Upserts competition award sets, matched on the pair CompetitionId and AwardSetId, with
        /// one lookup query per update and a single save at the end.
        /// </summary>
        async Task<bool> ApplyCompAwardSetUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompAwardSetUpdates == null ||
                ICMUpdates.CompAwardSetUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompAwardSetUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // When the 16 bit of ICMUpdates.Flags is set, every CompAwardSets row whose
                    // award set belongs to ICMGlobals.g_ClubId is removed first. The loop below
                    // then inserts again those pairs that the update list still contains.
                    if (((int)ICMUpdates.Flags & 16) != 0)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(
                            EntitiesContext,
                            "delete from CompAwardSets as d where d.AwardSetId in (Select c.AwardSetId from AwardSets as c where c.ClubId={0}) ",
                            ICMGlobals.g_ClubId);
                    }

                    foreach (var UpdateItem in ICMUpdates.CompAwardSetUpdates)
                    {
                        // Each pair is looked up separately because the match is on two columns;
                        // FirstOrDefaultAsync yields null when no row matches.
                        var DBItem = await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.CompAwardSets.Where(
                            caws => caws.CompetitionId == UpdateItem.CompetitionId && caws.AwardSetId == UpdateItem.AwardSetId).FirstOrDefaultAsync(), "DBItem");
                        if (DBItem == null)
                        {
                            DBItem = new CompAwardSet() { CompetitionId = UpdateItem.CompetitionId, AwardSetId = UpdateItem.AwardSetId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.CompetitionId = UpdateItem.CompetitionId;
                        DBItem.Flags = UpdateItem.Flags;
                        // A row found by the query is tracked and only has its alter stamp and
                        // flags changed. A new row is still Detached and is added so that the save
                        // inserts it.
                        if (EntitiesContext.Entry(DBItem).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
                        {
                            EntitiesContext.CompAwardSets.Add(DBItem);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                // Unlike in the batched methods, this list is not emptied; its count is added
                // once, after the save.
                DownloadChangesApplied += ICMUpdates.CompAwardSetUpdates.Count;
                UpdateProgressMessage("Applying updates from server...", "");
                return true;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
    }
}

/*
 * Copies entity lists that arrive in an ICMUpdates object into the local database through Entity
 * Framework Core, one method per entity kind: review standard comments, show styles, export
 * definitions, user competition levels, users and user club memberships. Each method uses the same
 * upsert pattern. It loads any matching rows, creates the ones it does not find, copies every
 * field from the update item, adds the new objects to the context, then saves. Afterwards it adds
 * the item count to DownloadChangesApplied and refreshes the progress message. The three
 * user-related methods take their lists apart in batches of 50, so they empty the caller's list as
 * they go. Errors are attached through MELRADEX_AssertErrAttach and rethrown, so the methods only
 * ever return true.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using static MELRADEXBaseSource;
using WelviRo;
using System;
using System.Collections.Generic;
using System.Data; 
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Resources;
using System.Threading.Tasks;
using Telerik.Windows;
using Telerik.Windows.Controls;
using VPAPIMessagesLib;
using LorsaVik;
using LorsaVik.Models;
using LandaRia;
namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Upserts ReviewStdCmts2 rows keyed by ReviewStdCmtId in one context and one save; returns
        /// true, or throws after the error is attached.
        /// </summary>
        private async Task<bool> ApplyReviewStdCmt2UpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyReviewStdCmt2UpdatesAsync";

            // A null or empty list returns before MELRADEXEnter, so nothing is logged and no context is
            // opened.
            if (ICMUpdates.ReviewStdCmt2Updates is null || ICMUpdates.ReviewStdCmt2Updates.Count == 0)
            {
                return true;
            }

            // Starts at 0 so MELRADEXExit in finally gets a defined value even if MELRADEXEnter throws.
            int RoutineIdx = 0;

            // The catch and finally also cover MELRADEXEnter itself, so a failure there is still
            // attached and rethrown.
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                // One wrapper holds the context for the optional delete, the lookup and the save,
                // and disposes it on every exit from the block.
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    // When the refresh flag is set, every row for the current club is deleted
                    // before the lookup, so that the lookup sees the table after the deletion.
                    if ((ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshReviewStdCmts2) != 0)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ReviewStdCmts2 as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
                    }
                    // Keys of all incoming items, used to fetch every existing row in a single
                    // query instead of one per item.
                    var KeyList = (from k in ICMUpdates.ReviewStdCmt2Updates select k.ReviewStdCmtId).ToList();


                    // The dictionary maps each key to the row found; keys with no row are simply
                    // absent, which the loop below treats as an insert.
                    var ExistingItems = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from a in EntitiesContext.ReviewStdCmts2s where KeyList.Contains(a.ReviewStdCmtId) select a).ToDictionaryAsync(x => x.ReviewStdCmtId), "ExistingItems");

                    foreach (var UpdateItem in ICMUpdates.ReviewStdCmt2Updates)
                    {
                        LorsaVik.Models.ReviewStdCmts2 DBItem = null;
                        // Rows loaded by the query are tracked by the context, so changing their
                        // properties is enough for SaveChangesAsync to update them.
                        if (!ExistingItems.TryGetValue(UpdateItem.ReviewStdCmtId, out DBItem))
                        {
                            // Only the key is set here; all other columns are filled by the same
                            // assignments used for existing rows.
                            DBItem = new LorsaVik.Models.ReviewStdCmts2 { ReviewStdCmtId = UpdateItem.ReviewStdCmtId };
                        }

                        // Every column is overwritten with the server value, so the server copy
                        // wins over local edits; if a key appears twice in the list and already
                        // has a row, the later item's values are the ones saved.
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.ClubId = UpdateItem.ClubId;
                        DBItem.Comment = UpdateItem.Comment;
                        DBItem.CommentType = UpdateItem.CommentType;
                        DBItem.CompTypeId = UpdateItem.CompTypeId;
                        DBItem.Flags = UpdateItem.Flags;
                        DBItem.Locale = UpdateItem.Locale;
                        DBItem.MediumDesc = UpdateItem.MediumDesc;
                        DBItem.ReviewSetId = UpdateItem.ReviewSetId;
                        DBItem.ShortcutKey = UpdateItem.ShortcutKey;
                        DBItem.ShortDesc = UpdateItem.ShortDesc;
                        DBItem.StdCmtId = UpdateItem.StdCmtId;
                        // A newly created object is Detached, while a loaded row is not, so only
                        // new objects are added and existing rows are not inserted a second time.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.ReviewStdCmts2s.Add(DBItem);
                        }
                    }
                    // All inserts and updates for this list are written in one save after the
                    // loop.
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // Counts update items received, not rows actually changed, so unchanged rows still
                // add to the total.
                DownloadChangesApplied = DownloadChangesApplied + ICMUpdates.ReviewStdCmt2Updates.Count;
                UpdateProgressMessage("Applying updates from server...","");
                return true;

            }
            catch (Exception e)
            {
                // Attaches the exception and rethrows it unchanged, so the caller sees the failure
                // and this method never returns false.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                // Runs on every path after the try starts, pairing with MELRADEXEnter for tracing.
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Upserts ShowStyles rows keyed by ShowStyleId in the same way as the review comment
        /// method: optional club-wide delete, one lookup query, field copy, one save.
        /// </summary>
        private async Task<bool> ApplyShowStyleUpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyShowStyleUpdatesAsync";

            // Nothing is logged and no context is opened for a null or empty list.
            if (ICMUpdates.ShowStyleUpdates is null || ICMUpdates.ShowStyleUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    // The delete is filtered on g_ClubId, not on the ClubId values carried by the
                    // update items.
                    if ((ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshShowStyles) != 0)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ShowStyles as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
                    }
                    var KeyList = (from k in ICMUpdates.ShowStyleUpdates select k.ShowStyleId).ToList();


                    // One query fetches every existing style whose ShowStyleId is in KeyList.
                    var ExistingItems = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from a in EntitiesContext.ShowStyles where KeyList.Contains(a.ShowStyleId) select a).ToDictionaryAsync(x => x.ShowStyleId), "ExistingItems");

                    foreach (var UpdateItem in ICMUpdates.ShowStyleUpdates)
                    {
                        LorsaVik.Models.ShowStyle DBItem = null;
                        if (!ExistingItems.TryGetValue(UpdateItem.ShowStyleId, out DBItem))
                        {
                            // A style not found locally is created with its key, then filled
                            // below.
                            DBItem = new LorsaVik.Models.ShowStyle { ShowStyleId = UpdateItem.ShowStyleId };
                        }

                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.AdvanceWithTimer = UpdateItem.AdvanceWithTimer;
                        DBItem.AwardFilter = UpdateItem.AwardFilter;
                        DBItem.AwardId = UpdateItem.AwardId;
                        DBItem.BlankDuration = UpdateItem.BlankDuration;
                        DBItem.ClubId = UpdateItem.ClubId;
                        DBItem.CombineLevels = UpdateItem.CombineLevels;
                        DBItem.DeadlineTime = UpdateItem.DeadlineTime;
                        DBItem.DefaultInterval = UpdateItem.DefaultInterval;
                        DBItem.DefaultTransition = UpdateItem.DefaultTransition;
                        DBItem.DefaultTransTime = UpdateItem.DefaultTransTime;
                        DBItem.FillScreen = UpdateItem.FillScreen;
                        DBItem.Flags = UpdateItem.Flags;
                        DBItem.FloatOption1 = UpdateItem.FloatOption1;
                        DBItem.FloatOption2 = UpdateItem.FloatOption2;
                        DBItem.GroupAcceptances = UpdateItem.GroupAcceptances;
                        DBItem.ImageTitleDuration = UpdateItem.ImageTitleDuration;
                        DBItem.MinScore = UpdateItem.MinScore;
                        DBItem.Option1 = UpdateItem.Option1;
                        DBItem.Option2 = UpdateItem.Option2;
                        DBItem.ShowAuthors = UpdateItem.ShowAuthors;
                        DBItem.ShowFullScreen = UpdateItem.ShowFullScreen;
                        DBItem.ShowFullScreenTitles = UpdateItem.ShowFullScreenTitles;
                        DBItem.ShowNonWinningAuthors = UpdateItem.ShowNonWinningAuthors;
                        DBItem.ShowScores = UpdateItem.ShowScores;
                        DBItem.ShowWinners = UpdateItem.ShowWinners;
                        DBItem.SortOption = UpdateItem.SortOption;
                        DBItem.StyleDescription = UpdateItem.StyleDescription;
                        DBItem.StyleName = UpdateItem.StyleName;
                        DBItem.StyleType = UpdateItem.StyleType;
                        DBItem.SubgroupTitleDuration = UpdateItem.SubgroupTitleDuration;
                        DBItem.UseDeadLine = UpdateItem.UseDeadLine;
                        DBItem.UseTimer = UpdateItem.UseTimer;
                        // Loaded styles are tracked already; only newly created ones need Add.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.ShowStyles.Add(DBItem);
                        }
                    }
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // The count is added only after the save succeeds; an exception skips this line.
                DownloadChangesApplied = DownloadChangesApplied + ICMUpdates.ShowStyleUpdates.Count;
                UpdateProgressMessage("Applying updates from server...","");
                return true;

            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Upserts ExportDefns rows keyed by ExportDefnId, again with one lookup query and one save
        /// for the whole list.
        /// </summary>
        private async Task<bool> ApplyExportDefnUpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyExportDefnUpdatesAsync";

            if (ICMUpdates.ExportDefnUpdates is null || ICMUpdates.ExportDefnUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    // Deletes this club's export definitions only when RefreshExportDefns is set;
                    // otherwise rows not named in the list are left alone.
                    if ((ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshExportDefns) != 0)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ExportDefns as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
                    }
                    var KeyList = (from k in ICMUpdates.ExportDefnUpdates select k.ExportDefnId).ToList();


                    // The lookup returns only definitions already present; the rest are inserted
                    // below.
                    var ExistingItems = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from a in EntitiesContext.ExportDefns where KeyList.Contains(a.ExportDefnId) select a).ToDictionaryAsync(x => x.ExportDefnId), "ExistingItems");

                    foreach (var UpdateItem in ICMUpdates.ExportDefnUpdates)
                    {
                        LorsaVik.Models.ExportDefn DBItem = null;
                        if (!ExistingItems.TryGetValue(UpdateItem.ExportDefnId, out DBItem))
                        {
                            DBItem = new LorsaVik.Models.ExportDefn { ExportDefnId = UpdateItem.ExportDefnId };
                        }

                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.AlterUser = UpdateItem.AlterUser;
                        DBItem.ClubId = UpdateItem.ClubId;
                        DBItem.ExportColumns = UpdateItem.ExportColumns;
                        DBItem.ExportDescription = UpdateItem.ExportDescription;
                        DBItem.ExportFolder = UpdateItem.ExportFolder;
                        DBItem.ExportName = UpdateItem.ExportName;
                        DBItem.FileNameFormat = UpdateItem.FileNameFormat;
                        DBItem.Flags = UpdateItem.Flags;
                        DBItem.MaxAwardNumeric = UpdateItem.MaxAwardNumeric;
                        DBItem.MinScore = UpdateItem.MinScore;
                        // Adds only objects the context does not track, that is, the ones created
                        // above.
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.ExportDefns.Add(DBItem);
                        }
                    }
                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }
                // The progress total grows by the number of definitions received.
                DownloadChangesApplied = DownloadChangesApplied + ICMUpdates.ExportDefnUpdates.Count;
                UpdateProgressMessage("Applying updates from server...","");
                return true;

            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Upserts UserCompetitionLevels in batches of 50, matching each item on UserId, ClubId and
        /// CompTypeId with its own query, and saving once per batch.
        /// </summary>
        private async Task<bool> ApplyUserCompetitionLevelUpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyUserCompetitionLevelUpdatesAsync";

            if (ICMUpdates.UserCompetitionLevelUpdates is null || ICMUpdates.UserCompetitionLevelUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                // Batch size for every loop pass; each batch gets its own context and save.
                int MaxInBatch = 50;
                // The loop takes items off the front of the caller's list until none remain. For
                // example, 120 items give batches of 50, 50 and 20, and the list is empty
                // afterwards.
                while (ICMUpdates.UserCompetitionLevelUpdates.Count != 0)
                {
                    List<VPAPIMessagesLib.UserCompetitionLevel> UpdateBatch;
                    // Fewer than 50 left: the whole remainder is copied and the list cleared. With
                    // exactly 50 left the else branch takes them all and the count becomes 0,
                    // which also ends the loop.
                    if (ICMUpdates.UserCompetitionLevelUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.UserCompetitionLevel>(ICMUpdates.UserCompetitionLevelUpdates);
                        ICMUpdates.UserCompetitionLevelUpdates.Clear();
                    }
                    else
                    {
                        // GetRange copies the first 50 items before RemoveRange drops them from
                        // the input list, so the batch keeps its items.
                        UpdateBatch = new List<VPAPIMessagesLib.UserCompetitionLevel>(ICMUpdates.UserCompetitionLevelUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.UserCompetitionLevelUpdates.RemoveRange(0, MaxInBatch);
                    }
                    // A new context per batch keeps the number of tracked entities bounded by the
                    // batch size.
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        foreach (var UpdateItem in UpdateBatch)
                        {
                            // No single-column key exists here, so each item is looked up by its
                            // three-part match with a separate database query, and the first
                            // match, or null, is returned.
                            var DBItem = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from ucl in EntitiesContext.UserCompetitionLevels where ucl.UserId == UpdateItem.UserId && ucl.ClubId == UpdateItem.ClubId && ucl.CompTypeId == UpdateItem.CompTypeId select ucl).FirstOrDefaultAsync(), "DBItem");

                            if (DBItem is null)
                            {
                                // The three match values are set on the new row so that a later
                                // sync finds it by the same query.
                                DBItem = new LorsaVik.Models.UserCompetitionLevel { UserId = UpdateItem.UserId, ClubId = UpdateItem.ClubId, CompTypeId = UpdateItem.CompTypeId };
                            }

                            DBItem.AlterDate = UpdateItem.AlterDate;
                            DBItem.AlterUser = UpdateItem.AlterUser;
                            DBItem.CompLevelId = UpdateItem.CompLevelId;
                            // Only the newly created object is Detached and needs adding; a row
                            // returned by the query is already tracked.
                            if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                            {
                                EntitiesContext.UserCompetitionLevels.Add(DBItem);
                            }
                        }
                        // Each batch is saved before the next one is taken, so if a later batch
                        // throws, earlier batches stay written while the failed batch's items are
                        // already gone from the input list.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // Progress is counted per batch, so the total rises during a long list.
                    DownloadChangesApplied = DownloadChangesApplied + UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...","");
                }
                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Upserts Users rows keyed by UserId in batches of 50, with one lookup query and one save
        /// per batch; there is no refresh delete for this list.
        /// </summary>
        private async Task<bool> ApplyUserUpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyUserUpdatesAsync";

            if (ICMUpdates.UserUpdates is null || ICMUpdates.UserUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                // Same batching as the competition levels: the input list is emptied in chunks of
                // at most 50.
                int MaxInBatch = 50;
                while (ICMUpdates.UserUpdates.Count != 0)
                {
                    var UpdateBatch = default(List<VPAPIMessagesLib.User>);
                    if (ICMUpdates.UserUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.User>(ICMUpdates.UserUpdates);
                        ICMUpdates.UserUpdates.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.User>(ICMUpdates.UserUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.UserUpdates.RemoveRange(0, MaxInBatch);
                    }
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;

                        // Keys come from the current batch only, so the lookup query never holds
                        // more than 50 ids.
                        var KeyList = (from k in UpdateBatch select k.UserId).ToList();


                        // Existing users in this batch are fetched in one query and indexed by
                        // UserId.
                        var ExistingItems = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from a in EntitiesContext.Users where KeyList.Contains(a.UserId) select a).ToDictionaryAsync(x => x.UserId), "ExistingItems");

                        foreach (var UpdateItem in UpdateBatch)
                        {
                            LorsaVik.Models.User DBItem = null;
                            if (!ExistingItems.TryGetValue(UpdateItem.UserId, out DBItem))
                            {
                                DBItem = new LorsaVik.Models.User { UserId = UpdateItem.UserId };
                            }

                            DBItem.AlterDate = UpdateItem.AlterDate;
                            DBItem.AlterUser = UpdateItem.AlterUser;
                            DBItem.Email = UpdateItem.Email;
                            DBItem.FirstName = UpdateItem.FirstName;
                            DBItem.Flags = UpdateItem.Flags;
                            DBItem.Honors = UpdateItem.Honors;
                            DBItem.InformalName = UpdateItem.InformalName;
                            DBItem.LastName = UpdateItem.LastName;
                            DBItem.LogonName = UpdateItem.LogonName;
                            DBItem.MiddleName = UpdateItem.MiddleName;
                            DBItem.NameSuffix = UpdateItem.NameSuffix;
                            if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                            {
                                EntitiesContext.Users.Add(DBItem);
                            }
                        }
                        // Writes this batch's inserts and updates before the next batch is removed
                        // from the list.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // Adds this batch's size to the running total after its save.
                    DownloadChangesApplied = DownloadChangesApplied + UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...","");
                }
                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Upserts UsersInClubs rows matched on ClubId and UserId, in batches of 50 with a per-item
        /// query, and runs the optional club-wide delete at most once.
        /// </summary>
        private async Task<bool> ApplyUserInClubUpdatesAsync(ICMUpdates ICMUpdates)
        {
            const string RoutineName = "SyncWithServer.ApplyUserInClubUpdatesAsync";

            if (ICMUpdates.UserInClubUpdates is null || ICMUpdates.UserInClubUpdates.Count == 0)
            {
                return true;
            }

            int RoutineIdx = 0;

            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(RoutineName);

                int MaxInBatch = 50;
                while (ICMUpdates.UserInClubUpdates.Count != 0)
                {
                    List<VPAPIMessagesLib.UsersInClub> UpdateBatch;
                    if (ICMUpdates.UserInClubUpdates.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.UsersInClub>(ICMUpdates.UserInClubUpdates);
                        ICMUpdates.UserInClubUpdates.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<VPAPIMessagesLib.UsersInClub>(ICMUpdates.UserInClubUpdates.GetRange(0, MaxInBatch));
                        ICMUpdates.UserInClubUpdates.RemoveRange(0, MaxInBatch);
                    }
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;
                        // The delete belongs to the first batch only. Running it again for a later
                        // batch would remove the rows that earlier batches just saved.
                        if (ApplyUserInClubUpdates_FirstPass && (ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshUsersInClubs) != 0)
                        {
                            // The flag is cleared before the delete runs, so later batches skip it
                            // even if this delete throws.
                            ApplyUserInClubUpdates_FirstPass = false;
                            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from UsersInClubs as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
                        }

                        foreach (var UpdateItem in UpdateBatch)
                        {
                            // Each item is matched on club and user with its own query; null means
                            // the membership is not stored yet.
                            var DBItem = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() => (from uic in EntitiesContext.UsersInClubs where uic.ClubId == UpdateItem.ClubId && uic.UserId == UpdateItem.UserId select uic).FirstOrDefaultAsync(), "DBItem");

                            if (DBItem is null)
                            {
                                DBItem = new LorsaVik.Models.UsersInClub { ClubId = UpdateItem.ClubId, UserId = UpdateItem.UserId };
                            }

                            DBItem.AlterDate = UpdateItem.AlterDate;
                            DBItem.AlterUser = UpdateItem.AlterUser;
                            DBItem.Active = UpdateItem.Active;
                            DBItem.ClubMemberId = UpdateItem.ClubMemberId;
                            DBItem.Competing = UpdateItem.Competing;
                            DBItem.Expires = UpdateItem.Expires;
                            DBItem.Flags = UpdateItem.Flags;
                            DBItem.LifeMember = UpdateItem.LifeMember;
                            if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                            {
                                EntitiesContext.UsersInClubs.Add(DBItem);
                            }
                        }
                        // Saves this batch's memberships; rows removed by the refresh delete and
                        // then sent again come back as inserts.
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // Progress grows by the size of the batch just saved.
                    DownloadChangesApplied = DownloadChangesApplied + UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...","");
                }
                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
    }
}

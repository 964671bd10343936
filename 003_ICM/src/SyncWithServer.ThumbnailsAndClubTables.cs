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

    // Apply routines for awards, award sets, competition types, clubs, clubs in region and
    // competition clubs, written like the other Apply routines, and the thumbnail download,
    // written like DownloadImagesAsync.
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Downloads each listed thumbnail into one fixed temp file, moves it to its local image
        /// path and records ThumbFileDate in LocalImages. It returns true or throws, and never
        /// returns false. A thumbnail whose DownloadBlobAsync call returns false is skipped. No
        /// file is moved for it, no row is written and no counter changes.
        /// </summary>
        private async Task<bool> DownloadThumbnailsAsync(List<ThumbInfo> ThumbsToDownload, string TempFolder)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.DownloadThumbnailsAsync");

                var cBlobSupport = new BlobSupport(ICMGlobals.g_MainWindow.SelectedHostingRegion);
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    foreach (ThumbInfo ThumbToDownload in ThumbsToDownload)
                    {
                        // The flag is checked before each thumbnail, not during a download.
                        // Thumbnails finished earlier stay on disk and in LocalImages. The cancel
                        // exception passes through the catch below and is rethrown.
                        if (ICMGlobals.g_BusyCancelRequested)
                        {
                            throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ",
                                LandaRia.MELRADEXBase.EventSeverity.Warning, LandaRia.MELRADEXBase.EventCategory.Cancelled);
                        }

                        // TempFolder is joined by plain concatenation, so it must already end with
                        // a path separator. Every thumbnail reuses the same temp name. The delete
                        // below clears a file left by an earlier pass or an interrupted run before
                        // the next download writes there.
                        var TempThumbPath = TempFolder + "TempT.jpg";
                        LandaRia.MELRADEXBase.DeleteFileIfExists(TempThumbPath);
                        UpdateProgressMessage($"Downloading thumbnail for ImageId={ThumbToDownload.ImageId}. ");

                        if (await cBlobSupport.DownloadBlobAsync(ThumbToDownload.ImageId, Guid.Empty, TempThumbPath))
                        {
                            // The thumbnail takes the server's ThumbFileDate as its write time and
                            // its LocalImages row is marked with it, as for image files.
                            string ThumbPath = ICMGlobals.LocalImagePath(ThumbToDownload.ImageId, Guid.Empty);
                            ICMGlobals.CreateOutputPath(ThumbToDownload.ImageId);
                            // The old thumbnail is removed first, so the move doesn't meet a file
                            // already at ThumbPath.
                            LandaRia.MELRADEXBase.DeleteFileIfExists(ThumbPath);
                            // The write time goes on the temp file before the move, so the file
                            // that lands at ThumbPath already carries the server date.
                            System.IO.File.SetLastWriteTimeUtc(TempThumbPath, ThumbToDownload.ThumbFileDate);
                            // The size is read before the move, because the temp path no longer
                            // holds the file afterwards.
                            long ThumbBytes = new System.IO.FileInfo(TempThumbPath).Length;
                            MELRADEXBaseSource.cMELRADEX.MoveFileWithRetry(TempThumbPath, ThumbPath);

                            var LocalThumb = await EntityHelper.ExecuteLinqQueryAsync(
                                () => EntitiesContext.LocalImages.FirstOrDefaultAsync(li => li.ImageId == ThumbToDownload.ImageId && li.FileId == Guid.Empty), "LocalThumb");
                            if (LocalThumb == null)
                            {
                                EntitiesContext.LocalImages.Add(new LocalImage() { ImageId = ThumbToDownload.ImageId, FileId = Guid.Empty, AlterDate = ThumbToDownload.ThumbFileDate });
                            }
                            else
                            {
                                LocalThumb.AlterDate = ThumbToDownload.ThumbFileDate;
                            }
                            // Changes are saved once per thumbnail. After a cancel or a failure,
                            // every thumbnail already moved into place also has its LocalImages
                            // row saved.
                            await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);

                            m_NumThumbnailsDownloaded++;
                            m_TotalBytesReceived += ThumbBytes;
                            // The per-file byte count is cleared once this file's size has been
                            // added to the total.
                            m_CurBytesReceived = 0;
                        }
                    }
                }

                // This runs only when the whole list has been walked. After a cancel or an
                // exception the field keeps its previous value.
                m_NumThumbnailsToDownload = 0;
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
        /// Each of these delete routines returns true at once for a null or empty list. Otherwise
        /// it hands the list to ApplyKeyDeletesAsync, which empties it.
        /// </summary>
        async Task<bool> ApplyAwardDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.AwardDeletes == null || ICMUpdates.AwardDeletes.Count == 0) return true;
            return await ApplyKeyDeletesAsync(ICMUpdates.AwardDeletes, "delete from Awards where AwardId in ({0}) ", "ApplyAwardDeletesAsync");
        }

        async Task<bool> ApplyAwardSetDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.AwardSetDeletes == null || ICMUpdates.AwardSetDeletes.Count == 0) return true;
            return await ApplyKeyDeletesAsync(ICMUpdates.AwardSetDeletes, "delete from AwardSets where AwardSetId in ({0}) ", "ApplyAwardSetDeletesAsync");
        }

        async Task<bool> ApplyCompetitionTypeDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionTypeDeletes == null || ICMUpdates.CompetitionTypeDeletes.Count == 0) return true;
            return await ApplyKeyDeletesAsync(ICMUpdates.CompetitionTypeDeletes, "delete from CompetitionTypes where CompTypeId in ({0}) ", "ApplyCompetitionTypeDeletesAsync");
        }

        async Task<bool> ApplyClubDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ClubDeletes == null || ICMUpdates.ClubDeletes.Count == 0) return true;
            return await ApplyKeyDeletesAsync(ICMUpdates.ClubDeletes, "delete from Clubs where ClubId in ({0}) ", "ApplyClubDeletesAsync");
        }

        /// <summary>
        /// Deletes the keys of one list in batches of 50, one statement per batch, consuming the
        /// list, as ApplyCompetitionDeletesAsync does.
        /// </summary>
        async Task<bool> ApplyKeyDeletesAsync<K>(List<K> Deletes, string SQLFormat, string RoutineName)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer." + RoutineName);

                // Batches are cut from the front of the list. For example, 120 keys give batches
                // of 50, 50 and 20. Exactly 50 keys take the else branch and give one batch of 50
                // that leaves the list empty.
                int MaxInBatch = 50;
                // The list passed in is consumed, so the caller's ICMUpdates list is empty
                // afterwards. If a batch throws, the batches before it are already deleted, and
                // the failing batch has already been taken off the list too.
                while (Deletes.Count > 0)
                {
                    List<K> UpdateBatch;
                    if (Deletes.Count < MaxInBatch)
                    {
                        UpdateBatch = new List<K>(Deletes);
                        Deletes.Clear();
                    }
                    else
                    {
                        UpdateBatch = new List<K>(Deletes.GetRange(0, MaxInBatch));
                        Deletes.RemoveRange(0, MaxInBatch);
                    }

                    // Each batch gets its own context and its own statement. A later failure
                    // doesn't undo the batches that already ran.
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, string.Format(SQLFormat, VPEnums.ListForSQLIn(UpdateBatch)));
                    }

                    // The count grows by the number of keys sent, whether or not a row matched
                    // them.
                    DownloadChangesApplied += UpdateBatch.Count;
                    UpdateProgressMessage("Applying updates from server...");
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
        /// Runs one statement per compound key, all in one context. DownloadChangesApplied rises
        /// only after every statement has run. Unlike ApplyKeyDeletesAsync, this leaves the list as
        /// it was, including after a failure part way through.
        /// </summary>
        async Task<bool> ApplyClubInRegionDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ClubsInRegionDeletes == null || ICMUpdates.ClubsInRegionDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyClubInRegionDeletesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    // IntKey1 is the RegionId and IntKey2 the ClubId, in the order of the table's key.
                    foreach (ICMUpdates.CompoundKey6 u in ICMUpdates.ClubsInRegionDeletes)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from ClubsInRegion where RegionID={0} and ClubID={1} ", u.IntKey1, u.IntKey2);
                    }
                }

                DownloadChangesApplied += ICMUpdates.ClubsInRegionDeletes.Count;
                UpdateProgressMessage("Applying updates from server...");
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
        /// Runs one statement per three-part key in one context. The list is left as it was, and
        /// the count is added only after the last statement.
        /// </summary>
        async Task<bool> ApplyCompClubDeletesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompClubDeletes == null || ICMUpdates.CompClubDeletes.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompClubDeletesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    // IntKey is the hosting ClubId, GuidKey the CompetitionId and IntKey2 the
                    // GuestClubId.
                    foreach (ICMUpdates.CompoundKey7 u in ICMUpdates.CompClubDeletes)
                    {
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from CompClubs where ClubId={0} and CompetitionId={1} and GuestClubId={2} ", u.IntKey, u.GuidKey, u.IntKey2);
                    }
                }

                DownloadChangesApplied += ICMUpdates.CompClubDeletes.Count;
                UpdateProgressMessage("Applying updates from server...");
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
        /// Loads every existing club named in the list with one query, overwrites its fields from
        /// the update, and builds a new Club for any id that wasn't found. All inserts and updates
        /// go out in the single SaveChangesAsync call after the loop.
        /// </summary>
        async Task<bool> ApplyClubUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ClubUpdates == null || ICMUpdates.ClubUpdates.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyClubUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    var KeyList = ICMUpdates.ClubUpdates.Select(k => k.ClubId).ToList();
                    var ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(
                        () => EntitiesContext.Clubs.Where(c => KeyList.Contains(c.ClubId)).ToDictionaryAsync(x => x.ClubId),
                        "ExistingItems");

                    foreach (var u in ICMUpdates.ClubUpdates)
                    {
                        Club record = null;
                        if (!ExistingItems.TryGetValue(u.ClubId, out record))
                        {
                            record = new Club() { ClubId = u.ClubId };
                        }
                        record.AlterDate = u.AlterDate;
                        record.ClubName = u.ClubName;
                        record.Flags = u.Flags;
                        record.Flags2 = u.Flags2;
                        record.HostingRegion = u.HostingRegion;
                        record.LicenseExpiration = u.LicenseExpiration;
                        record.LicensePlan = u.LicensePlan;
                        record.MaxMembers = u.MaxMembers;
                        record.ShortName = u.ShortName;
                        record.Slogan = u.Slogan;
                        record.TempMemberDays = u.TempMemberDays;
                        record.WebAddress = u.WebAddress;
                        // Records from the query above are already tracked. Only a record built in
                        // this loop is still Detached and needs Add.
                        if (EntitiesContext.Entry(record).State == EntityState.Detached)
                        {
                            EntitiesContext.Clubs.Add(record);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                // Inserts and updates are counted alike, one per list entry.
                DownloadChangesApplied += ICMUpdates.ClubUpdates.Count;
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
        /// Same pattern as ApplyClubUpdatesAsync: one query for all listed ids, every field
        /// overwritten, new rows added, and one save after the loop.
        /// </summary>
        async Task<bool> ApplyCompetitionTypeUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompetitionTypeUpdates == null || ICMUpdates.CompetitionTypeUpdates.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompetitionTypeUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    var KeyList = ICMUpdates.CompetitionTypeUpdates.Select(k => k.CompTypeId).ToList();
                    var ExistingItems = await EntityHelper.ExecuteLinqQueryAsync(
                        () => EntitiesContext.CompetitionTypes.Where(ct => KeyList.Contains(ct.CompTypeId)).ToDictionaryAsync(x => x.CompTypeId),
                        "ExistingItems");

                    foreach (var u in ICMUpdates.CompetitionTypeUpdates)
                    {
                        CompetitionType record = null;
                        if (!ExistingItems.TryGetValue(u.CompTypeId, out record))
                        {
                            record = new CompetitionType() { CompTypeId = u.CompTypeId };
                        }
                        record.AlterDate = u.AlterDate;
                        record.AlterUser = u.AlterUser;
                        record.ClubId = u.ClubId;
                        record.DefaultLevelId = u.DefaultLevelId;
                        record.Description = u.Description;
                        record.EntriesPerClub = u.EntriesPerClub;
                        record.EntriesPerPerson = u.EntriesPerPerson;
                        record.Flags = u.Flags;
                        record.HighScore = u.HighScore;
                        record.LowScore = u.LowScore;
                        record.MaxAwardsPerPerson = u.MaxAwardsPerPerson;
                        record.MaxCharsInTitle = u.MaxCharsInTitle;
                        record.MaxEntriesPerClub = u.MaxEntriesPerClub;
                        record.MaxHeight = u.MaxHeight;
                        record.MaxImagesInSeq = u.MaxImagesInSeq;
                        record.MaxTotalImages = u.MaxTotalImages;
                        record.MaxWidth = u.MaxWidth;
                        record.PointsForAcceptance = u.PointsForAcceptance;
                        record.PointsForAnyEntry = u.PointsForAnyEntry;
                        record.PointsForBest = u.PointsForBest;
                        record.PointsForWw = u.PointsForWw;
                        record.ScoreDecimals = u.ScoreDecimals;
                        record.ScoreMethod = u.ScoreMethod;
                        record.TypeCode = u.TypeCode;
                        record.TypeName = u.TypeName;
                        if (EntitiesContext.Entry(record).State == EntityState.Detached)
                        {
                            EntitiesContext.CompetitionTypes.Add(record);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                DownloadChangesApplied += ICMUpdates.CompetitionTypeUpdates.Count;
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
        /// Unlike the club and competition type routines, this runs one query per item, because the
        /// key is compound. Only AlterDate is copied onto an existing row.
        /// </summary>
        async Task<bool> ApplyClubsInRegionUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.ClubsInRegionUpdates == null || ICMUpdates.ClubsInRegionUpdates.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyClubsInRegionUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // Each item is looked up on its compound key (RegionId, ClubId), as
                    // ApplyCompAwardSetUpdatesAsync does.
                    foreach (var UpdateItem in ICMUpdates.ClubsInRegionUpdates)
                    {
                        var DBItem = await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.ClubsInRegions.Where(
                            cir => cir.RegionId == UpdateItem.RegionId && cir.ClubId == UpdateItem.ClubId).FirstOrDefaultAsync(), "DBItem");
                        if (DBItem == null)
                        {
                            DBItem = new ClubsInRegion() { RegionId = UpdateItem.RegionId, ClubId = UpdateItem.ClubId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.ClubsInRegions.Add(DBItem);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                DownloadChangesApplied += ICMUpdates.ClubsInRegionUpdates.Count;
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
        /// One query per item on the three-part key. Only AlterDate and Flags are copied, and
        /// everything is saved once after the loop.
        /// </summary>
        async Task<bool> ApplyCompClubUpdatesAsync(ICMUpdates ICMUpdates)
        {
            if (ICMUpdates.CompClubUpdates == null || ICMUpdates.CompClubUpdates.Count == 0) return true;

            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ApplyCompClubUpdatesAsync");

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // Each item is looked up on its compound key (ClubId, CompetitionId,
                    // GuestClubId).
                    foreach (var UpdateItem in ICMUpdates.CompClubUpdates)
                    {
                        var DBItem = await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.CompClubs.Where(
                            cc => cc.ClubId == UpdateItem.ClubId && cc.CompetitionId == UpdateItem.CompetitionId && cc.GuestClubId == UpdateItem.GuestClubId).FirstOrDefaultAsync(), "DBItem");
                        if (DBItem == null)
                        {
                            DBItem = new CompClub() { ClubId = UpdateItem.ClubId, CompetitionId = UpdateItem.CompetitionId, GuestClubId = UpdateItem.GuestClubId };
                        }
                        DBItem.AlterDate = UpdateItem.AlterDate;
                        DBItem.Flags = UpdateItem.Flags;
                        if (EntitiesContext.Entry(DBItem).State == EntityState.Detached)
                        {
                            EntitiesContext.CompClubs.Add(DBItem);
                        }
                    }

                    await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                }

                DownloadChangesApplied += ICMUpdates.CompClubUpdates.Count;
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

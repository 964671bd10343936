/*
 * Moves image files between local storage and blob storage, removes expired local logs, backups
 * and images, and provisions the local database for an organization. ProvisionClub starts
 * ProvisionScopeAsync on a tracked long-running task and reports the outcome only through the
 * ProvisionClubCompleted event. The transfer methods read candidate LocalImages rows and act on
 * the file at LocalImagePath for each ImageId and FileId. They record the result by writing
 * AlterDate or by removing the row, which stops later passes from repeating the work. A FileId of
 * Guid.Empty marks a thumbnail, and any other FileId marks a full-size file. Progress is shared
 * through the m_ counters and UpdateProgressMessage, and the upload loops and the orphan loop stop
 * with an Info exception when g_BusyCancelRequested is set.
 */
using WelviRo;
using LandaRia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;
using static ICM.ICMGlobals;
using static MELRADEXBaseSource;
using static LandaRia.MELRADEXBase;

namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
		#region ProvisionClubAsync

		/// <summary>
		/// Removes old files from two folders, using a separate age limit for each, and compares
		/// each file's last write time in UTC. Only the top level of each folder is searched, and a
		/// missing folder is skipped without error.
		/// </summary>
		private void PurgeOldFiles( )
		{
            // RoutineIdx starts at 0 so the finally block can still call MELRADEXExit if
            // MELRADEXEnter throws. Most methods here follow the same pattern: they attach the
            // exception and rethrow it.
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.PurgeOldFiles");
                UpdateProgressMessage("Deleting obsolete files...");

                // A log file is deleted once its last write is more than 40 days before now.
                DateTime ExpireDate = DateTime.UtcNow.AddDays(-40);
                if(Directory.Exists(cMELRADEX.cMELRADEXLog.LogFolder) == true)
                {
                    var LogDir = new DirectoryInfo(cMELRADEX.cMELRADEXLog.LogFolder);
                    // Only files with the MELRADEX_Log extension are considered, so any other
                    // files in the log folder are kept whatever their age.
                    foreach (var LogFileInfo in LogDir.GetFiles("*.MELRADEX_Log", SearchOption.TopDirectoryOnly))
                    {
                        if (LogFileInfo.LastWriteTimeUtc < ExpireDate) MELRADEXBase.DeleteFileIfExists(LogFileInfo.FullName);
                    }
                }

                // The data root folder uses a longer limit of 90 days.
                ExpireDate = DateTime.UtcNow.AddDays(-90);
                if(Directory.Exists(ICMdb.DataRootFolder) == true)
                {
                    var LogDir = new DirectoryInfo(ICMdb.DataRootFolder);
                    // The pattern matches only .bak files whose names contain a comma, so other
                    // .bak files in the data root are never removed here.
                    foreach (var LogFileInfo in LogDir.GetFiles("*,*.bak", SearchOption.TopDirectoryOnly))
                    {
                        if (LogFileInfo.LastWriteTimeUtc < ExpireDate) MELRADEXBase.DeleteFileIfExists(LogFileInfo.FullName);
                    }
                }
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        /// <summary>
        /// Returns as soon as the task has been scheduled. The outcome reaches callers only through
        /// ProvisionClubCompleted, which is raised from ProvisionScopeAsync.
        /// </summary>
        internal void ProvisionClub()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.ProvisionClub");

                // The task is kept in m_ActiveTask, and it is created as LongRunning so the
                // provisioning work does not occupy a normal pool thread for its whole run.
                m_ActiveTask = cMELRADEX.TrackNewTask(
                    () =>
                    {
                        cMELRADEX.ExecuteAsyncFunction(() => ProvisionScopeAsync(), "ProvisionScopeAsync");
                    },
                    "ProvisionScopeAsync",
                    TaskCreationOptions.LongRunning);
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        /// <summary>
        /// Creates the database file when it is missing, refreshes the local tables and then
        /// catalogs the images already on disk, in that order. Unlike the other methods, it does
        /// not rethrow: a failure becomes a false result plus a MELRADEXException handed to the
        /// event.
        /// </summary>
        private async Task<bool> ProvisionScopeAsync()
        {
            int RoutineIdx = 0;
            MELRADEXException? SPIEx = null;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.ProvisionScopeAsync");

                // The database is created only when its file does not exist. An existing file is
                // reused and only brought up to date.
                if (File.Exists(ICMdb.DatabaseFilePath) == false)
                {
                    // The cancel button is hidden before database creation begins.
                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Hidden;
                    ICMGlobals.g_MainWindow.BusyProgressMessage = "Creating a new database...";
                    CreateNewDatabase();
                }

                // Table updates run before CatalogLocalImages, so cataloging happens after the
                // tables have been refreshed.
                await UpdateLocalTablesAsync();

                CatalogLocalImages();
                
                ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Hidden;
                ICMGlobals.g_MainWindow.BusyProgressMessage = "The database has been initialized for the requested organization. ";
                return true;
            }
            catch (Exception ex)
            {
                // The caught exception is wrapped with Error severity and the Code category, and
                // it is passed to the event instead of being thrown.
                SPIEx = new MELRADEXException(cMELRADEX, ex, 0,"", EventSeverity.Error, EventCategory.Code);
                return false;
            }
            finally
            {
                // The event is raised in finally, so subscribers hear of both success (a null
                // argument) and failure (the wrapped exception) before the routine exits.
                ProvisionClubCompleted?.Invoke(SPIEx);
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        #endregion

        #region Delete Images
        //================================================================================
        private async Task<bool> DeleteObsoleteImagesAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.DeleteObsoleteImagesAsync");
                DateTime ExpireDate;
                // The LastObsoletePurge control value limits this purge to once every 30 days.
                // DBDateZero is the default returned when the value has never been stored.
                var LastPurgeDate = await ICMGlobals.g_cICMDb.ControlValueGetAsync("LastObsoletePurge", MELRADEXBase.DBDateZero);
                if (LastPurgeDate == MELRADEXBase.DBDateZero)
                {
                    // On the first run the date is stored and the purge goes ahead at once, and
                    // the date is written again at the end.
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("LastObsoletePurge", DateTime.UtcNow); ;
                }
                else if (LastPurgeDate > DateTime.UtcNow.AddDays(-30))
                {
                    // A purge less than 30 days ago skips everything, and false tells the caller
                    // that nothing was done.
                    return false;
                }
            
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
					var EntitiesContext = EntitiesWrapper.ICMContext;

					UpdateProgressMessage("Deleting obsolete local images...");

                    var NumDeleted = 0;
                    // The cutoff is the retention setting in months before now. For example, a
                    // retention of 6 months gives a cutoff six months back.
                    ExpireDate = DateTime.UtcNow.AddMonths(-ICMGlobals.g_MainWindow.LastLocalImageRetentionMonths);
                    // Converts the full-sync day window into whole months with integer division
                    // and adds one. For example, 75 days gives 1 + 75/30 = 3 months. When that
                    // exceeds the retention months, the cutoff moves further back, so the older of
                    // the two dates is used and images that may still be needed for full sync are
                    // kept.
                    var cMaxMonthsBackForCloseDateFromToday = 1 + ICMGlobals.g_MainWindow.LastSyncMinCompDaysFull / 30;
                    if(cMaxMonthsBackForCloseDateFromToday > ICMGlobals.g_MainWindow.LastLocalImageRetentionMonths)
                    {
                        ExpireDate = DateTime.UtcNow.AddMonths(-cMaxMonthsBackForCloseDateFromToday);
                    }

                    //----- get orphaned local images
                    var OrphanedFiles = await EntityHelper.ExecuteLinqQueryAsync(() => GetOrphanedImages(EntitiesContext, ExpireDate), "OrphanedFiles");
                    // For each orphan the file is removed first, then the row. Rows are saved in
                    // one batch after the loop.
                    foreach (var iFile in OrphanedFiles)
                    {
                        // A cancel request stops the loop with an Info-severity exception, which
                        // the catch below attaches and rethrows.
                        if (ICMGlobals.g_BusyCancelRequested) throw new MELRADEXException(cMELRADEX, null, 0, "Synchronization cancelled by user. ", EventSeverity.Info, EventCategory.Busy);

                        var LocalImageFilePath = LocalImagePath(iFile.ImageId, iFile.FileId);
                        if (cMELRADEX.cMELRADEXLog.LogIsActive)cMELRADEX.cMELRADEXLog.InsertMsg($"Deleting orphaned local {nameof(iFile.ImageId)}={iFile.ImageId}, {nameof(iFile.FileId)}={iFile.FileId}", true);
                        if (File.Exists(LocalImageFilePath) == true)
                        {
                            MELRADEXBase.DeleteFileIfExists(LocalImageFilePath);
                        }
                        // Removing the row stops the image from showing up again as a local image.
                        EntitiesContext.LocalImages.Remove(iFile);
                        NumDeleted++;
                        UpdateProgressMessage("Deleting obsolete local images...\r\n" + $"{NumDeleted:n0} obsolete local image files deleted");
                    }
                    // SaveChanges is called only when something was removed, so an empty result
                    // causes no database write.
                    if (OrphanedFiles.Count > 0)
                    {
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }

                    //----- delete images with no links to competitions
                    var CompIdsToKeep = await EntityHelper.ExecuteLinqQueryAsync(() => GetCompIdsToKeep(EntitiesContext), "CompIdsToKeep");
                    // Images the server no longer has were handled above, so they are left out
                    // here.
                    var OrphanedImageIds = await EntityHelper.ExecuteLinqQueryAsync(() => GetOrphanedImageIds(EntitiesContext), "OrphanedImageIds");

                    // These are local images not changed since ExpireDate that are in no
                    // competition kept locally. Only thumbnail rows are released here. Full-size
                    // rows for the same ImageId are left alone.
                    var LocalImagesToRelease = (await EntityHelper.ExecuteLinqQueryAsync(() => GetLocalImagesIfTooOld(EntitiesContext, ExpireDate, CompIdsToKeep, OrphanedImageIds), "LocalImagesToRelease"))
                        .Where(li => li.FileId == Guid.Empty).ToList();
                    foreach (var iFile in LocalImagesToRelease)
                    {
                        // Thumbnails are deleted by the same ImageId and FileId path rule, using
                        // FileId Guid.Empty.
                        MELRADEXBase.DeleteFileIfExists(ICMGlobals.LocalImagePath(iFile.ImageId,iFile.FileId));
                        EntitiesContext.LocalImages.Remove(iFile);
                        NumDeleted++;
                        // Saving after each row means that, if a later deletion fails, the rows
                        // already removed stay consistent with the files already deleted.
                        ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);
                    }
                }

                // The timestamp is refreshed only when the method gets this far, so a failed or
                // cancelled purge is tried again on the next call instead of waiting 30 days.
                await ICMGlobals.g_cICMDb.ControlValueSetAsync("LastObsoletePurge", DateTime.UtcNow); ;
                return true;
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        //================================================================================
        private async Task<bool> UploadThumbnailsAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.UploadThumbnailsAsync");

               // The uploader is built for the selected hosting region, so thumbnails go to that
               // region's storage.
               var cBlobSupport = new BlobSupport(ICMGlobals.g_MainWindow.SelectedHostingRegion);
                //// Get the thumbnails needing upload
                var ThumbUploads = new List<ThumbInfo>();
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // Thumbnail rows (FileId Guid.Empty) whose AlterDate is not the image's
                    // ThumbFileDate, and that are unmarked or whose local file was written more
                    // than 2 minutes past AlterDate. The 2-minute slack absorbs small clock and file-time
                    // differences.
                    var ThumbsNeedingUpload = (await EntityHelper.ExecuteLinqQueryAsync(() => getLocalImages(EntitiesContext), "PossibleThumbUploads"))
                                    .Select(x => new { x.li, Image = new ThumbInfo { ImageId = x.li.ImageId, ThumbFileDate = x.ServerThumbDate },
                                                       LocalModDate = File.GetLastWriteTimeUtc(LocalImagePath(x.li.ImageId, Guid.Empty)) })
                                    .Where(x => x.li.AlterDate == DBDateZero || x.li.AlterDate < x.LocalModDate.AddMinutes(-2))
                                    .ToList();
                    // Check ThumbFileDate
                    foreach (var ThumbNeedingUpload in ThumbsNeedingUpload)
                    {
                        // A thumbnail sent before is skipped only when both dates are set and the
                        // local copy is at most 2 minutes newer than the recorded thumbnail date.
                        // For example, a local file time of 10:03 against a ThumbFileDate of 10:01
                        // is skipped, while 10:04 against 10:01 is uploaded. An unmarked row was
                        // never sent and is always uploaded.
                        if (ThumbNeedingUpload.li.AlterDate != DBDateZero &&
                            ThumbNeedingUpload.Image.ThumbFileDate != DBDateZero &&
                            ThumbNeedingUpload.LocalModDate != DBDateZero &&
                            (ThumbNeedingUpload.LocalModDate - ThumbNeedingUpload.Image.ThumbFileDate).TotalMinutes <= 2)
                        {
                            // Skip if they are the same date (within tolerance)
                            continue;
                        }
                        ThumbUploads.Add( ThumbNeedingUpload.Image);
                    }
                    // The total is published before any upload starts, so progress can be shown
                    // against it while the loop runs.
                    m_NumThumbnailsToUpload = ThumbUploads.Count;
                }

                //// Upload the thumbnails
                foreach (var ThumbUpload in ThumbUploads)
                {
                    if (ICMGlobals.g_BusyCancelRequested) throw new MELRADEXException(cMELRADEX, null, 0, "Synchronization cancelled by user. ", EventSeverity.Info, EventCategory.Busy);

                    // The thumbnail path is always built with Guid.Empty as the FileId, to match
                    // the rows selected above.
                    var FilePath = ICMGlobals.LocalImagePath(ThumbUpload.ImageId, Guid.Empty);
                    var fileLastWriteTimeUtc = File.GetLastWriteTimeUtc(FilePath);
                    var FileInfo = new FileInfo(FilePath);

                    UpdateProgressMessage(string.Format("Uploading thumbnail for {0}={1}", nameof(ThumbUpload.ImageId), ThumbUpload.ImageId));
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Uploading thumbnail for {0}={1}, {2}={3}", nameof(ThumbUpload.ImageId), ThumbUpload.ImageId ,nameof(ThumbUpload.ThumbFileDate), ThumbUpload.ThumbFileDate));

                    // The blob is keyed by ImageId and Guid.Empty, the same pair that identifies
                    // the local thumbnail.
                    await cBlobSupport.UploadBlobAsync(ThumbUpload.ImageId, Guid.Empty, FilePath);

                    // The total byte count grows by each file's length, and m_CurBytesSent is
                    // reset so the next file's progress starts at zero.
                    m_TotalBytesSent += FileInfo.Length;
                    m_CurBytesSent = 0;
                    m_NumThumbnailsUploaded++;

                    // A new context is opened for each thumbnail and saved at once, so every
                    // finished upload is recorded even if a later one fails or is cancelled.
                    using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var EntitiesContext = EntitiesWrapper.ICMContext;
                        var LocalItem = await EntityHelper.ExecuteLinqQueryAsync(
                        () => EntitiesContext.LocalImages.FirstOrDefaultAsync(li => li.ImageId == ThumbUpload.ImageId && li.FileId == Guid.Empty), "LocalItem");
                        // Setting AlterDate to the server-side thumbnail date moves the row
                        // outside the candidate filter, so the next pass skips it unless the
                        // image's ThumbFileDate changes.
                        LocalItem.AlterDate = ThumbUpload.ThumbFileDate;
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                }
                // Resetting the count to zero happens only after every queued thumbnail has been
                // sent. An exception leaves the last value in place.
                m_NumThumbnailsToUpload = 0;
                return true;
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        #endregion

        #region Upload files
        //================================================================================
        private async Task<bool> UploadFilesAsync()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.UploadFilesAsync");

                // Full-size files go through the same region-specific uploader as thumbnails.
                var cBlobSupport = new BlobSupport(ICMGlobals.g_MainWindow.SelectedHostingRegion);

                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;

                    // Rows with a non-empty FileId are full-size files. Joining on FileId keeps
                    // only rows that still have an ImageFiles record; those that are unmarked or
                    // whose local file was written more than 2 minutes past AlterDate are sent.
                    var FileUploads = (await EntityHelper.ExecuteLinqQueryAsync(() => getImagesForLocalImages(EntitiesContext), "FileUploads"))
                            .Where(x => x.li.AlterDate == DBDateZero || x.li.AlterDate < File.GetLastWriteTimeUtc(LocalImagePath(x.li.ImageId, x.li.FileId)).AddMinutes(-2))
                            .Select(x => new { ImagFile = new FileToTransfer { ImageId = x.li.ImageId, FileId = x.li.FileId, FileDate = x.ServerFileDate,
                                                                               ImageSizeK = (int)((new FileInfo(LocalImagePath(x.li.ImageId, x.li.FileId)).Length + 1023) / 1024) } })
                            .ToList();
                    // Unlike the thumbnail pass, there is no second date check. Every row that
                    // passes the filter above is uploaded.
                    m_NumFilesToUpload = FileUploads.Count;
                    long TotalKBytesLeftToUpload = FileUploads.Sum(f => f.ImagFile.ImageSizeK);   

                    // One context serves the whole loop, and it is saved after each file, so every
                    // upload is recorded as soon as it finishes.
                    foreach (var FileUpload in FileUploads)
                    {
                        if (ICMGlobals.g_BusyCancelRequested) throw new MELRADEXException(cMELRADEX, null, 0, "Synchronization cancelled by user. ", EventSeverity.Info, EventCategory.Busy);

                        var FilePath = ICMGlobals.LocalImagePath(FileUpload.ImagFile.ImageId, FileUpload.ImagFile.FileId);
                        var FileInfo = new FileInfo(FilePath);

                        // The blob is keyed by both ImageId and the non-empty FileId, which keeps
                        // the full-size file separate from the thumbnail stored under Guid.Empty.
                        await cBlobSupport.UploadBlobAsync(FileUpload.ImagFile.ImageId, FileUpload.ImagFile.FileId, FilePath);
                        TotalKBytesLeftToUpload -= FileUpload.ImagFile.ImageSizeK;
                        m_TotalBytesSent += FileInfo.Length;
                        m_CurBytesSent = 0;
                        m_NumFilesUploaded++;

                        var LocalItem = await EntityHelper.ExecuteLinqQueryAsync(
                            () => EntitiesContext.LocalImages.FirstOrDefaultAsync(li => li.ImageId == FileUpload.ImagFile.ImageId && li.FileId == FileUpload.ImagFile.FileId), "LocalItem");
                        // Writing the server file date into AlterDate marks the file as sent. It
                        // becomes a candidate again only if the local file is later written more
                        // than 2 minutes past that date.
                        LocalItem.AlterDate = FileUpload.ImagFile.FileDate;
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    }
                    // The queued-file count is cleared only after every file has been sent.
                    m_NumFilesToUpload = 0;
                }
                return true;
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        //================================================================================
        private async Task<ThumbsResponse> IdentifyThumbsToDownloadAsync()
        {
            int RoutineIdx = 0;
            // The response is created before the try block and is filled in two parts: competition
            // ids for full images and the thumbnail list.
            var Response = new ThumbsResponse();
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter("SyncWithServer.IdentifyThumbsToDownloadAsync");
                using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    var EntitiesContext = EntitiesWrapper.ICMContext;
                    UpdateProgressMessage("Identifying competitions to process...");

                    List<Guid>? CompIdsToProcessForThumbs = null;
                    // Only competitions that have a LocalCompetitions row and a CompDate inside
                    // either the full-image range or the thumbnail range are returned. Both lists
                    // built below come from this set, so any competition outside both ranges is
                    // left out even when it is set to AlwaysFull.
                    var CompsToProcess = await EntityHelper.ExecuteLinqQueryAsync(() => (from c in EntitiesContext.Competitions
                                                                           join lc in EntitiesContext.LocalCompetitions on c.CompetitionId equals lc.CompetitionId
                                                                           where ( c.CompDate >= m_MinCompDateFull && c.CompDate <= m_MaxCompDateFull)
                                                                                 || (c.CompDate >= m_MinCompDateThumb && c.CompDate <= m_MaxCompDateThumb)
                                                                           select new CompToProcess { CompetitionId = c.CompetitionId, CompetitionTitle = c.CompetitionTitle, CompDate = c.CompDate, CloseDate = c.CloseDate, LocalImagesOption = lc.LocalImagesOption }).ToListAsync(), "CompsToProcess");
                    // Every selected competition gets thumbnails, whichever of the two ranges it
                    // matched.
                    CompIdsToProcessForThumbs = CompsToProcess.Select(c => c.CompetitionId).ToList();

                    // Full images are wanted for every competition set to AlwaysFull.
                    // Competitions set to AutoFull qualify only when they fall inside the
                    // full-image range.
                    Response.CompIdsToProcessForImages = CompsToProcess.Where(c =>  
                                                                          c.LocalImagesOption == (byte)Comp_LocalImagesOption.AlwaysFull
                                                                          ||(c.CompDate >= m_MinCompDateFull && c.CloseDate <= m_MaxCompDateFull 
                                                                            && c.LocalImagesOption == (byte)Comp_LocalImagesOption.AutoFull)
                                                                       ).Select(c => c.CompetitionId).ToList();

                    // When logging is on, the four range bounds and each selected competition are
                    // written out, with LocalImagesOption shown by its enum name.
                    if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        cMELRADEX.cMELRADEXLog.InsertMsg("Selecting images for these competitions:\r\n"
                            + string.Format("MinCompDateThumb={0}, MaxCompDateThumb={1}, MinCompDateFull={2}, MaxCompDateFull={3}"
                            , this.m_MinCompDateThumb, this.m_MaxCompDateThumb, this.m_MinCompDateFull, this.m_MaxCompDateFull));
                        foreach (var item in CompsToProcess)
                        {
                            cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("CompDate={0}, CompetitionTitle={1}, CompetitionId={2}, LocalImagesOption={3}"
                                , item.CompDate, item.CompetitionTitle, item.CompetitionId.ToString(), ((Comp_LocalImagesOption)item.LocalImagesOption).ToString()));
                        }
                    }
                    
                    UpdateProgressMessage("Identifying thumbnails to download...");
                    // Existing thumbnail rows are read with the local file's write time. Missing
                    // thumbnails are added with LocalModDate set to DBDateZero, and only those new
                    // entries carry ThumbSizeK.
                    Response.ThumbsToDownload = new List<ThumbInfo>();
                    // A thumbnail row is a LocalImages row whose FileId is Guid.Empty. A row is a
                    // candidate when it is not marked with the image's ThumbFileDate; the local
                    // file's write time is then compared below.
                    var PossibleThumbsToDownload = (await EntityHelper.ExecuteLinqQueryAsync(() => getLocalImages(EntitiesContext), "PossibleThumbsToDownload"))
                                    .Select(x => new ThumbInfo { ImageId = x.li.ImageId, ThumbFileDate = x.ServerThumbDate, LocalModDate = File.GetLastWriteTimeUtc(LocalImagePath(x.li.ImageId, Guid.Empty)) })
                                    .ToList();
                    // Images of the competitions to process that have no local thumbnail yet.
                    PossibleThumbsToDownload.AddRange(await EntityHelper.ExecuteLinqQueryAsync(() => EntitiesContext.Images
                                    .Where(i => EntitiesContext.ImagesInCompetitions.Any(iic => iic.ImageId == i.ImageId && CompIdsToProcessForThumbs.Contains(iic.CompetitionId))
                                             && !EntitiesContext.LocalImages.Any(li => li.ImageId == i.ImageId && li.FileId == Guid.Empty))
                                    .Select(i => new ThumbInfo { ImageId = i.ImageId, ThumbFileDate = i.ThumbFileDate, ThumbSizeK = i.ThumbSizeK, LocalModDate = DBDateZero })
                                    .ToListAsync(), "NewThumbsToDownload"));
                    // Check ThumbFileDate
                    foreach (var possibleThumbToDownload in PossibleThumbsToDownload)
                    {
                        // The difference is taken as an absolute value here, so a local copy up to
                        // 2 minutes older or newer than ThumbFileDate counts as current. A local
                        // date of zero (no local thumbnail yet) always queues the thumbnail.
                        if (possibleThumbToDownload.LocalModDate != DBDateZero &&
                            Math.Abs((possibleThumbToDownload.LocalModDate - possibleThumbToDownload.ThumbFileDate).TotalMinutes) <= 2)
                        {
                            // Skip if they are the same date (within tolerance)
                            continue;
                        }
                        Response.ThumbsToDownload.Add(possibleThumbToDownload);
                    }
                    // The count is published for progress reporting, and the list in the response
                    // is what the download step works from.
                    m_NumThumbnailsToDownload = Response.ThumbsToDownload.Count;
                }
                // On success the response holds both lists. On failure the exception is attached
                // and rethrown, so no partial response is returned.
                return Response;
            }
            catch (Exception ex) { MELRADEX_AssertErrAttach(ex); throw; }
            finally { cMELRADEX.MELRADEXExit(RoutineIdx); }
        }
        #endregion
    }
}

/*
 * Runs the client side of synchronizing the local ICM database with the web service, and fetches
 * the organization list a user can choose from. Both entry points check network availability, log
 * in through a new APIClient, drive the main window's busy indicator and progress text, and report
 * the outcome in their finally blocks: the list fetch calls back into the main window, and the
 * sync raises SyncDatabaseWithServerCompleted. The sync entry point stores its date ranges and
 * resets the counters in fields that other methods of this partial class read during the same run.
 * SyncDatabaseAsync does the checkpoint work: it sends local updates, applies server replies with
 * deletes before updates, stores the new checkpoints, and then brings the LocalClubs and
 * LocalCompetitions rows in line with the organization's competitions.
 */
using LandaRia;
using VallaDex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;
using WelviRo;
using Microsoft.EntityFrameworkCore;

namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        #region Class fields

        private const string ModuleName = "SyncWithServer";
        /// <summary>
        /// Byte counters come in pairs: the Total values are reset once per sync in
        /// SyncDatabaseWithServerAsync, and the Cur values are reset at the start of each
        /// SyncDatabaseAsync call.
        /// </summary>
        private long m_TotalBytesSent = 0;
        private long m_CurBytesSent = 0;
        private long m_TotalBytesReceived = 0;
        private long m_CurBytesReceived = 0;
        /// <summary>
        /// File and thumbnail counters, all reset to zero at the start of each sync before the
        /// upload and download steps run.
        /// </summary>
        private int m_NumThumbnailsUploaded = 0;
        private int m_NumThumbnailsDownloaded = 0;
        private int m_NumThumbnailsToUpload = 0;
        private int m_NumThumbnailsToDownload = 0;
        private int m_NumFilesUploaded = 0;
        private int m_NumFilesDownloaded = 0;
        private int m_NumFilesToUpload = 0;
        private int m_NumFilesToDownload = 0;
        /// <summary>
        /// Copied from the CloseComps argument of SyncDatabaseWithServerAsync and checked right
        /// after login.
        /// </summary>
        private bool m_CloseComps = false;
        /// <summary>
        /// Holds the count returned by CloseCompsAsync, and is assigned only on runs where
        /// m_CloseComps is true.
        /// </summary>
        private int m_NumCompsClosed = 0;
        private int m_NumUpdatesToUpload = 0;
        private int m_NumUpdatesUploaded = 0;
        /// <summary>
        /// The date ranges and the purge date are copied from the sync arguments, so the upload,
        /// download and purge steps read them from here instead of taking parameters.
        /// </summary>
        private DateTime m_MinCompDateFull;
        private DateTime m_MaxCompDateFull;
        private DateTime m_MinCompDateThumb;
        private DateTime m_MaxCompDateThumb;
        private DateTime m_LocalImagePurgeDate;
        private Task? m_ActiveTask = null;
        /// <summary>
        /// Credentials passed to LoginAsync by both GetClubListAsync and
        /// SyncDatabaseWithServerAsync.
        /// </summary>
        private string m_LoginName;
        private string m_Password;
        private bool disposedValue;

        #endregion

        #region Class events

        public event ProvisionClubCompletedEventHandler? ProvisionClubCompleted;
        /// <summary>
        /// Raised from the finally block of SyncDatabaseWithServerAsync with the wrapped exception
        /// on failure, or with null otherwise.
        /// </summary>
        public event SyncDatabaseWithServerCompletedEventHandler? SyncDatabaseWithServerCompleted;

        #endregion

        #region Class properties

        /// <summary>
        /// Reset to zero at the start of each sync.
        /// </summary>
        internal int DownloadChangesApplied { get; set; } = 0;

        #endregion

        #region GetClubListAsync method

        /// <summary>
        /// Returns true only when login and the list fetch both succeed. The finally block still
        /// calls GetClubListCompleted on every path, including the no-network early return, where
        /// it passes a null error, a null list and NeedNewDB false.
        /// </summary>
        internal async Task<bool> GetClubListAsync()
        {
            int RoutineIdx = 0;
            MELRADEXException SPIEx = null;
            Dictionary<int, string> ClubList = null;

            bool NeedNewDB = false;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".GetClubListAsync");

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You must connect to the Internet before you can retrieve an organization list. ");
                    return false;
                }

                ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Visible;
                ICMGlobals.g_MainWindow.BusyProgressMessage = "Retrieving organization list...";

                using (APIClient cAPIClient = new APIClient())
                {
                    // The organization id is cleared before logging in, so until one is chosen
                    // later no organization is selected.
                    ICMGlobals.g_ClubId = 0;
                    LoginResponse LoginResult = await cAPIClient.LoginAsync(m_LoginName, m_Password);
                    ClubList = await cAPIClient.GetClubListAsync();

                    // The server database Guid is compared only when a local database file exists.
                    // If none is stored yet, the server's value is recorded. If it differs,
                    // NeedNewDB is reported to the main window and the version check is skipped.
                    // If it matches, the check for a newer ICM version runs.
                    if (File.Exists(ICMdb.DatabaseFilePath))
                    {
                        Guid g = await ICMGlobals.g_cICMDb.ControlValueGetAsync("ServerDBGuid", Guid.Empty);
                        if (g == Guid.Empty)
                        {
                            await ICMGlobals.g_cICMDb.ControlValueSetAsync("ServerDBGuid", LoginResult.ServiceVersion.ServerDBGuid);
                        }
                        else if (g != LoginResult.ServiceVersion.ServerDBGuid)
                        {
                            NeedNewDB = true;
                        }
                        else
                        {
                            await CheckForNewerICMVersionAsync(LoginResult.ServiceVersion);
                        }
                    }
                }

                ICMGlobals.g_MainWindow.BusyProgressMessage = "The organization list has been retrieved.";
                return true;
            }
            catch (MELRADEXException ex)
            {
                SPIEx = ex;
                return false;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                SPIEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, ex.Reason.ToString());
                return false;
            }
            catch (System.Exception ex)
            {
                SPIEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, ex);
                return false;
            }
            finally
            {
                ICMGlobals.g_MainWindow.GetClubListCompleted(SPIEx, ClubList, NeedNewDB);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Runs the whole sync in a fixed order: login and version check, optional closing of
        /// competitions, local backup, pruning of placings, id replacement, uploads, database sync,
        /// image cleanup, first-sync matching, and then thumbnail and image downloads followed by a
        /// purge. Any exception ends the run, sets "Synchronization terminated", returns false and
        /// is reported through the completion event.
        /// </summary>
        internal async Task<bool> SyncDatabaseWithServerAsync(DateTime MinCompDateFull, DateTime MaxCompDateFull, DateTime MinCompDateThumb, DateTime MaxCompDateThumb, DateTime LocalImagePurgeDate, bool CloseComps)
        {
            int RoutineIdx = 0;
            MELRADEXException SPIEx = null;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + $".{nameof(SyncDatabaseWithServerAsync)} ClubId={ICMGlobals.g_ClubId}");

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You must connect to the Internet before you can synchronize with your website. ");
                    return false;
                }

                // The date arguments are stored in fields before any step runs, because the
                // upload, download and purge methods read them from there.
                m_MinCompDateFull = MinCompDateFull;
                m_MaxCompDateFull = MaxCompDateFull;
                m_MinCompDateThumb = MinCompDateThumb;
                m_MaxCompDateThumb = MaxCompDateThumb;
                m_LocalImagePurgeDate = LocalImagePurgeDate;

                // Per-run counters are reset here. m_NumCompsClosed and m_NumUpdatesToUpload are
                // not reset here; they are set later in the run.
                m_TotalBytesSent = 0;
                m_TotalBytesReceived = 0;
                DownloadChangesApplied = 0;
                m_NumFilesDownloaded = 0;
                m_NumFilesUploaded = 0;
                m_NumThumbnailsDownloaded = 0;
                m_NumThumbnailsUploaded = 0;
                m_NumFilesToDownload = 0;
                m_NumFilesToUpload = 0;
                m_NumThumbnailsToDownload = 0;
                m_NumThumbnailsToUpload = 0;
                m_CloseComps = CloseComps;

                ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Visible;
                ICMGlobals.g_MainWindow.BusyProgressMessage = "Connecting to the service...";
                ICMGlobals.GarbageCollect();

                using (APIClient cAPIClient = new APIClient())
                {
                    LoginResponse LoginResponse = await cAPIClient.LoginAsync(m_LoginName, m_Password);
                    // If a newer ICM version is reported, the ApplicationException thrown here is
                    // caught by the general handler below, so the sync stops before any local data
                    // is changed.
                    if (await CheckForNewerICMVersionAsync(LoginResponse.ServiceVersion))
                    {
                        throw new ApplicationException("Canceling synchronization so you can upgrade the ICM program. ");
                    }

                    if (m_CloseComps)
                    {
                        // CompDate is the last second of the local day, expressed in UTC. For
                        // example, with a local offset of UTC-5, the next local midnight is 05:00
                        // UTC and CompDate becomes 04:59:59 UTC.
                        DateTime TimeDateTime = DateTime.Today;
                        TimeDateTime = TimeDateTime.AddDays(1);
                        TimeDateTime = TimeDateTime.ToUniversalTime();

                        DateTime CompDate = TimeDateTime.AddSeconds(-1);
                        m_NumCompsClosed = await cAPIClient.CloseCompsAsync(CompDate);
                    }

                    // The local database is copied before the delete below and before the server
                    // changes are applied.
                    UpdateProgressMessage("Backing up local database ");
                    ICMGlobals.SaveDBCopy();

                    using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                        // Deletes this organization's ImagesInCompetition rows whose Place is at
                        // or above NotPlaced. Placeholder {0} is the NotPlaced value and {1} is
                        // the organization id.
                        await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
                            "delete from ImagesInCompetition as iic where iic.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={1}) and iic.Place>={0}",
                            Convert.ToInt32(VPEnums.CompetitionPlaces.NotPlaced), ICMGlobals.g_ClubId);
                    }

                    await ReplaceTempIdsAsync(cAPIClient);

                    // The cancel control is collapsed before each phase. SyncDatabaseAsync makes
                    // it visible again in its finally block, which is why it is collapsed again
                    // after that call.
                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;
                    DateTime ClientCheckpoint;
                    // ClientCheckpoint keeps the DBDateZero default until SyncDatabaseAsync stores
                    // a checkpoint. On a first sync the uploads are skipped and
                    // MatchLocalImagesToServerAsync runs after the database sync.
                    ClientCheckpoint = await ICMGlobals.g_cICMDb.ControlValueGetAsync($"ClientCheckpoint-{ICMGlobals.g_ClubId}", MELRADEXBase.DBDateZero);
                    if (ClientCheckpoint > MELRADEXBase.DBDateZero)
                    {
                        await UploadThumbnailsAsync();
                        await UploadFilesAsync();
                    }

                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;
                    await SyncDatabaseAsync(cAPIClient);
                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;
                    await DeleteObsoleteImagesAsync();

                    // only match if this is the first sync (that client has performed)
                    if (ClientCheckpoint == MELRADEXBase.DBDateZero)
                    {
                        await MatchLocalImagesToServerAsync();
                    }

                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;
                    // The thumbnail response decides both downloads: ThumbsToDownload feeds the
                    // thumbnail step, and CompIdsToProcessForImages feeds the full-image step.
                    ThumbsResponse ThumbsResponse = await IdentifyThumbsToDownloadAsync();

                    // The path is built by plain string concatenation, so DataRootFolder has to
                    // end with a path separator. The folder is created if it is missing, before
                    // either download writes to it.
                    string TempFolder = ICMdb.DataRootFolder + @"Images\";
                    if (!Directory.Exists(TempFolder))
                    {
                        Directory.CreateDirectory(TempFolder);
                    }

                    await DownloadThumbnailsAsync(ThumbsResponse.ThumbsToDownload, TempFolder);
                    await DownloadImagesAsync(ThumbsResponse.CompIdsToProcessForImages, TempFolder);
                    // Old files are purged only after both downloads have finished.
                    PurgeOldFiles();

                    ICMGlobals.GarbageCollect();
                    ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Visible;
                    UpdateProgressMessage("Synchronization is complete. ");
                }

                return true;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                SPIEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, ex.Reason.ToString());
                UpdateProgressMessage("Synchronization terminated. ");
                return false;
            }
            catch (MELRADEXException ex)
            {
                SPIEx = ex;
                UpdateProgressMessage("Synchronization terminated. ");
                return false;
            }
            catch (System.Exception ex)
            {
                SPIEx = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, ex);
                UpdateProgressMessage("Synchronization terminated. ");
                return false;
            }
            finally
            {
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                // The routine is exited before the event is raised. The event also fires with a
                // null exception after the no-network early return, even though the method returns
                // false there.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
#pragma warning restore CS8602 // Dereference of a possibly null reference.

                if (this.SyncDatabaseWithServerCompleted != null)
                {
                    SyncDatabaseWithServerCompleted(SPIEx);
                }
            }
        }

        /// <summary>
        /// This is the main async method that syncs with the server (our Web API)
        /// </summary>
        /// <param name="cAPIClient">Our web API class.</param>
        /// <returns>True if Sync succeeds.</returns>
        private async Task<bool> SyncDatabaseAsync(APIClient cAPIClient)
        {
            // Returns true or throws. Failures are rethrown to SyncDatabaseWithServerAsync, which
            // wraps them for its completion event.
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SyncDatabaseAsync");

                string NewContextGuid;

                // Only the per-call byte counters are reset here. The totals belong to the outer
                // sync.
                m_CurBytesReceived = 0;
                m_CurBytesSent = 0;

                // The change context Guid is created once, stored, and then reused on every later
                // sync. It is regenerated only when the stored value is empty.
                m_ClientChangeContext = await ICMGlobals.g_cICMDb.ControlValueGetAsync("ClientChangeContext", m_ClientChangeContext);
                if (string.IsNullOrEmpty(m_ClientChangeContext))
                {
                    NewContextGuid = System.Guid.NewGuid().ToString();
                    m_ClientChangeContext = NewContextGuid;
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("ClientChangeContext", m_ClientChangeContext);
                }

                // As we start this, we are done with syncing the last changes from the database, so reset this event.
                // We will set it again whenever there is a change.
                ICMGlobals.g_ICMUpdateQueueHasItems.Reset();


                // Get the last ServerCheckpoint that we synced, if any.
                long PriorServerCheckpoint = 0;
                // The checkpoint key is stored per organization. A value of 0 means this
                // organization has never completed a sync, and that makes the first reply reset
                // the local data.
                PriorServerCheckpoint = await ICMGlobals.g_cICMDb.ControlValueGetAsync("ServerCheckpoint-" + ICMGlobals.g_ClubId, PriorServerCheckpoint);

                ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;
                UpdateProgressMessage("Preparing data to upload...");
                // Local updates are prepared and sent, together with the prior checkpoint, before
                // any server changes are downloaded.
                ICMUpdates UploadChanges = await PrepareUploadAsync();
                m_NumUpdatesToUpload = UploadChanges.TotalUpdateCount;

                UpdateProgressMessage("Sending updates to the server...");
                await SendUpdatesToServerAsync(cAPIClient, UploadChanges, PriorServerCheckpoint);

                UpdateProgressMessage("Server is applying updates and preparing data to download...");
                bool ProcessedFirstReply = false;
                ICMUpdates DownloadedChanges;
                // The server can send its changes over several replies. Each reply goes through
                // the full delete-then-update pass, and the loop stops only when a reply has
                // DownloadComplete set.
                do
                {
                    // Each pass handles one server reply.
                    DownloadedChanges = await cAPIClient.DownloadUpdatesToClientAsync();
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(DownloadedChanges.ToString());
                    }

                    // The local database is reset at most once per sync, on the first reply, when
                    // the server reports ServerCheckpointWasTooOld or no server checkpoint has been stored yet. A
                    // reset on a later reply would throw away rows that earlier replies already
                    // applied.
                    if (ProcessedFirstReply == false)
                    {
                        ProcessedFirstReply = true;
                        if (DownloadedChanges.Flags.HasFlag(ICMUpdates.ICMUpdates_Flags.ServerCheckpointWasTooOld) ||
                            PriorServerCheckpoint == 0)
                        {
                            await ResetDatabaseForOrganizationAsync();
                        }
                    }

                    // Deletes run with dependent tables such as ImageJudging, ImageFile and
                    // ImageInCompetition ahead of Image and Competition, and UserInClub ahead of
                    // Club and User. Updates run from Club and User outward, toward ImageJudging
                    // and AwardGranted. A new table should be placed in both lists in the same
                    // way.
                    await ApplyReviewStdCmt2DeletesAsync(DownloadedChanges);

                    await ApplyShowStyleDeletesAsync(DownloadedChanges);
                    await ApplyExportDefnDeletesAsync(DownloadedChanges);

                    await ApplyImageJudgingDeletesAsync(DownloadedChanges);
                    await ApplyImageReviewDeletesAsync(DownloadedChanges);
                    await ApplyImageFileDeletesAsync(DownloadedChanges);
                    await ApplyImageSeqDeletesAsync(DownloadedChanges);
                    await ApplyImageDeletesAsync(DownloadedChanges);

                    await ApplyCompAwardSetDeletesAsync(DownloadedChanges);
                    await ApplyAwardGrantedDeletesAsync(DownloadedChanges);
                    await ApplyAwardDeletesAsync(DownloadedChanges);
                    await ApplyCompTypeAwardSetDeletesAsync(DownloadedChanges);
                    await ApplyAwardSetDeletesAsync(DownloadedChanges);

                    await ApplyCompetitionJudgeDeletesAsync(DownloadedChanges);
                    await ApplyImageInCompetitionDeletesAsync(DownloadedChanges);
                    await ApplyCompetitionDeletesAsync(DownloadedChanges);
                    await ApplyCompetitionGroupDeletesAsync(DownloadedChanges);
                    await ApplyUserCompetitionLevelDeletesAsync(DownloadedChanges);
                    await ApplyCompetitionLevelDeletesAsync(DownloadedChanges);
                    await ApplyCompetitionTypeDeletesAsync(DownloadedChanges);
                    await ApplyClubInRegionDeletesAsync(DownloadedChanges);
                    await ApplyCompClubDeletesAsync(DownloadedChanges);
                    await ApplyUserInClubDeletesAsync(DownloadedChanges);
                    await ApplyClubDeletesAsync(DownloadedChanges);
                    await ApplyUserDeletesAsync(DownloadedChanges);

                    await ApplyReviewStdCmt2UpdatesAsync(DownloadedChanges);
                    await ApplyClubUpdatesAsync(DownloadedChanges);
                    await ApplyUserUpdatesAsync(DownloadedChanges);
                    await ApplyClubsInRegionUpdatesAsync(DownloadedChanges);
                    await ApplyUserInClubUpdatesAsync(DownloadedChanges);

                    await ApplyShowStyleUpdatesAsync(DownloadedChanges);
                    await ApplyExportDefnUpdatesAsync(DownloadedChanges);
                    await ApplyCompetitionTypeUpdatesAsync(DownloadedChanges);
                    await ApplyCompetitionLevelUpdatesAsync(DownloadedChanges);
                    await ApplyUserCompetitionLevelUpdatesAsync(DownloadedChanges);
                    await ApplyCompetitionGroupUpdatesAsync(DownloadedChanges);
                    await ApplyCompetitionUpdatesAsync(DownloadedChanges);
                    await ApplyCompClubUpdatesAsync(DownloadedChanges);
                    await ApplyAwardSetUpdatesAsync(DownloadedChanges);
                    await ApplyAwardUpdatesAsync(DownloadedChanges);
                    await ApplyCompTypeAwardSetUpdatesAsync(DownloadedChanges);
                    await ApplyCompAwardSetUpdatesAsync(DownloadedChanges);
                    await ApplyCompetitionJudgeUpdatesAsync(DownloadedChanges);
                    await ApplyImageUpdatesAsync(DownloadedChanges);
                    await ApplyImageSeqUpdatesAsync(DownloadedChanges);
                    await ApplyImageFileUpdatesAsync(DownloadedChanges);
                    await ApplyImageInCompetitionUpdatesAsync(DownloadedChanges);
                    await ApplyImageReviewUpdatesAsync(DownloadedChanges);
                    await ApplyImageJudgingUpdatesAsync(DownloadedChanges);
                    await ApplyAwardGrantedUpdatesAsync(DownloadedChanges);
                }
                while (!DownloadedChanges.Flags.HasFlag(ICMUpdates.ICMUpdates_Flags.DownloadComplete));

                // Checkpoints are read from the last reply only. They are stored only when it
                // carries a positive NewServerCheckpoint, and storing ClientCheckpoint here is
                // what turns on the uploads in the next sync.
                if (DownloadedChanges.NewServerCheckpoint > 0)
                {
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("ServerCheckpoint-" + ICMGlobals.g_ClubId, DownloadedChanges.NewServerCheckpoint);
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("ClientCheckpoint-" + ICMGlobals.g_ClubId, System.DateTime.UtcNow);
                }

                // Remove local club that we don't have access to 
                using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
                    // Selects local clubs that have bit 0x200 set in Flags. For example, Flags
                    // 0x201 matches and 0x001 does not.
                    List<LocalClub> LocalClubsToRemove = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            return await EntitiesContext.LocalClubs.AsNoTracking().Where(c => (c.Flags & 0x200) == 0x200).ToListAsync();
                        }, "ClubsToRemove");
                    foreach (LocalClub LocalClub in LocalClubsToRemove)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing obsolete Local ClubId={LocalClub.ClubId}");
                        }

                        EntitiesContext.LocalClubs.Remove(LocalClub);
                    }

                    // Remove local comps that we don't have access to 
                    List<LocalCompetition> LocalCompsToRemove = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            return (from lc in EntitiesContext.LocalCompetitions.AsNoTracking()
                                    join c in EntitiesContext.Competitions.AsNoTracking() on lc.CompetitionId equals c.CompetitionId
                                    join cic in EntitiesContext.ClubsInRegions.AsNoTracking() on c.ClubId equals cic.ClubId
                                    where cic.RegionId == ICMGlobals.g_ClubId
                                    select lc)
                                    .Except (
                                    from lc in EntitiesContext.LocalCompetitions.AsNoTracking()
                                        join cc in EntitiesContext.CompClubs.AsNoTracking() on lc.CompetitionId equals cc.CompetitionId
                                    where cc.ClubId == ICMGlobals.g_ClubId
                                    select lc).ToList();
                        }, "CompsToRemove");
                    foreach (LocalCompetition LocalComp in LocalCompsToRemove)
                    {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing obsolete Local CompetitionId={LocalComp.CompetitionId}");
                        }

                        EntitiesContext.LocalCompetitions.Remove(LocalComp);
                    }

                    // The removals are saved before the query below, so its Any check no longer
                    // sees the deleted rows. A removed competition that still matches the region
                    // join is therefore added back with default settings.
                    int LocalChangesSaved = await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    if (LocalChangesSaved > 0 && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{LocalChangesSaved:n0} updates saved. ");
                    }

                    // Union drops only rows that are equal in both CompetitionId and AlterDate. A
                    // competition that appears in both halves with different AlterDate values
                    // comes through twice.
                    var CompsToAdd = await EntityHelper.ExecuteLinqQueryAsync(async () =>
                        {
                            // Only competitions that have no local competition row yet are added.
                            return await (from c in EntitiesContext.Competitions.AsNoTracking()
                                          join cic in EntitiesContext.ClubsInRegions.AsNoTracking() on c.ClubId equals cic.ClubId
                                          where cic.RegionId == ICMGlobals.g_ClubId
                                                && !EntitiesContext.LocalCompetitions.Any(lc => lc.CompetitionId == c.CompetitionId)
                                          select new { c.CompetitionId, c.AlterDate })
                                            .Union
                                            (from cc in EntitiesContext.CompClubs.AsNoTracking()
                                             where cc.ClubId == ICMGlobals.g_ClubId
                                                   && !EntitiesContext.LocalCompetitions.Any(lc => lc.CompetitionId == cc.CompetitionId)
                                             select new { cc.CompetitionId, cc.AlterDate }).ToListAsync();
                        }, "CompsToAdd");
                    foreach (var Comp in CompsToAdd)
                    {
                        // Each new local competition starts with no flags, no combined judge or
                        // show levels, empty level lists, and the AutoFull local image option.
                        LocalCompetition NewLocalComp = new LocalCompetition
                        {
                            AlterDate = Comp.AlterDate, 
                            CompetitionId = Comp.CompetitionId,
                            Flags = 0,
                            JudgeCombineLevels = false,
                            JudgeLevelIds = "",
                            LocalImagesOption = (int)ICMGlobals.Comp_LocalImagesOption.AutoFull,
                            ShowCombineLevels = false,
                            ShowLevelIds = "",
                        };

                        EntitiesContext.LocalCompetitions.Add(NewLocalComp);
                    }

                    // This second save commits the new local competitions. Its count is logged
                    // only when it is above zero.
                    int NewLocalCompsAdded = await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
                    if (NewLocalCompsAdded > 0 && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{NewLocalCompsAdded:n0} updates saved. ");
                    }
                }

                // Reached only after both saves succeed. An exception above skips this call.
                DiscardTempFolder();
                return true;
            }
            catch (NullReferenceException ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw new MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0,
                    "Your connection to the server was lost, perhaps because an operation took longer than expected. Please try again. ");
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                // The cancel control is made visible on every exit, which is why the caller
                // collapses it again after this method returns.
                ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Visible;
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        #endregion
    }
}

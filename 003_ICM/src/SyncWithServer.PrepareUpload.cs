/*
 * Collects the client rows changed or deleted since the client's last checkpoint into one
 * ICMUpdates object for upload to the server. PrepareUploadAsync reads the per-club checkpoint and
 * holds a SQLite connection open. It then awaits the per-table preparers one after another in a
 * fixed order, and each one writes its own properties of the shared object. Each preparer opens
 * its own context wrapper and fetches the rows changed after the checkpoint, plus the deletes for
 * most tables, through EntityHelper.ExecuteLinqQueryAsync. It copies each model entity field by
 * field into the matching VPAPIMessagesLib type and, in its finally block, turns empty lists into
 * null. Every method here brackets its work with MELRADEXEnter and MELRADEXExit and rethrows after
 * attaching error details, so a user cancel or a failure reaches the caller as an exception rather
 * than as a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Text.Json;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using WelviRo;

using GalbeTec;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using LorsaVik;
using LandaRia;
using VPAPIMessagesLib;
using VPEnumsLib;
using System.Data.Common;
using LorsaVik.Models;


namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        /// <summary>
        /// Builds the set of client updates made since the last client checkpoint.
        /// 
        /// The PrepareClient...Async() methods only read from the database; they must not save the database context,
        /// even if it innocently updates something, so that no changes are missed between syncs.
        /// All table results are added to the supplied ICMUpdates object.
        /// </summary>
        private async Task<ICMUpdates> PrepareUploadAsync()
        {
            // RoutineIdx starts at 0 so that the finally block can always call MELRADEXExit, even if
            // MELRADEXEnter throws before it assigns a value.
            int RoutineIdx = 0;
            // Response is the single accumulator passed to every preparer. Each preparer in this
            // file assigns only its own table's properties, so a later call never overwrites what
            // an earlier call stored.
            ICMUpdates? Response = new ICMUpdates();
            try
            {
                // The index returned here is kept in RoutineIdx so that the finally block can hand
                // the same value back to MELRADEXExit.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareUploadAsync");
                DateTime ClientCheckpoint = MELRADEXBase.DBDateZero;

                // The control value key joins a fixed prefix with the club id, so each club keeps
                // its own checkpoint; for club 7 the key is "ClientCheckpoint-7". DBDateZero is
                // passed as the fallback value, which is what the next line tests for.
                ClientCheckpoint = await ICMGlobals.g_cICMDb.ControlValueGetAsync("ClientCheckpoint-" + (ICMGlobals.g_ClubId.ToString()), ClientCheckpoint);

                // On this path no preparer runs, and the freshly constructed Response goes back to
                // the caller without any table lists set by this code.
                if (ClientCheckpoint == MELRADEXBase.DBDateZero) return Response;        // Special case if database does not even exist on the client yet.

                    // Some of EF Performance is related to creating a real connection to the database. We can speed this up the first time dramatically,
                    // if we have a real connection already open and holding the connection.

                using (SqliteConnection DBConnection = new SqliteConnection(ICMdb.DBProviderConnectionString))
                {
                    DBConnection.Open();                    // We need a real connection to the engine, but only the engine.
                    // DBConnection is not passed to the preparers; each one creates its own
                    // context wrapper. The calls are awaited strictly in sequence, and their bool
                    // results are discarded because failures arrive as exceptions instead.
                    await PrepareClientCompetitionsAsync(Response, ClientCheckpoint);
                    await PrepareClientCompetitionJudgesAsync(Response, ClientCheckpoint);
                    await PrepareClientAwardsGrantedAsync(Response, ClientCheckpoint);
                    // Competitions, judges, awards and image files are all gathered before the
                    // first cancel check, so a cancel requested while they run is only noticed
                    // once all four have finished.
                    await PrepareClientImageFilesAsync(Response, ClientCheckpoint);

                    // Check if the user cancelled and would rather not wait for the remaining file uploads to complete.
                    if (ICMGlobals.g_BusyCancelRequested)
                    {
                        // throw cancel exeption to come out the bottom gracefully.
                        throw new MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ");
                    }


                    // Want to get the judging images, too
                    await PrepareClientImageJudgingsAsync(Response, ClientCheckpoint);
                    // Judging rows are gathered before the image rows. Both go into separate
                    // properties of Response, so this order does not change what either list
                    // contains.
                    await PrepareClientImagesAsync(Response, ClientCheckpoint);
                    // Second chance for the cancel check
                    if (ICMGlobals.g_BusyCancelRequested)
                    {
                        // After this check, the remaining four preparers run without any further
                        // test of the cancel flag until the connection block has closed.
                        throw new MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ");
                    }

                    // Sequences, competition entries, show styles and export definitions are
                    // gathered last, inside the same open connection as the earlier tables.
                    await PrepareClientImageSequencesAsync(Response, ClientCheckpoint);
                    await PrepareClientImagesInCompetitionAsync(Response, ClientCheckpoint);
                    await PrepareClientShowStylesAsync(Response, ClientCheckpoint);
                    await PrepareClientExportDefnsAsync(Response, ClientCheckpoint);
                }               // The whole purpose of delimiting this brace early is to close a database connection.

                // This third check catches a cancel requested during the last four preparers.
                // Because it throws, all the rows gathered so far are dropped and the caller
                // receives no Response.
                if (ICMGlobals.g_BusyCancelRequested)
                {
                    // throw cancel exeption to come out the bottom gracefully.
                    throw new MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. ");
                }

                // Response is returned only when every preparer completed and no cancel was seen
                // at any of the three checks.
                return Response;
            }
            catch (Exception e)             // The caller should catch, report, and act on this.
            {
                // The error details are attached and the same exception is rethrown. A user cancel
                // arrives here as an MELRADEXException and goes to the caller like any other failure,
                // so no partial Response is ever returned.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                // A bare throw rethrows the same exception object with its original stack trace,
                // so the caller sees where the failure actually happened.
                throw;
            }
            finally
            {
                // MELRADEXExit runs on every path, including a cancel, with the index returned by
                // MELRADEXEnter.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }

        }


        /// <summary>
        /// Prepares upload of new AwardsGranted to the server. The server will add the award to the image in the server database as needed.
        /// 
        /// CAUTION: PRIOR to implementing the manual award tool in Judging on 11/9/2022, the approach here was not to send an AwardsGranted
        /// in the Upload Request since:
        /// 
        /// (a) The list of rules can be lengthy and will resend on each upload containing the images.
        /// (b) The server can compute these on its own faster than the bandwidth to send the AwardsGranted
        ///     over the web.
        /// 
        /// HOWEVER, this assumption was wrong and the AwardEngine is very slow due to the excess database channel overheads for
        /// often unneeded records. Since adding the manual awards, all awards must be sent explicitly within the AwardsGranted
        /// table - both API and calculated types.
        /// </summary>
        private async Task<bool> PrepareClientAwardsGrantedAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckpoint)
        {
            // As in PrepareUploadAsync, the zero default lets the finally block call MELRADEXExit
            // even if MELRADEXEnter throws.
            int RoutineIdx = 0;
            try
            {
                // The routine name passed here labels this preparer, and the returned index is
                // handed back to MELRADEXExit in the finally block.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientAwardsGrantedAsync");
                // The wrapper is disposed at the end of the using block, after both queries have
                // run and the update list is filled. It is only read from here, in keeping with
                // the rule that preparers never save the context.
                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list is stored exactly as the query returns it, with no
                    // conversion, and holds whatever AwardsGrantedDeletesGetAsync finds after the
                    // checkpoint.
                    UpdatesFromClient.AwardGrantedDeletes =
                    await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.AwardsGrantedDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckpoint), "AwardGrantedDeletes");

                    // The list is created before the loop, so it exists with a Count of zero even
                    // when the query returns no rows. The finally block depends on that Count.
                    UpdatesFromClient.AwardGrantedUpdates = new List<VPAPIMessagesLib.AwardsGranted>();
                    // Model and message types share the name AwardsGranted, so both are fully
                    // qualified. The query runs once, and each returned row is copied into a new
                    // message object.
                    foreach (LorsaVik.Models.AwardsGranted AwardGrantedInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.AwardsGrantedUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckpoint), "AwardGrantedUpdates"))
                    {
                        // The message carries both ids (award, club, competition, image, user) and
                        // display text such as ClubName, CompetitionTitle and ImageTitle, so the
                        // receiver gets the names without looking them up from the ids.
                        VPAPIMessagesLib.AwardsGranted Award = new VPAPIMessagesLib.AwardsGranted()
                        {
                            AwardGrantedId = AwardGrantedInfo.AwardGrantedId,
                            AlterDate = AwardGrantedInfo.AlterDate,
                            AlterUser = AwardGrantedInfo.AlterUser,
                            AwardId = AwardGrantedInfo.AwardId,
                            ClubId = AwardGrantedInfo.ClubId,
                            CompetitionId = AwardGrantedInfo.CompetitionId,
                            ImageId = AwardGrantedInfo.ImageId,
                            Score = AwardGrantedInfo.Score,
                            AwardName = AwardGrantedInfo.AwardName,
                            AwardNumeric = AwardGrantedInfo.AwardNumeric,
                            AwardShortName = AwardGrantedInfo.AwardShortName,
                            ClubName = AwardGrantedInfo.ClubName,
                            CompetitionTitle = AwardGrantedInfo.CompetitionTitle,
                            CompLevelId = AwardGrantedInfo.CompLevelId,
                            CompLevelName = AwardGrantedInfo.CompLevelName,
                            DateAwarded = AwardGrantedInfo.DateAwarded,
                            Flags = AwardGrantedInfo.Flags,
                            ImageOwnerName = AwardGrantedInfo.ImageOwnerName,
                            ImageTitle = AwardGrantedInfo.ImageTitle,
                            UserId = AwardGrantedInfo.UserId
                        };
                        // Rows are added in the order the query returns them; no sorting or
                        // duplicate check is applied here.
                        UpdatesFromClient.AwardGrantedUpdates.Add(Award);
                    }
                }

                // True is the only value this method returns; any failure leaves through the catch
                // block as an exception instead.
                return true;

            }
            catch (Exception e)
            {
                // Error details are attached before the rethrow, matching every other preparer in
                // this file.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                // Empty lists are replaced with null. For example, with no award deletes and three
                // award updates since the checkpoint, AwardGrantedDeletes becomes null and
                // AwardGrantedUpdates keeps its three entries.
                if (UpdatesFromClient.AwardGrantedDeletes.Count == 0) UpdatesFromClient.AwardGrantedDeletes = null;
                if (UpdatesFromClient.AwardGrantedUpdates.Count == 0) UpdatesFromClient.AwardGrantedUpdates = null;

                // MELRADEXExit runs on success and on failure alike, with the index from
                // MELRADEXEnter.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }

        }




        /// <summary>
        /// Gathers the image file rows deleted and changed since the checkpoint into
        /// ImageFileDeletes and ImageFileUpdates on the shared Response, following the same query,
        /// copy and null-if-empty pattern as the awards preparer.
        /// </summary>
        private async Task<bool> PrepareClientImageFilesAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                // Same enter/exit bracketing as the other preparers, under this routine's own
                // name.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientImageFilesAsync");
                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list is assigned straight from the query result, with no copying
                    // step.
                    UpdatesFromClient.ImageFileDeletes = await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImageFilesDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageFileDeletes");
                    UpdatesFromClient.ImageFileUpdates = new List<VPAPIMessagesLib.ImageFile>();
                    // Each file row is copied into a new message object. Because the list was
                    // created on the line above, an empty result still leaves a list with a Count
                    // of zero.
                    foreach (LorsaVik.Models.ImageFile ImageFileInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImageFilesUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageFileUpdates"))
                    {
                        // The copy carries the file's identity and owner, its pixel size and
                        // format, its size in K, its active and primary flags, and its file and
                        // purge dates.
                        VPAPIMessagesLib.ImageFile ImagFile = new VPAPIMessagesLib.ImageFile()
                        {
                            AlterDate = ImageFileInfo.AlterDate,
                            AlterUser = ImageFileInfo.AlterUser,
                            ImageId = ImageFileInfo.ImageId,
                            FileDate = ImageFileInfo.FileDate,
                            Flags = ImageFileInfo.Flags,
                            FileExists = ImageFileInfo.FileExists,
                            FileId = ImageFileInfo.FileId,
                            FileSuffix = ImageFileInfo.FileSuffix,
                            ImageSizeK = ImageFileInfo.ImageSizeK,
                            ImageSizeType = ImageFileInfo.ImageSizeType,
                            IsActive = ImageFileInfo.IsActive,
                            IsPrimary = ImageFileInfo.IsPrimary,
                            OwnerId = ImageFileInfo.OwnerId,
                            PixelFormat = ImageFileInfo.PixelFormat,
                            PixelHeight = ImageFileInfo.PixelHeight,
                            PixelWidth = ImageFileInfo.PixelWidth,
                            PurgeDate = ImageFileInfo.PurgeDate
                        };
                        // Each copied file is appended in query order.
                        UpdatesFromClient.ImageFileUpdates.Add(ImagFile);
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                // Details are attached before the rethrow, so this preparer's failures are
                // reported the same way as the others'.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e, "", "");
                throw;
            }
            finally
            {
                // Empty lists become null here. A table with no changes since the checkpoint is
                // therefore left as null on Response rather than as an empty list.
                if (UpdatesFromClient.ImageFileDeletes.Count == 0) UpdatesFromClient.ImageFileDeletes = null;
                if (UpdatesFromClient.ImageFileUpdates.Count == 0) UpdatesFromClient.ImageFileUpdates = null;

                // Exit runs last, after the lists have been nulled.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }


        /// <summary>
        /// Gathers the judging rows deleted and changed since the checkpoint. PrepareUploadAsync
        /// calls it just before the image rows are gathered.
        /// </summary>
        private async Task<bool> PrepareClientImageJudgingsAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckpoint)
        {
            int RoutineIdx = 0;
            try
            {
                // Same bracketing as the other preparers, under this routine's own name.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientImageJudgingsAsync");
                UpdatesFromClient.ImageJudgingDeletes = new List<Guid>();

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list becomes whatever ImageJudgingDeletesGetAsync returns for the
                    // checkpoint.
                    UpdatesFromClient.ImageJudgingDeletes = await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImageJudgingDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckpoint), "ImageJudgingDeletes");

                    UpdatesFromClient.ImageJudgingUpdates = new List<VPAPIMessagesLib.ImageJudging>();
                    // Each judging row is copied into a new ImageJudging message, and the update
                    // list starts empty so its Count is valid in the finally block.
                    foreach (LorsaVik.Models.ImageJudging JudgingInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImageJudgingUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckpoint), "ImageJudgingUpdates"))
                    {
                        // The copy keeps the links to competition, image, judge and review, along
                        // with the score, rank, judging pass and the sequence position (SeqId,
                        // SeqImageNum).
                        VPAPIMessagesLib.ImageJudging Judging = new VPAPIMessagesLib.ImageJudging()
                        {
                            AlterDate = JudgingInfo.AlterDate,
                            AlterUser = JudgingInfo.AlterUser,
                            CompetitionId = JudgingInfo.CompetitionId,
                            ImageId = JudgingInfo.ImageId,
                            JudgeId = JudgingInfo.JudgeId,
                            Score = JudgingInfo.Score,
                            Flags = JudgingInfo.Flags,
                            ImageReviewId = JudgingInfo.ImageReviewId,
                            JudgingId = JudgingInfo.JudgingId,
                            JudgingPass = JudgingInfo.JudgingPass,
                            Rank = JudgingInfo.Rank,
                            SeqId = JudgingInfo.SeqId,
                            SeqImageNum = JudgingInfo.SeqImageNum,
                        };
                        UpdatesFromClient.ImageJudgingUpdates.Add(Judging);
                    }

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
                // As in the other preparers, empty delete and update lists become null before
                // exit.
                if (UpdatesFromClient.ImageJudgingDeletes.Count == 0) UpdatesFromClient.ImageJudgingDeletes = null;
                if (UpdatesFromClient.ImageJudgingUpdates.Count == 0) UpdatesFromClient.ImageJudgingUpdates = null;

                // Exit runs on every path with the index from MELRADEXEnter.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Gathers only image updates; no image delete list is fetched or set in this method.
        /// </summary>
        private async Task<bool> PrepareClientImagesAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                // Same bracketing as the other preparers, under this routine's own name.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientImagesAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    UpdatesFromClient.ImageUpdates = new List<VPAPIMessagesLib.Image>();
                    // The query runs once, and each Image model row is copied into a new message
                    // object.
                    foreach (LorsaVik.Models.Image ImageInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImagesUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageUpdates"))
                    {
                        // The copy includes the image hash, aspect ratio, creation and catalog
                        // dates, thumbnail size and dimensions, and the sequence fields
                        // IsSequence, NumInSequence and SeqImageId.
                        VPAPIMessagesLib.Image UpdateImage = new VPAPIMessagesLib.Image()
                        {
                            AlterDate = ImageInfo.AlterDate,
                            AlterUser = ImageInfo.AlterUser,
                            ImageId = ImageInfo.ImageId,
                            Title = ImageInfo.Title,
                            OwnerId = ImageInfo.OwnerId,
                            Flags = ImageInfo.Flags,
                            AspectRatio = ImageInfo.AspectRatio,
                            AuthorId = ImageInfo.AuthorId,
                            AuthorImageId = ImageInfo.AuthorImageId,
                            CatalogedDate = ImageInfo.CatalogedDate,
                            ImageCreationDate = ImageInfo.ImageCreationDate,
                            ImageHash = ImageInfo.ImageHash,
                            ImageType = ImageInfo.ImageType,
                            IsSequence = ImageInfo.IsSequence,
                            MetadataSummary = ImageInfo.MetadataSummary,
                            NumInSequence = ImageInfo.NumInSequence,
                            OwnerImageId = ImageInfo.OwnerImageId,
                            PrimaryFileId = ImageInfo.PrimaryFileId,
                            SeqImageId = ImageInfo.SeqImageId,
                            ThumbFileDate = ImageInfo.ThumbFileDate,
                            ThumbSizeK = ImageInfo.ThumbSizeK,
                            UsedAsDigital = ImageInfo.UsedAsDigital,
                            UsedAsPrint = ImageInfo.UsedAsPrint,
                            Wildlife = ImageInfo.Wildlife,
                            ThumbHeight = ImageInfo.ThumbHeight,
                            ThumbWidth = ImageInfo.ThumbWidth
                        };
                        // Each copied image is appended in query order.
                        UpdatesFromClient.ImageUpdates.Add(UpdateImage);
                    }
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
                // Only the update list exists for this table, so it is the only one nulled when
                // empty.
                if (UpdatesFromClient.ImageUpdates.Count == 0) UpdatesFromClient.ImageUpdates = null;

                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Gathers only image sequence updates, with no delete list, into ImageSeqUpdates on the
        /// shared Response.
        /// </summary>
        private async Task<bool> PrepareClientImageSequencesAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientImageSequencesAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    UpdatesFromClient.ImageSeqUpdates = new List<VPAPIMessagesLib.ImageSeq>();
                    // Each ImageSeq model row is copied; the list was created on the line above so
                    // that an empty result still has a Count of zero.
                    foreach (LorsaVik.Models.ImageSeq ImageSeqInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImageSeqsUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageSeqUpdates"))
                    {
                        // The copy links a sequence (ImageId) to a sub-image (SubImageId) at
                        // position SeqImageNum, along with the row's own id, flags and alter
                        // stamps.
                        VPAPIMessagesLib.ImageSeq ImageSeq = new VPAPIMessagesLib.ImageSeq()
                            {
                                AlterDate = ImageSeqInfo.AlterDate,
                                AlterUser = ImageSeqInfo.AlterUser,
                                ImageId = ImageSeqInfo.ImageId,
                                SeqImageNum = ImageSeqInfo.SeqImageNum,
                                Flags = ImageSeqInfo.Flags,
                                ImageSeqId = ImageSeqInfo.ImageSeqId,
                                SubImageId = ImageSeqInfo.SubImageId
                            };

                        UpdatesFromClient.ImageSeqUpdates.Add(ImageSeq);
                    }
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
                // With no sequence changes since the checkpoint, ImageSeqUpdates is set to null
                // before exit.
                if (UpdatesFromClient.ImageSeqUpdates.Count == 0) UpdatesFromClient.ImageSeqUpdates = null;
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Gathers the competition entry rows deleted and changed since the checkpoint into the
        /// ImageInCompetition lists on the shared Response.
        /// </summary>
        private async Task<bool> PrepareClientImagesInCompetitionAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientImagesInCompetitionAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list is taken as-is from ImagesInCompetitionDeletesGetAsync for
                    // the checkpoint.
                    UpdatesFromClient.ImageInCompetitionDeletes =
                        await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImagesInCompetitionDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageInCompetitionDeletes");

                    UpdatesFromClient.ImageInCompetitionUpdates = new List<VPAPIMessagesLib.ImagesInCompetition>();
                    // Each entry row is copied into a new ImagesInCompetition message and appended
                    // in query order.
                    foreach (LorsaVik.Models.ImagesInCompetition ImageInCompInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ImagesInCompetitionUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ImageInCompetitionUpdates"))
                    {
                        // The copy carries the entry's scoring results (Score, RealScore,
                        // ComputedRank, Rank, Place, votes), its level and sequence position, and
                        // its slide-show timing and transition settings.
                        VPAPIMessagesLib.ImagesInCompetition ImageInComp = new VPAPIMessagesLib.ImagesInCompetition()
                        {
                            AlterDate = ImageInCompInfo.AlterDate,
                            AlterUser = ImageInCompInfo.AlterUser,
                            CompetitionId = ImageInCompInfo.CompetitionId,
                            ImageId = ImageInCompInfo.ImageId,
                            Flags = ImageInCompInfo.Flags,
                            SeqId = ImageInCompInfo.SeqId,
                            SeqImageNum = ImageInCompInfo.SeqImageNum,
                            AllowSubmitToParentClub = ImageInCompInfo.AllowSubmitToParentClub,
                            CompLevelId = ImageInCompInfo.CompLevelId,
                            CompLevelSequence = ImageInCompInfo.CompLevelSequence,
                            ComputedRank = ImageInCompInfo.ComputedRank,
                            FileId = ImageInCompInfo.FileId,
                            OrigClubId = ImageInCompInfo.OrigClubId,
                            Place = ImageInCompInfo.Place,
                            Rank = ImageInCompInfo.Rank,
                            RealScore = ImageInCompInfo.RealScore,
                            Score = ImageInCompInfo.Score,
                            SeqNumImages = ImageInCompInfo.SeqNumImages,
                            Sequence = ImageInCompInfo.Sequence,
                            ShowInterval = ImageInCompInfo.ShowInterval,
                            ShowTransition = ImageInCompInfo.ShowTransition,
                            ShowTransTime = ImageInCompInfo.ShowTransTime,
                            TitleOverride = ImageInCompInfo.TitleOverride,
                            VoteCount = ImageInCompInfo.VoteCount,
                            VoteValue = ImageInCompInfo.VoteValue
                        };

                        // Entries are appended without sorting or duplicate checks.
                        UpdatesFromClient.ImageInCompetitionUpdates.Add(ImageInComp);
                    }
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
                // Empty delete and update lists become null, the same as in the other preparers.
                if (UpdatesFromClient.ImageInCompetitionDeletes.Count == 0) UpdatesFromClient.ImageInCompetitionDeletes = null;
                if (UpdatesFromClient.ImageInCompetitionUpdates.Count == 0) UpdatesFromClient.ImageInCompetitionUpdates = null;

                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Gathers the show style rows deleted and changed since the checkpoint into the ShowStyle
        /// lists on the shared Response.
        /// </summary>
        private async Task<bool> PrepareClientShowStylesAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientShowStylesAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list is assigned straight from ShowStylesDeletesGetAsync.
                    UpdatesFromClient.ShowStyleDeletes =
                        await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ShowStylesDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ShowStyleDeletes");

                    UpdatesFromClient.ShowStyleUpdates = new List<VPAPIMessagesLib.ShowStyle>();
                    // Each ShowStyle model row is copied into a new message object.
                    foreach (LorsaVik.Models.ShowStyle ShowStyleInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ShowStylesUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ShowStyleUpdates"))
                    {
                        // The copy carries the style's id, club and name, along with every
                        // display, timer, deadline, award-filter and sorting option stored on the
                        // row.
                        VPAPIMessagesLib.ShowStyle ShowStyle = new VPAPIMessagesLib.ShowStyle()
                        {
                            AlterDate = ShowStyleInfo.AlterDate,
                            AlterUser = ShowStyleInfo.AlterUser,
                            ClubId = ShowStyleInfo.ClubId,
                            ShowStyleId = ShowStyleInfo.ShowStyleId,
                            StyleName = ShowStyleInfo.StyleName,
                            AdvanceWithTimer = ShowStyleInfo.AdvanceWithTimer,
                            AwardFilter = ShowStyleInfo.AwardFilter,
                            AwardId = ShowStyleInfo.AwardId,
                            BlankDuration = ShowStyleInfo.BlankDuration,
                            CombineLevels = ShowStyleInfo.CombineLevels,
                            DeadlineTime = ShowStyleInfo.DeadlineTime,
                            DefaultInterval = ShowStyleInfo.DefaultInterval,
                            DefaultTransition = ShowStyleInfo.DefaultTransition,
                            DefaultTransTime = ShowStyleInfo.DefaultTransTime,
                            FillScreen = ShowStyleInfo.FillScreen,
                            Flags = ShowStyleInfo.Flags,
                            FloatOption1 = ShowStyleInfo.FloatOption1,
                            FloatOption2 = ShowStyleInfo.FloatOption2,
                            GroupAcceptances = ShowStyleInfo.GroupAcceptances,
                            ImageTitleDuration = ShowStyleInfo.ImageTitleDuration,
                            MinScore = ShowStyleInfo.MinScore,
                            Option1 = ShowStyleInfo.Option1,
                            Option2 = ShowStyleInfo.Option2,
                            ShowAuthors = ShowStyleInfo.ShowAuthors,
                            ShowFullScreen = ShowStyleInfo.ShowFullScreen,
                            ShowFullScreenTitles = ShowStyleInfo.ShowFullScreenTitles,
                            ShowNonWinningAuthors = ShowStyleInfo.ShowNonWinningAuthors,
                            ShowScores = ShowStyleInfo.ShowScores,
                            ShowWinners = ShowStyleInfo.ShowWinners,
                            SortOption = ShowStyleInfo.SortOption,
                            StyleDescription = ShowStyleInfo.StyleDescription,
                            StyleType = ShowStyleInfo.StyleType,
                            SubgroupTitleDuration = ShowStyleInfo.SubgroupTitleDuration,
                            UseDeadLine = ShowStyleInfo.UseDeadLine,
                            UseTimer = ShowStyleInfo.UseTimer
                        };

                        // Styles are appended in query order.
                        UpdatesFromClient.ShowStyleUpdates.Add(ShowStyle);
                    }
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
                // With no style changes since the checkpoint, both lists end up null on Response.
                if (UpdatesFromClient.ShowStyleDeletes.Count == 0) UpdatesFromClient.ShowStyleDeletes = null;
                if (UpdatesFromClient.ShowStyleUpdates.Count == 0) UpdatesFromClient.ShowStyleUpdates = null;
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Gathers the export definition rows deleted and changed since the checkpoint. It is the
        /// last preparer PrepareUploadAsync calls inside the open connection.
        /// </summary>
        private async Task<bool> PrepareClientExportDefnsAsync(ICMUpdates UpdatesFromClient, DateTime PriorClientCheckoint)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.PrepareClientExportDefnsAsync");

                using (ICMContextWrapper EntityWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    // The delete list comes directly from ExportDefnsDeletesGetAsync.
                    UpdatesFromClient.ExportDefnDeletes =
                        await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ExportDefnsDeletesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ExportDefnDeletes");

                    UpdatesFromClient.ExportDefnUpdates = new List<VPAPIMessagesLib.ExportDefn>();
                    // Each ExportDefn model row is copied into a new message object.
                    foreach (LorsaVik.Models.ExportDefn ExportDefnInfo in await EntityHelper.ExecuteLinqQueryAsync(() => ICMGlobals.g_cICMDb.ExportDefnsUpdatesGetAsync(EntityWrapper.ICMContext, PriorClientCheckoint), "ExportDefnUpdates"))
                    {
                        // The copy carries the definition's name, description, columns, folder and
                        // file name format, plus its MinScore and MaxAwardNumeric limits.
                        VPAPIMessagesLib.ExportDefn ExportDefn = new VPAPIMessagesLib.ExportDefn()
                            {
                                AlterDate = ExportDefnInfo.AlterDate,
                                AlterUser = ExportDefnInfo.AlterUser,
                                ClubId = ExportDefnInfo.ClubId,
                                ExportDefnId = ExportDefnInfo.ExportDefnId,
                                Flags = ExportDefnInfo.Flags,
                                ExportColumns = ExportDefnInfo.ExportColumns,
                                ExportDescription = ExportDefnInfo.ExportDescription,
                                ExportName = ExportDefnInfo.ExportName,
                                ExportFolder = ExportDefnInfo.ExportFolder,
                                FileNameFormat = ExportDefnInfo.FileNameFormat,
                                MaxAwardNumeric = ExportDefnInfo.MaxAwardNumeric,
                                MinScore = ExportDefnInfo.MinScore
                            };
                        // Definitions are appended in query order.
                        UpdatesFromClient.ExportDefnUpdates.Add(ExportDefn);
                    }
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
                // Empty lists become null here, as in every preparer in this file.
                if (UpdatesFromClient.ExportDefnDeletes.Count == 0) UpdatesFromClient.ExportDefnDeletes = null;
                if (UpdatesFromClient.ExportDefnUpdates.Count == 0) UpdatesFromClient.ExportDefnUpdates = null;

                // This Exit pairs with the MELRADEXEnter call at the start of this method.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }



    }
}

/*
 * Copies image-related records downloaded from the server into the local database, with one method
 * per table: image judgings, image reviews, images, image sequences and images in competitions.
 * Each method drains its list on the ICMUpdates object in batches of up to 50. For each batch it
 * opens a database context, loads the rows that already exist, overwrites their fields from the
 * server copy or adds new rows, and saves. Judgings and reviews can first delete the club's rows
 * when the matching refresh flag is set, and a first-pass field on the class stops later batches
 * from deleting again. All five methods add to the shared DownloadChangesApplied counter, post the
 * same progress message, and pair MELRADEXEnter with MELRADEXExit around their work.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelviRo;
using SPIImagingLib;
using LandaRia;
using VallaDex;
using GalbeTec;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Shell;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik.Models;
#nullable enable
namespace ICM;

internal partial class SyncWithServer : IDisposable
{

  // <<<-CODE REVIEW DONE
  private async Task<bool> ApplyImageJudgingUpdatesAsync(ICMUpdates ICMUpdates)
  {
    // A null or empty list means there is nothing to apply, so the method returns true without
    // calling MELRADEXEnter or opening a context.
    if (ICMUpdates.ImageJudgingUpdates == null|| ICMUpdates.ImageJudgingUpdates.Count == 0) {
      return true; }

    // <><><> Process the updates in batches <><><>
    int RoutineIdx = 0;
    // RoutineIdx stays 0 if MELRADEXEnter throws, so the finally block still has a value to pass
    // to MELRADEXExit.
    try {
      RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter ("SyncWithServer.ApplyImageJudgingUpdatesAsync");


      // Process in batches
      int MaxInBatch = 50;

      // The loop consumes the caller's list: each pass removes the batch it takes, so after a
      // normal return ImageJudgingUpdates is empty. For example, 120 updates are applied as
      // batches of 50, 50 and 20.
      while (ICMUpdates.ImageJudgingUpdates.Count > 0) {
        List<VPAPIMessagesLib.ImageJudging> UpdateBatch;

        //---Get next batch of updates
        if (ICMUpdates.ImageJudgingUpdates.Count < MaxInBatch) {
          // With fewer than 50 left, all of them are copied and the list is cleared, which ends
          // the loop after this batch. Exactly 50 takes the other branch, and RemoveRange leaves
          // the list empty the same way.
          UpdateBatch = new (ICMUpdates.ImageJudgingUpdates);
          ICMUpdates.ImageJudgingUpdates.Clear();
        } else {
          // The first 50 are copied into UpdateBatch and then dropped from the source list.
          // Because removal happens before the database work, a batch that fails and throws is no
          // longer in ImageJudgingUpdates.
          UpdateBatch = new (ICMUpdates.ImageJudgingUpdates.GetRange (0, MaxInBatch));
          ICMUpdates.ImageJudgingUpdates.RemoveRange (0, MaxInBatch); }

        //---For each entity in the batch
        // Get the existing entity if it exists
        // else create a new blank entity
        // Update the table with data entity
        Dictionary<Guid, LorsaVik.Models.ImageJudging> ExistingItems;
        LorsaVik.Models.ImageJudging DbItem;

        // A context wrapper is created for each batch and disposed at the end of the using block,
        // after that batch has been saved.
        using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper ()) {
          var EntitiesContext = EntitiesWrapper.ICMContext;
          // The club-wide delete runs only on the first batch that sees the RefreshImageJudgings
          // flag. Clearing ApplyImageJudgingUpdates_FirstPass before the await keeps later batches
          // from deleting rows that earlier batches have just saved.
          if (ApplyImageJudgingUpdates_FirstPass == true
            && (ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshImageJudgings) != 0) {
            // The delete removes every judging whose competition has ClubId equal to
            // ICMGlobals.g_ClubId, which fills {0}. It runs before the existing-items query, so
            // during a refresh that query finds none of the club's rows and each update is added
            // as a new row.
            ApplyImageJudgingUpdates_FirstPass = false;

            // Delete all the data for the club before processing it
            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync (EntitiesContext,
            "delete from ImageJudgings as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) ",
              ICMGlobals.g_ClubId); }

          // The batch's keys are gathered so that one query, with KeyList.Contains in the filter,
          // loads all existing rows for the batch instead of running one query per item.
          var KeyList = (from k in UpdateBatch select k.JudgingId).ToList ();
          ExistingItems = await EntityHelper.ExecuteLinqQueryAsync (() =>
              EntitiesContext.ImageJudgings.Where (a => (KeyList.Contains (a.JudgingId)))
                  .ToDictionaryAsync (x => x.JudgingId), "ExistingItems");
          foreach (var UpdateItem in UpdateBatch) {
            DbItem = null;

            // Get the DB entity if it exists
            if (ExistingItems.TryGetValue (UpdateItem.JudgingId, out DbItem) == false) {
              // No local row has this JudgingId, so a new entity is created with only its key set;
              // every other field comes from the assignments below.
              DbItem = new LorsaVik.Models.ImageJudging () {
                JudgingId = UpdateItem.JudgingId };
            }

            // Every field is overwritten from the server copy, so the local row matches the server
            // whatever it held before.
            DbItem.AlterDate = UpdateItem.AlterDate;
            DbItem.AlterUser = UpdateItem.AlterUser;
            DbItem.CompetitionId = UpdateItem.CompetitionId;
            DbItem.Flags = UpdateItem.Flags;
            DbItem.ImageId = UpdateItem.ImageId;
            DbItem.ImageReviewId = UpdateItem.ImageReviewId;
            DbItem.JudgeId = UpdateItem.JudgeId;
            DbItem.JudgingPass = UpdateItem.JudgingPass;
            DbItem.Rank = UpdateItem.Rank;
            DbItem.Score = UpdateItem.Score;
            DbItem.SeqId = UpdateItem.SeqId;
            DbItem.SeqImageNum = UpdateItem.SeqImageNum;
            // Add any new items
            if (EntitiesContext.Entry (DbItem).State == EntityState.Detached) {
              // Rows loaded by the query above are already tracked by this context, so their
              // changes are saved without Add. Only a newly created entity is Detached and needs
              // Add to be inserted.
              EntitiesContext.ImageJudgings.Add (DbItem); }
          }   // End of update records

          // Commit the batch
          await ICMGlobals.g_cICMDb.SaveChangesAsync (EntitiesContext); }
        // The counter rises only after SaveChangesAsync returns, so it counts rows from saved
        // batches. The other Apply methods here add to it as well, so it accumulates across
        // tables.
        DownloadChangesApplied += UpdateBatch.Count;
        UpdateProgressMessage ("Applying updates from server...");
      } // Loop until no updates left

      // Success always returns true. A failure never returns false; it reaches the caller as the
      // rethrown exception.
      return true;
    } catch (Exception ex) {
      // The exception is attached through MELRADEX_AssertErrAttach, and the bare throw then
      // rethrows it with its original stack trace.
      MELRADEXBaseSource.MELRADEX_AssertErrAttach (ex);
      throw; } finally {
      // Always pairs with the MELRADEXEnter call, even when the method fails partway through.
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit (RoutineIdx); }
  } // End of ApplyImageJudgingUpdatesAsync

  // <<<-CODE REVIEW DONE
  private async Task<bool> ApplyImageReviewUpdatesAsync(ICMUpdates ICMUpdates)
  {
    // A null or empty ImageReviewUpdates list does nothing and reports success, the same early
    // exit as the judging method.
    if (ICMUpdates.ImageReviewUpdates == null || ICMUpdates.ImageReviewUpdates.Count == 0) {
      return true; }

    // <><><> Process the updates in batches <><><>
    int RoutineIdx = 0;
    try {
      RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter ("SyncWithServer.ApplyImageReviewUpdatesAsync");


      // Process in batches
      int MaxInBatch = 50;

      // ImageReviewUpdates is drained 50 at a time, so 75 reviews are applied as a batch of 50
      // followed by a batch of 25.
      while (ICMUpdates.ImageReviewUpdates.Count > 0) {
        List<VPAPIMessagesLib.ImageReview> UpdateBatch;

        //---Get next batch of updates
        if (ICMUpdates.ImageReviewUpdates.Count < MaxInBatch) {
          UpdateBatch = new (ICMUpdates.ImageReviewUpdates);
          ICMUpdates.ImageReviewUpdates.Clear();
        } else {
          UpdateBatch = new (ICMUpdates.ImageReviewUpdates.GetRange (0, MaxInBatch));
          ICMUpdates.ImageReviewUpdates.RemoveRange (0, MaxInBatch); }

        //---For each entity in the batch
        // Get the existing entity if it exists
        // else create a new blank entity
        // Update the table with data entity
        Dictionary<Guid, LorsaVik.Models.ImageReview> ExistingItems;
        LorsaVik.Models.ImageReview DbItem;

        using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper ()) {
          var EntitiesContext = EntitiesWrapper.ICMContext;
          // This uses its own first-pass field and the RefreshImageReviews flag, separate from the
          // judging refresh, so a refresh of one table does not depend on the other.
          if (ApplyImageReviewUpdates_FirstPass == true
            && (ICMUpdates.Flags & ICMUpdates.ICMUpdates_Flags.RefreshImageReviews) != 0) {
            ApplyImageReviewUpdates_FirstPass = false;

            // Delete all the data for the club before processing it
            await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync (EntitiesContext,
            "delete from ImageReviews as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) ",
              ICMGlobals.g_ClubId); }

          // Reviews are matched by ImageReviewId, a Guid, in both the lookup query and the
          // dictionary.
          var KeyList = (from k in UpdateBatch select k.ImageReviewId).ToList ();
          ExistingItems = await EntityHelper.ExecuteLinqQueryAsync (() =>
              EntitiesContext.ImageReviews.Where (a => (KeyList.Contains (a.ImageReviewId)))
                  .ToDictionaryAsync (x => x.ImageReviewId), "ExistingItems");
          foreach (var UpdateItem in UpdateBatch) {
            DbItem = null;

            // Get the DB entity if it exists
            if (ExistingItems.TryGetValue (UpdateItem.ImageReviewId, out DbItem) == false) {
              // A review missing locally starts with only ImageReviewId set, and the copy below
              // fills in the rest.
              DbItem = new LorsaVik.Models.ImageReview () {
                ImageReviewId = UpdateItem.ImageReviewId };
            }

            DbItem.AlterDate = UpdateItem.AlterDate;
            DbItem.AlterUser = UpdateItem.AlterUser;
            DbItem.AudioFile = UpdateItem.AudioFile;
            DbItem.Colors = UpdateItem.Colors;
            // Text fields such as Comment, SliderText and StdCmtText are copied exactly as
            // received, with no substitution for null, unlike TitleOverride in the competition
            // method.
            DbItem.Comment = UpdateItem.Comment;
            DbItem.CommentFile = UpdateItem.CommentFile;
            DbItem.CompetitionId = UpdateItem.CompetitionId;
            DbItem.Composition = UpdateItem.Composition;
            DbItem.CropHeight = UpdateItem.CropHeight;
            DbItem.CropLeft = UpdateItem.CropLeft;
            DbItem.CropTop = UpdateItem.CropTop;
            DbItem.CropWidth = UpdateItem.CropWidth;
            DbItem.Expiration = UpdateItem.Expiration;
            DbItem.Flags = UpdateItem.Flags;
            DbItem.ImageFile = UpdateItem.ImageFile;
            DbItem.ImageId = UpdateItem.ImageId;
            DbItem.ImageOwnerId = UpdateItem.ImageOwnerId;
            DbItem.IsMemberView = UpdateItem.IsMemberView;
            DbItem.IsPublic = UpdateItem.IsPublic;
            DbItem.Rank = UpdateItem.Rank;
            DbItem.ReviewerId = UpdateItem.ReviewerId;
            DbItem.ReviewPass = UpdateItem.ReviewPass;
            DbItem.ReviewSetId = UpdateItem.ReviewSetId;
            DbItem.Score = UpdateItem.Score;
            DbItem.SliderText = UpdateItem.SliderText;
            DbItem.Stars = UpdateItem.Stars;
            DbItem.StdCmts = UpdateItem.StdCmts;
            DbItem.StdCmtText = UpdateItem.StdCmtText;
            DbItem.Style = UpdateItem.Style;
            DbItem.SubjectInterest = UpdateItem.SubjectInterest;
            DbItem.Technique = UpdateItem.Technique;
            DbItem.Uniqueness = UpdateItem.Uniqueness;
            // Add any new items
            if (EntitiesContext.Entry (DbItem).State == EntityState.Detached) {
              // Add runs only for newly created reviews; loaded reviews are tracked and written by
              // the SaveChangesAsync that follows.
              EntitiesContext.ImageReviews.Add (DbItem); }
          }   // End of update records

          // Commit the batch
          await ICMGlobals.g_cICMDb.SaveChangesAsync (EntitiesContext); }
        // The batch size is added even when some of its items were updates rather than inserts, so
        // the counter measures applied changes, not new rows.
        DownloadChangesApplied += UpdateBatch.Count;
        UpdateProgressMessage ("Applying updates from server...");
      } // Loop until no updates left

      return true;
    } catch (Exception ex) {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach (ex);
      throw; } finally {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit (RoutineIdx); }
  } // End of ApplyImageReviewUpdatesAsync

  // <<<-CODE REVIEW DONE
  private async Task<bool> ApplyImageUpdatesAsync(ICMUpdates ICMUpdates)
  {
    // Images have no refresh flag, so this method only updates and adds rows and never deletes
    // any.
    if (ICMUpdates.ImageUpdates == null || ICMUpdates.ImageUpdates.Count == 0) {
      return true; }

    // <><><> Process the updates in batches <><><>
    int RoutineIdx = 0;
    try {
      RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter ("SyncWithServer.ApplyImageUpdatesAsync");


      // Process in batches
      int MaxInBatch = 50;

      // Images are batched like the other tables: the list is emptied 50 at a time, with the
      // remainder in the last batch.
      while (ICMUpdates.ImageUpdates.Count > 0) {
        List<VPAPIMessagesLib.Image> UpdateBatch;

        //---Get next batch of updates
        if (ICMUpdates.ImageUpdates.Count < MaxInBatch) {
          UpdateBatch = new (ICMUpdates.ImageUpdates);
          ICMUpdates.ImageUpdates.Clear();
        } else {
          UpdateBatch = new (ICMUpdates.ImageUpdates.GetRange (0, MaxInBatch));
          ICMUpdates.ImageUpdates.RemoveRange (0, MaxInBatch); }

        //---For each entity in the batch
        // Get the existing entity if it exists
        // else create a new blank entity
        // Update the table with data entity
        Dictionary<int, LorsaVik.Models.Image> ExistingItems;
        // Images use an int ImageId, so the existing-items dictionary is keyed by int rather than
        // Guid.
        LorsaVik.Models.Image DbItem;

        using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper ()) {
          var EntitiesContext = EntitiesWrapper.ICMContext;
          // One query per batch loads every local image whose ImageId appears in the batch.
          var KeyList = (from k in UpdateBatch select k.ImageId).ToList ();
          ExistingItems = await EntityHelper.ExecuteLinqQueryAsync (() =>
              EntitiesContext.Images.Where (a => (KeyList.Contains (a.ImageId)))
                  .ToDictionaryAsync (x => x.ImageId), "ExistingItems");
          foreach (var UpdateItem in UpdateBatch) {
            DbItem = null;

            // Get the DB entity if it exists
            if (ExistingItems.TryGetValue (UpdateItem.ImageId, out DbItem) == false) {
              // A new image takes the server's ImageId as given, so the local key matches the
              // server's key.
              DbItem = new LorsaVik.Models.Image () {
                ImageId = UpdateItem.ImageId };
            }

            // Thumbnail sizes, dates and the image hash are copied only as column values; no file
            // is read or written here.
            DbItem.AlterDate = UpdateItem.AlterDate;
            DbItem.AlterUser = UpdateItem.AlterUser;
            DbItem.AspectRatio = UpdateItem.AspectRatio;
            DbItem.AuthorId = UpdateItem.AuthorId;
            DbItem.AuthorImageId = UpdateItem.AuthorImageId;
            DbItem.CatalogedDate = UpdateItem.CatalogedDate;
            DbItem.Flags = UpdateItem.Flags;
            DbItem.ImageCreationDate = UpdateItem.ImageCreationDate;
            DbItem.ImageHash = UpdateItem.ImageHash;
            DbItem.ImageType = UpdateItem.ImageType;
            DbItem.IsSequence = UpdateItem.IsSequence;
            DbItem.MetadataSummary = UpdateItem.MetadataSummary;
            DbItem.NumInSequence = UpdateItem.NumInSequence;
            DbItem.OwnerId = UpdateItem.OwnerId;
            DbItem.OwnerImageId = UpdateItem.OwnerImageId;
            DbItem.PrimaryFileId = UpdateItem.PrimaryFileId;
            DbItem.SeqImageId = UpdateItem.SeqImageId;
            DbItem.ThumbFileDate = UpdateItem.ThumbFileDate;
            DbItem.ThumbSizeK = UpdateItem.ThumbSizeK;
            DbItem.ThumbWidth = UpdateItem.ThumbWidth;
            DbItem.ThumbHeight = UpdateItem.ThumbHeight;
            DbItem.Title = UpdateItem.Title;
            DbItem.UsedAsDigital = UpdateItem.UsedAsDigital;
            DbItem.UsedAsPrint = UpdateItem.UsedAsPrint;
            DbItem.Wildlife = UpdateItem.Wildlife;
            // Add any new items
            if (EntitiesContext.Entry (DbItem).State == EntityState.Detached) {
              // Only images that were not found locally are added; found ones are already tracked.
              EntitiesContext.Images.Add (DbItem); }
          }   // End of update records

          // Commit the batch
          await ICMGlobals.g_cICMDb.SaveChangesAsync (EntitiesContext); }
        // The count and progress message follow the save, so a batch that throws is neither
        // counted nor reported.
        DownloadChangesApplied += UpdateBatch.Count;
        UpdateProgressMessage ("Applying updates from server...");
      } // Loop until no updates left

      return true;
    } catch (Exception ex) {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach (ex);
      throw; } finally {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit (RoutineIdx); }
  } // End of ApplyImageUpdatesAsync

  // <<<-CODE REVIEW DONE
  private async Task<bool> ApplyImageSeqUpdatesAsync(ICMUpdates ICMUpdates)
  {
    // An empty or null ImageSeqUpdates list leaves the sequence table untouched.
    if (ICMUpdates.ImageSeqUpdates == null || ICMUpdates.ImageSeqUpdates.Count == 0) {
      return true; }

    // <><><> Process the updates in batches <><><>
    int RoutineIdx = 0;
    try {
      RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter ("SyncWithServer.ApplyImageSeqUpdatesAsync");


      // Process in batches
      int MaxInBatch = 50;

      // Sequence rows are drained from ImageSeqUpdates in batches of up to 50.
      while (ICMUpdates.ImageSeqUpdates.Count > 0) {
        List<VPAPIMessagesLib.ImageSeq> UpdateBatch;

        //---Get next batch of updates
        if (ICMUpdates.ImageSeqUpdates.Count < MaxInBatch) {
          UpdateBatch = new (ICMUpdates.ImageSeqUpdates);
          ICMUpdates.ImageSeqUpdates.Clear();
        } else {
          UpdateBatch = new (ICMUpdates.ImageSeqUpdates.GetRange (0, MaxInBatch));
          ICMUpdates.ImageSeqUpdates.RemoveRange (0, MaxInBatch); }

        //---For each entity in the batch
        // Get the existing entity if it exists
        // else create a new blank entity
        // Update the table with data entity
        Dictionary<Guid, LorsaVik.Models.ImageSeq> ExistingItems;
        LorsaVik.Models.ImageSeq DbItem;

        using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper ()) {
          var EntitiesContext = EntitiesWrapper.ICMContext;
          // Sequence rows are matched by ImageSeqId alone; ImageId and SubImageId are plain fields
          // that take no part in the lookup.
          var KeyList = (from k in UpdateBatch select k.ImageSeqId).ToList ();
          ExistingItems = await EntityHelper.ExecuteLinqQueryAsync (() =>
              EntitiesContext.ImageSeqs.Where (a => (KeyList.Contains (a.ImageSeqId)))
                  .ToDictionaryAsync (x => x.ImageSeqId), "ExistingItems");
          foreach (var UpdateItem in UpdateBatch) {
            DbItem = null;

            // Get the DB entity if it exists
            if (ExistingItems.TryGetValue (UpdateItem.ImageSeqId, out DbItem) == false) {
              // A missing sequence row is created with only its ImageSeqId, and the five
              // assignments below fill it in.
              DbItem = new LorsaVik.Models.ImageSeq () {
                ImageSeqId = UpdateItem.ImageSeqId };
            }

            // Each field is replaced from the server record, including SeqImageNum, which
            // positions the sub-image within its sequence.
            DbItem.AlterDate = UpdateItem.AlterDate;
            DbItem.AlterUser = UpdateItem.AlterUser;
            DbItem.Flags = UpdateItem.Flags;
            DbItem.SubImageId = UpdateItem.SubImageId;
            DbItem.ImageId = UpdateItem.ImageId;
            DbItem.SeqImageNum = UpdateItem.SeqImageNum;
            // Add any new items
            if (EntitiesContext.Entry (DbItem).State == EntityState.Detached) {
              // Only new sequence rows are added to the context.
              EntitiesContext.ImageSeqs.Add (DbItem); }
          }   // End of update records

          // Commit the batch
          await ICMGlobals.g_cICMDb.SaveChangesAsync (EntitiesContext); }
        // Sequence rows add to the same running total as the other tables.
        DownloadChangesApplied += UpdateBatch.Count;
        UpdateProgressMessage ("Applying updates from server...");
      } // Loop until no updates left

      return true;
    } catch (Exception ex) {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach (ex);
      throw; } finally {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit (RoutineIdx); }
  } // End of ApplyImageSeqUpdatesAsync

  // <<<-CODE REVIEW DONE
  private async Task<bool> ApplyImageInCompetitionUpdatesAsync(ICMUpdates ICMUpdates)
  {
    // A null or empty ImageInCompetitionUpdates list does nothing and reports success.
    if (ICMUpdates.ImageInCompetitionUpdates == null || ICMUpdates.ImageInCompetitionUpdates.Count == 0) {
      return true; }

    // <><><> Process the updates in batches <><><>
    int RoutineIdx = 0;
    try {
      RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter ("SyncWithServer.ApplyImageInCompetitionUpdatesAsync");


      // Process in batches
      int MaxInBatch = 50;

      // Competition entries are drained in batches of up to 50, like the other tables.
      while (ICMUpdates.ImageInCompetitionUpdates.Count > 0) {
        List<VPAPIMessagesLib.ImagesInCompetition> UpdateBatch;

        //---Get next batch of updates
        if (ICMUpdates.ImageInCompetitionUpdates.Count < MaxInBatch) {
          UpdateBatch = new (ICMUpdates.ImageInCompetitionUpdates);
          ICMUpdates.ImageInCompetitionUpdates.Clear();
        } else {
          UpdateBatch = new (ICMUpdates.ImageInCompetitionUpdates.GetRange (0, MaxInBatch));
          ICMUpdates.ImageInCompetitionUpdates.RemoveRange (0, MaxInBatch); }

        // No key list is built here. Rows are found by the pair CompetitionId and ImageId, so each
        // update runs its own query inside the loop, which costs one database round trip per item
        // rather than one per batch.
        using (var EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper ()) {
          var EntitiesContext = EntitiesWrapper.ICMContext;
          foreach (var UpdateItem in UpdateBatch) {
            // Get the DB entity if it exists
            var DbItem = await EntityHelper.ExecuteLinqQueryAsync (() =>
                EntitiesContext.ImagesInCompetitions.Where (a => a.CompetitionId == UpdateItem.CompetitionId
                     && a.ImageId == UpdateItem.ImageId).FirstOrDefaultAsync (), "DBItem");
            // If no row exists for this competition and image pair, a new entity is created
            // holding both parts of the pair.
            if (DbItem == null) {
              DbItem = new LorsaVik.Models.ImagesInCompetition () {
                CompetitionId = UpdateItem.CompetitionId,
                ImageId = UpdateItem.ImageId }; }

            DbItem.AlterDate = UpdateItem.AlterDate;
            DbItem.AlterUser = UpdateItem.AlterUser;
            DbItem.AllowSubmitToParentClub = UpdateItem.AllowSubmitToParentClub;
            DbItem.CompLevelId = UpdateItem.CompLevelId;
            DbItem.CompLevelSequence = UpdateItem.CompLevelSequence;
            DbItem.ComputedRank = UpdateItem.ComputedRank;
            DbItem.FileId = UpdateItem.FileId;
            DbItem.Flags = UpdateItem.Flags;
            // ImageId is set again to the value it already has, either from the query match or
            // from the initializer.
            DbItem.ImageId = UpdateItem.ImageId;
            DbItem.OrigClubId = UpdateItem.OrigClubId;
            DbItem.Place = UpdateItem.Place;
            DbItem.Rank = UpdateItem.Rank;
            DbItem.RealScore = UpdateItem.RealScore;
            DbItem.Score = UpdateItem.Score;
            DbItem.SeqId = UpdateItem.SeqId;
            DbItem.SeqImageNum = UpdateItem.SeqImageNum;
            DbItem.SeqNumImages = UpdateItem.SeqNumImages;
            DbItem.Sequence = UpdateItem.Sequence;
            DbItem.ShowInterval = UpdateItem.ShowInterval;
            DbItem.ShowTransition = UpdateItem.ShowTransition;
            DbItem.ShowTransTime = UpdateItem.ShowTransTime;
            // A null TitleOverride from the server is stored as an empty string, so this method
            // never writes null to that field.
            DbItem.TitleOverride = UpdateItem.TitleOverride??"";
            DbItem.VoteCount = UpdateItem.VoteCount;
            DbItem.VoteValue = UpdateItem.VoteValue;
            // Add any new items
            if (EntitiesContext.Entry (DbItem).State == EntityState.Detached) {
              // Rows found by the per-item query are tracked by this context; only newly created
              // entries are Detached and need Add.
              EntitiesContext.ImagesInCompetitions.Add (DbItem); }
          }   // End of update records

          // Commit the batch
          await ICMGlobals.g_cICMDb.SaveChangesAsync (EntitiesContext); }
        // The whole batch size is counted once its save has completed.
        DownloadChangesApplied += UpdateBatch.Count;
        UpdateProgressMessage ("Applying updates from server...");
      } // Loop until no updates left

      // As in the other methods, true is the only value returned; errors leave through the
      // rethrow.
      return true;
    } catch (Exception ex) {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach (ex);
      throw; } finally {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit (RoutineIdx); }
  } // End of ApplyImageInCompetitionUpdatesAsync
} // End of class

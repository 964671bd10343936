/*
 * Keeps the local SQLite store in step with a club's data on the server: schema upgrades and
 * periodic compaction, wiping a club's rows before a full reload, cataloguing image files already
 * on disk, and swapping locally issued negative image ids for ids from the server. The constructor
 * stores the credentials and points the API client at the configured server. Every method is
 * wrapped in MELRADEX enter/exit tracing and attaches any exception before rethrowing. They share
 * global state through ICMGlobals: the club id, the database helper g_cICMDb, the main window's
 * busy display and the cancel flag. Progress counters held by the class feed
 * UpdateProgressMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Windows;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using WelviRo;
using GalbeTec;
using LandaRia;
using static LandaRia.MELRADEXBase;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
	internal partial class SyncWithServer : IDisposable
	{
		private string m_ClientChangeContext = "";
		private string m_ConnectionDescription = "";
		private bool ApplyAwardGrantedUpdates_FirstPass = true;
		private bool ApplyImageJudgingUpdates_FirstPass = true;
		private bool ApplyImageReviewUpdates_FirstPass = true;
		private bool ApplyUserInClubUpdates_FirstPass = true;

		/// <summary>
		/// Only stores the login and password; nothing connects to the server until a sync method
		/// uses them.
		/// </summary>
		public SyncWithServer(string LoginName, string Password)
		{
			m_LoginName = LoginName;
			m_Password = Password;
			// The API client takes the server's address from ICM_API_URL; a local option sets it.
			if (!string.IsNullOrEmpty(ICMGlobals.g_LocalOptions.APIBaseAddress))
			{
				// The variable is process-wide, so every API client created afterwards in this
				// process uses the configured address. When the option is empty, whatever value
				// the environment already holds is kept.
				Environment.SetEnvironmentVariable("ICM_API_URL", ICMGlobals.g_LocalOptions.APIBaseAddress);
			}
			// Each new sync object starts with the global update-queue signal reset.
			ICMGlobals.g_ICMUpdateQueueHasItems.Reset();
		}

		/// <summary>
		/// Deletes every local row owned by g_ClubId in one transaction so a full copy can be
		/// downloaded. Child rows go before their parents: judgings and reviews before images,
		/// image files and sequences before Images, Awards before AwardSets, and
		/// ImagesInCompetition before Competitions. On failure the transaction is rolled back and
		/// the exception is rethrown. The finally block still resets the checkpoints, so the next
		/// sync asks the server for everything again even after a rollback.
		/// </summary>
		private async Task<bool> ResetDatabaseForOrganizationAsync()
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ResetDatabaseForOrganizationAsync"
						, MELRADEXBase.EnterExitTraceLevels.Medium);

				UpdateProgressMessage("Deleting database records that will be replaced from the server... ", "");
				using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
				{
					ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

					using (IDbContextTransaction Trans = EntitiesContext.Database.BeginTransaction())
					{
						try
						{
							// Tables with a ClubId column are cleared directly; tables without one
							// are matched through their parent's club.
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ReviewStdCmts2 as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ShowStyles as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ExportDefns as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from ImageJudgings as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from ImageReviews as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							// Images are found through ImagesInCompetitions rows whose OrigClubId
							// is this club. That table is only cleared further down, so these
							// three lookups must run before that delete.
							List<ImageFile> ImageFilesToDelete
									= await EntityHelper.ExecuteLinqQueryAsync(
											() => EntitiesContext.ImageFiles.Where(imgs => EntitiesContext.ImagesInCompetitions.Any(iic => iic.ImageId == imgs.ImageId && iic.OrigClubId == ICMGlobals.g_ClubId))
											.ToListAsync(), "ImageFilesToDelete");
							if (ImageFilesToDelete.Count > 0)
							{
								// Each entity batch is saved on its own so that later raw SQL in
								// the same transaction sees the rows already gone. An empty batch
								// skips the save.
								EntitiesContext.ImageFiles.RemoveRange(ImageFilesToDelete);
								await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
							}
							List<ImageSeq> ImageSeqsToDelete
									= await EntityHelper.ExecuteLinqQueryAsync(
											() => EntitiesContext.ImageSeqs.Where(imgs => EntitiesContext.ImagesInCompetitions.Any(iic => iic.ImageId == imgs.ImageId && iic.OrigClubId == ICMGlobals.g_ClubId))
											.ToListAsync(), "ImageSeqsToDelete");
							if (ImageSeqsToDelete.Count > 0)
							{
								EntitiesContext.ImageSeqs.RemoveRange(ImageSeqsToDelete);
								await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
							}
							List<Image> ImagesToDelete
									= await EntityHelper.ExecuteLinqQueryAsync(
											() => EntitiesContext.Images.Where(imgs => EntitiesContext.ImagesInCompetitions.Any(iic => iic.ImageId == imgs.ImageId && iic.OrigClubId == ICMGlobals.g_ClubId))
											.ToListAsync(), "ImagesToDelete");
							if (ImagesToDelete.Count > 0)
							{
								EntitiesContext.Images.RemoveRange(ImagesToDelete);
								await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);
							}
							// Award-set links for competitions and competition types are removed
							// before AwardSets, and AwardsGranted before Awards.
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from CompAwardSets as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from CompTypeAwardSets as d where d.CompTypeId in (Select c.CompTypeId from CompetitionTypes as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from AwardsGranted as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from Awards as d where d.AwardSetId in (Select c.AwardSetId from AwardSets as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from AwardSets as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from CompetitionJudges as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									"delete from ImagesInCompetition as d where d.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={0}) "
									, ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from Competitions as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from CompetitionGroups as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from UserCompetitionLevels as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from CompetitionLevels as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from CompetitionTypes as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							// ClubsInRegion is matched on RegionID against the club id, so it
							// clears the rows where this club is the region.
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from ClubsInRegion as d where d.RegionID={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from CompClubs as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from UsersInClubs as d where d.ClubId={0} ", ICMGlobals.g_ClubId);
							// Runs after UsersInClubs is cleared and removes every user who no
							// longer belongs to any club, including users from other clubs who
							// have no membership left.
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext, "delete from Users as d where d.UserId not in (select c.UserId from UsersInClubs as c) ");

							// A zero checkpoint for this club makes the next download start from
							// the beginning.
							await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
									string.Format("Update ControlValues Set BigIntValue=0 Where ItemName='ServerCheckpoint-{0}' ", ICMGlobals.g_ClubId));

							Trans.Commit();
						}
						catch (Exception Exc)
						{
							MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);

							// Rolling back leaves every delete above undone; the rethrow passes
							// the failure to the outer handler.
							Trans.Rollback();
							throw;
						}
					}
				}

				return true;
			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				// Runs on success and on failure. It zeroes the server checkpoint again over a
				// separate connection, outside the rolled-back transaction, and stamps the client
				// checkpoint with the current UTC time. Errors here are logged and swallowed so
				// they never hide the original exception.
				try
				{
					using (SqliteConnection DBConnection = new SqliteConnection(ICMdb.DBProviderConnectionString))
					{
						DBConnection.Open();
						using (SqliteCommand Command
								= new SqliteCommand(string.Format("Update ControlValues Set BigIntValue=0 Where ItemName='ServerCheckpoint-{0}' "
								, ICMGlobals.g_ClubId), DBConnection))
						{
							Command.ExecuteNonQuery();
						}
						// The client checkpoint is set to now, so local changes made before the
						// reset are not treated as pending uploads.
						await ICMGlobals.g_cICMDb.ControlValueSetAsync("ClientCheckpoint-" + ICMGlobals.g_ClubId.ToString(), DateTime.UtcNow);
					}
				}
				catch (Exception Exc)
				{
					MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				}
				finally
				{
					MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
				}
			}
		}

		/// <summary>
		/// Empties the Images\Temp folder by deleting it recursively and recreating it. The folder
		/// therefore exists and is empty afterwards, even if it was missing before.
		/// </summary>
		private void DiscardTempFolder()
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.DiscardTempFolder"
						, MELRADEXBase.EnterExitTraceLevels.Medium);

				// DataRootFolder is joined without a separator, so it must end with one.
				string TempFolder = ICMdb.DataRootFolder + "Images\\Temp";
				if (Directory.Exists(TempFolder))
				{
					Directory.Delete(TempFolder, true);
				}
				Directory.CreateDirectory(TempFolder);
				return; /////////////////////////////////

			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
			}
		}

		/////////////////////////////////////////////////////////////
		internal void UpdateProgressMessage(string Msg = null, string NoWrapMsg = "")
		{
			// Rebuilds the whole busy text from the current counters on each call. It does not
			// append to the text already shown, so any caller can refresh it at any time.
			StringBuilder sb = new StringBuilder(1024);

			// AppendLine ends the connection line, so the upload line below needs no leading line
			// break of its own.
			sb.AppendLine(m_ConnectionDescription);
			if (m_CloseComps)
			{
				sb.AppendFormat("{0:n0} competitions closed", m_NumCompsClosed);
				sb.Append("\r\n");
			}
			// Byte totals add the transfer in progress (m_CurBytesSent / m_CurBytesReceived) to
			// the completed total, so the figure grows during a single transfer.
			if (m_TotalBytesSent > 0)
			{
				sb.AppendFormat("{0} uploaded to server"
						, MELRADEXBase.FormatByteCount(m_TotalBytesSent + m_CurBytesSent, false, false, false));
			}
			if (m_TotalBytesReceived > 0)
			{
				sb.Append("\r\n");
				sb.AppendFormat("{0} downloaded from server"
						, MELRADEXBase.FormatByteCount(m_TotalBytesReceived + m_CurBytesReceived, false, false, false));
			}
			if (DownloadChangesApplied > 0)
			{
				sb.Append("\r\n");
				sb.AppendFormat("{0:n0} database updates have been applied from the server", DownloadChangesApplied);
			}
			if (m_NumUpdatesToUpload > 0)
			{
				sb.Append("\r\n");
				sb.AppendFormat("{0:n0} of {1:n0} database updates have been sent to the server", m_NumUpdatesUploaded, m_NumUpdatesToUpload);
			}
			// Shows "x of y" when a target count is known, otherwise just x. For example, 3
			// uploaded of 10 gives "3 of 10 thumbnails were uploaded to the server"; with the
			// target at 0 it gives "3 thumbnails were uploaded to the server". A line appears only
			// when either count is non-zero.
			if (m_NumThumbnailsUploaded + m_NumThumbnailsToUpload > 0)
			{
				sb.Append("\r\n");
				if (m_NumThumbnailsToUpload > 0)
				{
					sb.AppendFormat("{0:n0} of {1:n0} thumbnails were uploaded to the server", m_NumThumbnailsUploaded, m_NumThumbnailsToUpload);
				}
				else
				{
					sb.AppendFormat("{0:n0} thumbnails were uploaded to the server", m_NumThumbnailsUploaded);
				}
			}
			if (m_NumThumbnailsDownloaded + m_NumThumbnailsToDownload > 0)
			{
				sb.Append("\r\n");
				if (m_NumThumbnailsToDownload > 0)
				{
					sb.AppendFormat("{0:n0} of {1:n0} thumbnails were downloaded from the server", m_NumThumbnailsDownloaded, m_NumThumbnailsToDownload);
				}
				else
				{
					sb.AppendFormat("{0:n0} thumbnails were downloaded from the server", m_NumThumbnailsDownloaded);
				}
			}
			if (m_NumFilesUploaded + m_NumFilesToUpload > 0)
			{
				sb.Append("\r\n");
				if (m_NumFilesToUpload > 0)
				{
					sb.AppendFormat("{0:n0} of {1:n0} image files were uploaded to the server", m_NumFilesUploaded, m_NumFilesToUpload);
				}
				else
				{
					sb.AppendFormat("{0:n0} image files were uploaded to the server", m_NumFilesUploaded);
				}
			}
			if (m_NumFilesDownloaded + m_NumFilesToDownload > 0)
			{
				sb.Append("\r\n");
				if (m_NumFilesToDownload > 0)
				{
					sb.AppendFormat("{0:n0} of {1:n0} image files were downloaded from the server", m_NumFilesDownloaded, m_NumFilesToDownload);
				}
				else
				{
					sb.AppendFormat("{0:n0} image files were downloaded from the server", m_NumFilesDownloaded);
				}
			}
			if (!string.IsNullOrEmpty(Msg))
			{
				sb.Append("\r\n");
				sb.Append(Msg);
			}
			// Msg is appended as the last line, and NoWrapMsg goes to its own property, which the
			// window shows separately.
			ICMGlobals.g_MainWindow.BusyProgressMessage = sb.ToString();
			ICMGlobals.g_MainWindow.BusyProgressNoWrap = NoWrapMsg;

		}  //UpdateProgressMessage

		// This code added to correctly implement the disposable pattern.
		protected virtual void Dispose(bool disposing)
		{
			// Nothing is released here; the method only marks the object as disposed, so calling
			// Dispose more than once is harmless.
			if (!disposedValue)
			{
			}
			disposedValue = true;
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Hides the cancel button, because creating the database cannot be interrupted, and runs
		/// the async CreateDBAsync through MELRADEX's helper from this synchronous method.
		/// </summary>
		private void CreateNewDatabase()
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.CreateNewDatabase"
						, MELRADEXBase.EnterExitTraceLevels.Medium);

				ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Hidden;
				ICMGlobals.g_MainWindow.BusyProgressMessage = "Creating a new database...";

				MELRADEXBaseSource.cMELRADEX.ExecuteAsyncFunction(() => ICMGlobals.g_cICMDb.CreateDBAsync(), "CreateDBAsync");
				return; //////////////////////////////////////////

			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
			}
		}

		/// <summary>
		/// Brings the local database up to ExpectedDBVersion, then compacts it when 30 days have
		/// passed since the last compaction. It returns true on success; an upgrade failure is
		/// rethrown, but a compaction failure is only logged.
		/// </summary>
		internal async Task<bool> UpdateLocalTablesAsync()
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.UpdateLocalTablesAsync"
						, MELRADEXBase.EnterExitTraceLevels.Medium);

				// Progress text is set only while the main window is shown. IsVisible is read on the
				// window's thread: provisioning runs this on a worker thread.
				if (ICMGlobals.g_MainWindow.Dispatcher.Invoke(() => ICMGlobals.g_MainWindow.IsVisible))
				{
					ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Hidden;
					ICMGlobals.g_MainWindow.BusyProgressMessage = "Verifying database schema...";
				}
				int DBVersion = 0;
				// A database with no stored DBVersion reads as 0, which is below any expected
				// version, so it goes through the whole upgrade path.
				DBVersion = await ICMGlobals.g_cICMDb.ControlValueGetAsync("DBVersion", DBVersion);
				if (DBVersion < ICMGlobals.g_cICMDb.ExpectedDBVersion)
				{
					using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
					{
						ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
						await ICMGlobals.g_cICMDb.UpgradeDB_to_CurrentAsync(EntitiesContext, DBVersion);
						DBVersion = ICMGlobals.g_cICMDb.ExpectedDBVersion;
					}
				}

				///////////////////////////
				// Compact the database once every 30 days

				DateTime LastCompact = MELRADEXBase.DBDateZero;
				LastCompact = await ICMGlobals.g_cICMDb.ControlValueGetAsync("LastCompact", LastCompact);
				// LastCompact defaults to DBDateZero, so a database that was never compacted is
				// vacuumed on the first run. Otherwise, a compaction on day 1 makes the next one
				// due after day 31.
				if ((LastCompact.AddDays(30.0) < DateTime.UtcNow))
				{
					try
					{
						if (ICMGlobals.g_MainWindow.Dispatcher.Invoke(() => ICMGlobals.g_MainWindow.IsVisible))
						{
							ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Hidden;
							ICMGlobals.g_MainWindow.BusyProgressMessage = "Performing database maintenance...";
						}
						using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
						{
							ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
							// VACUUM rebuilds the SQLite file to reclaim space left by deleted
							// rows.
							ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "VACUUM; ");
						}
						// The timestamp is written only after VACUUM succeeds, so a failed
						// compaction is tried again on the next run.
						await ICMGlobals.g_cICMDb.ControlValueSetAsync("LastCompact", DateTime.UtcNow);

					}
					catch (Exception Exc)
					{
						// A compaction failure is logged but does not fail the sync.
						MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
					}
				}

				return true;
			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
			}
		}

		/// <summary>
		/// Fills Local_Images from the files found in each subfolder of the Images directory, once
		/// only: when the table already has rows the scan is skipped. When the Images directory is
		/// missing, the table is cleared instead. Rows are saved per subfolder, so a cancel or a
		/// bad file name aborts the scan but leaves the folders already saved in the table.
		/// </summary>
		private void CatalogLocalImages()
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.CatalogLocalImages"
						, MELRADEXBase.EnterExitTraceLevels.Medium);

				using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
				{
					ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

					// Guard against the Images directory not existing
					if (!Directory.Exists(ICMdb.DataRootFolder + "Images"))
					{
						// With no image directory there can be no local files, so any stale
						// catalogue rows are removed.
						ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "Delete from Local_Images");
						return; ////////////////////////////////
					}

					ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Visible;
					ICMGlobals.g_MainWindow.BusyProgressMessage = "Cataloging local images...";

					// Any existing row means the catalogue was built before; this method never
					// refreshes it.
					if (EntitiesContext.LocalImages.Select(li => li.ImageId).Count() > 0)
					{
						//Already cataloged
						return; ////////////////////////////////
					}

				}
				int NumImages = 0;
				// Only first-level subfolders are scanned; files placed directly in Images are
				// ignored.
				foreach (DirectoryInfo dirInfo in new DirectoryInfo(ICMdb.DataRootFolder + "Images").GetDirectories())
				{
					FileInfo[] Files = dirInfo.GetFiles();

					// Empty subfolders are deleted as they are found and produce no rows.
					if (Files.Count() == 0)
					{
						dirInfo.Delete();
						continue; ////////////////////
					}
					using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
					{
						ICMContext EntitiesContext = EntitiesWrapper.ICMContext;

						int ImageId = 0;
						foreach (FileInfo FileInfo in Files)
						{
							if (dirInfo.Name == "Temp")
							{
								// If we find *any* files in the temp folder here that means there must have been a crash without our normal 
								// cleanup on exit being done.  Better safe than sorry and we'll delete them all.
								DeleteFileIfExists(FileInfo.FullName);
								continue; ////////////////////
							}

							// Checked per file, so a cancel takes effect mid-folder and the rows
							// added to that folder's context are not saved.
							if (ICMGlobals.g_BusyCancelRequested)
							{
								throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0, "Synchronization cancelled by user. "
										, EventSeverity.Info, EventCategory.UserEvent, "");
							}

							ImageId = 0;
							Guid FileId = Guid.Empty;
							// A thumbnail name is the image id plus "T.jpg": for "1234T.jpg", the
							// length 9 minus 5 leaves "1234", and FileId stays Guid.Empty. A
							// non-numeric prefix makes int.Parse throw and ends the whole scan.
							if (FileInfo.Name.EndsWith("T.jpg"))
							{
								ImageId = int.Parse(FileInfo.Name.Substring(0, FileInfo.Name.Length - 5));
							}
							else
							{
								// Other files are named id, "I", then a 36-character GUID. For
								// "1234I" followed by a GUID, InstIdx is 4, giving ImageId 1234
								// and the GUID read from position 5.
								int InstIdx = FileInfo.Name.IndexOf("I");
								if (InstIdx < 0)
								{
									//skip unknown files in image folders
									continue; /////////////////////
								}
								ImageId = int.Parse(FileInfo.Name.Substring(0, InstIdx));
								// Fewer than 36 characters after the "I", or text that is not a
								// GUID, throws and stops the scan.
								FileId = new Guid(FileInfo.Name.Substring(InstIdx + 1, 36));
							}

							LocalImage liSave = new LocalImage
							{
								ImageId = ImageId,
								FileId = FileId,
								AlterDate = FileInfo.LastWriteTimeUtc
							};
							EntitiesContext.LocalImages.Add(liSave);

							NumImages++;
							// The busy text is refreshed every tenth file to limit UI updates.
							if ((NumImages % 10) == 0)
							{
								ICMGlobals.g_MainWindow.BusyProgressMessage = "Cataloging local images...\r\n"
										+ string.Format("{0} images cataloged", NumImages);
							}
						}
						if (Files.Count() > 0)
						{
							// One save per folder keeps each context small. The count is logged
							// only when logging is active.
							int records = ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);
							if ((records > 0) && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
							{
								MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0:n0} updates saved. ", records), true, true);
							}
						}
					}
				}
				return; /////////////////////
			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
			}

		}  //CatalogLocalImages - File System

		/// <summary>
		/// Swaps every negative (locally created) ImageId for a permanent id issued by the server.
		/// Each swap rewrites the referencing tables and renames the image's files in its own
		/// transaction, so swaps already committed stay in place if a later one fails.
		/// </summary>
		private async Task ReplaceTempIdsAsync(VPAPIMessagesLib.APIClient cAPIClient)
		{
			int RoutineIdx = 0;

			try
			{
				RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SyncWithServer.ReplaceTempIdsAsync", MELRADEXBase.EnterExitTraceLevels.Medium);

				List<int> TempImageIds = new List<int>();

				using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
				{
					ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
					// The ids are read into a list and that context is closed before any updates,
					// so the rewrites below never change the query being read.
					TempImageIds = await EntityHelper.ExecuteLinqQueryAsync(
							() => EntitiesContext.Images.Where(i => i.ImageId < 0).Select(i => i.ImageId).ToListAsync(), nameof(TempImageIds)
							);
					// Now that we've snap-shot the entity table we can go ahead and let it close.
				}
				if (TempImageIds.Count == 0)
				{
					return;
				}

				using (SqliteConnection DBConnection = new SqliteConnection(ICMdb.DBProviderConnectionString))
				{
					DBConnection.Open();

					if (TempImageIds.Count > 0)
					{
						// One request fetches all new ids. They are paired by position: temps [-3,
						// -1] with server ids [5001, 5002] turn -3 into 5001 and -1 into 5002. The
						// list must hold at least as many ids as were requested, or the indexing
						// below throws.
						List<int> NewImageIds = await cAPIClient.GetImageIdsAsync(TempImageIds.Count);

						for (int Idx = 0; Idx < TempImageIds.Count; Idx++)
						{
							int TempImageId = TempImageIds[Idx];
							int NewImageId = NewImageIds[Idx];

							// Log the change
							if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
							{
								MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Changing TempImageId={0} to {1}", TempImageId, NewImageId), true, true);
							}

							// Replace the ImageIds
							using (ICMContextWrapper EntitiesWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
							{
								ICMContext EntitiesContext = EntitiesWrapper.ICMContext;
								// The primary file id must be read before the Images row is
								// renumbered, because afterwards no row has the temp id.
								using (IDbContextTransaction Trans = EntitiesContext.Database.BeginTransaction())
								{
									Guid PrimaryFileId = await EntityHelper.ExecuteLinqQueryAsync(
											() => EntitiesContext.Images.Where(i => i.ImageId == TempImageId)
											.Select(i => i.PrimaryFileId).FirstOrDefaultAsync(), nameof(PrimaryFileId));

									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update Images Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImageFiles Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImageSeqs Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImageSeqs Set SubImageId={0} where SubImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update AwardsGranted Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImageJudgings Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImageReviews Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImagesInCompetition Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);
									// Sequence ids share the image id space, so SeqId and
									// SubImageId are rewritten too, along with the ImageId
									// columns.
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update ImagesInCompetition Set SeqId={0} where SeqId={1}", NewImageId, TempImageId);
									await ICMGlobals.g_cICMDb.ExecuteSqlCommandAsync(EntitiesContext,
											"Update Local_Images Set ImageId={0} where ImageId={1}", NewImageId, TempImageId);

									// Replace any existing file
									string MainImageFullPath = ICMGlobals.LocalImagePath(TempImageId, Guid.Empty);
									// Stays empty unless the Guid.Empty file was copied. The
									// cleanup below uses this to decide whether there is a copy to
									// delete.
									string NewMainFullPath = "";
									if (File.Exists(MainImageFullPath))
									{
										NewMainFullPath = ICMGlobals.LocalImagePath(NewImageId, Guid.Empty);
										string NewDir = MELRADEXBaseSource.cMELRADEX.MELRADEX_GetDirFromPath(NewMainFullPath, false);
										if (!Directory.Exists(NewDir))
										{
											Directory.CreateDirectory(NewDir);
										}
										// The Guid.Empty file is copied rather than moved, so a
										// later failure still leaves the original under the temp
										// id. The target directory is created first if needed.
										File.Copy(MainImageFullPath, NewMainFullPath, true);
									}
									if (PrimaryFileId != Guid.Empty)
									{
										string ImageFullPath = ICMGlobals.LocalImagePath(TempImageId, PrimaryFileId);
										if (File.Exists(ImageFullPath))
										{
											try
											{
												// When the move fails, the copy made above is
												// removed and the exception rethrown. The
												// transaction is then disposed without a commit,
												// which rolls back the row updates for this image.
												MELRADEXBaseSource.cMELRADEX.MoveFileWithRetry(ImageFullPath
														, ICMGlobals.LocalImagePath(NewImageId, PrimaryFileId));
											}
											catch (Exception)
											{
												// Cleanup the partially moved image - don't block the original exception
												try
												{
													if ((NewMainFullPath.Length > 0) && File.Exists(NewMainFullPath))
													{
														// Cleanup errors are only logged, so the move
														// failure is what propagates.
														File.Delete(NewMainFullPath);
													}
												}
												catch (Exception Exc)
												{
													MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
												}
												throw; //////////////////////////
											}
										}
									}

									// Don't block success on this
									try
									{
										// The old Guid.Empty file is removed only after both file
										// steps succeeded. A failure to delete it is logged and
										// the swap is still committed.
										if ((MainImageFullPath.Length > 0) && File.Exists(MainImageFullPath))
										{
											File.Delete(MainImageFullPath);
										}
									}
									catch (Exception Exc)
									{
										MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
									}

									// Committing after the file work keeps the rows and files
									// matched: every exception that escapes before this point
									// leaves the database under the temp id.
									Trans.Commit();
								}
							}
						}
					}
				}
				return; ///////////////////////////////////
			}
			catch (Exception Exc)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
			}
		}


	}
}

/*
 * Brings local image files up to date with the server for a set of competitions and reports
 * progress as it goes. A first database context builds the list of files that need downloading and
 * removes duplicates and near-current copies. A second context then downloads each file in turn
 * into one temporary file, sets its write time to the server date, moves it into the local image
 * path and records it in LocalImages. The counters m_NumFilesToDownload, m_NumFilesDownloaded,
 * m_TotalBytesReceived and m_CurBytesReceived are updated along the way. UserInfo holds a member's
 * names and builds display strings from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;
using WelviRo;
using LandaRia;
using GalbeTec;
using VPAPIMessagesLib;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
	partial class SyncWithServer : IDisposable
	{
		public delegate void SyncDatabaseWithServerCompletedEventHandler(MELRADEXException SPIEx);
		public delegate void ProvisionClubCompletedEventHandler(MELRADEXException SPIEx);

		/// <summary>
		/// Returns true once every listed file has been tried. A file whose blob download returns
		/// false is skipped and is not counted or recorded. Cancellation and other errors are
		/// thrown to the caller.
		/// </summary>
		public async Task<bool> DownloadImagesAsync(List<Guid> CompIdsToProcessForImages, string TempFolder)
		{
			// Set before the try so the finally block can always pass it to MELRADEXExit, even if
			// MELRADEXEnter throws.
			int IdSCH = 0;
			const string cFN = "SyncWithServer.DownloadImagesAsync";

			try
			{
				IdSCH = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(cFN, MELRADEXBase.EnterExitTraceLevels.Info);
				List<FileToTransfer> FilesToDownload = null;
				long TotalBytesRemainingToDownload = 0;

				using (LorsaVik.ICMContextWrapper ContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
				{
					var EntitiesContext0 = ContextWrapper.ICMContext;
					UpdateProgressMessage("Identifying images to download...");

					// Find the files we have to download to get us up to date with the files on the server.
					FilesToDownload = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(() =>
						(from imf in EntitiesContext0.ImageFiles
						join Img in EntitiesContext0.Images
							on imf.ImageId equals Img.ImageId
						// Images in a competition to process, and images in no competition
						where (EntitiesContext0.ImagesInCompetitions.Any(iic => iic.ImageId == Img.ImageId && CompIdsToProcessForImages.Contains(iic.CompetitionId))
							|| !EntitiesContext0.ImagesInCompetitions.Any(iic => iic.ImageId == Img.ImageId))
						// No local copy yet, or one older than the server's file
						where !EntitiesContext0.LocalImages.Any(li => li.ImageId == imf.ImageId && li.FileId == imf.FileId && li.AlterDate >= imf.FileDate)
						select new FileToTransfer
						{
							// The projection calls File.GetLastWriteTimeUtc for each row, so the
							// list reads the disk as well as the database. That write time is used
							// by the two-minute check below.
							ImageId = imf.ImageId,
							FileId = imf.FileId,
							Title = Img.Title,
							ImageSizeK = imf.ImageSizeK,
							FileDate = imf.FileDate,
							LocalFileModDate =
								System.IO.File.GetLastWriteTimeUtc(ICMGlobals.LocalImagePath(imf.ImageId, imf.FileId)),
						}).ToListAsync(), "FilesToDownload");

					// Remove images where the server file date is close to the local file date.  (We're
					// not exactly sure why we might be getting these.)  And, remove the extra instance
					// of the same image that has two instances that are close to the local file date.
					int LastImageId = 0;
					Guid LastFileId = new Guid();
					// The loop walks backwards so that RemoveAt never shifts entries that have not
					// been checked yet. A duplicate is caught only when it sits next to the last
					// entry kept.
					for (int I = FilesToDownload.Count - 1; I >= 0; I--)
					{
						// For example, a server FileDate of 10:00:30 and a local write time of
						// 10:01:45 are 1.25 minutes apart, which is under 2, so the entry is
						// dropped.
						if ((FilesToDownload[I].ImageId == LastImageId && FilesToDownload[I].FileId == LastFileId)
							|| (FilesToDownload[I].LocalFileModDate != LandaRia.MELRADEXBase.DBDateZero
							&& Math.Abs((FilesToDownload[I].FileDate - FilesToDownload[I].LocalFileModDate).TotalMinutes) < 2))
						{
							FilesToDownload.RemoveAt(I);
						}
						else
						{
							LastImageId = FilesToDownload[I].ImageId;
							LastFileId = FilesToDownload[I].FileId;
						}
					}

					m_NumFilesToDownload = FilesToDownload.Count;
					// The sum is in kilobytes, because ImageSizeK is; the progress message
					// multiplies it by 1024.
					TotalBytesRemainingToDownload = FilesToDownload.Select(imf => imf.ImageSizeK).Sum();
				}

				using (LorsaVik.ICMContextWrapper ContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
				{
					var EntitiesContext = ContextWrapper.ICMContext;

					// Now, go by ImageID and FileID and download the image one by one into temp file
					// then move it to the to correct local path.
					foreach (FileToTransfer FileToDownload in FilesToDownload)
					{
						// Cancellation is checked before each file. Files finished earlier stay
						// recorded, because each one is saved on its own.
						if (ICMGlobals.g_BusyCancelRequested)
						{
							throw new LandaRia.MELRADEXException(MELRADEXBaseSource.cMELRADEX, null, 0,
								"Synchronization cancelled by user. ",
								MELRADEXBase.EventSeverity.Warning, MELRADEXBase.EventCategory.Cancelled);
						}

						// TempFolder is joined to the name without a separator, so it must already
						// end with one.
						var TempImagePath = TempFolder + "Temp.jpg";
						MELRADEXBase.DeleteFileIfExists(TempImagePath);

						if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
						{
							MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(
								string.Format("Downloading file for ImageId={0}, FileId={1}, FileDate={2}, ImageSize={3:n0}K",
									FileToDownload.ImageId, FileToDownload.FileId.ToString(), FileToDownload.FileDate, FileToDownload.ImageSizeK), true, true);
						}

						// For example, 250K gives 256,000 bytes.
						long DownloadFileBytes = FileToDownload.ImageSizeK * 1024;
						UpdateProgressMessage(
							$"{MELRADEXBase.FormatByteCount(TotalBytesRemainingToDownload * 1024)} image file bytes left to download" + "\r\n" + $"Downloading {MELRADEXBase.FormatByteCount(DownloadFileBytes)} for ImageId={FileToDownload.ImageId}. ",
							FileToDownload.Title);

						if (await new BlobSupport(ICMGlobals.g_MainWindow.SelectedHostingRegion).DownloadBlobAsync(FileToDownload.ImageId, FileToDownload.FileId, TempImagePath))
						{
							// Move the downloaded image from the download folder to the local site files folder.
							string ImageNewLocPath =
								ICMGlobals.LocalImagePath(FileToDownload.ImageId, FileToDownload.FileId);
							string ImageNewLocFolder = MELRADEXBaseSource.cMELRADEX.MELRADEX_GetDirFromPath(ImageNewLocPath);
							if (!Directory.Exists(ImageNewLocFolder))
							{
								Directory.CreateDirectory(ImageNewLocFolder);
							}
							MELRADEXBase.DeleteFileIfExists(ImageNewLocPath);

							// The write time is set to the server FileDate, so the next run finds
							// local and server dates within two minutes and skips this file.
							File.SetLastWriteTimeUtc(TempImagePath, FileToDownload.FileDate);
							MELRADEXBaseSource.cMELRADEX.MoveFileWithRetry(TempImagePath, ImageNewLocPath);

							// The remaining total goes down only after a successful download, so
							// skipped files stay in the figure.
							TotalBytesRemainingToDownload -= FileToDownload.ImageSizeK;

							// The join supplies the server FileDate next to the existing
							// LocalImages row, so that row's AlterDate can be set without a second
							// query.
							var LocalImageToUpdate = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(
								() =>
									(from li in EntitiesContext.LocalImages
									join imf in EntitiesContext.ImageFiles on new { li.ImageId, li.FileId } equals new { imf.ImageId, imf.FileId }
									where li.ImageId == FileToDownload.ImageId && li.FileId == FileToDownload.FileId
									select new { li, ServerFileDate = imf.FileDate }).FirstOrDefaultAsync(), "LocalImageToUpdate");
							
							// With no LocalImages row yet, a new one is added with AlterDate set
							// to the server file date. This keeps the first query's AlterDate >=
							// FileDate test from listing the file again.
							if (LocalImageToUpdate == null || LocalImageToUpdate.li == null)
							{
								var ServerFileDate = await WelviRo.EntityHelper.ExecuteLinqQueryAsync(
									() =>
										(from imf in EntitiesContext.ImageFiles
										where imf.ImageId == FileToDownload.ImageId && imf.FileId == FileToDownload.FileId
										select imf.FileDate).FirstOrDefaultAsync(), "ServerFileDate");

								var LocalImageToAdd = new LorsaVik.Models.LocalImage()
								{
									ImageId = FileToDownload.ImageId, FileId = FileToDownload.FileId,
									AlterDate = ServerFileDate
								};

								EntitiesContext.LocalImages.Add(LocalImageToAdd);
							}
							else
							{
								LocalImageToUpdate.li.AlterDate = LocalImageToUpdate.ServerFileDate;
							}

							// Changes are saved after each file, so a later failure does not lose
							// the records of files already moved.
							await ICMGlobals.g_cICMDb.SaveChangesAsync(EntitiesContext);

							m_NumFilesDownloaded++;
							m_TotalBytesReceived += DownloadFileBytes;
							// m_CurBytesReceived is reset so the next file's count starts at zero.
							m_CurBytesReceived = 0;
						}
					}
				}

				// The count goes back to zero only on success; on an exception it keeps the pruned
				// count.
				m_NumFilesToDownload = 0;
				return true;
			}
			catch (Exception Exc)
			{
			    MELRADEXBaseSource.MELRADEX_AssertErrAttach(Exc);
			    throw;
			}
			finally
			{
				// The finally block gets IdSCH even when MELRADEXEnter has thrown, in which case
				// it is still 0.
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(IdSCH);
			}
		}
	}

	public class UserInfo
	{
		private string _FormalName;

		public int UserId { set; get; }
		public string InformalName { set; get; }
		public string FirstName { set; get; }
		public string MiddleName { set; get; }
		public string LastName { set; get; }
		public string NameSuffix { set; get; }
		public string Honors { set; get; }
		/// <summary>
		/// The formal name is built on first read and then cached, so name properties changed later
		/// do not change it.
		/// </summary>
		public string FormalName => _FormalName ?? (_FormalName = MELRADEXBaseSource.cMELRADEX.MELRADEX_FormalName(FirstName, LastName, MiddleName, NameSuffix, Honors));
		public bool IsCompetingMember { set; get; }
		public string DisplayName
		{
			get
			{
				// DisplayName gives "LastName, FirstName" and adds " (Inactive)" when
				// IsCompetingMember is false.
				return IsCompetingMember ? $"{LastName}, {FirstName}" : $"{LastName}, {FirstName} (Inactive)";
			}
		}
	}
}

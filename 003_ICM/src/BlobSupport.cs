/*
 * Wraps one Azure Blob Storage service client per instance and uses it to download, upload and
 * delete image files in the "vpimages" container. The constructor picks a connection string for
 * the hosting region through AzureConnectionString and builds the client once. Each file operation
 * then builds the blob name with HostedBlobImageFileName from an image id and file id and acts on
 * that blob. Every method except AzureConnectionString wraps its work in the MELRADEX enter and
 * exit trace calls, attaches any exception to the MELRADEX error record and rethrows it.
 */
using System;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage;
using Azure.Storage.Blobs.Models;
using System.IO;
using static VPEnumsLib.VPEnums;
using Azure;
using static ICM.BlobSupport;

namespace ICM
{
    internal class BlobSupport
    {
        /// <summary>
        /// Set only by the constructor and shared by all three file operations; each call gets a
        /// new container client and blob client from it.
        /// </summary>
        private BlobServiceClient m_BlobServiceClient;

        private string ModuleName = "BlobSupport";
        /// <summary>
        /// Any failure, including one from building the client with the chosen connection string,
        /// is attached and rethrown, so no instance is returned without a client. RoutineIdx stays
        /// 0 if the enter call itself throws, and that 0 is what the finally block passes to the
        /// exit call.
        /// </summary>
        public BlobSupport(HostingRegions Region)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".BlobSupport", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Region={Region}");

                string ServiceConnectionString = AzureConnectionString(Region);
                m_BlobServiceClient = new BlobServiceClient(ServiceConnectionString);
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Returns the blob connection set in the local options, else a connection string made of
        /// the region's blob endpoint and shared access signature, or an empty string when the
        /// region has no entry.
        /// </summary>
        public string AzureConnectionString(HostingRegions Region)
        {
            string BlobEndpoint = "";
            string SharedAccessSignature = "";

            // A blob connection set in the local options (e.g. the Azurite emulator) is used for
            // every region.
            if (!string.IsNullOrEmpty(ICMGlobals.g_LocalOptions.BlobConnectionString))
                return ICMGlobals.g_LocalOptions.BlobConnectionString;

            // Three regions are matched; for any other value both strings stay empty.
            if (Region == HostingRegions.SPI)
            {
                BlobEndpoint = "https://storage-central.example";
                SharedAccessSignature = "<shared-access-signature-central>";
            }
            else if (Region == HostingRegions.Australia)
            {
                BlobEndpoint = "https://storage-au.example";
                SharedAccessSignature = "<shared-access-signature-au>";
            }
            else if (Region == HostingRegions.NorthAmerica)
            {
                BlobEndpoint = "https://storage-west.example";
                SharedAccessSignature = "<shared-access-signature-west>";
            }

            // Joins the two values as BlobEndpoint=...;SharedAccessSignature=..., the
            // semicolon-separated key=value layout that BlobServiceClient accepts as a connection
            // string.
            if (!string.IsNullOrEmpty(BlobEndpoint))
                return $"BlobEndpoint={BlobEndpoint};SharedAccessSignature={SharedAccessSignature}";
            else
                return "";
        }

        /// <summary>
        /// Returns false when the blob is absent, logging that case even when the log is not
        /// active; otherwise it downloads the blob to DestinationPath and returns true. Storage or
        /// file errors do not become false; they are attached and rethrown.
        /// </summary>
        internal async Task<bool> DownloadBlobAsync(int ImageId, Guid FileId, string DestinationPath)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DownloadBlobAsync", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                // Exists is called synchronously here, ahead of the awaited download.
                if (!blobClient.Exists())
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("File not found: " + BlobName);
                    return false;
                }

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Downloading {BlobName} from Azure Blob Storage.");

                await blobClient.DownloadToAsync(DestinationPath);

                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// With overwrite set to true, an existing blob of the same name is replaced rather than
        /// causing a conflict; true is returned whenever the upload completes.
        /// </summary>
        internal async Task<bool> UploadBlobAsync(int ImageId, Guid FileId, string SourcePath)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".UploadBlobAsync", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Uploading {BlobName} to Azure Blob Storage.");
                await blobClient.UploadAsync(SourcePath, overwrite: true);

                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// DeleteIfExistsAsync does not fail on a missing blob and its result is not read, so true
        /// means only that the call completed, whether or not a blob was there.
        /// </summary>
        internal async Task<bool> DeleteBlobAsync(int ImageId, Guid FileId)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DeleteBlobAsync", LandaRia.MELRADEXBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Deleting {BlobName} from Azure Blob Storage.");

                await blobClient.DeleteIfExistsAsync();

                return true;
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }
    }
}

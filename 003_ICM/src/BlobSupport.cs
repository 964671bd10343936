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
    /// <summary>
    /// Wraps one BlobServiceClient for a single hosting region; every image operation reads and
    /// writes the "vpimages" container under a name built from the image id and file id.
    /// </summary>
    internal class BlobSupport
    {
        private BlobServiceClient m_BlobServiceClient;

        private string ModuleName = "BlobSupport";
        /// <summary>
        /// The client is built once here, so an instance stays bound to the region it was created
        /// for.
        /// </summary>
        public BlobSupport(HostingRegions Region)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".BlobSupport", LandaRia.SPIBase.EnterExitTraceLevels.Low);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Region={Region}");

                // An unlisted region yields an empty string, which the BlobServiceClient
                // constructor rejects; the catch below logs that and rethrows.
                string ServiceConnectionString = AzureConnectionString(Region);
                m_BlobServiceClient = new BlobServiceClient(ServiceConnectionString);
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
        /// <summary>
        /// Returns a connection string made of the region's blob endpoint and shared access
        /// signature, or an empty string when the region has no entry.
        /// </summary>
        public string AzureConnectionString(HostingRegions Region)
        {
            string BlobEndpoint = "";
            string SharedAccessSignature = "";

            if (Region == HostingRegions.Central)
            {
                BlobEndpoint = "https://storage-central.example";
                SharedAccessSignature = "<shared-access-signature-central>";
            }
            else if (Region == HostingRegions.AU)
            {
                BlobEndpoint = "https://storage-au.example";
                SharedAccessSignature = "<shared-access-signature-au>";
            }
            else if (Region == HostingRegions.US)
            {
                BlobEndpoint = "https://storage-west.example";
                SharedAccessSignature = "<shared-access-signature-west>";
            }

            // The endpoint alone decides whether a string is returned, so a region must set both
            // values together.
            if (!string.IsNullOrEmpty(BlobEndpoint))
                return $"BlobEndpoint={BlobEndpoint};SharedAccessSignature={SharedAccessSignature}";
            else
                return "";
        }

        internal async Task<bool> DownloadBlobAsync(int ImageId, Guid FileId, string DestinationPath)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DownloadBlobAsync", LandaRia.SPIBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                // A missing blob is reported as false rather than an exception, so callers can
                // tell "not hosted" apart from a storage failure, which still throws.
                if (!blobClient.Exists())
                {
                    SPIBaseSource.cSPI.cSPILog.InsertMsg("File not found: " + BlobName);
                    return false;
                }

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Downloading {BlobName} from Azure Blob Storage.");

                // DownloadToAsync writes to the destination path, so an existing local file there
                // is replaced by the blob content.
                await blobClient.DownloadToAsync(DestinationPath);

                return true;
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        internal async Task<bool> UploadBlobAsync(int ImageId, Guid FileId, string SourcePath)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".UploadBlobAsync", LandaRia.SPIBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Uploading {BlobName} to Azure Blob Storage.");
                // overwrite: true replaces any blob already stored under the same image and file
                // id, so a re-upload never fails on a name clash.
                await blobClient.UploadAsync(SourcePath, overwrite: true);

                return true;
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }

        internal async Task<bool> DeleteBlobAsync(int ImageId, Guid FileId)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteBlobAsync", LandaRia.SPIBase.EnterExitTraceLevels.Low);

                string BlobName = HostedBlobImageFileName(ImageId, FileId);
                BlobClient blobClient = m_BlobServiceClient.GetBlobContainerClient("vpimages").GetBlobClient(BlobName);

                if (SPIBaseSource.cSPI.cSPILog.LogIsActive)
                    SPIBaseSource.cSPI.cSPILog.InsertMsg($"Deleting {BlobName} from Azure Blob Storage.");

                // Deleting a blob that is not there is not an error, so this returns true whether
                // or not anything was removed.
                await blobClient.DeleteIfExistsAsync();

                return true;
            }
            catch (Exception e)
            {
                SPIBaseSource.SPI_AssertErrAttach(e);
                throw;
            }
            finally
            {
                SPIBaseSource.cSPI.SPIExit(RoutineIdx);
            }
        }
    }
}

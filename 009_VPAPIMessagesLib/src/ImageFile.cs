using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// One stored file of an image, with its pixel size and file date.
    /// </summary>
    public class ImageFile
    {
        public Guid FileId {  get; set; }
        public int OwnerId {  get; set; }
        public int ImageId {  get; set; }
        public int PixelWidth {  get; set; }
        public int PixelHeight {  get; set; }
        public int ImageSizeK {  get; set; }
        [StringLength(255)]
        public string FileSuffix {  get; set; }
        public int PixelFormat {  get; set; }
        public bool FileExists {  get; set; }
        public bool IsActive {  get; set; }
        public DateTime PurgeDate {  get; set; }
        public DateTime FileDate {  get; set; }
        public int Flags {  get; set; }
        public int ImageSizeType {  get; set; }
        public bool IsPrimary {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            // Only the key and the change date are shown, so the same file logs the same way
            // whatever its size.
            sb.AppendFormat("ImageFile FileId={0}", FileId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// This estimate is a fixed 232 bytes plus 2 bytes per character of FileSuffix plus one.
        /// For example, ".jpg" gives 232 + 2 * 5 = 242, and null gives 234.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 16 + 24 + 8 + 48 + 136
                    + 2 * (
                    (FileSuffix ?? string.Empty).Length + 1);
            }
        }
    }
}

using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// Image record: title, owner, author and the primary file of one image or image sequence.
    /// </summary>
    public class Image
    {
        public int ImageId {  get; set; }
        /// <summary>
        /// The limit is checked only when the object is validated. Setting or serializing Title
        /// does not enforce it.
        /// </summary>
        [StringLength(2000)]
        public string Title {  get; set; }
        public int OwnerId {  get; set; }
        public int AuthorId {  get; set; }
        [StringLength(255)]
        public string OwnerImageId {  get; set; }
        [StringLength(255)]
        public string AuthorImageId {  get; set; }
        public bool IsSequence {  get; set; }
        public bool Wildlife {  get; set; }
        public float AspectRatio {  get; set; }
        public DateTime CatalogedDate {  get; set; }
        public short NumInSequence {  get; set; }
        public short ImageType {  get; set; }
        public int SeqImageId {  get; set; }
        public int Flags {  get; set; }
        public Guid PrimaryFileId {  get; set; }
        public bool UsedAsPrint {  get; set; }
        public bool UsedAsDigital {  get; set; }
        [StringLength(1024)]
        public string MetadataSummary {  get; set; }
        [StringLength(255)]
        public string ImageHash {  get; set; }
        public DateTime ThumbFileDate {  get; set; }
        public int ThumbSizeK {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }
        public DateTime? ImageCreationDate {  get; set; }
        public short ThumbWidth {  get; set; }
        public short ThumbHeight {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("Image ImageId={0}", ImageId);
            sb.Append($", Title={Title}");
            // The hour is 24-hour and no time zone is shown.
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", PrimaryFileId={0}", PrimaryFileId);
            return sb.ToString();
        }

        /// <summary>
        /// This estimate is a fixed 324 bytes plus 2 bytes per character, with one extra character
        /// per string. A null string counts as empty, so it still adds 2. For example, Title
        /// "Sunset" with the other four strings null gives 324 + 2 * (7 + 4) = 346.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 16 + 32 + 40 + 52 + 184
                    + 2 * (
                    (Title ?? string.Empty).Length + 1
                    + (OwnerImageId ?? string.Empty).Length + 1
                    + (AuthorImageId ?? string.Empty).Length + 1
                    + (MetadataSummary ?? string.Empty).Length + 1
                    + (ImageHash ?? string.Empty).Length + 1);
            }
        }
    }
}

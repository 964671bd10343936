using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// A reviewer's comments, crop and slider values for an image in a competition.
    /// </summary>
    public class ImageReview
    {
        public Guid ImageReviewId {  get; set; }
        public int ImageId {  get; set; }
        public int ImageOwnerId {  get; set; }
        public int ReviewerId {  get; set; }
        public Guid CompetitionId {  get; set; }
        public Guid ReviewSetId {  get; set; }
        /// <summary>
        /// Comment carries no StringLength, unlike StdCmts and the file names, so validation sets
        /// no upper bound on it.
        /// </summary>
        public string Comment {  get; set; }
        public float CropLeft {  get; set; }
        public float CropTop {  get; set; }
        public float CropWidth {  get; set; }
        public float CropHeight {  get; set; }
        public short ReviewPass {  get; set; }
        public int Rank {  get; set; }
        public float Score {  get; set; }
        public byte Stars {  get; set; }
        public byte Colors {  get; set; }
        [StringLength(1000)]
        public string StdCmts {  get; set; }
        public float Composition {  get; set; }
        public float Uniqueness {  get; set; }
        public float SubjectInterest {  get; set; }
        public float Style {  get; set; }
        public float Technique {  get; set; }
        public DateTime Expiration {  get; set; }
        public bool IsPublic {  get; set; }
        public bool IsMemberView {  get; set; }
        [StringLength(255)]
        public string AudioFile {  get; set; }
        [StringLength(255)]
        public string ImageFile {  get; set; }
        [StringLength(255)]
        public string CommentFile {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }
        public string StdCmtText {  get; set; }
        public string SliderText {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ImageReview ImageId={0}", ImageId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", ImageReviewId={0}", ImageReviewId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // This estimate is a fixed 476 bytes plus 2 bytes per character, with one extra
                // character for each of the five strings listed. A null string counts as empty.
                // For example, Comment "Nice" with the other four null gives 476 + 2 * (5 + 4) =
                // 494.
                return 16 + 48 + 120 + 44 + 248
                    + 2 * (
                    (Comment ?? string.Empty).Length + 1
                    + (StdCmts ?? string.Empty).Length + 1
                    + (AudioFile ?? string.Empty).Length + 1
                    + (ImageFile ?? string.Empty).Length + 1
                    + (CommentFile ?? string.Empty).Length + 1);
            }
        }
    }
}

using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// An image entered in a competition level, with its place, score and show settings.
    /// </summary>
    public class ImagesInCompetition
    {
        public Guid CompetitionId {  get; set; }
        public int ImageId {  get; set; }
        public Guid CompLevelId {  get; set; }
        public short CompLevelSequence {  get; set; }
        public int Sequence {  get; set; }
        public short SeqImageNum {  get; set; }
        public short SeqNumImages {  get; set; }
        public int SeqId {  get; set; }
        public int OrigClubId {  get; set; }
        public Guid FileId {  get; set; }
        public int Place {  get; set; }
        public int Score {  get; set; }
        public int Rank {  get; set; }
        public float ComputedRank {  get; set; }
        public float RealScore {  get; set; }
        public bool AllowSubmitToParentClub {  get; set; }
        public short ShowTransition {  get; set; }
        public int ShowTransTime {  get; set; }
        public int ShowInterval {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }
        public float VoteValue {  get; set; }
        public int VoteCount {  get; set; }
        /// <summary>
        /// The 2000 limit is checked only where DataAnnotations validation runs; setting the
        /// property never enforces it.
        /// </summary>
        [StringLength(2000)]
        public string TitleOverride {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ImageInCompetition ImageId={0}", ImageId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.AppendFormat(", FileId={0}", FileId);
            // n2 gives two decimals with the current culture's separators, so 1234.5 prints as
            // "1,234.50" under en-US.
            sb.AppendFormat(", RealScore={0:n2}", RealScore);
            sb.AppendFormat(", Place={0}", Place);
            sb.AppendFormat(", TitleOverride={0}", TitleOverride);
            return sb.ToString();
        }

        /// <summary>
        /// A size estimate in bytes: a fixed 312 plus 2 per character of TitleOverride, counted one
        /// character longer than it is. Null counts as empty, so "Sunset" gives 312 + 2 * 7 = 326,
        /// and null gives 314.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 16 + 8 + 48 + 64 + 176
                    + 2 * (
                    (TitleOverride ?? string.Empty).Length + 1);
            }
        }
    }
}

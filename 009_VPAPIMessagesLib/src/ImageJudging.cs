using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// One judge's score and rank for an image in a competition.
    /// </summary>
    public class ImageJudging
    {
        public Guid JudgingId {  get; set; }
        public Guid CompetitionId {  get; set; }
        public int Rank {  get; set; }
        public int SeqId {  get; set; }
        public short SeqImageNum {  get; set; }
        public int ImageId {  get; set; }
        public int JudgeId {  get; set; }
        public short JudgingPass {  get; set; }
        public float Score {  get; set; }
        public Guid ImageReviewId {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            // Image, competition and judging ids together pick out one judge's mark, so all three
            // are logged.
            sb.AppendFormat("ImageJudging ImageId={0}", ImageId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", JudgingId={0}", JudgingId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The value is always 200 bytes. No field is a string, so nothing varies with the
                // contents.
                return 8 + 8 + 48 + 32 + 104;
            }
        }
    }
}

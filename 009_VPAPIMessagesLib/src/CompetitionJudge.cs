/*
 * Holds one judge entry tied to a competition: its own Guid, the competition Guid, an integer
 * judge id, a length-limited name and comments, a scoring machine id, flags and audit fields. It
 * also has a one-line summary and a computed size figure.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompetitionJudge
    {
        public System.Guid CompJudgeId {  get; set; }
        public System.Guid CompetitionId {  get; set; }
        public int JudgeId {  get; set; }
        [StringLength(255)]
        public string JudgeName {  get; set; }
        [StringLength(2000)]
        public string Comments {  get; set; }
        public int ScoringMachineId {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        /// <summary>
        /// The summary names this entry and its competition, but not JudgeId or JudgeName.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompetitionJudge CompJudgeId={0}", CompJudgeId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 72 + 16 + 16 + 8 + 32 = 144. JudgeName and Comments each
                // add 2 * (length + 1), so both null give 148.
                return 72 + 16 + 16 + 8 + 32 
                    + 2 * ((JudgeName ?? string.Empty).Length + 1
                    + (Comments ?? string.Empty).Length + 1);
            }
        }
    }
}

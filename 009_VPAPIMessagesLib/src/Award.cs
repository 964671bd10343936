/*
 * Holds one award record as plain get/set properties: two Guid keys, six strings with
 * DataAnnotations length limits, integer and Int16 settings, and audit fields. ToString gives a
 * short one-line summary. ClassSize derives an integer from a fixed constant plus the lengths of
 * the six strings. Nothing here validates the values or links them to each other; the length
 * limits only take effect when a DataAnnotations validator runs over an instance.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class Award
    {
        public System.Guid AwardId {  get; set; }
        public System.Guid AwardSetId {  get; set; }
        /// <summary>
        /// Only DataAnnotations validation checks this limit; the setter itself accepts and keeps
        /// longer strings.
        /// </summary>
        [StringLength(255)]
        public string AwardName {  get; set; }
        [StringLength(20)]
        public string AwardShortName {  get; set; }
        [StringLength(255)]
        public string AwardNameJudge {  get; set; }
        [StringLength(20)]
        public string AwardShortNameJudge {  get; set; }
        [StringLength(2000)]
        public string Description {  get; set; }
        [StringLength(50)]
        public string CultureCode {  get; set; }
        public int AwardNumeric {  get; set; }
        public int HighestAwardNumeric {  get; set; }
        public int LowestAwardNumeric {  get; set; }

        //Internal values used by APIs:
        public int MinScore {  get; set; }
        public int MaxScore {  get; set; }
        public bool OnlyWildlife {  get; set; }
        public bool ByLevels {  get; set; }
        public bool MultiComp {  get; set; }
        public Int16 MinToGrant {  get; set; }
        public Int16 MaxToGrant {  get; set; }
        public Int16 PctToGrant {  get; set; }
        public int MinEntriesToGrant {  get; set; }

        //Standard internal values
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }

        public DateTime AlterDate {  get; set; }
 
        /// <summary>
        /// Only the id and the alteration time are printed. The time is year-first with a 24-hour
        /// clock and no fraction of a second.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("Award AwardId={0}", AwardId.ToString());
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// Only string lengths change the result. Each string adds 2 * (length + 1), and a null
        /// string counts as empty, so it adds 2. Example: AwardName "Gold" adds 10 and the other
        /// five null strings add 10 more, giving 296 + 32 + 20 = 348.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 184 + 56 + 48 + 8    //GUIDs
                    + 32
                    + 2 * (
                            + (AwardName ?? string.Empty).Length + 1
                            + (AwardShortName ?? string.Empty).Length + 1
                            + (AwardNameJudge ?? string.Empty).Length + 1
                            + (AwardShortNameJudge ?? string.Empty).Length + 1
                            + (Description ?? string.Empty).Length + 1
                            + (CultureCode ?? string.Empty).Length + 1
                            );
            }
        }
    }
}

/*
 * Holds one granted-award record: four Guid keys, integer ids for user, image and club, the award
 * date, seven length-limited display strings, the numeric award and score, and audit fields.
 * ToString prints identifiers and the alteration time on one line. ClassSize adds the lengths of
 * the seven strings to a fixed constant. Nothing here ties the display strings to the ids beside
 * them, so whoever fills the record must set both.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class AwardsGranted
    {
        public System.Guid AwardGrantedId {  get; set; }
        public System.Guid AwardId {  get; set; }
        public System.Guid CompetitionId {  get; set; }
        public System.Guid CompLevelId {  get; set; }
        public int UserId {  get; set; }
        public int ImageId {  get; set; }
        public int ClubId {  get; set; }
        /// <summary>
        /// DateAwarded is separate from AlterDate, and ToString prints only AlterDate.
        /// </summary>
        public System.DateTime DateAwarded {  get; set; }
        [StringLength(255)]
        public string AwardName {  get; set; }
        [StringLength(20)]
        public string AwardShortName {  get; set; }
        /// <summary>
        /// Under validation ImageTitle allows up to 2000 characters, far more than the 255 allowed
        /// for the other names.
        /// </summary>
        [StringLength(2000)]
        public string ImageTitle {  get; set; }
        [StringLength(255)]
        public string ImageOwnerName {  get; set; }
        [StringLength(255)]
        public string CompetitionTitle {  get; set; }
        [StringLength(255)]
        public string CompLevelName {  get; set; }
        [StringLength(255)]
        public string ClubName {  get; set; }
        public int AwardNumeric {  get; set; }
        public int Score {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        /// <summary>
        /// Guids print in their default 36-character hyphenated form and integers as plain
        /// decimals.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("AwardGranted AwardId={0}", AwardGrantedId.ToString());
            sb.AppendFormat(", AwardId={0}", AwardId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// The constant part is 160 + 28 + 56 + 16 + 64 = 324. Each of the seven strings adds 2 *
        /// (length + 1), so a record with every string null gives 324 + 14 = 338.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 160 + 28 + 56    //GUIDs
                    + 16 + 64
                    + 2 * (
                            + (AwardName ?? string.Empty).Length + 1
                            + (AwardShortName ?? string.Empty).Length + 1
                            + (ImageTitle ?? string.Empty).Length + 1
                            + (ImageOwnerName ?? string.Empty).Length + 1
                            + (CompetitionTitle ?? string.Empty).Length + 1
                            + (CompLevelName ?? string.Empty).Length + 1
                            + (ClubName ?? string.Empty).Length + 1
                            );
            }
        }
    }
}

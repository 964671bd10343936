/*
 * Holds one competition record: Guid keys for itself, its type and its group, the owning club id,
 * five length-limited strings, several DateTime fields, open and judged switches, size and entry
 * limits as int and Int16, two flag words and audit fields. ToString prints only the id, club and
 * alteration time. ClassSize adds the five string lengths to a fixed constant. Nothing here checks
 * that the dates are in order or that the limits agree with one another.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class Competition
    {
        public Guid CompetitionId {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string CompetitionTitle {  get; set; }
        [StringLength(255)]
        public string Judges {  get; set; }
        [StringLength(2000)]
        public string Comments {  get; set; }
        public Guid CompTypeId {  get; set; }
        /// <summary>
        /// CompTypeName and CompGroupName are stored text beside CompTypeId and CompGroupId, and
        /// setting one does not update the other.
        /// </summary>
        [StringLength(255)]
        public string CompTypeName {  get; set; }
        public Guid CompGroupId {  get; set; }
        [StringLength(255)]
        public string CompGroupName {  get; set; }
        public DateTime CompDate {  get; set; }
        public DateTime OpenDate {  get; set; }
        public DateTime CloseDate {  get; set; }
        /// <summary>
        /// These Utc-named fields are separate properties from CompDate and CloseDate. Nothing here
        /// converts between them, and each DateTime keeps whatever Kind the caller assigned.
        /// </summary>
        public DateTime UtccompDate {  get; set; }
        public DateTime UtccloseDate {  get; set; }
        public bool IsOpen {  get; set; }
        public bool IsJudged {  get; set; }
        public int MaxRandomSeq {  get; set; }
        public int MaxWidth {  get; set; }
        public int MaxHeight {  get; set; }
        /// <summary>
        /// The Int16 limits hold at most 32767, so larger values cannot be stored in these fields.
        /// </summary>
        public Int16 EntriesPerPerson {  get; set; }
        public Int16 EntriesPerClub {  get; set; }
        public Int16 MaxEntriesPerClub {  get; set; }
        public Int16 MaxAwardsPerPerson {  get; set; }
        public int MaxTotalImages {  get; set; }
        public Int16 MaxCharsInTitle {  get; set; }
        public Int16 MaxImagesInSeq {  get; set; }
        public Int16 CompDateDuration {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }
        public Int16 MaxVotesPerUser {  get; set; }
        public DateTime UtcvotingCloseDate {  get; set; }
        public int Flags2 {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("Competition CompetitionId={0}", CompetitionId.ToString());
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// The constant part is 240 + 64 + 40 + 48 + 48 = 440. Each of the five strings adds 2 *
        /// (length + 1), so a record with every string null gives 450, and a 100-character Comments
        /// adds 200 more.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 240 + 64 + 40 + 48
                    + 48
                    + 2 * (
                            + (CompetitionTitle ?? string.Empty).Length + 1
                            + (Judges ?? string.Empty).Length + 1
                            + (Comments ?? string.Empty).Length + 1
                            + (CompTypeName ?? string.Empty).Length + 1
                            + (CompGroupName ?? string.Empty).Length + 1
                            );
            }
        }
    }
}

/*
 * Holds one competition type's settings: its Guid key, the club id, name, code and description,
 * entry and award limits, per-award points, image size limits, a default level Guid, a score range
 * with decimals and method, flags and audit fields. ToString prints only the id, club and
 * alteration time. ClassSize adds the three string lengths to a fixed constant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompetitionType
    {
        public Guid CompTypeId {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string TypeName {  get; set; }
        [StringLength(10)]
        public string TypeCode {  get; set; }
        /// <summary>
        /// Description has no StringLength attribute, so validation puts no upper bound on it,
        /// unlike TypeName and TypeCode.
        /// </summary>
        public string Description {  get; set; }
        public Int16 EntriesPerPerson {  get; set; }
        public Int16 EntriesPerClub {  get; set; }
        public Int16 MaxEntriesPerClub {  get; set; }
        public Int16 PointsForBest {  get; set; }
        public Int16 PointsForWw {  get; set; }
        public Int16 PointsForAcceptance {  get; set; }
        public Int16 PointsForAnyEntry {  get; set; }
        public int MaxWidth {  get; set; }
        public int MaxHeight {  get; set; }
        public int Flags {  get; set; }
        /// <summary>
        /// DefaultLevelId is a plain Guid, so a type without a default level cannot be expressed as
        /// null.
        /// </summary>
        public Guid DefaultLevelId {  get; set; }
        public Int16 MaxAwardsPerPerson {  get; set; }
        public int MaxTotalImages {  get; set; }
        public Int16 MaxCharsInTitle {  get; set; }
        public Int16 MaxImagesInSeq {  get; set; }
        /// <summary>
        /// LowScore and HighScore are floats. Nothing here checks that LowScore is below HighScore
        /// or that ScoreDecimals suits the range.
        /// </summary>
        public float LowScore {  get; set; }
        public float HighScore {  get; set; }
        public Int16 ScoreDecimals {  get; set; }
        public Int16 ScoreMethod {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompetitionType CompTypeId={0}", CompTypeId.ToString());
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 208 + 72 + 40 + 8 + 32 = 360. Each string adds 2 * (length
                // + 1), so with all three strings null the result is 366.
                return 208 + 72 + 40    //GUIDs
                    + 8 + 32
                    + 2 * (
                            + (TypeName ?? string.Empty).Length + 1
                            + (TypeCode ?? string.Empty).Length + 1
                            + (Description ?? string.Empty).Length + 1
                            );
            }
        }
    }
}

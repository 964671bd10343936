/*
 * Holds one competition group: its Guid key, the club id, a parent group Guid, a length-limited
 * name, four Int16 entry and award limits, and audit fields. It also has a short summary and a
 * computed size figure.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompetitionGroup
    {
        /// <summary>
        /// [Key] marks CompGroupId as the primary key for DataAnnotations-aware tools such as
        /// Entity Framework.
        /// </summary>
        [Key]
        public System.Guid CompGroupId {  get; set; }
        public int ClubId {  get; set; }
        /// <summary>
        /// CompGroupParentId is a plain Guid rather than a nullable one, so a missing parent cannot
        /// be expressed as null.
        /// </summary>
        public Guid CompGroupParentId {  get; set; }
        [StringLength(255)]
        public string CompGroupName {  get; set; }
        public Int16 EntriesPerPerson {  get; set; }
        public Int16 EntriesPerClub {  get; set; }
        public Int16 MaxEntriesPerClub {  get; set; }
        public Int16 MaxAwardsPerPerson {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompetitionGroup CompLevelId={0}", CompGroupId.ToString());
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 80 + 24 + 8 + 8 + 32 = 152. CompGroupName adds 2 * (length
                // + 1), so the result is 154 when the name is null.
                return 80 + 24    //GUIDs
                    + 8 + 8 + 32
                    + 2 * ((CompGroupName ?? string.Empty).Length + 1);
            }
        }
    }
}

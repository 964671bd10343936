/*
 * Holds one level record: its Guid key, the club id, a type Guid, a sequence number, a short code,
 * a name, an active switch, flags and audit fields. It also has a one-line summary and a computed
 * size figure.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompetitionLevel
    {
        /// <summary>
        /// [Key] marks CompLevelId as the primary key for DataAnnotations-aware tools.
        /// </summary>
        [Key]
        public System.Guid CompLevelId {  get; set; }
        public int ClubId {  get; set; }
        public Guid CompTypeId {  get; set; }
        /// <summary>
        /// LevelSequence is an Int16, and nothing here keeps sequence numbers unique or contiguous
        /// within a type.
        /// </summary>
        public Int16 LevelSequence {  get; set; }
        [StringLength(10)]
        public string CompLevelCode {  get; set; }
        [StringLength(50)]
        public string LevelName {  get; set; }
        public bool IsActive {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompetitionLevel CompLevelId={0}", CompLevelId.ToString());
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 80 + 20 + 16 + 8 + 32 = 156. CompLevelCode and LevelName
                // each add 2 * (length + 1), so code "A" and name "Novice" give 156 + 4 + 14 =
                // 174.
                return 80 + 20    //GUIDs
                    + 16 + 8 + 32
                    + 2 * ((CompLevelCode ?? string.Empty).Length + 1
                    + (LevelName ?? string.Empty).Length + 1);
            }
        }
    }
}

/*
 * Holds one award set record: a Guid key, an integer club id, a length-limited name and audit
 * fields, with a one-line summary and a computed size figure.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class AwardSet
    {
        public System.Guid AwardSetId {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string SetName {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("AwardSet AwardSetId={0}", AwardSetId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// The constant part is 48 + 12 + 8 + 8 + 16 = 92. SetName adds 2 * (length + 1), so a null
        /// name gives 94 and "Open" gives 102.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 48 + 12     //GUIDs
                    + 8 + 8 + 16
                    + 2 * ((SetName ?? string.Empty).Length + 1);
            }
        }
    }
}

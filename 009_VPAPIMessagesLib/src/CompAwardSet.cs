/*
 * Links one competition Guid to one award set Guid, with flags and audit fields. ToString prints
 * both ids and the alteration time, and ClassSize is constant because there are no string fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompAwardSet
    {
        public System.Guid CompetitionId {  get; set; }
        public System.Guid AwardSetId {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompAwardSet AwardSetId={0}", AwardSetId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // Always 88 (40 + 8 + 8 + 32), whatever the field values.
                return 40 + 8 + 8
                    + 32;
            }
        }
    }
}

/*
 * Pairs an integer club id and a guest club id with a competition Guid, plus flags and the
 * alteration time. ToString prints every field on one line, and ClassSize is constant because no
 * string is held.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class CompClub
    {
        public int ClubId {  get; set; }
        public System.Guid CompetitionId {  get; set; }
        public int GuestClubId {  get; set; }
        public int Flags {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("CompClub ClubId={0}", ClubId);
            sb.AppendFormat(", GuestClubId={0}", GuestClubId);
            sb.AppendFormat(", CompetitionId={0}", CompetitionId);
            // Flags prints as a decimal integer here, while most of the other record types leave
            // flags out of their summary.
            sb.AppendFormat(", Flags={0}", Flags);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // Always 84 (48 + 12 + 8 + 16), whatever the field values.
                return 48 + 12
                    + 8 + 16;
            }
        }
    }
}

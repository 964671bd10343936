/*
 * Holds one club record keyed by an integer id: four length-limited strings, licence expiry and
 * plan, member limits, two flag words, a hosting region and the alteration time. ToString is the
 * only multi-line summary among these records. ClassSize adds the four string lengths to a fixed
 * constant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class Club
    {
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string ClubName {  get; set; }
        [StringLength(50)]
        public string ShortName {  get; set; }
        [StringLength(50)]
        public string Slogan {  get; set; }
        [StringLength(255)]
        public string WebAddress {  get; set; }
        public System.DateTime LicenseExpiration {  get; set; }
        public int LicensePlan {  get; set; }
        public int MaxMembers {  get; set; }
        public Int16 TempMemberDays {  get; set; }
        public int Flags {  get; set; }
        public int Flags2 {  get; set; }
        public System.DateTime AlterDate {  get; set; }
        public Int16 HostingRegion {  get; set; }

        /// <summary>
        /// The output spans three lines joined with "\r\n": identity and region first, then flags
        /// and licence, then limits and the free-text fields.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("Club ClubId={0}", ClubId);
            sb.AppendFormat(", ClubName={0}", ClubName);
            sb.AppendFormat(", ShortName={0}", ShortName);
            sb.AppendFormat(", HostingRegion={0}", HostingRegion);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            sb.Append("\r\n");
            // Both flag words print as plain decimal integers, not as hex or as named bits.
            sb.AppendFormat("Flags={0}", Flags.ToString());
            sb.AppendFormat(", Flags2={0}", Flags2.ToString());
            // LicenseExpiration uses the current culture's default DateTime format, unlike the
            // fixed pattern used for AlterDate, so this part of the text varies between machines.
            sb.AppendFormat(", LicenseExpiration={0}", LicenseExpiration);
            sb.AppendFormat(", LicensePlan={0}", LicensePlan);
            sb.Append("\r\n");
            // The n0 format groups thousands by the current culture and shows no decimals, so 1500
            // becomes "1,500" under an English culture.
            sb.AppendFormat("MaxMembers={0:n0}", MaxMembers);
            sb.AppendFormat(", TempMemberDays={0:n0}", TempMemberDays);
            sb.AppendFormat(", Slogan={0}", Slogan);
            sb.AppendFormat(", WebAddress={0}", WebAddress);

            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 96 + 24 + 32 + 16 = 168. Each string adds 2 * (length + 1),
                // so ClubName "Lens" with the other three null gives 168 + 10 + 6 = 184.
                return 96 + 24 + 32   //GUIDs
                    + 16 
                    + 2 * ((ClubName ?? string.Empty).Length + 1)
                    + 2 * ((ShortName ?? string.Empty).Length + 1)
                    + 2 * ((Slogan ?? string.Empty).Length + 1)
                    + 2 * ((WebAddress ?? string.Empty).Length + 1);
            }
        }
    }
}

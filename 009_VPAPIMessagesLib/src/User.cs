using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// User record: logon and display names.
    /// </summary>
    public class User
    {
        public int UserId {  get; set; }
        [StringLength(50)]
        public string LogonName {  get; set; }
        [StringLength(255)]
        public string FirstName {  get; set; }
        [StringLength(255)]
        public string MiddleName {  get; set; }
        [StringLength(255)]
        public string LastName {  get; set; }
        [StringLength(50)]
        public string NameSuffix {  get; set; }
        [StringLength(255)]
        public string Honors {  get; set; }
        [StringLength(255)]
        public string InformalName {  get; set; }
        [StringLength(255)]
        public string Email {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        /// <summary>
        /// Names and Email are left out; only the id and change date are written.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("User UserId={0}", UserId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// A fixed 180 plus 2 per character of the eight strings, each counted one character
        /// longer. With all of them null it is 180 + 2 * 8 = 196.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 8 + 64 + 12 + 96
                    + 2 * (
                    (LogonName ?? string.Empty).Length + 1
                    + (FirstName ?? string.Empty).Length + 1
                    + (MiddleName ?? string.Empty).Length + 1
                    + (LastName ?? string.Empty).Length + 1
                    + (NameSuffix ?? string.Empty).Length + 1
                    + (Honors ?? string.Empty).Length + 1
                    + (InformalName ?? string.Empty).Length + 1
                    + (Email ?? string.Empty).Length + 1);
            }
        }
    }
}

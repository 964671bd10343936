using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// Membership of a user in a club.
    /// </summary>
    public class UsersInClub
    {
        public int ClubId {  get; set; }
        public int UserId {  get; set; }
        public bool Competing {  get; set; }
        public bool LifeMember {  get; set; }
        public bool Active {  get; set; }
        /// <summary>
        /// A DateTime that is never set holds DateTime.MinValue, not an empty value.
        /// </summary>
        public DateTime Expires {  get; set; }
        [StringLength(255)]
        public string ClubMemberId {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("UserInClub UserId={0}", UserId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// A fixed 132 plus 2 per character of ClubMemberId counted one character longer. Null
        /// gives 134, and "M-17" gives 132 + 2 * 5 = 142.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 16 + 28 + 8 + 80
                    + 2 * (
                    (ClubMemberId ?? string.Empty).Length + 1);
            }
        }
    }
}

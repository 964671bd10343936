using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// The competition level of a user in a club for one competition type.
    /// </summary>
    public class UserCompetitionLevel
    {
        public int UserId {  get; set; }
        public int ClubId {  get; set; }
        public Guid CompTypeId {  get; set; }
        public Guid CompLevelId {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("UserCompetitionLevel UserId={0}", UserId);
            // This interpolation formats the same way as the AppendFormat calls around it.
            sb.Append($", ClubId={ClubId}");
            sb.AppendFormat(", CompLevelId={0}", CompLevelId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// There are no strings here, so every instance gives the same 100.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 8 + 12 + 32 + 48;
            }
        }
    }
}

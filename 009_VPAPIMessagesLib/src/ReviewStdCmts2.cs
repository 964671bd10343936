using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// A standard review comment, system defined or a club's override.
    /// </summary>
    public class ReviewStdCmts2
    {
        public Guid ReviewStdCmtId {  get; set; }
        public int StdCmtId {  get; set; }
        [StringLength(50)]
        public string Locale {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(2000)]
        public string Comment {  get; set; }
        [StringLength(50)]
        public string ShortDesc {  get; set; }
        [StringLength(255)]
        public string MediumDesc {  get; set; }
        public Guid CompTypeId {  get; set; }
        public Guid ReviewSetId {  get; set; }
        public int ShortcutKey {  get; set; }
        public int CommentType {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        /// <summary>
        /// Comment and both descriptions are left out, so a long comment never reaches this text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ReviewStdCmt2 ReviewStdCmtId={0}", ReviewStdCmtId);
            sb.AppendFormat(", StdCmtId={0}", StdCmtId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", CommentType={0}", CommentType);
            sb.AppendFormat(", Locale={0}", Locale);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// A fixed 200 plus 2 per character of the four strings, each counted one character longer.
        /// Null counts as empty: Locale "en-US" with the rest null gives 200 + 2 * (6 + 1 + 1 + 1)
        /// = 218.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 8 + 48 + 32 + 24 + 88
                    + 2 * (
                    (Locale ?? string.Empty).Length + 1
                    + (Comment ?? string.Empty).Length + 1
                    + (ShortDesc ?? string.Empty).Length + 1
                    + (MediumDesc ?? string.Empty).Length + 1);
            }
        }
    }
}

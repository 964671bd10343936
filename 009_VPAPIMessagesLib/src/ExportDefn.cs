/*
 * Holds one export definition: a Guid key, the club id, strings for name, description, file-name
 * format, folder and column list, a minimum score, a maximum award numeric, flags and audit
 * fields. ToString prints the id, club, name and alteration time. ClassSize adds all five string
 * lengths to a fixed constant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class ExportDefn
    {
        public System.Guid ExportDefnId {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string ExportName {  get; set; }
        [StringLength(2000)]
        public string ExportDescription {  get; set; }
        [StringLength(255)]
        public string FileNameFormat {  get; set; }
        [StringLength(255)]
        public string ExportFolder {  get; set; }
        /// <summary>
        /// ExportColumns has no StringLength attribute, so validation sets no upper bound on it.
        /// </summary>
        public string ExportColumns {  get; set; }
        public float MinScore {  get; set; }
        public int MaxAwardNumeric {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ExportDefn ExportDefnId={0}", ExportDefnId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", ExportName={0}", ExportName);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The constant part is 96 + 16 + 40 + 8 + 16 = 176. Each of the five strings adds
                // 2 * (length + 1), so with all strings null the result is 186.
                return 96 + 16 + 40    //GUIDs
                    + 8 + 16
                    + 2 * (
                            + (ExportName ?? string.Empty).Length + 1
                            + (ExportDescription ?? string.Empty).Length + 1
                            + (FileNameFormat ?? string.Empty).Length + 1
                            + (ExportFolder ?? string.Empty).Length + 1
                            + (ExportColumns ?? string.Empty).Length + 1
                            );
            }
        }
    }
}

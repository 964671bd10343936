using Microsoft.EntityFrameworkCore;
using WelviRo;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;

namespace LorsaVik.Models
{
    #pragma warning disable IDE1006 // Naming Styles

    /// <summary>
    /// Table name is set to ReviewStdCmts2 so the class maps to that table by name.
    /// </summary>
    [Table("ReviewStdCmts2")]
    [Index("AlterDate", Name = "IX_ReviewStdCmts2_AlterDate")]
    [Index("CommentType", "StdCmtId", "ClubId", Name = "IX_ReviewStdCmts2_CommentType_StdCmtId_ClubId")]
    public class ReviewStdCmts2
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ReviewStdCmt2 ReviewStdCmtId={0}", ReviewStdCmtId);
            sbuf.AppendFormat(", StdCmtId={0}", StdCmtId);
            sbuf.AppendFormat(", ClubId={0}", ClubId);
            sbuf.AppendFormat(", CommentType={0}", CommentType);
            sbuf.AppendFormat(", Locale={0}", Locale);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // Four strings are counted; with all null the estimate is 200 + 4 * 2 = 208 bytes.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 8 + 48 + 32 + 24 + 88;

                iChars = (Locale == null ? 0 : Locale.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (Comment == null ? 0 : Comment.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (ShortDesc == null ? 0 : ShortDesc.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (MediumDesc == null ? 0 : MediumDesc.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }


        [Key]
        public Guid ReviewStdCmtId { get; set; }

        public int StdCmtId { get; set; } = 0;

        /// <summary>
        /// Unicode(false) stores the locale as non-Unicode text, up to 50 chars.
        /// </summary>
        [StringLength(50)]
        [Unicode(false)]
        public string? Locale { get; set; }

        public int ClubId { get; set; } = 0;

        [StringLength(2000)]
        public string? Comment { get; set; }

        [StringLength(50)]
        public string? ShortDesc { get; set; }

        [StringLength(255)]
        public string? MediumDesc { get; set; }

        public Guid CompTypeId { get; set; }

        public Guid ReviewSetId { get; set; }

        public int ShortcutKey { get; set; } = 0;

        public int CommentType { get; set; } = 0;

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        /// <summary>
        /// smalldatetime has less precision than the datetime columns in the other tables.
        /// </summary>
        [Column(TypeName = "smalldatetime")]
        public DateTime AlterDate { get; set; }
    }
}

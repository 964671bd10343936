using Microsoft.EntityFrameworkCore;
using WelviRo;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;



namespace LorsaVik.Models
{
    #pragma warning disable IDE1006 // Naming Styles

    /// <summary>
    /// Maps to Users, with an AlterDate index for change tracking.
    /// </summary>
    [Index("AlterDate", Name = "IX_Users_AlterDate")]
    public class User
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("User UserId={0}", UserId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }

        /// <summary>
        /// The formal name is built from the name parts on each read; the text itself comes from
        /// MELRADEX_FormalName.
        /// </summary>
        public string FormalName
        {
            get
            {
                // The locals are typed as non-null string while the properties are nullable, so
                // null values reach MELRADEX_FormalName as is.
                string sFirst = this.FirstName;
                string sMiddle = this.MiddleName;
                string sLast = this.LastName;
                string sSuffix = this.NameSuffix;
                string sHonors = this.Honors;
                // The name parts are passed in the order first, last, middle, suffix, honors,
                // which is not the order of the locals above.
                return MELRADEXBaseSource.cMELRADEX.MELRADEX_FormalName(sFirst, sLast, sMiddle, sSuffix, sHonors, "");
            }
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // Eight strings are counted; with all null the estimate is 180 + 8 * 2 = 196 bytes.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 8 + 64 + 12 + 96;

                iChars = (LogonName == null ? 0 : LogonName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (FirstName == null ? 0 : FirstName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (MiddleName == null ? 0 : MiddleName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (LastName == null ? 0 : LastName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (NameSuffix == null ? 0 : NameSuffix.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (Honors == null ? 0 : Honors.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (InformalName == null ? 0 : InformalName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (Email == null ? 0 : Email.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }

        [Key]
        public int UserId { get; set; }

        [StringLength(50)]
        public string? LogonName { get; set; }

        [StringLength(255)]
        public string? FirstName { get; set; }

        [StringLength(255)]
        public string? MiddleName { get; set; }

        [StringLength(255)]
        public string? LastName { get; set; }

        [StringLength(50)]
        public string? NameSuffix { get; set; }

        [StringLength(255)]
        public string? Honors { get; set; }

        [StringLength(255)]
        public string? InformalName { get; set; }

        [StringLength(255)]
        public string? Email { get; set; }

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        /// <summary>
        /// Starts as an empty list, so club memberships can be added without a null check.
        /// </summary>
        [InverseProperty("User")]
        public virtual ICollection<UsersInClub> UsersInClubs { get; set; } = new List<UsersInClub>();
    }
}

using Microsoft.EntityFrameworkCore;
using WelviRo;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace LorsaVik.Models
{
    #pragma warning disable IDE1006 // Naming Styles

    /// <summary>
    /// A composite key of ClubId and UserId allows each user to belong to each club at most once.
    /// </summary>
    [PrimaryKey("ClubId", "UserId")]
    [Index("AlterDate", Name = "IX_UsersInClubs_AlterDate")]
    [Index("UserId", Name = "IX_UsersInClubs_UserId")]
    public class UsersInClub
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("UserInClub UserId={0}", UserId);
            sbuf.AppendFormat(", ClubId={0}", ClubId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 28 + 8 + 80;

                iChars = (ClubMemberId == null ? 0 : ClubMemberId.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }


        [Key]
        public int ClubId { get; set; }

        [Key]
        public int UserId { get; set; }

        public bool Competing { get; set; } = false;

        public bool LifeMember { get; set; } = false;

        public bool Active { get; set; } = false;

        /// <summary>
        /// Expires is non-nullable, so a membership without an expiry is stored as the default
        /// DateTime.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime Expires { get; set; }

        [StringLength(255)]
        public string? ClubMemberId { get; set; }

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        /// <summary>
        /// The foreign key is UserId, so a membership row must point at an existing user.
        /// </summary>
        [ForeignKey("UserId")]
        [InverseProperty("UsersInClubs")]
        public virtual User User { get; set; } = null!;
    }
}

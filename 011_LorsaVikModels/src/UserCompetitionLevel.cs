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
    /// A composite key of UserId, ClubId and CompTypeId allows one level per user for each
    /// competition type in each club.
    /// </summary>
    [PrimaryKey("UserId", "ClubId", "CompTypeId")]
    [Index("AlterDate", Name = "IX_UserCompetitionLevels_AlterDate")]
    public class UserCompetitionLevel
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("UserCompetitionLevel UserId={0}", UserId);
            sbuf.Append($", ClubId={ClubId}");
            sbuf.AppendFormat(", CompLevelId={0}", CompLevelId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // No strings, so the estimate is a constant of 100 bytes.
            get
            {
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 8 + 12 + 32 + 48;

                return iSize;
            }
        }

        [Key]
        public int UserId { get; set; }

        [Key]
        public int ClubId { get; set; }

        [Key]
        public Guid CompTypeId { get; set; }

        /// <summary>
        /// CompLevelId is the only value column, so changing a user's level means updating this
        /// row; the key columns stay fixed.
        /// </summary>
        public Guid CompLevelId { get; set; }

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }
    }
}

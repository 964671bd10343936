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
    /// Maps to ShowStyles, indexed by ClubId so each club's styles can be listed.
    /// </summary>
    [Index("AlterDate", Name = "IX_ShowStyles_AlterDate")]
    [Index("ClubId", Name = "IX_ShowStyles_ClubId")]
    public class ShowStyle
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ShowStyle ShowStyleId={0}", ShowStyleId);
            sbuf.AppendFormat(", ClubId={0}", ClubId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // Only StyleName and StyleDescription vary; for example a 9-char name and null
            // description give 488 + 20 + 2 = 510 bytes.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 88 + 72 + 32 + 280;

                iChars = (StyleName == null ? 0 : StyleName.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (StyleDescription == null ? 0 : StyleDescription.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }

        [Key]
        public Guid ShowStyleId { get; set; }

        public int ClubId { get; set; } = 0;

        [StringLength(255)]
        public string? StyleName { get; set; }

        [StringLength(2000)]
        public string? StyleDescription { get; set; }

        public short StyleType { get; set; } = 0;

        public short DefaultTransition { get; set; } = 0;

        /// <summary>
        /// Times are float here, while ImagesInCompetition keeps ShowTransTime and ShowInterval as
        /// int.
        /// </summary>
        public float DefaultTransTime { get; set; } = 0;

        public float DefaultInterval { get; set; } = 0;

        public float ImageTitleDuration { get; set; } = 0;

        public float SubgroupTitleDuration { get; set; } = 0;

        public float BlankDuration { get; set; } = 0;

        public int Option1 { get; set; } = 0;

        public int Option2 { get; set; } = 0;

        public double FloatOption1 { get; set; } = 0.0D;

        public double FloatOption2 { get; set; } = 0.0D;

        /// <summary>
        /// DeadlineTime is a plain datetime with no null value, so an unset deadline is stored as
        /// the default DateTime.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime DeadlineTime { get; set; }

        /// <summary>
        /// Holds an AwardId with no declared foreign key.
        /// </summary>
        public Guid AwardId { get; set; }

        public int AwardFilter { get; set; } = 0;

        public int MinScore { get; set; } = 0;

        public int SortOption { get; set; } = 0;

        public bool ShowFullScreen { get; set; } = false;

        public bool ShowFullScreenTitles { get; set; } = false;

        public bool ShowScores { get; set; } = false;

        public bool ShowWinners { get; set; } = false;

        public bool ShowAuthors { get; set; } = false;

        public bool ShowNonWinningAuthors { get; set; } = false;

        public bool FillScreen { get; set; } = false;

        public bool GroupAcceptances { get; set; } = false;

        public bool AdvanceWithTimer { get; set; } = false;

        public bool UseTimer { get; set; } = false;

        public bool UseDeadLine { get; set; } = false;

        public bool CombineLevels { get; set; } = false;

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }
    }
}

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
    /// Maps to ImageJudgings; the three-column index serves lookups of one judge's score on one
    /// image in one competition.
    /// </summary>
    [Index("AlterDate", Name = "IX_ImageJudgings_AlterDate")]
    [Index("CompetitionId", "ImageId", "JudgeId", Name = "IX_ImageJudgings_CompId_ImageId_JudgeId")]
    [Index("ImageId", Name = "IX_ImageJudgings_ImageId")]
    public class ImageJudging
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ImageJudging ImageId={0}", ImageId);
            sbuf.AppendFormat(", CompetitionId={0}", CompetitionId);
            sbuf.AppendFormat(", JudgingId={0}", JudgingId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // No strings, so the estimate is a constant of 200 bytes whatever the values.
            get
            {
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 8 + 8 + 48 + 32 + 104;

                return iSize;
            }
        }


        [Key]
        public Guid JudgingId { get; set; }

        public Guid CompetitionId { get; set; }

        public int Rank { get; set; } = 0;

        public int SeqId { get; set; } = 0;

        public short SeqImageNum { get; set; } = 0;

        public int ImageId { get; set; } = 0;

        public int JudgeId { get; set; } = 0;

        public short JudgingPass { get; set; } = 0;

        public float Score { get; set; } = 0;

        /// <summary>
        /// Holds an ImageReviewId with no declared foreign key; nothing in this class ties it to an
        /// ImageReview row.
        /// </summary>
        public Guid ImageReviewId { get; set; }

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }
    }
}

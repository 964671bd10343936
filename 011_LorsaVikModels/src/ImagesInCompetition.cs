/*
 * Maps one row of the ImagesInCompetition table, which links an Image to a competition and holds
 * its placing, scores, votes, slideshow timing and an optional title override. ToString builds a
 * one-line log text from the key, date, file, score, place and title. ClassSize gives a rough byte
 * estimate that grows with the title length. The Image navigation pairs with
 * Image.ImagesInCompetitions through ImageId.
 */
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
    /// The key is the pair CompetitionId and ImageId, so a given image can have only one row per
    /// competition. The [Key] marks on both properties name the same two columns.
    /// </summary>
    [PrimaryKey("CompetitionId", "ImageId")]
    [Table("ImagesInCompetition")]
    [Index("AlterDate", Name = "IX_ImagesInCompetition_AlterDate")]
    [Index("CompetitionId", "SeqId", Name = "IX_ImagesInCompetition_CompIdSeqId")]
    [Index("CompetitionId", "CompLevelSequence", "Sequence", Name = "IX_ImagesInCompetition_ID_CompLevelSeq_Seq")]
    public class ImagesInCompetition
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ImageInCompetition ImageId={0}", ImageId);
            sbuf.AppendFormat(", CompetitionId={0}", CompetitionId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            sbuf.AppendFormat(", FileId={0}", FileId);
            // The n2 format prints RealScore with group separators and two decimals in the current
            // culture, so 8.5 prints as 8.50.
            sbuf.AppendFormat(", RealScore={0:n2}", RealScore);
            sbuf.AppendFormat(", Place={0}", Place);
            // A null TitleOverride is formatted as empty text, so the output then ends with
            // "TitleOverride=".
            sbuf.AppendFormat(", TitleOverride={0}", TitleOverride);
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
                int iSize = 16 + 8 + 48 + 64 + 176;

                // The +1 counts one char even when the title is null or empty. A null title adds 2
                // bytes to the base of 312, and a 10-char title adds 22, giving 334.
                iChars = (TitleOverride == null ? 0 : TitleOverride.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }

        [Key]
        public Guid CompetitionId { get; set; }

        [Key]
        public int ImageId { get; set; }

        public Guid CompLevelId { get; set; }

        public short CompLevelSequence { get; set; } = 0;

        public int Sequence { get; set; } = 0;

        public short SeqImageNum { get; set; } = 0;

        public short SeqNumImages { get; set; } = 0;

        public int SeqId { get; set; } = 0;

        public int OrigClubId { get; set; } = 0;

        public Guid FileId { get; set; }

        public int Place { get; set; } = 0;

        public int Score { get; set; } = 0;

        public int Rank { get; set; } = 0;

        public float ComputedRank { get; set; } = 0;

        public float RealScore { get; set; } = 0;

        public bool AllowSubmitToParentClub { get; set; } = false;

        public short ShowTransition { get; set; } = 0;

        public int ShowTransTime { get; set; } = 0;

        public int ShowInterval { get; set; } = 0;

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        public float VoteValue { get; set; } = 0.0F;

        public int VoteCount { get; set; } = 0;

        [StringLength(2000)]
        public string? TitleOverride { get; set; }

        /// <summary>
        /// null! only silences the nullable warning; the property stays null until it is set or
        /// loaded with the row.
        /// </summary>
        [ForeignKey("ImageId")]
        [InverseProperty("ImagesInCompetitions")]
        public virtual Image Image { get; set; } = null!;
    }
}

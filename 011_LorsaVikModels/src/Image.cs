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
    /// Maps to the Images table, with an index on AlterDate so rows changed since a given time can
    /// be found without a full scan.
    /// </summary>
    [Index("AlterDate", Name = "IX_Images_AlterDate")]
    public class Image
    {
        /// <summary>
        /// text override
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only ImageId, Title, AlterDate and PrimaryFileId are written; the other columns are
            // left out of the text.
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("Image ImageId={0}", ImageId);
            sbuf.Append($", Title={Title}");
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            sbuf.AppendFormat(", PrimaryFileId={0}", PrimaryFileId);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // Estimate is a fixed base plus two bytes per char of each string, counting one extra
            // char per string; a null string still adds 2 bytes.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 32 + 40 + 52 + 184;

                // Example: a 10-char Title adds (10 + 1) * 2 = 22 bytes; a null Title adds 2.
                iChars = (Title == null ? 0 : Title.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (OwnerImageId == null ? 0 : OwnerImageId.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (AuthorImageId == null ? 0 : AuthorImageId.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (MetadataSummary == null ? 0 : MetadataSummary.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (ImageHash == null ? 0 : ImageHash.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }


        [Key]
        public int ImageId { get; set; }

        [StringLength(2000)]
        public string? Title { get; set; }

        public int OwnerId { get; set; } = 0;

        public int AuthorId { get; set; } = 0;

        [StringLength(255)]
        public string? OwnerImageId { get; set; }

        [StringLength(255)]
        public string? AuthorImageId { get; set; }

        public bool IsSequence { get; set; } = false;

        public bool Wildlife { get; set; } = false;

        public float AspectRatio { get; set; }

        [Column(TypeName = "datetime")]
        public DateTime CatalogedDate { get; set; }

        public short NumInSequence { get; set; } = 0;

        public short ImageType { get; set; } = 0;

        public int SeqImageId { get; set; } = 0;

        public int Flags { get; set; } = 0;

        /// <summary>
        /// Holds a FileId, but no foreign key is declared here, so nothing in this class keeps it
        /// matched to a row in ImageFiles.
        /// </summary>
        public Guid PrimaryFileId { get; set; }

        public bool UsedAsPrint { get; set; } = false;

        public bool UsedAsDigital { get; set; } = false;

        [StringLength(1024)]
        public string? MetadataSummary { get; set; }

        [StringLength(255)]
        public string? ImageHash { get; set; }

        [Column(TypeName = "datetime")]
        public DateTime ThumbFileDate { get; set; }

        public int ThumbSizeK { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        [Column(TypeName = "datetime")]
        public DateTime? ImageCreationDate { get; set; }

        public short ThumbWidth { get; set; } = 0;

        public short ThumbHeight { get; set; } = 0;

        /// <summary>
        /// Child collections start empty rather than null, so callers can add or loop without a
        /// null check.
        /// </summary>
        [InverseProperty("Image")]
        public virtual ICollection<ImageFile> ImageFiles { get; set; } = new List<ImageFile>();

        [InverseProperty("Image")]
        public virtual ICollection<ImageSeq> ImageSeqs { get; set; } = new List<ImageSeq>();

        [InverseProperty("Image")]
        public virtual ICollection<ImagesInCompetition> ImagesInCompetitions { get; set; } = new List<ImagesInCompetition>();
    }
}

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
    /// Maps to ImageReviews, with indexes for fetching reviews by competition or by image.
    /// </summary>
    [Index("AlterDate", Name = "IX_ImageReviews_AlterDate")]
    [Index("CompetitionId", Name = "IX_ImageReviews_CompetitionId")]
    [Index("ImageId", Name = "IX_ImageReviews_ImageId")]
    public class ImageReview
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ImageReview ImageId={0}", ImageId);
            sbuf.AppendFormat(", CompetitionId={0}", CompetitionId);
            sbuf.AppendFormat(", ImageReviewId={0}", ImageReviewId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // StdCmtText and SliderText are not counted, so the estimate is too small when they
            // hold text.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 48 + 120 + 44 + 248;

                iChars = (Comment == null ? 0 : Comment.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (StdCmts == null ? 0 : StdCmts.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (AudioFile == null ? 0 : AudioFile.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (ImageFile == null ? 0 : ImageFile.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                iChars = (CommentFile == null ? 0 : CommentFile.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }


        [Key]
        public Guid ImageReviewId { get; set; }

        public int ImageId { get; set; } = 0;

        public int ImageOwnerId { get; set; } = 0;

        public int ReviewerId { get; set; } = 0;

        public Guid CompetitionId { get; set; }

        public Guid ReviewSetId { get; set; }

        /// <summary>
        /// No StringLength, so the comment text has no length limit set by this model.
        /// </summary>
        public string? Comment { get; set; }

        public float CropLeft { get; set; } = 0;

        public float CropTop { get; set; } = 0;

        public float CropWidth { get; set; } = 0;

        public float CropHeight { get; set; } = 0;

        public short ReviewPass { get; set; } = 0;

        public int Rank { get; set; } = 0;

        public float Score { get; set; } = 0;

        public byte Stars { get; set; } = 0;

        public byte Colors { get; set; } = 0;

        /// <summary>
        /// Limited to 1000 chars; the estimate allows (length + 1) * 2 bytes, so a full 1000 chars
        /// adds 2002 bytes.
        /// </summary>
        [StringLength(1000)]
        public string? StdCmts { get; set; }

        public float Composition { get; set; } = 0;

        public float Uniqueness { get; set; } = 0;

        public float SubjectInterest { get; set; } = 0;

        public float Style { get; set; } = 0;

        public float Technique { get; set; } = 0;

        /// <summary>
        /// Stored as datetime, so a value outside the range of that type may not be kept exactly.
        /// </summary>
        [Column(TypeName = "datetime")]
        public DateTime Expiration { get; set; }

        public bool IsPublic { get; set; } = false;

        public bool IsMemberView { get; set; } = false;

        [StringLength(255)]
        public string? AudioFile { get; set; }

        [StringLength(255)]
        public string? ImageFile { get; set; }

        [StringLength(255)]
        public string? CommentFile { get; set; }

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        public string? StdCmtText { get; set; }

        public string? SliderText { get; set; }
    }
}

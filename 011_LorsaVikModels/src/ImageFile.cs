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
    /// ImageId is indexed because files are looked up by their owning image.
    /// </summary>
    [Index("AlterDate", Name = "IX_ImageFiles_AlterDate")]
    [Index("ImageId", Name = "IX_ImageFiles_ImageId")]
    public class ImageFile
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(2048);
            sbuf.AppendFormat("ImageFile FileId={0}", FileId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // Only FileSuffix is counted as variable text; with a null suffix the result is the
            // base plus 2 bytes.
            get
            {
                int iChars;
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 24 + 8 + 48 + 136;

                iChars = (FileSuffix == null ? 0 : FileSuffix.Length) + 1;            // a c# string object                       : 24 + count of chars * 2 bytes per char
                iSize += iChars * 2;                        // size of chars buffer

                return iSize;
            }
        }


        /// <summary>
        /// FileId is a Guid key, so a new file needs an id assigned before it is saved.
        /// </summary>
        [Key]
        public Guid FileId { get; set; }

        public int OwnerId { get; set; } = 0;

        public int ImageId { get; set; } = 0;

        public int PixelWidth { get; set; } = 0;

        public int PixelHeight { get; set; } = 0;

        public int ImageSizeK { get; set; } = 0;

        [StringLength(255)]
        public string? FileSuffix { get; set; }

        public int PixelFormat { get; set; } = 0;

        public bool FileExists { get; set; } = false;

        public bool IsActive { get; set; } = false;

        [Column(TypeName = "datetime")]
        public DateTime PurgeDate { get; set; }

        [Column(TypeName = "datetime")]
        public DateTime FileDate { get; set; }

        public int Flags { get; set; } = 0;

        public int ImageSizeType { get; set; } = 0;

        public bool IsPrimary { get; set; } = false;

        public int AlterUser { get; set; } = 0;

        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        /// <summary>
        /// The foreign key is ImageId, so each file row must point at an existing image; the
        /// non-null navigation is filled in by Entity Framework on load.
        /// </summary>
        [ForeignKey("ImageId")]
        [InverseProperty("ImageFiles")]
        public virtual Image Image { get; set; } = null!;
    }
}

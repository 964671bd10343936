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
    /// The ImageId and SeqImageNum index is not unique, so the same position in a sequence may be
    /// used twice.
    /// </summary>
    [Index("AlterDate", Name = "IX_ImageSeqs_AlterDate")]
    [Index("ImageId", "SeqImageNum", Name = "IX_ImageSeqs_ImageId_SeqImageNum", IsUnique = false)]
    public class ImageSeq
    {
        public override string ToString()
        {
            StringBuilder sbuf = new StringBuilder(1024);
            sbuf.AppendFormat("ImageSeq ImageSeqId={0}", ImageSeqId);
            sbuf.AppendFormat(", ImageId={0}", ImageId);
            sbuf.AppendFormat(", SubImageId={0}", SubImageId);
            sbuf.AppendFormat(", AlterDate={0}", AlterDate);
            return sbuf.ToString();
        }
        /// <summary>
        /// estimated size of this instance
        /// </summary>
        public int ClassSize
        {
            // No strings, so the estimate is a constant of 92 bytes.
            get
            {
                // from .NET CLR Memory Analyzer documentation:
                //The size, in bytes, of the HeapSize object minus the size of all of its data members that are 
                //reference  types and  types that derive from the  System.ValueType  structure.   
                // This value does not include the sizes of any referenced objects.
                int iSize = 16 + 8 + 20 + 48;

                return iSize;
            }
        }


        [Key]
        public Guid ImageSeqId { get; set; }

        public int ImageId { get; set; } = 0;

        public short SeqImageNum { get; set; } = 0;

        /// <summary>
        /// SubImageId holds an image id but has no navigation or foreign key declared here.
        /// </summary>
        public int SubImageId { get; set; } = 0;

        public int Flags { get; set; } = 0;

        public int AlterUser { get; set; } = 0;

        /// <summary>
        /// Stored as smalldatetime, which holds less precision than the datetime columns elsewhere.
        /// </summary>
        [Column(TypeName = "smalldatetime")]
        public DateTime AlterDate { get; set; }

        [ForeignKey("ImageId")]
        [InverseProperty("ImageSeqs")]
        public virtual Image Image { get; set; } = null!;
    }
}

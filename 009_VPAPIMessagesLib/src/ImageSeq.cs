using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// One sub-image of an image sequence and its place in that sequence.
    /// </summary>
    public class ImageSeq
    {
        public Guid ImageSeqId {  get; set; }
        public int ImageId {  get; set; }
        public short SeqImageNum {  get; set; }
        public int SubImageId {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            // Both the sequence's ImageId and the SubImageId are shown, since one sub-image can be
            // logged under several sequences.
            sb.AppendFormat("ImageSeq ImageSeqId={0}", ImageSeqId);
            sb.AppendFormat(", ImageId={0}", ImageId);
            sb.AppendFormat(", SubImageId={0}", SubImageId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // The value is always 92 bytes, whatever the fields hold.
                return 16 + 8 + 20 + 48;
            }
        }
    }
}

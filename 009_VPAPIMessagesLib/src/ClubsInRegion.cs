/*
 * Holds one link between a region id and a club id, with its alteration time. ToString prints all
 * three fields, and ClassSize is a constant because the record holds no strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
    
namespace VPAPIMessagesLib
{
    public class ClubsInRegion
    {
        public int RegionId {  get; set; }
        public int ClubId {  get; set; }
        public System.DateTime AlterDate {  get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ClubInRegion RegionId={0}", RegionId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        public Int32 ClassSize
        {
            get
            {
                // Always 40, whatever the field values.
                return 24 + 8 + 8;
            }
        }
    }
}

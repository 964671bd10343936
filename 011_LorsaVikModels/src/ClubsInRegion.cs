/*
 * Maps a row in the ClubsInRegion table that places a club in a region, with a composite key of
 * RegionID then ClubID, so each pair can appear only once. The separate ClubId index serves
 * lookups by club, which the key cannot serve alone because RegionId leads it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[PrimaryKey(nameof(RegionId), nameof(ClubId))]
[Table("ClubsInRegion")]
[Index(nameof(AlterDate), Name = "IX_ClubsInRegion_AlterDate")]
[Index(nameof(ClubId), Name = "IX_ClubsInRegion_ClubId")]
public class ClubsInRegion
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("ClubInRegion RegionId={0}", RegionId);
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // There are no text fields, so the estimate is always 40.
            return 24 +      // fields
                8 +         // 1 pointer
                8;         // object header
        }
    }

    [Key]
    [Column("RegionID")]
    public int RegionId { get; set; }

    [Key]
    [Column("ClubID")]
    public int ClubId { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

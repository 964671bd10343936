/*
 * Maps a club's competition type, holding entry limits, points per result, image size limits,
 * score range and method, and a default level key, with indexes on AlterDate and ClubId.
 * Competitions using the type point to it through CompTypeId and appear in the Competitions
 * collection. ToString prints the key, club and change date, and ClassSize estimates size from
 * three text fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_CompetitionTypes_AlterDate")]
[Index(nameof(ClubId), Name = "IX_CompetitionTypes_ClubId")]
public class CompetitionType
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompetitionType CompTypeId={0}", CompTypeId.ToString());
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 360. TypeName "Print", TypeCode "P" and a null Description give
            // 360 + 12 + 4 + 2 = 378.
            return 208 + // fields
                72 +
                40 +
                8 +
                32 +
                ((TypeName ?? string.Empty).Length + 1 << 1) +
                ((TypeCode ?? string.Empty).Length + 1 << 1) +
                ((Description ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid CompTypeId { get; set; }

    public int ClubId { get; set; }

    [StringLength(255)]
    public string? TypeName { get; set; }

    [StringLength(10)]
    public string? TypeCode { get; set; }

    /// <summary>
    /// There is no StringLength here, so EF Core sets no maximum length, unlike the other text
    /// fields. ClassSize still counts it like the rest.
    /// </summary>
    public string? Description { get; set; }

    public short EntriesPerPerson { get; set; }

    public short EntriesPerClub { get; set; }

    public short MaxEntriesPerClub { get; set; }

    public short PointsForBest { get; set; }

    [Column("PointsForWW")]
    public short PointsForWw { get; set; }

    public short PointsForAcceptance { get; set; }

    public short PointsForAnyEntry { get; set; }

    public int MaxWidth { get; set; }

    public int MaxHeight { get; set; }

    public int Flags { get; set; }

    public Guid DefaultLevelId { get; set; }

    public short MaxAwardsPerPerson { get; set; }

    public int MaxTotalImages { get; set; }

    public short MaxCharsInTitle { get; set; }

    public short MaxImagesInSeq { get; set; }

    public float LowScore { get; set; }

    public float HighScore { get; set; }

    public short ScoreDecimals { get; set; }

    public short ScoreMethod { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }

    [InverseProperty("CompType")]
    public virtual ICollection<Competition> Competitions { get; set; } = new List<Competition>();
}

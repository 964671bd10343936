/*
 * Maps one award row for Entity Framework Core, with database indexes on AlterDate and AwardSetId,
 * column lengths set by StringLength, and a required link to the AwardSet that owns it through
 * AwardSetId. ToString gives a one-line description from the key and change date. ClassSize gives
 * a rough byte estimate of an instance that grows with the length of its six text fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_Awards_AlterDate")]
[Index(nameof(AwardSetId), Name = "IX_Awards_AwardSetId")]
public class Award
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("Award AwardId={0}", AwardId.ToString());
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constant terms add to 328, and each text field adds (length + 1) * 2 because the
            // shift binds after the addition. A null field counts as empty and adds 2. For
            // example, AwardName "Gold" with every other string null gives 328 + 10 + 5 * 2 = 348.
            return 184 +  // fields
                8 * 7 +          // 7 pointers
                48 +
                8 +
                32 +
                ((AwardName ?? string.Empty).Length + 1 << 1) +
                ((AwardShortName ?? string.Empty).Length + 1 << 1) +
                ((AwardNameJudge ?? string.Empty).Length + 1 << 1) +
                ((AwardShortNameJudge ?? string.Empty).Length + 1 << 1) +
                ((Description ?? string.Empty).Length + 1 << 1) +
                ((CultureCode ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid AwardId { get; set; }

    public Guid AwardSetId { get; set; }

    [StringLength(255)]
    public string? AwardName { get; set; }

    [StringLength(20)]
    public string? AwardShortName { get; set; }

    [StringLength(255)]
    public string? AwardNameJudge { get; set; }

    [StringLength(20)]
    public string? AwardShortNameJudge { get; set; }

    [StringLength(2000)]
    public string? Description { get; set; }

    [StringLength(50)]
    public string? CultureCode { get; set; }

    public int AwardNumeric { get; set; }

    public int HighestAwardNumeric { get; set; }

    public int LowestAwardNumeric { get; set; }

    public int MinScore { get; set; }

    public int MaxScore { get; set; }

    public bool OnlyWildlife { get; set; }

    public bool ByLevels { get; set; }

    public bool MultiComp { get; set; }

    public short MinToGrant { get; set; }

    public short MaxToGrant { get; set; }

    public short PctToGrant { get; set; }

    public int MinEntriesToGrant { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }

    /// <summary>
    /// Pairs with AwardSet.Awards. The null! initializer only silences nullable warnings, so on a
    /// new instance this stays null until EF Core loads or fixes up the related set.
    /// </summary>
    [ForeignKey(nameof(AwardSetId))]
    [InverseProperty("Awards")]
    public virtual AwardSet AwardSet { get; set; } = null!;
}

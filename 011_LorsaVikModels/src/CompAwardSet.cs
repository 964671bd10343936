/*
 * Maps the link between a competition and an award set, keyed by the pair CompetitionId,
 * AwardSetId, so the same set is attached to a competition at most once. Indexes on AlterDate and
 * CompetitionId back date-based and per-competition queries. No navigation properties tie the keys
 * to the Competition or AwardSet entities.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[PrimaryKey(nameof(CompetitionId), nameof(AwardSetId))]
[Index(nameof(AlterDate), Name = "IX_CompAwardSets_AlterDate")]
[Index(nameof(CompetitionId), Name = "IX_CompAwardSets_CompetitionId")]
public class CompAwardSet
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompAwardSet AwardSetId={0}", AwardSetId);
        sb.AppendFormat(", CompetitionId={0}", CompetitionId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // Always 88, since the class holds no strings.
            return 40 +      // fields
                8 +
                8 +
                32;
        }
    }

    [Key]
    public Guid CompetitionId { get; set; }

    [Key]
    public Guid AwardSetId { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

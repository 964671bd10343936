/*
 * Maps one judge assignment for a competition under its own CompJudgeId key. Because no uniqueness
 * is declared on CompetitionId and JudgeId, the same judge can appear in several rows of one
 * competition. Indexes on AlterDate and CompetitionId serve change tracking by date and
 * per-competition lookups.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_CompetitionJudges_AlterDate")]
[Index(nameof(CompetitionId), Name = "IX_CompetitionJudges_CompetitionId")]
public class CompetitionJudge
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompetitionJudge CompJudgeId={0}", CompJudgeId);
        sb.AppendFormat(", CompetitionId={0}", CompetitionId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 144. JudgeName "Chief" with null Comments gives 144 + 12 + 2 =
            // 158.
            return 72 +      // fields
                8 * 2 +     // 2 pointers
                16 +
                8 +
                32 +
                ((JudgeName ?? string.Empty).Length + 1 << 1) +
                ((Comments ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid CompJudgeId { get; set; }

    public Guid CompetitionId { get; set; }

    public int JudgeId { get; set; }

    [StringLength(255)]
    public string? JudgeName { get; set; }

    [StringLength(2000)]
    public string? Comments { get; set; }

    public int ScoringMachineId { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

/*
 * Maps one level within a club's competition type, with a sequence number, a short code and a
 * name. Indexes cover AlterDate and ClubId. CompTypeId is a plain key with no navigation to
 * CompetitionType, so EF Core does not relate the two through this class.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_CompetitionLevels_AlterDate")]
[Index(nameof(ClubId), Name = "IX_CompetitionLevels_ClubId")]
public class CompetitionLevel
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompetitionLevel CompLevelId={0}", CompLevelId.ToString());
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 156. CompLevelCode "A" and LevelName "Advanced" give 156 + 4 +
            // 18 = 178.
            return 80 +  // fields
                20 +
                16 +
                8 +
                32 +
                ((CompLevelCode ?? string.Empty).Length + 1 << 1) +
                ((LevelName ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid CompLevelId { get; set; }

    public int ClubId { get; set; }

    public Guid CompTypeId { get; set; }

    public short LevelSequence { get; set; }

    [StringLength(10)]
    public string? CompLevelCode { get; set; }

    [StringLength(50)]
    public string? LevelName { get; set; }

    public bool IsActive { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

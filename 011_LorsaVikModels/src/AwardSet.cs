/*
 * Maps an award set row owned by a club, indexed on AlterDate and ClubId, and holds the Awards
 * that point back to it through Award.AwardSetId. ToString and ClassSize give a short description
 * and a rough size estimate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_AwardSets_AlterDate")]
[Index(nameof(ClubId), Name = "IX_AwardSets_ClubId")]
public class AwardSet
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("AwardSet AwardSetId={0}", AwardSetId);
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 92, plus (length + 1) * 2 for SetName, so a null name gives 94
            // and "Open" gives 102.
            return 48 +      // fields
                12 +
                8 +
                8 +
                16 +       // object header
                ((SetName ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid AwardSetId { get; set; }

    public int ClubId { get; set; }

    [StringLength(255)]
    public string? SetName { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }

    /// <summary>
    /// Starts as an empty list, so awards can be added to a new set without a null check.
    /// </summary>
    [InverseProperty("AwardSet")]
    public virtual ICollection<Award> Awards { get; set; } = new List<Award>();
}

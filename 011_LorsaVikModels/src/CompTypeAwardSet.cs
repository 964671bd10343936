/*
 * Maps the link between a competition type and an award set, with a composite key of CompTypeId
 * then AwardSetId, so a set is attached to a type at most once. Only AlterDate is indexed, and
 * ToString prints the key pair with the change date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[PrimaryKey(nameof(CompTypeId), nameof(AwardSetId))]
[Index(nameof(AlterDate), Name = "IX_CompTypeAwardSets_AlterDate")]
public class CompTypeAwardSet
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompTypeAwardSet CompTypeId={0}", CompTypeId.ToString());
        sb.AppendFormat(", AwardSetId={0}", AwardSetId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // Always 88, since no text fields are counted.
            return 40 +    // fields
                8 +
                8 +
                32;
        }
    }

    [Key]
    public Guid CompTypeId { get; set; }

    [Key]
    public Guid AwardSetId { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

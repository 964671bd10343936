/*
 * Maps a node in a club's tree of competition groups, along with per-group entry and award limits.
 * The unique Tree index on ClubId, CompGroupParentId and CompGroupName stops two groups with the
 * same parent in one club from sharing a name. No navigation properties link groups to each other,
 * so the tree is walked through CompGroupParentId values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_CompetitionGroups_AlterDate")]
[Index(nameof(ClubId), Name = "IX_CompetitionGroups_ClubId")]
[Index(nameof(ClubId), nameof(CompGroupParentId), nameof(CompGroupName), Name = "IX_CompetitionGroups_Tree", IsUnique = true)]
public class CompetitionGroup
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompetitionGroup CompLevelId={0}", CompGroupId.ToString());
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 152, so a null CompGroupName gives 154 and "Colour" gives 166.
            return 80 +  // fields
                8 * 3 +          // 3 pointers
                8 +
                8 +
                32 +
                ((CompGroupName ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid CompGroupId { get; set; }

    [Column("ClubID")]
    public int ClubId { get; set; }

    public Guid CompGroupParentId { get; set; }

    [StringLength(255)]
    public string? CompGroupName { get; set; }

    public short EntriesPerPerson { get; set; }

    public short EntriesPerClub { get; set; }

    public short MaxEntriesPerClub { get; set; }

    public short MaxAwardsPerPerson { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

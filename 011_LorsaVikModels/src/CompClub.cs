/*
 * Maps the guest clubs taking part in a club's competition, keyed by ClubId, CompetitionId and
 * GuestClubId together, so each guest is listed once per host club and competition. Each row links
 * back to its Competition through CompetitionId and appears in Competition.CompClubs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[PrimaryKey(nameof(ClubId), nameof(CompetitionId), nameof(GuestClubId))]
[Index(nameof(AlterDate), Name = "IX_CompClubs_AlterDate")]
public class CompClub
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("CompClub ClubId={0}", ClubId);
        sb.AppendFormat(", GuestClubId={0}", GuestClubId);
        sb.AppendFormat(", CompetitionId={0}", CompetitionId);
        sb.AppendFormat(", Flags={0}", Flags);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // Always 84, since no text fields are counted.
            return 48 +      // fields
                12 +
                8 +
                16;        // object header
        }
    }

    [Key]
    public int ClubId { get; set; }

    [Key]
    public Guid CompetitionId { get; set; }

    [Key]
    public int GuestClubId { get; set; }

    public int Flags { get; set; }

    /// <summary>
    /// A smalldatetime column rounds to the nearest minute, so seconds in AlterDate are lost on
    /// save, unlike the datetime columns in the other models.
    /// </summary>
    [Column(TypeName = "smalldatetime")]
    public DateTime AlterDate { get; set; }

    [ForeignKey(nameof(CompetitionId))]
    [InverseProperty("CompClubs")]
    public virtual Competition Competition { get; set; } = null!;
}

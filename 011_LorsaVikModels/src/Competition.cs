/*
 * Maps a competition row owned by a club, with indexes on AlterDate, ClubId and IsOpen. It carries
 * schedule dates in local and UTC form, entry and image limits, and the type and group names
 * beside their keys. It refers to its CompetitionType through CompTypeId and holds the CompClub
 * rows for guest clubs, so EF Core can load a competition with its type and participating clubs.
 * ToString prints only the key, club and change date, and ClassSize estimates size from five text
 * fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_Competitions_AlterDate")]
[Index(nameof(ClubId), Name = "IX_Competitions_ClubId")]
[Index(nameof(IsOpen), Name = "IX_Competitions_IsOpen")]
public class Competition
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("Competition CompetitionId={0}", CompetitionId.ToString());
        sb.AppendFormat(", ClubId={0}", ClubId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 440. With CompetitionTitle "Spring Open" (11 characters) and
            // the other four strings null, the estimate is 440 + 24 + 4 * 2 = 472.
            return 240 +  // fields
                8 * 8 +          // 8 pointers
                40 +
                48 +
                48 +
                ((CompetitionTitle ?? string.Empty).Length + 1 << 1) +
                ((Judges ?? string.Empty).Length + 1 << 1) +
                ((Comments ?? string.Empty).Length + 1 << 1) +
                ((CompTypeName ?? string.Empty).Length + 1 << 1) +
                ((CompGroupName ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid CompetitionId { get; set; }

    [Column("ClubID")]
    public int ClubId { get; set; }

    [StringLength(255)]
    public string? CompetitionTitle { get; set; }

    [StringLength(255)]
    public string? Judges { get; set; }

    [StringLength(2000)]
    public string? Comments { get; set; }

    public Guid CompTypeId { get; set; }

    [StringLength(255)]
    public string? CompTypeName { get; set; }

    public Guid CompGroupId { get; set; }

    [StringLength(255)]
    public string? CompGroupName { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime CompDate { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime OpenDate { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime CloseDate { get; set; }

    /// <summary>
    /// The Column attribute keeps the database name UTCCompDate while the property uses Utc casing,
    /// so the string must match the table even if the property is renamed.
    /// </summary>
    [Column("UTCCompDate", TypeName = "datetime")]
    public DateTime UtccompDate { get; set; }

    [Column("UTCCloseDate", TypeName = "datetime")]
    public DateTime UtccloseDate { get; set; }

    public bool IsOpen { get; set; }

    public bool IsJudged { get; set; }

    public int MaxRandomSeq { get; set; }

    public int MaxWidth { get; set; }

    public int MaxHeight { get; set; }

    public short EntriesPerPerson { get; set; }

    public short EntriesPerClub { get; set; }

    public short MaxEntriesPerClub { get; set; }

    public short MaxAwardsPerPerson { get; set; }

    public int MaxTotalImages { get; set; }

    public short MaxCharsInTitle { get; set; }

    public short MaxImagesInSeq { get; set; }

    public short CompDateDuration { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }

    public short MaxVotesPerUser { get; set; }

    /// <summary>
    /// Stored as smalldatetime, so the voting close time is rounded to the minute, while the other
    /// dates use datetime.
    /// </summary>
    [Column("UTCVotingCloseDate", TypeName = "smalldatetime")]
    public DateTime UtcvotingCloseDate { get; set; }

    public int Flags2 { get; set; }

    /// <summary>
    /// CompTypeId is a non-nullable Guid, so EF Core treats this link as required. The null!
    /// initializer only quiets nullable warnings until the type is loaded.
    /// </summary>
    [ForeignKey(nameof(CompTypeId))]
    [InverseProperty("Competitions")]
    public virtual CompetitionType CompType { get; set; } = null!;

    [InverseProperty("Competition")]
    public virtual ICollection<CompClub> CompClubs { get; set; } = new List<CompClub>();
}

/*
 * Maps one granted-award row to the AwardsGranted table, tying an award to a competition, level,
 * user, image and club by key. It keeps display text such as the award, image, competition and
 * club names beside those keys. No navigation properties are declared, so those values are read
 * from the row itself. Indexes cover AlterDate and CompetitionId, and ToString and ClassSize
 * describe the instance and estimate its size.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Table("AwardsGranted")]
[Index(nameof(AlterDate), Name = "IX_AwardsGranted_AlterDate")]
[Index(nameof(CompetitionId), Name = "IX_AwardsGranted_CompetitionId")]
public class AwardsGranted
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("AwardGranted AwardId={0}", AwardGrantedId.ToString());
        sb.AppendFormat(", AwardId={0}", AwardId);
        sb.Append($", ClubId={ClubId}");
        sb.AppendFormat(", CompetitionId={0}", CompetitionId);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        return sb.ToString();
    }

    public int ClassSize
    {
        get
        {
            // The constants add to 324, and each of the seven text fields adds (length + 1) * 2. A
            // row with only ClubName "Arts" set gives 324 + 10 + 6 * 2 = 346.
            return 160 +  // fields
                28 +
                8 * 7 +          // 7 pointers
                16 +            // object header
                64 +
                ((AwardName ?? string.Empty).Length + 1 << 1) +
                ((AwardShortName ?? string.Empty).Length + 1 << 1) +
                ((ImageTitle ?? string.Empty).Length + 1 << 1) +
                ((ImageOwnerName ?? string.Empty).Length + 1 << 1) +
                ((CompetitionTitle ?? string.Empty).Length + 1 << 1) +
                ((CompLevelName ?? string.Empty).Length + 1 << 1) +
                ((ClubName ?? string.Empty).Length + 1 << 1);
        }
    }

    [Key]
    public Guid AwardGrantedId { get; set; }

    /// <summary>
    /// These are plain key values with no foreign key declared in this class, so EF Core does not
    /// relate the row to Award or Competition from here.
    /// </summary>
    public Guid AwardId { get; set; }

    public Guid CompetitionId { get; set; }

    public Guid CompLevelId { get; set; }

    public int UserId { get; set; }

    public int ImageId { get; set; }

    public int ClubId { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime DateAwarded { get; set; }

    [StringLength(255)]
    public string? AwardName { get; set; }

    [StringLength(20)]
    public string? AwardShortName { get; set; }

    [StringLength(2000)]
    public string? ImageTitle { get; set; }

    [StringLength(255)]
    public string? ImageOwnerName { get; set; }

    [StringLength(255)]
    public string? CompetitionTitle { get; set; }

    [StringLength(255)]
    public string? CompLevelName { get; set; }

    [StringLength(255)]
    public string? ClubName { get; set; }

    public int AwardNumeric { get; set; }

    public int Score { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }
}

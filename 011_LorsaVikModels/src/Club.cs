/*
 * Maps a club row keyed by the ClubID column, holding names, license terms, membership limits, two
 * flag words and a hosting region. It has an index on AlterDate and a collection of export
 * definitions that point back to it. ToString writes three CRLF-separated lines, and ClassSize
 * estimates instance size from four text fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace LorsaVik.Models;

[Index(nameof(AlterDate), Name = "IX_Clubs_AlterDate")]
public class Club
{
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(2048);
        sb.AppendFormat("Club ClubId={0}", ClubId);
        sb.AppendFormat(", ClubName={0}", ClubName);
        sb.AppendFormat(", ShortName={0}", ShortName);
        sb.AppendFormat(", HostingRegion={0}", HostingRegion);
        sb.AppendFormat(", AlterDate={0}", AlterDate);
        // The line breaks split the text into identity, license and limits groups. MaxMembers and
        // TempMemberDays use the n0 format, so 1500 prints with the current culture's group
        // separator and no decimals, as 1,500 in en-US.
        sb.Append("\r\n");
        sb.AppendFormat("Flags={0}", Flags.ToString());
        sb.AppendFormat(", Flags2={0}", Flags2.ToString());
        sb.AppendFormat(", LicenseExpiration={0}", LicenseExpiration);
        sb.AppendFormat(", LicensePlan={0}", LicensePlan);
        sb.Append("\r\n");
        sb.AppendFormat("MaxMembers={0:n0}", MaxMembers);
        sb.AppendFormat(", TempMemberDays={0:n0}", TempMemberDays);
        sb.AppendFormat(", Slogan={0}", Slogan);
        sb.AppendFormat(", WebAddress={0}", WebAddress);
        return sb.ToString();
    }


    public int ClassSize
    {
        get
        {
            // The constants add to 168. With ClubName "Lakeside" (8 characters) and the other
            // three strings null, the estimate is 168 + 18 + 3 * 2 = 192.
            return 96 +      // fields
                8 * 3 +     // 3 pointers
                32 +
                16 +       // object header
                ((ClubName ?? string.Empty).Length + 1 << 1) +
                ((ShortName ?? string.Empty).Length + 1 << 1) +
                ((Slogan ?? string.Empty).Length + 1 << 1) +
                ((WebAddress ?? string.Empty).Length + 1 << 1);
        }
    }


    [Key]
    [Column("ClubID")]
    public int ClubId { get; set; }

    [StringLength(255)]
    public string? ClubName { get; set; }

    [StringLength(50)]
    public string? ShortName { get; set; }

    [StringLength(50)]
    public string? Slogan { get; set; }

    [StringLength(255)]
    public string? WebAddress { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime LicenseExpiration { get; set; }

    public int LicensePlan { get; set; }

    public int MaxMembers { get; set; }

    public short TempMemberDays { get; set; }

    public int Flags { get; set; }

    public int Flags2 { get; set; }

    [Column(TypeName = "datetime")]
    public DateTime AlterDate { get; set; }

    public short HostingRegion { get; set; }

    [InverseProperty("Club")]
    public virtual ICollection<ExportDefn> ExportDefns { get; set; } = new List<ExportDefn>();
}

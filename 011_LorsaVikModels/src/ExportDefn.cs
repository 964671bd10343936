/*
 * Entity Framework entity for a club's export definition, indexed by AlterDate and by club plus
 * export name. ToString gives a short identifying summary. ClassSize estimates the object's memory
 * footprint from a fixed base plus two bytes per character of each string field.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;

namespace LorsaVik.Models;

[Index("AlterDate", Name = "IX_ExportDefns_AlterDate")]
[Index("ClubId", "ExportName", Name = "IX_ExportDefns_ClubId_ExportName")]
public class ExportDefn
{
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(2048);
		sb.AppendFormat("ExportDefn ExportDefnId={0}", ExportDefnId);
		sb.AppendFormat(", ClubId={0}", ClubId);
		sb.AppendFormat(", ExportName={0}", ExportName);
		sb.AppendFormat(", AlterDate={0}", AlterDate);
		return sb.ToString();
	}
	
	
	public int ClassSize
	{
		get
		{
			// Addition binds tighter than shift, so each term is (Length + 1) * 2, and a null
			// string counts as one character. Example: the base is 176; with ExportName "Results"
			// and the other four strings null, the total is 176 + 16 + 4 * 2 = 200.
			int value =
				96 + 16 + 40 + 8 + 16
				//  Add "+1" because Len() doesn't count the null terminator
				//  Add "<<1" (Times 2) because each character is 2 bytes
				+ ((this.ExportName ?? "").Length + 1 << 1)
				+ ((this.ExportDescription ?? "").Length + 1 << 1)
				+ ((this.FileNameFormat ?? "").Length + 1 << 1)
				+ ((this.ExportFolder ?? "").Length + 1 << 1)
				+ ((this.ExportColumns ?? "").Length + 1 << 1)
				;
			return value;
		}
		
	}
	
    [Key]
    public Guid ExportDefnId { get; set; }

    public int ClubId { get; set; }

    [StringLength(255)]
    public string ExportName { get; set; }

    [StringLength(2000)]
    public string ExportDescription { get; set; }

    [StringLength(255)]
    public string FileNameFormat { get; set; }

    [StringLength(255)]
    public string ExportFolder { get; set; }

    /// <summary>
    /// ExportColumns has no length limit, unlike the other strings.
    /// </summary>
    [Unicode(false)]
    public string ExportColumns { get; set; }

    public float MinScore { get; set; }

    public int MaxAwardNumeric { get; set; }

    public int Flags { get; set; }

    public int AlterUser { get; set; }

    [Column(TypeName = "smalldatetime")]
    public DateTime AlterDate { get; set; }

    /// <summary>
    /// Joined through ClubId, and paired with the Club entity's ExportDefns collection.
    /// </summary>
    [ForeignKey("ClubId")]
    [InverseProperty("ExportDefns")]
    public virtual Club Club { get; set; }
}

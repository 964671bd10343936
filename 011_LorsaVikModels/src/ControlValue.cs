/*
 * Entity Framework entity with one row per item name. Nullable value columns of several SQL types
 * let a row carry a currency, date, float, 64-bit integer or text value, alongside a description
 * and the time and user of the last change.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.VisualBasic;

namespace LorsaVik.Models;

public class ControlValue
{
	/// <summary>
	/// Item names act as the primary key, so each name is unique and limited to 255 non-Unicode
	/// characters.
	/// </summary>
	[Key]
	[StringLength(255)]
	[Unicode(false)]
	public string ItemName { get; set; }

	[Column(TypeName = "money")]
	public decimal? CurrencyValue { get; set; }

	[Column(TypeName = "datetime")]
	public DateTime? DateValue { get; set; }

	public double? FloatValue { get; set; }

	///<value>This is a generic integer, in the 64-bit size,
	///as "int" is in the 32-bit size</value>
	public long? BigIntValue { get; set; }

	[StringLength(255)]
	[Unicode(false)]
	public string ItemDescription { get; set; }

	public string StringValue { get; set; }

	/// <summary>
	/// AlterDate is required, and smalldatetime keeps it only to the minute.
	/// </summary>
	[Column(TypeName = "smalldatetime")]
	public DateTime AlterDate { get; set; }

	[StringLength(255)]
	[Unicode(false)]
	public string AlterUser { get; set; }
}

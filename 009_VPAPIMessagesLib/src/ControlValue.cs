/*
 * Holds one named control item with nullable slots for a decimal, date, double, long and string
 * value, plus a description and the alteration details. The nullable types let an unset slot
 * differ from zero. AlterUser is a string here, while the other records use an int.
 */
using System;
using System.ComponentModel.DataAnnotations;


namespace VPAPIMessagesLib
{
    public class ControlValue
    {
        [StringLength(255)]
        public string ItemName {  get; set; }
        public decimal? CurrencyValue {  get; set; }
        public DateTime? DateValue {  get; set; }
        public double? FloatValue {  get; set; }
        public long? BigIntValue {  get; set; }
        [StringLength(255)]
        public string ItemDescription {  get; set; }
        public string StringValue {  get; set; }
        public DateTime AlterDate {  get; set; }
        [StringLength(255)]
        public string AlterUser {  get; set; }
    }
}

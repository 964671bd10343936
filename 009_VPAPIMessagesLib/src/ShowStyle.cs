using System;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// Saved slide show settings of a club.
    /// </summary>
    public class ShowStyle
    {
        public Guid ShowStyleId {  get; set; }
        public int ClubId {  get; set; }
        [StringLength(255)]
        public string StyleName {  get; set; }
        /// <summary>
        /// Like the other lengths here, 2000 is checked only where DataAnnotations validation runs.
        /// </summary>
        [StringLength(2000)]
        public string StyleDescription {  get; set; }
        public short StyleType {  get; set; }
        public short DefaultTransition {  get; set; }
        public float DefaultTransTime {  get; set; }
        public float DefaultInterval {  get; set; }
        public float ImageTitleDuration {  get; set; }
        public float SubgroupTitleDuration {  get; set; }
        public float BlankDuration {  get; set; }
        public int Option1 {  get; set; }
        public int Option2 {  get; set; }
        public double FloatOption1 {  get; set; }
        public double FloatOption2 {  get; set; }
        public DateTime DeadlineTime {  get; set; }
        public Guid AwardId {  get; set; }
        public int AwardFilter {  get; set; }
        public int MinScore {  get; set; }
        public int SortOption {  get; set; }
        public bool ShowFullScreen {  get; set; }
        public bool ShowFullScreenTitles {  get; set; }
        public bool ShowScores {  get; set; }
        public bool ShowWinners {  get; set; }
        public bool ShowAuthors {  get; set; }
        public bool ShowNonWinningAuthors {  get; set; }
        public bool FillScreen {  get; set; }
        public bool GroupAcceptances {  get; set; }
        public bool AdvanceWithTimer {  get; set; }
        public bool UseTimer {  get; set; }
        public bool UseDeadLine {  get; set; }
        public bool CombineLevels {  get; set; }
        public int Flags {  get; set; }
        public int AlterUser {  get; set; }
        public DateTime AlterDate {  get; set; }

        /// <summary>
        /// Only the id, club and change date are written; none of the show settings are.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.AppendFormat("ShowStyle ShowStyleId={0}", ShowStyleId);
            sb.AppendFormat(", ClubId={0}", ClubId);
            sb.AppendFormat(", AlterDate={0:yyyy-MM-dd HH:mm:ss}", AlterDate);
            return sb.ToString();
        }

        /// <summary>
        /// A fixed 488 plus 2 per character of StyleName and StyleDescription, each counted one
        /// character longer. StyleName "Club night" with no description gives 488 + 2 * (11 + 1) =
        /// 512.
        /// </summary>
        public Int32 ClassSize
        {
            get
            {
                return 16 + 88 + 72 + 32 + 280
                    + 2 * (
                    (StyleName ?? string.Empty).Length + 1
                    + (StyleDescription ?? string.Empty).Length + 1);
            }
        }
    }
}

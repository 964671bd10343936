using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorsaVik.Models
{
    /// <summary>
    /// One row per club, keyed by ClubId, holding this device's sync settings for that club.
    /// </summary>
    [Table("Local_Clubs")]
    public class LocalClub
    {
        [Key]
        public int ClubId { get; set; }

        /// <summary>
        /// Limited to 50 characters, so longer values will not fit the column.
        /// </summary>
        [StringLength(50)]
        public string LastLogin { get; set; }

        public int LastUserId { get; set; }

        public int SyncMinCompDaysFull { get; set; }

        public int SyncMaxCompDaysFull { get; set; }
        public int SyncMinCompDaysThumb { get; set; }
        public int SyncMaxCompDaysThumb { get; set; }

        /// <summary>Last sync performed by this device</summary>
        [Column(TypeName = "datetime")]
        public DateTime LastSyncDate { get; set; }

        /// <summary>If past this date, app will stop syncing for this club</summary>
        [Column(TypeName = "datetime")]
        public DateTime ExpirationDate { get; set; }

        public int Flags { get; set; }
        /// <summary>Updated only in database to approximate the latest update to reasonable detail, e.g. luLatest.</summary>
        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }

        /// <summary>
        /// Stored as a short, so it holds values from -32768 to 32767.
        /// </summary>
        public short LocalImageMonths { get; set; }

    }
}

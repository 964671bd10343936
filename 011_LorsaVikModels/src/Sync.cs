/*
 * Entity Framework Core entity classes map the local competition settings, local image records and
 * deletion tombstones to database tables. Each tombstone row records one deletion with two Guid
 * and two long key slots, a delete type, a date and a description.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorsaVik.Models
{
    [Table("Local_Competitions")]
    public class LocalCompetition
    {
        [Key]
        public Guid CompetitionId { get; set; }

        public bool ShowCombineLevels { get; set; }

        [StringLength(2000)]
        public string ShowLevelIds { get; set; }

        public bool JudgeCombineLevels { get; set; }

        [StringLength(2000)]
        public string JudgeLevelIds { get; set; }

        public int LocalImagesOption { get; set; }

        public int Flags { get; set; }
        /// <summary>Updated only in database to approximate the latest update to reasonable detail, e.g. luLatest.</summary>
        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }
    }

    /// <summary>
    /// Rows are identified by the pair ImageId and FileId, declared through the class-level
    /// PrimaryKey attribute, so one ImageId may appear once for each distinct FileId.
    /// </summary>
    [Table("Local_Images")]
    [PrimaryKey("ImageId", "FileId")]
    public class LocalImage
    {
        [Key]
        public int ImageId { get; set; }

        [Key]
        public Guid FileId { get; set; }

        /// <summary>Updated only in database to approximate the latest update to reasonable detail, e.g. luLatest.</summary>
        [Column(TypeName = "datetime")]
        public DateTime AlterDate { get; set; }
    }

    /// <summary>
    /// The index on DeleteDate has a fixed name, so queries that filter or order tombstones by
    /// deletion time can use it.
    /// </summary>
    [Index(nameof(DeleteDate), Name = "IX_Tombstones_DeleteDate")]
    public class Tombstone
    {
        [Key]
        public long TombstoneId { get; set; }
        public Guid GuidKey { get; set; }
        public Guid GuidKey2 { get; set; }
        public long BigIntKey { get; set; }
        public long BigIntKey2 { get; set; }
        public short DeleteType { get; set; }
        public DateTime DeleteDate { get; set; }
        public string Description { get; set; }
    }
}

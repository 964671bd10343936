using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorsaVik;
using LorsaVik.Models;
using Microsoft.EntityFrameworkCore;
using WelviRo;
using Xunit;

namespace Parts.Tests
{
    public class LorsaVikTests
    {
        // The connection string is fixed on first use, so one local database serves the whole run.
        internal static readonly Lazy<Task<ICMdb>> s_Db = new Lazy<Task<ICMdb>>(async () =>
        {
            string Folder = Path.Combine(Path.GetTempPath(), "ICMTest" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("PUBLIC", Folder + "Public"); // where ICM.config is kept
            ICMdb Db = new ICMdb(Core.Instance);
            ICMdb.DataRootFolder = Folder;
            Assert.True(await Db.CreateDBAsync());
            return Db;
        });

        private static async Task<int> AddImageAsync(ICMdb Db, ICMContext Ctx, int ImageId, DateTime AlterDate, params Guid[] FileIds)
        {
            Ctx.Images.Add(new Image { ImageId = ImageId, Title = "Img" + ImageId, AlterDate = AlterDate });
            foreach (Guid FileId in FileIds)
                Ctx.ImageFiles.Add(new ImageFile { FileId = FileId, ImageId = ImageId, AlterDate = AlterDate });
            return await Db.SaveChangesAsync(Ctx);
        }

        [Fact]
        public async Task CreateDBMakesTablesTriggersAndVersion()
        {
            ICMdb Db = await s_Db.Value;
            Assert.StartsWith(Path.GetTempPath(), ICMdb.DatabaseFilePath);
            Assert.Equal(20, await Db.ControlValueGetAsync("DBVersion", 0));
            using ICMContext Ctx = Db.CreateICMContext();
            var Names = Db.SqlQuery<string>(Ctx, "SELECT name AS Value FROM sqlite_master WHERE type IN ('table', 'trigger')");
            Assert.Subset(Names.ToHashSet(), new[] { "Tombstones", "Local_Images", "ImagesInCompetition", "AwardsGranted",
                "AwardSets_Delete_Trigger", "ImageSeqs_DeleteTrigger", "ImageFiles_DeleteTrigger", "ImagesInCompetition_DeleteTrigger" }.ToHashSet());

            // Deleting an image cascades to its files and entries, and each leaves a tombstone.
            Guid FileId = Guid.NewGuid(), CompId = Guid.NewGuid();
            await AddImageAsync(Db, Ctx, 101, DateTime.UtcNow, FileId);
            Ctx.ImagesInCompetitions.Add(new ImagesInCompetition { CompetitionId = CompId, ImageId = 101, FileId = FileId, AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);
            await Db.ExecuteSqlCommandAsync(Ctx, "DELETE FROM Images WHERE ImageId = {0}", 101);
            Assert.False(Ctx.ImageFiles.Any(f => f.ImageId == 101) || Ctx.ImagesInCompetitions.Any(i => i.ImageId == 101));
            var Stones = Ctx.Tombstones.Where(t => t.GuidKey == FileId || t.GuidKey == CompId).ToList();
            Assert.Contains(Stones, t => t.DeleteType == (short)ICMdb.TombstoneDeleteTypes.ImageFiles && t.GuidKey == FileId);
            Assert.Contains(Stones, t => t.DeleteType == (short)ICMdb.TombstoneDeleteTypes.ImagesInCompetition && t.BigIntKey == 101);

            // Deleting a sequence row returns its image to standalone, as one of one.
            await AddImageAsync(Db, Ctx, 102, DateTime.UtcNow);
            await AddImageAsync(Db, Ctx, 103, DateTime.UtcNow);
            Ctx.ImagesInCompetitions.Add(new ImagesInCompetition { CompetitionId = CompId, ImageId = 102, SeqId = 103, SeqImageNum = 2, SeqNumImages = 2, AlterDate = DateTime.UtcNow });
            Ctx.ImageSeqs.Add(new ImageSeq { ImageSeqId = Guid.NewGuid(), ImageId = 103, SubImageId = 102, SeqImageNum = 2, AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);
            await Db.ExecuteSqlCommandAsync(Ctx, "DELETE FROM ImageSeqs WHERE SubImageId = {0}", 102);
            ImagesInCompetition Standalone = Ctx.ImagesInCompetitions.AsNoTracking().Single(i => i.ImageId == 102);
            Assert.Equal((0, 1, 1), (Standalone.SeqId, (int)Standalone.SeqImageNum, (int)Standalone.SeqNumImages));
        }

        [Fact]
        public async Task ControlValuesAreSetAndReadBack()
        {
            ICMdb Db = await s_Db.Value;
            DateTime When = new DateTime(2024, 5, 6, 7, 8, 9);
            Guid Id = Guid.NewGuid();
            await Db.ControlValueSetAsync("CVString", "first");
            await Db.ControlValueSetAsync("CVString", "second"); // an existing row is updated
            await Db.ControlValueSetAsync("CVInt", 42);
            await Db.ControlValueSetAsync("CVLong", 5000000000L);
            await Db.ControlValueSetAsync("CVBool", true);
            await Db.ControlValueSetAsync("CVDouble", 2.5);
            await Db.ControlValueSetAsync("CVDate", When);
            await Db.ControlValueSetAsync("CVGuid", Id);
            await Db.ControlValueSetAsync("CVEmpty", (string)null);
            Assert.Equal("second", await Db.ControlValueGetAsync("CVString", "x"));
            Assert.Equal(42, await Db.ControlValueGetAsync("CVInt", 0));
            Assert.Equal(5000000000L, await Db.ControlValueGetAsync("CVLong", 0L));
            Assert.True(await Db.ControlValueGetAsync("CVBool", false));
            Assert.Equal(2.5, await Db.ControlValueGetAsync("CVDouble", 0.0));
            Assert.Equal(When, await Db.ControlValueGetAsync("CVDate", DateTime.MinValue));
            Assert.Equal(Id, await Db.ControlValueGetAsync("CVGuid", Guid.Empty));
            // Missing rows and empty strings give the default.
            Assert.Equal("dflt", await Db.ControlValueGetAsync("CVEmpty", "dflt"));
            Assert.Equal(7, await Db.ControlValueGetAsync("CVMissing", 7));
            Assert.Equal(Id, await Db.ControlValueGetAsync("CVMissing", Id));
        }

        [Fact]
        public async Task AllocatorsHandOutBlocksAndCheckDigits()
        {
            ICMdb Db = await s_Db.Value;
            // Blocks of 10; the last number of each block is never served from the cache.
            Assert.Equal(new[] { -1, -2, -3, -4, -5, -6, -7, -8, -9, -11 }, Enumerable.Range(0, 10).Select(_ => Db.NextTempNum()).ToArray());
            Assert.Equal(20L, await Db.ControlValueGetAsync("TempNum", 0L));
            Assert.Equal(new[] { 1L, 2L }, new[] { Db.GetNewUserId(), Db.GetNewUserId() });
            // Mod 11: base 6 would need the check value 10, so it is skipped.
            long Last = 0, End = 0;
            Assert.Equal(new[] { 19L, 27L, 35L, 43L, 51L, 78L },
                Enumerable.Range(0, 6).Select(_ => Db.ControlNumIncrement("Mod11Num", 1, ref Last, ref End, true)).ToArray());

            // A block whose save failed is not served: the next call reserves one in the database.
            long FailLast = 0, FailEnd = 0;
            using (ICMContext Ctx = Db.CreateICMContext())
            {
                await Db.ExecuteSqlCommandAsync(Ctx, "CREATE TRIGGER FailNum_Busy BEFORE INSERT ON ControlValues WHEN NEW.ItemName = 'FailNum' BEGIN SELECT RAISE(ABORT, 'database is busy'); END");
                Assert.ThrowsAny<Exception>(() => Db.ControlNumIncrement("FailNum", 10, ref FailLast, ref FailEnd));
                await Db.ExecuteSqlCommandAsync(Ctx, "DROP TRIGGER FailNum_Busy");
            }
            Assert.Equal(1L, Db.ControlNumIncrement("FailNum", 10, ref FailLast, ref FailEnd));
            Assert.Equal(10L, await Db.ControlValueGetAsync("FailNum", 0L));
        }

        [Fact]
        public async Task UpdatesAndDeletesSinceTheCheckpoint()
        {
            ICMdb Db = await s_Db.Value;
            DateTime Checkpoint = DateTime.UtcNow.AddHours(-1);
            Guid OldFile = Guid.NewGuid(), NewFile = Guid.NewGuid(), GoneFile = Guid.NewGuid();
            using ICMContextWrapper Wrapper = Db.CreateICMContextWrapper();
            ICMContext Ctx = Wrapper.ICMContext;
            await AddImageAsync(Db, Ctx, 201, Checkpoint.AddDays(-1), OldFile, GoneFile);
            await AddImageAsync(Db, Ctx, 202, DateTime.UtcNow, NewFile);
            Ctx.ImageFiles.Remove(Ctx.ImageFiles.Single(f => f.FileId == GoneFile));
            await Db.SaveChangesAsync(Ctx);

            var Updated = (await Db.ImageFilesUpdatesGetAsync(Ctx, Checkpoint)).Select(f => f.FileId).ToList();
            Assert.Contains(NewFile, Updated);
            Assert.DoesNotContain(OldFile, Updated);
            Assert.Contains(GoneFile, await Db.ImageFilesDeletesGetAsync(Ctx, Checkpoint));
            Assert.Empty(await Db.ImageFilesDeletesGetAsync(Ctx, DateTime.UtcNow.AddHours(1)));

            Guid CompId = Guid.NewGuid();
            Ctx.ImagesInCompetitions.Add(new ImagesInCompetition { CompetitionId = CompId, ImageId = 202, FileId = NewFile, AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);
            await Db.ExecuteSqlCommandAsync(Ctx, "DELETE FROM ImagesInCompetition WHERE CompetitionId = {0}", CompId);
            var Key = Assert.Single(await Db.ImagesInCompetitionDeletesGetAsync(Ctx, Checkpoint), k => k.GuidKey == CompId);
            Assert.Equal(202, Key.IntKey);
        }

        [Fact]
        public async Task EntityHelperWorksOnTheLocalContext()
        {
            ICMdb Db = await s_Db.Value;
            using ICMContext Ctx = Db.CreateICMContext();
            Ctx.ShowStyles.Add(new ShowStyle { ShowStyleId = Guid.NewGuid(), ClubId = 77, StyleName = "Night_50%", AlterDate = DateTime.UtcNow });
            Ctx.ShowStyles.Add(new ShowStyle { ShowStyleId = Guid.NewGuid(), ClubId = 77, StyleName = "Day", AlterDate = DateTime.UtcNow });
            Assert.Equal(2, EntityHelper.SaveChanges(Ctx, ICMdb.DBProviderConnectionString));
            Assert.Equal(1, EntityHelper.ExecuteSqlCommand(Ctx, "UPDATE ShowStyles SET MinScore = {0} WHERE StyleName = {1}", ICMdb.DBProviderConnectionString, 9, "Day"));
            Assert.Equal(new[] { 9 }, EntityHelper.SqlQuery<int>(Ctx, "SELECT MinScore AS Value FROM ShowStyles WHERE ClubId = {0} AND StyleName LIKE {1}",
                ICMdb.DBProviderConnectionString, 77, EntityHelper.WildcardToSqlLike("D?y*")));
            // The escapes are SQL Server's bracket form.
            Assert.Equal("Night[_]50[%][[]%", EntityHelper.WildcardToSqlLike("Night_50%[*"));

            // A failed save names the entity that could not be written (the blocking call wraps it).
            using ICMContext Ctx2 = Db.CreateICMContext();
            Ctx2.ControlValues.Add(new ControlValue { ItemName = "DBVersion", AlterUser = "" });
            var Ex = Assert.Throws<AggregateException>(() => EntityHelper.SaveChanges(Ctx2, ICMdb.DBProviderConnectionString));
            Assert.Contains("[LorsaVik.Models.ControlValue] State=Added", Assert.IsType<LandaRia.MELRADEXException>(Ex.InnerException).Message);
        }
    }
}

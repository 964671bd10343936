using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaVik;
using LorsaVik.Models;
using Microsoft.EntityFrameworkCore;
using VPEnumsLib;
using Xunit;

namespace Parts.Tests
{
    public class SyncDeleteTests
    {
        [Fact]
        public async Task GuidInDeleteRemovesTheNamedRows()
        {
            // The sync applies the server's deletes as "... in (ListForSQLIn(ids))" (SyncWithServer.ApplyDeletes).
            ICMdb Db = await LorsaVikTests.s_Db.Value;
            Guid[] Ids = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            using ICMContext Ctx = Db.CreateICMContext();
            foreach (Guid Id in Ids)
                Ctx.CompetitionGroups.Add(new CompetitionGroup { CompGroupId = Id, ClubId = 5, CompGroupName = Id.ToString(), AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);

            // ListForSQLIn quotes each Guid, so the ids go in as SQL string literals.
            string SQLString = $"delete from CompetitionGroups where CompGroupId in ({VPEnums.ListForSQLIn(new List<Guid> { Ids[0], Ids[2] })}) ";
            Assert.Equal(2, await Db.ExecuteSqlCommandAsync(Ctx, SQLString));
            // Only the middle id, which was left out of the list, remains.
            Assert.Equal(new[] { Ids[1] }, Ctx.CompetitionGroups.Where(g => Ids.Contains(g.CompGroupId)).Select(g => g.CompGroupId).ToArray());
        }

        [Fact]
        public async Task PreUploadDeleteKeepsUnjudgedEntries()
        {
            // SyncWithServer's delete before the upload, with its place limit: an entry at None
            // (every import and every entry without an award) stays, one at NotPlaced goes.
            ICMdb Db = await LorsaVikTests.s_Db.Value;
            Guid CompId = Guid.NewGuid(), TypeId = Guid.NewGuid();
            using ICMContext Ctx = Db.CreateICMContext();
            Ctx.CompetitionTypes.Add(new CompetitionType { CompTypeId = TypeId, ClubId = 77, AlterDate = DateTime.UtcNow });
            Ctx.Competitions.Add(new Competition { CompetitionId = CompId, ClubId = 77, CompTypeId = TypeId, AlterDate = DateTime.UtcNow });
            foreach (int ImageId in new[] { 771, 772 })
                Ctx.Images.Add(new Image { ImageId = ImageId, Title = "Img", AlterDate = DateTime.UtcNow });
            // None sits below NotPlaced, so Place >= NotPlaced spares it; the delete relies on
            // that order.
            Ctx.ImagesInCompetitions.Add(new ImagesInCompetition { CompetitionId = CompId, ImageId = 771, Place = (int)VPEnums.CompetitionPlaces.None, AlterDate = DateTime.UtcNow });
            Ctx.ImagesInCompetitions.Add(new ImagesInCompetition { CompetitionId = CompId, ImageId = 772, Place = (int)VPEnums.CompetitionPlaces.NotPlaced, AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);

            // {0} is the place and {1} the club, bound as parameters by index; the club limit
            // leaves other clubs' entries alone.
            await Db.ExecuteSqlCommandAsync(Ctx,
                "delete from ImagesInCompetition as iic where iic.CompetitionId in (Select c.CompetitionId from Competitions as c where c.ClubId={1}) and iic.Place>={0}",
                Convert.ToInt32(VPEnums.CompetitionPlaces.NotPlaced), 77);
            // AsNoTracking reads the rows as the database holds them after the raw delete.
            Assert.Equal(new[] { 771 }, Ctx.ImagesInCompetitions.AsNoTracking().Where(i => i.CompetitionId == CompId).Select(i => i.ImageId).ToArray());
        }
    }
}

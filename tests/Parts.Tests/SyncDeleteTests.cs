using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaVik;
using LorsaVik.Models;
using VPEnumsLib;
using Xunit;

namespace Parts.Tests
{
    public class SyncDeleteTests
    {
        [Fact]
        public async Task GuidInDeleteRemovesTheNamedRows()
        {
            // The sync applies the server's deletes as "... in (ListForSQLIn(ids))" (SyncWithServer.4).
            ICMdb Db = await LorsaVikTests.s_Db.Value;
            Guid[] Ids = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
            using ICMContext Ctx = Db.CreateICMContext();
            foreach (Guid Id in Ids)
                Ctx.CompetitionGroups.Add(new CompetitionGroup { CompGroupId = Id, ClubId = 5, CompGroupName = Id.ToString(), AlterDate = DateTime.UtcNow });
            await Db.SaveChangesAsync(Ctx);

            string SQLString = $"delete from CompetitionGroups where CompGroupId in ({VPEnums.ListForSQLIn(new List<Guid> { Ids[0], Ids[2] })}) ";
            Assert.Equal(2, await Db.ExecuteSqlCommandAsync(Ctx, SQLString));
            Assert.Equal(new[] { Ids[1] }, Ctx.CompetitionGroups.Where(g => Ids.Contains(g.CompGroupId)).Select(g => g.CompGroupId).ToArray());
        }
    }
}

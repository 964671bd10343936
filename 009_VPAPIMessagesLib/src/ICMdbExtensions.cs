using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LorsaVik.Models;
using VPAPIMessagesLib;

// In LorsaVik's namespace, so it reads as one of ICMdb's upload queries where LorsaVik is used.
namespace LorsaVik
{
    /// <summary>
    /// The one upload query of ICMdb whose keys are an API message type. It is here and not in
    /// LorsaVik because this library depends on LorsaVik (through ClubContractsLib).
    /// </summary>
    public static class ICMdbExtensions
    {
        // The ImagesInCompetition trigger puts the competition id in GuidKey and the image id in BigIntKey.
        public static Task<List<ICMUpdates.CompoundKey2>> ImagesInCompetitionDeletesGetAsync(this ICMdb Db, ICMContext EntitiesContext, DateTime Checkpoint) =>
            EntitiesContext.Tombstones.Where(t => t.DeleteType == (short)ICMdb.TombstoneDeleteTypes.ImagesInCompetition && t.DeleteDate > Checkpoint)
                .Select(t => new ICMUpdates.CompoundKey2 { GuidKey = t.GuidKey, IntKey = (int)t.BigIntKey }).ToListAsync();
    }
}

/*
 * Runs the read-only local database queries the sync processor uses: club competitions and their
 * judges changed after a checkpoint, local image rows whose stored date differs from the image's
 * thumbnail or file date, and local clubs with no matching club row. Each method uses the caller's
 * ICMContext and returns a materialised list; only the competition queries depend on
 * ICMGlobals.g_ClubId.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using LandaRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorsaVik.Models;

namespace ICM
{
    /// <summary>
    /// Server-to-client sync processor.
    /// </summary>
    internal partial class SyncWithServer : IDisposable
    {

        #region getCompetitionJudges
        public async Task<List<CompetitionJudge>> getCompetitionJudges(DateTime PriorClientCheckoint, ICMContext EntitiesContext)
        {
            // Judges are joined to their competition to filter by club; the strict greater-than
            // skips a row altered exactly at the checkpoint.
            return await EntitiesContext.CompetitionJudges
                .Join(EntitiesContext.Competitions,
                    j => j.CompetitionId,
                    c => c.CompetitionId,
                    (j, c) => new { j, c })
                .Where(x => x.c.ClubId == ICMGlobals.g_ClubId &&
                            x.j.AlterDate > PriorClientCheckoint)
                .Select(x => x.j)
                .ToListAsync();
        }
        #endregion

        #region getCompetitions
        public async Task<List<Competition>> getCompetitions(DateTime PriorClientCheckoint, ICMContext EntitiesContext)
        {
            // Same strict comparison as the judges query, so both lists share one cutoff rule.
            return await EntitiesContext.Competitions
                .Where(c => c.ClubId == ICMGlobals.g_ClubId &&
                            c.AlterDate > PriorClientCheckoint)
                .ToListAsync();
        }
        #endregion

        #region getLocalImages
        public async Task<List<(LocalImage li, DateTime ServerThumbDate)>> getLocalImages(ICMContext EntitiesContext)
        {
            // Only thumbnail rows (FileId equal to Guid.Empty) qualify, and any date mismatch
            // counts, older or newer; the tuple hands the caller the server ThumbFileDate.
            return await EntitiesContext.LocalImages
                .Join(EntitiesContext.Images,
                    li => li.ImageId,
                    i => i.ImageId,
                    (li, i) => new { li, i })
                .Where(x => x.li.FileId == Guid.Empty &&
                            x.li.AlterDate != x.i.ThumbFileDate)
                .Select(x => new ValueTuple<LocalImage, DateTime>(x.li, x.i.ThumbFileDate))
                .ToListAsync();
        }
        #endregion

        #region getImagesForLocalImages
        public async Task<List<(LocalImage li, DateTime ServerFileDate)>> getImagesForLocalImages(ICMContext EntitiesContext)
        {
            // The join matches on both ImageId and FileId, so local rows without a matching
            // ImageFiles row are dropped rather than returned.
            return await EntitiesContext.LocalImages
                .Join(EntitiesContext.ImageFiles,
                    li => new { li.ImageId, li.FileId },
                    imf => new { imf.ImageId, imf.FileId },
                    (li, imf) => new { li, imf })
                .Where(x => x.li.FileId != Guid.Empty &&
                            x.li.AlterDate != x.imf.FileDate)
                .Select(x => new ValueTuple<LocalImage, DateTime>(x.li, x.imf.FileDate))
                .ToListAsync();
        }
        #endregion

        #region getLocalClubs
        public async Task<List<LocalClub>> getLocalClubs(ICMContext EntitiesContext)
        {
            // SelectMany with DefaultIfEmpty forms a left join; keeping rows where the club is
            // null yields local clubs whose ClubId has no Clubs row.
            return await EntitiesContext.LocalClubs
                .SelectMany(lc => EntitiesContext.Clubs
                    .Where(x => x.ClubId == lc.ClubId)
                    .DefaultIfEmpty(),
                    (lc, c) => new { lc, c })
                .Where(x => x.c == null)
                .Select(x => x.lc)
                .ToListAsync();
        }
        #endregion

    }
}

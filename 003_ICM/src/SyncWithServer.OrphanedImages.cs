/*
 * Queries that pick out local image rows to clean up, run asynchronously through EF Core. Two
 * kinds are found: orphans, whose image id has no row in Images, and stale rows not tied to a kept
 * competition. GetCompIdsToKeep and GetOrphanedImageIds must finish first, because their lists
 * feed GetLocalImagesIfTooOld.
 */
namespace ICM
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using VPEnumsLib;
    using LorsaVik;
    using LorsaVik.Models;

    // Class to handle syncing images with server
    internal partial class SyncWithServer : System.IDisposable
    {
        private Task<List<LocalImage>> GetOrphanedImages(ICMContext EntitiesContext, System.DateTime ExpireDate)
        {
            // The SelectMany over DefaultIfEmpty is a left join, so a null i means no Images row
            // matches; only such rows with FileId equal to Guid.Empty and AlterDate before
            // ExpireDate are returned.
            return EntitiesContext.LocalImages.SelectMany(l => EntitiesContext.Images.Where(x => x.ImageId == l.ImageId).DefaultIfEmpty(), (l, i) => new { l, i })
                                              .Where(pair => pair.i == null && pair.l.FileId == System.Guid.Empty && pair.l.AlterDate < ExpireDate)
                                              .Select(pair => pair.l)
                                              .ToListAsync();
        }

        private Task<List<System.Guid>> GetCompIdsToKeep(ICMContext EntitiesContext)
        {
            // An inner join, so competitions without a LocalCompetitions row drop out; option 0 is
            // always excluded, option 2 is kept only if CompDate is on or after
            // m_LocalImagePurgeDate, and e.g. option 1 is kept at any date.
            return EntitiesContext.Competitions.Join(EntitiesContext.LocalCompetitions, c => c.CompetitionId, lc => lc.CompetitionId, (c, lc) => new { c, lc })
                                              .Where(pair => (pair.c.CompDate >= m_LocalImagePurgeDate || pair.lc.LocalImagesOption != 2) && pair.lc.LocalImagesOption != 0)
                                              .Select(pair => pair.c.CompetitionId)
                                              .ToListAsync();
        }

        private Task<List<int>> GetOrphanedImageIds(ICMContext EntitiesContext)
        {
            // Same left join as GetOrphanedImages but without the file or date filters, so every
            // orphaned id is listed.
            return EntitiesContext.LocalImages.SelectMany(l => EntitiesContext.Images.Where(x => x.ImageId == l.ImageId).DefaultIfEmpty(), (l, i) => new { l, i })
                                              .Where(pair => pair.i == null)
                                              .Select(pair => pair.l.ImageId)
                                              .ToListAsync();
        }

        private Task<List<LocalImage>> GetLocalImagesIfTooOld(ICMContext EntitiesContext, System.DateTime ExpireDate, List<System.Guid> CompIdsToKeep, List<int> OrphanedImageIds)
        {
            // Select(true).FirstOrDefault() yields false when no link row exists, acting as an
            // existence test, so a row linked to any kept competition survives; orphaned ids are
            // excluded.
            return EntitiesContext.LocalImages.Where(l => l.AlterDate < ExpireDate && !EntitiesContext.ImagesInCompetitions.Where(iic => iic.ImageId == l.ImageId && CompIdsToKeep.Contains(iic.CompetitionId))
                                                                                                                            .Select(iic => true)
                                                                                                                            .FirstOrDefault() && !OrphanedImageIds.Contains(l.ImageId))
                                              .ToListAsync();
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ICM
{
	/// <summary>
	/// Sort ImagesInSubgroup collection items
	/// </summary>
	public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Orders images by type, optionally original club, then award descending and score
		/// ascending, with vote keys chosen by the competition flags. Sequence and SeqImageNum are
		/// always the final keys, so the result is deterministic despite AsParallel, whose ordered
		/// operators still give a total order.
		/// </summary>
		private void SortByDescAwardNumericAscScore()
		{
			int TraceLogIndex = 0;

			try
			{
				// MELRADEXEnter's index is kept so the finally block can close the same trace entry
				// even when sorting throws.
				TraceLogIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.TraceAllOps);

				// Every branch below assigns this, so it is never null by the time it is copied
				// back.
				List<ImageInfo> ImagesInSubgroupSorted = null;
				// A flag bit here takes precedence over the vote-based branch below, so a
				// competition with both set sorts by this branch. A VoteValue of 0 maps to 30000,
				// so under the descending sort images with no vote come before every voted image
				// that shares award and score.
				if ((m_ImageController.CurCompetitionInfo.DBData.Flags2 & 8) != 0)
				{
					// With SortByOrigOrg, OrigClubId is the second key, so every image of one
					// original club stays together inside each image type before award and score
					// apply.
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType).ThenBy(i => i.ImageInCompetition.OrigClubId). // Sort by KAPs, MAPs, Scores
							ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenByDescending(i => i.ImageInCompetition.VoteValue == 0 ? 30000 : i.ImageInCompetition.VoteValue). // then by interpretation value
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType). // Sort by KAPs, MAPs, Scores
							ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenByDescending(i => i.ImageInCompetition.VoteValue == 0 ? 30000 : i.ImageInCompetition.VoteValue). // then by interpretation value
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
				}

				else if ((m_ImageController.CurCompetitionInfo.DBData.Flags & 1835008) != 0)
				{
					// In this branch a zero VoteValue is not remapped, so unvoted images sort
					// first in ascending vote order, then by ascending VoteCount.
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType).ThenBy(i => i.ImageInCompetition.OrigClubId). // Sort by KAPs, MAPs, Scores
							ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenBy(i => i.ImageInCompetition.VoteValue). // then by interpretation value
							ThenBy(i => i.ImageInCompetition.VoteCount). // then by vote count
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType).ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenBy(i => i.ImageInCompetition.VoteValue). // then by interpretation value
							ThenBy(i => i.ImageInCompetition.VoteCount). // then by vote count
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
				}
				else
				{
					// Neither flag set: votes play no part, and ties after award and score fall
					// straight to entry order.
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType).ThenBy(i => i.ImageInCompetition.OrigClubId). // Sort by KAPs, MAPs, Scores
							ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
							OrderBy(i => i.ImageInfoType).ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
							ThenBy(i => i.ImageInCompetition.RealScore). // then by score ascending
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
				}
				

				// The list above is fully materialised by ToList before Clear runs; clearing first
				// would leave the query nothing to read. Rebuilding the same collection in place
				// keeps anyone bound to it, and fires one notification per Add.
				ImagesInSubgroup.Clear();
				foreach (ImageInfo eachImageInfo in ImagesInSubgroupSorted)
					ImagesInSubgroup.Add(eachImageInfo);

				// Will sort in individual pages
				PopulateJudingThumbs(true);
			}
			catch (Exception ex)
			{
				// The exception is recorded and then rethrown, so callers still see the failure
				// and the collection may be left cleared.
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLogIndex);
			}

		}
		/// <summary>
		/// Same award-first order without score or vote keys; ties fall back to entry order, not to
		/// any random key.
		/// </summary>
		private void SortByDescAwardNumericRandom()
		{
			int TraceLogIndex = 0;

			try
			{
				TraceLogIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.TraceAllOps);

				List<ImageInfo> ImagesInSubgroupSorted = null;
				if (m_ImageController.ShowStyleItem.SortByOrigOrg)
					ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
								OrderBy(i => i.ImageInfoType). // Sort by KAPs, MAPs, Scores
								ThenBy(i => i.ImageInCompetition.OrigClubId).// Then sort by OrigClub, TMs and multi BiS
								ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
								ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered
				else
					ImagesInSubgroupSorted = ImagesInSubgroup.AsParallel().
						OrderBy(i => i.ImageInfoType).ThenByDescending(i => i.MinAwardNumeric). // Sort by Award
						ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList(); // then by sequence entered

				ImagesInSubgroup.Clear();
				foreach (ImageInfo eachImageInfo in ImagesInSubgroupSorted)
					ImagesInSubgroup.Add(eachImageInfo);

				// Will sort in individual pages
				PopulateJudingThumbs(true);
			}
			catch (Exception ex)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLogIndex);
			}

		}

		/// <summary>
		/// Sort by title, then sequence entered
		/// </summary>
		private void SortByTitles()
		{
			int TraceLogIndex = 0;

			try
			{
				TraceLogIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.TraceAllOps);

				List<ImageInfo> ImagesInSubgroupSorted = null;
				// With ShowWinners, award descending precedes the title, so winners head each type
				// group and titles only order images of equal award.
				if (m_ImageController.ShowStyleItem.ShowStyle.ShowWinners)
				{
					// The type key comes first so that projected images stay with their own type
					// ahead of club grouping.
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						// First sort by image type so that projectedd are with 1 BiS images for festivals
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenBy(i => i.ImageInCompetition.OrigClubId).ThenByDescending(i => i.MinAwardNumeric).
							ThenBy(i => i.Title).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenByDescending(i => i.MinAwardNumeric).ThenBy(i => i.Title).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
				}
				else
				{
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						ImagesInSubgroupSorted = ImagesInSubgroup.
							OrderBy(i => i.ImageInfoType).ThenBy(i => i.ImageInCompetition.OrigClubId).ThenBy(i => i.Title).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.
							OrderBy(i => i.ImageInfoType).ThenBy(i => i.Title).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
				}

				ImagesInSubgroup.Clear();
				foreach (ImageInfo eachImageInfo in ImagesInSubgroupSorted)
					ImagesInSubgroup.Add(eachImageInfo);

				// Will sort in individual pages
				PopulateJudingThumbs(true);
			}
			catch (Exception ex)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLogIndex);
			}

		}
		/// <summary>
		/// Author order uses last name, then first name, then CompLevelSequence, so one author's
		/// several entries keep their level order before entry order.
		/// </summary>
		private void SortByAuthor()
		{
			int TraceLogIndex = 0;

			try
			{
				TraceLogIndex = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, LandaRia.MELRADEXBase.EnterExitTraceLevels.TraceAllOps);

				List<ImageInfo> ImagesInSubgroupSorted = null;
				// Showing winners puts award and ascending score ahead of author name, so names
				// only break ties inside one award and score.
				if (m_ImageController.ShowStyleItem.ShowStyle.ShowWinners)
				{
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						// First sort by image type so that projectedd are with 1 BiS images for festivals
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenBy(i => i.ImageInCompetition.OrigClubId).ThenByDescending(i => i.MinAwardNumeric).
							ThenBy(i => i.ImageInCompetition.RealScore).
							ThenBy(i => i.AuthorLastName).ThenBy(i => i.AuthorFirstName).ThenBy(i => i.ImageInCompetition.CompLevelSequence).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenByDescending(i => i.MinAwardNumeric).
							ThenBy(i => i.ImageInCompetition.RealScore).
							ThenBy(i => i.AuthorLastName).ThenBy(i => i.AuthorFirstName).ThenBy(i => i.ImageInCompetition.CompLevelSequence).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
				}
				else
				{
					if (m_ImageController.ShowStyleItem.SortByOrigOrg)
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenBy(i => i.ImageInCompetition.OrigClubId).
							ThenBy(i => i.AuthorLastName).ThenBy(i => i.AuthorFirstName).ThenBy(i => i.ImageInCompetition.CompLevelSequence).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
					else
						ImagesInSubgroupSorted = ImagesInSubgroup.OrderBy(i => i.ImageInfoType).
							ThenBy(i => i.AuthorLastName).ThenBy(i => i.AuthorFirstName).ThenBy(i => i.ImageInCompetition.CompLevelSequence).
							ThenBy(i => i.ImageInCompetition.Sequence).ThenBy(i => i.ImageInCompetition.SeqImageNum).ToList();
				}

				ImagesInSubgroup.Clear();
				foreach (ImageInfo eachImageInfo in ImagesInSubgroupSorted)
					ImagesInSubgroup.Add(eachImageInfo);

				// Will sort in individual pages
				PopulateJudingThumbs(true);
			}
			catch (Exception ex)
			{
				MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex, "", "");
				throw;
			}
			finally
			{
				MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLogIndex);
			}

		}
	}
}

/*
 * Wraps one competition record for the show and judging screens, exposing its limits, levels,
 * awards, images and the subgroup currently on screen as bindable properties that raise
 * PropertyChanged. Most collections are read lazily through CompEntitiesContext on first access
 * and cached in fields. ResetCompEntitiesContext, RefreshProperties and ReleaseSubItems drop those
 * caches so that the next read queries again. LoadSubgroupsToProcess builds the ordered list of
 * ImageSubgroup objects for a session from the selected level ids and the award flags, and
 * ChangeImageSubgroup and ChangeToLastSubgroup then step through that list. Events from the
 * current subgroup are re-raised as changes of this object's counter and level-code properties, so
 * bound views follow the active image.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using LandaRia;
using Telerik.Windows.Controls;
using LorsaVik.Models;

namespace ICM;

/// <summary>
/// Implements IDisposable because it may own a database context that it created on demand; Dispose
/// releases that context.
/// </summary>
public class CompetitionInfo : INotifyPropertyChanged, IDisposable
{
    //This class holds the information for a specific competition.
    private String ModuleName;
    public Boolean ItemSelected
    {
        get; set;
    }

    /// <summary>
    /// Formats the short date, the title, and then "(closed)" when IsOpen is false; an open
    /// competition ends with a trailing space instead. The IsOpen setter raises a change for this
    /// property because the suffix depends on it.
    /// </summary>
    public String DisplayName
    {
        get
        {
            return String.Format("{0:d} {1} {2}", DBData.CompDate, DBData.CompetitionTitle, IsOpen ? "" : "(closed)");
        }
    }

    private LorsaVik.Models.Competition _Competition;
    private ICMContext _CompEntitiesContext;

    /// <summary>
    /// Created on first read through ICMGlobals.g_cICMDb and reused by every lazy query in this
    /// class until ResetCompEntitiesContext or Dispose sets the field back to null. The
    /// constructor's EntitiesContext argument is not stored, so these queries run on this separate
    /// context.
    /// </summary>
    public ICMContext CompEntitiesContext
    {
        get
        {
            if (_CompEntitiesContext == null)
            {
                _CompEntitiesContext = ICMGlobals.g_cICMDb.CreateICMContext();
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(String.Format("Created new CompEntitiesContext"), true, true);
                }
            }
            return _CompEntitiesContext;
        }
    }
    /// <summary>
    /// Saves pending image changes through ImageController while the context is still open, then
    /// disposes the context and clears the caches filled from it (awards, images, local competition
    /// row, total count), so their next read uses a fresh context. Nothing happens if no context
    /// has been created yet. _CompLevels and _CompetitionType are left as they are. Exceptions are
    /// reported through DebugNotify and are not rethrown.
    /// </summary>
    public void ResetCompEntitiesContext()
    {
        // Each logged method in this class passes the id returned by MELRADEXEnter back to
        // MELRADEXExit in its finally block, so the exit pairs with the enter even when an
        // exception is thrown; the id stays 0 if MELRADEXEnter itself throws.
        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ResetCompEntitiesContext");
            if (_CompEntitiesContext != null)
            {
                ImageController.SaveChanges();
                _CompEntitiesContext.Dispose();
                _CompEntitiesContext = null;
                _AwardsToGrant = null;
                _ImagesInComp = null;
                _Local_Comp = null;
                _TotalImages = null;
            }
        }
        catch (Exception ex)
        {
            ICMGlobals.g_WPFThemes.DebugNotify(ex);
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }


    /// <summary>
    /// Set from outside the class. ResetCompEntitiesContext, LoadSubgroupsToProcess and the two
    /// visibility properties dereference it, so it must be assigned before any of them is used.
    /// </summary>
    private ImageController _ImageController;
    public ImageController ImageController
    {
        get
        {
            return _ImageController;
        }
        set
        {
            _ImageController = value;
        }
    }

    

    /// <summary>
    /// The opposite of JudgeVisibility: visible in show mode and collapsed while
    /// ICMGlobals.g_IsJudging is set. Neither property raises PropertyChanged, so a binding picks
    /// up a mode change only when it is evaluated again.
    /// </summary>
    public Visibility ShowVisibility
    {
        get
        {
            if (ICMGlobals.g_IsJudging)
            {
                return System.Windows.Visibility.Collapsed;
            }
            else
            {
                return System.Windows.Visibility.Visible;
            }
        }
    }
    public Visibility JudgeVisibility
    {
        get
        {
            if (ICMGlobals.g_IsJudging)
            {
                return System.Windows.Visibility.Visible;
            }
            else
            {
                return System.Windows.Visibility.Collapsed;
            }
        }
    }

    private CompTreeItem _TreeNode;
    public CompTreeItem TreeNode
    {
        get
        {
            return _TreeNode;
        }
        set
        {
            _TreeNode = value;
        }
    }
    /// <summary>
    /// This is the competition row passed to the constructor. Dispose sets it to null, so any
    /// property that reads DBData after disposal throws.
    /// </summary>
    public LorsaVik.Models.Competition DBData
    {
        get
        {
            return _Competition;
        }
    }
    /// <summary>
    /// Writes directly into the row object and raises a change only when the value differs; this
    /// setter does not save anything to the database.
    /// </summary>
    public DateTime CloseDate
    {
        get
        {
            return DBData.CloseDate;
        }
        set
        {
            if (value != DBData.CloseDate)
            {
                DBData.CloseDate = value;
                OnPropertyChanged("CloseDate");
            }
        }
    }

    public bool IsOpen
    {
        get
        {
            return DBData.IsOpen;
        }
        set
        {
            if (value != DBData.IsOpen)
            {
                DBData.IsOpen = value;
                OnPropertyChanged("IsOpen");
                OnPropertyChanged("DisplayName");
            } //End If
        }
    }

    private LorsaVik.Models.LocalCompetition _Local_Comp;
    /// <summary>
    /// Reads the LocalCompetitions row with this competition's id once and caches it.
    /// FirstOrDefault gives null when no row exists, and the query then runs again on every read.
    /// LoadSubgroupsToProcess reads its CombineLevels flags directly, so it expects the row to
    /// exist.
    /// </summary>
    public LorsaVik.Models.LocalCompetition Local_Comp
    {
        get
        {
            if (_Local_Comp == null)
            {
                _Local_Comp = CompEntitiesContext.LocalCompetitions.Where(lc => lc.CompetitionId == _Competition.CompetitionId).FirstOrDefault();
            } //End If
            return _Local_Comp;
        }
    }
    private List<CompLevelItem> _CompLevels;
    /// <summary>
    /// Lists the levels of this competition's type, ordered by LevelSequence, that are either
    /// active or already used by at least one entry, so an inactive level that still holds images
    /// keeps appearing. Example: levels A (active), B (inactive, used by an entry) and C (inactive,
    /// unused) give the list A, B. Each item gets ParentComp set to this object, and
    /// LoadSelectedCompLevels then marks all of them as selected.
    /// </summary>
    public List<CompLevelItem> CompLevels
    {
        get
        {
            if (_CompLevels == null)
            {
                //Are there any Competition Levels used in this comp that are not active?
                List<Guid> UsedLevelIds = CompEntitiesContext.ImagesInCompetitions
                    .Where(iic => iic.CompetitionId == DBData.CompetitionId)
                    .Select(iic => iic.CompLevelId)
                    .Distinct()
                    .ToList();

                //Get the levels
                _CompLevels = CompEntitiesContext.CompetitionLevels
                    .Where(cl => cl.CompTypeId == CompetitionType.CompTypeId
                    && (cl.IsActive || UsedLevelIds.Contains(cl.CompLevelId)))
                    .OrderBy(cl => cl.LevelSequence)
                    .Select(cl => new CompLevelItem
                    {
                        CompetitionLevel = cl
                    }).ToList();


                //Load out pointer to the comp
                foreach (CompLevelItem cli in _CompLevels)
                {
                    cli.ParentComp = this;
                }

                //Record which are checked
                LoadSelectedCompLevels();
            }
            return _CompLevels;
        }
    } //End Property

    /// <summary>
    /// Rebuilds SelectedCompLevelIds so it holds every level id in CompLevels in the same order,
    /// then has each item refresh its bound properties. The CompLevels getter calls this method
    /// after it has assigned _CompLevels, so reading CompLevels here returns the cached list and
    /// does not recurse.
    /// </summary>
    private void LoadSelectedCompLevels()
    {
        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadSelectedCompLevels");
            SelectedCompLevelIds.Clear();
            foreach (CompLevelItem cli in CompLevels)
            {
                SelectedCompLevelIds.Add(cli.CompetitionLevel.CompLevelId);
                cli.RefreshProperties();
            }
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }

    /// <summary>
    /// This list is public and mutable. LoadSubgroupsToProcess builds its level subgroups in this
    /// list's order, either one per id or one combined subgroup, and treats the last id as the
    /// final level.
    /// </summary>
    public List<Guid> SelectedCompLevelIds = new List<Guid>();

    /// <summary>
    /// ResetCompEntitiesContext and ReleaseSubItems clear _AwardsToGrant but not this flag, so a
    /// rebuilt empty list does not bring the alert back.
    /// </summary>
    private Boolean AwardsToGrant_DisplayedWarning = false;
    private List<LorsaVik.Models.Award> _AwardsToGrant;
    /// <summary>
    /// Filled as a side effect of computing AwardsToGrant. It holds the ids of awards granted in
    /// this competition whose award belongs to none of its award sets, and it stays an empty list
    /// until AwardsToGrant is first read.
    /// </summary>
    private List<Guid> _OrphanedAwardIds = new List<Guid>();
    /// <summary>
    /// Combines the award sets linked to the competition type with the sets linked only to this
    /// competition, then loads every award in those sets ordered by AwardNumeric. A set id found in
    /// both lists appears twice in AwardSetIds. That does not duplicate any award, because the list
    /// is only used in a Contains test.
    /// </summary>
    public List<LorsaVik.Models.Award> AwardsToGrant
    {
        get
        {
            if (_AwardsToGrant == null)
            {
                //Get the award sets configured for this CompType
                List<Guid> AwardSetIds = CompEntitiesContext.CompTypeAwardSets
                    .Where(a => a.CompTypeId == DBData.CompTypeId)
                    .Select(a => a.AwardSetId)
                    .Distinct()
                    .ToList();

                //Get any additional award sets for this particular comp
                List<Guid> LocalAwardSetIds = CompEntitiesContext.CompAwardSets
                   .Where(a => a.CompetitionId == DBData.CompetitionId)
                   .Select(a => a.AwardSetId)
                   .Distinct()
                   .ToList();
                AwardSetIds.AddRange(LocalAwardSetIds);

                //Get the awards for this competition
                _AwardsToGrant = CompEntitiesContext.Awards
                  .Where(aw => AwardSetIds.Contains(aw.AwardSetId)) //selected award sets
                  .OrderBy(aw => aw.AwardNumeric) //sorted by award rank
                  .ToList();

                List<Guid> AwardIdsToGrant = _AwardsToGrant.Select(a => a.AwardId).ToList();
                // Has no Distinct, so an award granted more than once outside the current sets
                // appears once per granted row.
                _OrphanedAwardIds = CompEntitiesContext.AwardsGranteds
                    .Where(ag => ag.CompetitionId == DBData.CompetitionId && !AwardIdsToGrant.Contains(ag.AwardId))
                    .Select(ag => ag.AwardId).ToList();

                // When no awards are found, the alert shows at most once for each CompetitionInfo,
                // and the empty list is still cached.
                if (_AwardsToGrant.Count == 0 && AwardsToGrant_DisplayedWarning == false)
                {
                    AwardsToGrant_DisplayedWarning = true; //do not want this warning every time we come to this comp
                    ICMGlobals.g_WPFThemes.DisplayAlert(
                        $"You have not defined any awards for Competition Date={DBData.CompDate:d}, '{DBData.CompetitionTitle}'. " +
                        $"\r\n\r\nPlease view the video on Award Sets for more information. ");
                }

            } //End if
            return _AwardsToGrant;
        }

    } //End Property

    /// <summary>
    /// Computes nothing on its own: read AwardsToGrant first, or this returns the initial empty
    /// list or an earlier result.
    /// </summary>
    internal List<Guid> OrphanedAwardIds { get => _OrphanedAwardIds; }
    /// <summary>
    /// Built by LoadSubgroupsToProcess; it is null before that call and after ReleaseSubItems. The
    /// navigation methods and ImagesBeforeCurSubgroup dereference it, so they need it loaded.
    /// </summary>
    private List<ImageSubgroup> m_ImageSubGroups;
    /// <summary>
    /// This is the index of CurImageSubgroup in m_ImageSubGroups, or -1 when the list is empty.
    /// Example: subgroups of 10, 5 and 8 images with index 2 give ImagesBeforeCurSubgroup 10+5=15.
    /// With index -1, Take yields nothing and the sum is 0.
    /// </summary>
    private Int32 m_IdxSubgroup;
    /// <summary>
    /// The images counted in the subgroups before the current one, which deadline timing takes as
    /// shown.
    /// </summary>
    internal int ImagesBeforeCurSubgroup => m_ImageSubGroups.Take(m_IdxSubgroup).Sum(s => s.NumImages);
    private ImageSubgroup m_CurImageSubgroup;
    /// <summary>
    /// Moves the PropertyChanged handler from the old subgroup to the new one, so only the current
    /// subgroup's changes are relayed and a replaced subgroup keeps no handler pointing back at
    /// this object. ReleaseSubItems assigns null here, which detaches the handler without raising a
    /// CurImageSubgroup change.
    /// </summary>
    private ImageSubgroup _CurImageSubgroup
    {
        get
        {
            return m_CurImageSubgroup;
        }
        set
        {
            if (m_CurImageSubgroup != null)
            {
                m_CurImageSubgroup.PropertyChanged -= _CurImageSubgroup_PropertyChanged;
            }
            m_CurImageSubgroup = value;
            if (value != null)
            {
                m_CurImageSubgroup.PropertyChanged += _CurImageSubgroup_PropertyChanged;
            }
        }
    }
    /// <summary>
    /// The setter compares references and raises a change only when the subgroup differs. It is
    /// written only by the two navigation methods and LoadSubgroupsToProcess.
    /// </summary>
    public ImageSubgroup CurImageSubgroup
    {
        get
        {
            return _CurImageSubgroup;
        }
        private set
        {
            if (_CurImageSubgroup != value) //should automatically force an update to fields as CurImageSubgroup is bound to those fields
            {
                _CurImageSubgroup = value;
                OnPropertyChanged("CurImageSubgroup");
            } //End If
        }

    }

    /// <summary>
    /// Joins the type code and the subgroup's level code with a hyphen only when both are
    /// non-empty; otherwise it concatenates them, so no stray hyphen appears. Example: "PR" and "B"
    /// give "PR-B", and "PR" and "" give "PR". Returns an empty string when no item is active or
    /// the active item is not an image.
    /// </summary>
    public string CompLevelCode
    {
        get
        {
            if (CurImageSubgroup != null && CurImageSubgroup.ActiveImageInfo != null)
            {
                if (CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                {
                    if (CompetitionType.TypeCode.Length > 0 && CurImageSubgroup.CompLevelCode.Length > 0)
                    {
                        return CompetitionType.TypeCode + "-" + CurImageSubgroup.CompLevelCode;
                    }
                    else
                    {
                        return CompetitionType.TypeCode + CurImageSubgroup.CompLevelCode;
                    }
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Shows "n of m" from the active image's display number and the subgroup's NumImages. While
    /// judging, a line is added for hidden images and another for excluded images, each only when
    /// its count is above zero. Example: image 3 of 12 with 2 hidden gives "3 of 12" and then "2
    /// Hidden" on a second line.
    /// </summary>
    public string ImageCounter
    {
        get
        {
            if (CurImageSubgroup != null && CurImageSubgroup.ActiveImageInfo != null && CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
            {
                ImageSubgroup SubGroup = CurImageSubgroup;
                string Counter = String.Format("{0} of {1}", SubGroup.ActiveImageInfo.ImageDisplayNum, SubGroup.NumImages);
                if (ICMGlobals.g_IsJudging)
                {
                    if (SubGroup.NumHiddenImages > 0)
                    {
                        Counter += "\r\n" + String.Format("{0} Hidden", SubGroup.NumHiddenImages);
                    }
                    if (SubGroup.NumDisqualifiedImages > 0)
                    {
                        Counter += "\r\n" + String.Format("{0} Excluded", SubGroup.NumDisqualifiedImages);
                    }
                }
                return Counter;
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Collapsed unless the show style asks for the level code and the active item is an image,
    /// which are the only conditions under which CompLevelCode can be non-empty.
    /// </summary>
    public Visibility CompLevelCodeVisibility
    {
        get
        {
            if (ImageController.ShowStyleItem.DisplayCompLevelCode && CurImageSubgroup != null && CurImageSubgroup.ActiveImageInfo != null && CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Uses the same test as CompLevelCodeVisibility but is governed by DisplayImageCounter.
    /// _CurImageSubgroup_PropertyChanged raises both visibility properties when the active image
    /// changes.
    /// </summary>
    public Visibility ImageCounterVisibility
    {
        get
        {
            if (ImageController.ShowStyleItem.DisplayImageCounter && CurImageSubgroup != null && CurImageSubgroup.ActiveImageInfo != null && CurImageSubgroup.ActiveImageInfo.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Stores the row and appends its id to ModuleName so that log entries name the competition. It
    /// then reads CompetitionType once so the type is cached through CompEntitiesContext. For a
    /// judged competition with empty Judges text, it builds that text from CompetitionJudges joined
    /// to Users and saves it through the EntitiesContext argument; the save covers the row only if
    /// that context tracks it. Errors go to MELRADEX_AssertErrAttach and are not rethrown, so the
    /// object is still created.
    /// </summary>
    public CompetitionInfo(LorsaVik.Models.Competition Competition, ICMContext EntitiesContext)
    {
        //This class holds the information for a specific competition.
        ModuleName = "CompetitionInfo";

        _Competition = Competition;
        ModuleName += "[" + Competition.CompetitionId.ToString() + "]";

        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodInfo.GetCurrentMethod().Name);
            var unused = CompetitionType; //Force the data to be loaded from SQLite
            if (Competition.IsJudged)
            {
                if ((Competition.Judges ?? string.Empty).Length == 0)
                {
                    // Judges whose Flags have bit 2 set are left out; the rest are sorted by last
                    // name and then first name.
                    var JudgeInfos = EntitiesContext.CompetitionJudges
                        .Join(EntitiesContext.Users, j => j.JudgeId, u => u.UserId, (j, u) => new { j, u })
                        .Where(ju => ju.j.CompetitionId == Competition.CompetitionId && (ju.j.Flags & 2) == 0)
                        .OrderBy(ju => ju.u.LastName).ThenBy(ju => ju.u.FirstName)
                        .Select(ju => new { ju.u.InformalName, ju.u.FirstName, ju.u.MiddleName, ju.u.LastName, ju.u.Honors, ju.u.NameSuffix })
                        .ToList();


                    if (JudgeInfos.Count > 0)
                    {
                        Competition.Judges = "Website Judges: ";
                        foreach (var JudgeInfo in JudgeInfos)
                        {
                            string FormalName = MELRADEXBaseSource.cMELRADEX.MELRADEX_FormalName(JudgeInfo.FirstName, JudgeInfo.LastName, JudgeInfo.MiddleName, JudgeInfo.NameSuffix, JudgeInfo.Honors);
                            // Stops adding names once the text would exceed 250 characters and
                            // appends "..., " instead. Example: with 240 characters so far and a
                            // 12-character name, 240+12+2=254 is over 250, so "..., " is added and
                            // the loop ends.
                            if ((Competition.Judges + FormalName + ", ").Length > 250)
                            {
                                Competition.Judges += "..., ";
                                break;
                            }
                            else
                            {
                                Competition.Judges += FormalName + ", ";
                            }
                        }
                        // Cuts the trailing ", " left by the last append, in both the normal and
                        // the truncated case. JudgeInfos.Count > 0 guarantees that at least one
                        // append happened.
                        Competition.Judges = Competition.Judges.Substring(0, Competition.Judges.Length - 2);
                        ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);
                    }
                }

            }



        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }


    private Boolean _DisplayClubNameOnAllImages;
    public Boolean DisplayClubNameOnAllImages
    {
        get
        {
            return _DisplayClubNameOnAllImages;
        }
        private set
        {
            _DisplayClubNameOnAllImages = value;
        }
    }

    private ObservableCollection<ImageInfo> _ImagesInComp; //Every image in the competition
    /// <summary>
    /// One entry per image of the competition, in level and then random-sequence order, read
    /// through CompEntitiesContext on first use and kept until RefreshProperties,
    /// ResetCompEntitiesContext or ReleaseSubItems drops it. The entries belong to no subgroup. A
    /// LocalImages row with the entry's file id marks a local image file, one with an empty file id
    /// a local thumbnail.
    /// </summary>
    public ObservableCollection<ImageInfo> ImagesInComp
    {
        get
        {
            if (_ImagesInComp == null)
            {
                Guid CompId = DBData.CompetitionId;
                // Sorts by level sequence, then entry sequence, then SeqImageNum, so the images of
                // one sequence stay next to each other inside their level.
                var Entries = CompEntitiesContext.ImagesInCompetitions
                    .Where(iic => iic.CompetitionId == CompId)
                    .Join(CompEntitiesContext.Images, iic => iic.ImageId, img => img.ImageId, (iic, img) => new { iic, img })
                    .OrderBy(x => x.iic.CompLevelSequence).ThenBy(x => x.iic.Sequence).ThenBy(x => x.iic.SeqImageNum)
                    .ToList();
                List<int> ImageIds = Entries.Select(x => x.img.ImageId).ToList();
                // Fetches the LocalImages rows for all image ids in one query and keeps them as a
                // set of (ImageId, FileId) pairs, so each check in the loop below is a set lookup
                // rather than a query.
                var LocalFiles = CompEntitiesContext.LocalImages
                    .Where(li => ImageIds.Contains(li.ImageId))
                    .Select(li => new { li.ImageId, li.FileId })
                    .ToList()
                    .Select(li => (li.ImageId, li.FileId))
                    .ToHashSet();
                _ImagesInComp = new ObservableCollection<ImageInfo>();
                foreach (var x in Entries)
                {
                    // An entry's own FileId takes priority over the image's PrimaryFileId when it
                    // is not Guid.Empty, and the chosen id decides the local-file flag.
                    Guid FileId = x.iic.FileId != Guid.Empty ? x.iic.FileId : x.img.PrimaryFileId;
                    _ImagesInComp.Add(new ImageInfo(this, null, x.iic, x.img, LocalFiles.Contains((x.img.ImageId, FileId)), LocalFiles.Contains((x.img.ImageId, Guid.Empty)),
                        CompEntitiesContext, ImageInfo.ImageInfoTypes.Image, TotalImages));
                }
            }
            return _ImagesInComp;
        }
    }

    private Int32? _TotalImages;
    /// <summary>
    /// Counts this competition's entries with Place below 220 and SeqImageNum at most 1. Example:
    /// entries with (Place, SeqImageNum) of (10,0), (10,1), (10,2) and (230,1) count as 2. The
    /// result is cached as a nullable until RefreshProperties or ResetCompEntitiesContext sets it
    /// back to null.
    /// </summary>
    public Int32 TotalImages
    {
        get
        {
            if (_TotalImages == null)
            {
                _TotalImages = CompEntitiesContext.ImagesInCompetitions.Where(iic => iic.CompetitionId == _Competition.CompetitionId
                    && iic.Place < 220 && iic.SeqImageNum <= 1)
                    .Select(iic => iic.ImageId).Count();
            }
            return Convert.ToInt32(_TotalImages);
        }
    }
    /// <summary>
    /// Drops the image list and the total count so the next read queries again, raises changes for
    /// both, and asks each level item to refresh. Reading CompLevels here builds the level list if
    /// it was not loaded. The dropped ImageInfo objects are not disposed here, whereas
    /// ReleaseSubItems disposes them.
    /// </summary>
    public void RefreshProperties()
    {
        {
            _TotalImages = null;
            _ImagesInComp = null;
            OnPropertyChanged("TotalImages");
            OnPropertyChanged("ImagesInComp");

            //Refresh the counts in the CompLevels
            foreach (CompLevelItem cli in CompLevels)
            {
                cli.RefreshProperties();
            } //End Foreach
        }
    }
    private CompetitionType _CompetitionType;
    /// <summary>
    /// Cached after the first lookup that finds a row. FirstOrDefault gives null when no type row
    /// matches, and the lookup then repeats on the next read.
    /// </summary>
    public CompetitionType CompetitionType
    {
        get
        {
            if (_CompetitionType == null)
            {
                //If we have a CompId, we should not have a null Competition Type Id!
                _CompetitionType = CompEntitiesContext.CompetitionTypes.Where(ct => ct.CompTypeId == _Competition.CompTypeId).FirstOrDefault();
            }
            return _CompetitionType;
        }
    }
    /// <summary>
    /// A negative stored value means the type's setting is used. Zero, or anything above 7680,
    /// becomes 7680. Example: a row value of -1 with a type value of 0 gives 7680, and a row value
    /// of 1920 gives 1920.
    /// </summary>
    public Int32 MaxWidth
    {
        get
        {
            Int32 MaxVal;
            if (DBData.MaxWidth < 0)
            {
                MaxVal = CompetitionType.MaxWidth;
            }
            else
            {
                MaxVal = DBData.MaxWidth;
            }
            if (MaxVal > 7680 || MaxVal == 0)
            {
                MaxVal = 7680;
            }
            return MaxVal;
        }
    }
    /// <summary>
    /// Follows the same rule as MaxWidth with a cap of 4320: zero, or anything above 4320, becomes
    /// 4320.
    /// </summary>
    public Int32 MaxHeight
    {
        get
        {
            Int32 MaxVal;
            if (DBData.MaxHeight < 0)
            {
                MaxVal = CompetitionType.MaxHeight;
            }
            else
            {
                MaxVal = DBData.MaxHeight;
            }
            if (MaxVal > 4320 || MaxVal == 0)
            {
                MaxVal = 4320;
            }
            return MaxVal;
        }
    }
    /// <summary>
    /// A negative row value falls back to the type. No cap is applied, so zero from either source
    /// is returned as it is.
    /// </summary>
    public Int16 MaxAwardsPerPerson
    {
        get
        {
            if (DBData.MaxAwardsPerPerson < 0)
            {
                return CompetitionType.MaxAwardsPerPerson;
            }
            else
            {
                return DBData.MaxAwardsPerPerson;
            }
        }
    }

    /// <summary>
    /// Follows the same fallback as MaxWidth, except that zero or anything above 2000 becomes 2000.
    /// </summary>
    public Int16 MaxCharsInTitle
    {
        get
        {
            Int16 MaxVal;
            if (DBData.MaxCharsInTitle < 0)
            {
                MaxVal = CompetitionType.MaxCharsInTitle;
            }
            else
            {
                MaxVal = DBData.MaxCharsInTitle;
            }
            if (MaxVal == 0 || MaxVal > 2000)
            {
                MaxVal = 2000;
            }
            return MaxVal;
        }
    }
    /// <summary>
    /// Returns 0 unless Flags2 has bit 512 or bit 64 set, whatever the row or the type holds.
    /// Otherwise it returns the row value, or the type's value when the row is negative. Example:
    /// Flags2 = 64 with a row value of -1 gives the type's value.
    /// </summary>
    public Int16 MaxEntriesPerClub
    {
        get
        {
            if ((DBData.Flags2 & 512) == 0 && (DBData.Flags2 & 64) == 0)
            { //Not Club Entries and not Affiliate Entries, regardless of our local override settings
                return 0;
            }
            else if (DBData.MaxEntriesPerClub < 0)
            {
                return CompetitionType.MaxEntriesPerClub;
            }
            else
            {
                return DBData.MaxEntriesPerClub;
            }
        }
    }

    /// <summary>
    /// Uses the negative-means-type fallback with no cap, so whatever the type holds is returned as
    /// it is.
    /// </summary>
    public Int16 MaxImagesInSeq
    {
        get
        {
            Int16 MaxVal;
            if (DBData.MaxImagesInSeq < 0)
            {
                MaxVal = CompetitionType.MaxImagesInSeq;
            }
            else
            {
                MaxVal = DBData.MaxImagesInSeq;
            } //end if
            return MaxVal;
        }
    }
    /// <summary>
    /// Uses the same fallback as MaxImagesInSeq, also with no cap.
    /// </summary>
    public Int32 MaxTotalImages
    {
        get
        {
            Int32 MaxVal = 0;
            if (DBData.MaxTotalImages < 0)
            {
                MaxVal = CompetitionType.MaxTotalImages;
            }
            else
            {
                MaxVal = DBData.MaxTotalImages;
            }
            return MaxVal;
        }
    }
    /// <summary>
    /// Uses the same Flags2 gate and fallback as MaxEntriesPerClub.
    /// </summary>
    public Int16 EntriesPerClub
    {
        get
        {
            if ((DBData.Flags2 & 512) == 0 && (DBData.Flags2 & 64) == 0)
            { //Not Club Entries and not Affiliate Entries, regardless of our local override settings
                return 0;
            }
            else if (DBData.EntriesPerClub < 0)
            {
                return CompetitionType.EntriesPerClub;
            }
            else
            {
                return DBData.EntriesPerClub;
            }
        }
    }
    /// <summary>
    /// A negative row value falls back to the type's value, with no cap.
    /// </summary>
    public Int16 EntriesPerPerson
    {
        get
        {
            if (DBData.EntriesPerPerson < 0)
            {
                return CompetitionType.EntriesPerPerson;
            }
            else
            {
                return DBData.EntriesPerPerson;
            }
        }
    }

    /// <summary>
    /// Bit 16 of the type's Flags selects the "Prints" label; any other value gives an empty
    /// string.
    /// </summary>
    public string CompRemark
    {
        get
        {
            if ((CompetitionType.Flags & 16) != 0)
            {
                return "Prints";
            }
            else
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Shows the short date, with "Open" on a second line when the competition is open. It reads
    /// the field directly rather than DBData, which gives the same result.
    /// </summary>
    public string CompDateString
    {
        get
        {
            String Val = _Competition.CompDate.ToShortDateString();
            if (_Competition.IsOpen)
            {
                Val += "\r\nOpen";
            }
            return Val;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Public, so other classes can raise a change of this object's properties by name; the name is
    /// not checked against the real properties.
    /// </summary>
    public void OnPropertyChanged(string name)
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
    /// <summary>
    /// Moves IdxChange subgroups from the current index, then keeps stepping one subgroup at a time
    /// in the same direction while MoveToLastImage (backwards) or MoveToFirstImage (forwards,
    /// including zero) returns false. Returns false once the index leaves the list. Example: at
    /// index 1 of 4 with IdxChange +1, if subgroup 2 refuses MoveToFirstImage, subgroup 3 is tried;
    /// if it accepts, the method returns true at index 3.
    /// </summary>
    internal Boolean ChangeImageSubgroup(Int32 IdxChange)
    {
        Boolean Success = false;

        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ChangeImageSubgroup");
            Int32 NewIdx = m_IdxSubgroup + IdxChange;

            while (!Success)
            {
                if (NewIdx < 0 || NewIdx >= m_ImageSubGroups.Count)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(String.Format("ChangeImageSubgroup IdxChange={0}, now out of range. m_ImageSubGroups.Count={1}",
                            IdxChange, m_ImageSubGroups.Count), true, true);
                    }
                    return false;
                } //End If

                // The index and CurImageSubgroup are updated before the move is tried, so after a
                // false result they stay on the last subgroup tried.
                m_IdxSubgroup = NewIdx;
                CurImageSubgroup = m_ImageSubGroups[m_IdxSubgroup];
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(String.Format("ChangeImageSubgroup IdxChange={0}, m_IdxSubgroup={1}, CompLevelId={2}, CompLevelTitle={3}, NumImages={4:n0}",
                        IdxChange, m_IdxSubgroup, CurImageSubgroup.CompLevelId, CurImageSubgroup.CompLevelTitle, CurImageSubgroup.NumImages), true, true);
                }

                if (IdxChange < 0)
                { //move back one image
                    if (CurImageSubgroup.MoveToLastImage())
                    {
                        Success = true;
                        break;
                    }
                    else
                    {
                        NewIdx--;
                    }
                }
                else
                { //move forward one image
                    if (CurImageSubgroup.MoveToFirstImage())
                    {
                        Success = true;
                        break;
                    }
                    else
                    {
                        NewIdx++;
                    }
                } //End If
            }
            return Success;
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }
    /// <summary>
    /// Starts at the final subgroup and walks backwards until one accepts MoveToLastImage. An empty
    /// list gives NewIdx -1 and an immediate false, with the current subgroup unchanged.
    /// </summary>
    internal Boolean ChangeToLastSubgroup()
    {
        Boolean Success = false;

        Int32 SPIProcID = 0;
        Int32 NewIdx = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ChangeToLastSubgroup");
            NewIdx = m_ImageSubGroups.Count - 1;

            while (!Success)
            {
                if (NewIdx < 0 || NewIdx >= m_ImageSubGroups.Count)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(String.Format("ChangeToLastSubgroup NewIdx={0}, now out of range. m_ImageSubGroups.Count={1}",
                            NewIdx, m_ImageSubGroups.Count), true, true);
                    }
                    return false;
                } //End If

                m_IdxSubgroup = NewIdx;
                CurImageSubgroup = m_ImageSubGroups[m_IdxSubgroup];
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(String.Format("ChangeToLastSubgroup NewIdx={0}, m_IdxSubgroup={1}",
                        NewIdx, m_IdxSubgroup), true, true);
                }
                if (CurImageSubgroup.MoveToLastImage())
                {
                    Success = true;
                    break;
                }
                else
                {
                    NewIdx--;
                }
            }
            return Success;
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }


    /// <summary>
    /// Builds m_ImageSubGroups in display order and makes the first subgroup current. The boolean
    /// passed to an ImageSubgroup constructor is true at most for the subgroup added last, and only
    /// when LastCompetition is set; the exception is judging multi-comp mode, where the single
    /// subgroup always gets true.
    /// </summary>
    internal void LoadSubgroupsToProcess(Boolean LastCompetition)
    {
        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadSubgroupsToProcess");
            //Only run this module from the ImageController.LoadSubgroupsForShow module, which holds the UISync
            m_ImageSubGroups = new List<ImageSubgroup>();
            ShowStyleItem ActiveShowStyle = ImageController.ShowStyleItem;

            var unused = CompLevels; //force a data load from SQLite if not already done
            // Show mode combines levels when either the local competition or the show style asks
            // for it. Judging mode uses the local judging flag instead and also combines levels in
            // multi-comp mode.
            Boolean CombineLevels = Local_Comp.ShowCombineLevels || ActiveShowStyle.ShowStyle.CombineLevels;
            if (ICMGlobals.g_IsJudging)
            {
                CombineLevels = Local_Comp.JudgeCombineLevels || ActiveShowStyle.ShowStyle.CombineLevels || ActiveShowStyle.MultiCompMode;
            }
            if (CombineLevels)
            {
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("CombineLevels=True", true, true);
                }
            } //end if

            List<Guid> MultiCompSpecialAwardLevelIds = null;
            List<Guid> MultiLevelSpecialAwardLevelIds = null;
            // In judging multi-comp mode the multi-comp special-awards subgroup is the only one,
            // and no level or acceptance subgroups are added.
            if (ICMGlobals.g_IsJudging && ActiveShowStyle.MultiCompMode)
            {
                MultiCompSpecialAwardLevelIds = new List<Guid>();
                MultiCompSpecialAwardLevelIds.Add(ImageSubgroup.LevelId_MultiCompSpecialAwards);
                {
                    m_ImageSubGroups.Add(new ImageSubgroup(this, MultiCompSpecialAwardLevelIds, true));
                }
            }
            else
            {
                if (!ICMGlobals.g_IsJudging && ActiveShowStyle.ShowStyle.ShowWinners)
                {
                    //See if there are any MultiComp or MultiLevel awards
                    if (CompEntitiesContext.AwardsGranteds
                            .Join(CompEntitiesContext.Awards, ag => ag.AwardId, a => a.AwardId, (ag, a) => new { ag, a })
                            .Where(aga => aga.ag.CompetitionId == DBData.CompetitionId && !aga.a.ByLevels && !aga.a.MultiComp)
                            .Select(aga => true).FirstOrDefault())
                    {
                        if (CompEntitiesContext.AwardsGranteds
                            .Join(CompEntitiesContext.Awards, ag => ag.AwardId, a => a.AwardId, (ag, a) => new { ag, a })
                            .Where(aga => aga.ag.CompetitionId == DBData.CompetitionId && aga.a.ByLevels && !aga.a.MultiComp)
                            .Select(aga => true).FirstOrDefault())
                        { //see if there are any ACROSS LEVELS(SPECIAL) awards
                            MultiLevelSpecialAwardLevelIds = new List<Guid>();
                            MultiLevelSpecialAwardLevelIds.Add(ImageSubgroup.LevelId_MultiLevelSpecialAwards);
                        } //End If
                    } //End If

                    // Multi-comp awards are searched across all competitions selected in the tree,
                    // and only while loading the last competition.
                    if (LastCompetition && ActiveShowStyle.MultiCompMode)
                    {
                        List<Guid> SelectedCompIds = CompTreeItem.SelectedCompetitions.Select(c => c.DBData.CompetitionId).ToList();
                        //see if there are any awards for the selected comps.
                        //We are using this function rather than the ViewModel data because we know we are loading the final comp and
                        //the ViewModel data has not been refreshed to include wins based on the final competition
                        if (CompEntitiesContext.AwardsGranteds
                            .Join(CompEntitiesContext.Awards, ag => ag.AwardId, a => a.AwardId, (ag, a) => new { ag, a })
                            .Where(aga => aga.a.MultiComp && SelectedCompIds.Contains(aga.ag.CompetitionId))
                            .Select(aga => true).FirstOrDefault())
                        {
                            MultiCompSpecialAwardLevelIds = new List<Guid>();
                            MultiCompSpecialAwardLevelIds.Add(ImageSubgroup.LevelId_MultiCompSpecialAwards);
                        }
                    } //end if
                } //end if

                //Add groups for acceptances
                if (!ICMGlobals.g_IsJudging && ActiveShowStyle.ShowStyle.ShowWinners && ActiveShowStyle.ShowStyle.GroupAcceptances)
                {
                    List<Guid> NonWinningAcceptances = new List<Guid>();
                    NonWinningAcceptances.Add(ImageSubgroup.LevelId_NonWinningAcceptances);
                    m_ImageSubGroups.Add(new ImageSubgroup(this, NonWinningAcceptances, false));
                }

                if (CombineLevels)
                {
                    m_ImageSubGroups.Add(new ImageSubgroup(this, SelectedCompLevelIds, (LastCompetition && MultiCompSpecialAwardLevelIds == null && MultiLevelSpecialAwardLevelIds == null)));
                }
                else
                {
                    // Adds one subgroup per selected level in SelectedCompLevelIds order. The
                    // final flag goes to the level whose id equals the last entry, and only if no
                    // special subgroup follows.
                    foreach (Guid CompLevelId in SelectedCompLevelIds)
                    {
                        List<Guid> IdsToProcess = new List<Guid>();
                        IdsToProcess.Add(CompLevelId);
                        m_ImageSubGroups.Add(new ImageSubgroup(this, IdsToProcess, (LastCompetition && MultiCompSpecialAwardLevelIds == null && MultiLevelSpecialAwardLevelIds == null && CompLevelId == SelectedCompLevelIds[SelectedCompLevelIds.Count - 1])));
                    } //end for each
                } //End If
            } //End If


            //Add special awards last
            if (MultiLevelSpecialAwardLevelIds != null)
            {
                m_ImageSubGroups.Add(new ImageSubgroup(this, MultiLevelSpecialAwardLevelIds, (LastCompetition && MultiCompSpecialAwardLevelIds == null)));
            } //End if
            // Skipped in judging multi-comp mode, because that subgroup was already added at the
            // start.
            if (MultiCompSpecialAwardLevelIds != null && !(ICMGlobals.g_IsJudging && ActiveShowStyle.MultiCompMode))
            {
                m_ImageSubGroups.Add(new ImageSubgroup(this, MultiCompSpecialAwardLevelIds, true));
            } //End if


            // With no subgroups the index is -1 and CurImageSubgroup is null. Both navigation
            // methods then find their first index out of range and return false.
            if (m_ImageSubGroups.Count == 0)
            {
                m_IdxSubgroup = -1;
                CurImageSubgroup = null;
            }
            else
            {
                m_IdxSubgroup = 0;
                CurImageSubgroup = m_ImageSubGroups[0];
            } //End If
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }


    /// <summary>
    /// Relays changes from the current subgroup. ProposedImageInfo and ActiveImageInfo are raised
    /// again under the same names. An active-image change also refreshes the counter, the level
    /// code and both visibilities, and a change to any count refreshes only ImageCounter. Other
    /// property names are ignored.
    /// </summary>
    private void _CurImageSubgroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "ProposedImageInfo":
                OnPropertyChanged(e.PropertyName);
                break;
            case "ActiveImageInfo":
                OnPropertyChanged("ImageCounter");
                OnPropertyChanged("CompLevelCode");
                OnPropertyChanged("ImageCounterVisibility");
                OnPropertyChanged("CompLevelCodeVisibility");
                OnPropertyChanged(e.PropertyName);
                break;
            case "NumImages":
            case "NumHiddenImages":
            case "NumDisqualifiedImages":
                OnPropertyChanged("ImageCounter");
                break;
        } //End Switch
    } //End Sub

    #region IDisposable Support
    private Boolean disposedValue; // To detect redundant calls

    /// <summary>
    /// Runs its cleanup only once. It disposes the context if one was created and drops the
    /// references to the row, type, tree node and local row. Level items, subgroups and images are
    /// not released here; ReleaseSubItems handles those. An exception is reported through
    /// DebugNotify, and the object is still marked as disposed.
    /// </summary>
    protected virtual void Dispose(Boolean disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                Int32 SPIProcID = 0;
                try
                {
                    SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".Dispose");
                    if (_CompEntitiesContext != null)
                    {
                        _CompEntitiesContext.Dispose();
                        _CompEntitiesContext = null;
                    }
                    _Competition = null;
                    _CompetitionType = null;
                    TreeNode = null;
                    _Local_Comp = null;
                }
                catch (Exception ex)
                {
                    ICMGlobals.g_WPFThemes.DebugNotify(ex);
                }
                finally
                {
                    MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
                } //end try finally
            } //End If

            disposedValue = true;
        } //End If
    } //End Sub
    #endregion

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes and drops the level items, subgroups and images and clears the awards cache, but
    /// keeps the context open so the lazy properties can rebuild on their next read.
    /// CurImageSubgroup is cleared through the private property, so no change is raised, and
    /// m_IdxSubgroup keeps its old value.
    /// </summary>
    public void ReleaseSubItems()
    {
        Int32 SPIProcID = 0;
        try
        {
            SPIProcID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ReleaseSubItems");
            if (_CompLevels != null)
            {
                foreach (CompLevelItem cli in _CompLevels)
                {
                    cli.Dispose();
                } //End ForEach
                _CompLevels.Clear();
                _CompLevels = null;
            } //End If

            _AwardsToGrant = null;

            if (m_ImageSubGroups != null)
            {
                foreach (ImageSubgroup imsg in m_ImageSubGroups)
                {
                    imsg.Dispose();
                }
                m_ImageSubGroups.Clear();
                m_ImageSubGroups = null;
            }
            _CurImageSubgroup = null;
            if (_ImagesInComp != null)
            {
                foreach (ImageInfo ii in _ImagesInComp)
                {
                    ii.Dispose();
                }
                _ImagesInComp.Clear();
                _ImagesInComp = null;
            }
        }
        catch (Exception ex)
        {
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            throw;
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProcID);
        } //end try finally
    }
}

/*
 * Presents the stored export definitions of the current club as bindable view-model items, each
 * wrapping one ExportDefn entity. Static members share one EF Core context, the loaded list, the
 * current selection and the award filter choices. LoadExportDefns fills the list from that context
 * and puts an untracked placeholder definition at index 0. Instance setters write straight into
 * the wrapped entity and raise PropertyChanged for SaveButtonEnabled. That property reads the
 * entity's state from the shared context's change tracker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Telerik.Windows.Controls;
using LandaRia;
using static MELRADEXBaseSource;
using System.Collections.ObjectModel;
using WelviRo;
using System.Windows;
using LorsaVik.Models;
using System.Linq;
using System.Windows.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace ICM
{
    /// <summary>
    /// One instance per definition; every instance reads the entity state of its ExportDefn from
    /// the shared static context.
    /// </summary>
    public class ExportDefnItem : INotifyPropertyChanged
    {
        private const string ModuleName = "ExportDefnItem";
        /// <summary>
        /// Static and never replaced in this class, so every loaded entity is tracked by this one
        /// context, and the save-button properties query it.
        /// </summary>
        private static LorsaVik.Models.ICMContext _ExportDefnEntitiesContext;
        /// <summary>
        /// Stays null until ExportDefnsList is first read, and also after a load that returns early
        /// because the database is unavailable.
        /// </summary>
        private static ObservableCollection<ExportDefnItem> _ExportDefnsList = null;
        private static ExportDefnItem _SelectedExportDefnItem = null;
        /// <summary>
        /// Rebuilt from scratch on every read of AwardFilterList.
        /// </summary>
        private static List<AwardFilterItem> _AwardFilterList = null;
        private ExportDefn _ExportDefn = null;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// Created on first access through CreateICMContext and then reused for all later queries
        /// and state checks.
        /// </summary>
        public static LorsaVik.Models.ICMContext ExportDefnEntitiesContext
        {
            get
            {
                if(_ExportDefnEntitiesContext == null)
                {
                    _ExportDefnEntitiesContext = ICMGlobals.g_cICMDb.CreateICMContext();
                }
                return _ExportDefnEntitiesContext;
            }

        }
        /// <summary>
        /// The first read triggers LoadExportDefns; when the database is unavailable the load
        /// returns early and this returns null.
        /// </summary>
        public static ObservableCollection<ExportDefnItem> ExportDefnsList 
        {
            get
            {
                if (_ExportDefnsList == null)
                    LoadExportDefns();

                return _ExportDefnsList;
            }
        }
        /// <summary>
        /// Reloads the shared list in place: an existing collection is cleared rather than
        /// replaced, so bindings to it stay attached.
        /// </summary>
        public static void LoadExportDefns()
        {
            int EnterCode = 0;

            // Returning here leaves the current list and selection untouched.
            if (!ICMGlobals.g_DatabaseAvailable)
                return;

            try
            {
                EnterCode = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(LoadExportDefns), MELRADEXBase.EnterExitTraceLevels.Leaves);

                // Keeps the previous selection so it can be restored after the list is rebuilt.
                var tsi = _SelectedExportDefnItem;

                _SelectedExportDefnItem = null;
                if (_ExportDefnsList == null)
                    _ExportDefnsList = new ObservableCollection<ExportDefnItem>();
                else
                    _ExportDefnsList.Clear();

                // Fetches only definitions belonging to the current club, sorted by name.
                var UserExportDefnItems = EntityHelper.ExecuteLinqQuery<List<ExportDefn>>(() =>
                                                ExportDefnEntitiesContext.ExportDefns
                                                   .Where(ss => ss.ClubId == ICM.ICMGlobals.g_ClubId)
                                                   .OrderBy(ss => ss.ExportName)
                                                   .ToList(), "ExportDefnItems");
                foreach (var ute in UserExportDefnItems)
                {
                    _ExportDefnsList.Add(new ExportDefnItem(ute));
                }
                // The placeholder is never added to the context, so its entry state is Detached.
                // That hides its save button, and SaveButtonEnabled also rejects it because it
                // sits at index 0. Its MaxAwardNumeric of 219 matches the first fixed award
                // filter.
                ExportDefn NewItem = new ExportDefn()
                {
                    AlterDate = DateTime.UtcNow,
                    AlterUser = ICM.ICMGlobals.g_LocalOptions.LastAlterUserId,
                    ClubId = ICM.ICMGlobals.g_ClubId,
                    ExportColumns = "",
                    ExportDefnId = Guid.NewGuid(),
                    ExportDescription = "",
                    ExportFolder = "",
                    ExportName = "[New Export Definition]",
                    FileNameFormat = "",
                    Flags = (int)ExportDefnFlags.ExportImageFiles,
                    MaxAwardNumeric = 219,
                    MinScore = 0
                };
                _ExportDefnsList.Insert(0, new ExportDefnItem(NewItem));

                // Restoring compares by reference, because ExportDefnItem defines no equality
                // operator of its own.
                if (tsi != null)
                {
                    foreach (var item in _ExportDefnsList)
                    {
                        if (item == tsi)
                        {
                            SelectedExportDefnItem = tsi;
                        }
                    }
                }

                // Without a restored selection, the placeholder at index 0 becomes selected.
                if (_SelectedExportDefnItem == null)
                    SelectedExportDefnItem = ExportDefnsList[0];

            }
            catch (Exception exc)
            {
                // Errors are reported, not rethrown, so the list may be left empty or partly
                // filled.
                ICMGlobals.g_WPFThemes.DebugNotify(exc);
            }
            finally
            {
                // Always pairs with the MELRADEXEnter call, even after an exception.
                cMELRADEX.MELRADEXExit(EnterCode);
            }
        }

        /// <summary>
        /// Gets and sets the currently selected item in the export definition collection
        /// </summary>
        public static ExportDefnItem SelectedExportDefnItem 
        { 
            get 
            {
                // Reading this can itself load the list, and it defaults the selection to the
                // first item.
                if (_SelectedExportDefnItem == null && ExportDefnsList?.Count > 0)
                    _SelectedExportDefnItem = ExportDefnsList[0];

                return _SelectedExportDefnItem; 
            }
            set 
            { 
                _SelectedExportDefnItem = value; 
            }
        }
        /// <summary>
        /// Every read queries the database again. The list starts with two fixed entries, 219 and
        /// 229, then adds one entry per distinct award number granted in the club's currently
        /// selected competitions. For example, rows (300,"Gold"), (300,"HM") and (310,"Silver") add
        /// "300 - Gold, HM" and "310 - Silver".
        /// </summary>
        public static List<AwardFilterItem> AwardFilterList
        {
            get
            {
                _AwardFilterList = new List<AwardFilterItem>();
                _AwardFilterList.Add(new AwardFilterItem
                {
                    AwardNumeric = 219,
                    DisplayName = "[All Accepted Images]"
                });
                _AwardFilterList.Add(new AwardFilterItem
                {
                    AwardNumeric = 229,
                    DisplayName = "[All Accepted and Disqualified Images]"
                });

                // The ids are turned into a list before the query, so that Contains runs against a
                // plain collection inside it.
                var SelectedCompIds = CompTreeItem.SelectedCompetitions.Select(c => c.DBData.CompetitionId).ToList();

                var L = EntityHelper.ExecuteLinqQuery(() =>
                                    ExportDefnEntitiesContext.AwardsGranteds.Where(ag => ag.ClubId == ICMGlobals.g_ClubId
                                                && SelectedCompIds.Contains(ag.CompetitionId))
                                                .Select(ag => new { ag.AwardNumeric, ag.AwardShortName })
                                                .Distinct()
                                                .ToList(), "UserAwards");
                // Groups the short names under each award number, with the groups in ascending
                // numeric order.
                var Q1 =  L.OrderBy(ag => ag.AwardNumeric).ThenBy(ag => ag.AwardShortName)
                                      .GroupBy(ag => ag.AwardNumeric, ag => ag.AwardShortName)
                                      .Select((Group) => {
                                          return new { Group, AwardNumeric = Group.Key };
                                      })
                                      .Select(a => new { a.AwardNumeric, a.Group });

                foreach (var Award in Q1.ToList())
                {
                    // Sorts the names within one group so the joined text is stable.
                    var AwardNames = Award.Group.Select(ua => ua).Distinct().OrderBy(x=> x).ToList();

                    _AwardFilterList.Add(new AwardFilterItem
                    {
                        AwardNumeric = Award.AwardNumeric,
                        DisplayName = Award.AwardNumeric.ToString() + " - " + string.Join(", ", (AwardNames))
                    });
                }

                return _AwardFilterList;
            }
        }
        public static string DefaultFolder { get; set; }
        public ExportDefnItem(LorsaVik.Models.ExportDefn ExportDefn)
        {
            _ExportDefn = ExportDefn;
        }
        public LorsaVik.Models.ExportDefn ExportDefn { get { return _ExportDefn; } }
        /// <summary>
        /// Detached means the context does not track the entity, as with the placeholder, so no
        /// save button is shown.
        /// </summary>
        public Visibility SaveButtonVisibility { get { return ExportDefnEntitiesContext.Entry(ExportDefn).State == EntityState.Detached ? Visibility.Collapsed : Visibility.Visible; } }
        public bool SaveButtonEnabled 
        {
            get
            {
                // Disabled for the placeholder at index 0 and whenever the tracker reports the
                // entity as Unchanged.
                return !(ExportDefnsList[0] == this || ExportDefnEntitiesContext.Entry(ExportDefn).State == EntityState.Unchanged);
            }
        }
        /// <summary>
        /// Lets callers refresh the save button after changing the entity other than through these
        /// setters.
        /// </summary>
        public void CheckForChanges()
        {
            OnPropertyChanged(nameof(SaveButtonEnabled));
        }

        public string FileNameFormat 
        {
            // Changing the value raises only SaveButtonEnabled, not FileNameFormat itself.
            get { return ExportDefn.FileNameFormat; }
            set
            {
                if (value != ExportDefn.FileNameFormat)
                {
                    ExportDefn.FileNameFormat = value;
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }

        public double? MinScore 
        {
            // The stored single-precision value is widened, so this never returns null.
            get { return (double)ExportDefn.MinScore; }
            set
            {
                // A cleared value is stored as 0.
                if (!value.HasValue)
                    value = 0;

                if (value.HasValue && (value != ExportDefn.MinScore))
                {
                    ExportDefn.MinScore = Convert.ToSingle(value);
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }

        /// <summary>
        /// The getter picks an exact match for MaxAwardNumeric. Failing that, it takes the largest
        /// filter number below it, and failing that, the first entry. With filters 219, 229, 300,
        /// 310 and a maximum of 305, it moves 219→229→300 and skips 310, so it returns 300. With a
        /// maximum of 100, nothing is smaller, so it returns 219. Each AwardFilterList read here
        /// rebuilds the list and queries the database.
        /// </summary>
        public AwardFilterItem SelectedAward 
        {
            get
            {
                AwardFilterItem RetVal = AwardFilterList[0];
                foreach (var AwardItem in AwardFilterList)
                {
                    if (AwardItem.AwardNumeric == ExportDefn.MaxAwardNumeric)
                    {
                        RetVal = AwardItem;
                        break;
                    }
                    else if (AwardItem.AwardNumeric < ExportDefn.MaxAwardNumeric)
                    {
                        if (RetVal.AwardNumeric > ExportDefn.MaxAwardNumeric)
                            // ideal item is larger than MaxAward
                            RetVal = AwardItem;
                        else if (RetVal.AwardNumeric < AwardItem.AwardNumeric)
                            // ideal item is smaller than item better than RetVal
                            RetVal = AwardItem;
                    }
                }
                return RetVal;
            }
            set 
            {
                // Only the award number is stored; the display name is rebuilt from the filter
                // list when read.
                if (value.AwardNumeric != ExportDefn.MaxAwardNumeric)
                {
                    ExportDefn.MaxAwardNumeric = value.AwardNumeric;
                    OnPropertyChanged(nameof(SelectedAward));
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }

        /// <summary>
        /// An empty stored folder stands for DefaultFolder. So a definition saved with the default
        /// follows any later change to DefaultFolder.
        /// </summary>
        public string OutputFolder
        {
            get
            {
                if (string.IsNullOrEmpty(ExportDefn.ExportFolder))
                    return DefaultFolder;
                else
                    return ExportDefn.ExportFolder;
            }
            set
            {
                // The value is trimmed of spaces and passed through MELRADEX_BackslashAtEnd before
                // it is compared with the stored folder.
                value = cMELRADEX.MELRADEX_BackslashAtEnd(value.Trim(' '));
                if (value != ExportDefn.ExportFolder)
                {
                    // A value equal to DefaultFolder is stored as an empty string, not as the path
                    // itself.
                    if (value != DefaultFolder)
                        ExportDefn.ExportFolder = value;
                    else
                        ExportDefn.ExportFolder = "";

                    OnPropertyChanged(nameof(OutputFolder));
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }
        public bool ExportImages
        {
            // True when the ExportImageFiles bit is set in the stored Flags integer.
            get { return (ExportDefn.Flags & (int)ExportDefnFlags.ExportImageFiles) != 0; }
            set
            {
                // Only the one bit is changed, so other flag bits survive. Events are raised only
                // when the integer actually changes.
                ExportDefnFlags NewFlags = (ExportDefnFlags)ExportDefn.Flags;
                if (value)
                    NewFlags |= ExportDefnFlags.ExportImageFiles;
                else
                    NewFlags &= ~ExportDefnFlags.ExportImageFiles;

                if ((int)NewFlags != ExportDefn.Flags)
                {
                    ExportDefn.Flags = (int)NewFlags;
                    OnPropertyChanged(nameof(ExportImages));
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }
        public bool ResizeToComp
        {
            // The flag is inverted here: ResizeToComp is true when the ExportFullSizeImages bit is
            // clear.
            get { return (ExportDefn.Flags & (int)ExportDefnFlags.ExportFullSizeImages) == 0; }
            set
            {
                ExportDefnFlags NewFlags = (ExportDefnFlags)ExportDefn.Flags;
                if (value)
                    NewFlags &= ~ExportDefnFlags.ExportFullSizeImages;
                else
                    NewFlags |= ExportDefnFlags.ExportFullSizeImages;

                if ((int)NewFlags != ExportDefn.Flags)
                {
                    ExportDefn.Flags = (int)NewFlags;
                    OnPropertyChanged(nameof(ResizeToComp));
                    OnPropertyChanged(nameof(SaveButtonEnabled));
                }
            }
        }

        /// <summary>
        /// Copies the settings into a new entity with a fresh id, current audit fields and the
        /// current club. The copy is not added to the context here, so it stays Detached until a
        /// caller adds it.
        /// </summary>
        public ExportDefnItem Clone()
        {
            var ExportDefnClone = new ExportDefn
            {
                ExportDefnId = Guid.NewGuid(),
                AlterDate = DateTime.UtcNow,
                AlterUser = ICM.ICMGlobals.g_LocalOptions.LastAlterUserId,
                ClubId = ICM.ICMGlobals.g_ClubId,
                ExportColumns = ExportDefn.ExportColumns,
                ExportDescription = ExportDefn.ExportDescription,
                ExportFolder = ExportDefn.ExportFolder,
                ExportName = ExportDefn.ExportName,
                FileNameFormat = ExportDefn.FileNameFormat,
                Flags = ExportDefn.Flags,
                MaxAwardNumeric = ExportDefn.MaxAwardNumeric,
                MinScore = ExportDefn.MinScore
            };
            return(new ExportDefnItem(ExportDefnClone));
        }

        /// <summary>
        /// One choice in the award filter; AwardNumeric is compared against the definition's
        /// MaxAwardNumeric.
        /// </summary>
        public class AwardFilterItem
        {
            public int AwardNumeric { get; set; }
            public string DisplayName { get; set; }

        }
        /// <summary>
        /// Values are combined bitwise and stored in ExportDefn.Flags as an integer.
        /// </summary>
        public enum ExportDefnFlags
        {
            None = 0,
            ExportImageFiles = 0b1,
            ExportFullSizeImages = 0b10,
        }
    }
}

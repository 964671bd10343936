/*
 * Builds a lazily loaded, selectable tree of competition groups and competitions for a tree view,
 * and raises change notifications so bound views update. The first read of RootItems builds three
 * synthetic root nodes: competitions within thirty days of now, the club's stored group hierarchy,
 * and a breakdown of competitions by year and then month. A node's children are queried from the
 * database only when its Items is first read, and the branch type given to each child decides what
 * that child's own Items will load. Competition nodes get their CompetitionInfo objects from a
 * static cache keyed by competition id, so a competition listed under several branches has one
 * selection flag and one entry in SelectedCompetitions. RefeshTree empties this static state and
 * rebuilds the roots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LandaRia;
using GalbeTec;
using LorsaVik.Models;
using Telerik.Windows.Controls;

namespace ICM
{
    /// <summary>
    /// Each instance is either a group node, with CompGroupInfo set and CompetitionInfo null, or a
    /// competition node, with CompetitionInfo set. Most members test CompetitionInfo for null to
    /// decide which kind they are serving. The static members hold the roots, the cache and the
    /// selection for all nodes.
    /// </summary>
    public class CompTreeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Empties the roots, the competition cache and both selection lists, then reads RootItems
        /// so that its getter sees an empty collection and rebuilds. The same collection object is
        /// kept, so a view bound to RootItems sees the clear and the new adds. If the roots were
        /// never built, nothing is cleared or built here. Show styles and export definitions are
        /// reloaded in either case.
        /// </summary>
        public static void RefeshTree()
        {
            if (_RootItems != null)
            {
                _RootItems.Clear();
                _CompInfoItems.Clear();
                _SelectedCompetitions.Clear();
                SortedSelectedCompetitions.Clear();
                // Discarded read whose only purpose is to run the rebuild in the RootItems getter.
                _ = RootItems;
            }
            ShowStyleItem.LoadShowStyles();
            ExportDefnItem.LoadExportDefns();

            return;
        }
        /// <summary>
        /// Collapsed for group nodes and visible for competition nodes, for view elements that
        /// apply only to a competition.
        /// </summary>
        public Visibility VisibleForCompOnly
        {
            get { return (CompetitionInfo == null ? Visibility.Collapsed : Visibility.Visible); }
        }

        /// <summary>
        /// ClubDefined, AutoCurrent and AutoMonths are the root kinds, and AutoYear and AutoMonth
        /// are generated date groups. AutoMonthComp and AutoCurrentComp mark competitions under the
        /// date branch and the current branch. Competitions under stored groups keep ClubDefined.
        /// The values run from 1 to 7.
        /// </summary>
        public enum TreeBranchTypes
        {
            ClubDefined = 1, AutoMonths, AutoCurrent, AutoYear, AutoMonth, AutoMonthComp, AutoCurrentComp
        }

        /// <summary>
        /// Cache of CompetitionInfo objects keyed by CompetitionId and shared by every branch.
        /// Entries are added by the child loaders and removed only by RefeshTree.
        /// </summary>
        private static Dictionary<Guid, CompetitionInfo> _CompInfoItems = new Dictionary<Guid, CompetitionInfo>();
        /// <summary>
        /// Null until RootItems is first read. An empty collection is also treated as not loaded.
        /// </summary>
        private static ObservableCollection<CompTreeItem> _RootItems = null;

        /// <summary>
        /// Competitions that are currently checked, in the order they were checked. The
        /// ItemSelected setter keeps it in step with each CompetitionInfo flag.
        /// </summary>
        private static ObservableCollection<CompetitionInfo> _SelectedCompetitions = new ObservableCollection<CompetitionInfo>();
        public static List<CompetitionInfo> SortedSelectedCompetitions { get; set; } = new List<CompetitionInfo>();
        private TreeBranchTypes _TreeBranchType;
        /// <summary>
        /// Holds the selection state of a group node. The getter ignores it for competition nodes.
        /// </summary>
        private Boolean _ItemSelected;

        public static ObservableCollection<CompTreeItem> RootItems
        {
            get
            {
                // On a first read, or after RefeshTree has emptied the collection, adds three
                // roots in this order: current competitions, organization groups, competitions by
                // date. The roots are built in memory, and their limits are all zero.
                if (_RootItems == null || _RootItems.Count == 0)
                {
                    // we aren't "loaded" until we have items
                    if (_RootItems == null) _RootItems = new ObservableCollection<CompTreeItem>();

                    // Gets a new Guid on every build, so its NodeKey changes after each refresh.
                    CompGroupInfo compInfo1 = new CompGroupInfo(new CompetitionGroup()
                    {
                        CompGroupId = Guid.NewGuid(),
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        ClubId = ICMGlobals.g_ClubId,
                        CompGroupName = "Current Competitions",
                        CompGroupParentId = Guid.Empty,
                        EntriesPerClub = 0,
                        EntriesPerPerson = 0,
                        MaxAwardsPerPerson = 0,
                        MaxEntriesPerClub = 0
                    });
                    CompTreeItem Item1 = new CompTreeItem(compInfo1, null, TreeBranchTypes.AutoCurrent, null);
                    compInfo1.TreeNode = Item1;
                    _RootItems.Add(Item1);

                    // Guid.Empty as the id makes CreateClubDefinedItems load the groups whose
                    // parent id is Guid.Empty and the competitions whose group id is Guid.Empty.
                    // These are the top level of the stored hierarchy.
                    CompGroupInfo compInfo2 = new CompGroupInfo(new CompetitionGroup()
                    {
                        CompGroupId = Guid.Empty,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        ClubId = ICMGlobals.g_ClubId,
                        CompGroupName = "Organization Defined Groups",
                        CompGroupParentId = Guid.Empty,
                        EntriesPerClub = 0,
                        EntriesPerPerson = 0,
                        MaxAwardsPerPerson = 0,
                        MaxEntriesPerClub = 0
                    });
                    CompTreeItem rootItem = new CompTreeItem(compInfo2, null, TreeBranchTypes.ClubDefined, null);
                    compInfo2.TreeNode = rootItem;
                    _RootItems.Add(rootItem);

                    CompGroupInfo compInfo3 = new CompGroupInfo(new CompetitionGroup()
                    {
                        CompGroupId = Guid.NewGuid(),
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        ClubId = ICMGlobals.g_ClubId,
                        CompGroupName = "Competitions by Date",
                        CompGroupParentId = Guid.Empty,
                        EntriesPerClub = 0,
                        EntriesPerPerson = 0,
                        MaxAwardsPerPerson = 0,
                        MaxEntriesPerClub = 0
                    });
                    CompTreeItem Item2 = new CompTreeItem(compInfo3, null, TreeBranchTypes.AutoMonths, null);
                    compInfo3.TreeNode = Item2;
                    _RootItems.Add(Item2);
                }
                return _RootItems;
            }
        }
        public static ObservableCollection<CompetitionInfo> SelectedCompetitions
        {
            get { return _SelectedCompetitions; }
        }
        public TreeBranchTypes TreeBranchType
        {
            get { return _TreeBranchType; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public int AutoYear
        {
            get;
            set;
        }
        public int AutoMonth
        {
            get;
            set;
        }
        /// <summary>
        /// A group node reports its own flag. A competition node reports the flag on its shared
        /// CompetitionInfo, so every node built for the same competition reads the same value.
        /// </summary>
        public Boolean ItemSelected
        {
            get
            {

                if (this.CompetitionInfo == null)
                    return this._ItemSelected;
                else
                    return this.CompetitionInfo.ItemSelected;
            }
            set
            {
                // The change test uses the value the getter reports, so competition nodes compare
                // against the shared CompetitionInfo flag.
                if (ItemSelected != value)
                {
                    // Written for both kinds of node, but read only for group nodes.
                    _ItemSelected = value;
                    if (this.CompetitionInfo == null)
                    {
                        // if the parent node's status changed check the subnodes
                        foreach (CompTreeItem item in this.Items)
                        {
                            // Reading Items here loads the children from the database if they are
                            // not loaded yet. Each child runs this same setter, so checking a top
                            // group loads and checks its whole subtree. Children already in the
                            // requested state are skipped by the change test.
                            item.ItemSelected = _ItemSelected;
                        }
                    }
                    else
                    {
                        // The flag lives on the shared CompetitionInfo. Checking the same
                        // competition through a second node therefore finds ItemSelected already
                        // true and adds nothing, so the list holds each competition once.
                        this.CompetitionInfo.ItemSelected = value;
                        if (_ItemSelected)
                        { _SelectedCompetitions.Add(this.CompetitionInfo); }
                        else
                        { _SelectedCompetitions.Remove(this.CompetitionInfo); }
                        // Raised on this instance even though SelectedCompetitions is static, so
                        // bindings made through a node can re-read it.
                        OnPropertyChanged(nameof(SelectedCompetitions));
                    }
                    OnPropertyChanged(nameof(ItemSelected));
                }
            }
        }
        /// <summary>
        /// Pass a group info with a null competition info for a group node, or the reverse for a
        /// competition node. The parent is null for roots. Assigning through the private properties
        /// also subscribes this node to their change events.
        /// </summary>
        public CompTreeItem(CompGroupInfo CompGroupInfo, CompetitionInfo CompetitionInfo,
                            TreeBranchTypes TreeBranchType, CompTreeItem ParentNode)
        {
            this._CompGroupInfo = CompGroupInfo;
            this._CompetitionInfo = CompetitionInfo;
            this._TreeBranchType = TreeBranchType;
            this._ParentNode = ParentNode;
        }
        public CompGroupInfo CompGroupInfo
        {
            get { return this._CompGroupInfo; }
        }
        public CompetitionInfo CompetitionInfo
        {
            get { return this._CompetitionInfo; }
        }

        public CompTreeItem ThisTreeItem
        {
            get { return this; }
        }
        /// <summary>
        /// Unique within a branch. The organization root returns Guid.Empty, and a competition
        /// returns the same key under every branch that lists it.
        /// </summary>
        public Guid NodeKey
        {
            get
            {
                if (this.CompetitionInfo == null)
                    return this.CompGroupInfo.DBData.CompGroupId;
                else
                    return this.CompetitionInfo.DBData.CompetitionId;
            }
        }
        /// <summary>
        /// Returns an empty string for group nodes. For example, a competition with option
        /// AutoThumbs and a non-empty Judges field gives three lines: the thumbnail line, the
        /// full-size line and a Judges line. A non-empty Comments field adds one more line.
        /// </summary>
        public string? DownloadOptions
        {
            get
            {
                string desc = "";
                if (this.CompetitionInfo == null) return desc;

                // The stored number is cast to the enum, so any value outside the five named cases
                // falls through to the Never/Never text.
                switch ((ICMGlobals.Comp_LocalImagesOption)this.CompetitionInfo.Local_Comp.LocalImagesOption)
                {
                    case ICMGlobals.Comp_LocalImagesOption.AlwaysFull:
                        desc = "Thumbnail downloads: Always\r\nFull-size image downloads: Always";
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AlwaysThumbs:
                        desc = "Thumbnail downloads: Always\r\nFull-size image downloads: Auto";
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AutoFull:
                        desc = "Thumbnail downloads: Auto\r\nFull-size image downloads: Auto";
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AutoThumbs:
                        desc = "Thumbnail downloads: Auto\r\nFull-size image downloads: Never";
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.OnlyThumbs:
                        desc = "Thumbnail downloads: Always\r\nFull-size image downloads: Never";
                        break;
                    default:
                        desc = "Thumbnail downloads: Never\r\nFull-size image downloads: Never";
                        break;
                }

                if (String.IsNullOrEmpty(this.CompetitionInfo.DBData.Judges) == false)
                {
                    desc = desc + "\r\nJudges: " + this.CompetitionInfo.DBData.Judges;
                }
                if (String.IsNullOrEmpty(this.CompetitionInfo.DBData.Comments) == false)
                {
                    desc = desc + "\r\nComments: " + this.CompetitionInfo.DBData.Comments;
                }
                return desc;
            }
        }
        /// <summary>
        /// Saves through the competition's own entity context, then notifies DownloadOptions. That
        /// text is built from values the save may change, and the property-change handler below
        /// forwards nothing to it. Does nothing on group nodes.
        /// </summary>
        public void SaveChangesToComp()
        {
            if (this.CompetitionInfo != null)
            {
                ICMGlobals.g_cICMDb.SaveChanges(this.CompetitionInfo.CompEntitiesContext);
                OnPropertyChanged(nameof(DownloadOptions));
            }
        }
        /// <summary>
        /// A group node shows its group name and a competition node its title. The two change
        /// handlers below re-raise this when either source changes.
        /// </summary>
        public String ItemName
        {
            get
            {
                if (this.CompetitionInfo == null)
                    return this.CompGroupInfo.DBData.CompGroupName;
                else
                    return this.CompetitionInfo.DBData.CompetitionTitle;
            }
        }
        /// <summary>
        /// Group nodes return MELRADEXBase.DBDateZero, so sorting by this value puts them with that
        /// sentinel rather than with a real date.
        /// </summary>
        public DateTime CompDate
        {
            get
            {
                DateTime result = new DateTime();
                if (this.CompetitionInfo == null) return MELRADEXBase.DBDateZero;
                return (DateTime)this.CompetitionInfo.DBData.CompDate;

            }
        }
        /// <summary>
        /// Short date in the current culture. When the competition is open, a second line reading
        /// Open is added, which is why an IsOpen change also refreshes this text.
        /// </summary>
        public String CompDateString
        {
            get
            {
                if (this.CompetitionInfo == null) return "";
                String result = this.CompetitionInfo.DBData.CompDate.ToShortDateString();
                if (this.CompetitionInfo.IsOpen) result += "\r\nOpen";
                return result;
            }
        }
        public String CompTypeName
        {
            get
            {
                if (this.CompetitionInfo == null) return "";
                return this.CompetitionInfo.CompetitionType.TypeName;
            }
        }
        /// <summary>
        /// Tests the bit with value 16 in the competition type's Flags. For example, Flags 18 (16 +
        /// 2) gives Prints, and Flags 2 gives an empty string.
        /// </summary>
        public String CompRemark
        {
            get
            {
                if (this.CompetitionInfo == null) return "";
                if ((this.CompetitionInfo.CompetitionType.Flags & 16) != 0) return "Prints";
                return "";
            }
        }
        public CompTreeItem? ParentNode
        {
            get { return this._ParentNode; }
        }
        /// <summary>
        /// Stays null for competition nodes. For a group node the list is built on the first read
        /// and returned unchanged after that, so later database changes appear only after
        /// RefeshTree rebuilds the roots. AutoMonthComp and AutoCurrentComp have no case because
        /// only competition nodes carry them.
        /// </summary>
        public ObservableCollection<CompTreeItem> Items
        {
            get
            {
                // no sub nodes for competitions
                // load the items if we haven't already done this
                if (_Items == null && this._CompetitionInfo == null)
                {
                    // Must be assigned before the loader runs, because each loader adds directly
                    // to _Items.
                    _Items = new ObservableCollection<CompTreeItem>();
                    // load up the children
                    switch (this._TreeBranchType)
                    {
                        case TreeBranchTypes.ClubDefined:
                            CreateClubDefinedItems();
                            break;
                        case TreeBranchTypes.AutoCurrent:
                            CreateAutoCurrentItems();
                            break;
                        case TreeBranchTypes.AutoMonths:
                            CreateAutoMonthsItems();
                            break;
                        case TreeBranchTypes.AutoYear:
                            CreateAutoYearItems();
                            break;
                        case TreeBranchTypes.AutoMonth:
                            CreateAutoMonthItems();
                            break;
                    }
                }
                return _Items;
            }
        }


        /// <summary>
        /// Lists the stored subgroups first, sorted by name. Each becomes a ClubDefined group node
        /// that loads its own children when expanded. This group's competitions follow, sorted by
        /// date and then title. Both queries are limited to the current club and are materialized
        /// with ToList before the loop.
        /// </summary>
        void CreateClubDefinedItems()
        {
            using (var ICMContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                var ent = ICMContextWrapper.ICMContext;

                foreach (CompetitionGroup CompGroup in ent.CompetitionGroups.Where(g => g.CompGroupParentId == _CompGroupInfo.DBData.CompGroupId &&
                                                                    g.ClubId == ICMGlobals.g_ClubId).OrderBy(g => g.CompGroupName).ToList())
                {
                    CompGroupInfo compGroupInfo = new CompGroupInfo(CompGroup);
                    CompTreeItem treeItem = new CompTreeItem(compGroupInfo, null, TreeBranchTypes.ClubDefined, this);
                    _Items.Add(treeItem);
                }

                foreach (Competition Comp in ent.Competitions.Where(g => g.CompGroupId == _CompGroupInfo.DBData.CompGroupId &&
                                                                    g.ClubId == ICMGlobals.g_ClubId).
                                                                                        OrderBy(g => g.CompDate).ThenBy(g => g.CompetitionTitle).ToList())
                {
                    // Reuses the cached object when this competition was already loaded under
                    // another branch. Otherwise it creates the object and caches it.
                    CompetitionInfo compInfo = null;
                    if (_CompInfoItems.TryGetValue(Comp.CompetitionId, out compInfo) == false)
                    {
                        compInfo = new CompetitionInfo(Comp, ent);
                        _CompInfoItems.Add(Comp.CompetitionId, compInfo);
                    }
                    var treeItem = new CompTreeItem(null, compInfo, TreeBranchTypes.ClubDefined, this);
                    // Points at the node most recently built for this competition. When several
                    // branches list it, this is the one expanded last.
                    compInfo.TreeNode = treeItem;
                    _Items.Add(treeItem);
                }
            }
        }

        /// <summary>
        /// Creates one in-memory group per distinct year among the club's competitions, oldest
        /// first, each named by its year number. For example, competitions spread over three years
        /// give three children.
        /// </summary>
        void CreateAutoMonthsItems()
        {
            using (var ICMContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                // get the list of existing years
                var years = ICMContextWrapper.ICMContext.Competitions.Where(c => c.ClubId == ICMGlobals.g_ClubId)
                                          .Select(c => c.CompDate.Year).Distinct().OrderBy(x => x).ToList();
                foreach (var y in years)
                {
                    CompGroupInfo compInfo = new CompGroupInfo(new CompetitionGroup()
                    {
                        CompGroupId = Guid.NewGuid(),
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        ClubId = ICMGlobals.g_ClubId,
                        CompGroupName = y.ToString(),
                        CompGroupParentId = this._CompGroupInfo.DBData.CompGroupId,
                        EntriesPerClub = 0,
                        EntriesPerPerson = 0,
                        MaxAwardsPerPerson = 0,
                        MaxEntriesPerClub = 0
                    });
                    CompTreeItem treeItem = new CompTreeItem(compInfo, null, TreeBranchTypes.AutoYear, this);
                    compInfo.TreeNode = treeItem;
                    // Set after construction but before the child's Items is read, because
                    // CreateAutoYearItems filters on it.
                    treeItem.AutoYear = y;
                    _Items.Add(treeItem);
                }
            }
        }
        /// <summary>
        /// Creates one group per distinct month with competitions in AutoYear, in ascending order.
        /// For example, competitions in March and November give two children with AutoMonth 3 and
        /// 11.
        /// </summary>
        void CreateAutoYearItems()
        {
            using (var ICMContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                // for this year get the list of existing months
                var months = ICMContextWrapper.ICMContext.Competitions.Where(c => c.ClubId == ICMGlobals.g_ClubId &&
                                                                                       c.CompDate.Year == this.AutoYear)
                                         .Select(c => c.CompDate.Month).Distinct().OrderBy(x => x).ToList();

                foreach (var m in months)
                {
                    // First day of the month. It is used only to format the group name.
                    var foo = new DateTime(AutoYear, m, 1);
                    CompGroupInfo compInfo = new CompGroupInfo(new CompetitionGroup()
                    {
                        CompGroupId = Guid.NewGuid(),
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        ClubId = ICMGlobals.g_ClubId,
                        CompGroupName = String.Format("{0:yyyy-MM} {0:MMMM}", foo),
                        CompGroupParentId = this._CompGroupInfo.DBData.CompGroupId,
                        EntriesPerClub = 0,
                        EntriesPerPerson = 0,
                        MaxAwardsPerPerson = 0,
                        MaxEntriesPerClub = 0
                    });
                    CompTreeItem treeItem = new CompTreeItem(compInfo, null, TreeBranchTypes.AutoMonth, this);
                    compInfo.TreeNode = treeItem;
                    // Both values are copied because CreateAutoMonthItems filters on year and
                    // month together.
                    treeItem.AutoYear = this.AutoYear;
                    treeItem.AutoMonth = m;
                    _Items.Add(treeItem);
                }
            }
        }
        /// <summary>
        /// Lists the club's competitions in this node's AutoYear and AutoMonth, sorted by date and
        /// then title. Competition objects are shared through the cache as in the other loaders.
        /// </summary>
        void CreateAutoMonthItems()
        {
            using (var ICMContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                var ent = ICMContextWrapper.ICMContext;

                foreach (Competition comp in ent.Competitions.Where(c => c.ClubId == ICMGlobals.g_ClubId &&
                                                                         c.CompDate.Year == this.AutoYear &&
                                                                         c.CompDate.Month == this.AutoMonth).OrderBy(c => c.CompDate).
                                                                                                    ThenBy(c => c.CompetitionTitle).ToList())
                {
                    CompetitionInfo compInfo = null;
                    if (_CompInfoItems.TryGetValue(comp.CompetitionId, out compInfo) == false)
                    {
                        compInfo = new CompetitionInfo(comp, ent);
                        _CompInfoItems.Add(comp.CompetitionId, compInfo);
                    }
                    var treeItem = new CompTreeItem(null, compInfo, TreeBranchTypes.AutoMonthComp, this);
                    compInfo.TreeNode = treeItem;
                    _Items.Add(treeItem);
                }
            }
        }
        /// <summary>
        /// Lists the club's competitions dated from 30 days before to 30 days after the current UTC
        /// time, with both ends included. For example, a competition 45 days ahead is left out. The
        /// window is fixed when the node is first expanded and stays fixed until RefeshTree
        /// rebuilds the roots.
        /// </summary>
        void CreateAutoCurrentItems()
        {
            using (var ICMContextWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                var ent = ICMContextWrapper.ICMContext;
                var MinCompDate = DateTime.UtcNow.AddDays(-30);
                var MaxCompDate = DateTime.UtcNow.AddDays(30);

                foreach (Competition comp in ent.Competitions.Where(c => c.ClubId == ICMGlobals.g_ClubId &&
                                                                         c.CompDate >= MinCompDate &&
                                                                         c.CompDate <= MaxCompDate).OrderBy(c => c.CompDate).
                                                                                                    ThenBy(c => c.CompetitionTitle).ToList())
                {
                    CompetitionInfo compInfo = null;
                    if (_CompInfoItems.TryGetValue(comp.CompetitionId, out compInfo) == false)
                    {
                        compInfo = new CompetitionInfo(comp, ent);
                        _CompInfoItems.Add(comp.CompetitionId, compInfo);
                    }
                    var treeItem = new CompTreeItem(null, compInfo, TreeBranchTypes.AutoCurrentComp, this);
                    compInfo.TreeNode = treeItem;
                    _Items.Add(treeItem);
                }
            }
        }
        /// <summary>
        /// Translates CompetitionInfo property names into the names of this node's display
        /// properties, so bound views refresh the right column. Names not listed are ignored.
        /// </summary>
        void _CompetitionInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CompetitionTitle":
                    OnPropertyChanged(nameof(CompTreeItem.ItemName));
                    break;

                case "CompDate":
                    OnPropertyChanged(e.PropertyName);
                    break;

                // IsOpen changes both ItemName and CompDateString, because CompDateString appends
                // the Open line.
                case nameof(CompetitionInfo.IsOpen):
                    OnPropertyChanged(nameof(CompTreeItem.ItemName));
                    OnPropertyChanged(nameof(CompTreeItem.CompDateString));
                    break;

                case "Flags":
                    OnPropertyChanged(nameof(CompTreeItem.CompRemark));
                    break;

                case nameof(CompetitionInfo.CompetitionType):
                    OnPropertyChanged(nameof(CompTreeItem.CompTypeName));
                    break;
            }
        }
        /// <summary>
        /// Only a group-name change is forwarded. It becomes a change of ItemName.
        /// </summary>
        void _CompGroupInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CompGroupName":
                    OnPropertyChanged(nameof(CompTreeItem.ItemName));
                    break;
            }
        }

        CompGroupInfo? __CompGroupInfo;
        /// <summary>
        /// The setter unsubscribes from the previous object before subscribing to the new one, so
        /// the node listens to at most one group info. In this class only the constructor assigns
        /// it.
        /// </summary>
        private CompGroupInfo? _CompGroupInfo
        {
            get { return this.__CompGroupInfo; }
            set
            {
                if (this.__CompGroupInfo != null)
                    this.__CompGroupInfo.PropertyChanged -= _CompGroupInfo_PropertyChanged;
                this.__CompGroupInfo = value;
                if (value != null)
                    this.__CompGroupInfo.PropertyChanged += _CompGroupInfo_PropertyChanged;

            }
        }
        CompetitionInfo? __CompetitionInfo;
        /// <summary>
        /// Same subscription handling as _CompGroupInfo. Nodes that share a cached CompetitionInfo
        /// each subscribe, so one change notifies all of them.
        /// </summary>
        private CompetitionInfo? _CompetitionInfo
        {
            get { return this.__CompetitionInfo; }
            set
            {
                if (this.__CompetitionInfo != null)
                    this.__CompetitionInfo.PropertyChanged -= _CompetitionInfo_PropertyChanged;
                this.__CompetitionInfo = value;
                if (value != null)
                    this.__CompetitionInfo.PropertyChanged += _CompetitionInfo_PropertyChanged;
            }
        }

        /// <summary>
        /// Null for the three roots.
        /// </summary>
        CompTreeItem? _ParentNode;
        /// <summary>
        /// Null until Items is first read on a group node, and always null for competition nodes.
        /// </summary>
        ObservableCollection<CompTreeItem>? _Items;
    }}

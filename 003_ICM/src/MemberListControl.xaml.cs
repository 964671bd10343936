/*
 * Lists the current club's members in a Telerik grid and opens a member editor dialog, reloading
 * the list when the dialog reports a change. The constructor runs global initialisation, builds
 * the XAML and then attaches the Loaded, edit-button and row-activation handlers once. On load the
 * control is themed. It fills the grid only when the main window shows the club tab with its
 * members sub-tab, and then presets the Active column filter. The button and row-activation paths
 * share the same open-edit-refresh flow. Each refresh replaces MemberSummaryList with a new
 * collection rather than editing it in place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ShowTimeType = System.Int32;


using static VPEnumsLib.VPEnums;

using Telerik.Windows.Controls;
using System.Net.NetworkInformation;
using LorsaVik;
using LorsaVik.Models;
using Telerik.Windows.Controls.GridView;

namespace ICM
{
    /// <summary>
    /// Interaction logic for MemberListControl.xaml
    /// </summary>
    public partial class MemberListControl : UserControl
    {
        private const string ModuleName = "MemberListControl";
        /// <summary>
        /// Bound to gridMembers; RefreshMemberSummaryList assigns a new instance each time, so a
        /// reference taken earlier keeps the old rows.
        /// </summary>
        public ObservableCollection<MemberSummaryItem> MemberSummaryList { get; set; } = new ObservableCollection<MemberSummaryItem>();

        public MemberListControl()
        {
            // Global initialisation runs before InitializeComponent; the handlers below rely on
            // ICMGlobals members such as g_WPFThemes, g_cICMDb and g_ClubId.
            ICMGlobals.AppInit();
            InitializeComponent();

            // Use below for subscribing to events and preferrably don't disturb InitializeComponent();
            SubscribeToEvents();
        }

        /// <summary>
        /// Reads the UsersInClubs rows for ICMGlobals.g_ClubId, sorted by last name and then first
        /// name, and projects each into a MemberSummaryItem. For example, Brown Zoe, Adams Tom and
        /// Brown Ann come out as Adams Tom, Brown Ann, Brown Zoe.
        /// </summary>
        private void RefreshMemberSummaryList()
        {
            using (var dbWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
            {
                // The query is only composed here; nothing is read from the database until ToList
                // below.
                var clubMembers = dbWrapper.ICMContext.UsersInClubs
                                    .Where(uic => uic.ClubId == ICMGlobals.g_ClubId)
                                    .OrderBy(uic => uic.User.LastName)
                                    .ThenBy(uic => uic.User.FirstName)
                                    .Select(uic => new MemberSummaryItem
                                    {
                                        Active = uic.Active,
                                        ClubMemberId = uic.ClubMemberId,
                                        Email = uic.User.Email,
                                        FirstName = uic.User.FirstName,
                                        LastName = uic.User.LastName,
                                        UserId = uic.UserId,
                                    });

                // ToList runs the query while the context wrapper is still open, before the using
                // block disposes it.
                this.MemberSummaryList = new ObservableCollection<MemberSummaryItem>(clubMembers.ToList());
                // Clearing ItemsSource first makes the grid drop its old binding before it takes
                // the new collection.
                this.gridMembers.ItemsSource = null;
                this.gridMembers.ItemsSource = this.MemberSummaryList;
            }
        }

        private void MemberListControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts at 0 so the finally block has a value to pass to MELRADEXExit even if
            // MELRADEXEnter throws.
            int RoutineIdx = 0;
            try
            {
                // Each handler in this file pairs MELRADEXEnter with MELRADEXExit in finally,
                // using the returned index.
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MemberListControl.MemberListControl_Loaded");
                ICMGlobals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(this.panelPage);

                ICMGlobals.g_WPFThemes.SetRadGridviewTheme(this.gridMembers);

                // The list is loaded only when the visible tabs are tabClub and tabClubMembers;
                // otherwise the grid keeps whatever ItemsSource it already had. A selected tab
                // that is not a RadTabItem throws on the cast and is caught below.
                if (ICMGlobals.g_MainWindow != null
                        && ICMGlobals.g_MainWindow.tabsMain.SelectedItem != null
                        && ((RadTabItem)ICMGlobals.g_MainWindow.tabsMain.SelectedItem).Name == "tabClub"
                        && ((RadTabItem)ICMGlobals.g_MainWindow.tabsClubs.SelectedItem).Name == "tabClubMembers")
                {
                    RefreshMemberSummaryList();
                }

                // Notifications are suspended on the grid's filter collection and on the column
                // filter. Adding the distinct value then triggers a single filtering pass when
                // both resume, inner one first.
                this.gridMembers.FilterDescriptors.SuspendNotifications();
                // The grid must define a column named Active; if it doesn't, the exception lands
                // in the catch below.
                var colFilter = this.gridMembers.Columns["Active"].ColumnFilterDescriptor;
                ((Telerik.Windows.Data.ISuspendNotifications)colFilter).SuspendNotifications();
                // Starts the grid filtered to rows whose Active value is True.
                colFilter.DistinctFilter.AddDistinctValue("True");
                ((Telerik.Windows.Data.ISuspendNotifications)colFilter).ResumeNotifications();
                this.gridMembers.FilterDescriptors.ResumeNotifications();
                DataContext = this;
            }
            catch (Exception ex)
            {
                // Exceptions are reported through DebugNotify instead of leaving the event
                // handler.
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Needs a selected row. It opens MemberEdit as a dialog owned by the main window and
        /// reloads the list only when EditMember returns true.
        /// </summary>
        private void btnMemberEdit_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MemberListControl.btnMemberEdit_Click");
                // XAML button binding inside GridView not following MVVM. With too much fuss around button's from GridView. (we shall skip Commands).
                if (this.gridMembers.SelectedItem == null)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please select a member to edit first. ", this);
                    return;
                }
                // The selected row is assumed to be a MemberSummaryItem, the type the grid is
                // filled with.
                MemberSummaryItem memberInfo = (MemberSummaryItem)this.gridMembers.SelectedItem;
                MemberEdit memberEdit = new MemberEdit();
                // An owned window stays above its owner and minimises with it.
                memberEdit.Owner = Application.Current.MainWindow;
                if (memberEdit.EditMember(memberInfo))
                {
                    RefreshMemberSummaryList();
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Runs the same open-edit-refresh flow as btnMemberEdit_Click, started by activating a
        /// grid row.
        /// </summary>
        private void gridMembers_RowActivated(object sender, RowEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("MemberListControl.gridMembers_RowActivated");
                MemberSummaryItem memberInfo = (MemberSummaryItem)this.gridMembers.SelectedItem;
                MemberEdit memberEdit = new MemberEdit();
                memberEdit.Owner = Application.Current.MainWindow;
                if (memberEdit.EditMember(memberInfo))
                {
                    RefreshMemberSummaryList();
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        #region Event subscriptions
        /// <summary>
        /// Keeps SubscribeToEvents from attaching each handler more than once.
        /// </summary>
        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;

            Loaded += MemberListControl_Loaded;
            btnMemberEdit.Click += btnMemberEdit_Click;
            this.gridMembers.RowActivated += gridMembers_RowActivated;
        }
        #endregion Event subscriptions


        /// <summary>
        /// Flat row shape for the grid, filled by the projection in RefreshMemberSummaryList;
        /// Active backs the column that the Loaded handler filters.
        /// </summary>
        public class MemberSummaryItem
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public int UserId { get; set; }
            public string ClubMemberId { get; set; }
            public bool Active { get; set; }
        }
    }
}

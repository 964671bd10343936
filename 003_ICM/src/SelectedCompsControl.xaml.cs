/*
 * Shows the shared collection CompTreeItem.SelectedCompetitions in a Telerik grid whose rows
 * expand to a details panel, and returns the rows in grid order. The constructor assigns that
 * collection through m_SelectedComps. The setter moves the CollectionChanged subscription, so
 * competitions removed from the collection have their sub-items released. On Loaded the grid is
 * bound to the collection. Activating a row toggles its details. When details appear, the panel is
 * themed and shows either the show-combine or the judge-combine checkbox according to
 * SelCompsForJudging. SaveSortedList reads items back from the grid rather than from the
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;



using static VPEnumsLib.VPEnums;


using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using LorsaVik.Models;

namespace ICM
{
    /// <summary>
    /// Interaction logic for SelectedCompsControl.xaml
    /// </summary>
    public partial class SelectedCompsControl : UserControl
    {
        private const string ModuleName = "SelectedCompsControl";

        private ObservableCollection<CompetitionInfo> _m_SelectedComps;
        /// <summary>
        /// The setter unhooks the previous collection before hooking the new one. Only the current
        /// collection raises into this control, and assigning the same or another collection never
        /// stacks handlers.
        /// </summary>
        private ObservableCollection<CompetitionInfo> m_SelectedComps
        {
            get { return _m_SelectedComps; }
            // Synchronized holds a lock on this instance for the whole setter, so two threads
            // assigning at once cannot interleave the unhook and hook steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_SelectedComps != null)
                {
                    _m_SelectedComps.CollectionChanged -= m_SelectedComps_CollectionChanged;
                }
                _m_SelectedComps = value;
                if (value != null)
                {
                    _m_SelectedComps.CollectionChanged += m_SelectedComps_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Registered in the static constructor; read when a row's details are shown.
        /// </summary>
        public static readonly DependencyProperty SelCompsForJudgingProperty;

        /// <summary>
        /// Chooses which combine checkbox a details panel shows; the value is read when the details
        /// become visible.
        /// </summary>
        public bool SelCompsForJudging
        {
            get { return Convert.ToBoolean(base.GetValue(SelCompsForJudgingProperty)); }
            set { base.SetValue(SelCompsForJudgingProperty, value); }
        }

        static SelectedCompsControl()
        {
            ICMGlobals.AppInit();

            try
            {
                // Default false, so unless the property is set, details show chkShowCombine.
                // AffectsParentMeasure makes a change re-measure the parent.
                var defaultProgressBarStyleMetadata = new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure);
                SelCompsForJudgingProperty = DependencyProperty.Register("SelCompsForJudging", typeof(bool), typeof(FrameworkElement), defaultProgressBarStyleMetadata);
            }
            catch (Exception)
            {
            }
        }

        public SelectedCompsControl()
        {
            // Assigning through the property attaches the CollectionChanged handler before the
            // grid is built or bound.
            m_SelectedComps = CompTreeItem.SelectedCompetitions;
            ICMGlobals.AppInit();
            InitializeComponent();
            ICMGlobals.g_WPFThemes.SetRadGridviewTheme(this.gridSelectedComps);

            // Use below for subscribing to events and preferrably don't disturb InitializeComponent();
            SubscribeToEvents();
        }

        /// <summary>
        /// Builds a new list on each call by walking gridSelectedComps.Items, so the order is the
        /// one the grid presents, including any sorting. An empty grid gives an empty list, never
        /// null.
        /// </summary>
        public List<CompetitionInfo> SaveSortedList
        {
            get
            {
                List<CompetitionInfo> items = null;
                items = new List<CompetitionInfo>();
                // Every grid item must be a CompetitionInfo, or the foreach cast throws.
                foreach (CompetitionInfo sitem in this.gridSelectedComps.Items)
                {
                    items.Add(sitem);
                }
                return items;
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

            Loaded += SelectedCompsControl_Loaded;
            this.gridSelectedComps.RowActivated += gridSelectedComps_RowActivated;
            this.gridSelectedComps.RowDetailsVisibilityChanged += this.gridSelectedComps_RowDetailsVisibilityChanged;
        }
        #endregion Event subscriptions

        private void SelectedCompsControl_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SelectedCompsControl.SelectedCompsControl_Loaded");
                ICMGlobals.g_WPFThemes.SetControlToTheme(this, null, null, null);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                ICMGlobals.g_WPFThemes.SetRadGridviewTheme(this.gridSelectedComps);

                DataContext = this;
                // Binding to the ObservableCollection lets adds and removals made elsewhere show
                // up in the grid.
                this.gridSelectedComps.ItemsSource = this.m_SelectedComps;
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
        /// Toggles details: a null or Collapsed state becomes Visible, and any other state, Hidden
        /// included, becomes Collapsed. Unlike the other handlers, it has no MELRADEX tracing and
        /// no try/catch.
        /// </summary>
        private void gridSelectedComps_RowActivated(object sender, RowEventArgs e)
        {
            if (e.Row is Telerik.Windows.Controls.GridView.GridViewRow)
            {
                var row = (Telerik.Windows.Controls.GridView.GridViewRow)e.Row;

                if (row.DetailsVisibility != null && row.DetailsVisibility != Visibility.Collapsed)
                {
                    row.DetailsVisibility = Visibility.Collapsed;
                }
                else
                {
                    row.DetailsVisibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Calls ReleaseSubItems on every competition listed in OldItems, as carried by Remove and
        /// Replace. An Add has no OldItems, and neither does the Reset that ObservableCollection
        /// raises on Clear.
        /// </summary>
        private void m_SelectedComps_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SelectedCompsControl.m_SelectedComps_CollectionChanged");
                if (e.OldItems != null)
                {
                    foreach (CompetitionInfo removedItem in e.OldItems)
                    {
                        removedItem.ReleaseSubItems();
                    }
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

        private void gridSelectedComps_RowDetailsVisibilityChanged(object sender, GridViewRowDetailsEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("SelectedCompsControl.gridSelectedComps_RowDetailsVisibilityChanged");
                // Details are only themed once the element exists. The local named CompTreeItem is
                // the details StackPanel, not the CompTreeItem type used in the constructor.
                if (e.DetailsElement != null)
                {
                    // Let's fix theme for Details Grid.

                    StackPanel CompTreeItem = (StackPanel)e.DetailsElement;
                    ICMGlobals.g_WPFThemes.SetPanelToTheme(CompTreeItem);

                    // Both checkboxes are found by name in the details template. If one is
                    // missing, FindName returns null and the visibility assignment below throws
                    // into the catch.
                    CheckBox chkShowCombine = (CheckBox)((StackPanel)CompTreeItem).FindName("chkShowCombine");
                    CheckBox chkJudgeCombine = (CheckBox)((StackPanel)CompTreeItem).FindName("chkJudgeCombine");

                    // The choice uses SelCompsForJudging as it stands when details appear; details
                    // already open keep their checkbox until their visibility changes again.
                    if (this.SelCompsForJudging)
                    {
                        chkShowCombine.Visibility = Visibility.Collapsed;
                        chkJudgeCombine.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        chkShowCombine.Visibility = Visibility.Visible;
                        chkJudgeCombine.Visibility = Visibility.Collapsed;
                    }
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
    }
}

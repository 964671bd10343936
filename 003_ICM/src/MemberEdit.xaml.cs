/*
 * Shows a modal dialog for one member, listing the level the member holds in each competition type
 * of the current club. EditMember loads the user by id from a short-lived database context, builds
 * the grid rows, and then blocks in ShowDialog; when the window loads, it applies the theme and
 * binds DataContext to that user. Each handler brackets its work in a MELRADEX Enter/Exit pair,
 * with Exit in finally. Event hookup is guarded by a flag, so the constructor and EditMember can
 * both request it without attaching handlers twice.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ICM;
using LandaRia;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
    /// <summary>
    /// Interaction logic for MemberEdit.xaml
    /// </summary>
    public partial class MemberEdit : Window
    {
        private const string ModuleName = "MemberEdit";
        public User UserToEdit { get; set; }
        protected List<CompListItem> CompTypeList { get; set; }

        private void MemberEdit_Closing(object sender, CancelEventArgs e)
        {
            // Starts at 0 so the Exit call in finally still gets a value if Enter throws.
            int _func = 0;

            try
            {
                _func = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".MemberEdit_Closing");
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(_func);
            }
        }

        private void MemberEdit_Loaded(object sender, RoutedEventArgs e)
        {
            int _func = 0;

            try
            {
                _func = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".MemberEdit_Loaded");
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);

                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelMember);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelLevels);

                ICMGlobals.g_WPFThemes.SetRadGridviewTheme(gridMemberLevels);

                this.DataContext = UserToEdit;
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(_func);
            }
        }

        internal bool EditMember(MemberListControl.MemberSummaryItem MemberSummary)
        {
            int _func = 0;

            try
            {
                _func = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".EditMember");
                using (ICMContextWrapper itw = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext ctxLocal = itw.ICMContext;
                    // First throws when no user has this id; the catch below reports it and
                    // returns false without showing the dialog.
                    UserToEdit = ctxLocal.Users.Where(u => u.UserId == MemberSummary.UserId).First();
                }
                
                // Must run after UserToEdit is set, because the row query filters on
                // UserToEdit.UserId.
                InitializeLocalEntities();
                // The constructor has already subscribed, so this call returns at once on the
                // flag.
                SubscribeToEvents();

                // ShowDialog returns a nullable bool; a null result boxes to null, which
                // Convert.ToBoolean turns into false.
                return Convert.ToBoolean(ShowDialog());
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
                return false;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(_func);
            }

        }

        private void InitializeLocalEntities()
        {
			using (ICMContextWrapper itw = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
			{
				ICMContext ctxLocal = itw.ICMContext;

				// A left join: DefaultIfEmpty gives each competition type a row with ucl null when
				// the member has no level for it, or one row per matching level record. Team
				// types, NoMemberLevels types and other clubs' types are dropped, and rows are
				// sorted by TypeName. A null ucl becomes Guid.Empty.
				CompTypeList =
					[.. from ct in ctxLocal.CompetitionTypes
						from ucl in ctxLocal.UserCompetitionLevels.Where(
							t => t.CompTypeId == ct.CompTypeId && t.UserId == UserToEdit.UserId).DefaultIfEmpty()
						where 
							(ct.Flags & (Int64)VPEnums.CompetitionTypes_Flags.Team) == 0 &&
							(ct.Flags & (Int64)VPEnums.CompetitionTypes_Flags.NoMemberLevels) == 0 &&
							ct.ClubId == ICMGlobals.g_ClubId
						orderby ct.TypeName
						select new CompListItem
						{
							TypeName = ct.TypeName,
							CompTypeFlags = (VPEnums.CompetitionTypes_Flags)ct.Flags,
							UserCompLevelId = ucl != null ? ucl.CompLevelId : Guid.Empty
						} ];

				foreach (CompListItem Item in CompTypeList)
				{
					if ((Item.CompTypeFlags & VPEnums.CompetitionTypes_Flags.NoMemberLevels) != 0)
					{
						Item.AssignedLevelName = "[This Type does not use Levels]";
						continue;
					}

					// Guid.Empty is the marker set above for a type with no level record for this
					// member.
					if (Item.UserCompLevelId == Guid.Empty)
					{
						Item.AssignedLevelName = "[No Level has been assigned]";
						continue;
					}

					// Each assigned row runs a separate query. For example, a row whose level id
					// matches a level named Gold gets Gold; if no level matches, FirstOrDefault
					// leaves the name null.
					Item.AssignedLevelName = ctxLocal.CompetitionLevels
						.Where(l => l.CompLevelId == Item.UserCompLevelId)
						.Select(l => l.LevelName)
						.FirstOrDefault();
				}

				gridMemberLevels.ItemsSource = CompTypeList;
			}
		}

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            int _func = 0;

            try
            {
                _func = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnCancel_Click");

                // Just close the window, the result will be from the calllers point of view
                this.Close();
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one attaches the error details and rethrows
                // rather than reporting and continuing.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(_func);
            }
        }

        private void gridMemberLevels_CellLoaded(object sender, CellEventArgs e)
        {

        }

        public MemberEdit()
        {
            InitializeComponent();
			// The tab control is themed here rather than in the Loaded handler, which themes only
			// the panels and grid.
			ICMGlobals.g_WPFThemes.SetRadTabTheme(tabsMemberEdit);

			SubscribeToEvents();
        }

        /// <summary>
        /// Set on the first SubscribeToEvents call so later calls skip subscription and no handler
        /// fires twice.
        /// </summary>
        private bool EventsSubscribed = false;
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;

            Closing += MemberEdit_Closing;
            Loaded += MemberEdit_Loaded;
            btnCancel.Click += btnCancel_Click;

            gridMemberLevels.CellLoaded += gridMemberLevels_CellLoaded;
        }

        #region Inner Types

        /// <summary>
        /// One grid row per competition type, with the display text in AssignedLevelName and the
        /// raw level id in UserCompLevelId.
        /// </summary>
        protected class CompListItem
        {
            public string TypeName { get; set; }
            public string AssignedLevelName { get; set; }
            public VPEnums.CompetitionTypes_Flags CompTypeFlags { get; set; }
            public Guid UserCompLevelId { get; set; }
        }

        #endregion
    }
}

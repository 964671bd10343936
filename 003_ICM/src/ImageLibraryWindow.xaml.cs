/*
 * Runs a modal picker that lets the user choose a club member and then import some of that
 * member's library images into a competition. DisplayImageLibrary stores the competition id and
 * then shows the dialog. While the dialog is open, the Loaded handler fills the member list and
 * binds the window to itself. Choosing a member loads that member's images and shows the grid and
 * the Import button. Import gathers the selected rows' image ids and closes the window, and
 * DisplayImageLibrary returns those ids together with the chosen member's club id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace ICM
{
    public partial class ImageLibraryWindow : Window
    // Supports selecting images from Image Library
    {
        /// <summary>
        /// Prefix for the names passed to the trace enter calls, such as
        /// "ImageLibraryWindow.LoadUserList".
        /// </summary>
        private const string ModuleName = "ImageLibraryWindow";

        /// <summary>
        /// One row of the image grid; Message is "Already in this competition" or empty, as set in
        /// LoadImageList.
        /// </summary>
        public class ImageGridItem
        {
            public string Title { get; set; }
            public int ImageId { get; set; }
            public string AuthorsImageId { get; set; }
            public DateTime CatalogDate { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// One member in the author combo; OrigClubId is the club the membership row came from, so
        /// a member with several memberships appears once per club.
        /// </summary>
        public class UserListItem
        {
            public int UserId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public int OrigClubId { get; set; }
            public string OrgShortName { get; set; }

            public string DisplayName
            {
                get
                {
                    // A member of another club shows that club's short name, for example "Last,
                    // First (ABC)"; members of the current club, or with no short name, show only
                    // "Last, First".
                    if (OrigClubId != ICMGlobals.g_ClubId && !string.IsNullOrEmpty(OrgShortName))
                        return string.Format("{0}, {1} ({2})", LastName, FirstName, OrgShortName);
                    return string.Format("{0}, {1}", LastName, FirstName);
                }
            }
        }

        /// <summary>
        /// Stays Guid.Empty until DisplayImageLibrary sets it, which happens before ShowDialog and
        /// therefore before Loaded reads it for guest clubs and for the "already in" check.
        /// </summary>
        private Guid m_CompetitionId = Guid.Empty;

        private ObservableCollection<ImageGridItem> _ImageGridItems = new ObservableCollection<ImageGridItem>();
        public ObservableCollection<ImageGridItem> ImageGridItems
        {
            get { return _ImageGridItems; }
        }

        /// <summary>
        /// Stays null unless Import is pressed with at least one grid row selected.
        /// </summary>
        List<int> m_SelectedImageIds = null;


        private bool _IncludeInactiveMembers = false;
        public bool IncludeInactiveMembers
        {
            get { return _IncludeInactiveMembers; }
            set
            {
                // Reloads only on a real change, so setting the same value again does not query
                // the database.
                if (value != _IncludeInactiveMembers)
                {
                    _IncludeInactiveMembers = value;
                    LoadUserList();
                }
            }
        }

        private ObservableCollection<UserListItem> _UserListItems = new ObservableCollection<UserListItem>();
        public ObservableCollection<UserListItem> UserListItems
        {
            get 
            {
                // Loads lazily on first read; if the load finds no members, every later read
                // queries again.
                if (_UserListItems.Count == 0)
                    LoadUserList();
                return _UserListItems; 
            }
        }

        public ImageLibraryWindow()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private bool EventsSubscribed = false;
        /// <summary>
        /// The flag keeps the handlers from being attached twice, which would make each event run
        /// its handler twice.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;

            this.Loaded += ImageLibraryWindow_Loaded;
            this.comboAuthorList.SelectionChanged += comboAuthorList_SelectionChanged;
            this.btnImport.Click += btnImport_Click;
        }

        private void ImageLibraryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int TraceLevel = 0;
            try
            {
                // Enter returns a trace level that the finally block hands back to Exit; if Enter
                // throws, Exit gets the initial 0.
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".ImageLibraryWindow_Loaded",
                    LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );

                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);


                // The list is filled before DataContext is set, so the first binding pass already
                // sees the loaded members.
                LoadUserList();

                this.DataContext = this;
            }
            catch (System.Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }
        }

        private void comboAuthorList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int TraceLevel = 0;
            try
            {
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".comboAuthorList_SelectionChanged",
                LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );

                // No member selected, so the image panel, grid and Import button are hidden or
                // disabled.
                if (this.comboAuthorList.SelectedIndex < 0)
                {
                    this.panelSelectImages.Visibility = Visibility.Collapsed;
                    this.gridImages.Visibility = Visibility.Collapsed;
                    this.btnImport.IsEnabled = false;
                }
                else
                {
                    // If LoadImageList rethrows, the catch below reports the error and the panel
                    // stays in its previous visibility state.
                    LoadImageList();
                    this.panelSelectImages.Visibility = Visibility.Visible;
                    this.gridImages.Visibility = Visibility.Visible;
                    this.btnImport.IsEnabled = true;
                }
            }
            catch (System.Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }

        }

        /// <summary>
        /// Loads the members whose libraries may be opened: those of this club, of the clubs in its
        /// region and of the competition's guest clubs; active members only unless inactive ones
        /// are asked for.
        /// </summary>
        private void LoadUserList()
        {
            int TraceLevel = 0;
            try
            {
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadUserList",
                    LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );

                using (LorsaVik.ICMContextWrapper cw = new LorsaVik.ICMContextWrapper(ICMGlobals.g_cICMDb))
                {
                    // Clearing and refilling the same bound collection lets the combo update
                    // without rebinding.
                    _UserListItems.Clear();
                    foreach (var Member in ClubMembers(cw.ICMContext, m_CompetitionId, IncludeInactiveMembers))
                    {
                        _UserListItems.Add(new UserListItem { UserId = Member.UserId, FirstName = Member.FirstName, LastName = Member.LastName, OrigClubId = Member.ClubId, OrgShortName = Member.ShortName });
                    }
                }
            }
            catch (System.Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }
        }

        /// <summary>
        /// The members of this club, of the clubs in its region and of the competition's guest
        /// clubs, by last and then first name, each with the short name of the club; active
        /// members only unless inactive ones are asked for. The image editor lists its authors
        /// from here too.
        /// </summary>
        internal static List<(int UserId, string FirstName, string LastName, int ClubId, string ShortName)> ClubMembers(LorsaVik.Models.ICMContext Ctx, Guid CompetitionId, bool IncludeInactive)
        {
            // Starts from the clubs that ClubsInRegions lists with a RegionId equal to the current
            // club id.
            List<int> ClubIds = Ctx.ClubsInRegions.Where(cir => cir.RegionId == ICMGlobals.g_ClubId).Select(cir => cir.ClubId).ToList();
            // Adds the guest clubs recorded for this club in the given competition; with
            // Guid.Empty no row matches.
            ClubIds.AddRange(Ctx.CompClubs.Where(cc => cc.ClubId == ICMGlobals.g_ClubId && cc.CompetitionId == CompetitionId).Select(cc => cc.GuestClubId));
            // The list may hold duplicate ids, which is harmless because it is only used with
            // Contains.
            ClubIds.Add(ICMGlobals.g_ClubId);
            // Short names are looked up once into a dictionary and attached in memory below.
            var ShortNames = Ctx.Clubs.Where(c => ClubIds.Contains(c.ClubId)).ToDictionary(c => c.ClubId, c => c.ShortName);
            // Membership rows are filtered to these clubs and, unless IncludeInactive is set, to
            // active rows, then sorted by last and then first name. After AsEnumerable, the tuple
            // is built in memory, and a club missing from Clubs yields a null ShortName.
            return Ctx.UsersInClubs.Where(uic => ClubIds.Contains(uic.ClubId) && (uic.Active || IncludeInactive))
                .OrderBy(uic => uic.User.LastName).ThenBy(uic => uic.User.FirstName)
                .Select(uic => new { uic.UserId, uic.User.FirstName, uic.User.LastName, uic.ClubId }).AsEnumerable()
                .Select(m => (m.UserId, m.FirstName, m.LastName, m.ClubId, ShortNames.GetValueOrDefault(m.ClubId))).ToList();
        }

        /// <summary>
        /// Lists the selected member's images, newest first. Sequence parents are left out, and
        /// images already entered in the competition say so.
        /// </summary>
        private void LoadImageList()
        {
            int TraceLevel = 0;
            try
            {
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadImageList",
                    LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );

                // The caller has already checked that SelectedIndex is not negative, so the cast
                // has an item to work on.
                int AuthorId = ((UserListItem)this.comboAuthorList.SelectedItem).UserId;
                using (LorsaVik.ICMContextWrapper cw = new LorsaVik.ICMContextWrapper(ICMGlobals.g_cICMDb))
                {
                    LorsaVik.Models.ICMContext Ctx = cw.ICMContext;
                    // Ids entered in this competition go into a set, so each image is checked with
                    // one lookup.
                    var InCompetition = new HashSet<int>(Ctx.ImagesInCompetitions.Where(iic => iic.CompetitionId == m_CompetitionId).Select(iic => iic.ImageId));
                    // Sequence parents are excluded, and the rest are sorted newest catalog date
                    // first.
                    var Images = Ctx.Images.Where(i => i.AuthorId == AuthorId && !i.IsSequence).OrderByDescending(i => i.CatalogedDate).ToList();

                    // Replaces the previous member's rows in the bound grid collection.
                    _ImageGridItems.Clear();
                    foreach (var Img in Images)
                    {
                        _ImageGridItems.Add(new ImageGridItem
                        {
                            Title = Img.Title,
                            ImageId = Img.ImageId,
                            AuthorsImageId = Img.AuthorImageId,
                            CatalogDate = Img.CatalogedDate,
                            Message = InCompetition.Contains(Img.ImageId) ? "Already in this competition" : ""
                        });
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Unlike the other handlers, this method attaches the error and rethrows, leaving
                // the report to comboAuthorList_SelectionChanged.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }
        }

        /// <summary>
        /// Returns null when the window is closed without Import or when Import is pressed with no
        /// rows selected. OrigClubId is changed only when a member is selected when the dialog
        /// closes.
        /// </summary>
        public List<int> DisplayImageLibrary(Guid CompetitionId, ref int OrigClubId)
        {
            // Initialize
            List<int> SelectedImageIds = null;

            int TraceLevel = 0;
            try
            {
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DisplayImageLibrary",
                    LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );

                // Must be set before ShowDialog, because both the member and image queries read it
                // while the dialog is open.
                this.m_CompetitionId = CompetitionId;

                // Blocks until btnImport_Click or the user closes the window.
                this.ShowDialog();

                // The combo can still be read after the dialog has closed, giving the club of the
                // member whose images were offered.
                if (this.comboAuthorList.SelectedItem != null)
                {
                    UserListItem SelectedItem = (UserListItem)this.comboAuthorList.SelectedItem;
                    OrigClubId = SelectedItem.OrigClubId;
                }

                // The value is copied into a local so that the finally block runs before it is
                // returned.
                SelectedImageIds = m_SelectedImageIds;

            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }

            return SelectedImageIds;
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            int TraceLevel = 0;
            try
            {
                TraceLevel = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnImport_Click",
                    LandaRia.MELRADEXBase.EnterExitTraceLevels.BusMajor
                        );


                // With no rows selected, the field keeps its earlier value, which is null for a
                // new window.
                if (this.gridImages.SelectedItems.Count > 0)
                {
                    m_SelectedImageIds = new List<int>();
                    foreach (ImageGridItem Item in this.gridImages.SelectedItems)
                    {
                        m_SelectedImageIds.Add(Item.ImageId);
                    }
                }

                // Closing ends ShowDialog, so control returns to DisplayImageLibrary.
                this.Close();

            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(TraceLevel);
            }
        }
    }
}

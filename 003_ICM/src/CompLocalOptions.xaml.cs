/*
 * Shows a modal dialog for one competition's local image option, judges and comments, and stores
 * what the user changes. DisplayOptions must be handed the tree item first: it keeps it in
 * m_TreeInfo and opens the window, and the Loaded handler then reads that item to fill the
 * description, the two radio groups and the text boxes. Save maps the full-image and thumbnail
 * radio choices back to one Comp_LocalImagesOption value and writes a changed option through the
 * tree item. It writes changed judges or comments to the competition row in the database and to
 * the in-memory copy. Errors in the event handlers go to DebugNotify rather than being rethrown.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
    public partial class CompLocalOptions : Window
    {
        const string ModuleName = "CompLocalOptions";

        private CompTreeItem m_TreeInfo;
        /// <summary>
        /// Guards SubscribeToEvents so repeated calls never attach a handler twice, which would run
        /// each handler twice per event.
        /// </summary>
        private bool EventsSubscribed;

        public CompLocalOptions()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;
            this.Loaded += CompLocalOptions_Loaded;
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
        }

        /// <summary>
        /// The tree item is stored before ShowDialog because the Loaded handler, raised while the
        /// dialog opens, reads m_TreeInfo; ShowDialog returns only once the window closes. Errors
        /// here are rethrown, unlike in the event handlers.
        /// </summary>
        public void DisplayOptions(CompTreeItem TreeInfo)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DisplayOptions");

                m_TreeInfo = TreeInfo;

                this.ShowDialog();
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        private void CompLocalOptions_Loaded(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".CompLocalOptions_Loaded");

                lblCompDescription.Text = string.Format("Competition: {0}, Competition Date: {1:d}", m_TreeInfo.CompetitionInfo.DBData.CompetitionTitle, m_TreeInfo.CompetitionInfo.DBData.CompDate);

                // Each stored option checks one button in the full-image group and one in the
                // thumbnail group, e.g. AlwaysThumbs checks Auto for full images and Always for
                // thumbnails. A value outside the six cases checks nothing, leaving the buttons as
                // the window defined them.
                switch ((ICMGlobals.Comp_LocalImagesOption)m_TreeInfo.CompetitionInfo.Local_Comp.LocalImagesOption) {
                    case ICMGlobals.Comp_LocalImagesOption.AlwaysFull:
                        radioFullAlways.IsChecked = true;
                        radioThumbAlways.IsChecked = true;
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AlwaysThumbs:
                        radioFullAuto.IsChecked = true;
                        radioThumbAlways.IsChecked = true;
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AutoFull:
                        radioFullAuto.IsChecked = true;
                        radioThumbAuto.IsChecked = true;
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.AutoThumbs:
                        radioFullNever.IsChecked = true;
                        radioThumbAuto.IsChecked = true;
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.OnlyThumbs:
                        radioFullNever.IsChecked = true;
                        radioThumbAlways.IsChecked = true;
                        break;
                    case ICMGlobals.Comp_LocalImagesOption.None:
                        radioFullNever.IsChecked = true;
                        radioThumbNever.IsChecked = true;
                        break;
                }

                txtJudges.Text = m_TreeInfo.CompetitionInfo.DBData.Judges;
                txtComments.Text = m_TreeInfo.CompetitionInfo.DBData.Comments;

                // load the screen backgrounds, etc. to the current theme
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true);
            }
            catch (Exception ex)
            {
                // Load errors are reported but not rethrown, so the dialog still opens with
                // whatever fields were filled before the failure.
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        }

        /// <summary>
        /// Closes without reading any control, so nothing is written to the tree item or the
        /// database.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnCancel_Click");

                this.Close();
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

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;

            try
            {
                RoutineIdx = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnSave_Click");

                btnSave.Focus();

                // Inverse of the Loaded mapping: each of the six combinations it sets reads back
                // as the same option. Full Always wins whatever the thumbnail choice. Any full
                // choice other than Always or Never, including none checked, is treated as Auto.
                // So full Auto with thumbnails Never is stored as AutoFull and later reloads with
                // thumbnails Auto.
                ICMGlobals.Comp_LocalImagesOption LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.None;
                if (radioFullAlways.IsChecked == true)
                    LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.AlwaysFull;
                else
                {
                    if (radioFullNever.IsChecked == true)
                    {
                        if (radioThumbNever.IsChecked == true)
                            LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.None;
                        else if (radioThumbAlways.IsChecked == true)
                            LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.OnlyThumbs;
                        else
                            LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.AutoThumbs;
                    }
                    else
                    {
                        if (radioThumbAlways.IsChecked == true)
                            LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.AlwaysThumbs;
                        else
                            LocalImagesOption = ICMGlobals.Comp_LocalImagesOption.AutoFull;
                    }
                }

                // Only spaces are trimmed, so tabs and line breaks at the ends are kept; a null
                // Text becomes an empty string.
                string NewJudges        = (txtJudges.Text    ?? "").Trim(' ');
                string NewComments      = (txtComments.Text  ?? "").Trim(' ');

                // The option is stored, stamped and saved only when it differs from the current
                // value, so pressing Save without changing it leaves the local alter date
                // untouched.
                if ((int)LocalImagesOption != m_TreeInfo.CompetitionInfo.Local_Comp.LocalImagesOption)
                {
                    m_TreeInfo.CompetitionInfo.Local_Comp.LocalImagesOption = (int)LocalImagesOption;
                    m_TreeInfo.CompetitionInfo.Local_Comp.AlterDate = DateTime.UtcNow;
                    m_TreeInfo.SaveChangesToComp();
                }

                // Judges and comments go to the database row, and to the in-memory copy once the
                // row is saved; each field updates the alter stamp only when it changed.
                bool JudgesChanged = NewJudges != m_TreeInfo.CompetitionInfo.DBData.Judges;
                // Comparison is ordinal string equality against the in-memory row, so a null
                // stored value compared with an empty box counts as a change and is written back
                // as an empty string.
                bool CommentsChanged = NewComments != m_TreeInfo.CompetitionInfo.DBData.Comments;
                if (JudgesChanged || CommentsChanged)
                {
                    using (ICMContextWrapper cICMCtxW = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        ICMContext _ICMCtx = cICMCtxW.ICMContext;

                        // A missing row leaves qc null; the exception from the next assignment
                        // goes to DebugNotify and Close is skipped, so the dialog stays open.
                        var qc = _ICMCtx.Competitions.Where(c => c.CompetitionId == m_TreeInfo.CompetitionInfo.DBData.CompetitionId).FirstOrDefault();

                        if (JudgesChanged)
                        {
                            qc.Judges = NewJudges;
                            qc.AlterDate = DateTime.UtcNow;
                            qc.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                        }
                        if (CommentsChanged)
                        {
                            qc.Comments = NewComments;
                            qc.AlterDate = DateTime.UtcNow;
                            qc.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                        }
                        // If this throws, control jumps to the catch, so the in-memory fields
                        // below keep their old values and the dialog stays open.
                        ICMGlobals.g_cICMDb.SaveChanges(_ICMCtx);
                    }
                    if (JudgesChanged)
                    {
                        m_TreeInfo.CompetitionInfo.DBData.Judges = NewJudges;
                        m_TreeInfo.CompetitionInfo.DBData.AlterDate = DateTime.UtcNow;
                        m_TreeInfo.CompetitionInfo.DBData.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                    }
                    if (CommentsChanged)
                    {
                        m_TreeInfo.CompetitionInfo.DBData.Comments = NewComments;
                        m_TreeInfo.CompetitionInfo.DBData.AlterDate = DateTime.UtcNow;
                        m_TreeInfo.CompetitionInfo.DBData.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                    }
                    // When both the option and a text field changed, SaveChangesToComp runs twice
                    // in one save. Each UtcNow is read separately, so the database and in-memory
                    // alter dates can differ slightly.
                    m_TreeInfo.SaveChangesToComp();
                }

                // Reached only when every step above succeeded; any exception skips it and leaves
                // the dialog open for another attempt.
                this.Close();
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

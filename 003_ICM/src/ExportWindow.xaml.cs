/*
 * Exports the competitions chosen in the competition tree to a tab-separated text file with one
 * line per image, and can also copy each image's file into the export folder. The settings come
 * from a saved export definition that the user picks, edits, saves, copies or deletes; the list,
 * the current selection and the database context for definitions are static members of
 * ExportDefnItem, and this window only passes them through. Loaded works out a default folder and
 * reselects the definition used last. The Export button checks the inputs and starts PerformExport
 * on a background task, which builds the file and then calls ExportComplete on the UI thread.
 * ExportComplete closes the window, so Closing offers to save pending definition changes and
 * records the last used definition. Every handler is wrapped in MELRADEXEnter and MELRADEXExit,
 * with errors passed to DebugNotify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using LorsaVik;
using LorsaVik.Models;
using VPEnumsLib;
using LandaRia;
using static MELRADEXBaseSource;

namespace ICM
{
    /// <summary>
    /// Interaction logic for ExportWindow.xaml
    /// </summary>
    public partial class ExportWindow : Window, INotifyPropertyChanged
    {
        // Interaction logic for ExportWindow.xaml

        const string ModuleName = nameof(ExportWindow);

        /// <summary>
        /// Filled in by PerformExport on the background task, on success or failure, and shown by
        /// ExportComplete after it is marshalled back to the UI thread.
        /// </summary>
        private String m_ExportCompleteMsg;



        #region Constructors and Startup

        /// <summary>
        /// The handlers are attached in code rather than in XAML, so InitializeComponent must run
        /// first to create the buttons and combos that SubscribeToEvents reads.
        /// </summary>
        public ExportWindow()
        {
            InitializeComponent();

            SubscribeToEvents();
        } // end of constructor

        /// <summary>
        /// Guard so that a second call to SubscribeToEvents does not attach every handler twice,
        /// which would run each click and selection change two times.
        /// </summary>
        private Boolean EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;

            EventsSubscribed = true;
            Closing += ExportWindow_Closing;

            Loaded += ExportWindow_Loaded;
            btnBrowse.Click += btnBrowse_Click;
            btnCancel.Click += btnCancel_Click;
            btnExport.Click += btnExport_Click;
            btnHelp.Click += btnHelp_Click;
            btnSave.Click += btnSave_Click;
            btnSaveAs.Click += btnSaveAs_Click;
            btnDelete.Click += btnDelete_Click;
            comboMaxAward.SelectionChanged += comboMaxAward_SelectionChanged;
            comboDefnName.SelectionChanged += comboDefnName_SelectionChanged;

            comboFileNameFormat.LostFocus += comboFileNameFormat_LostFocus;

            btnColumns.Click += btnColumns_Click;

        } // end of SubscribeToEvents

        /// <summary>
        /// Runs for every close, including the one ExportComplete starts after an export, so a
        /// pending definition edit is offered for saving here whichever way the window closes.
        /// </summary>
        private async void ExportWindow_Closing(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This precedes the closing process
            //      This is your chance to cancel the close
            int RoutineIdx = 0;
            try
            {
                // The index returned here is handed to MELRADEXExit in finally. RoutineIdx starts
                // at 0, so Exit still gets a value if Enter throws.
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(ExportWindow_Closing));

                // The save prompt appears only when the selected definition reports its Save
                // button as both enabled and visible. Answering yes saves the shared definition
                // context; answering no reloads the entity, which discards the unsaved edits held
                // in memory.
                if (SelectedExportDefnItem.SaveButtonEnabled && SelectedExportDefnItem.SaveButtonVisibility == Visibility.Visible)
                {
                    if (ICMGlobals.g_WPFThemes.DisplayConfirm("Do you want to save your changes to your Export Definition? "))
                        await ICMGlobals.g_cICMDb.SaveChangesAsync(ExportDefnItem.ExportDefnEntitiesContext);
                    else
                        ExportDefnItem.ExportDefnEntitiesContext.Entry(SelectedExportDefnItem.ExportDefn).Reload();
                }

                // The first entry in the definition list is stored as an empty name, while any
                // other selection stores its ExportName, keyed per club. Loaded reads this same
                // key back the next time the window opens.
                if (SelectedExportDefnItem == ExportDefnsList[0])
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("LastExportUsed-" + ICMGlobals.g_ClubId.ToString(), "");
                else
                    await ICMGlobals.g_cICMDb.ControlValueSetAsync("LastExportUsed-" + ICMGlobals.g_ClubId.ToString(), SelectedExportDefnItem.ExportDefn.ExportName);
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of ExportWindow_Closing

        /// <summary>
        /// Runs once the window's controls exist. It themes the window, binds it to itself, builds
        /// the default output folder from the selected competitions and restores the last used
        /// definition.
        /// </summary>
        private async void ExportWindow_Loaded(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(ExportWindow_Loaded));

                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);


                // Bindings in the XAML resolve against this window, so properties such as
                // SelectedExportDefnItem, ExportDefnsList, AwardFilterList and BusyTaskMessage are
                // what the controls read and write.
                DataContext = this;

                // Determine the current competition that we are dealing with, and its directory
                String DefaultFolder = $"{ICMdb.DataRootFolder}Export\\";

                // One competition gives <date>\<title>\, with the title cut to 50 characters and
                // made valid as a file name. Several competitions on one day give <date>\3
                // Competitions\ for three of them. Several days give <first date> to <last date>\N
                // Competitions\. With no competition selected, Min throws on the empty sequence
                // and the catch skips the rest of Loaded.
                if (CompTreeItem.SelectedCompetitions.Count == 1)
                    DefaultFolder += $"{CompTreeItem.SelectedCompetitions[0].DBData.CompDate:yyyy-MM-dd}\\{cMELRADEX.ForceValidFileName(CompTreeItem.SelectedCompetitions[0].DBData.CompetitionTitle.Left(50))}\\";
                else
                {
                    DateTime StartDate = CompTreeItem.SelectedCompetitions.Select(c => c.DBData.CompDate).Min();
                    DateTime EndDate = CompTreeItem.SelectedCompetitions.Select(c => c.DBData.CompDate).Max();
                    if (StartDate == EndDate)
                        DefaultFolder += $"{StartDate:yyyy-MM-dd}\\{CompTreeItem.SelectedCompetitions.Count} Competitions\\";
                    else
                        DefaultFolder += $"{StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd}\\{CompTreeItem.SelectedCompetitions.Count} Competitions\\";
                }

                // DefaultFolder is static on ExportDefnItem, so it applies to every definition
                // item, not only the one currently selected.
                ExportDefnItem.DefaultFolder = DefaultFolder;
                // The folder box shows the default folder for a definition without its own folder.
                SelectedExportDefnItem.OnPropertyChanged(nameof(ExportDefnItem.OutputFolder));


                // Select the export that was last used
                String LastExportUsed = "";
                // The empty string passed in is the fallback returned when no value has been
                // stored yet for this club.
                LastExportUsed = await ICMGlobals.g_cICMDb.ControlValueGetAsync("LastExportUsed-" + ICMGlobals.g_ClubId.ToString(), LastExportUsed);
                // The match is an exact, case-sensitive comparison of names. When no definition
                // carries the stored name, the current selection is left as it is.
                ExportDefnItem Selected = ExportDefnsList.Where(d => d.ExportDefn.ExportName == LastExportUsed).FirstOrDefault();
                if (Selected != null)
                    SelectedExportDefnItem = Selected;
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of ExportWindow_Loaded

        #endregion

        #region Hierarchical Data
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Reads and writes the static selection on ExportDefnItem, so the selection is shared with
        /// every other user of that class. Assigning through this property raises PropertyChanged
        /// so this window's bindings refresh; assigning the static directly does not notify this
        /// window.
        /// </summary>
        public ExportDefnItem SelectedExportDefnItem
        {
            get
            {
                return ExportDefnItem.SelectedExportDefnItem;
            }
            set
            {
                ExportDefnItem.SelectedExportDefnItem = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(SelectedExportDefnItem)));
            }
        }

        /// <summary>
        /// Static pass-through so the XAML can bind the definition combo to the shared list that
        /// LoadExportDefns refills.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<ExportDefnItem> ExportDefnsList
        {
            get
            {
                return ExportDefnItem.ExportDefnsList;
            }
        }
        /// <summary>
        /// Static pass-through supplying the items for the maximum award combo.
        /// </summary>
        public static List<ExportDefnItem.AwardFilterItem> AwardFilterList
        {
            get
            {
                return ExportDefnItem.AwardFilterList;
            }
        }
        #endregion // Hierarchical Data

        #region Busy Indicator

        private String _BusyTaskMessage;


        /// <summary>
        /// A non-empty message shows the busy popup and an empty or null one hides it. The setter
        /// touches BusyIndicator directly, so it must be called on the UI thread, as
        /// btnExport_Click and ExportComplete do.
        /// </summary>
        public String BusyTaskMessage     // while this is busy, a busy popup is displayed with the message and a progress bar
        {
            get
            {
                return _BusyTaskMessage;
            }
            set
            {
                // Assigning the same text again returns early without touching the indicator or
                // raising a change notification.
                if (value == _BusyTaskMessage)
                    return;

                // Null is stored as an empty string, so the Length test below never sees null.
                _BusyTaskMessage = value == null ? "" : value;

                Boolean IsBusy = (_BusyTaskMessage.Length > 0);

                // The progress line is cleared only when the busy state actually flips, so text
                // from an earlier export does not reappear under a new task.
                if (IsBusy != BusyIndicator.IsBusy)
                {
                    BusyProgressMessage = "";
                    BusyIndicator.IsBusy = IsBusy;
                }

                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(BusyTaskMessage)));
            }
        }

        private String _BusyProgressMessage = "";
        /// <summary>
        /// Set once per image from the background export task, so unlike BusyTaskMessage it cannot
        /// touch controls directly.
        /// </summary>
        public String BusyProgressMessage     // while this is busy, this message is displayed under it
        {
            get
            {
                return _BusyProgressMessage;
            }
            set
            {
                value = value == null ? "" : value;
                // Non-empty progress text is also written to the log when logging is active; empty
                // text is not logged.
                if (cMELRADEX.cMELRADEXLog.LogIsActive && value.Length > 0)
                    cMELRADEX.cMELRADEXLog.InsertMsg("BusyProgressMessage=" + value, true, true);

                _BusyProgressMessage = value;

                // When called off the UI thread, the notification is raised through
                // Dispatcher.Invoke, which blocks the background task until the UI thread has
                // handled it.
                if (Dispatcher.CheckAccess())
                {
                    // We're on the UI thread
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(BusyProgressMessage)));
                }
                else
                {
                    // Use the UI thread when calling the code that updates the UI.
                    Dispatcher.Invoke(() => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BusyProgressMessage))); return; });
                }
            } // end of set
        }

        #endregion // Busy Indicator

        #region Events

        /// <summary>
        /// Uses the Windows Forms folder picker, opening it on the folder already typed in
        /// txtExportFolder, which is the same box btnExport_Click reads.
        /// </summary>
        private void btnBrowse_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnBrowse_Click));

                using (System.Windows.Forms.FolderBrowserDialog openFileDialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    openFileDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
                    openFileDialog.SelectedPath = txtExportFolder.Text;
                    openFileDialog.Description = "Select an export folder to receive images and data. ";
                    openFileDialog.ShowNewFolderButton = true;
                    // Cancelling the dialog leaves the typed folder unchanged.
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        txtExportFolder.Text = openFileDialog.SelectedPath;
                        txtExportFolder.Focus();
                    }
                }
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of btnBrowse_Click

        private void btnCancel_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnCancel_Click));

                Close();
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of btnCancel_Click

        /// <summary>
        /// Checks the folder, output file and file name format on the UI thread, then hands the
        /// real work to PerformExport on a background task and returns at once. The busy popup
        /// stays up until ExportComplete clears it.
        /// </summary>
        private void btnExport_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnExport_Click));

                // Moving focus to the button makes comboFileNameFormat lose focus, and its
                // LostFocus handler copies the typed format into the selected definition before
                // the checks below read it.
                btnExport.Focus();

                String ExportFolder = cMELRADEX.MELRADEX_BackslashAtEnd(txtExportFolder.Text.Trim(' '));
                // A folder shorter than three characters after trimming spaces and the backslash
                // step is refused, which covers an empty box.
                if (ExportFolder.Length < 3)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please specify an output folder. ");
                    txtExportFolder.Focus();
                    return;
                }

                if (ExportFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Your folder path contains invalid characters. ");
                    txtExportFolder.Focus();
                    return;
                }

                // CreateDirectory builds every missing level of the path at once. When it fails,
                // for example for lack of permission or a bad drive, the message is shown and
                // nothing is exported.
                if (!Directory.Exists(ExportFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(ExportFolder);  // This creates all the requested folders in the requested path
                    }
                    catch (Exception Ex)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("Unable to create the requested export folder: " + ExportFolder + ". " + Ex.Message);
                        return;
                    }
                }
                // The trimmed folder, with its trailing backslash, is written back so the box
                // shows exactly the folder used.
                txtExportFolder.Text = ExportFolder;

                // The export file is ICM3Export.txt unless exactly one competition is selected, in
                // which case it is named after that competition's title, cut to 50 characters,
                // made valid, with .txt added.
                String ExportPath = ExportFolder + "ICM3Export.txt";
                if (CompTreeItem.SelectedCompetitions.Count == 1)
                    ExportPath = ExportFolder + cMELRADEX.ForceValidFileName(CompTreeItem.SelectedCompetitions[0].DBData.CompetitionTitle.Left(50)) + ".txt";

                // Declining to replace an existing file ends the export before anything is
                // written.
                if (File.Exists(ExportPath))
                {
                    if (!ICMGlobals.g_WPFThemes.DisplayConfirm("An existing export file already exists. Do you want to replace the export file with your new export? "))
                        return;
                    MELRADEXBase.DeleteFileIfExists(ExportPath);
                }

                // Only the image-file option validates the file name format. With it unchecked,
                // the format is not checked at all.
                if (chkExportFiles.IsChecked == true)
                {
                    comboFileNameFormat.Text = comboFileNameFormat.Text.Trim(' ');
                    if (comboFileNameFormat.Text.Length == 0)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("You must select an file name format if you want to export image files. ");
                        comboFileNameFormat.Focus();
                        return;
                    }

                    // A format with no % cannot contain a %Column Name% variable, so every image
                    // would get the same name; such formats are refused.
                    if (comboFileNameFormat.Text.Contains("%") == false)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("Your file name format must contain at least one variable. ");
                        comboFileNameFormat.Focus();
                        return;
                    }

                    // A trailing .jpg in any letter case is removed because PerformExport adds
                    // .jpg itself. For example %Title%.JPG becomes %Title%.
                    if (comboFileNameFormat.Text.ToLower().EndsWith(".jpg"))
                        comboFileNameFormat.Text = comboFileNameFormat.Text.Substring(0, comboFileNameFormat.Text.Length - 4);
                    if (comboFileNameFormat.Text.Length == 0)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("You must select an file name format if you want to export image files. ");
                        comboFileNameFormat.Focus();
                        return;
                    }

                    BusyTaskMessage = "Exporting competition data and image files";
                }
                else
                    BusyTaskMessage = "Exporting competition data";

                // The chosen columns are loaded into the static ExportColumnDefn.SelectedColumns
                // here, on the UI thread, before the background task reads them for both the
                // header and the rows.
                ExportColumnDefn.LoadSelectedColumns(SelectedExportDefnItem);

                // LongRunning asks for a dedicated thread, because the task can copy and resize
                // many files. PerformExport takes the path as an argument rather than reading the
                // controls, which belong to the UI thread.
                MELRADEXBaseSource.cMELRADEX.TrackNewTask(() => { this.PerformExport(ExportPath); }, nameof(ExportWindow) + "." + nameof(PerformExport), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        } // end of btnExport_Click

        /// <summary>
        /// Runs on a background task. Writes one tab-separated line per image of the selected
        /// competitions, with the selected columns in their order under a header line, to
        /// ExportPath. Only images whose lowest award numeric is at most the chosen maximum award
        /// and whose score reaches the minimum score are written. With image files chosen, each
        /// image's local file is copied into the export folder under the file name format, where
        /// %Column Name% stands for that column's value, shrunk to the competition's maximum size
        /// when resizing is chosen.
        /// </summary>
        private void PerformExport(String ExportPath)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(PerformExport));

                // The definition is read once so the settings stay fixed even if the selection
                // changes while the export runs.
                ExportDefnItem Defn = SelectedExportDefnItem;
                // Everything up to and including the last backslash is kept, so a path such as
                // C:\Exp\Spring.txt gives C:\Exp\, which is where image files are written.
                String ExportFolder = ExportPath.Substring(0, ExportPath.LastIndexOf('\\') + 1);
                Boolean ExportFiles = Defn.ExportImages;
                int MaxAward = Defn.ExportDefn.MaxAwardNumeric;
                float MinScore = Defn.ExportDefn.MinScore;
                int NumImages = 0, NumFiles = 0, NumMissing = 0;
                // File names used so far are shared across all competitions in this export and
                // compared ignoring case, so Smith and SMITH count as the same name.
                HashSet<String> UsedNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
                SPIImagingLib.SPIImaging ImageLib = new SPIImagingLib.SPIImaging(cMELRADEX);

                // The export reads through its own context wrapper, not the shared definition
                // context. The StreamWriter overwrites the file and writes UTF-8 with a byte order
                // mark.
                using (ICMContextWrapper cw = new ICMContextWrapper(ICMGlobals.g_cICMDb))
                using (StreamWriter Writer = new StreamWriter(ExportPath, false, System.Text.Encoding.UTF8))
                {
                    ICMContext Ctx = cw.ICMContext;
                    // The header holds the selected column names, and each row below looks up its
                    // values under those same names, so the two always line up column by column.
                    Writer.WriteLine(String.Join("\t", ExportColumnDefn.SelectedColumns.Select(c => c.ColumnName)));

                    // A copy of the selection is taken with ToList before looping, so a change to
                    // the tree's selection during the export does not disturb the enumeration.
                    foreach (CompetitionInfo Comp in CompTreeItem.SelectedCompetitions.ToList())
                    {
                        Competition C = Comp.DBData;
                        CompetitionType CType = Ctx.CompetitionTypes.Where(ct => ct.CompTypeId == C.CompTypeId).FirstOrDefault();
                        // Place is the image's lowest award numeric. With MaxAward 3 and MinScore
                        // 12, an image placed 2 with score 13.5 is exported, while one placed 5 or
                        // scoring 11 is not. Rows come out in level sequence, then image sequence,
                        // then position within a sequence.
                        var Entries = (from iic in Ctx.ImagesInCompetitions
                                       join i in Ctx.Images on iic.ImageId equals i.ImageId
                                       where iic.CompetitionId == C.CompetitionId && iic.Place <= MaxAward && iic.RealScore >= MinScore
                                       orderby iic.CompLevelSequence, iic.Sequence, iic.SeqImageNum
                                       select new { iic, i }).ToList();
                        // Levels, awards, authors, memberships and clubs for the competition are
                        // each loaded once here, so the per-image loop below does not go back to
                        // the database.
                        var Levels = Ctx.CompetitionLevels.Where(cl => cl.CompTypeId == C.CompTypeId).ToDictionary(cl => cl.CompLevelId);
                        var Awards = Ctx.AwardsGranteds.Where(ag => ag.CompetitionId == C.CompetitionId).OrderBy(ag => ag.AwardNumeric).ToList();
                        var AuthorIds = Entries.Select(e => e.i.AuthorId).Distinct().ToList();
                        var Users = Ctx.Users.Where(u => AuthorIds.Contains(u.UserId)).ToDictionary(u => u.UserId);
                        var Members = Ctx.UsersInClubs.Where(uic => AuthorIds.Contains(uic.UserId)).ToList();
                        var ClubIds = Entries.Select(e => e.iic.OrigClubId).Distinct().ToList();
                        var Clubs = Ctx.Clubs.Where(cl => ClubIds.Contains(cl.ClubId)).ToDictionary(cl => cl.ClubId);
                        // Scores use the competition type's number of decimals. For example
                        // ScoreDecimals 1 gives F1, so 12.345 is written as 12.3; a missing type
                        // gives F0, so the same score is written as 12.
                        String ScoreFormat = "F" + (CType == null ? 0 : CType.ScoreDecimals).ToString();
                        // A sequence holds its awards on its first image.
                        var FirstOfSeq = Entries.Where(e => e.iic.SeqId != 0 && e.iic.SeqImageNum <= 1).GroupBy(e => e.iic.SeqId).ToDictionary(g => g.Key, g => g.First().iic.ImageId);

                        // NumImages keeps counting across competitions, while Entries.Count is the
                        // count for this competition only.
                        foreach (var Entry in Entries)
                        {
                            NumImages++;
                            BusyProgressMessage = $"Exporting image {NumImages:n0} of {Entries.Count:n0}, {C.CompetitionTitle}";
                            ImagesInCompetition iic = Entry.iic;
                            LorsaVik.Models.Image Img = Entry.i;
                            // Missing authors, clubs and levels come back as null, and the ?.
                            // operators then yield null values, which become empty cells when the
                            // line is written.
                            User Author = Users.GetValueOrDefault(Img.AuthorId);
                            Club OrigClub = Clubs.GetValueOrDefault(iic.OrigClubId);
                            CompetitionLevel Level = Levels.GetValueOrDefault(iic.CompLevelId);
                            // An image in a sequence takes its awards from the sequence's first
                            // image. When that first image was filtered out by award or score,
                            // TryGetValue fails and the image's own id is used instead.
                            int IdForAwards = (iic.SeqId != 0 && FirstOfSeq.TryGetValue(iic.SeqId, out int FirstImageId)) ? FirstImageId : iic.ImageId;
                            // Awards were sorted by AwardNumeric, so the comma-joined names, short
                            // names and numbers below come out in ascending award order.
                            var ImageAwards = Awards.Where(ag => ag.ImageId == IdForAwards).ToList();

                            Dictionary<String, String> Values = new Dictionary<String, String>
                            {
                                ["Author's Last Name"] = Author?.LastName,
                                ["Author's First Name"] = Author?.FirstName,
                                ["Author's Formal Name"] = Author?.FormalName,
                                ["Author's Informal Name"] = Author?.InformalName,
                                ["User Id"] = Img.AuthorId.ToString(),
                                ["Member Id"] = Members.Where(m => m.UserId == Img.AuthorId && m.ClubId == iic.OrigClubId).Select(m => m.ClubMemberId).FirstOrDefault(),
                                ["Submitting Organization Id"] = iic.OrigClubId.ToString(),
                                ["Submitting Organization Name"] = OrigClub?.ClubName,
                                ["Submitting Organization Short Name"] = OrigClub?.ShortName,
                                ["Competition Date"] = C.CompDate.ToString("yyyy-MM-dd"),
                                ["Competition Type"] = C.CompTypeName,
                                ["Competition Type Code"] = CType?.TypeCode,
                                ["Competition Title"] = C.CompetitionTitle,
                                ["Competition Level Sequence"] = iic.CompLevelSequence.ToString(),
                                ["Competition Level Code"] = Level?.CompLevelCode,
                                ["Competition Level Name"] = Level?.LevelName,
                                ["Judges"] = C.Judges,
                                ["Image Id"] = iic.ImageId.ToString(),
                                ["Author's Image Id"] = Img.AuthorImageId,
                                ["Title"] = String.IsNullOrEmpty(iic.TitleOverride) ? Img.Title : iic.TitleOverride,
                                ["Lowest Award Numeric"] = iic.Place.ToString(),
                                ["Score"] = iic.RealScore.ToString(ScoreFormat),
                                ["Rank"] = iic.Rank.ToString(),
                                ["Image Sequence within Competition"] = iic.Sequence.ToString(),
                                ["Id of Image Sequence"] = iic.SeqId.ToString(),
                                ["User Sequence Number"] = iic.SeqImageNum.ToString(),
                                ["Number of Images in Image Sequence"] = iic.SeqNumImages.ToString(),
                                ["Vote Count"] = iic.VoteCount.ToString(),
                                ["Vote Value"] = iic.VoteValue.ToString(),
                                ["Wildlife"] = Img.Wildlife ? "Y" : "N",
                                ["Exported File Name"] = "",
                                ["Award Name"] = String.Join(", ", ImageAwards.Select(ag => ag.AwardName)),
                                ["Award Short Name"] = String.Join(", ", ImageAwards.Select(ag => ag.AwardShortName)),
                                ["Award Numeric"] = String.Join(", ", ImageAwards.Select(ag => ag.AwardNumeric))
                            };

                            // The flag comes from the definition's ExportImages setting, read once
                            // at the start of the export.
                            if (ExportFiles)
                            {
                                // A file id set on the competition entry takes precedence over the
                                // image's primary file. A file that is not present on this
                                // computer is counted as missing and skipped, though the image's
                                // text line is still written.
                                String SourcePath = ICMGlobals.LocalImagePath(iic.ImageId, iic.FileId != Guid.Empty ? iic.FileId : Img.PrimaryFileId);
                                if (!File.Exists(SourcePath))
                                    NumMissing++;
                                else
                                {
                                    // Each %Column Name% in the format is replaced, ignoring case,
                                    // by that column's value, with null becoming empty. For
                                    // example %Author's Last Name% - %Title% becomes Smith -
                                    // Sunset. Exported File Name is still empty at this point, so
                                    // that variable expands to nothing.
                                    String FileName = Defn.FileNameFormat;
                                    foreach (var Value in Values)
                                        FileName = FileName.Replace("%" + Value.Key + "%", Value.Value ?? "", StringComparison.OrdinalIgnoreCase);
                                    FileName = cMELRADEX.ForceValidFileName(FileName);
                                    // Two images with the same name get " (2)", " (3)", ... added.
                                    String UniqueName = FileName;
                                    // Add returns false when the name has already been used, so
                                    // the loop tries Smith (2), then Smith (3), and so on until
                                    // one is free, keeping that name as used.
                                    for (int n = 2; !UsedNames.Add(UniqueName); n++)
                                        UniqueName = $"{FileName} ({n})";
                                    Values["Exported File Name"] = UniqueName + ".jpg";

                                    String TargetPath = ExportFolder + UniqueName + ".jpg";
                                    BitmapFrame Source = null;
                                    // The source is decoded only when resizing is chosen. Without
                                    // it, Source stays null and the file is copied as it is.
                                    if (Defn.ResizeToComp)
                                    {
                                        // The source stream is closed as soon as decoding
                                        // finishes, and OnLoad is the cache option passed to the
                                        // decoder, requesting that the image be read in full
                                        // before then.
                                        using (FileStream FromStream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read))
                                        {
                                            BitmapDecoder Decoder = null;
                                            Source = ImageLib.GetBitmapFrame(FromStream, BitmapCacheOption.OnLoad, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, ref Decoder);
                                        }
                                    }
                                    // Only an image larger than the competition's maximum in
                                    // either width or height is resized. With a 1920 by 1080
                                    // limit, a 4000 by 3000 image is rewritten, while a 1600 by
                                    // 900 image is copied unchanged.
                                    if (Source != null && (Source.PixelWidth > Comp.MaxWidth || Source.PixelHeight > Comp.MaxHeight))
                                    {
                                        using (FileStream ToStream = new FileStream(TargetPath, FileMode.Create))
                                            ImageLib.SaveBitmapFrame(ImageLib.ResizeImage(Source, Comp.MaxWidth, Comp.MaxHeight, true), ToStream);
                                    }
                                    else
                                        File.Copy(SourcePath, TargetPath, true);
                                    NumFiles++;
                                }
                            }

                            // Tabs and line breaks inside a value would break the line into extra
                            // columns or rows.
                            Writer.WriteLine(String.Join("\t", ExportColumnDefn.SelectedColumns.Select(c =>
                                (Values.GetValueOrDefault(c.ColumnName) ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
                        }
                    }
                }

                // NumImages counts every row written, including images whose file was missing, so
                // it can exceed the sum of files written and files missing only by the rows whose
                // files were skipped.
                m_ExportCompleteMsg = $"{NumImages:n0} images were exported to {ExportPath}. ";
                if (ExportFiles)
                    m_ExportCompleteMsg += $"{NumFiles:n0} image files were written to {ExportFolder}. ";
                if (NumMissing > 0)
                    m_ExportCompleteMsg += $"{NumMissing:n0} image files are not on this computer and were not exported. ";
            }
            catch (Exception Ex)
            {
                // On an error, the partial counts are replaced by a failure message, but the
                // finally block still calls ExportComplete, so the popup is cleared and the window
                // closes after either outcome.
                MELRADEX_AssertErrAttach(Ex);
                m_ExportCompleteMsg = "Your export did not complete. " + MELRADEXException.MELRADEX_ExceptionMessage(Ex);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
                // ExportComplete touches the window, so it runs on the UI thread.
                Dispatcher.Invoke(() => ExportComplete());
            }
        } // end of PerformExport

        /// <summary>
        /// Runs on the UI thread via Dispatcher.Invoke. It hides the busy popup, shows the result
        /// message and closes the window, which in turn runs the Closing handler.
        /// </summary>
        private void ExportComplete()
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(ExportComplete));

                BusyTaskMessage = "";

                ICMGlobals.g_WPFThemes.DisplayAlert(m_ExportCompleteMsg);
                Close();    // Close the window when we are done
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of ExportComplete

        private void btnHelp_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnHelp_Click));

                // Owner is set so the help window opens over this one; ShowDialog blocks until it
                // is closed.
                HelpExporting HelpWin = new HelpExporting() { Owner = this };
                HelpWin.ShowDialog();
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of btnHelp_Click

        /// <summary>
        /// The alter date is stored in UTC and the alter user comes from the local options. The
        /// whole shared definition context is then saved, after which CheckForChanges lets the item
        /// compare against the values just saved.
        /// </summary>
        private async void btnSave_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnSave_Click));

                SelectedExportDefnItem.ExportDefn.AlterDate = DateTime.UtcNow;
                SelectedExportDefnItem.ExportDefn.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;

                await ICMGlobals.g_cICMDb.SaveChangesAsync(ExportDefnItem.ExportDefnEntitiesContext);
                SelectedExportDefnItem.CheckForChanges();
                ICMGlobals.g_WPFThemes.DisplayAlert("Your changes have been saved. ");
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        } // end of btnSave_Click

        private async void btnSaveAs_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnSaveAs_Click));

                // An empty or all-space reply cancels without creating anything.
                String Reply = ICMGlobals.g_WPFThemes.DisplayPrompt("Enter the new name for your Export Definition. ", this);
                Reply = Reply.Trim(' ');
                if (Reply.Length == 0)
                    return;

                // The duplicate test is an exact, case-sensitive match against names already in
                // the list.
                Boolean NameExists = ExportDefnItem.ExportDefnsList.Where(s => s.ExportDefn.ExportName == Reply).Select(s => true).FirstOrDefault();
                if (NameExists)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Your new Export Definition Name already exists. Please try again with a new name. ");
                    return;
                }

                // The copy takes the current edits, including unsaved ones, under the new name.
                ExportDefnItem NewExportItem = SelectedExportDefnItem.Clone();
                NewExportItem.ExportDefn.ExportName = Reply;

                // When the original has unsaved edits, it is reloaded from the database so those
                // edits go only to the copy and the original stays as it was last saved.
                if (ExportDefnItem.ExportDefnEntitiesContext.Entry(SelectedExportDefnItem.ExportDefn).State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
                    ExportDefnItem.ExportDefnEntitiesContext.Entry(SelectedExportDefnItem.ExportDefn).Reload();
                ExportDefnItem.ExportDefnEntitiesContext.ExportDefns.Add(NewExportItem.ExportDefn);

                await ICMGlobals.g_cICMDb.SaveChangesAsync(ExportDefnItem.ExportDefnEntitiesContext);
                // The list is rebuilt from the database after the save, and the combo is then
                // pointed at the new definition by its id.
                ExportDefnItem.LoadExportDefns();

                SelectedExportDefnItem = NewExportItem;
                SelectedExportDefnItem.CheckForChanges();
                comboDefnName.SelectedValue = SelectedExportDefnItem.ExportDefn.ExportDefnId;
                ICMGlobals.g_WPFThemes.DisplayAlert($"Your Export Definition has been saved as '{Reply}'. ");
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        } // end of btnSaveAs_Click

        private async void btnDelete_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnDelete_Click));

                // Declining the confirmation leaves the definition untouched.
                if (ICMGlobals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete the Export Definition '{ SelectedExportDefnItem.ExportDefn.ExportName}'? ") == false)
                    return;

                ExportDefnItem.ExportDefnEntitiesContext.ExportDefns.Remove(SelectedExportDefnItem.ExportDefn);

                await ICMGlobals.g_cICMDb.SaveChangesAsync(ExportDefnItem.ExportDefnEntitiesContext);
                // After the list is reloaded, the combo moves to the first definition in it, which
                // raises comboDefnName_SelectionChanged for the new selection.
                ExportDefnItem.LoadExportDefns();
                comboDefnName.SelectedValue = ExportDefnsList[0].ExportDefn.ExportDefnId;
                ICMGlobals.g_WPFThemes.DisplayAlert("Your Export Definition has been deleted. ");
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
        } // end of btnDelete_Click
        #endregion // Events

        #region Navigation Bar Events
        #endregion // Navigation Bar Events

        #region Window Specific Events

        private void comboMaxAward_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(comboMaxAward_SelectionChanged));

                // The combo's selected item is stored as the definition's maximum award, which is
                // the MaxAwardNumeric limit PerformExport later applies.
                SelectedExportDefnItem.SelectedAward = (ExportDefnItem.AwardFilterItem)comboMaxAward.SelectedItem;
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of comboMaxAward_SelectionChanged

        //Set a flag that will ensures that we don't keep prompting us to save the prior selection.  This happens since the prompt re-selects the original item!
        ExportDefnItem comboDefnName_SelectionChanged_PriorExportItem = null;
        /// <summary>
        /// When the selection moves away from a definition with pending edits, the user is asked to
        /// save or discard them. The current item is then remembered as the prior one, and the
        /// award and file name format controls are refreshed from it.
        /// </summary>
        private async void comboDefnName_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(comboDefnName_SelectionChanged));

                    // When nothing is selected, the prior item is left as it was and no controls
                    // are updated.
                    if (SelectedExportDefnItem == null)
                        return;

                    // The test is made on the prior item, not the new one, because its edits are
                    // the ones that would otherwise be lost; choosing no reloads that item's
                    // entity.
                    if (comboDefnName_SelectionChanged_PriorExportItem != null && comboDefnName_SelectionChanged_PriorExportItem.SaveButtonEnabled && comboDefnName_SelectionChanged_PriorExportItem.SaveButtonVisibility == Visibility.Visible)
                    {
                        if (ICMGlobals.g_WPFThemes.DisplayConfirm("Do you want to save your changes to your Export Definition? "))
                            await ICMGlobals.g_cICMDb.SaveChangesAsync(ExportDefnItem.ExportDefnEntitiesContext);
                        else
                            ExportDefnItem.ExportDefnEntitiesContext.Entry(comboDefnName_SelectionChanged_PriorExportItem.ExportDefn).Reload();
                    }
                    comboDefnName_SelectionChanged_PriorExportItem = SelectedExportDefnItem;

                    // The award combo is matched by AwardNumeric, so the item with the
                    // definition's number becomes selected, which raises
                    // comboMaxAward_SelectionChanged in turn.
                    comboMaxAward.SelectedValue = SelectedExportDefnItem.SelectedAward.AwardNumeric;
                    comboFileNameFormat.Text = SelectedExportDefnItem.FileNameFormat;
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of comboDefnName_SelectionChanged


        // Attach common change processing to the various events
        //    Note -- the "Focus" event would be inconsistent with the other options because it happens EVERY time that value is selected - so you can't detect no change!

        private void comboFileNameFormat_LostFocus(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(comboFileNameFormat_LostFocus));

                // The trimmed text is stored when the combo loses focus rather than on each key
                // press. btnExport_Click relies on this by moving focus before it validates the
                // format.
                SelectedExportDefnItem.FileNameFormat = comboFileNameFormat.Text.Trim(' ');
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of comboFileNameFormat_LostFocus
        private void comboFileNameFormat_TextChanged(Object sender, TextChangedEventArgs e)
        {
            // Keeps the definition's format in step with the text as it changes, trimmed the same
            // way as on losing focus.
            SelectedExportDefnItem.FileNameFormat = comboFileNameFormat.Text.Trim(' ');
        }
        #endregion // Window Specific Events

        #region Other Events

        private void btnColumns_Click(Object sender, RoutedEventArgs e)
        {
            int RoutineIdx = 0;
            try
            {
                RoutineIdx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(btnColumns_Click));

                // Display the Columns Window
                ExportColumnsWindow ExpColumnsWin = new ExportColumnsWindow() { Owner = this };
                // The columns window edits the selected definition's columns. CheckForChanges runs
                // afterwards so the definition can pick up any column changes made there.
                ExpColumnsWin.DisplayColumnsWindow(SelectedExportDefnItem);

                SelectedExportDefnItem.CheckForChanges();
            }
            catch (Exception Ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(Ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(RoutineIdx);
            }
            return;
        } // end of btnColumns_Click

        #endregion // Other Events
    } // end of ExportWindow
} // end of namespace ICM

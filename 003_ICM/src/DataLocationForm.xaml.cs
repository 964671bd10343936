/*
 * Lets the user pick the local folder that holds the program's data and images and, on first
 * setup, a hosting region for website data. On load it reads ICMdb.DataRootFolder to decide which
 * messages and whether the hosting panel show, and it pre-fills the path box. Browse fills the box
 * from a folder picker. Save checks the text, optionally stores the region, then creates or
 * accepts the folder (asking first when it is missing or looks foreign) and writes DataRootFolder
 * before closing. Each handler pairs a MELRADEXEnter call with a MELRADEXExit call in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;  using Telerik.Windows.Controls;

using System.Windows;  using System.Windows.Controls;  using System.Windows.Data;  using System.Windows.Documents;  using System.Windows.Input;  using System.Windows.Navigation;  using System.Windows.Shapes;
using LorsaVik;
using VPEnumsLib;
using GalbeTec;
using System.Windows.Forms;

namespace ICM
{

    public partial class DataLocationForm : Window
    {
        private const string ModuleName = "DataLocationForm";

        /// <summary>
        /// Stays null until SelectedHostingRegion is first read or set; the getter then falls back
        /// to the first list entry.
        /// </summary>
        private HostingRegionItem _SelectedHostingRegion = null;
        private List<HostingRegionItem> _HostingRegionList = null;

        /// <summary>
        /// The getter returns the first list entry when nothing is selected, which is North America
        /// because that entry is added first. The setter assigns only when the value differs from
        /// the current one.
        /// </summary>
        public HostingRegionItem SelectedHostingRegion
        {
            get
            {
                if (_SelectedHostingRegion == null)
                {
                    _SelectedHostingRegion = HostingRegionList[0];
                }
                return _SelectedHostingRegion;
            }
            set
            {
                if (value != _SelectedHostingRegion)
                {
                    _SelectedHostingRegion = value;
                }
            }
        }

        /// <summary>
        /// Built on first read and cached, so the machine check below runs once per window instance
        /// and later reads return the same list.
        /// </summary>
        public List<HostingRegionItem> HostingRegionList
        {
            get
            {
                if (_HostingRegionList == null)
                {
                    _HostingRegionList = new List<HostingRegionItem>();
                    _HostingRegionList.Add(new HostingRegionItem { DisplayName = "North America", HostingRegion = VPEnums.HostingRegions.NorthAmerica });
                    _HostingRegionList.Add(new HostingRegionItem { DisplayName = "Australia", HostingRegion = VPEnums.HostingRegions.Australia });
                    //on the internal test network, offer the LAN hosting option as well (testing only, it cannot work outside that LAN)
                    int ComputerNameLastDigits = 0;
                    // The LAN entry is added when the domain is TESTAD, or when the computer name
                    // starts with DEV, is 5 or 7 characters long, and the characters after DEV
                    // parse as an int. For example, "DEV12" gives "12", which parses, so the entry
                    // is added; "DEVBOX" is 6 characters long, so it is not.
                    if ((VallaDex.MachineName.LocalMachine.DomainNameUpper == "TESTAD") || ((VallaDex.MachineName.LocalMachine.ComputerNameUpper.StartsWith("DEV")) && ((VallaDex.MachineName.LocalMachine.ComputerNameUpper.Length == 5) || (VallaDex.MachineName.LocalMachine.ComputerNameUpper.Length == 7)) && int.TryParse(VallaDex.MachineName.LocalMachine.ComputerNameUpper.Substring(3), out ComputerNameLastDigits)))
                    {
                        _HostingRegionList.Add(new HostingRegionItem { DisplayName = "Internal LAN", HostingRegion = VPEnums.HostingRegions.SPI });
                    }
                }
                return _HostingRegionList;
            }
        }

        void DataLocationForm_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts at 0 so the finally block can still call MELRADEXExit if MELRADEXEnter
            // throws.
            int SPIEnterDepth = 0;
            try
            {
                SPIEnterDepth = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DataLocationForm.DataLocationForm_Loaded", LandaRia.MELRADEXBase.EnterExitTraceLevels.Full);

                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(this.panelPage);
                // No configured root folder shows the need-path message. A configured folder that
                // exists hides the existing-folder message, and a configured but missing folder
                // leaves it as it is.
                if ((LorsaVik.ICMdb.DataRootFolder ?? "").Length == 0)
                {
                    lblExistingMsg.Visibility = Visibility.Collapsed;
                    lblNeedPathMsg.Visibility = Visibility.Visible;
                }
                else
                {
                    if (Directory.Exists(LorsaVik.ICMdb.DataRootFolder))
                    {
                        lblExistingMsg.Visibility = Visibility.Collapsed;
                    }
                }

                // Setting the window as its own DataContext lets bindings resolve against
                // HostingRegionList and SelectedHostingRegion.
                this.DataContext = this;

                // The region is offered only while no root folder is configured. Save reads the
                // region only when this panel is visible, so hiding it here also skips that step.
                if ((LorsaVik.ICMdb.DataRootFolder ?? "").Length > 0)
                {
                    lblHosting.Visibility = Visibility.Collapsed;
                    panelHosting.Visibility = Visibility.Collapsed;
                }

                txtPath.Text = LorsaVik.ICMdb.DataRootFolder;
                if ((txtPath.Text ?? "").Length == 0)
                {
                    txtPath.Text = @"c:\ICMData";  //suggest a path name to get them started
                }

            }
            catch (Exception ex)
            {

                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIEnterDepth);
            }
        }

        /// <summary>
        /// Closes without writing anything to ICMdb.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            int SPIEnterDepth = 0;
            try
            {
                SPIEnterDepth = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DataLocationForm.btnCancel_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Full);

                Close();

            }
            catch (Exception ex)
            {

                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIEnterDepth);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {

            int SPIEnterDepth = 0;
            try
            {
                SPIEnterDepth = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DataLocationForm.btnSave_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Full);

                // Moving focus to the button makes controls that update on lost focus commit their
                // values before the checks run.
                this.btnSave.Focus();  //force any pending updates in other controls before we check for changes.
                // Trim(' ') strips only spaces; text made only of other whitespace is caught by
                // IsNullOrWhiteSpace on the next line.
                txtPath.Text = txtPath.Text.Trim(' ');
                if (string.IsNullOrWhiteSpace(txtPath.Text))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You must specify a folder location to hold your data and images. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                    txtPath.Focus();
                    return;
                }
                // The trailing backslash is relied on below: "Images" and the database file are
                // appended directly to this text, and the length test treats "c:\" (3 characters)
                // as a bare drive.
                txtPath.Text = MELRADEXBaseSource.cMELRADEX.MELRADEX_BackslashAtEnd(txtPath.Text);
                // With the backslash added, "d:" becomes "d:\" (3 characters) and is rejected,
                // while "d:\x" becomes "d:\x\" (5 characters) and passes.
                if (txtPath.Text.Length <= 3)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You must specify a folder location. You cannot use just a drive letter. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                    txtPath.Focus();
                    return;
                }

                // IsPathRooted also accepts "\data\" and "\\srv\share\", so the next check is
                // still needed to narrow the path to drive-letter form.
                if (!System.IO.Path.IsPathRooted(txtPath.Text))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("The syntax of your path is not valid. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                    txtPath.Focus();
                    return;
                }

                // The length is already above 3, so both Substring calls stay in range.
                // "\\srv\share\" fails the first test; "\data\x\" fails the second because "da" is
                // not ":\".
                if (txtPath.Text.Substring(0, 2) == @"\\" || txtPath.Text.Substring(1, 2) != @":\")
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert(@"You cannot specify a UNC path (using a share name) for your folder. Your folder path must specify a native drive letter and folder. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                    txtPath.Focus();
                    return;
                }

                // Contains is case-sensitive and matches anywhere in the path. "c:\OldDocuments\"
                // is rejected, but "c:\documents\" is not.
                if (txtPath.Text.Contains(@"Documents"))  //technically users can put their files anywhere they want, but we are trying to protect people by warning before it saves their data.
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please do not place your ICM folder inside a 'My Documents' folder. We recommend using c:\\ICMData for your data folder. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                    txtPath.Focus();
                    return;
                }

                // This runs only on first setup, when the panel was left visible. The region is
                // written before the folder checks below, so it stays set even if a later
                // confirmation is cancelled.
                if (panelHosting.Visibility == Visibility.Visible)
                {
                    if (comboHostingRegions.SelectedIndex == -1)
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert("You must select the hosting regions for your website data. ", this, DialogStartupLocation: WindowStartupLocation.CenterOwner);
                        comboHostingRegions.Focus();
                        return;
                    }
                    // After the -1 check, SelectedHostingRegion is read through its getter, which
                    // substitutes the first list entry if the backing field is null.
                    ICMdb.HostRegionString = SelectedHostingRegion.HostingRegion.ToString();
                }
                // Stays empty when the stored folder is unset or no longer exists on disk, so a
                // missing configured folder is handled like first use.
                string OrigDataRootFolder = "";
                if ((LorsaVik.ICMdb.DataRootFolder ?? "").Length > 0)
                {
                    if (Directory.Exists(LorsaVik.ICMdb.DataRootFolder))
                    {
                        OrigDataRootFolder = LorsaVik.ICMdb.DataRootFolder;
                    }
                }

                if (String.IsNullOrEmpty(OrigDataRootFolder))  //it is the first time we have used the program.
                {
                    if (!Directory.Exists(txtPath.Text))
                    {
                        //create new folder for them
                        Directory.CreateDirectory(txtPath.Text);
                    }
                    else
                    {
                        //see if this is an empty folder, we will assume this is ok.
                        if (!Directory.Exists(txtPath.Text + "Images") && !File.Exists(txtPath.Text + $"ICMData{LorsaVik.ICMdb.ConfigSuffix}.db") && Directory.GetDirectories(txtPath.Text, "*", SearchOption.TopDirectoryOnly).Length != 0)
                        {
                            // On first use, the user is only warned when the folder has subfolders
                            // but neither an Images folder nor the database file. A folder that holds
                            // only files is accepted without a prompt.
                            if (!ICMGlobals.g_WPFThemes.DisplayConfirm("The path you specified already exists and does not appear to have been used by this program. You must NOT use a folder used by other applications, including ICM 2. Click 'OK' to ignore this error and possibly destroy the data in this folder. Click 'Cancel' to revise your path specification. ", this))
                            {
                                // Cancelling leaves DataRootFolder unchanged and the window open
                                // so the path can be revised.
                                return;
                            }
                        }
                    }
                    // The text already ends with a backslash, so the stored root supports direct
                    // appending such as "Images".
                    LorsaVik.ICMdb.DataRootFolder = txtPath.Text;  //they had no previous data folder established, so we will go with whatever they selected, they must not be using the 2.x data structure
                }
                else
                {
                    // The comparison ignores case. Because both values carry a trailing backslash
                    // when saved through this form, "C:\ICMData\" matches "c:\icmdata\" and the
                    // window closes without changes.
                    if (txtPath.Text.Equals(LorsaVik.ICMdb.DataRootFolder, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Close();
                        return;  //nothing to do, no changes
                    }
                    //check to see if folder selected exists
                    if (Directory.Exists(txtPath.Text))
                    {
                        //check whether they went against the recommendation not to place files in an existing folder with files
                        if (Directory.GetDirectories(txtPath.Text, "*", SearchOption.TopDirectoryOnly).Length != 0 || Directory.GetFiles(txtPath.Text, "*", SearchOption.TopDirectoryOnly).Length != 0)
                        {
                            // A non-empty folder is taken as already used by this program if it
                            // has an Images subfolder or the database file, and then no warning
                            // is shown.
                            if (!Directory.Exists(txtPath.Text + "Images") && !File.Exists(txtPath.Text + $"ICMData{LorsaVik.ICMdb.ConfigSuffix}.db"))
                            {
                                //they went against our recommendation, warn them it might cause problems
                                if (!ICMGlobals.g_WPFThemes.DisplayConfirm(@"The path you specified already exists and does not appear to have been used by this program. You must NOT use a folder used by other applications, including ICM 2. Click 'OK' to ignore this error and possibly destroy the data in this folder. Click 'Cancel' to revise your path specification. ", this))
                                {
                                    // Cancelling keeps the previous DataRootFolder.
                                    return;
                                }
                            }
                        }
                        // Reached when the folder is empty, already holds Images or the database
                        // file, or the user confirmed the warning.
                        LorsaVik.ICMdb.DataRootFolder = txtPath.Text;
                    }
                    else
                    {
                        //create changing to a new folder path
                        if (!ICMGlobals.g_WPFThemes.DisplayConfirm(@"The path you specified does not exist. Do you want to create an empty folder at this location and initialize as if you have never used this program before? ", this))
                        {
                            return;
                        }
                        // Created only after the user agrees; declining leaves the previous folder
                        // in place.
                        Directory.CreateDirectory(txtPath.Text);
                        LorsaVik.ICMdb.DataRootFolder = txtPath.Text;
                    }
                }
                // The new root is logged only when logging is active.
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($@"ICMdb.DataRootFolder={LorsaVik.ICMdb.DataRootFolder}", true, true);
                }
                // Every validation failure above returns before this line, so the window closes
                // only after DataRootFolder has been handled.
                Close();
            }
            catch (Exception ex)
            {
                // I/O errors, such as invalid path characters or denied access from
                // CreateDirectory or GetDirectories, arrive here and are shown to the user; the
                // window stays open.
                ICMGlobals.g_WPFThemes.DisplayAlert("The path you entered was not valid and could not be processed. \r\n" + LandaRia.MELRADEXException.MELRADEX_ExceptionMessage(ex), this);
            }
            finally
            {
                this.IsEnabled = true;
                // The finally block runs on early returns as well, so every path through Save
                // pairs Enter with Exit.
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIEnterDepth);
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            int SPIEnterDepth = 0;
            try
            {
                SPIEnterDepth = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DataLocationForm.btnBrowse_Click", LandaRia.MELRADEXBase.EnterExitTraceLevels.Full);

                FolderBrowserDialog fb = new FolderBrowserDialog();
                // The dialog starts at My Computer and preselects the current text. Text changes
                // only on OK, and the chosen path has no trailing backslash until Save adds one.
                fb.RootFolder = Environment.SpecialFolder.MyComputer;
                txtPath.Text = txtPath.Text ?? "";
                if (!string.IsNullOrEmpty(txtPath.Text))
                {
                    fb.SelectedPath = txtPath.Text;
                }

                if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtPath.Text = fb.SelectedPath;
                }

            }
            catch (Exception ex)
            {

                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIEnterDepth);
            }
        }





        /// <summary>
        /// InitializeComponent must run first because SubscribeToEvents attaches handlers to
        /// buttons it creates.
        /// </summary>
        public DataLocationForm()
        {
            InitializeComponent();
            SubscribeToEvents();
        }

        /// <summary>
        /// Guards SubscribeToEvents; attaching twice would run each handler twice per click.
        /// </summary>
        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
            {
                return;  //don't subscribe again.
            }
            EventsSubscribed = true;
            this.Loaded += new RoutedEventHandler(DataLocationForm_Loaded);
            this.btnCancel.Click += new RoutedEventHandler(this.btnCancel_Click);
            this.btnSave.Click += new RoutedEventHandler(this.btnSave_Click);
            this.btnBrowse.Click += new RoutedEventHandler(this.btnBrowse_Click);
        }

        /// <summary>
        /// Pairs a hosting-region enum value with the label shown to the user; the list order sets
        /// the default selection.
        /// </summary>
        public class HostingRegionItem
        {
            public VPEnums.HostingRegions HostingRegion { get; set; }
            public string DisplayName { get; set; }
        }

    }
}

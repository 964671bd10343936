using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using static MELRADEXBaseSource;
using System.Collections.ObjectModel;
using LandaRia;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using VPEnumsLib;
using LorsaVik;
using static SPIImagingLib.SPIImaging;
using LandaRia;
using LorsaVik.Models;
using Microsoft.EntityFrameworkCore;
using LorsaVik;
using System.ComponentModel;
using Image = LorsaVik.Models.Image;

namespace ICM
{
    public partial class ImportImagesWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropChanged(string PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
        }

        private const string ModuleName = "ImportImagesWindow";

        /// <summary>
        /// Competition type and level for one file-name category prefix. CompLevelId is Guid.Empty
        /// for an entry that names only the type.
        /// </summary>
        private class CompLevelInfo
        {
            public Guid CompTypeId { get; set; }
            public Guid CompLevelId { get; set; }
            public string CompLevelName { get; set; }
            public short CompLevelSeq { get; set; }
        }

        private int m_OrigClubId = 0;
        private Dictionary<string, CompLevelInfo> m_TypeAndLevelPrefixes;
        /// <summary>
        /// True when the current image's author came from its file name. In that case the author is
        /// not carried to the next file.
        /// </summary>
        private bool PrepareNextImage_ParsedAuthorId;

        /// <summary>
        /// Lives as long as the window. It is created in the constructor, shared with ctlImageEdit
        /// and disposed on Closing.
        /// </summary>
        private ICMContext _ImageContext = null;

        private ICMContext ImageContext
        {
            get { return _ImageContext; }
        }

        private int m_FileNameIdx = -1;
        private Queue<Image> m_ImageQueue;
        private bool m_SkipEvents;
        private CompImageItem m_CompImageItem;
        private string[] m_FileNames;
        private string _CurrentFileName = null;
        public string CurrentFileName
        {
            get { return _CurrentFileName; }
        }

        public string ImageCountDisplay
        {
            get
            {
                // The file name is empty when idle and in library or print mode, so the prompt
                // shows then.
                if (string.IsNullOrEmpty(_CurrentFileName))
                    return "[Select image files to import]";
                // m_FileNameIdx is zero-based, e.g. index 0 of 3 files shows "Importing image 1 of
                // 3".
                return string.Format("Importing image {0:n0} of {1:n0}", m_FileNameIdx + 1, m_FileNames.Count()); 
            }
        }

        public ObservableCollection<CompetitionInfo> Competitions
        {
            get { return CompTreeItem.SelectedCompetitions; }
        }

        public ImportImagesWindow()
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.New", MELRADEXBase.EnterExitTraceLevels.Relevant);

                InitializeComponent();
                // Opened with the window and passed to the edit control. The Closing handler
                // disposes it.
                _ImageContext = ICMGlobals.g_cICMDb.CreateICMContext(false);
                ctlImageEdit.InitControl(ImageContext, true);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }

            // Runs outside the try block, so handlers are attached even if initialization fails.
            // The EventsSubscribed flag prevents attaching them twice.
            SubscribeToEvents();
        }

        private bool EventsSubscribed = false;

        private void SubscribeToEvents()
        {
            if (EventsSubscribed)
                return;
            EventsSubscribed = true;

            this.Closing += EditImageWindow_Closing;
            this.Loaded += EditImageWindow_Loaded;
            btnSelect.Click += btnSelect_Click;
            btnDone.Click += btnDone_Click;
            ctlImageEdit.NextImage += ctlImageEdit_NextImage;
            comboCompetitions.SelectionChanged += comboCompetitions_SelectionChanged;
            lnkHelp.Click += lnkHelp_Click;
            btnAddPrint.Click += btnAddPrint_Click;
            btnAddExisting.Click += btnAddExisting_Click;
        }

        private void EditImageWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.EditImageWindow_Closing", MELRADEXBase.EnterExitTraceLevels.Relevant);
                // Asks for the images tab to refresh, then refreshes each competition so new
                // entries appear.
                ICMGlobals.g_RefreshImagesTab = true;
                if (_ImageContext != null)
                {
                    _ImageContext.Dispose();
                    _ImageContext = null;
                }
                foreach (CompetitionInfo c in Competitions)
                {
                    c.RefreshProperties();
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void EditImageWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.EditImageWindow_Loaded", MELRADEXBase.EnterExitTraceLevels.Relevant);
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                DataContext = this;
                comboCompetitions.ItemsSource = Competitions;
                // With a single selected competition, it is chosen automatically.
                if (Competitions.Count == 1)
                    comboCompetitions.SelectedIndex = 0;

                using (ICMContextWrapper ctWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = ctWrapper.ICMContext;
                    List<Guid> CompTypeIds = Competitions.Select(ct => ct.DBData.CompTypeId).Distinct().ToList();
                    // Maps each prefix (type code followed by level code, upper-cased) to its
                    // competition type and level, looked up case-insensitively. For example, type
                    // "N" with level "A" gives key "NA". ToDictionary throws if two levels produce
                    // the same prefix.
                    m_TypeAndLevelPrefixes = (from cl in EntitiesContext.CompetitionLevels
                                              join ct in EntitiesContext.CompetitionTypes on cl.CompTypeId equals ct.CompTypeId
                                              where CompTypeIds.Contains(cl.CompTypeId)
                                              select new { Prefix = ct.TypeCode + cl.CompLevelCode, cl.CompTypeId, cl.CompLevelId, cl.LevelName, cl.LevelSequence })
                                              .Select(x => new { Prefix = x.Prefix.ToUpper(), x.CompTypeId, x.CompLevelId, x.LevelName, x.LevelSequence })
                                              .ToDictionary(y => y.Prefix, 
                                                            y => new CompLevelInfo() { CompTypeId = y.CompTypeId, CompLevelId = y.CompLevelId, CompLevelName = y.LevelName, CompLevelSeq = y.LevelSequence },
                                                            StringComparer.OrdinalIgnoreCase);
                    var CompTypes = EntitiesContext.CompetitionTypes
                                        .Where(ct => CompTypeIds.Contains(ct.CompTypeId));
                    foreach (var CompType in CompTypes.Select(ct => new { TypeCode = ct.TypeCode.ToUpper(), ct.CompTypeId }).ToList())
                    {
                        // A bare type code is added only when no type-plus-level prefix already
                        // uses that text. Its entry has CompLevelId Guid.Empty, so a category made
                        // of only the type code picks the type but no level.
                        if (!m_TypeAndLevelPrefixes.ContainsKey(CompType.TypeCode))
                        {
                            m_TypeAndLevelPrefixes.Add(CompType.TypeCode, new CompLevelInfo { CompTypeId = CompType.CompTypeId, CompLevelId = Guid.Empty, CompLevelName = "", CompLevelSeq = 0 });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.btnSelect_Click", MELRADEXBase.EnterExitTraceLevels.Relevant);

                // The mode must be set before PrepareNextImage, which dispatches on it.
                ctlImageEdit.ImportMode = ImageEditControl.ImportModes.NewImageFile;
                ctlImageEdit.ImageData = null;
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.CheckFileExists = true;
                ofd.CheckPathExists = true;
                ofd.DefaultExt = "jpg";
                ofd.Filter = "Images (*.jpg;*.jpe;*.jpeg)|*.jpg;*.jpe;*.jpeg|All files (*.*)|*.*";
                ofd.FilterIndex = 0;
                ofd.Multiselect = true;
                ofd.ReadOnlyChecked = true;
                ofd.Title = "Select images to import";
                ofd.ValidateNames = true;
                if (ofd.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                if (ofd.FileNames.Count() == 0)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You did not select any files to process. ");
                }
                m_FileNames = ofd.FileNames;
                // Reset to -1 so the first call of PrepareNextImage reads the first selected file.
                m_FileNameIdx = -1;
                PrepareNextImage();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void PrepareNextImage()
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.PrepareNextImage", MELRADEXBase.EnterExitTraceLevels.Relevant);

                // Library and print modes have their own preparation. Only file mode reads
                // m_FileNames.
                if (ctlImageEdit.ImportMode == ImageEditControl.ImportModes.ImageLibrary)
                {
                    PrepareImageFromLibrary();
                    return;
                }

                if (ctlImageEdit.ImportMode == ImageEditControl.ImportModes.CatalogPrint)
                {
                    PrepareCatalogImage();
                    return;
                }

                // The previous author carries over to the next file only if it was not taken from
                // the previous file name. This covers an author entered by hand in the editor.
                // ImageData is cleared when a new batch starts, so nothing carries over between
                // batches.
                int previousOwnerId = 0;
                if (ctlImageEdit.ImageData != null && ctlImageEdit.ImageData.Image != null && !PrepareNextImage_ParsedAuthorId)
                    previousOwnerId = ctlImageEdit.ImageData.Image.AuthorId;

                // The index is advanced before the bounds check. Starting from -1, the first call
                // reads index 0.
                m_FileNameIdx += 1;
                _CurrentFileName = "";
                if (m_FileNameIdx >= m_FileNames.Count())
                {
                    m_CompImageItem = null;
                    ctlImageEdit.Visibility = Visibility.Collapsed;
                    btnSelect.IsEnabled = true;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    // Adding from the image library stays disabled until a competition is
                    // selected.
                    btnAddExisting.IsEnabled = comboCompetitions.SelectedIndex >= 0;
                    btnDone.IsEnabled = true;
                    OnPropChanged("CurrentFileName");
                    OnPropChanged("ImageCountDisplay");

                    return;
                }

                FileInfo fi = new FileInfo(m_FileNames[m_FileNameIdx]);
                _CurrentFileName = fi.Name;
                OnPropChanged("CurrentFileName");
                OnPropChanged("ImageCountDisplay");

                if (cMELRADEX.cMELRADEXLog.LogIsActive)
                    cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Importing FileName={0}", fi.Name), true, true);
                bool fileError = false;

                // Decodes the file once with a throw-away decoder, only to check that it is a
                // readable image before any values are parsed.
                try
                {
                    SPIImagingLib.SPIImaging ImagingLib = new SPIImagingLib.SPIImaging(cMELRADEX);
                    using (var fs = new System.IO.FileStream(fi.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        System.Windows.Media.Imaging.BitmapDecoder bitmapDecoder = null;
                        ImagingLib.GetBitmapFrame(fs, BitmapCacheOption.OnLoad, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, ref bitmapDecoder);
                    }
                }
                catch (Exception exFile)
                {
                    MELRADEX_AssertErrAttach(exFile);
                    ICMGlobals.g_WPFThemes.DisplayAlert(string.Format("Your image file \"{0}\" does not appear to contain a valid image or the system was unable to read your file. ", fi.FullName)
                                        + " Error message=" + MELRADEXException.MELRADEX_ExceptionMessage(exFile));
                    fileError = true;
                }

                // Unreadable files are skipped by calling this method again. Each consecutive bad
                // file adds one level of recursion.
                if (fileError)
                {
                    PrepareNextImage();
                    return;
                }

                using (ICMContextWrapper ctWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    ICMContext EntitiesContext = ctWrapper.ICMContext;

                    CompetitionInfo compInfo = null;
                    string Title = "";
                    string imageId = "";
                    int ownerId = 0;
                    int imageSeqNum = 0;
                    int OrigClubId = 0;
                    bool IsWildlife = false;
                    CompLevelInfo compLevelInfo = null;
                    // An empty or null result means success. On failure, fields that ParseFileName
                    // assigned before the failing check keep their values and are still used
                    // below; only Title is replaced.
                    string parseError = ParseFileName(EntitiesContext, fi.Name, ref Title, ref ownerId, ref imageId, ref imageSeqNum, ref OrigClubId, ref IsWildlife, ref compLevelInfo);

                    if (!string.IsNullOrEmpty(parseError))
                    {
                        ICMGlobals.g_WPFThemes.DisplayAlert(parseError + "\r\nValues were not extracted from the title name. ");
                        string Extension = fi.Extension.ToLower();
                        // The JPEG extension is stripped for the fallback title. Any other
                        // extension stays part of the title.
                        if (Extension == ".jpg" || Extension == ".jpe" || Extension == ".jpeg")
                            Title = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
                        else
                            Title = fi.Name;
                    }

                    // The competition comes from the category's type among the selected
                    // competitions. When none matches, the parsed level is dropped and the combo
                    // selection is used instead.
                    if (compLevelInfo != null)
                        compInfo = Competitions.Where(c => c.DBData.CompTypeId == compLevelInfo.CompTypeId).FirstOrDefault();

                    if (compInfo == null)
                    {
                        compLevelInfo = null;
                        if (comboCompetitions.SelectedIndex >= 0)
                            compInfo = (CompetitionInfo)comboCompetitions.SelectedValue;
                    }

                    short levelSeq = 0;
                    string levelName = "";
                    Guid compLevelId = Guid.Empty;
                    if (compInfo != null && compLevelInfo != null)
                    {
                        // The parsed level is kept only when bit 0x02 of the type's Flags is set
                        // or the image belongs to another club. Otherwise the level stays
                        // Guid.Empty with sequence 0.
                        if ((compInfo.CompetitionType.Flags & 0x02) != 0 || OrigClubId != ICMGlobals.g_ClubId)
                        {
                            compLevelId = compLevelInfo.CompLevelId;
                            levelSeq = compLevelInfo.CompLevelSeq;
                            levelName = compLevelInfo.CompLevelName;
                        }
                    }

                    // Recorded before the fallback below, so the next file knows whether this
                    // author came from the file name.
                    PrepareNextImage_ParsedAuthorId = ownerId != 0;
                    if (ownerId == 0)
                        ownerId = previousOwnerId;

                    string informalName = "";
                    if (ownerId != 0)
                    {
                        UserInfo ui = null;
                        if (ICMGlobals.g_UserDictionary.TryGetValue(ownerId, out ui))
                            informalName = ui.InformalName;
                    }

                    string clubShortName = ICMGlobals.g_ClubShortName;
                    if (OrigClubId != ICMGlobals.g_ClubId)
                    {
                        // Gives null if no club with OrigClubId exists.
                        clubShortName = EntitiesContext.Clubs.Where(c => c.ClubId == OrigClubId).Select(c => c.ShortName).FirstOrDefault();
                    }

                    // Any sequence number of 1 or more selects the first sequence when none is
                    // chosen, then sets the image's number within it.
                    if (imageSeqNum >= 1)
                    {
                        if (ctlImageEdit.comboSeq.SelectedIndex < 0)
                            ctlImageEdit.comboSeq.SelectedIndex = 0;
                        ctlImageEdit.numNumWithinSeq.Value = (double)imageSeqNum;
                    }

                    m_CompImageItem = new CompImageItem()
                    {
                        AuthorId = ownerId,
                        AuthorImageId = imageId,
                        AuthorName = informalName,
                        AwardText = "",
                        ClubShortName = clubShortName,
                        CompInfo = compInfo,
                        CompLevelId = compLevelId,
                        FileId = Guid.Empty,
                        ImageId = 0,
                        IsWildlife = IsWildlife,
                        LevelName = levelName,
                        LevelSequence = levelSeq,
                        Message = "",
                        OrigClubId = OrigClubId,
                        Place = 200,
                        RealScore = 0,
                        SeqId = 0,
                        SeqImageNum = imageSeqNum,
                        Sequence = 0,
                        SourceImagePath = fi.FullName,
                        Title = Title
                    };

                    // With no competition resolved, the editor stays hidden. Choosing one in the
                    // combo later shows it through comboCompetitions_SelectionChanged, using
                    // m_CompImageItem.
                    if (compInfo != null)
                    {
                        // Suppresses comboCompetitions_SelectionChanged while the selection is set
                        // in code, so InitCompetition runs only once here.
                        m_SkipEvents = true;
                        comboCompetitions.SelectedValue = compInfo;
                        ctlImageEdit.InitCompetition(m_CompImageItem.CompInfo, m_CompImageItem);
                        ctlImageEdit.Visibility = Visibility.Visible;

                        btnSelect.IsEnabled = false;
                        btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                        btnAddExisting.IsEnabled = btnSelect.IsEnabled;
                        btnDone.IsEnabled = false;
                        m_SkipEvents = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Restores the idle button state before rethrowing. The calling event handler
                // reports the error.
                MELRADEX_AssertErrAttach(ex);
                ctlImageEdit.Visibility = Visibility.Collapsed;
                m_SkipEvents = false;
                btnSelect.IsEnabled = true;
                btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                btnAddExisting.IsEnabled = comboCompetitions.SelectedIndex >= 0;
                btnDone.IsEnabled = true;
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.btnDone_Click", MELRADEXBase.EnterExitTraceLevels.Relevant);

                Close();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void ctlImageEdit_NextImage(object sender, bool IsCancel, bool IsSkip)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.ctlImageEdit_NextImage", MELRADEXBase.EnterExitTraceLevels.Relevant);

                // Cancel ends the run. A print entry is added one at a time, so it also returns to
                // the idle state instead of moving to a next image.
                if (IsCancel || ctlImageEdit.ImportMode == ImageEditControl.ImportModes.CatalogPrint)
                {
                    m_CompImageItem = null;
                    ctlImageEdit.Visibility = Visibility.Collapsed;
                    btnSelect.IsEnabled = true;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    btnAddExisting.IsEnabled = comboCompetitions.SelectedIndex >= 0;
                    btnDone.IsEnabled = true;
                    return;
                }
                PrepareNextImage();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        /// <summary>
        /// Returns an error text for the first invalid organization, author or category field. If
        /// all three pass, it returns the result of VPEnums.ParseImageFileName. All outputs are
        /// reset first, and OrgId defaults to the current club.
        /// </summary>
        private string ParseFileName(ICMContext EntitiesContext, string FileName, ref string Title, ref int OwnerId, ref string AuthorImageId, ref int ImageSequenceNum, ref int OrgId, ref bool IsWildlife, ref CompLevelInfo CompLevelInfo)
        {
            Title = "";
            OwnerId = 0;
            AuthorImageId = "";
            ImageSequenceNum = 0;
            OrgId = ICMGlobals.g_ClubId;
            IsWildlife = false;
            CompLevelInfo = null;

            string AuthorField = "";
            string Category = "";
            string OrgField = "";
            string ret = VPEnums.ParseImageFileName(FileName, ref Title, ref AuthorImageId, ref AuthorField, ref OrgField, ref Category, ref ImageSequenceNum);

            if (!string.IsNullOrEmpty(OrgField))
            {
                int CurClubId = ICMGlobals.g_ClubId;
                int OrgIdInFileName = 0;
                if (int.TryParse(OrgField, out OrgIdInFileName))
                {
                    // A numeric id equal to the current club leaves OrgId at its default. Any
                    // other id must be in g_ClubNames.
                    if (OrgIdInFileName != CurClubId)
                    {
                        if (ICMGlobals.g_ClubNames.ContainsKey(OrgIdInFileName))
                            OrgId = OrgIdInFileName;
                        else
                            return string.Format("The organization reference in the file name of '{0}' is not valid. ", OrgField);
                    }
                }
                else if (OrgField != ICMGlobals.g_ClubShortName.ToUpper())
                {
                    // First looks for a club in a region whose RegionId is the current club's id,
                    // matched by short name.
                    OrgId = EntitiesContext.ClubsInRegions
                            .Join(EntitiesContext.Clubs, cir => cir.ClubId, c => c.ClubId, (cir,c) => new {cir, c})
                            .Where(_ => _.cir.RegionId == CurClubId && _.c.ShortName == OrgField)
                            .Select(_ => _.cir.ClubId)
                            .FirstOrDefault();

                    if (OrgId == 0)
                    {
                        CompetitionInfo CompInfo = null;
                        if (comboCompetitions.SelectedIndex >= 0)
                            CompInfo = (CompetitionInfo)comboCompetitions.SelectedValue;

                        // Then looks for a guest club of the current club, limited to the selected
                        // competition when one is selected.
                        OrgId = EntitiesContext.CompClubs
                                .Join(EntitiesContext.Clubs, cc => cc.GuestClubId, c => c.ClubId, (cc, c) => new { cc, c })
                                .Where(_ => _.cc.ClubId == CurClubId && (CompInfo == null || _.cc.CompetitionId == CompInfo.DBData.CompetitionId) && _.c.ShortName == OrgField)
                                .Select(_ => _.c.ClubId)
                                .FirstOrDefault();

                        if (OrgId == 0)
                            return string.Format("The organization reference in the file name of '{0}' is not valid. ", OrgField);
                    }
                }
            }

            if (!string.IsNullOrEmpty(AuthorField))
            {
                int OwnerIdInFileName = 0;
                // The author is checked against the club resolved above, not always the current
                // club.
                int ClubId = OrgId;
                if (OrgId == 0)
                    ClubId = ICMGlobals.g_ClubId;
                if (int.TryParse(AuthorField, out OwnerIdInFileName))
                {
                    // When no matching row exists, FirstOrDefault gives false, so a missing
                    // membership and an inactive one are treated alike.
                    if (EntitiesContext.UsersInClubs.Where(uic => uic.UserId == OwnerIdInFileName && uic.ClubId == ClubId && uic.Active).Select(uic => true).FirstOrDefault() == false)
                        return string.Format("The User Id value of '{0}' in your file name was not recognized as an active member of the organization. ", AuthorField);
                    OwnerId = OwnerIdInFileName;
                }
                else
                {
                    // A non-numeric author is matched case-insensitively against the informal
                    // names of competing members. If several share a name, whichever comes first
                    // in the dictionary wins.
                    OwnerId = ICMGlobals.g_UserDictionary.Values
                                .Where(u => u.InformalName.ToUpperInvariant() == AuthorField.ToUpperInvariant() && u.IsCompetingMember)
                                .Select(u => u.UserId)
                                .FirstOrDefault();
                    if (OwnerId == 0)
                        return string.Format("The User Id value of '{0}' in your file name was not recognized as an active member of the organization. ", AuthorField);
                }
            }

            if (!string.IsNullOrEmpty(Category))
            {
                // A leading "W" marks wildlife even if the lookup below then fails. The StartsWith
                // test is case-sensitive, but the dictionary lookup is not.
                if (Category.StartsWith("W"))
                    IsWildlife = true;
                if (!m_TypeAndLevelPrefixes.TryGetValue(Category, out CompLevelInfo))
                {
                    if (Category.StartsWith("W"))
                    {
                        // A wildlife code falls back to the same code with "N" in place of "W",
                        // e.g. "WA" tries "NA". A bare "W" is accepted with no type or level.
                        if (!m_TypeAndLevelPrefixes.TryGetValue("N" + Category.Substring(1), out CompLevelInfo))
                        {
                            if (Category != "W")
                                return string.Format("'{0}' was not recognized as a valid Competition Type and Level Code. ", Category);
                        }
                    }
                    else
                        return string.Format("'{0}' was not recognized as a valid Competition Type and Level Code. ", Category);
                }

            }
            // Reached only when every field check passed, so those errors take precedence over
            // this one.
            return ret;
        }

        private void comboCompetitions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (m_SkipEvents)
                return;
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.comboCompetitions_SelectionChanged", MELRADEXBase.EnterExitTraceLevels.Relevant);
                // Adding from the image library needs a selected competition.
                btnAddExisting.IsEnabled = comboCompetitions.SelectedIndex >= 0;
                // Re-targets the pending image at the newly chosen competition and shows the
                // editor for it.
                if (m_CompImageItem != null && comboCompetitions.SelectedIndex >= 0)
                {
                    m_CompImageItem.CompInfo = (CompetitionInfo)comboCompetitions.SelectedValue;
                    ctlImageEdit.InitCompetition(m_CompImageItem.CompInfo, m_CompImageItem);
                    ctlImageEdit.Visibility = Visibility.Visible;
                    btnSelect.IsEnabled = false;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    btnAddExisting.IsEnabled = btnSelect.IsEnabled;
                    btnDone.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void lnkHelp_Click(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.lnkHelp_Click", MELRADEXBase.EnterExitTraceLevels.Relevant);

                HelpImportFormatsWindow w = new HelpImportFormatsWindow() { Owner = this };
                w.ShowDialog();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void btnAddPrint_Click(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.btnAddPrint_Click", MELRADEXBase.EnterExitTraceLevels.Relevant);

                ctlImageEdit.ImportMode = ImageEditControl.ImportModes.CatalogPrint;
                ctlImageEdit.ImageData = null;
                PrepareCatalogImage();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void btnAddExisting_Click(object sender, RoutedEventArgs e)
        {
            int SPIProcIndex = 0;

            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.btnAddExisting_Click", MELRADEXBase.EnterExitTraceLevels.Relevant);

                if (comboCompetitions.SelectedIndex < 0)
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("You must select a competition before you can add images from an Image Library. ");
                    return;
                }
                CompetitionInfo CompInfo = (CompetitionInfo)comboCompetitions.SelectedValue;
                ctlImageEdit.ImportMode = ImageEditControl.ImportModes.ImageLibrary;
                ctlImageEdit.ImageData = null;

                ImageLibraryWindow w = new ImageLibraryWindow();
                w.Owner = Application.Current.MainWindow;
                // Reset to the current club before the library window, which may change it through
                // the ref argument.
                m_OrigClubId = ICMGlobals.g_ClubId;
                List<int> ImageIdList = w.DisplayImageLibrary(CompInfo.DBData.CompetitionId, ref m_OrigClubId);

                if (ImageIdList != null && ImageIdList.Count > 0)
                {
                    // Uses the window's own context, the one given to ctlImageEdit. The queue
                    // follows the order the query returns, which need not match ImageIdList.
                    List<Image> ImageList = ImageContext.Images.Where(i => ImageIdList.Contains(i.ImageId)).ToList();
                    m_ImageQueue = new Queue<Image>(ImageList);
                    PrepareImageFromLibrary();
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void PrepareImageFromLibrary()
        {
            int SPIProcIndex = 0;
            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.PrepareImageFromLibrary", MELRADEXBase.EnterExitTraceLevels.Relevant);

                if (m_ImageQueue.Count == 0)
                {
                    m_CompImageItem = null;
                    ctlImageEdit.Visibility = Visibility.Collapsed;
                    btnSelect.IsEnabled = true;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    btnAddExisting.IsEnabled = comboCompetitions.SelectedIndex >= 0;
                    btnDone.IsEnabled = true;
                    _CurrentFileName = "";
                    OnPropChanged("CurrentFileName");
                    OnPropChanged("ImageCountDisplay");
                    return;
                }

                // Zero is treated as the current club.
                if (m_OrigClubId == 0)
                    m_OrigClubId = ICMGlobals.g_ClubId;

                // Each call takes one image. An empty queue returns the window to its idle state
                // above.
                ctlImageEdit.ImportImageRecord = m_ImageQueue.Dequeue();
                CompetitionInfo compInfo = null;
                if (comboCompetitions.SelectedIndex >= 0)
                    compInfo = (CompetitionInfo)comboCompetitions.SelectedValue;

                m_CompImageItem = new CompImageItem()
                {
                    AuthorId = ctlImageEdit.ImportImageRecord.AuthorId,
                    AuthorImageId = ctlImageEdit.ImportImageRecord.AuthorImageId,
                    AuthorName = "",
                    AwardText = "",
                    ClubShortName = "",
                    CompInfo = compInfo,
                    FileId = Guid.Empty,
                    ImageId = ctlImageEdit.ImportImageRecord.ImageId,
                    IsWildlife = ctlImageEdit.ImportImageRecord.Wildlife,
                    LevelName = "",
                    LevelSequence = 0,
                    Message = "",
                    OrigClubId = m_OrigClubId,
                    Place = 200,
                    RealScore = 0,
                    SeqId = 0,
                    SeqImageNum = 1,
                    Sequence = 0,
                    SourceImagePath = "",
                    Title = ctlImageEdit.ImportImageRecord.Title
                };

                if (compInfo != null)
                {
                    m_SkipEvents = true;
                    comboCompetitions.SelectedValue = compInfo;
                    ctlImageEdit.InitCompetition(m_CompImageItem.CompInfo, m_CompImageItem);
                    ctlImageEdit.Visibility = Visibility.Visible;

                    btnSelect.IsEnabled = false;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    btnAddExisting.IsEnabled = btnSelect.IsEnabled;
                    btnDone.IsEnabled = false;
                    m_SkipEvents = false;
                }
            }
            catch (Exception ex)
            {
                MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }

        private void PrepareCatalogImage()
        {
            int SPIProcIndex = 0;

            try
            {
                SPIProcIndex = cMELRADEX.MELRADEXEnter("ImportImagesWindow.PrepareCatalogImage", MELRADEXBase.EnterExitTraceLevels.Relevant);

                CompetitionInfo compInfo = null;
                if (comboCompetitions.SelectedIndex >= 0)
                    compInfo = (CompetitionInfo)comboCompetitions.SelectedValue;

                m_CompImageItem = new CompImageItem()
                {
                    AuthorId = 0,
                    AuthorImageId = "",
                    AuthorName = "",
                    AwardText = "",
                    ClubShortName = "",
                    CompInfo = compInfo,
                    FileId = Guid.Empty,
                    ImageId = 0,
                    IsWildlife = false,
                    LevelName = "",
                    LevelSequence = 0,
                    Message = "",
                    OrigClubId = ICMGlobals.g_ClubId,
                    Place = 200,
                    RealScore = 0,
                    SeqId = 0,
                    SeqImageNum = 1,
                    Sequence = 0,
                    SourceImagePath = "",
                    Title = ""
                };

                if (compInfo != null)
                {
                    m_SkipEvents = true;
                    comboCompetitions.SelectedValue = compInfo;
                    ctlImageEdit.InitCompetition(m_CompImageItem.CompInfo, m_CompImageItem);
                    ctlImageEdit.Visibility = Visibility.Visible;

                    btnSelect.IsEnabled = false;
                    btnAddPrint.IsEnabled = btnSelect.IsEnabled;
                    btnAddExisting.IsEnabled = btnSelect.IsEnabled;
                    btnDone.IsEnabled = false;
                    m_SkipEvents = false;
                }
            }
            catch (Exception ex)
            {
                MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                cMELRADEX.MELRADEXExit(SPIProcIndex);
            }
        }
    }
}

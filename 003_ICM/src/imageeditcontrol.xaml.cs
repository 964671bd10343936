/*
 * Edits one competition entry: the image, its row in the competition, author, level, image
 * sequence and awards, all held in the database context it is given. The caller runs InitControl
 * once with the context and the import flag, then InitCompetition for each entry. InitCompetition
 * either loads a stored ImagesInCompetition row for editing or builds new Image and entry objects
 * through StartNewImage, and PrepImageSource turns a picked file into a full-size copy, a
 * temporary thumbnail and a new ImageFile. Choosing an author drives SetCompLevel and
 * LoadImageSequences. Saving checks the input, adds whatever is still detached, saves, then has
 * RenumberImageSeq rewrite the sequence rows. Save, Cancel and Skip each end by raising NextImage,
 * with flags that tell the subscriber which one it was.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VPEnumsLib;
using LorsaVik.Models;
using Microsoft.EntityFrameworkCore;
using SPIImagingLib;
using LandaRia;
using System;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using LorsaVik;
using System.IO;
using System.Text;
using System.Transactions;
using System.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telerik.Windows.Controls;
using System.Windows.Threading;
using System.Reflection;
using Microsoft.VisualBasic;

namespace ICM
{
    /// <summary>
    /// Interaction logic for ImageEditControl.xaml
    /// </summary>
    public partial class ImageEditControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing list for the author combo. LoadUserList refills this same instance in place, so
        /// the binding never has to be replaced.
        /// </summary>
        private ObservableCollection<UserListItem> _UserListItems = new ObservableCollection<UserListItem>();
        /// <summary>
        /// Filled by LoadImageSequences. Its first two items are fixed choices with SeqId 0 and
        /// int.MinValue, and the rest are stored sequences.
        /// </summary>
        private ObservableCollection<ImageSeqItem> _ImageSequences = new ObservableCollection<ImageSeqItem>();

        // For module name to track method names
        private const string ModuleName = "ImageEditControl";

        /// <summary>
        /// AppInit runs before the XAML is built. SubscribeToEvents comes after InitializeComponent
        /// because it attaches to named elements that only exist once the XAML is loaded.
        /// </summary>
        public ImageEditControl()
        {
            ICMGlobals.AppInit();
            InitializeComponent();
            SubscribeToEvents();
        }


        /// <summary>
        /// Set by InitControl. It relabels the buttons and stops InitCompetition from editing a
        /// stored entry in place.
        /// </summary>
        private bool m_ForImport;
        /// <summary>
        /// Null until InitCompetition runs. LoadUserList checks for that case; SetCompLevel,
        /// LoadImageSequences and save assume it is set.
        /// </summary>
        private CompetitionInfo m_CompInfo;
        /// <summary>
        /// Starts from the competition type's flag. It is then replaced by a stored image's own
        /// type, or forced to Print by StartNewImage. Save uses it to decide whether a file is
        /// required, and RenumberImageSeq gives it to a new sequence parent.
        /// </summary>
        private VPEnums.ImageTypes m_ImageType;
        /// <summary>
        /// The item passed to InitCompetition. It supplies defaults for a new image and entry
        /// (author, title, level, club, sequence), and LoadImageSequences uses its SeqId to
        /// preselect a sequence.
        /// </summary>
        private CompImageItem? m_CompImageItem;
        /// <summary>
        /// StartNewImage switches on this value. CatalogPrint gets no file, ImageLibrary reuses
        /// ImportImageRecord, and the other values prepare a file from the source path.
        /// </summary>
        internal enum ImportModes
        {
            NewImageFile = 0,
            CatalogPrint = 1,
            ImageLibrary = 2,
            EditImage = 3
        }
        /// <summary>
        /// InitCompetition sets EditImage itself when it edits a stored entry. The other values are
        /// set from outside before InitCompetition is called.
        /// </summary>
        internal ImportModes ImportMode { get; set; }
        /// <summary>
        /// Used as the entry's Image only in ImageLibrary mode. It keeps its own ImageId and does
        /// not get a temporary one.
        /// </summary>
        internal LorsaVik.Models.Image ImportImageRecord { get; set; }

        /// <summary>
        /// Raised with (false, false) after a save, (true, false) on cancel and (false, true) on
        /// skip.
        /// </summary>
        public event NextImageEventHandler NextImage;

        public delegate void NextImageEventHandler(object sender, bool IsCancel, bool IsSkip);

        /// <summary>
        /// The context given to InitControl. Every query and save goes through it, and save reads
        /// its entity states: anything still Detached is treated as new and added.
        /// </summary>
        private LorsaVik.Models.ICMContext _ImageEntities;
        private bool _IncludeInactiveMembers;
        /// <summary>
        /// Rebuilt for each competition and ordered by LevelSequence. SetCompLevel searches it for
        /// the entry's level and uses the position found as the combo's selected index.
        /// </summary>
        private List<CompLevelItem> _CompLevels;
        /// <summary>
        /// The entry being edited. It is replaced on every InitCompetition, and most methods
        /// dereference it without a null check.
        /// </summary>
        private ImageDisplayItem _ImageData;
        private ImageSource _ThumbSource;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises change notices for the control's own properties, which bindings see because
        /// InitControl makes the control its own DataContext.
        /// </summary>
        public void OnPropertyChanged2(string name)
        {
            if ((PropertyChanged != null))
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        private LorsaVik.Models.ICMContext ImageContext
        {
            get
            {
                return _ImageEntities;
            }
        }

        /// <summary>
        /// Only a real change reloads the member list, so setting the same value again costs no
        /// query.
        /// </summary>
        public bool IncludeInactiveMembers
        {
            get
            {
                return _IncludeInactiveMembers;
            }
            set
            {
                if ((value != _IncludeInactiveMembers))
                {
                    _IncludeInactiveMembers = value;
                    LoadUserList();
                }
            }
        }

        /// <summary>
        /// Loaded lazily on the first read. While the list is empty, each read queries the members
        /// again.
        /// </summary>
        public ObservableCollection<UserListItem> UserListItems
        {
            get
            {
                if ((_UserListItems.Count == 0))
                {
                    LoadUserList();
                }
                return _UserListItems;
            }
        }

        /// <summary>
        /// Has no setter and raises no notice of its own; InitCompetition raises the CompLevels
        /// notice after rebuilding the list.
        /// </summary>
        public List<CompLevelItem> CompLevels
        {
            get
            {
                return _CompLevels;
            }
        }

        public ImageDisplayItem ImageData
        {
            get
            {
                return _ImageData;
            }
            set
            {
                _ImageData = value;
                OnPropertyChanged2("ImageData");
            }
        }

        public ObservableCollection<ImageSeqItem> ImageSequences
        {
            get
            {
                return _ImageSequences;
            }
        }

        public ImageSource ThumbSource
        {
            get
            {
                return _ThumbSource;
            }
            set
            {
                _ThumbSource = value;
                OnPropertyChanged2("ThumbSource");
            }
        }

        /// <summary>
        /// Gives "" before any entry is loaded. A Place of 220 or more shows "Disqualified" instead
        /// of the granted awards; a new entry starts at Place 200 and so shows its award list. The
        /// setter writes through to ImageData, so it needs an entry to be loaded.
        /// </summary>
        public string AwardText
        {
            get
            {
                if ((ImageData == null))
                {
                    return "";
                }
                if ((ImageData.ImageInCompetition.Place >= 220))
                {
                    return "Disqualified";
                }
                return ImageData.AwardText;
            }
            set
            {
                ImageData.AwardText = value;
                OnPropertyChanged2("AwardText");
            }
        }

        /// <summary>
        /// One club membership of a possible author. The same UserId can occur once per club, which
        /// is why LoadUserList picks among matches.
        /// </summary>
        public class UserListItem
        {
            public int UserId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public int OrigClubId { get; set; }
            public string OrgShortName { get; set; }

            /// <summary>
            /// A member of another club that has a short name gets it appended, as in "Last, First
            /// (Org)". A member of this club, or one with no short name, shows as "Last, First".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (((OrigClubId != ICMGlobals.g_ClubId) && !string.IsNullOrEmpty(OrgShortName)))
                    {
                        return string.Format("{0}, {1} ({2})", LastName, FirstName, OrgShortName);
                    }
                    return string.Format("{0}, {1}", LastName, FirstName);
                }
            }
        }

        /// <summary>
        /// Projection of a CompetitionLevels row for the level combo; save copies both CompLevelId
        /// and LevelSequence onto the entry.
        /// </summary>
        public class CompLevelItem
        {
            public Guid CompLevelId { get; set; }
            public string LevelName { get; set; }
            public short LevelSequence { get; set; }
        }

        /// <summary>
        /// Holds the entities and the local file state for one entry. For a stored entry the
        /// entities are tracked by the context; for a new one they stay detached until save adds
        /// them.
        /// </summary>
        public class ImageDisplayItem : INotifyPropertyChanged
        {
            private LorsaVik.Models.ImagesInCompetition _ImageInCompetition;
            private LorsaVik.Models.Image _Image;
            private string _AwardText;
            private int _ScoreDecimals;

            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged(string name)
            {
                if ((PropertyChanged != null))
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }


            public LorsaVik.Models.ImagesInCompetition ImageInCompetition
            {
                get
                {
                    return _ImageInCompetition;
                }
                set
                {
                    _ImageInCompetition = value;
                    OnPropertyChanged("ImageInCompetition");
                }
            }

            /// <summary>
            /// Reads as empty when there is no entry. Writes trim the value and store null as "",
            /// and they need an entry to be present.
            /// </summary>
            public string TitleOverride
            {
                get
                {
                    if ((_ImageInCompetition == null))
                    {
                        return string.Empty;
                    }
                    return _ImageInCompetition.TitleOverride;
                }
                set
                {
                    _ImageInCompetition.TitleOverride = (value ?? "").Trim();
                    OnPropertyChanged("TitleOverride");
                }
            }

            /// <summary>
            /// Copied from the competition in InitCompetition. It raises no notice, so
            /// InitCompetition raises one for ImageData instead.
            /// </summary>
            public int MaxCharsInTitle { get; set; }

            public LorsaVik.Models.Image Image
            {
                get
                {
                    return _Image;
                }
                set
                {
                    _Image = value;
                    OnPropertyChanged("Image");
                }
            }

            /// <summary>
            /// Disk checks made when the entry is loaded and updated by save; both are passed on to
            /// the award dialog.
            /// </summary>
            public bool LocalImageExists { get; set; }
            public bool LocalThumbExists { get; set; }
            /// <summary>
            /// When this is non-null and detached, it is a file prepared but not yet saved:
            /// DiscardTempFiles deletes its disk copy, and save adds it and makes it the entry's
            /// file.
            /// </summary>
            public LorsaVik.Models.ImageFile ImageFile { get; set; }
            /// <summary>
            /// Path of the "-Temp" thumbnail written by PrepImageSource. Save moves it to the final
            /// thumbnail name; it is "" when nothing is pending.
            /// </summary>
            public string TempThumbPath { get; set; }
            /// <summary>
            /// The decoded full-size picture from the last prepared file; DiscardTempFiles clears
            /// it.
            /// </summary>
            public BitmapFrame SourceImage { get; set; }

            public string AwardText
            {
                get
                {
                    return _AwardText;
                }
                set
                {
                    _AwardText = value;
                    OnPropertyChanged("AwardText");
                }
            }

            /// <summary>
            /// Taken from the competition type in InitCompetition and raised for bindings.
            /// </summary>
            public int ScoreDecimals
            {
                get
                {
                    return _ScoreDecimals;
                }
                set
                {
                    _ScoreDecimals = value;
                    OnPropertyChanged("ScoreDecimals");
                }
            }
        }

        /// <summary>
        /// A SeqId of 0 means the entry is in no sequence, and int.MinValue asks for a new one. Any
        /// other value is the ImageId of a stored sequence's parent image.
        /// </summary>
        public class ImageSeqItem
        {
            public string DisplayName { get; set; }
            public int SeqId { get; set; }
            public int SeqNumImages { get; set; }
        }

        /// <summary>
        /// Applies the theme to the control and two of its panels. A failure is reported through
        /// DebugNotify and does not propagate.
        /// </summary>
        private void ImageEditControl_Loaded(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.ImageEditControl_Loaded", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, null, null, null, true, true, false);
                ICMGlobals.g_WPFThemes.SetPanelToTheme(panelAwards, null, null, null, true, true, false);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Must run before InitCompetition, because ImageContext stays null until it does. Import
        /// mode hides Upload, shows Skip and relabels Cancel and Save for moving through a batch.
        /// </summary>
        public void InitControl(LorsaVik.Models.ICMContext ImageContext, bool ForImport)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.InitControl", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                m_ForImport = ForImport;
                _ImageEntities = ImageContext;
                DataContext = this;
                if (m_ForImport)
                {
                    btnUploadImage.Visibility = Visibility.Collapsed;
                    btnCancel.Content = "Cancel Import";
                    btnSkip.Visibility = Visibility.Visible;
                    btnSave.Content = "Next Image";
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Shows the entry for the competition. An entry that is already in the competition is
        /// edited in place (outside an import); any other entry starts a new image from its
        /// details. Then the levels of the competition's type, the author, the level, the image
        /// sequences and the awards are filled in.
        /// </summary>
        public void InitCompetition(CompetitionInfo CompInfo, CompImageItem CompImageItem)
        {
            // The MELRADEXEnter handle is closed in finally, so every way out of the method,
            // including a rethrown error, ends its trace.
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.InitCompetition", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Files prepared for an entry that was never saved are dropped first.
                if (ImageData != null)
                {
                    DiscardTempFiles();
                }
                // Both are kept for later use by LoadUserList, SetCompLevel, LoadImageSequences
                // and save.
                m_CompInfo = CompInfo;
                m_CompImageItem = CompImageItem;
                // Types flagged 16 hold prints (see CompTreeItem.CompRemark).
                m_ImageType = ((CompInfo.CompetitionType.Flags & 16) != 0) ? VPEnums.ImageTypes.Print : VPEnums.ImageTypes.Digital;

                // Only levels of this competition's type are listed. ToList runs the query once,
                // so the combo and SetCompLevel see the same snapshot.
                _CompLevels = ImageContext.CompetitionLevels.Where(cl => cl.CompTypeId == CompInfo.DBData.CompTypeId).OrderBy(cl => cl.LevelSequence)
                    .Select(cl => new CompLevelItem() { CompLevelId = cl.CompLevelId, LevelName = cl.LevelName, LevelSequence = cl.LevelSequence }).ToList();
                OnPropertyChanged2("CompLevels");
                // A type with no levels hides both the combo and its label.
                comboLevelsTag.Visibility = (_CompLevels.Count == 0) ? Visibility.Collapsed : Visibility.Visible;
                comboLevels.Visibility = comboLevelsTag.Visibility;

                // A stored entry is one whose CompetitionId and ImageId both match the item.
                var ExistingEntry = ImageContext.ImagesInCompetitions.Where(iic => (iic.CompetitionId == CompInfo.DBData.CompetitionId) && (iic.ImageId == CompImageItem.ImageId)).FirstOrDefault();
                // During an import even a matching entry goes through StartNewImage. Save then
                // finds the new entry detached with a stored duplicate and refuses it with the
                // "already in this competition" alert.
                if (!m_ForImport && (ExistingEntry != null))
                {
                    ImportMode = ImportModes.EditImage;
                    var ImgData = new ImageDisplayItem();
                    ImgData.ImageInCompetition = ExistingEntry;
                    // First expects the image row to exist and throws if it does not; the error is
                    // attached and rethrown to the caller.
                    ImgData.Image = ImageContext.Images.Where(i => (i.ImageId == ExistingEntry.ImageId)).First();
                    // May be null when no file row matches. A tracked file found here is not
                    // detached, so save leaves it alone and DiscardTempFiles never deletes it.
                    ImgData.ImageFile = ImageContext.ImageFiles.Where(imf => (imf.FileId == ExistingEntry.FileId)).FirstOrDefault();
                    // A FileId of Guid.Empty names the thumbnail path throughout this class; any
                    // other id names a full-size file.
                    ImgData.LocalImageExists = File.Exists(ICMGlobals.LocalImagePath(ExistingEntry.ImageId, ExistingEntry.FileId));
                    ImgData.LocalThumbExists = File.Exists(ICMGlobals.LocalImagePath(ExistingEntry.ImageId, Guid.Empty));
                    ImageData = ImgData;
                    // For a stored entry, the image's recorded type replaces the one derived from
                    // the competition.
                    m_ImageType = (VPEnums.ImageTypes)ImgData.Image.ImageType;
                    ThumbSource = null;
                    if (ImgData.LocalThumbExists)
                    {
                        // The thumbnail is shown only when it exists on disk; otherwise
                        // ThumbSource stays null.
                        ThumbSource = new SPIImaging(MELRADEXBaseSource.cMELRADEX).BitmapFromUri(new Uri(ICMGlobals.LocalImagePath(ExistingEntry.ImageId, Guid.Empty)));
                    }
                }
                else
                {
                    StartNewImage(CompImageItem.SourceImagePath);
                }
                // Both branches end here with ImageData set, so the competition's limits and score
                // can be applied to either.
                ImageData.MaxCharsInTitle = CompInfo.MaxCharsInTitle;
                // Lets the title boxes take the new limit.
                OnPropertyChanged2("ImageData");
                ImageData.ScoreDecimals = CompInfo.CompetitionType.ScoreDecimals;
                // The score box shows RealScore; save writes it back and derives the integer Score
                // from it.
                numScore.Value = ImageData.ImageInCompetition.RealScore;
                UpdateAwardText();

                // Selecting the author also sets the level and loads the image sequences.
                LoadUserList();
            }
            catch (Exception ex)
            {
                // Unlike the click handlers, the errors here are attached and rethrown, so the
                // caller of InitCompetition sees them.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Loads the members who may be authors: those of this club, of the clubs in its region and
        /// of the competition's guest clubs; active members only unless inactive ones are asked
        /// for. The image's author is then selected again, since the reload clears the selection.
        /// </summary>
        private void LoadUserList()
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.LoadUserList", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Before InitCompetition there is no competition, and Guid.Empty is passed as the
                // competition id.
                Guid CompId = (m_CompInfo == null) ? Guid.Empty : m_CompInfo.DBData.CompetitionId;
                var Members = ImageLibraryWindow.ClubMembers(ImageContext, CompId, IncludeInactiveMembers);

                // Clearing the list clears the selection, which would take the author off the image.
                comboAuthorList.SelectionChanged -= comboAuthorList_SelectionChanged;
                try
                {
                    // The handler stays detached for the whole refill; the inner finally
                    // reattaches it even if building the list throws.
                    _UserListItems.Clear();
                    foreach (var Member in Members)
                    {
                        _UserListItems.Add(new UserListItem() { UserId = Member.UserId, FirstName = Member.FirstName, LastName = Member.LastName, OrigClubId = Member.ClubId, OrgShortName = Member.ShortName });
                    }
                }
                finally
                {
                    comboAuthorList.SelectionChanged += comboAuthorList_SelectionChanged;
                }

                // Callers such as the UserListItems getter or IncludeInactiveMembers can run this
                // before any entry exists; then only the list is filled.
                if ((ImageData == null) || (m_CompInfo == null))
                {
                    return;
                }
                // The membership in the entry's own club is preferred.
                var Author = _UserListItems.Where(u => u.UserId == ImageData.Image.AuthorId).OrderBy(u => (u.OrigClubId == m_CompImageItem.OrigClubId) ? 0 : 1).FirstOrDefault();
                if (Author != null)
                {
                    // The refill left nothing selected, so this selection always fires
                    // comboAuthorList_SelectionChanged, which sets the club, level and sequences.
                    comboAuthorList.SelectedItem = Author;
                }
                else
                {
                    // An author missing from the list fires no selection event, so the level and
                    // sequences are set here directly. With AuthorId 0, SetCompLevel may clear the
                    // level.
                    SetCompLevel();
                    LoadImageSequences();
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Saves the image, its new file and thumbnail, and its entry in the competition, then
        /// renumbers the image sequences it left or joined and moves on to the next image.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnSave_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Moving the focus commits a title still being typed.
                btnSave.Focus();
                // Validation comes first; an alert returns before anything is written to the
                // entities.
                var Img = ImageData.Image;
                var Entry = ImageData.ImageInCompetition;
                // AuthorId is 0 whenever the author selection is cleared, so this catches an entry
                // with no author chosen.
                if ((Img.AuthorId <= 0))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please select the author of this image. ");
                    comboAuthorList.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(Img.Title))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please enter the title of this image. ");
                    return;
                }
                // A digital entry needs either a newly prepared file or a FileId already on the
                // entry. A print may be saved without any file.
                if ((m_ImageType == VPEnums.ImageTypes.Digital) && (ImageData.ImageFile == null) && (Entry.FileId == Guid.Empty))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("Please upload the image file for this entry. ");
                    return;
                }
                // A detached entry is new. If a stored row already pairs this competition and
                // image, saving would create a duplicate. Select(true).FirstOrDefault yields false
                // when there is no row.
                if ((ImageContext.Entry(Entry).State == EntityState.Detached) &&
                    ImageContext.ImagesInCompetitions.Where(iic => (iic.CompetitionId == Entry.CompetitionId) && (iic.ImageId == Img.ImageId)).Select(iic => true).FirstOrDefault())
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert(string.Format("Image Id={0}, '{1}', is already in this competition. ", Img.ImageId, Img.Title));
                    return;
                }

                Img.Title = Img.Title.Trim();
                // With no level selected, the entry keeps whatever level SetCompLevel or the
                // stored row gave it.
                if ((comboLevels.SelectedIndex >= 0))
                {
                    var Level = (CompLevelItem)comboLevels.SelectedItem;
                    Entry.CompLevelId = Level.CompLevelId;
                    Entry.CompLevelSequence = Level.LevelSequence;
                }
                // An empty score box counts as 0. Convert.ToInt32 rounds half to even, so 2.5
                // becomes 2 and 3.5 becomes 4.
                Entry.RealScore = (float)(numScore.Value ?? 0);
                Entry.Score = Convert.ToInt32(Entry.RealScore);
                // The old sequence id is captured before it is overwritten, so RenumberImageSeq
                // can tell whether the image left its sequence.
                int OrigSeq = Entry.SeqId;
                // With nothing selected SelectedValue is null, which is read as "not in a
                // sequence" (0).
                int NewSeq = (comboSeq.SelectedValue == null) ? 0 : (int)comboSeq.SelectedValue;
                // A new sequence takes a temporary (negative) id, like a new image.
                if ((NewSeq == int.MinValue))
                {
                    NewSeq = ICMGlobals.g_cICMDb.NextTempNum();
                }
                Entry.SeqId = NewSeq;
                // The position within a sequence is written only when the entry is in one; an
                // empty box means position 1.
                if ((NewSeq != 0))
                {
                    Entry.SeqImageNum = (short)(numNumWithinSeq.Value ?? 1);
                }

                // The thumbnail leaves its temporary name once the entry is kept. New local rows
                // are unmarked (DBDateZero), so the next sync uploads them.
                if (!string.IsNullOrEmpty(ImageData.TempThumbPath))
                {
                    // The move overwrites any older thumbnail for this image. The LocalImage row
                    // is added only if none exists yet, so a repeat save adds no duplicate.
                    File.Move(ImageData.TempThumbPath, ICMGlobals.LocalImagePath(Img.ImageId, Guid.Empty), true);
                    ImageData.TempThumbPath = "";
                    if (!ImageContext.LocalImages.Where(li => (li.ImageId == Img.ImageId) && (li.FileId == Guid.Empty)).Select(li => true).FirstOrDefault())
                    {
                        ImageContext.LocalImages.Add(new LocalImage() { ImageId = Img.ImageId, FileId = Guid.Empty, AlterDate = MELRADEXBase.DBDateZero });
                    }
                    ImageData.LocalThumbExists = true;
                }
                // Only a newly prepared, detached file is added; a tracked file loaded with a
                // stored entry is left unchanged.
                if ((ImageData.ImageFile != null) && (ImageContext.Entry(ImageData.ImageFile).State == EntityState.Detached))
                {
                    // The new file replaces the image's primary file.
                    foreach (var OldFile in ImageContext.ImageFiles.Where(imf => (imf.ImageId == Img.ImageId) && imf.IsPrimary).ToList())
                    {
                        OldFile.IsPrimary = false;
                    }
                    // The file row is tied to the image being saved, and the entry points to the
                    // new file.
                    ImageData.ImageFile.ImageId = Img.ImageId;
                    ImageContext.ImageFiles.Add(ImageData.ImageFile);
                    ImageContext.LocalImages.Add(new LocalImage() { ImageId = Img.ImageId, FileId = ImageData.ImageFile.FileId, AlterDate = MELRADEXBase.DBDateZero });
                    Entry.FileId = ImageData.ImageFile.FileId;
                    ImageData.LocalImageExists = true;
                }
                // New objects are added to the context; tracked ones are already known to it and
                // are only stamped before the save.
                if ((ImageContext.Entry(Img).State == EntityState.Detached))
                {
                    ImageContext.Images.Add(Img);
                }
                if ((ImageContext.Entry(Entry).State == EntityState.Detached))
                {
                    ImageContext.ImagesInCompetitions.Add(Entry);
                }
                Img.AlterDate = DateTime.UtcNow;
                Img.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                Entry.AlterDate = DateTime.UtcNow;
                Entry.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                // The image, entry, file and local rows go to the database in this single save.
                ICMGlobals.g_cICMDb.SaveChanges(ImageContext);

                // Renumbering comes after the save because it queries stored rows and runs SQL
                // against them.
                RenumberImageSeq(OrigSeq);
                ICMGlobals.g_RefreshImagesTab = true;

                // After a successful save the subscriber is told to move on, with neither cancel
                // nor skip set.
                if (NextImage != null)
                {
                    NextImage(this, false, false);
                }
            }
            catch (Exception ex)
            {
                // A failure is shown, and no NextImage is raised, so the same entry stays open.
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Turns the image a quarter turn clockwise. The turned image is prepared like an upload,
        /// as a new file and thumbnail that replace the current ones when the entry is saved.
        /// </summary>
        private void btnRotate_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnRotate_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // A file prepared but not yet saved takes precedence; otherwise the entry's stored
                // file is rotated.
                Guid FileId = (ImageData.ImageFile != null) ? ImageData.ImageFile.FileId : ImageData.ImageInCompetition.FileId;
                string SourcePath = ICMGlobals.LocalImagePath(ImageData.ImageInCompetition.ImageId, FileId);
                // Rotation needs a real file id and a copy of that file on this computer.
                if ((FileId == Guid.Empty) || !File.Exists(SourcePath))
                {
                    ICMGlobals.g_WPFThemes.DisplayAlert("There is no image file on this computer to rotate. ");
                    return;
                }
                var ImageLib = new SPIImaging(MELRADEXBaseSource.cMELRADEX);
                BitmapFrame Source;
                // OnLoad decodes the whole picture before the stream closes, so the file can be
                // deleted afterwards.
                using (FileStream FromStream = new System.IO.FileStream(SourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    BitmapDecoder TestDecoder = null;
                    Source = ImageLib.GetBitmapFrame(FromStream, BitmapCacheOption.OnLoad, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, ref TestDecoder);
                }
                // In WPF a positive RotateTransform angle turns clockwise. The source metadata is
                // carried over onto the turned frame.
                var Rotated = BitmapFrame.Create(new TransformedBitmap(Source, new RotateTransform(90)), null, Source.Metadata as BitmapMetadata, null);
                string RotatedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".jpg");
                using (FileStream ToStream = new System.IO.FileStream(RotatedPath, System.IO.FileMode.Create))
                {
                    ImageLib.SaveBitmapFrame(Rotated, ToStream);
                }
                // Discarding happens only after the turned copy is written. When the source was
                // itself an unsaved prepared file, this deletes it, and its pixels survive only in
                // the temp copy.
                DiscardTempFiles();
                // PrepImageSource copies the turned picture into the local store under a new
                // FileId with a new thumbnail, so the temp copy is deleted afterwards.
                PrepImageSource(RotatedPath);
                MELRADEXBase.DeleteFileIfExists(RotatedPath);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void SetCompLevel()
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.SetCompLevel", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Three rules, chosen by the competition type's flag bits, and checked in this
                // order. With bit 2 set, the entry keeps its level, else takes the item's, else
                // the first level. With bit 1 set instead, it always takes the first level.
                // Otherwise the level depends on the author.
                if (((m_CompInfo.CompetitionType.Flags & 2) != 0))
                {
                    if ((ImageData.ImageInCompetition.CompLevelId == Guid.Empty))
                    {
                        ImageData.ImageInCompetition.CompLevelId = m_CompImageItem.CompLevelId;
                    }
                    if ((ImageData.ImageInCompetition.CompLevelId == Guid.Empty))
                    {
                        ImageData.ImageInCompetition.CompLevelId = ((CompLevelItem)comboLevels.Items[0]).CompLevelId;
                    }
                }
                else if (((m_CompInfo.CompetitionType.Flags & 1) != 0))
                {
                    ImageData.ImageInCompetition.CompLevelId = ((CompLevelItem)comboLevels.Items[0]).CompLevelId;
                }
                else
                {
                    // With no author, the level is cleared and the method returns without touching
                    // the combo's selection.
                    if ((ImageData.Image.AuthorId <= 0))
                    {
                        ImageData.ImageInCompetition.CompLevelId = Guid.Empty;
                        return;
                    }
                    if ((ImageData.ImageInCompetition.CompLevelId == Guid.Empty))
                    {
                        // First choice is the level stored for this author under this competition
                        // type; FirstOrDefault gives Guid.Empty when there is none.
                        ImageData.ImageInCompetition.CompLevelId = ImageContext.UserCompetitionLevels.Where(ucl => (ucl.UserId == ImageData.Image.AuthorId) && (ucl.CompTypeId == m_CompInfo.CompetitionType.CompTypeId)).Select(ucl => ucl.CompLevelId).FirstOrDefault();
                    }
                    // An entry from another club with no stored level falls back to the level on
                    // the item.
                    if (((ImageData.ImageInCompetition.OrigClubId != ICMGlobals.g_ClubId) && (ImageData.ImageInCompetition.CompLevelId == Guid.Empty)))
                    {
                        ImageData.ImageInCompetition.CompLevelId = m_CompImageItem.CompLevelId;
                    }
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Selecting CompLevelId={0} for AuthorId={1}, CompTypeId={2}", ImageData.ImageInCompetition.CompLevelId, ImageData.Image.AuthorId, m_CompInfo.CompetitionType.CompTypeId));
                }
                // Finds the level's position in CompLevels. A level not in the list, including
                // Guid.Empty, leaves -1, which clears the combo's selection.
                int LevelIndex = -1;
                for (var i = 0; i <= (CompLevels.Count - 1); i++)
                {
                    if ((CompLevels[i].CompLevelId == ImageData.ImageInCompetition.CompLevelId))
                    {
                        LevelIndex = i;
                        break;
                    }
                }
                comboLevels.SelectedIndex = LevelIndex;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void LoadImageSequences()
        {
            // The trace name is built from the method's own name through reflection, unlike the
            // fixed strings in the other methods.
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name, MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Get the seqid and number of images of each sequence in the selected comp for this author.
                // The join with Images supplies the sequence titles.
                var ExistingImageSeqs = (from iic in ImageContext.ImagesInCompetitions
                                         join i in ImageContext.Images on iic.SeqId equals i.ImageId
                                         where ((iic.CompetitionId == m_CompInfo.DBData.CompetitionId) && (iic.SeqId != 0) && (i.AuthorId == ImageData.Image.AuthorId))
                                         orderby iic.SeqId
                                         select new
                                         {
                                             // Distinct merges the rows that the several entries
                                             // of one sequence produce, as long as their count and
                                             // title agree.
                                             iic.SeqId,
                                             iic.SeqNumImages,
                                             Title = ((iic.TitleOverride.Length > 0) ? iic.TitleOverride : i.Title)
                                         }).Distinct().ToList();

                // Add each sequence into _ImageSequences list along with the total number of images in each sequence

                _ImageSequences.Clear();
                // The fixed choices always occupy the first two positions;
                // comboSeq_SelectionChanged relies on index 0 meaning "no sequence".
                _ImageSequences.Add(new ImageSeqItem()
                {
                    DisplayName = @"[Not in an Image Sequence]",
                    SeqId = 0
                });

                _ImageSequences.Add(new ImageSeqItem()
                {
                    DisplayName = @"[Create a new Image Sequence]",
                    SeqId = int.MinValue
                });

                foreach (var ImageSeq in ExistingImageSeqs)
                {
                    string Title = ImageSeq.Title;
                    // Removes the "Sequence: " prefix that RenumberImageSeq puts on the parent
                    // images it creates, so only the image's own title is shown.
                    if (Title.StartsWith("Sequence: ")) Title = Title.Substring("Sequence: ".Length);
                    if (Strings.Len(Title) == 0)
                    {
                        // The title for the sequence image is blank. Get the title of the first numbered image in the sequence
                        Title = (from i in ImageContext.Images
                                 join s in ImageContext.ImageSeqs on i.ImageId equals s.SubImageId
                                 where ((s.ImageId == ImageSeq.SeqId) && (s.SeqImageNum == 1))
                                 select i.Title).FirstOrDefault();
                    }
                    // Strings.Len counts null as 0. A title longer than 10 characters is cut to
                    // its first 10 plus "...", so a 14-character title shows 10 characters and the
                    // dots.
                    if (Strings.Len(Title) > 10) Title = Title.Substring(0, 10) + "...";
                    _ImageSequences.Add(new ImageSeqItem()
                    {
                        DisplayName = string.Format("SeqId: {0}, {1:n0} Images - {2}", ImageSeq.SeqId, ImageSeq.SeqNumImages, Title),
                        SeqId = ImageSeq.SeqId,
                        SeqNumImages = ImageSeq.SeqNumImages
                    });
                }

                // Assigning null first makes the combo rebind to the refilled collection, even
                // though the reference is the same.
                comboSeq.ItemsSource = null;
                comboSeq.ItemsSource = _ImageSequences;
                // Preselects the item's SeqId. A value not in the list leaves nothing selected,
                // and save reads that as 0. Setting it also fires comboSeq_SelectionChanged.
                comboSeq.SelectedValue = m_CompImageItem.SeqId;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnCancel_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Files prepared but never saved are deleted before the subscriber is told the
                // import or edit was cancelled.
                DiscardTempFiles();
                if (NextImage != null)
                {
                    NextImage(this, true, false);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        // Renumber any image sequences affected by the current image, including the current image moving from
        // one sequence to another one, or if this one was originally in a new sequence (SeqId < 0): delete it
        // and delete the originating top image of a new sequence if no images remain in it.
        // This always refreshes CompLevelSequence, Place and RealScore, since those changed in the transfer process anyway.
        private void RenumberImageSeq(int OrigSeq)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.RenumberImageSeq", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Set at the start, so the images tab refreshes even when a later step throws.
                ICMGlobals.g_RefreshImagesTab = true;

                // If the image was in a sequence, give all images of the original sequence this image's author as author and owner.
                if (OrigSeq != 0)
                {
                    // The first statement updates the sequence's parent image; the second updates
                    // every image linked to it through ImageSeqs. Both run whenever the image
                    // started in a sequence, even if it stayed there.
                    ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageContext, "Update Images Set AuthorId={0}, OwnerId={0}, AlterDate=GetUTCDATE(), AlterUser={1} where ImageId={2} And AuthorId <> {0}", ImageData.Image.AuthorId, ICMGlobals.g_LocalOptions.LastAlterUserId, OrigSeq);
                    ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageContext, "Update i Set AuthorId={0}, OwnerId={0}, AlterDate=GetUTCDATE(), AlterUser={1} from Images as i inner join ImageSeqs as s on s.SubImageId = i.ImageId where s.ImageId={2} And i.AuthorId <> {0}", ImageData.Image.AuthorId, ICMGlobals.g_LocalOptions.LastAlterUserId, OrigSeq);
                }

                // First, if the image left its original sequence, remove it from that sequence
                if ((ImageData.ImageInCompetition.SeqId != OrigSeq) && (OrigSeq != 0))
                {
                    // An image leaving its sequence gets a fresh random Sequence value;
                    // Random.Next(max) returns a value from 0 to max - 1.
                    var RandomGen = new Random();
                    ImageData.ImageInCompetition.Sequence = RandomGen.Next(m_CompInfo.DBData.MaxRandomSeq); // Get new random sequence number

                    ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageContext, "Delete from ImageSeqs as s where s.ImageId={0} And s.SubImageId={1}", OrigSeq, ImageData.Image.ImageId);
                    // The remaining members are ordered by position, then by AlterDate, so ties
                    // keep a stable order before renumbering.
                    var SeqImages = ImageContext.ImageSeqs.Where(i => (i.ImageId == OrigSeq)).OrderBy(i => i.SeqImageNum).ThenBy(i => i.AlterDate).ToList();
                    short SeqImageNum;
                    // Close any gaps in sequence
                    SeqImageNum = 0;
                    // Closes the gap the removed image left: positions 1, 3, 4 become 1, 2, 3.
                    // Only the rows whose number changes get new stamps.
                    foreach (var SeqImage in SeqImages)
                    {
                        SeqImageNum++;
                        if ((SeqImage.SeqImageNum != SeqImageNum))
                        {
                            SeqImage.SeqImageNum = SeqImageNum;
                            SeqImage.AlterDate = DateTime.UtcNow;
                            SeqImage.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                        }
                    }

                    // A row for this image that still carries the old sequence id is reset to
                    // standalone values.
                    ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageContext, "Update iic Set SeqId=0, Sequence=Sequence-1, SeqNumImages=1, SeqImageNum=1 from ImagesInCompetition as iic where iic.SeqId={0} and iic.ImageId={1}", OrigSeq, ImageData.Image.ImageId);
                    // Entries of the old sequence are grouped by competition and renumbered from 1
                    // within each group; for example 1, 3 become 1, 2, and each row's count drops
                    // by one.
                    var IICSeqImages = ImageContext.ImagesInCompetitions.Where(iic => (iic.SeqId == OrigSeq)).OrderBy(iic => iic.CompetitionId).ThenBy(iic => iic.SeqImageNum).ToList();
                    // new Guid() equals Guid.Empty, so the first row always starts a new group.
                    Guid LastCompId = new Guid();
                    foreach (var SeqImage in IICSeqImages)
                    {
                        if ((SeqImage.CompetitionId != LastCompId))
                        {
                            SeqImageNum = 0;
                            LastCompId = SeqImage.CompetitionId;
                        }
                        SeqImageNum++;
                        SeqImage.SeqImageNum = SeqImageNum;
                        SeqImage.SeqNumImages = (short)(SeqImage.SeqNumImages - 1);
                    }
                    ICMGlobals.g_cICMDb.SaveChanges(ImageContext);

                    // Delete top image of sequence if no images remain (didn't have it previously, and there is no longer a record of it)
                    if (((ImageData.ImageInCompetition.SeqId != OrigSeq) && (OrigSeq < 0)))
                    {
                        if (!(from @i in ImageContext.ImageSeqs where (@i.ImageId == OrigSeq) select true).FirstOrDefault())
                        {
                            // remove the parent sequence image - it no longer has child images
                            ICMGlobals.g_cICMDb.ExecuteSqlCommand(ImageContext, "Delete from Images as i where i.ImageId={0}", OrigSeq);
                        }
                    }
                }

                // Now refresh the sequence of the control image
                if ((ImageData.ImageInCompetition.SeqId == 0))
                {
                    // if the image is not currently in a sequence, there is nothing more to do
                    return;
                }
                // Positions start at 1, so 0 or a negative value is raised to 1.
                if ((ImageData.ImageInCompetition.SeqImageNum < 1))
                {
                    ImageData.ImageInCompetition.SeqImageNum = 1;
                }

                // Get the sequence images, including this image's record if it is already in the sequence:
                // the insertion/changing of the ImageSeqs record for the child is done after we decide sequence order of the children.

                var SeqImages1 = ImageContext.ImageSeqs.Where(i => (i.ImageId == ImageData.ImageInCompetition.SeqId)).OrderBy(i => i.SeqImageNum).ThenBy(i => i.AlterDate).ToList();
                // The search runs over the loaded list, not the database, so a link row added
                // below is found in the same list.
                var ChildSeqImage = (from s in SeqImages1 where (s.SubImageId == ImageData.ImageInCompetition.ImageId) select s).FirstOrDefault();
                bool IsMoveDown = false;
                short OrigSeqNum = 0;
                // If the child was not previously in a sequence, add it to the current sequence
                if ((ChildSeqImage == null))
                {
                    // A new member cannot go past the end: with 3 members, a request for 7 is
                    // placed at 4.
                    if ((ImageData.ImageInCompetition.SeqImageNum > (SeqImages1.Count + 1)))
                    {
                        ImageData.ImageInCompetition.SeqImageNum = (short)(SeqImages1.Count + 1);
                    }
                    ChildSeqImage = new LorsaVik.Models.ImageSeq()
                    {
                        ImageSeqId = Guid.NewGuid(),
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        Flags = 0,
                        ImageId = ImageData.ImageInCompetition.SeqId,
                        SeqImageNum = ImageData.ImageInCompetition.SeqImageNum,
                        SubImageId = ImageData.ImageInCompetition.ImageId
                    };
                    ImageContext.ImageSeqs.Add(ChildSeqImage);
                    SeqImages1.Add(ChildSeqImage);
                    IsMoveDown = false;
                    // 32767 acts as an old position past the end, so the "move up" pass below
                    // shifts every member at or after the new position. Inserting at 2 into 1, 2,
                    // 3 moves the old 2 and 3 to 3 and 4.
                    OrigSeqNum = 32767;
                }
                // If the child was in a sequence, adjust the desired sequence position as needed.
                // If the new sequence position is higher than the number of images in the sequence, the last positionin the image is presumed.
                else
                {
                    OrigSeqNum = ChildSeqImage.SeqImageNum;
                    // The list already includes this image, so the highest valid position is the
                    // count itself.
                    if ((ImageData.ImageInCompetition.SeqImageNum > SeqImages1.Count))
                    {
                        ImageData.ImageInCompetition.SeqImageNum = (short)SeqImages1.Count;
                    }
                    if ((ImageData.ImageInCompetition.SeqImageNum != OrigSeqNum))
                    {
                        // A larger number means the image moves later in the sequence. An
                        // unchanged number leaves the flag false with an empty shift range below.
                        IsMoveDown = (ImageData.ImageInCompetition.SeqImageNum > OrigSeqNum);
                        ChildSeqImage.SeqImageNum = ImageData.ImageInCompetition.SeqImageNum;
                        ChildSeqImage.AlterDate = DateTime.UtcNow;
                        ChildSeqImage.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                    }
                }

                // To move down, move all older numbers between original and original+moveby down by 1.
                if (IsMoveDown)
                {
                    // Moving from 2 to 4 in 1 to 5: the others at 3 and 4 drop to 2 and 3, the
                    // image takes 4, and 1 and 5 are untouched.
                    foreach (var SeqImage in SeqImages1)
                    {
                        if (((SeqImage != ChildSeqImage) && (SeqImage.SeqImageNum >= OrigSeqNum) && (SeqImage.SeqImageNum < (ChildSeqImage.SeqImageNum + 1))))
                        {
                            SeqImage.SeqImageNum = (short)(SeqImage.SeqImageNum - 1);
                            SeqImage.AlterDate = DateTime.UtcNow;
                            SeqImage.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                        }
                    }
                }
                // To move up, move newer numbers between original and moved by up by 1 
                else
                {
                    // Moving from 4 to 2: the others at 2 and 3 rise to 3 and 4. For a new member,
                    // every one at or after its position shifts up.
                    foreach (var SeqImage in SeqImages1)
                    {
                        if (((SeqImage != ChildSeqImage) && (SeqImage.SeqImageNum >= ChildSeqImage.SeqImageNum) && (SeqImage.SeqImageNum < OrigSeqNum)))
                        {
                            SeqImage.SeqImageNum = (short)(SeqImage.SeqImageNum + 1);
                            SeqImage.AlterDate = DateTime.UtcNow;
                            SeqImage.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
                        }
                    }
                }
                // Re-sorted so the list's count and order match the new numbers.
                SeqImages1 = SeqImages1.OrderBy(s => s.SeqImageNum).ToList();

                // A sequence is itself an Images row whose ImageId is the SeqId.
                var SeqParent = ImageContext.Images.Where(i => (i.ImageId == ImageData.ImageInCompetition.SeqId)).FirstOrDefault();
                // If parent image record does not exist, make one.
                if (SeqParent == null)
                {
                    // A missing parent is built from the current image: it takes the same author,
                    // owner, type and wildlife flag, IsSequence set, and a "Sequence: " title.
                    SeqParent = new LorsaVik.Models.Image()
                    {
                        ImageId = ImageData.ImageInCompetition.SeqId,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        AspectRatio = 0.0f,
                        AuthorId = ImageData.Image.AuthorId,
                        AuthorImageId = ImageData.Image.AuthorImageId,
                        CatalogedDate = DateTime.UtcNow,
                        Flags = 32,
                        ImageCreationDate = MELRADEXBase.DBDateZero,
                        ImageHash = "",
                        ImageType = (short)m_ImageType,
                        IsSequence = true,
                        MetadataSummary = "",
                        NumInSequence = (short)SeqImages1.Count,
                        OwnerId = ImageData.Image.AuthorId,
                        OwnerImageId = ImageData.Image.AuthorImageId,
                        PrimaryFileId = Guid.Empty,
                        SeqImageId = 0,
                        ThumbFileDate = MELRADEXBase.DBDateZero,
                        ThumbSizeK = 0,
                        ThumbWidth = 0,
                        ThumbHeight = 0,
                        Title = "Sequence: " + ImageData.Image.Title,
                        UsedAsDigital = (m_ImageType == VPEnums.ImageTypes.Digital),
                        UsedAsPrint = (m_ImageType == VPEnums.ImageTypes.Print),
                        Wildlife = ImageData.Image.Wildlife
                    };
                    ImageContext.Images.Add(SeqParent);
                }

                SeqParent.NumInSequence = (short)SeqImages1.Count;
                // Saved before the join below so that a new link row and parent are in the
                // database when it is queried.
                ICMGlobals.g_cICMDb.SaveChanges(ImageContext);

                // Sync sequence number and counter, recorded in ImagesInCompetition
                var SeqNums = (from iic in ImageContext.ImagesInCompetitions
                               join s in ImageContext.ImageSeqs on new { I1 = iic.ImageId, I2 = iic.SeqId } equals new { I1 = s.SubImageId, I2 = s.ImageId }
                               where (iic.SeqId == ImageData.ImageInCompetition.SeqId)
                               orderby s.SeqImageNum
                               select new
                               {
                                   iic,
                                   SeqNum = s.SeqImageNum
                               }).ToList();
                ImageData.ImageInCompetition.SeqNumImages = (short)SeqImages1.Count;
                if ((SeqNums.Count > 0))
                {
                    // The edited entry takes the Sequence value of the lowest-numbered member, so
                    // every member shares one running slot.
                    ImageData.ImageInCompetition.Sequence = SeqNums[0].iic.Sequence;
                }
                int SeqSeqNumber = 0;
                foreach (var SeqNum in SeqNums)
                {
                    // The first row's Sequence becomes the shared value for the rest of the loop.
                    if (SeqSeqNumber == 0) SeqSeqNumber = SeqNum.iic.Sequence;
                    // Any row that differs in any of these fields is brought into line with the
                    // first row and its link position, and so with that row's level, place and
                    // score.
                    if ((SeqNum.iic.Sequence != SeqSeqNumber) || (SeqNum.iic.SeqImageNum != SeqNum.SeqNum) ||
                        (SeqNum.iic.SeqNumImages != SeqImages1.Count) || (SeqNum.iic.CompLevelSequence != SeqNums[0].iic.CompLevelSequence) ||
                        (SeqNum.iic.Place != SeqNums[0].iic.Place) || (SeqNum.iic.RealScore != SeqNums[0].iic.RealScore))
                    {
                        SeqNum.iic.Sequence = SeqSeqNumber;
                        SeqNum.iic.SeqImageNum = (short)SeqNum.SeqNum;
                        SeqNum.iic.SeqNumImages = (short)SeqImages1.Count;
                        SeqNum.iic.CompLevelSequence = SeqNums[0].iic.CompLevelSequence;
                        SeqNum.iic.Place = SeqNums[0].iic.Place;
                        SeqNum.iic.RealScore = SeqNums[0].iic.RealScore;
                    }
                }
                ICMGlobals.g_cICMDb.SaveChanges(ImageContext);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }


        private void btnUploadImage_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnUploadImage_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // The previous pending file is discarded before the dialog opens, so it is gone
                // even if the dialog is then cancelled.
                DiscardTempFiles();

                var ofd = new OpenFileDialog();
                ofd.CheckFileExists = true;
                ofd.CheckPathExists = true;
                ofd.DefaultExt = "";
                // The first filter lists JPEG extensions; the second allows any file, and
                // PrepImageSource reports the ones it cannot decode.
                ofd.Filter = "Images (*.jpg;*.jpe;*.jpeg)|*.jpg;*.jpe;*.jpeg|All files (*.*)|*.*";
                ofd.FilterIndex = 0;
                ofd.Multiselect = false;
                ofd.ReadOnlyChecked = true;
                ofd.Title = "Select the image to associate with this competition entry";
                ofd.ValidateNames = true;

                if ((ofd.ShowDialog(Window.GetWindow(this)) == false))
                {
                    return;
                }
                // The chosen file becomes the new pending file and thumbnail, shown at once and
                // kept only if the entry is saved.
                PrepImageSource(ofd.FileName);
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void StartNewImage(String SourcePath)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.StartNewImage", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Without a path and without an existing ImageId, the entry is taken as a print.
                // Otherwise m_ImageType keeps the type InitCompetition set from the competition
                // for this entry, so a print added before does not carry over.
                if (string.IsNullOrEmpty(SourcePath) && (m_CompImageItem.ImageId == 0))
                {
                    // Guess wildly. I'll say that if a given source path is given, it's a digital. If it's
                    // not given and we're doing add or edit (image id=0), that it's a print
                    m_ImageType = VPEnums.ImageTypes.Print;
                }

                // A fresh holder replaces any earlier entry; nothing of the previous ImageData
                // carries over.
                ImageData = new ImageDisplayItem();
                if ((ImportMode == ImportModes.ImageLibrary))
                {
                    // The library record is reused as is, keeping its ImageId, title and author.
                    ImageData.Image = ImportImageRecord;
                }
                else
                {
                    // A new image is built from the item's fields. Its ImageId of 0 is replaced by
                    // a temporary number further down.
                    ImageData.Image = new LorsaVik.Models.Image()
                    {
                        ImageId = 0,
                        AlterDate = DateTime.UtcNow,
                        AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                        AspectRatio = 0.0f,
                        AuthorId = m_CompImageItem.AuthorId,
                        AuthorImageId = m_CompImageItem.AuthorImageId,
                        CatalogedDate = DateTime.UtcNow,
                        Flags = 32,
                        ImageCreationDate = MELRADEXBase.DBDateZero,
                        ImageHash = "",
                        ImageType = (short)m_ImageType,
                        IsSequence = false,
                        MetadataSummary = "",
                        NumInSequence = 0,
                        OwnerId = m_CompImageItem.AuthorId,
                        OwnerImageId = m_CompImageItem.AuthorImageId,
                        PrimaryFileId = Guid.Empty,
                        SeqImageId = 0,
                        ThumbFileDate = MELRADEXBase.DBDateZero,
                        ThumbSizeK = 0,
                        ThumbWidth = 0,
                        ThumbHeight = 0,
                        Title = m_CompImageItem.Title,
                        UsedAsDigital = (m_ImageType == VPEnums.ImageTypes.Digital),
                        UsedAsPrint = (m_ImageType == VPEnums.ImageTypes.Print),
                        Wildlife = m_CompImageItem.IsWildlife
                    };
                }
                // A new entry starts with no level, no file, no sequence and Place 200, which is
                // below the 220 at which AwardText shows Disqualified.
                ImageData.ImageInCompetition = new LorsaVik.Models.ImagesInCompetition()
                {
                    CompetitionId = m_CompInfo.DBData.CompetitionId,
                    AllowSubmitToParentClub = true,
                    AlterDate = DateTime.UtcNow,
                    AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                    CompLevelId = Guid.Empty,
                    CompLevelSequence = 0,
                    ComputedRank = 0.0f,
                    FileId = Guid.Empty,
                    Flags = 0,
                    ImageId = ImageData.Image.ImageId,
                    OrigClubId = ICMGlobals.g_ClubId,
                    Place = 200,
                    Rank = 0,
                    RealScore = 0.0f,
                    Score = 0,
                    SeqId = 0,
                    SeqImageNum = 0,
                    SeqNumImages = 0,
                    Sequence = 0,
                    ShowInterval = 0,
                    ShowTransition = 0,
                    ShowTransTime = 0,
                    TitleOverride = m_CompImageItem.TitleOverride,
                    VoteValue = 0.0f,
                    VoteCount = 0
                };
                // A level on the item is applied up front, with its LevelSequence; SetCompLevel
                // may still change it once an author is chosen.
                if (((m_CompImageItem != null) && (m_CompImageItem.CompLevelId != Guid.Empty)))
                {
                    var v = ImageData.ImageInCompetition;
                    v.CompLevelId = m_CompImageItem.CompLevelId;
                    v.CompLevelSequence = m_CompImageItem.LevelSequence;
                }

                // Assign a random sequence
                var RandomGen = new Random();
                // Random.Next(MaxRandomSeq) gives a value from 0 up to MaxRandomSeq minus 1.
                ImageData.ImageInCompetition.Sequence = RandomGen.Next(m_CompInfo.DBData.MaxRandomSeq);

                // Give a new image a temporary ImageId. For a library image with a primary file, use its largest
                // local image file if there is one, otherwise its primary file.
                if ((ImportMode != ImportModes.ImageLibrary))
                {
                    // Every mode except ImageLibrary gives the new image a temporary ImageId here.
                    ImageData.Image.ImageId = ICMGlobals.g_cICMDb.NextTempNum();
                }
                else if ((ImageData.Image.PrimaryFileId != Guid.Empty))
                {
                    // Picks the largest local full-size file (by ImageSizeK) that this computer
                    // holds for the library image; FirstOrDefault gives Guid.Empty when there is
                    // none.
                    var ExistingImageFile = ImageContext.LocalImages.Join(ImageContext.ImageFiles, li => li.FileId, imf => imf.FileId,
                        (li, imf) => new {li, imf}).Where(x => ((x.li.FileId != Guid.Empty) && (x.li.ImageId == ImageData.Image.ImageId))).OrderByDescending(x => x.imf.ImageSizeK).Select(x => x.imf.FileId).FirstOrDefault();
                    
                    // If no LocalImage record with a file exists, use the image's primary file
                    if ((ExistingImageFile == Guid.Empty))
                    {
                        ImageData.ImageInCompetition.FileId = ImageData.Image.PrimaryFileId;
                    }
                    else
                    {
                        ImageData.ImageInCompetition.FileId = ExistingImageFile;
                        ImageData.LocalImageExists = true;
                    }

                    // If the ImageHash has not been computed, assume that the local image thumbnail is not good (doesn't exist, or may not match the data sent to ICM server)
                    if ((string.IsNullOrEmpty(ImageData.Image.ImageHash)))
                    {
                        ImageData.LocalThumbExists = false;
                    }
                    else
                    {
                        ImageData.LocalThumbExists = ImageContext.LocalImages.Where(li => li.ImageId == ImageData.Image.ImageId && li.FileId == Guid.Empty).Select(li => true).FirstOrDefault();
                    }
                }

                // The entry's ImageId was taken at creation, before the temporary id was assigned,
                // so it is copied again here.
                ImageData.ImageInCompetition.ImageId = ImageData.Image.ImageId;

                ThumbSource = null;
                switch (ImportMode)
                {
                    // A catalog print has no picture, so no file is prepared and no thumbnail is
                    // shown.
                    case ImportModes.CatalogPrint:
                        {
                            ImageData.SourceImage = null;
                            ThumbSource = null;
                            break;
                        }
                    case ImportModes.ImageLibrary:
                        {
                            // A library image shows its stored thumbnail only when one is known to
                            // be good locally.
                            if ((ImageData.LocalThumbExists))
                            {
                                var ImageLib = new SPIImaging(MELRADEXBaseSource.cMELRADEX);
                                var ImgLocation = ICMGlobals.LocalImagePath(ImageData.ImageInCompetition.ImageId, Guid.Empty, "");
                                ThumbSource = ImageLib.BitmapFromUri(new Uri(ImgLocation));
                            }
                            else
                            {
                                ThumbSource = null;
                            }
                            break;
                        }

                    default:
                        {
                            // NewImageFile and EditImage both prepare a file and thumbnail from
                            // the given path.
                            PrepImageSource(SourcePath);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void PrepImageSource(String SourcePath)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.PrepImageSource", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                var ImageLib = new SPIImaging(MELRADEXBaseSource.cMELRADEX);
                // Cleared first, so a failed decode leaves SourceImage null and the method stops
                // there.
                ImageData.SourceImage = null;
                try
                {
                    using (FileStream FromStream = new System.IO.FileStream(SourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                    {
                        BitmapDecoder TestDecoder = null;
                        ImageData.SourceImage = ImageLib.GetBitmapFrame(FromStream, BitmapCacheOption.OnLoad, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, ref TestDecoder);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened or decoded is reported in an alert, not thrown,
                    // and nothing is prepared from it.
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                    ICMGlobals.g_WPFThemes.DisplayAlert(string.Format("Your image file \"{0}\" does not appear to contain a valid image or the system was unable to read your file. ", SourcePath) + " Error message=" + MELRADEXException.MELRADEX_ExceptionMessage(ex));
                    ImageData.SourceImage = null;
                }
                if ((ImageData.SourceImage == null))
                {
                    return;
                }
                // The thumbnail is scaled to fit 150 by 150, converted to sRGB and frozen, which
                // makes it read-only and usable across threads.
                var ThumbImage = ImageLib.ResizeImage(ImageData.SourceImage, 150, 150, true);
                ThumbImage = ImageLib.ConvertToProfile(ThumbImage, SPIImaging.sRGBColorContext, true);
                ThumbImage.Freeze();

                // Create the image file source for the full-size image
                ImageData.ImageFile = new LorsaVik.Models.ImageFile()
                {
                    FileId = Guid.NewGuid(),
                    AlterDate = DateTime.UtcNow,
                    AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId,
                    FileDate = MELRADEXBase.DBDateZero,
                    FileExists = true,
                    FileSuffix = "",
                    Flags = 1,
                    ImageId = ImageData.Image.ImageId,
                    ImageSizeK = 0,
                    ImageSizeType = 3,
                    IsActive = true,
                    IsPrimary = true,
                    OwnerId = ImageData.Image.OwnerId,
                    PixelFormat = 0,
                    PixelHeight = ImageData.SourceImage.PixelHeight,
                    PixelWidth = ImageData.SourceImage.PixelWidth,
                    PurgeDate = MELRADEXBase.DBDateZero
                };
                // FileDate is set to the current time in place of the zero date; the file write
                // times and ThumbFileDate are all set from it.
                ImageData.ImageFile.FileDate = DateTime.UtcNow;
                ImageData.Image.PrimaryFileId = ImageData.ImageFile.FileId;
                // The cast to double avoids integer division: 6000 by 4000 gives 1.5, not 1.
                ImageData.Image.AspectRatio = (float)((double)ImageData.SourceImage.PixelWidth / ImageData.SourceImage.PixelHeight);

                // Get the image creation date and meta data summary
                var ImgMetaData = (BitmapMetadata)ImageData.SourceImage.Metadata;
                // The creation date defaults to DBDateZero, and an earlier date read from the
                // metadata is raised to it. A null result stays null.
                DateTime? ImgCreationDate = MELRADEXBase.DBDateZero;
                ImageLib.ImageCreationDate(ImgMetaData, ref ImgCreationDate);
                if (((ImgCreationDate != null) && (ImgCreationDate < MELRADEXBase.DBDateZero)))
                {
                    ImgCreationDate = MELRADEXBase.DBDateZero;
                }
                ImageData.Image.ImageCreationDate = ImgCreationDate;
                ImageData.Image.MetadataSummary = VPEnums.ValidatePlainText(ImageLib.DisplayImageProperties(ImageData.SourceImage, SPIImaging.PropertiesToDisplay.DateTaken | SPIImaging.PropertiesToDisplay.Copyright | SPIImaging.PropertiesToDisplay.Wildlife));

                // Create the temporary thumbnail image in the local output path
                ICMGlobals.CreateOutputPath(ImageData.ImageInCompetition.ImageId);
                // The thumbnail is written under a "-Temp" name; save moves it to the final name,
                // and DiscardTempFiles deletes it.
                ImageData.TempThumbPath = ICMGlobals.LocalImagePath(ImageData.ImageInCompetition.ImageId, Guid.Empty, "-Temp");
                using (FileStream ToStream = new System.IO.FileStream(ImageData.TempThumbPath, System.IO.FileMode.Create))
                {
                    ImageLib.SaveBitmapFrame(ThumbImage, ToStream);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Saved thumbnail to " + ImageData.TempThumbPath);
                }

                // Preserve the last write date, and use it for the thumbnail as the official 'loaded date'
                File.SetLastWriteTimeUtc(ImageData.TempThumbPath, ImageData.ImageFile.FileDate);
                ThumbSource = ImageLib.BitmapFromUri(new Uri(ImageData.TempThumbPath));

                // Save the full-size image
                var FullImageLocation = ICMGlobals.LocalImagePath(ImageData.ImageInCompetition.ImageId, ImageData.ImageFile.FileId);
                using (FileStream ToStream = new System.IO.FileStream(FullImageLocation, System.IO.FileMode.Create))
                {
                    ImageLib.SaveBitmapFrame(ImageData.SourceImage, ToStream);
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Saved full size image to " + FullImageLocation);
                }
                File.SetLastWriteTimeUtc(FullImageLocation, ImageData.ImageFile.FileDate);
                var FullImageFileInfo = new FileInfo(FullImageLocation);
                // Sizes are in kilobytes rounded up: 1024 bytes give 1, 1025 give 2, and 0 gives
                // 0.
                ImageData.ImageFile.ImageSizeK = (int)((FullImageFileInfo.Length + 1023L) / 1024L);

                // Preserve the last write date, and use it for the thumbnail as the official 'loaded date'
                ImageData.Image.ThumbFileDate = ImageData.ImageFile.FileDate;
                var ThumbImageInfo = new FileInfo(ImageData.TempThumbPath);
                ImageData.Image.ThumbSizeK = (int)((ThumbImageInfo.Length + 1023L) / 1024L);
                ImageData.Image.ThumbWidth = (short)ThumbImage.PixelWidth;
                ImageData.Image.ThumbHeight = (short)ThumbImage.PixelHeight;

                // Compute the image hash for the thumbnail file on disk (which is always a full .Net image) since
                // web apps and mobile apps compute it from a .Net image
                BitmapFrame SavedThumb = null;
                using (FileStream FromStream = new System.IO.FileStream(ImageData.TempThumbPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    BitmapDecoder TestDecoder = null;
                    // The hash is taken from the thumbnail as decoded back from disk, so it
                    // matches the saved bytes rather than the in-memory frame.
                    SavedThumb = ImageLib.GetBitmapFrame(FromStream, BitmapCacheOption.OnLoad, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, ref TestDecoder, false);
                }
                ImageData.Image.ImageHash = ICMGlobals.ComputeImageHash(SavedThumb, ImageLib);
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("{0} has been prepared for processing. ", SourcePath));
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void comboAuthorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.comboAuthorList_SelectionChanged", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // A cleared selection sets the author to 0, which save rejects; the entry's
                // OrigClubId is left unchanged.
                if ((comboAuthorList.SelectedIndex < 0))
                {
                    ImageData.Image.AuthorId = 0;
                }
                else
                {
                    ImageData.Image.AuthorId = ((UserListItem)comboAuthorList.SelectedItem).UserId;
                    ImageData.ImageInCompetition.OrigClubId = ((UserListItem)comboAuthorList.SelectedItem).OrigClubId;
                }
                // The owner always follows the author, on the image and on a pending file alike.
                ImageData.Image.OwnerId = ImageData.Image.AuthorId;
                if ((ImageData.ImageFile != null))
                {
                    ImageData.ImageFile.OwnerId = ImageData.Image.OwnerId;
                }
                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Selected AuthorId={0}, OrigClubId={1}", ImageData.Image.AuthorId, ImageData.ImageInCompetition.OrigClubId));
                }
                // The level and the sequence list both depend on the author, so both are redone on
                // every change.
                SetCompLevel();
                LoadImageSequences();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void btnAwards_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnAwards_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Counts the entries in the competition whose SeqImageNum is 0 or 1, so standalone
                // images count once each and a sequence counts once through its first image.
                int ImagesInClub = (from iic in ImageContext.ImagesInCompetitions
                                    where ((iic.CompetitionId == m_CompInfo.DBData.CompetitionId) && (iic.SeqImageNum <= 1))
                                    select iic.ImageId).Count();
                // The dialog is modal and owned by the main window; the award text is rebuilt from
                // the database after it closes.
                var AwardDlg = new AwardSelectWindow(new ImageInfo(m_CompInfo, null, ImageData.ImageInCompetition, ImageData.Image, ImageData.LocalImageExists, ImageData.LocalThumbExists, ImageContext, ImageInfo.ImageInfoTypes.Image, ImagesInClub))
                {
                    Owner = Application.Current.MainWindow
                };
                AwardDlg.ShowDialog();
                UpdateAwardText();
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void UpdateAwardText()
        {
            // The award short names for this image in this competition, in AwardNumeric order, are
            // joined with CRLF; two awards give "A\r\nB" and none gives "". Setting AwardText
            // raises its change notice.
            var AwardsGranted = (from ag in ImageContext.AwardsGranteds
                                 where ((ag.CompetitionId == m_CompInfo.DBData.CompetitionId) && (ag.ImageId == ImageData.Image.ImageId))
                                 orderby ag.AwardNumeric
                                 select ag.AwardShortName).ToList();
            var StrB = new StringBuilder(512);
            foreach (var AgShortName in AwardsGranted)
            {
                if ((StrB.Length > 0)) StrB.Append("\r\n");
                StrB.Append(AgShortName);
            }
            AwardText = StrB.ToString();
        }

        /// <summary>
        /// Requires ImageData to be set, since it dereferences it. Only unsaved, detached work is
        /// removed; a tracked file loaded with a stored entry is never deleted.
        /// </summary>
        private void DiscardTempFiles()
        {
            // Clear the source- pointers to any bitmap sources being used for the file in memory
            ThumbSource = null;

            // Delete the full-size image if it was cancelled before committing it.
            if ((ImageData.ImageFile != null))
            {
                // Once save has added the file it is no longer detached, so its copy on disk is
                // kept.
                if ((ImageContext.Entry(ImageData.ImageFile).State == EntityState.Detached))
                {
                    var ImageLoc = ICMGlobals.LocalImagePath(ImageData.ImageInCompetition.ImageId, ImageData.ImageFile.FileId);
                    if (File.Exists(ImageLoc))
                    {
                        MELRADEXBase.DeleteFileIfExists(ImageLoc);
                    }
                    ImageData.ImageFile = null;
                }
            }
            // It hasn't been committed yet, discard the file
            if ((!string.IsNullOrEmpty(ImageData.TempThumbPath)))
            {
                if (File.Exists(ImageData.TempThumbPath))
                {
                    MELRADEXBase.DeleteFileIfExists(ImageData.TempThumbPath);
                }
                ImageData.TempThumbPath = "";
            }
            if ((ImageData.SourceImage != null))
            {
                ImageData.SourceImage = null;
            }
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.btnSkip_Click", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // The pending files are dropped and the subscriber is told to skip this image
                // without saving it.
                DiscardTempFiles();

                if (NextImage != null)
                {
                    NextImage(this, false, true);
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        private void comboSeq_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var SPIProc = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("ImageEditControl.comboSeq_SelectionChanged", MELRADEXBase.EnterExitTraceLevels.Small);
            try
            {
                // Index 0 is "not in a sequence", so the position box is enabled only for "create
                // new" and for stored sequences.
                numNumWithinSeq.IsEnabled = (comboSeq.SelectedIndex > 0);
                if ((comboSeq.SelectedIndex > 0))
                {
                    var CurrSeq = (ImageSeqItem)comboSeq.SelectedItem;
                    // With no position yet, the image goes after the last member: a sequence of 3
                    // gives 4, and "create new" (count 0) gives 1. An existing position is kept.
                    if ((ImageData.ImageInCompetition.SeqImageNum <= 0))
                    {
                        ImageData.ImageInCompetition.SeqImageNum = (short)(CurrSeq.SeqNumImages + 1);
                    }
                    numNumWithinSeq.Value = ImageData.ImageInCompetition.SeqImageNum;
                }
            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(SPIProc);
            }
        }

        /// <summary>
        /// Guards against attaching the handlers twice. LoadUserList detaches and reattaches the
        /// author handler and relies on it being attached exactly once.
        /// </summary>
        private bool EventsSubscribed = false;
        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;
            EventsSubscribed = true;
            Loaded += ImageEditControl_Loaded;
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
            btnUploadImage.Click += btnUploadImage_Click;
            btnRotate.Click += btnRotate_Click;
            comboAuthorList.SelectionChanged += comboAuthorList_SelectionChanged;
            btnAwards.Click += btnAwards_Click;
            btnSkip.Click += btnSkip_Click;
            comboSeq.SelectionChanged += comboSeq_SelectionChanged;
        }
    }
}

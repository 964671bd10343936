using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using LorsaVik.Models;
using VPEnumsLib;

namespace ICM
{
    /// <summary>
    /// One entry of a show or judging subgroup: an image of the competition, the subgroup's title
    /// slide, or the blank trailer that ends the show. Title and trailer entries have no DBImage and
    /// a blank ImageInCompetition that belongs to no context, so the sort keys read on every entry
    /// stay valid. Each notifying setter raises PropertyChanged only when the value differs.
    /// </summary>
    public class ImageInfo : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The order matters: the sorts order by type first, so titles come before the images and
        /// trailers after them.
        /// </summary>
        public enum ImageInfoTypes
        {
            Title,
            Image,
            BlankTrailer
        }

        /// <summary>
        /// MinAwardNumeric of an image without an award, so it sorts after every award.
        /// </summary>
        private const int NoAwardNumeric = int.MaxValue;

        public ImageInfo(CompetitionInfo CompetitionInfo, ImageSubgroup ImageSubgroup, ImagesInCompetition ImageInCompetition, LorsaVik.Models.Image DBImage,
            bool LocalImageExists, bool LocalThumbExists, ICMContext EntitiesContext, ImageInfoTypes ImageInfoType, int ImagesInCompCount)
        {
            this.CompetitionInfo = CompetitionInfo;
            this.ImageSubgroup = ImageSubgroup;
            this.ImageInCompetition = ImageInCompetition;
            this.DBImage = DBImage;
            this.LocalImageExists = LocalImageExists;
            this.LocalThumbExists = LocalThumbExists;
            this.EntitiesContext = EntitiesContext;
            this.ImageInfoType = ImageInfoType;
            this.ImagesInCompCount = ImagesInCompCount;
        }

        #region Properties

        public ImageInfoTypes ImageInfoType { get; }

        public CompetitionInfo CompetitionInfo { get; }

        /// <summary>
        /// Null for an image shown on its own, outside a show or judging (as the image editor does).
        /// </summary>
        public ImageSubgroup ImageSubgroup { get; }

        public ImagesInCompetition ImageInCompetition { get; }

        public LorsaVik.Models.Image DBImage { get; }

        public bool LocalImageExists { get; }

        public bool LocalThumbExists { get; }

        /// <summary>
        /// The context the entities of this entry were read from; changes are saved through it.
        /// </summary>
        public ICMContext EntitiesContext { get; }

        /// <summary>
        /// The number of entries in the competition, the base for percentage award limits.
        /// </summary>
        public int ImagesInCompCount { get; }

        /// <summary>
        /// Position in the subgroup's load order, renumbered when sequences are put back in place.
        /// </summary>
        public int ImageIndex { get; set; }

        /// <summary>
        /// The thumbnail that shows this entry; the first thumbnail to read the entry links itself.
        /// </summary>
        public Thumbnail ThumbnailControl { get; set; }

        private int _ImageDisplayNum;
        /// <summary>
        /// The number shown for the entry ("3 of 12"); 0 for entries that are not counted.
        /// </summary>
        public int ImageDisplayNum
        {
            get { return _ImageDisplayNum; }
            set
            {
                if (value != _ImageDisplayNum)
                {
                    _ImageDisplayNum = value;
                    OnPropertyChanged(nameof(ImageDisplayNum));
                }
            }
        }

        private string _Title = "";
        /// <summary>
        /// For an image the title override of this competition, else the image's own title. For a
        /// title slide the text set by its subgroup.
        /// </summary>
        public string Title
        {
            get
            {
                if (ImageInfoType != ImageInfoTypes.Image)
                {
                    return _Title;
                }
                if (!string.IsNullOrEmpty(ImageInCompetition.TitleOverride))
                {
                    return ImageInCompetition.TitleOverride;
                }
                return DBImage.Title ?? "";
            }
            internal set
            {
                if (value != _Title)
                {
                    _Title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        private UserInfo Author
        {
            get
            {
                UserInfo Info = null;
                if (DBImage != null)
                {
                    ICMGlobals.g_UserDictionary.TryGetValue(DBImage.AuthorId, out Info);
                }
                return Info;
            }
        }

        /// <summary>
        /// Empty for entries without an image or an author unknown to the user list.
        /// </summary>
        public string AuthorLastName => Author?.LastName ?? "";

        public string AuthorFirstName => Author?.FirstName ?? "";

        public float RealScore
        {
            get { return ImageInCompetition.RealScore; }
            set
            {
                if (value != ImageInCompetition.RealScore)
                {
                    ImageInCompetition.RealScore = value;
                    OnPropertyChanged(nameof(RealScore));
                }
            }
        }

        private int? _ImageIdForAwards;
        /// <summary>
        /// Awards of a sequence are held by its first image (SeqImageNum 0 or 1), so every image of
        /// the sequence gives that image's id. Any other image gives its own id; title and trailer
        /// entries give 0.
        /// </summary>
        public int ImageIdForAwards
        {
            get
            {
                if (_ImageIdForAwards == null)
                {
                    if (DBImage == null)
                    {
                        _ImageIdForAwards = 0;
                    }
                    else if (ImageInCompetition.SeqId == 0 || ImageInCompetition.SeqImageNum <= 1)
                    {
                        _ImageIdForAwards = DBImage.ImageId;
                    }
                    else
                    {
                        Guid CompId = ImageInCompetition.CompetitionId;
                        int SeqId = ImageInCompetition.SeqId;
                        int FirstImageId = EntitiesContext.ImagesInCompetitions
                            .Where(iic => iic.CompetitionId == CompId && iic.SeqId == SeqId && iic.SeqImageNum <= 1)
                            .Select(iic => iic.ImageId).FirstOrDefault();
                        _ImageIdForAwards = FirstImageId == 0 ? DBImage.ImageId : FirstImageId;
                    }
                }
                return _ImageIdForAwards.Value;
            }
        }

        private List<AwardsGranted> _AwardsGranted;
        /// <summary>
        /// The awards granted in this competition to ImageIdForAwards, best (lowest numeric) first,
        /// read on first use and again after ResetAwardsGranted. Inside a subgroup only the awards
        /// that subgroup shows count: the multi-competition awards in the multi-competition group,
        /// the across-level awards in the special awards group, and every other award elsewhere.
        /// With a show style bound to one award set only awards of that set count.
        /// </summary>
        public List<AwardsGranted> AwardsGranted
        {
            get
            {
                if (_AwardsGranted == null)
                {
                    if (DBImage == null)
                    {
                        _AwardsGranted = new List<AwardsGranted>();
                    }
                    else
                    {
                        Guid CompId = ImageInCompetition.CompetitionId;
                        int IdForAwards = ImageIdForAwards;
                        var Granted = EntitiesContext.AwardsGranteds
                            .Where(ag => ag.CompetitionId == CompId && ag.ImageId == IdForAwards)
                            .Join(EntitiesContext.Awards, ag => ag.AwardId, a => a.AwardId, (ag, a) => new { ag, a })
                            .OrderBy(x => x.ag.AwardNumeric)
                            .ToList();
                        _AwardsGranted = Granted.Where(x => AwardCounts(x.a)).Select(x => x.ag).ToList();
                    }
                }
                return _AwardsGranted;
            }
        }

        private bool AwardCounts(Award Awd)
        {
            ImageController Controller = CompetitionInfo?.ImageController;
            if (ImageSubgroup == null || Controller == null)
            {
                return true;
            }
            if (Controller.ShowStyleItem.ShowStyle.AwardId != Guid.Empty && Awd.AwardSetId != Controller.ShowStyleItem.ShowStyle.AwardId)
            {
                return false;
            }
            if (ImageSubgroup.CompLevelId == ImageSubgroup.LevelId_MultiCompSpecialAwards)
            {
                return Awd.MultiComp;
            }
            if (ImageSubgroup.CompLevelId == ImageSubgroup.LevelId_MultiLevelSpecialAwards)
            {
                return !Awd.MultiComp && !Awd.ByLevels;
            }
            return !Awd.MultiComp;
        }

        /// <summary>
        /// The best award's numeric; images without an award sort after all awarded ones.
        /// </summary>
        public int MinAwardNumeric
        {
            get
            {
                return AwardsGranted.Count == 0 ? NoAwardNumeric : AwardsGranted.Min(ag => ag.AwardNumeric);
            }
        }

        /// <summary>
        /// Whether the entry sits in its subgroup's awards list, the list it is selected in.
        /// </summary>
        public bool IsInAwardsList
        {
            get { return ImageSubgroup != null && ImageSubgroup.ImagesWithAwards.Contains(this); }
        }

        private bool _IsSelected;
        /// <summary>
        /// Changes that the subgroup did not make itself are passed to it, which then keeps the
        /// images of a sequence selected together.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    ImageSubgroup?.ImageSelectionAltered(this);
                }
            }
        }

        private bool _IsUnderMouse;
        public bool IsUnderMouse
        {
            get { return _IsUnderMouse; }
            set
            {
                if (value != _IsUnderMouse)
                {
                    _IsUnderMouse = value;
                    OnPropertyChanged(nameof(IsUnderMouse));
                }
            }
        }

        /// <summary>
        /// Kept in the Hide flag of the entry, so a judge's hidden images stay hidden. Saved with the
        /// next save of the context.
        /// </summary>
        public bool IsHidden
        {
            get { return (ImageInCompetition.Flags & (int)VPEnums.ImagesInCompetition_Flags.Hide) != 0; }
            set
            {
                if (value != IsHidden)
                {
                    if (value)
                    {
                        ImageInCompetition.Flags |= (int)VPEnums.ImagesInCompetition_Flags.Hide;
                    }
                    else
                    {
                        ImageInCompetition.Flags &= ~(int)VPEnums.ImagesInCompetition_Flags.Hide;
                    }
                    OnPropertyChanged(nameof(IsHidden));
                }
            }
        }

        /// <summary>
        /// A place of Disqualified (220) or above, so an excluded image counts too and the award
        /// window's "Remove Disqualification" lifts either. Setting true gives place 220; false
        /// gives back place None (200), the place of an image without an award.
        /// </summary>
        public bool IsDisqualified
        {
            get { return ImageInCompetition.Place >= (int)VPEnums.CompetitionPlaces.Disqualified; }
            set
            {
                if (value != IsDisqualified)
                {
                    SetPlace(value ? VPEnums.CompetitionPlaces.Disqualified : VPEnums.CompetitionPlaces.None);
                }
            }
        }

        /// <summary>
        /// A place of Exclude (230) or above; setting false gives back place None (200).
        /// </summary>
        public bool IsExcluded
        {
            get { return ImageInCompetition.Place >= (int)VPEnums.CompetitionPlaces.Exclude; }
            set
            {
                if (value != IsExcluded)
                {
                    SetPlace(value ? VPEnums.CompetitionPlaces.Exclude : VPEnums.CompetitionPlaces.None);
                }
            }
        }

        private void SetPlace(VPEnums.CompetitionPlaces NewPlace)
        {
            ImageInCompetition.Place = (int)NewPlace;
            ImageInCompetition.AlterDate = DateTime.UtcNow;
            ImageInCompetition.AlterUser = ICMGlobals.g_LocalOptions.LastAlterUserId;
            OnPropertyChanged(nameof(IsDisqualified));
            OnPropertyChanged(nameof(IsExcluded));
        }

        private List<CritiqueItem> _ImageCritiques;
        /// <summary>
        /// The reviews of the image in this competition, oldest first, read on first use.
        /// </summary>
        public List<CritiqueItem> ImageCritiques
        {
            get
            {
                if (_ImageCritiques == null)
                {
                    _ImageCritiques = new List<CritiqueItem>();
                    if (DBImage != null)
                    {
                        Guid CompId = ImageInCompetition.CompetitionId;
                        int ImageId = DBImage.ImageId;
                        foreach (ImageReview Review in EntitiesContext.ImageReviews
                            .Where(r => r.ImageId == ImageId && r.CompetitionId == CompId)
                            .OrderBy(r => r.AlterDate).ToList())
                        {
                            UserInfo Reviewer = null;
                            ICMGlobals.g_UserDictionary.TryGetValue(Review.ReviewerId, out Reviewer);
                            _ImageCritiques.Add(new CritiqueItem
                            {
                                ImageId = ImageId,
                                ReviewerName = Reviewer?.FormalName ?? "",
                                ReviewDate = Review.AlterDate,
                                StandardComments = Review.StdCmtText,
                                StdCmts = Review.StdCmts,
                                Comment = Review.Comment,
                                SliderText = Review.SliderText,
                                Composition = Review.Composition,
                                Uniqueness = Review.Uniqueness,
                                SubjectInterest = Review.SubjectInterest,
                                Style = Review.Style,
                                Technique = Review.Technique,
                                Score = Review.Score,
                                ImageController = CompetitionInfo?.ImageController
                            });
                        }
                    }
                }
                return _ImageCritiques;
            }
        }

        /// <summary>
        /// The critiques panel of the show is open while the controller shows critiques and the
        /// image has any.
        /// </summary>
        public Visibility CritiquesPanelVisibility
        {
            get
            {
                ImageController Controller = CompetitionInfo?.ImageController;
                if (Controller != null && Controller.ShowCritiques && ImageCritiques.Count > 0)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        private System.Windows.Media.ImageSource _ThumbSource;
        /// <summary>
        /// The image's thumbnail file on this computer, read once; null when there is none (and for
        /// title and trailer entries).
        /// </summary>
        public System.Windows.Media.ImageSource ThumbSource
        {
            get
            {
                if (_ThumbSource == null && DBImage != null)
                {
                    _ThumbSource = LoadLocalImage(ICMGlobals.LocalImagePath(DBImage.ImageId, Guid.Empty));
                }
                return _ThumbSource;
            }
        }

        /// <summary>
        /// The entry's full-size file (its own file, else the image's primary file) when it is on
        /// this computer, else the thumbnail. Read on each use, as full-size images are not kept.
        /// </summary>
        public System.Windows.Media.ImageSource ImageSource
        {
            get
            {
                if (DBImage == null)
                {
                    return null;
                }
                Guid FileId = ImageInCompetition.FileId != Guid.Empty ? ImageInCompetition.FileId : DBImage.PrimaryFileId;
                return LoadLocalImage(ICMGlobals.LocalImagePath(DBImage.ImageId, FileId)) ?? ThumbSource;
            }
        }

        /// <summary>
        /// The show style's "Fill the screen" fills the screen with the image; otherwise the whole
        /// image is shown.
        /// </summary>
        public System.Windows.Media.Stretch ImageStretch
        {
            get
            {
                ImageController Controller = CompetitionInfo?.ImageController;
                return Controller != null && Controller.ShowStyleItem.ShowStyle.FillScreen ? System.Windows.Media.Stretch.UniformToFill : System.Windows.Media.Stretch.Uniform;
            }
        }

        /// <summary>
        /// A thin border round the image when the show style asks for image borders.
        /// </summary>
        public Thickness ImageBorderThickness
        {
            get
            {
                ImageController Controller = CompetitionInfo?.ImageController;
                return new Thickness(Controller != null && Controller.ShowStyleItem.DisplayImageBorders ? 2 : 0);
            }
        }

        /// <summary>
        /// The caption of the show: the title, then what the show style asks for (wildlife, the
        /// author of an awarded image with ShowAuthors and of any other with ShowNonWinningAuthors,
        /// user and member ids, score, votes), the author also while forced with the A key, and the
        /// metadata while the M key shows it. Read again after ResetAwardsGranted.
        /// </summary>
        public string Caption
        {
            get
            {
                ImageController Controller = CompetitionInfo?.ImageController;
                if (DBImage == null || Controller == null)
                {
                    return Title;
                }
                ShowStyleItem Style = Controller.ShowStyleItem;
                List<string> Parts = new List<string> { Title };
                if (Style.WildlifeCaption && DBImage.Wildlife)
                {
                    Parts.Add("Wildlife");
                }
                if (Controller.ShowAuthorForce || (AwardsGranted.Count > 0 ? Style.ShowStyle.ShowAuthors : Style.ShowStyle.ShowNonWinningAuthors))
                {
                    Parts.Add(Author?.FormalName ?? "");
                }
                if (Style.DisplayUserId)
                {
                    Parts.Add("User Id " + DBImage.AuthorId);
                }
                if (Style.DisplayMemberId)
                {
                    int AuthorId = DBImage.AuthorId;
                    int ClubId = ImageInCompetition.OrigClubId;
                    Parts.Add("Member Id " + EntitiesContext.UsersInClubs
                        .Where(uic => uic.UserId == AuthorId && uic.ClubId == ClubId)
                        .Select(uic => uic.ClubMemberId).FirstOrDefault());
                }
                if (Style.ShowStyle.ShowScores)
                {
                    Parts.Add("Score " + RealScore.ToString("F" + CompetitionInfo.CompetitionType.ScoreDecimals));
                }
                if (Style.DisplayVoting)
                {
                    Parts.Add("Votes " + ImageInCompetition.VoteCount);
                }
                if (Controller.ShowMetadata)
                {
                    Parts.Add(DBImage.MetadataSummary ?? "");
                }
                return string.Join(" - ", Parts.Where(p => p.Length > 0));
            }
        }

        private static System.Windows.Media.ImageSource LoadLocalImage(string Path)
        {
            if (!System.IO.File.Exists(Path))
            {
                return null;
            }
            return new SPIImagingLib.SPIImaging(MELRADEXBaseSource.cMELRADEX).BitmapFromUri(new Uri(Path));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tells the view that the controller's ShowCritiques changed.
        /// </summary>
        public void CritiquesPanelVisibilityChanged()
        {
            OnPropertyChanged(nameof(CritiquesPanelVisibility));
        }

        /// <summary>
        /// Drops the cached awards, so they are read again after grants were added or removed, and
        /// tells the caption, which shows them and the controller's forced parts, to read again.
        /// </summary>
        public void ResetAwardsGranted()
        {
            _AwardsGranted = null;
            OnPropertyChanged(nameof(AwardsGranted));
            OnPropertyChanged(nameof(MinAwardNumeric));
            OnPropertyChanged(nameof(Caption));
        }

        /// <summary>
        /// Queued on a dispatcher once a selection change has settled: makes this still-selected
        /// image the active one of its subgroup.
        /// </summary>
        internal void DelayForceActiveImage()
        {
            if (ImageSubgroup != null && IsSelected && ImageSubgroup.ActiveImageInfo != this)
            {
                ImageSubgroup.ActiveImageInfo = this;
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region IDisposable Support
        private bool disposedValue;

        /// <summary>
        /// Releases the cached lists and the link to the thumbnail; the entities stay with their
        /// context.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ThumbnailControl = null;
                    _AwardsGranted = null;
                    _ImageCritiques = null;
                    PropertyChanged = null;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

/*
 * Keeps the selection and display state for one subgroup of images. It holds the full image list,
 * lists split by award status with a selected subset of each, the active, proposed and last
 * selected image, and counts shown in the thumbnail header. Setting ActiveImageInfo brackets the
 * change with the controller's InitForNewImage and InitForNewImageEnd calls, keeps
 * ProposedImageInfo in step, raises change notices and, when a thumbnails dispatcher exists, runs
 * ActiveImageInfoSelect on that dispatcher's thread. ActiveImageInfoSelect moves the chosen image,
 * together with any image sharing its nonzero SeqId, into the selected list that matches
 * IsInAwardsList, and can deselect the others. Each image it moves is recorded in
 * IgnoreImagesIdsFromSelections.
 */
using WelviRo;
using SPIImagingLib;
using LandaRia;
using static MELRADEXBaseSource;
using GalbeTec;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using VPEnumsLib;
using LorsaVik;
using static LandaRia.MELRADEXBase;

#pragma warning disable CA2101
namespace ICM
{
   public partial class ImageSubgroup : INotifyPropertyChanged, IDisposable
   {
      private bool InstanceFieldsInitialized = false;

      private DateTime SelectionsAlteredTask_LastProcessTime;
      private DateTime RefreshAfterMoveTask_LastProcessTime;
      private bool RefreshAfterMoveTask_SavedNeedRefresh;

      /// <summary>
      /// Prefix for the trace names passed to cMELRADEX.MELRADEXEnter, giving for example
      /// "ImageSubgroup.ActiveImageInfoSelect, ImageId=...".
      /// </summary>
      private string ModuleName = nameof(ImageSubgroup);

      /// <summary>
      /// Set to true while ActiveImageInfoSelect rewrites the selected lists. Afterwards it goes
      /// back to its saved value rather than false, so a caller that had already set it keeps it
      /// set.
      /// </summary>
      private bool m_SkipEvents = false;
      /// <summary>
      /// ActiveImageInfoSelect appends each image just before adding it to or removing it from a
      /// selected list. An image moved from one selected list to the other is appended twice in the
      /// same call, and the list allows such duplicates.
      /// </summary>
      internal List<ImageInfo> IgnoreImagesIdsFromSelections;
      internal int LastSeqIdSelected = 0;
      /// <summary>
      /// Supplies the begin and end notices around an image change, the thumbnails dispatcher, and
      /// the competition and show-style data read by ThumbnailsTitle.
      /// </summary>
      private ImageController m_ImageController;

      /// <summary>
      /// Creates the five image collections. The four assigned through private properties hook
      /// their CollectionChanged handlers as they are assigned. ImagesInSubgroup is a plain field
      /// and gets no handler. A second call replaces every list and unhooks the handlers from the
      /// old ones.
      /// </summary>
      private void InitializeInstanceFields()
      {
         ImagesInSubgroup = new ObservableCollection<ImageInfo>();
         _ImagesWithAwards = new ObservableCollection<ImageInfo>();
         _SelectedImagesWithAwards = new ObservableCollection<ImageInfo>();
         _ImagesWithoutAwards = new ObservableCollection<ImageInfo>();
         _SelectedImagesWithoutAwards = new ObservableCollection<ImageInfo>();
      }

      private ImageInfo _LastSelectedImage;
      /// <summary>
      /// Unlike ActiveImageInfo, this property raises no PropertyChanged notice. A change is only
      /// logged.
      /// </summary>
      internal ImageInfo LastSelectedImage
      {
         get => _LastSelectedImage;
         set
         {
            if (value != this._LastSelectedImage)
            {
               _LastSelectedImage = value;
               if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
               {
                  MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(LastSelectedImage)}.ImageId={LastSelectedImage?.DBImage?.ImageId}, Title={LastSelectedImage?.Title}", true, true);
               }
            }
         }
      }

      public VPEnums.ShowStyle_SortOptions CurrentSortOption { get; set; }

      private ImageInfo _ActiveImageInfo;
      public ImageInfo ActiveImageInfo
      {
         get => _ActiveImageInfo;
         set
         {
            if (this._ActiveImageInfo != value)
            {
               // The controller is told before any state changes. The matching InitForNewImageEnd
               // call comes after selection has been handled or queued. When the selection is
               // queued, that end call runs before the queued ActiveImageInfoSelect does.
               m_ImageController.InitForNewImage();
               // The ProposedImageInfo setter raises its own notice, so bindings see
               // ProposedImageInfo change before ActiveImageInfo.
               if (value != ProposedImageInfo)
               {
                  this.ProposedImageInfo = value;
               }
               this._ActiveImageInfo = value;
               if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
               {
                  // Only Image entries log their DBImage fields. The else branch also handles a
                  // null value, which is why it uses the ?. operators.
                  if (_ActiveImageInfo?.ImageInfoType == ImageInfo.ImageInfoTypes.Image)
                  {
                     MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(ActiveImageInfo)} IdxImageInfo={this._ActiveImageInfo.ImageIndex}, ImageId={this._ActiveImageInfo.DBImage.ImageId}, Title={this._ActiveImageInfo.DBImage.Title}", true, true);
                  }
                  else
                  {
                     MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(ActiveImageInfo)} IdxImageInfo={this._ActiveImageInfo?.ImageIndex}, ImageInfoType={this._ActiveImageInfo?.ImageInfoType}", true, true);
                  }
               }
               OnPropertyChanged(nameof(ActiveImageInfo));
               OnPropertyChanged(nameof(ThumbsImageCounter));
               // Without a thumbnails dispatcher only the IsSelected flag is set and the award
               // lists are left untouched. With one, ActiveImageInfoSelect must run on that
               // dispatcher's thread. A null image selects nothing.
               if (_ActiveImageInfo != null && m_ImageController.ThumbsDispatcher == null)
               {
                  _ActiveImageInfo.IsSelected = true;
               }
               else if (_ActiveImageInfo != null && !_ActiveImageInfo.IsSelected)
               {
                  // CheckAccess returning true means this code already runs on the thumbnails
                  // thread, so the call is made directly. Otherwise BeginInvoke queues it and the
                  // setter returns without waiting.
                  if (m_ImageController.ThumbsDispatcher.CheckAccess())
                  {
                     if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                     {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(ActiveImageInfo)} calling ActiveImageInfoSelect for Title={_ActiveImageInfo.Title}", true, true);
                     }
                     ActiveImageInfoSelect(_ActiveImageInfo);
                  }
                  else
                  {
                     if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                     {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(ActiveImageInfo)} calling ActiveImageInfoSelect via Dispatcher for Title={_ActiveImageInfo.Title}", true, true);
                     }
                     // The current image is captured so the queued call selects the image that was
                     // active now, even if the property changes before the dispatcher runs it.
                     ImageInfo LocalImageInfo = this.ActiveImageInfo;
                     m_ImageController.ThumbsDispatcher.BeginInvoke(() =>
                     {
                        ActiveImageInfoSelect(LocalImageInfo);
                     });
                  }
               }
               m_ImageController.InitForNewImageEnd();
            }
         }
      }

      /// <summary>
      /// Sets which image is selected and moves the selected images between the lists with and without awards.
      /// </summary>
      public void ActiveImageInfoSelect(ImageInfo NewImage, bool DeSelectOtherImages = false, bool NeedAnimationEvents = false)
      {
         // The index returned here goes to MELRADEXExit in the finally block. That closes the
         // trace scope on every path, including the early return and the rethrow.
         int idx = cMELRADEX.MELRADEXEnter(ModuleName + "." + nameof(ActiveImageInfoSelect) + $", ImageId={ NewImage?.DBImage?.ImageId}");
         try
         {
            // Re-selecting an image that is already selected never clears other selections and
            // never opens the animation bracket.
            if (NewImage != null && NewImage.IsSelected)
            {
               DeSelectOtherImages = false;
               NeedAnimationEvents = false;
            }
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               if (NewImage == null)
               {
                  MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(NewImage)}=null, {nameof(DeSelectOtherImages)}={DeSelectOtherImages}, {nameof(NeedAnimationEvents)}={NeedAnimationEvents}", true, true);
               }
               else
               {
                  MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"ImageId={(NewImage.ImageInfoType == ImageInfo.ImageInfoTypes.Image ? NewImage.DBImage.ImageId.ToString() : NewImage.ImageInfoType.ToString())}, {nameof(DeSelectOtherImages)}={DeSelectOtherImages}, {nameof(NeedAnimationEvents)}={NeedAnimationEvents}, Title={NewImage.Title}", true, true);
               }
            }
            // This opens the animation bracket that InitForNewImageEnd closes near the end of the
            // method. The early return below cannot follow an opened bracket: it needs a null
            // image, which skips this block, or an already selected image, for which
            // NeedAnimationEvents was forced to false.
            if (NeedAnimationEvents && NewImage != null && NewImage != ProposedImageInfo)
            {
               ProposedImageInfo = NewImage;
               m_ImageController.InitForNewImage();
            }

            // The backing field is written directly, which skips the setter. That avoids a second
            // InitForNewImage call and avoids re-entering this method. The notices are raised
            // further down.
            _ActiveImageInfo = NewImage;
            // This early branch covers a null image, or an already selected image that has no
            // SeqId group. It is taken only when DeSelectOtherImages is false, which is always the
            // case for an already selected image.
            if ((_ActiveImageInfo == null) || (_ActiveImageInfo.IsSelected && ((_ActiveImageInfo.ImageInCompetition == null) || (_ActiveImageInfo.ImageInCompetition.SeqId == 0))))
            {
               if (!DeSelectOtherImages)
               {
                  // If the image is in SelectedImagesWithAwards, the without-awards selection is
                  // cleared; in every other case the with-awards selection is cleared. A null
                  // image is never contained in that list, so SelectedImagesWithAwards is cleared.
                  ObservableCollection<ImageInfo> ImagesWithAwardsList = SelectedImagesWithAwards;
                  if (SelectedImagesWithAwards.Contains(NewImage))
                  {
                     ImagesWithAwardsList = SelectedImagesWithoutAwards;
                  }
                  // The loop runs over a copy because removing items from the ObservableCollection
                  // while enumerating it would end the enumeration with an exception.
                  foreach (ImageInfo ThisImgInfo in new List<ImageInfo>(ImagesWithAwardsList))
                  {
                     if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                     {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={ThisImgInfo.DBImage?.ImageId} from {(ImagesWithAwardsList == SelectedImagesWithAwards ? nameof(SelectedImagesWithAwards) : nameof(SelectedImagesWithoutAwards))}, Title={ThisImgInfo.Title}", true, true);
                     }
                     IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                     ImagesWithAwardsList.Remove(ThisImgInfo);
                  }
                  // Notices are raised even though only the opposite selected list changed, so
                  // views re-read the active image and the counter.
                  OnPropertyChanged(nameof(ActiveImageInfo));
                  OnPropertyChanged(nameof(ThumbsImageCounter));
                  return;
               }
            }
            // The current value is saved so it can be restored after the loop, as described at the
            // field.
            bool OrigSkipEvents = m_SkipEvents;
            m_SkipEvents = true;
            foreach (ImageInfo ThisImgInfo in ImagesInSubgroup)
            {
               // Images sharing a nonzero SeqId with NewImage are treated as one entry and move
               // together. SeqId 0 groups nothing. A null NewImage (reached only with
               // DeSelectOtherImages) matches no image, so every selected image is deselected.
               if ((ThisImgInfo == NewImage) || (((NewImage?.ImageInCompetition?.SeqId ?? 0) != 0) && (ThisImgInfo.ImageInCompetition?.SeqId == NewImage.ImageInCompetition.SeqId)))
               {
                  // IsInAwardsList picks the target list. The image is first removed from the
                  // opposite list and then added only if it is absent. As a result it ends up in
                  // exactly one selected list and appears there once.
                  if (ThisImgInfo.IsInAwardsList)
                  {
                     if (SelectedImagesWithoutAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={ThisImgInfo.DBImage?.ImageId} from {nameof(SelectedImagesWithoutAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithoutAwards.Remove(ThisImgInfo);
                     }
                     if (!SelectedImagesWithAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Adding ImageId={ThisImgInfo.DBImage?.ImageId} to {nameof(SelectedImagesWithAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithAwards.Add(ThisImgInfo);
                     }
                  }
                  else
                  {
                     if (SelectedImagesWithAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={ThisImgInfo.DBImage?.ImageId} from {nameof(SelectedImagesWithAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithAwards.Remove(ThisImgInfo);
                     }
                     if (!SelectedImagesWithoutAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Adding ImageId={ThisImgInfo.DBImage?.ImageId} to {nameof(SelectedImagesWithoutAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithoutAwards.Add(ThisImgInfo);
                     }
                  }
               }
               else if (ThisImgInfo.IsSelected)
               {
                  if (DeSelectOtherImages)
                  {
                     if (SelectedImagesWithAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={ThisImgInfo.DBImage?.ImageId} from {nameof(SelectedImagesWithAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithAwards.Remove(ThisImgInfo);
                     }
                     else if (SelectedImagesWithoutAwards.Contains(ThisImgInfo))
                     {
                        if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        {
                           MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Removing ImageId={ThisImgInfo.DBImage?.ImageId} from {nameof(SelectedImagesWithoutAwards)}, Title={ThisImgInfo.Title}", true, true);
                        }
                        IgnoreImagesIdsFromSelections.Add(ThisImgInfo);
                        SelectedImagesWithoutAwards.Remove(ThisImgInfo);
                     }
                  }
               } //else if (ThisImgInfo.IsSelected)
            }
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
               // Builds one log entry with both award list counts and the ids in each selected
               // list. Entries that are not images show their type instead of an id.
               System.Text.StringBuilder SB = new System.Text.StringBuilder(4096);
               SB.AppendFormat("After updates, {0}.Count={1:n0}", nameof(this.ImagesWithAwards), this._ImagesWithAwards.Count);
               SB.AppendFormat(", {0}.Count={1:n0}", nameof(this.ImagesWithoutAwards), this._ImagesWithoutAwards.Count);
               SB.Append(Environment.NewLine);
               SB.Append($"    {nameof(SelectedImagesWithAwards)}:  ");
               foreach (ImageInfo Img in SelectedImagesWithAwards)
               {
                  if (Img.ImageInfoType == ImageInfo.ImageInfoTypes.Image) { SB.AppendFormat("{0}, ", Img.DBImage.ImageId); }
                  else { SB.AppendFormat("{0}, ", Img.ImageInfoType); }
               }
               // This cuts the trailing ", " after the last id. When the list is empty, no comma
               // was written, so the cut removes the two spaces after the heading's colon instead.
               SB.Length -= 2;
               SB.Append(Environment.NewLine);
               SB.Append($"    {nameof(SelectedImagesWithoutAwards)}:  ");
               foreach (ImageInfo Img in SelectedImagesWithoutAwards)
               {
                  if (Img.ImageInfoType == ImageInfo.ImageInfoTypes.Image) { SB.AppendFormat("{0}, ", Img.DBImage.ImageId); }
                  else { SB.AppendFormat("{0}, ", Img.ImageInfoType); }
               }
               SB.Length -= 2;
               MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(SB.ToString(), true, true);
            }
            // The flag is restored only after the selected lists have their final contents.
            m_SkipEvents = OrigSkipEvents;

            OnPropertyChanged(nameof(ActiveImageInfo));
            OnPropertyChanged(nameof(ThumbsImageCounter));
            if (NeedAnimationEvents)
            {
               // Closes the bracket opened when the image was proposed above.
               m_ImageController.InitForNewImageEnd();
            }
         }
         catch (Exception err)
         {
            // The error is attached to the trace and rethrown with `throw;`, which keeps the
            // original stack trace. The finally block still closes the trace scope.
            MELRADEXBaseSource.MELRADEX_AssertErrAttach(err);
            throw;
         }
         finally
         {
            cMELRADEX.MELRADEXExit(idx);
         }
      }

      /// <summary>
      /// Clears IsSelected on every image except NewImage and the images sharing its nonzero SeqId.
      /// For example, if NewImage has SeqId 7, the images with SeqId 7 stay selected and an image
      /// with SeqId 0 is cleared. If NewImage has SeqId 0, only NewImage stays selected, and a null
      /// NewImage clears every image. Only the flag changes here; the selected lists are left as
      /// they are.
      /// </summary>
      public void ClearOtherSelections(ImageInfo NewImage)
      {
         if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
         {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"ClearOtherSelections", true, true);
         }
         foreach (ImageInfo ThisImgInfo in ImagesInSubgroup)
         {
            if ((NewImage == null) || 
               ((ThisImgInfo != NewImage) && (((NewImage.ImageInCompetition?.SeqId ?? 0) == 0) || (ThisImgInfo.ImageInCompetition?.SeqId != NewImage.ImageInCompetition.SeqId))))
            {
               ThisImgInfo.IsSelected = false;
            }
         }
      }

      private ImageInfo _ProposedImageInfo;
      /// <summary>
      /// Set by the ActiveImageInfo setter and by ActiveImageInfoSelect when NeedAnimationEvents is
      /// true. A notice is raised only when the value actually changes.
      /// </summary>
      public ImageInfo ProposedImageInfo
      {
         get => _ProposedImageInfo;
         set
         {
            if (this._ProposedImageInfo != value)
            {
               this._ProposedImageInfo = value;
               if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
               {
                  MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{nameof(ProposedImageInfo)} ImageId={this._ProposedImageInfo?.DBImage?.ImageId}", true, true);
               }
               OnPropertyChanged(nameof(ProposedImageInfo));
            }
         }
      }

      public event PropertyChangedEventHandler? PropertyChanged;

      /// <summary>
      /// The null-conditional call makes this do nothing when no handler is attached. Handlers run
      /// synchronously on the calling thread.
      /// </summary>
      private void OnPropertyChanged(string name)
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
      }

      /// <summary>
      /// A plain public field, so replacing it hooks no handler. ActiveImageInfoSelect and
      /// ClearOtherSelections both iterate whatever list it holds at the time.
      /// </summary>
      public ObservableCollection<ImageInfo> ImagesInSubgroup;
      #region ImagesWithAwards

      public ObservableCollection<ImageInfo> ImagesWithAwards => this._ImagesWithAwards;
      private ObservableCollection<ImageInfo> __ImagesWithAwards;
      private ObservableCollection<ImageInfo> _ImagesWithAwards
      {
         get { return this.__ImagesWithAwards; }
         // MethodImplOptions.Synchronized locks the instance while the setter runs, so two threads
         // cannot interleave the unhook and hook steps. The getter takes no lock.
         [MethodImpl(MethodImplOptions.Synchronized)]
         set
         {
            // The handler is unhooked from the old list first, so a replaced list stops reporting
            // changes. Assigning null leaves no handler attached.
            if (this.__ImagesWithAwards != null)
            {
               this.__ImagesWithAwards.CollectionChanged -= this._ImagesWithAwards_CollectionChanged;
            }
            this.__ImagesWithAwards = value;
            if (value != null)
            {
               this.__ImagesWithAwards.CollectionChanged += this._ImagesWithAwards_CollectionChanged;
            }
         }
      }

      #endregion
      #region SelectedImagesWithAwards

      /// <summary>
      /// This list and SelectedImagesWithoutAwards share the handler
      /// SelectedImages_CollectionChanged, so a change to either selected list reaches the same
      /// code.
      /// </summary>
      public ObservableCollection<ImageInfo> SelectedImagesWithAwards => this._SelectedImagesWithAwards;
      private ObservableCollection<ImageInfo> __SelectedImagesWithAwards;
      private ObservableCollection<ImageInfo> _SelectedImagesWithAwards
      {
         get { return this.__SelectedImagesWithAwards; }
         [MethodImpl(MethodImplOptions.Synchronized)]
         set
         {
            if (this.__SelectedImagesWithAwards != null)
            {
               this.__SelectedImagesWithAwards.CollectionChanged -= this.SelectedImages_CollectionChanged;
            }
            this.__SelectedImagesWithAwards = value;
            if (value != null)
            {
               this.__SelectedImagesWithAwards.CollectionChanged += this.SelectedImages_CollectionChanged;
            }
         }
      }

      #endregion
      #region ImagesWithoutAwards

      public ObservableCollection<ImageInfo> ImagesWithoutAwards => this._ImagesWithoutAwards;
      private ObservableCollection<ImageInfo> __ImagesWithoutAwards;
      private ObservableCollection<ImageInfo> _ImagesWithoutAwards
      {
         get { return this.__ImagesWithoutAwards; }
         [MethodImpl(MethodImplOptions.Synchronized)]
         set
         {
            if (this.__ImagesWithoutAwards != null)
            {
               this.__ImagesWithoutAwards.CollectionChanged -= this._ImagesWithoutAwards_CollectionChanged;
            }
            this.__ImagesWithoutAwards = value;
            if (value != null)
            {
               this.__ImagesWithoutAwards.CollectionChanged += this._ImagesWithoutAwards_CollectionChanged;
            }
         }
      }

      #endregion
      #region SelectedImagesWithoutAwards

      public ObservableCollection<ImageInfo> SelectedImagesWithoutAwards => this._SelectedImagesWithoutAwards;
      private ObservableCollection<ImageInfo> __SelectedImagesWithoutAwards;
      private ObservableCollection<ImageInfo> _SelectedImagesWithoutAwards
      {
         get { return this.__SelectedImagesWithoutAwards; }
         [MethodImpl(MethodImplOptions.Synchronized)]
         set
         {
            if (this.__SelectedImagesWithoutAwards != null)
            {
               this.__SelectedImagesWithoutAwards.CollectionChanged -= this.SelectedImages_CollectionChanged;
            }
            this.__SelectedImagesWithoutAwards = value;
            if (value != null)
            {
               this.__SelectedImagesWithoutAwards.CollectionChanged += this.SelectedImages_CollectionChanged;
            }
         }
      }

      #endregion

      /// <summary>
      /// Each count setter is private and raises ThumbsImageCounter along with its own name, only
      /// when the value changes.
      /// </summary>
      private int _NumImages = 0;
      /// <summary>
      /// Does not include hidden or excluded images.
      /// </summary>
      public int NumImages
      {
         get
         {
            return _NumImages;
         }
         private set
         {
            if (_NumImages != value)
            {
               _NumImages = value;
               OnPropertyChanged(nameof(this.NumImages));
               OnPropertyChanged(nameof(this.ThumbsImageCounter));
            }
         }
      }

      private int _NumHiddenImages = 0;
      public int NumHiddenImages
      {
         get
         {
            return _NumHiddenImages;
         }
         private set
         {
            if (_NumHiddenImages != value)
            {
               _NumHiddenImages = value;
               OnPropertyChanged(nameof(this.NumHiddenImages));
               OnPropertyChanged(nameof(this.ThumbsImageCounter));
            }
         }
      }

      /// <summary>
      /// Notices for this field use the name NumDisqualifiedImages.
      /// </summary>
      private int _NumExcludedImages = 0;
      public int NumDisqualifiedImages
      {
         get
         {
            return _NumExcludedImages;
         }
         private set
         {
            if (_NumExcludedImages != value)
            {
               _NumExcludedImages = value;
               OnPropertyChanged(nameof(this.NumDisqualifiedImages));
               OnPropertyChanged(nameof(this.ThumbsImageCounter));
            }
         }
      }
      /// <summary>
      /// Has no backing field and is recomputed on every read. Each setter that affects it
      /// therefore raises its notice explicitly.
      /// </summary>
      public string ThumbsImageCounter => GetThumbsImageCounter(true);


      /// <summary>
      /// Returns the with-awards selection when it has any entry, and otherwise the without-awards
      /// selection, keeping only Image entries. For example, if the with-awards list holds a single
      /// non-image entry, its count is 1 and the result is empty, even when images are selected in
      /// the other list.
      /// </summary>
      public List<ImageInfo> SelectedImages()
      {
         if (SelectedImagesWithAwards.Count == 0)
         {
            return SelectedImagesWithoutAwards.Where(i => (i.ImageInfoType == ImageInfo.ImageInfoTypes.Image)).ToList();
         }
         else
         {
            return SelectedImagesWithAwards.Where(i => (i.ImageInfoType == ImageInfo.ImageInfoTypes.Image)).ToList();
         }
      }

      private string _CompLevelTitle;
      public string CompLevelTitle => this._CompLevelTitle;

      /// <summary>
      /// With more than one competition selected in multi-competition mode, the title is fixed
      /// text. With no current competition it is empty. Otherwise it is the competition title, with
      /// a suffix unless the competition type has the Obsolete flag. For example, "Spring" becomes
      /// "Spring - Combined Levels" when levels are combined, or "Spring - " plus CompLevelTitle
      /// when they are not.
      /// </summary>
      public string ThumbnailsTitle
      {
         get
         {
            string mThumbnailsTitle;
            if (m_ImageController.ShowStyleItem.MultiCompMode && CompTreeItem.SortedSelectedCompetitions.Count > 1)
            {
               mThumbnailsTitle = "Multiple Competitions";
            }
            else if (m_ImageController.CurCompetitionInfo == null)
            {
               mThumbnailsTitle = "";
            }
            else
            {
               mThumbnailsTitle = m_ImageController.CurCompetitionInfo.DBData.CompetitionTitle;

               if ((m_ImageController.CurCompetitionInfo.CompetitionType.Flags & (int)VPEnums.CompetitionTypes_Flags.Obsolete) == 0)
               {
                  if (m_ImageController.ShowStyleItem.ShowStyle.CombineLevels)
                  {
                     mThumbnailsTitle = mThumbnailsTitle + " - Combined Levels";
                  }
                  else
                  {
                     mThumbnailsTitle = mThumbnailsTitle + " - " + CompLevelTitle;
                  }
               }
            }
            return mThumbnailsTitle;
         }
      }
      private string _CompLevelCode;
      public string CompLevelCode => this._CompLevelCode;


      private Guid _CompLevelId;
      public Guid CompLevelId => this._CompLevelId;

      private List<Guid> _CompLevelIdList;
      public List<Guid> CompLevelIdList => this._CompLevelIdList;


      #region IDisposable Support
      private bool disposedValue = false; // To detect redundant calls
      #endregion         
   }
}
#pragma warning restore CA2101

/*
 * Shows the competitions picked elsewhere, held in the shared CompTreeItem.SelectedCompetitions
 * collection, in a grid whose rows each expand into a grid of that competition's images. When an
 * inner grid loads, its competition's images are read from the database on a tracked task. The
 * finished list is handed back through the grid's Dispatcher and becomes that grid's
 * ObservableCollection. The edit and delete buttons work on the row's CompImageItem. Delete
 * removes database rows, local files and awards, renumbers any image sequence, then removes the
 * item from that same collection, while competitions dropped from the shared selection have their
 * sub items released.
 */
#nullable disable

// CompImagesControl.cs -  WPF UserControl designed to be used as the competition images tab in image file data entry.

using LandaRia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
public partial class CompImagesControl : UserControl
{
  /// <summary>
  /// Prefix for the trace entry names passed to MELRADEXEnter, so each entry reads
  /// "CompImagesControl.&lt;method&gt;".
  /// </summary>
  private const string ModuleName = "CompImagesControl";
  /// <summary>
  /// Set by SubscribeToEvents so that a second call does not attach CompImagesControl_Loaded twice.
  /// </summary>
  private bool _EventsSubscribed;

  //========================================================
  // COLLECTION OF SELECTED COMPETITION ITEMS
  //========================================================
  private ObservableCollection<CompetitionInfo> _m_SelectedComps;

  /// <summary>
  /// Assigning through this setter moves the CollectionChanged handler from the old collection to
  /// the new one, so only the current selection is watched; a null value detaches without
  /// reattaching. The setter locks the instance while it swaps.
  /// </summary>
  private ObservableCollection<CompetitionInfo> m_SelectedComps
  {
    get =>_m_SelectedComps;
    [MethodImpl(MethodImplOptions.Synchronized)]
    set
    {
      if (_m_SelectedComps != null)
        _m_SelectedComps.CollectionChanged -= m_SelectedComps_CollectionChanged;
      _m_SelectedComps = value;
      if (value != null)
        _m_SelectedComps.CollectionChanged += m_SelectedComps_CollectionChanged;
    }
  }

  /* ---------------------------------------------------- 
   * METHOD:  InitializeControl()
   * PURPOSE: Public method should be called to initialize. 
   * RETURNS: None
   * NOTES:  None
   * ---------------------------------------------------- */
  public void InitializeControl()
  {
    // Only opens and closes a trace entry; an exception is attached to the error trace and
    // rethrown to the caller.
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".InitializeControl");
    }
    catch (Exception ex)
    {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
      throw;
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  /* ---------------------------------------------------- 
   * METHOD:  CompImagesControl_Loaded()
   * PURPOSE: Initializes this control. 
   * RETURNS: None
   * NOTES:  None
   * ---------------------------------------------------- */
  private void CompImagesControl_Loaded(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;
    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".CompImagesControl_Loaded");

      ICMGlobals.g_WPFThemes.SetControlToTheme(this, null, null, null);
      ICMGlobals.g_WPFThemes.SetPanelToTheme(panelPage, DoPanel: true);
      // The grid was already themed in the constructor; it is themed again here after the control
      // and panel themes are applied.
      ICMGlobals.g_WPFThemes.SetRadGridviewTheme(gridSelectedComps);

      // Set data-binding to this class and then to this class's selected comps
      DataContext = this;
      // Binding to the shared collection means competitions added to or removed from the selection
      // appear here without a reload.
      gridSelectedComps.ItemsSource = m_SelectedComps;
    }
    catch (Exception ex)
    {
      // Errors are reported through DebugNotify and not rethrown, so a failed load leaves the
      // control up with whatever binding was already set.
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  public CompImagesControl()
  {
    // Set through the property before InitializeComponent, so the CollectionChanged handler is
    // attached from the start; Loaded later binds the grid to this collection.
    m_SelectedComps = CompTreeItem.SelectedCompetitions;

    // Get the application initialized
    ICMGlobals.AppInit();

    InitializeComponent();
    ICMGlobals.g_WPFThemes.SetRadGridviewTheme(gridSelectedComps);

    SubscribeToEvents();
  }

  private void gridImages_RowActivated(object sender, RowEventArgs e)
  {
    // Only GridViewRow rows open the editor; any other row kind passed to RowActivated is ignored,
    // and the row's DataContext must be a CompImageItem for the cast to succeed.
    if (e.Row is GridViewRow)
    {
      CompImageItem CompInfo = (CompImageItem)((GridViewRow)e.Row).DataContext;
      EditImageWindow editImageWindow = new EditImageWindow(CompInfo)
      {
        Owner = Application.Current.MainWindow
      };
      bool? Result = editImageWindow.ShowDialog();
    }
  }

  private void gridImages_Loaded(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;
    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".gridImages_Loaded");

      // The busy display is set before the load starts and stays until SetImageGridDataSource
      // clears BusyTaskMessage on the grid's thread.
      ICMGlobals.g_MainWindow.BusyTaskMessage = "Loading...";
      ICMGlobals.g_MainWindow.BusyProgressMessage = "";
      ICMGlobals.g_MainWindow.BusyStartTime = MELRADEXBase.DBDateZero;
      ICMGlobals.g_MainWindow.BusyCancelVisibility = Visibility.Collapsed;

      // Get the grid for this row and the row parent
      RadGridView Grid = (RadGridView)sender;
      // The image grid sits inside a row of gridSelectedComps, so ParentRow's DataContext is the
      // CompetitionInfo whose images it shows.
      GridViewRow GridRow = Grid.ParentRow;
      CompetitionInfo CompInfo = (CompetitionInfo)GridRow.DataContext;

      // Grid and CompInfo are read here on the UI thread and captured by the lambda, so
      // LoadImageList reaches the grid only through its Dispatcher.
      MELRADEXBaseSource.cMELRADEX.TrackNewTask(() => LoadImageList(Grid, CompInfo), "LoadImageList");

    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  /* ---------------------------------------------------- 
   * METHOD:  LoadImageList()
   * PURPOSE: Builds the image rows of one competition. Runs as a tracked task, so the rows are
   *          handed to SetImageGridDataSource on the grid's own thread.
   * RETURNS: None
   * NOTES:  Sorted by level, then random sequence, then position within an image sequence.
   * ---------------------------------------------------- */
  void LoadImageList(RadGridView Grid, CompetitionInfo CompInfo)
  {
    int hMELRADEXTrace = 0;
    // Created before the try so the finally always has a list to hand over: empty or partial when
    // the query fails.
    List<CompImageItem> ImageList = new List<CompImageItem>();

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".LoadImageList");

      // Every lookup below is read through this one context and materialized with ToList,
      // ToDictionary or a HashSet before the context is disposed.
      using (ICMContextWrapper cw = new ICMContextWrapper(ICMGlobals.g_cICMDb))
      {
        ICMContext EntitiesContext = cw.ICMContext;
        Guid CompId = CompInfo.DBData.CompetitionId;
        // The inner join drops competition rows without a matching Images row; the ordering gives
        // the grid its default row order: level sequence, then Sequence, then SeqImageNum inside a
        // sequence.
        var Entries = (from iic in EntitiesContext.ImagesInCompetitions
                       join i in EntitiesContext.Images on iic.ImageId equals i.ImageId
                       where iic.CompetitionId == CompId
                       orderby iic.CompLevelSequence, iic.Sequence, iic.SeqImageNum
                       select new { iic, i }).ToList();
        // Only levels of this competition's type are looked up; a CompLevelId missing from the
        // dictionary gives an empty LevelName below.
        var Levels = EntitiesContext.CompetitionLevels.Where(cl => cl.CompTypeId == CompInfo.DBData.CompTypeId).ToDictionary(cl => cl.CompLevelId, cl => cl.LevelName);
        var Clubs = EntitiesContext.Clubs.ToDictionary(c => c.ClubId, c => c.ShortName);
        // Ordered by AwardNumeric so each image's award names are joined in that order, one per
        // line.
        var Awards = EntitiesContext.AwardsGranteds.Where(ag => ag.CompetitionId == CompId).OrderBy(ag => ag.AwardNumeric).ToList();
        // A LocalImages row with an empty FileId marks a thumbnail on this computer.
        var Thumbs = new HashSet<int>(EntitiesContext.LocalImages.Where(li => li.FileId == Guid.Empty).Select(li => li.ImageId));
        // Users are read only for the authors who appear in this competition, not the whole table.
        var AuthorIds = Entries.Select(e => e.i.AuthorId).Distinct().ToList();
        var Authors = EntitiesContext.Users.Where(u => AuthorIds.Contains(u.UserId)).ToDictionary(u => u.UserId, u => u.InformalName);
        // A sequence holds its awards on its first image.
        var FirstOfSeq = Entries.Where(e => e.iic.SeqId != 0 && e.iic.SeqImageNum <= 1).GroupBy(e => e.iic.SeqId).ToDictionary(g => g.Key, g => g.First().iic.ImageId);

        foreach (var Entry in Entries)
        {
          // Example: sequence 7 holds image 10 at SeqImageNum 1 and image 11 at 2, so both rows
          // use 10 and show the same awards. A non-sequence image, or one whose sequence has no
          // first image here, uses its own ImageId.
          int IdForAwards = (Entry.iic.SeqId != 0 && FirstOfSeq.TryGetValue(Entry.iic.SeqId, out int FirstImageId)) ? FirstImageId : Entry.iic.ImageId;
          // Missing author and level lookups become empty strings, while a club id not in Clubs
          // leaves ClubShortName null.
          ImageList.Add(new CompImageItem()
          {
            AuthorId = Entry.i.AuthorId,
            AuthorImageId = Entry.i.AuthorImageId,
            AuthorName = Authors.GetValueOrDefault(Entry.i.AuthorId) ?? "",
            AwardText = string.Join("\r\n", Awards.Where(ag => ag.ImageId == IdForAwards).Select(ag => ag.AwardShortName)),
            ClubShortName = Clubs.GetValueOrDefault(Entry.iic.OrigClubId),
            CompInfo = CompInfo,
            CompLevelId = Entry.iic.CompLevelId,
            FileId = Entry.iic.FileId,
            ImageId = Entry.iic.ImageId,
            IsWildlife = Entry.i.Wildlife,
            LevelName = Levels.GetValueOrDefault(Entry.iic.CompLevelId) ?? "",
            LevelSequence = Entry.iic.CompLevelSequence,
            OrigClubId = Entry.iic.OrigClubId,
            Place = Entry.iic.Place,
            RealScore = Entry.iic.RealScore,
            SeqId = Entry.iic.SeqId,
            SeqImageNum = Entry.iic.SeqImageNum,
            Sequence = Entry.iic.Sequence,
            SourceImagePath = ICMGlobals.LocalImagePath(Entry.iic.ImageId, Entry.iic.FileId),
            ThumbExists = Thumbs.Contains(Entry.iic.ImageId),
            Title = Entry.i.Title,
            TitleOverride = Entry.iic.TitleOverride ?? "",
            VoteCount = Entry.iic.VoteCount,
            VoteValue = Entry.iic.VoteValue
          });
        }
      }
    }
    catch (Exception ex)
    {
      // The error is attached to the trace but not rethrown, so the finally still hands over
      // whatever rows were built.
      MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
      // Handed over even after an error, so the busy message is cleared.
      Grid.Dispatcher.BeginInvoke(new SetImageGridDataSourceDelegate(SetImageGridDataSource), Grid, ImageList);
    }
  }

  /* ---------------------------------------------------- 
 * METHOD:  SetImageGridDataSource()
 * PURPOSE: Finalizes the image grid data set. Can be used as a cross thread delegate.
 * RETURNS: None
 * NOTES:  None
 * ---------------------------------------------------- */
  delegate void SetImageGridDataSourceDelegate(RadGridView Grid, List<CompImageItem> ImageList);
  /// <summary>
  /// Runs on the grid's thread, queued by BeginInvoke from LoadImageList.
  /// </summary>
  void SetImageGridDataSource(RadGridView Grid, List<CompImageItem> ImageList)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SetImageGridDataSource");

      // Wrapping the list in an ObservableCollection lets btnImageDelete_Click cast ItemsSource
      // back and remove single rows, and the grid follows those removals.
      ObservableCollection<CompImageItem> ObsImageList = new ObservableCollection<CompImageItem>(ImageList);
      Grid.ItemsSource = ObsImageList;
      ICMGlobals.g_MainWindow.BusyTaskMessage = "";
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }

  }

  /// <summary>
  /// OldItems is filled for Remove, Replace and Move events and is null for Add and Reset, so
  /// ReleaseSubItems is called only for items carried by the first three.
  /// </summary>
  private void m_SelectedComps_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".m_SelectedComps_CollectionChanged");

      if (e.OldItems != null)
      {
        foreach (CompetitionInfo CompInfo in e.OldItems)
        {
          CompInfo.ReleaseSubItems();
        }
      }
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  private void btnImageEdit_Click(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnImageEdit_Click");
      // Expects the RadButton to sit directly in a GridViewCell whose DataContext is a
      // CompImageItem; any other layout makes the casts throw, which DebugNotify then reports.
      GridViewCell Cell = (GridViewCell)((RadButton)e.OriginalSource).Parent;
      CompImageItem CompImage = (CompImageItem)Cell.DataContext;

      // Mark the selected row 
      Cell.ParentRow.IsSelected = true;
      // Open dialog
      EditImageWindow EditImage = new EditImageWindow(CompImage)
      {
        Owner = Application.Current.MainWindow
      };
      bool? Result = EditImage.ShowDialog();
      // The grid is rebound only when the dialog returns true and g_RefreshImagesTab is set; the
      // flag is cleared first so that a later edit does not rebind unless it is set again.
      if (Result == true && ICMGlobals.g_RefreshImagesTab == true)
      {
        // Switch datasource to force UI refresh
        ICMGlobals.g_RefreshImagesTab = false;
        gridSelectedComps.ItemsSource = null;
        gridSelectedComps.ItemsSource = m_SelectedComps;
      }
    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  private void btnImageDelete_Click(object sender, RoutedEventArgs e)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".btnImageDelete_Click");
      GridViewCell Cell = (GridViewCell)((RadButton)e.OriginalSource).Parent;
      CompImageItem CompImageItem = (CompImageItem)Cell.DataContext;
      // Query to see if image is used in another competition
      using (ICMContextWrapper db = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
      {
        var EntitiesContext = db.ICMContext;
        // Yields true when the image has a row in any other competition; FirstOrDefault gives
        // false when there is none.
        var bMultiCompImage = (from iic in EntitiesContext.ImagesInCompetitions
                              where iic.ImageId == CompImageItem.ImageId &&
                                    iic.CompetitionId != CompImageItem.CompInfo.DBData.CompetitionId
                               select true).FirstOrDefault();
        string SubMessage = "";
        // Order matters: a shared image gets the shared message even when its ImageId is zero or
        // negative.
        if (bMultiCompImage == true)
        {
          SubMessage = "This image is used in other competitions. Your delete action will only remove this image from this competition. The image file and image in the member's Image Library is not affected. ";
        }
        else if (CompImageItem.ImageId <= 0)
        {
          SubMessage = "Since this image was never uploaded to the server, the image file will also be deleted. If you want to move this image to another competition, add the image first before deleting it from this competition. ";
        }
        else
        {
          SubMessage = "The image will NOT be deleted from the author's Image Library. Only the entry reference in this competition will be deleted. ";
        }

        if (ICMGlobals.g_WPFThemes.DisplayConfirm($"Are you sure you want to delete Image Id={CompImageItem.ImageId}, '{CompImageItem.Title}' from this competition? " +
          "\r\n\r\n" + SubMessage +
          "You can replace or revise images using the Edit button. ", this) != true)
        {
          return;
        }


        // Full removal applies only to an ImageId of zero or less that no other competition uses.
        // For example, ImageId -3 entered only here loses its ImageFile, its Images row, its
        // LocalImages rows and both local files. Any other image only loses its
        // ImagesInCompetitions row for this competition.
        if (CompImageItem.ImageId <= 0 && bMultiCompImage != true)
        {
          // New images only uploaded to server containing CompID>0. After that, the image ID always > 0.
          // New image for this competition only, so delete the Image and ImageFile
          var imfQuery = EntitiesContext.ImageFiles.Where(imf => imf.FileId == CompImageItem.FileId);
          ImageFile? imf = imfQuery.FirstOrDefault();
          if (imf != null)
          {
            EntitiesContext.ImageFiles.Remove(imf);
          }
          var imgQuery = EntitiesContext.Images.Where(i => i.ImageId == CompImageItem.ImageId);
          LorsaVik.Models.Image? img = imgQuery.FirstOrDefault();
          EntitiesContext.Images.Remove(img);
          // Remove any Local Images
          var LimQ = EntitiesContext.LocalImages.Where(i => i.ImageId == CompImageItem.ImageId);
          foreach (LocalImage OldLocImg in LimQ.ToList())
          {
            EntitiesContext.LocalImages.Remove(OldLocImg);
          }
          // Remove local image files
          string TempInputPath = ICMGlobals.LocalImagePath(CompImageItem.ImageId, CompImageItem.FileId, "");
          if (System.IO.File.Exists(TempInputPath) == true)
          {
            MELRADEXBase.DeleteFileIfExists(TempInputPath);
          }
          // Remove converted images
          TempInputPath = ICMGlobals.LocalImagePath(CompImageItem.ImageId, Guid.Empty, "");
          if (System.IO.File.Exists(TempInputPath) == true)
          {
            MELRADEXBase.DeleteFileIfExists(TempInputPath);
          }
        }
        else
        {
          var ImgCompQuery = EntitiesContext.ImagesInCompetitions.Where(iic => iic.ImageId == CompImageItem.ImageId && iic.CompetitionId == CompImageItem.CompInfo.DBData.CompetitionId);
          ImagesInCompetition? ImageCompetition = ImgCompQuery.FirstOrDefault();
          EntitiesContext.ImagesInCompetitions.Remove(ImageCompetition);
        }
        // Runs for both branches, clearing every award this competition granted to the image.
        _ = ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "delete from AwardsGranted where CompetitionId={0} and ImageId={1}",
                    CompImageItem.CompInfo.DBData.CompetitionId, CompImageItem.ImageId);

        // Commits the tracked removals; the change count is written to the log only when logging
        // is active.
        int NumChanges = ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);
        if (NumChanges > 0 && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
        {
          MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"{NumChanges:n0} updates saved. ");
        }

        // Remove from image grid list
        var ObsImageList = (ObservableCollection<CompImageItem>)Cell.ParentRow.GridViewDataControl.ItemsSource;

        // Sequence renumbering runs after the save while the item is still listed, which is why
        // ProcessImageDeletedFromSeq skips ImageId when it renumbers the grid rows.
        if (CompImageItem.SeqId != 0)
        {
          ProcessImageDeletedFromSeq(EntitiesContext, CompImageItem.ImageId, CompImageItem.SeqId, CompImageItem.CompInfo.DBData.CompetitionId, ObsImageList);
        }

        ICMGlobals.g_WPFThemes.DisplayAlert($"Image Id={CompImageItem.ImageId}, '{CompImageItem.Title}', has been deleted from this competition. " +
             ((CompImageItem.ImageId <= 0 && bMultiCompImage != true) ? "Your image file has also been deleted. " : ""));

        // Removing the item from the bound collection drops its row from the grid without a
        // reload.
        _ = ObsImageList.Remove(CompImageItem);
      }
      // Update competition properties
      CompImageItem.CompInfo.RefreshProperties();

    }
    catch (Exception ex)
    {
      ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  /// <summary>
  /// Removes ImageId from sequence SeqId and closes the gap it leaves in the ImageSeqs rows, the
  /// grid items and this competition's ImagesInCompetitions rows. When no ImageSeqs rows remain, a
  /// negative SeqId also has its Images row deleted and nothing is renumbered. Errors are rethrown
  /// to btnImageDelete_Click, which reports them.
  /// </summary>
  void ProcessImageDeletedFromSeq(ICMContext EntitiesContext, int ImageId, int SeqId, Guid CompId, ObservableCollection<CompImageItem>? ObsImageList)
  {
    int hMELRADEXTrace = 0;

    try
    {
      hMELRADEXTrace = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
      // In ImageSeqs the sequence's own id is the ImageId column and each member is a SubImageId,
      // so SeqId and ImageId fill those two columns.
      _ = ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "delete from ImageSeqs where ImageId={0} and SubImageId={1}", SeqId, ImageId);

      List<ImageSeq> imageSeqs = (from s in EntitiesContext.ImageSeqs
                                  where s.ImageId == SeqId
                                  orderby s.SeqImageNum
                                  select s).ToList();
      // The number of members left after the delete; it becomes the sequence's NumInSequence and
      // each row's SeqNumImages.
      int NewNumSeq = imageSeqs.Count;
      if (NewNumSeq == 0)
      {
        if (SeqId < 0)
          _ = ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "Delete from Images Where ImageId={0}", SeqId);
      }
      else
      {
        _ = ICMGlobals.g_cICMDb.ExecuteSqlCommand(EntitiesContext, "Update Images Set NumInSequence={0} Where ImageId={1}", NewNumSeq, SeqId);
        short SeqNum = 0;
        // Example: remaining SeqImageNum values 1, 3, 4 become 1, 2, 3; the tracked entities are
        // saved right after the loop.
        foreach (ImageSeq seq in imageSeqs)
        {
          SeqNum++;
          seq.SeqImageNum = SeqNum;
        }

        _ = ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);

        // FilteredList still holds the deleted item, and the loop below skips it, so with grid
        // items numbered 1, 2, 3 and the second one deleted, the others become 1 and 2.
        List<CompImageItem> FilteredList = (from CompImageItem imageItem in ObsImageList
                                            where imageItem.CompInfo.DBData.CompetitionId == CompId && imageItem.SeqId == SeqId
                                            orderby imageItem.SeqImageNum
                                            select imageItem).ToList();

        SeqNum = 0;
        foreach (CompImageItem seq in FilteredList)
        {
          if (seq.ImageId != ImageId)
          {
            SeqNum++;
            seq.SeqImageNum = SeqNum;
          }
        }

        // Read after the earlier save, these rows are renumbered from 1 in SeqImageNum order, and
        // each gets the new member count.
        List<ImagesInCompetition> iics = (from iic in EntitiesContext.ImagesInCompetitions
                                          where iic.CompetitionId == CompId && iic.SeqId == SeqId
                                          orderby iic.SeqImageNum
                                          select iic).ToList();
        SeqNum = 0;
        foreach (ImagesInCompetition iic in iics)
        {
          SeqNum++;
          iic.SeqImageNum = SeqNum;
          iic.SeqNumImages = (short)NewNumSeq;
        }
        _ = ICMGlobals.g_cICMDb.SaveChanges(EntitiesContext);
      }
    }

    catch (Exception ex)
    {
      MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
      throw;
    }
    finally
    {
      MELRADEXBaseSource.cMELRADEX.MELRADEXExit(hMELRADEXTrace);
    }
  }

  /// <summary>
  /// The flag keeps the Loaded handler from being attached more than once.
  /// </summary>
  void SubscribeToEvents()
  {
    if (_EventsSubscribed)
    {
      return;
    }

    _EventsSubscribed = true;
    Loaded += CompImagesControl_Loaded;
  }
}
}

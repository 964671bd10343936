/*
 * Central static state and helpers shared across the program, plus one-time startup wiring, image
 * file paths, image hashing, memory housekeeping, database backups and cached comment text.
 * AppInit builds the shared base object, theme, crypto and database objects, and must run before
 * anything uses g_cICMDb. Image files are grouped into folders of 10000 by id, and LocalImagePath
 * and CreateOutputPath must agree on that layout. The two comment dictionaries are loaded lazily
 * from the database under one lock, with club rows layered over base rows. ResetStdCommentText
 * clears both so the next read reloads them.
 */
using Azure.Core;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Collections.Generic;
using SPICryptoLib;
using GalbeTec;
using LorsaVik;
using VPEnumsLib;

namespace ICM {

  public static class ICMGlobals {
    /// <summary>
    /// Prefixed to the method name when SaveDBCopy registers its enter/exit call.
    /// </summary>
    private const string ModuleName = "ICMGlobals";

    /// <summary>
    /// Written only by AppInit, and only while still null, so g_cICMDb returns null until AppInit
    /// has run.
    /// </summary>
    private static ICMdb _cICMDb = null;
    public static ICMdb g_cICMDb => _cICMDb;
    public static bool g_DatabaseAvailable { get; set; } = false;
    public static bool g_IsJudging { get; set; } = true;
    public static bool g_SimulateDualScreen { get; set; } = false;
    /// <summary>
    /// Replaced with a new instance on every AppInit call, unlike the theme and database objects.
    /// </summary>
    internal static SPICrypto g_cCrypto = null;
    public static WPFTheme g_WPFThemes = null;
    public static bool g_RefreshImagesTab = false;

    public static LocalOptions g_LocalOptions { get; set; } = new LocalOptions();

    public static bool g_UseFullScreenDisplays { get; set; } = true;
    

    public static readonly int g_ClientVersion = 6;  // Minimum
    private static int _ClubId = 0;
    public static int g_ClubId {
      get { return _ClubId; }
      set {
        // Only assigns; changing the club does not clear the cached comment dictionaries, so
        // callers must also call ResetStdCommentText to load the new club's text.
        if (value != _ClubId) { 
          _ClubId = value;
        }
      }
    }
    private static string _ClubName = "(Organization not set)";
    public static string g_ClubName {
      get => _ClubName;
      set {
        // The title is only refreshed when the main window already exists; otherwise the name is
        // just stored.
        _ClubName = value;
        if (g_MainWindow != null) { 
          g_MainWindow.SetWindowTitle("Image Competition Manager - " + _ClubName);
        }
      }
    }
    public static string g_ClubShortName { get; set; } = null;
    internal static Dictionary<int, UserInfo> g_UserDictionary { get; set; } = new Dictionary<int, UserInfo>();
    internal static Dictionary<int, string> g_ClubNames { get; set; } = new Dictionary<int, string>();
    public static MainWindow g_MainWindow { get; set; } = null;
    public static bool g_BusyCancelRequested { get; set; } = false;

    /// <summary>
    /// Starts unsignaled (false).
    /// </summary>
    internal static System.Threading.ManualResetEvent g_ICMUpdateQueueHasItems = new(false);


   /// <summary>
    /// For both the local and remote copies of the images, compute their full path.
    /// </summary>
    /// <param name="ImageId"></param>
    /// <param name="FileId"></param>
    /// <param name="FileNameSuffix"></param>
    /// <returns></returns>
    internal static string LocalImagePath(int ImageId, Guid FileId, string FileNameSuffix = "")
    {
      // Worked example: ImageId 123456, empty FileId and suffix "_t" give DataRootFolder +
      // "Images\12\123456T_t.jpg", since integer division 123456 / 10000 is 12.
      string strPath = "";
      string strFileId = "";

      // !!! If you change this, you must also change the way in which the segment number is extracted to display the
      // title and name of the image!

      if (FileId == Guid.Empty)
      {
        // An empty Guid gets the single marker "T"; any other Guid gets "I" followed by its
        // default string form.
        strFileId = "T";
      }
      else
      {
        strFileId = "I" + FileId.ToString();
      }

      // Zero and negative ids go to the shared Temp folder; for example, -3 with an empty FileId
      // gives "Images\Temp\Temp-3T.jpg".
      if (ImageId <= 0)
      {
        strPath = ICMdb.DataRootFolder + $"Images\\Temp\\Temp{ImageId}{strFileId}{FileNameSuffix}.jpg";
      }
      else
      {
        strPath = ICMdb.DataRootFolder + $"Images\\{(ImageId / 10000)}\\{ImageId}{strFileId}{FileNameSuffix}.jpg";
      }
      return strPath;
    }

    internal static void CreateOutputPath(int ImageId)
    {
      // Builds the same folder that LocalImagePath uses. For ids of 0 or below, -3 / 10000 is 0,
      // so the path is overwritten with the Temp folder on the next lines.
      string strPath = ICMdb.DataRootFolder + $"Images\\{(ImageId / 10000)}";
      if (ImageId <= 0)
      {
        strPath = ICMdb.DataRootFolder + $"Images\\Temp";
      }
      if (!System.IO.Directory.Exists(strPath))
      {
        System.IO.Directory.CreateDirectory(strPath);
      }
    }

    public static void AppInit()
    {
      // The base object is created only once per process; when it is created, g_MainWindow must
      // already be set, because its AppVersion is read.
      if (!MELRADEXBaseSource.IsMELRADEXCommonInitialized)
      {
        string strAppName = "Image Competition Manager";
        LandaRia.MELRADEXBase.ProductIds nProductId = LandaRia.MELRADEXBase.ProductIds.Motif;
        string strVersion = g_MainWindow.AppVersion;
        string strFileVersion = MELRADEXBaseSource.MELRADEX_AssemblyFileVersion();
        MELRADEXBaseSource.cMELRADEX = new LandaRia.MELRADEXBase(strAppName, nProductId, strVersion, strFileVersion);
      }
      if (g_WPFThemes == null)
      {
        // Needs the base object from the block above and the running WPF Application, so the order
        // of these steps matters.
        g_WPFThemes = new WPFTheme(MELRADEXBaseSource.cMELRADEX, System.Windows.Application.Current);
      }
      g_cCrypto = new SPICrypto(MELRADEXBaseSource.cMELRADEX);
      if (g_cICMDb == null)
      {
        _cICMDb = new ICMdb(MELRADEXBaseSource.cMELRADEX);
      }
    }

    /// <summary>
    /// Returns "" for a null or zero-sized image; otherwise the SHA-512 of the bytes supplied by
    /// clsImaging, as Base64. That is 64 bytes, encoded as 88 characters.
    /// </summary>
    public static string ComputeImageHash(System.Windows.Media.Imaging.BitmapFrame SourceImage, SPIImagingLib.SPIImaging clsImaging)
    {

      if ((SourceImage == null) || (SourceImage.PixelHeight == 0) || (SourceImage.PixelWidth == 0))
      {
        return "";
      }

      SPICryptoLib.SPICrypto.Hash cHash = new SPICryptoLib.SPICrypto.Hash(SPICrypto.Hash.Provider.Sha512);
      byte[] arrBytes = clsImaging.ImageBytesForHash(SourceImage);
      string strHash = cHash.Calculate(arrBytes, 0, arrBytes.Count()).Base64;
      cHash.Dispose();
      cHash = null;
      return strHash;
    }

    /// <summary>
    /// Checks run at most every 30 seconds; the first call checks immediately.
    /// </summary>
    private static DateTime GarbageCollect_NextMemoryCheck = DateTime.UtcNow;
    /// <summary>
    /// GC.GetTotalMemory reports bytes, so this starting threshold is 50 MB.
    /// </summary>
    private static long GarbageCollect_GarbageTrigger = 50 * 1024 * 1024;
    internal static bool GarbageCollect()
    {
      bool bCountersReset = false;

      bCountersReset = false;
      if (DateTime.UtcNow > GarbageCollect_NextMemoryCheck)
      {
        long lngMemoryKB = GC.GetTotalMemory(false);
        // Example: if managed memory is 120 MB after a collection, the next collection waits until
        // it exceeds 170 MB. Returns true only when a collection actually ran.
        if (lngMemoryKB > GarbageCollect_GarbageTrigger)
        {
          // Note this generates a significant delay. Perform it sparingly.
          System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
          System.GC.Collect();
          bCountersReset = true;
          long lngMemoryKB_Post = GC.GetTotalMemory(true);
          GarbageCollect_GarbageTrigger = lngMemoryKB_Post + (50 * 1024 * 1024);

          if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
          {
            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"---- Garbage collected {(lngMemoryKB_Post - lngMemoryKB) / 1024:n0}K, Total Managed Memory= {lngMemoryKB_Post / 1024:n0}K", true);
          }
        }
        GarbageCollect_NextMemoryCheck = DateTime.UtcNow.AddSeconds(30);
      }
      return bCountersReset;
    }

    internal static void SaveDBCopy()
    {
      int nRtn = 0;
      try
      {
        // The value returned here is passed back to MELRADEXExit in the finally block, so enter
        // and exit stay paired even when an exception occurs.
        nRtn = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SaveDBCopy");

        // Remove obsolete backups, i.e. older than 90 days
        DateTime dtNowMinus90Days = DateTime.UtcNow.AddDays(-90);
        System.IO.DirectoryInfo cDirInfo = new System.IO.DirectoryInfo(ICMdb.DataRootFolder);
        // Only .bak files directly in the data root are considered; age is measured by their last
        // write time in UTC.
        foreach (var file in cDirInfo.EnumerateFiles("*.bak", System.IO.SearchOption.TopDirectoryOnly))
        {
          if (file.LastWriteTimeUtc < dtNowMinus90Days)
          {
            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
            {
              MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Deleting the obsolete backup dated {file.LastWriteTime}, FileName={file.Name}", true);
            }
            LandaRia.MELRADEXBase.DeleteFileIfExists(file.FullName);
          }
        }

        const int MaxSavesPerDay = 9;
        for (int i = 1; i <= MaxSavesPerDay; i++)
        {
          // The name is the database path minus its last three characters, a comma, today's local
          // date as yyyy-MM-dd, a dash, the slot number, and ".bak". The first free slot from 1 to
          // 9 is used; if all nine exist, no copy is made that day.
          string fn = $"{ICMdb.DatabaseFilePath[..^3]},{DateTime.Today:yyyy-MM-dd}-{i}{".bak"}";
          if (!System.IO.File.Exists(fn))
          {
            System.IO.File.Copy(ICMdb.DatabaseFilePath, fn); // Save a backup. May fail if the file is in use.
            break;
          }
        }

      }
      catch (Exception e)
      {
        // Failures are reported through the theme object rather than rethrown.
        g_WPFThemes.DebugNotify(e);
      }
      finally
      {
        MELRADEXBaseSource.cMELRADEX.MELRADEXExit(nRtn);
      }

      return;
    }

    /// <summary>
    /// Guards both comment caches and the reset, so a reload and a reset cannot interleave.
    /// </summary>
    private static object _LockLists = new object();
    /// <summary>
    /// Starts as null, so the first read of StdCommentText loads it from the database, and again
    /// after ResetStdCommentText sets it to null.
    /// </summary>
    private static Dictionary<int, string> _StdCommentText = null;
    /// <summary>
    /// The base rows (club 0, empty locale) must not repeat a StdCmtId, because ToDictionary throws
    /// on a duplicate key.
    /// </summary>
    public static Dictionary<int, string> StdCommentText
    {
      get
      {
        lock (_LockLists)
        {
          if (_StdCommentText == null)
          {
            using (var ctx = g_cICMDb.CreateICMContextWrapper())
            {
              var ICMContext = ctx.ICMContext;

              // FIrst, Select Base Dictionary (ClubId == 0, Locale == "")
              var tbl = from c in ICMContext.ReviewStdCmts2s
                        where ((c.ClubId == 0) && (c.Locale == "") && (c.CommentType <= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.MaxStdCommentType))
                        select new { c.StdCmtId, c.Comment };

              _StdCommentText = tbl.ToDictionary(x => x.StdCmtId, x => x.Comment);

              // Then select specific Dictionary for the current club
              var tbl2 = from c in ICMContext.ReviewStdCmts2s
                         where ((c.ClubId == g_ClubId) && (c.CommentType <= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.MaxStdCommentType))
                         select new { c.StdCmtId, c.Comment };

              // Club rows are not filtered by locale. Example: base {5:"A"}, club rows {5:"",
              // 7:"B"} give {7:"B"}, because id 5 is removed and id 7 is added.
              foreach (var itm in tbl2.ToList())  // Add or overwrite the ICMSponsor entries
              {
                if (_StdCommentText.ContainsKey(itm.StdCmtId))
                {
                  if (string.IsNullOrEmpty(itm.Comment))
                  {
                    _StdCommentText.Remove(itm.StdCmtId); // A blank comment means delete it and fallback to ICM
                  }
                  else
                  {
                    _StdCommentText[itm.StdCmtId] = itm.Comment;
                  }
                }
                else
                {
                  _StdCommentText.Add(itm.StdCmtId, itm.Comment);
                }
              }
            }
          }
          return _StdCommentText;
        }
      }
    }
    public static void ResetStdCommentText()
    {
      lock (_LockLists)
      {
        _StdCommentText = null;
        _CritiqueSliderText = null;
      }
    }

    private static Dictionary<VPEnums.ReviewStdCmts_Type, string> _CritiqueSliderText = null;
    /// <summary>
    /// Holds only types Slider1 through Slider6, keyed by comment type, and is loaded on first read
    /// in the same way as StdCommentText.
    /// </summary>
    public static Dictionary<VPEnums.ReviewStdCmts_Type, string> CritiqueSliderText
    {
      get
      {
        lock (_LockLists)
        {
          if (_CritiqueSliderText == null)
          {
            using (var ctx = g_cICMDb.CreateICMContextWrapper())
            {
              var ICMContext = ctx.ICMContext;

              // First, select Base Dictionary (ClubId == 0, Locale == "")
              // Note stdCommentText (0,1) = Basic Fix and basic Improve
              var tbl = from c in ICMContext.ReviewStdCmts2s
                        where ((c.ClubId == 0) && (c.Locale == "") &&
                                ((c.CommentType >= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.Slider1) &&
                                 (c.CommentType <= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.Slider6)))
                        select new { c.CommentType, c.Comment };

              _CritiqueSliderText = tbl.ToDictionary(x => (VPEnums.ReviewStdCmts_Type)x.CommentType, x => x.Comment);

              // Then select specific Dictionary for the current club
              var tbl2 = from c in ICMContext.ReviewStdCmts2s
                         where ((c.ClubId == g_ClubId) && 
                                ((c.CommentType >= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.Slider1) &&
                                 (c.CommentType <= (int)VPEnumsLib.VPEnums.ReviewStdCmts_Type.Slider6)))
                         select new { c.CommentType, c.Comment };

              // Unlike StdCommentText, club rows here only overwrite or remove types already
              // present in the base rows; a club row for a type missing from the base is ignored.
              foreach (var itm in tbl2.ToList())  // Add or overwrite the ICMSponsor entries
              {
                var sliderType = (VPEnums.ReviewStdCmts_Type)itm.CommentType;
                if (_CritiqueSliderText.ContainsKey(sliderType))
                {
                  if (string.IsNullOrEmpty(itm.Comment))
                  {
                    _CritiqueSliderText.Remove(sliderType); // A blank comment means delete it and fallback to ICM
                  }
                  else
                  {
                    _CritiqueSliderText[sliderType] = itm.Comment;
                  }
                }
              }
            }
          }
          return _CritiqueSliderText;
        }
      }
    }
    /// <summary>
    /// No value is set explicitly, so the members are numbered 0 to 5 in declared order.
    /// </summary>
    internal enum Comp_LocalImagesOption
    {
      None,           // Do not save the local image
      AutoThumbs,     // Create and save smaller thumbnail (used to display on the preview screen)
      AutoFull,       // Create and save image at full resolution
      AlwaysThumbs,   // Save the image at thumbnail resolution, as passed to us in the argument
      AlwaysFull,     // Save the image as is, full resolution from the contest or the local dir
      OnlyThumbs      // Esp for the local copy
    }    
  }
}

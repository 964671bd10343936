using Microsoft.Win32;
using LandaRia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;

// THIS SOURCE HAS BEEN PORTED TO C# FROM THE SPISTDBASEW.BAS VB6 SOURCE FILE

namespace VallaDex
{
    public partial class SPIBaseW : IDisposable
    {
        /////////////////////////////////////////////////////////////////////////////////////////
        /// DECLARATIONS
        /////////////////////////////////////////////////////////////////////////////////////////

        #region DECLARATIONS

        #region CLASS DECLARATIONS

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

        // Cached state of HighResTimer ...
        private static bool HighResTimer_Initialized;
        private static long HighResTimer_Frequency;
        private static bool HighResTimer_UseHighRes;
        private static double HighResTimer_BaseValue;
        private static long HighResTimer_LastTimerValue;

        // Cached timer device capabilities of SleepHighRes ...
        private static TIMECAPS SleepHighRes_TimeCaps;

        #endregion // CLASS DECLARATIONS

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member

        #endregion // DECLARATIONS

        #region INTERFACE SUBROUTINES AND FUNCTIONS

        //***************************************************
        // Class Interface Subroutines And Functions

        public static string SPI_ExceptionDetailsMessage(ExceptionDetail ExceptionDet)
        {
            // Builds one line per level of the ExceptionDetail chain, outermost first. A null
            // argument never enters the loop and gives an empty string.
            StringBuilder Err = new(512);
            for (ExceptionDetail nextdet = ExceptionDet; nextdet != null; nextdet = nextdet.InnerException)
            {
                // The line break goes between levels only, so the text has no leading or trailing
                // newline.
                if (Err.Length > 0)
                {
                    Err.Append(Environment.NewLine);
                }
                // The type name is prefixed unless it ends with "SPIException" or the message
                // already begins with it, so the name never appears twice. For example, Type
                // "System.IO.IOException" with Message "Disk full" gives "System.IO.IOException:
                // Disk full".
                if (!nextdet.Type.EndsWith("SPIException") && !nextdet.Message.StartsWith(nextdet.Type))
                {
                    Err.Append(nextdet.Type);
                    Err.Append(": ");
                }
                Err.Append(nextdet.Message);
            }
            return Err.ToString();
        }

        /// <summary>
        /// Return a true/false indicating whether all names in the string array are in the Verification skip list.
        /// </summary>
        /// <param name="subasms"></param>
        /// <returns>A boolean that states whether the subasms were found on the skip verification list.</returns>
        public static bool TrapSkipVerifications(AssemblyName[] subasms)
        {
            // Returns false as soon as one entry of subasms has a match in the strong-name
            // verification skip list. Otherwise it returns true, including for an empty array.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\StrongName\\Verification", false) as RegistryKey)
            {
                // If the key is missing then verification must be on ...
                if (key == null || key.SubKeyCount == 0) { key?.Close(); return true; }

                // Get subkeys ...
                List<string> asmnames = new();
                foreach (string valname in key.GetSubKeyNames())
                {
                    // Only the text before the first comma of each subkey name is kept. It is
                    // compared with AssemblyName.Name case-sensitively, so a subkey
                    // "MyLib,<token>" matches an assembly named "MyLib".
                    asmnames.Add(valname.Split(',')[0]);
                }
                key.Close();

                foreach (AssemblyName name in subasms)
                {
                    if (asmnames.Contains(name.Name))
                    {
                        // Returning from inside the using block still disposes the key.
                        return false;
                    }
                }
            }
            return true;
        }



        // True when the current operating system is a workstation.
        public bool IsWorkstation
        {
            get
            {
                OSVERSIONINFOEX osver;
                osver = new();
                // GetVersionEx reads this size to know that the extended structure is being
                // filled.
                osver.dwOSVersionInfoSize = Marshal.SizeOf(osver);

                // The result is ignored. If the call fails, the zero-initialized wProductType
                // stays 0 and the property returns false.
                _ = GetVersionEx(ref osver);

                return osver.wProductType == OSProductTypes.VER_NT_WORKSTATION;
            }
        }


        // This subroutine returns a UNC path to a standalone PC drive share. Any non-drive paths are returned
        // as is. This subroutine will not verify the correctness of input paths.
        // Inputs:
        //     Path                - A file/network path.
        //                           A UNC path is recognized with \\COMPUTER\SHARE\<folder>\<file>.<ext>.
        //                           Computername can be a period ('.') which indicates the local
        //                           computer name (in lowercase).
        //                           NetWare Z.CN.O nodes will have the "Z." left out.
        //                           Banyan paths are expected to be lowercase.
        //                           IP address servers can be written as XXX.XXX.XXX.XXX.
        //   
        // Return: The UNC path.

        public string SPI_UNCPath(string Path)
        {
            string ret;
            int bufflen;
            IntPtr bptr;
            int ttot;
            string drive;
            string dir;
            ret = null;
            bptr = IntPtr.Zero;
            // 260 is both the size allocated for the remote name and the size passed to
            // WNetGetConnection, which may update bufflen.
            bufflen = 260;
            ttot = 0;

            try
            {
                // The SPIEnter result is handed to SPIExit in the finally block. ttot stays 0 if
                // SPIEnter itself throws.
                ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_UNCPath", MELRADEXBase.EnterExitTraceLevels.Gross);

                // Leading and trailing spaces are trimmed only from the result. The tests below
                // examine Path as given. A null Path throws here, and the exception is logged and
                // rethrown.
                ret = Path.Trim(' ');

                // A path that already starts with \\ is returned trimmed, without any lookup.
                if (MELRADEXBase.Left(Path, 2) == @"\\")
                {
                    // Already a UNC path ...
                }
                else if (Path.Length >= 2 && Path.Substring(1, 1) == ":")
                {
                    // drive is the uppercase "X:" form, and dir keeps everything after it. For
                    // example, "x:\data\a.txt" with X: mapped to \\srv\share gives
                    // "\\srv\share\data\a.txt".
                    drive = Path.Substring(0, 2).ToUpper();
                    dir = Path.Substring(2);
                    bptr = SPI_MemoryAllocate(bufflen);

                    // A nonzero result, as for a local or unmapped drive, leaves ret as the
                    // trimmed input.
                    if (WNetGetConnection(drive, bptr, ref bufflen) == 0)
                    {
                        ret = Marshal.PtrToStringUni(bptr) + dir;
                    }
                }
            }
            catch (Exception Exc)
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Informational,
                MELRADEXBase.EventCategory.Success, Exc, "");
                throw;
            }
            finally
            {
                // The buffer is released in finally, so it is freed even when the lookup or the
                // string conversion throws.
                if (bptr != IntPtr.Zero)
                {
                    SPI_MemoryFree(ref bptr);
                }
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
            }

            return ret;
        }


        // This subroutine effectively breaks a string into form elements without a known schema.
        // The parts are returned in a structure. A check is made to ensure that the indicated drive and file
        // portions exist.

        //Inputs:
        //    Path       - A file/network path.
        //                   A UNC path is recognized with \\SERVER\SHARE\<folder>\<file>.<ext>.
        //                   ServerName can be a period ('.') which indicates the local
        //                   computer name (in lowercase).
        //                   NetWare Z.CN.O nodes will have the "Z." left out.
        //                   Banyan paths are expected to be lowercase.
        //                   IP address servers can be written as XXX.XXX.XXX.XXX.
        //   Options           - 1 = check only the drive portion of the path, and store the drive portion in SPIPathParts
        //                       2 = check only the directory portion of the path, and store the drive and directory
        //                           portions of the path in SPIPathParts
        //                       4 = check the drive, directory, and file portions of the path and store the pieces in SPIPathParts
        //   Expand    - Expand environment variables
        //   FullPath  - Use full path names
        //   ConvertToUNC - Always return a UNC type path. If the paths provided are not UNC, they are converted to UNC
        //            paths, assuming that they are for a local drive (which can be locally mapped).

        public void SPI_SplitPath(string Path, ref SPIPathParts PathParts, PathPartFlags Options = PathPartFlags.DontVerify,
        bool Expand = false, bool FullPath = false, bool ConvertToUNC = true, bool TestNetWare = false, bool TestBanyan = false)
        {
            SPIPathParts PathPrts;
            int ttot = 0;
            // A fresh structure replaces PathParts on every call, so no value from a previous call
            // remains. PathParts is passed by ref and filled in place, so after an exception the
            // caller sees whatever was set up to that point.
            PathPrts = new SPIPathParts();
            try
            {
                ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_SplitPath", MELRADEXBase.EnterExitTraceLevels.Gross);

                PathParts = PathPrts;

                PathParts.NetType = NetworkTypes.Unknown;

                // Empty or whitespace input returns with only NetType set. Every string field is
                // then null and PathType is 0.
                if (string.IsNullOrWhiteSpace(Path))
                {
                    return;
                }

                // fldr\fldr\fldr
                if (FullPath) { PathParts.Path = SPI_FullPath(Path, Expand); }
                else if (Expand)
                {
                    // Expand environment variables in the input path ...
                    if (Path.IndexOf("%") + 1 > 0)
                    {
                        PathParts.Path = Environment.ExpandEnvironmentVariables(Path);
                    }
                    else
                    {
                        PathParts.Path = Path;
                    }
                }
                else
                {
                    PathParts.Path = Path;
                }

                // "\\?\UNC\srv\share" becomes "\\srv\share": Substring(7) keeps the last backslash
                // of the prefix, and one more is added in front. "\\?\C:\dir" becomes "C:\dir".
                if (PathParts.Path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                {
                    // NT 5 long UNC path begins with \\?\UNC\
                    PathParts.Path = @"\" + PathParts.Path.Substring(7);
                }
                else if (PathParts.Path.StartsWith(@"\\?\", StringComparison.Ordinal))
                {
                    // NT 5 long path begins with \\?\xxx
                    PathParts.Path = PathParts.Path.Substring(4);
                }

                // This runs after the \\?\ prefix is removed, so SPI_UNCPath sees a plain "X:"
                // path. A mapped drive letter is replaced here by its share, and such paths then
                // take the UNC branch below.
                if (ConvertToUNC)
                {
                    // Convert a local path to UNC (file/dir/drive/share)
                    PathParts.Path = SPI_UNCPath(PathParts.Path);
                }

                // Store the whole path in case the input length changes ...
                PathParts.Path = MELRADEXBaseSource.cMELRADEX.MELRADEX_NoBackslashAtEnd(PathParts.Path, @"\");

                int curStrLength = PathParts.Path.Length;
                // Anything shorter than two characters after the trailing backslash is removed
                // stops here, with Directory and PathType unset.
                if (curStrLength < 2)
                {
                    return;
                }

                // This is the separator for directory parsing. The URL branch switches it to "/".
                string dchSplit = @"\";
                // Assume default dir for an input like filename.ext ...
                PathParts.Directory = dchSplit;

                // This string is a UNC path? ...
                int ofs;
                // From here on, ofs and the other positions are 1-based (IndexOf + 1), so 0 means
                // not found.
                if (PathParts.Path.Substring(0, 2) == @"\\")
                {
                    // Format is \\server\share
                    PathParts.PathType = SPIPathTypes.PathIsShare;

                    PathParts.IsUNC = true;

                    // ofs is the 1-based position of the backslash after the server name. For
                    // example, "\\srv\share\d\f.txt" gives ofs 6 and ServerName "srv".
                    ofs = PathParts.Path.IndexOf(@"\", 2) + 1;
                    if (ofs == 0)
                    {
                        // Path is to the computer not a drive
                        PathParts.ServerName = PathParts.Path.Substring(2);
                    }
                    else
                    {
                        PathParts.ServerName = PathParts.Path.Substring(2, ofs - 3);
                        // Test for NetWare drives ...
                        string Path2 = PathParts.Path.Substring(ofs - 1);
                        // Path2 begins at that backslash, e.g. "\share\d\f.txt". Position p in
                        // Path2 is therefore position p + ServerName.Length + 2 in Path.
                        int nwpos = 1;
                        int NWDirPos;
                        // The NetWare test looks for a segment with an underscore followed by a
                        // '.' before the next backslash. Each pass resumes at the backslash after
                        // the last underscore tried, so the loop ends once no underscore remains.
                        while (TestNetWare)
                        {
                            int nwUnderscorePos = (Path2.IndexOf("_", nwpos - 1)) + 1;
                            if (nwUnderscorePos == 0)
                            {
                                // no Novell signature found, or the structure doesn't match
                                break;
                            }
                            int NWPos1 = (Path2.IndexOf(".", nwUnderscorePos - 1)) + 1;
                            NWDirPos = Path2.LastIndexOf(@"\", nwUnderscorePos - 1) + 1;

                            nwpos = Path2.IndexOf(@"\", nwUnderscorePos - 1) + 1;
                            if (nwpos == 0)
                            {
                                nwpos = Path2.Length + 1;
                            }
                            // On a match, the original server becomes NDSTree, and the text
                            // between the preceding '.' or backslash and the underscore becomes
                            // ServerName. For example, "\\TREE\SRV_VOL.OU\dir\f.txt" gives NDSTree
                            // "TREE", ServerName "SRV" and Drive "\\TREE\SRV_VOL.OU".
                            if (NWPos1 > 0 && NWPos1 < nwpos)
                            {
                                // Confirm that what we have is actually a NetWare drive ...
                                PathParts.NDSTree = PathParts.ServerName;
                                nwpos = Path2.LastIndexOf(".", nwUnderscorePos - 1) + 1;
                                if (nwpos < NWDirPos)
                                {
                                    nwpos = NWDirPos;
                                }
                                PathParts.ServerName = Path2.Substring(nwpos, nwUnderscorePos - (nwpos + 1));
                                ofs = Path2.IndexOf(@"\", nwUnderscorePos - 1) + 1;
                                if (ofs == 0)
                                {
                                    ofs = Path2.Length + 1;
                                }
                                // This converts the Path2 position into a Path position, because
                                // the old server name and the two leading backslashes precede
                                // Path2. In the example, 12 + 4 + 2 = 18, the 1-based position of
                                // the backslash before "dir".
                                ofs = ofs + PathParts.NDSTree.Length + 2;
                                PathParts.Drive = PathParts.Path.Substring(0, ofs - 1);
                                break;
                            }

                            if (nwpos <= 0)
                            {
                                // Novell signature not found ...
                                break;
                            }
                        }

                        // The Banyan test runs only when NetWare did not set Drive.
                        if (string.IsNullOrWhiteSpace(PathParts.Drive) & TestBanyan)
                        {
                            // Test for Banyan drives ...
                            nwpos = PathParts.ServerName.IndexOf("@") + 1;
                            // A server name that contains '@' is used whole as share and drive,
                            // and ServerName keeps the text before the first '@'. For example,
                            // "\\svc@grp@org\dir" gives ShareName "svc@grp@org" and ServerName
                            // "svc".
                            if (nwpos != 0)
                            {
                                // This is true when no share name is indicated, and no "\" is included in the path ...
                                PathParts.ShareName = PathParts.ServerName;
                                PathParts.Drive = @"\\" + PathParts.ServerName;
                                PathParts.ServerName = PathParts.ServerName.Substring(0, nwpos - 1);
                            }
                            else
                            {
                                // Otherwise the first segment after the server is checked for an
                                // '@'. For example, "\\host\svc@grp@org\dir" gives Drive
                                // "\\host\svc@grp@org", ShareName "svc@grp@org" and ServerName
                                // "svc". ofs moves to the backslash before "dir".
                                nwpos = PathParts.Path.IndexOf("@", ofs) + 1;
                                NWDirPos = PathParts.Path.IndexOf(@"\", ofs) + 1;
                                // Confirm that what we have is actually a Banyan drive ...
                                if (NWDirPos == 0)
                                {
                                    NWDirPos = PathParts.Path.Length + 1;
                                }
                                if (nwpos > 0 && nwpos < NWDirPos)
                                {
                                    ofs = NWDirPos;
                                    PathParts.Drive = PathParts.Path.Substring(0, ofs - 1);
                                    NWDirPos = PathParts.Path.LastIndexOf(@"\", nwpos - 1) + 1;
                                    PathParts.ShareName = PathParts.Drive.Substring(NWDirPos);
                                    PathParts.ServerName = PathParts.Path.Substring(NWDirPos, nwpos - (NWDirPos + 1));
                                }
                            }
                        }

                        // For a plain share, nwpos marks the first share character and ofs moves
                        // to the backslash after the share. "\\srv\share\d\f.txt" gives Drive
                        // "\\srv\share", ShareName "share" and ofs 12. With no backslash after the
                        // share, ofs becomes 0 and parsing stops after the drive check.
                        if (string.IsNullOrWhiteSpace(PathParts.Drive))
                        {
                            // Not NetWare too ...
                            nwpos = ofs + 1;
                            ofs = PathParts.Path.IndexOf(@"\", ofs) + 1;
                            if (ofs == 0)
                            {
                                PathParts.Drive = PathParts.Path;
                            }
                            else
                            {
                                PathParts.Drive = PathParts.Path.Substring(0, ofs - 1);
                            }
                            PathParts.ShareName = PathParts.Drive.Substring(nwpos - 1);
                        }
                    }
                }
                else if (PathParts.Path.Substring(1, 1) == ":")
                {
                    // Next up, drives ... (remember that UNC paths are also drives)
                    // Format is d:\  (d is the drive letter)
                    PathParts.ServerName = MELRADEXBaseSource.cMELRADEX.MELRADEX_GetComputerName();
                    // The length is at least 2 here, so the ':' test above cannot run past the
                    // end. ofs 3 points just past "X:", so "C:\dir\f.txt" continues with
                    // "\dir\f.txt".
                    PathParts.PathType = SPIPathTypes.PathIsDrive;
                    PathParts.IsUNC = false;
                    PathParts.Drive = PathParts.Path.Substring(0, 2);
                    ofs = 3;
                }
                else
                {
                    // Then try URL's (e.g. ftp://server/directory/file.ext  file://server/directory)
                    ofs = PathParts.Path.IndexOf(@"://") + 1;
                    if (ofs > 0)
                    {
                        dchSplit = "/";
                        PathParts.IsUNC = false;
                        PathParts.IsFTP = true;
                        PathParts.PathType = SPIPathTypes.PathIsURL;
                        PathParts.ProtocolStr = PathParts.Path.Substring(0, ofs + 2);
                        ofs = PathParts.Path.IndexOf(dchSplit, PathParts.ProtocolStr.Length) + 1;
                        if (ofs == 0)
                        {
                            ofs = PathParts.Path.Length + 1;
                        }
                        PathParts.ServerName = PathParts.Path.Substring(PathParts.ProtocolStr.Length, ofs - (PathParts.ProtocolStr.Length + 1));
                        PathParts.Drive = @"ftp://" + PathParts.ServerName;
                    }
                    else
                    {
                        // A relative path with no drive, share or scheme stops here with Directory
                        // "\" and PathType 0, unless FullPath has already made it absolute.
                        return;
                    }
                }

                // This check runs only when Options is exactly VerifyDrive. URLs are not checked.
                if (Options == PathPartFlags.VerifyDrive)
                {
                    if (PathParts.PathType != SPIPathTypes.PathIsURL)
                    {
                        PathParts.DriveExists = Directory.Exists(PathParts.Drive);
                    }
                }

                // Nothing follows the drive or share.
                if (ofs >= PathParts.Path.Length) { return; }

                if (ofs == 0) { return; }

                // fldr\fldr\fldr ...
                string Path3 = PathParts.Path.Substring(ofs - 1);
                // Path3 starts at the separator after the drive or share, e.g. "\dir\f.txt".
                if (Path3.Length == 0) { return; }

                // Find the dir boundary in fldr\fldr\fldr ...
                ofs = Path3.LastIndexOf(dchSplit) + 1;
                // With no separator past the first character, as in "\f.txt", the whole remainder
                // becomes the directory with a trailing separator, and no file part is split off.
                if (ofs <= 1)
                {
                    // If no directories, the directory is the root of the drive.
                    PathParts.Directory = MELRADEXBaseSource.cMELRADEX.MELRADEX_BackslashAtEnd(Path3, dchSplit);
                    ofs = 0;
                }
                else
                {
                    // Directory keeps both separators: "\dir\f.txt" gives "\dir\" and leaves
                    // "f.txt" for the file step.
                    PathParts.Directory = Path3.Substring(0, ofs);
                }

                // This check runs only when Options is exactly VerifyDir. Drive + Directory forms
                // a path such as "\\srv\share\dir\".
                if (Options == PathPartFlags.VerifyDir)
                {
                    PathParts.DirectoryExists = Directory.Exists(PathParts.Drive + PathParts.Directory);
                    if (PathParts.DirectoryExists) { PathParts.DriveExists = true; }
                    else { PathParts.DriveExists = Directory.Exists(PathParts.Drive); }
                }

                // From here on, PathType no longer shows whether the path was a drive, share or
                // URL. IsUNC, IsFTP and Drive still carry that.
                PathParts.PathType = SPIPathTypes.PathIsDir;

                // Path goes beyond the directory level ...
                if (ofs == 0) { return; }

                // file.ext
                Path3 = Path3.Substring(ofs);
                curStrLength = Path3.Length;
                if (curStrLength == 0) { return; }

                // Parse out the file extension ...
                ofs = Path3.LastIndexOf(".") + 1;
                // ofs > 1 ignores a leading dot, so ".profile" has no extension. "f.txt" gives
                // File "f" and Ext ".txt". "a.b.c" gives File "a.b" and Ext ".c".
                if (ofs > 1)
                {
                    PathParts.RawFile = Path3;
                    PathParts.File = Path3.Substring(0, ofs - 1);
                    PathParts.Ext = Path3.Substring(ofs - 1, curStrLength - ofs + 1);
                }
                else
                {
                    PathParts.RawFile = Path3;
                    PathParts.File = Path3;
                    PathParts.Ext = "";
                }

                if (Options == PathPartFlags.VerifyFile)
                {
                    // This tests the whole, possibly converted, path. A file that is found also
                    // sets the directory and drive flags.
                    PathParts.FileExists = File.Exists(PathParts.Path);
                    if (PathParts.FileExists)
                    {
                        PathParts.DirectoryExists = true;
                        PathParts.DriveExists = true;
                    }
                    else
                    {
                        PathParts.DirectoryExists = Directory.Exists(PathParts.Drive + PathParts.Directory);
                        if (PathParts.DirectoryExists)
                        {
                            PathParts.DriveExists = true;
                        }
                        else
                        {
                            PathParts.DriveExists = Directory.Exists(PathParts.Drive);
                        }
                    }
                }

                PathParts.PathType = SPIPathTypes.PathIsFile;
            }
            catch (Exception exc)
            {
                // Any failure, including one from SPI_UNCPath, reaches the caller as an
                // MELRADEXException.
                throw new MELRADEXException(MELRADEXBaseSource.cMELRADEX, exc, 0, "", MELRADEXBase.EventSeverity.UnexpectedGeneralFailure,
                    MELRADEXBase.EventCategory.DetailedDebugging, "");
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
            }
        }


        // Strip off extraneous qualifiers on a path (folders)...
        public string SPI_FullPath(string Path, bool Expand = true)
        {
            string ret;
            // Environment variables are expanded only when the path contains a '%'.
            if (Expand && Path.IndexOf("%") + 1 > 0)
            {
                ret = Environment.ExpandEnvironmentVariables(Path);
            }
            else
            {
                ret = Path;
            }
            // URLs are returned as expanded, without going through FileInfo. Other paths are made
            // absolute, with a relative one resolved against the current directory.
            if (ret.IndexOf("://") + 1 > 0)
            {
                return ret;
            }
            return new FileInfo(ret).FullName;
        }


        // This subroutine allocates and zeroes a block of unmanaged memory.
        // When debugging or memory statistics are active, the block is guarded by header and trailer
        // markers and recorded in the memory trace table.
        //
        // Returns:   An IntPtr to the allocated memory.
        // 
        // Note: Memory allocated here *must* be released by SPI_MemoryFree.

        public IntPtr SPI_MemoryAllocate(int BytesNeeded)
        {
            IntPtr SPI_MemoryAllocateRet = default;
            nint ptrBlock = new(0);
            MemoryMarker memmarkr;
            int markersize;

            // Without debug mode or memory statistics, the block comes straight from AllocHGlobal.
            // It gets no markers and no trace entry, and its contents are not zeroed.
            // SPI_MemoryFree releases such a block directly.
            if ((!MELRADEXBaseSource.cMELRADEX.DebugMode) && !MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.MemoryStatsActive)
            {
                SPI_MemoryAllocateRet = Marshal.AllocHGlobal(BytesNeeded);
                return SPI_MemoryAllocateRet;
            }

            memmarkr = new();
            // The layout is header marker, BytesNeeded user bytes, trailer marker, all in one
            // AllocHGlobal block. With a marker size m, a request for 100 bytes allocates 100 +
            // 2m, and the caller gets base + m.
            markersize = Marshal.SizeOf(memmarkr);

            // The GUID ties the trailer to its header, and MemoryVerify requires the two to match.
            memmarkr.MemoryGUID = Guid.NewGuid();
            memmarkr.ptrUserMemory = IntPtr.Zero;
            memmarkr.UserBuffSize = BytesNeeded;
            memmarkr.MarkerInt = unchecked((int)(0x12345678L));
            memmarkr.MarkerString = "SPI_MemoryMarkr";

            // Get the requested memory plus a header and trailer buffer of overwrite checking ...
            ptrBlock = Marshal.AllocHGlobal(BytesNeeded + markersize + markersize);

            IntPtr ptrUserMemory = IntPtr.Add(ptrBlock, markersize);

            // The header stores the user address so MemoryVerify can reject a pointer that does
            // not sit right after its own header.
            memmarkr.ptrUserMemory = ptrUserMemory;

            Marshal.StructureToPtr(memmarkr, ptrBlock, false);

            // Record the trace before we zero out the memory ...
            MemoryTraceEntry tracerecord;
            tracerecord = new();
            tracerecord.Creator = MELRADEXBase.StackFrame(true, 2);
            // The base pointer is kept for FreeHGlobal. Only the user pointer is handed out.
            tracerecord.ptrRelease = ptrBlock;
            tracerecord.ptrUserMemory = ptrUserMemory;
            tracerecord.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            tracerecord.cSPILog = MELRADEXBaseSource.cMELRADEX.cMELRADEXLog;
            tracerecord.TimeAllocated = DateTime.UtcNow;
            tracerecord.UserBuffSize = BytesNeeded;
            // The entry is keyed by the user address. Dictionary.Add throws if that address is
            // already traced.
            lock (m_MemoryTrace)
            {
                m_MemoryTrace.Add(ptrUserMemory.ToInt64(), tracerecord);
            }


            // Zero out the memory ...
            ZeroMemory(ptrUserMemory, BytesNeeded);

            // Write the trailer marker ...
            ptrBlock = IntPtr.Add(ptrUserMemory, BytesNeeded);
            // The trailer starts right after the last user byte, so any write past BytesNeeded
            // alters it.
            Marshal.StructureToPtr(memmarkr, ptrBlock, false);

            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPI_MemoryAllocate Allocated Bytes={0} 0x{1:x}", BytesNeeded, ptrUserMemory.ToInt64()), true, true);

            SPI_MemoryAllocateRet = ptrUserMemory;

            return SPI_MemoryAllocateRet;
        }


        // This subroutine allocates, securely copies, and returns a zero terminated (wchar*) string.
        // The allocated memory is stored in a secure buffer ID. This pointer must be used to release
        // the memory. Due to the need for memory alignment on some platforms, the allocated memory may
        // not be contiguous with the allocated space.
        //
        // Returns:   An IntPtr to the allocated memory.
        // 
        // Note: Memory allocated here *must* be released by SPI_MemoryFree or CoTaskMemFree.

        public IntPtr SPI_MemoryAllocateString(string InputString)
        {
            IntPtr SPI_MemoryAllocateStringRet = default;
            nint ptrBlock = new(0);
            MemoryMarker memmarkr;
            int markersize;
            int ttot;

            // In this mode a null InputString gives IntPtr.Zero, as StringToHGlobalUni does for
            // null.
            if (!MELRADEXBaseSource.cMELRADEX.DebugMode && !MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.MemoryStatsActive)
            {
                return Marshal.StringToHGlobalUni(InputString);
            }

            // In the traced path InputString must not be null, because its Length is read below.
            ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_MemoryAllocateString: " + InputString, MELRADEXBase.EnterExitTraceLevels.Gross);

            memmarkr = new();
            markersize = Marshal.SizeOf(memmarkr);

            memmarkr.MemoryGUID = Guid.NewGuid();
            memmarkr.ptrUserMemory = IntPtr.Zero;
            // The size is GetMaxByteCount plus 2 bytes for the terminator, so it can exceed the
            // string's own bytes. This size, not the string length, fixes where the trailer goes
            // and what MemoryVerify returns.
            memmarkr.UserBuffSize = Encoding.Unicode.GetMaxByteCount(InputString.Length) + 2;
            memmarkr.MarkerInt = unchecked((int)(0x12345678L));
            memmarkr.MarkerString = "SPI_MemoryMarkr";

            // Get the requested memory plus a header and trailer buffer of overwrite checking ...
            ptrBlock = Marshal.AllocHGlobal(memmarkr.UserBuffSize + markersize + markersize);

            IntPtr ptrUserMemory = IntPtr.Add(ptrBlock, markersize);

            memmarkr.ptrUserMemory = ptrUserMemory;

            Marshal.StructureToPtr(memmarkr, ptrBlock, false);

            // Record the trace 
            MemoryTraceEntry tracerecord;
            tracerecord = new();
            tracerecord.Creator = MELRADEXBase.StackFrame(true, 2);
            tracerecord.ptrRelease = ptrBlock;
            tracerecord.ptrUserMemory = ptrUserMemory;
            tracerecord.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            tracerecord.cSPILog = MELRADEXBaseSource.cMELRADEX.cMELRADEXLog;
            tracerecord.TimeAllocated = DateTime.UtcNow;
            tracerecord.UserBuffSize = memmarkr.UserBuffSize;
            lock (m_MemoryTrace)
            {
                m_MemoryTrace.Add(ptrUserMemory.ToInt64(), tracerecord);
            }


            // Copy bytes into the buffer ...
            CopyMemoryString(memmarkr.ptrUserMemory, InputString ?? "", memmarkr.UserBuffSize);

            // Write the trailer marker ...
            ptrBlock = IntPtr.Add(ptrUserMemory, memmarkr.UserBuffSize);
            Marshal.StructureToPtr(memmarkr, ptrBlock, false);

            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPI_MemoryAllocateString Allocated Bytes={0} 0x{1:x}",
                memmarkr.UserBuffSize, ptrUserMemory.ToInt64()), true, true);

            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);

            SPI_MemoryAllocateStringRet = ptrUserMemory;

            return SPI_MemoryAllocateStringRet;
        }


        // This subroutine allocates, securely copies, and returns a zero terminated (wchar*) buffer of strings.
        // The allocated memory is stored in a secure buffer ID. This pointer must be used to release
        // the memory. Due to the need for memory alignment on some platforms, the allocated memory may
        // not be contiguous with the allocated space.
        //
        // InputStrings: An array of strings to Allocate as a single buffer.
        // Returns:   An IntPtr to the allocated memory.
        // 
        // Note: Memory allocated here *must* be released by SPI_MemoryFree or CoTaskMemFree.

        public IntPtr SPI_MemoryAllocateStringArray(string[] InputStrings)
        {
            int Temp = 0;
            // The computed byte size is discarded.
            return SPI_MemoryAllocateStringArray(InputStrings, ref Temp);
        }


        // Returns:    IntPtr pointer. All output is UNICODE (wchar*)

        public IntPtr SPI_MemoryAllocateStringArray(string[] InputStrings, ref int DataSize)
        {
            // A null or empty array returns IntPtr.Zero and leaves DataSize unchanged.
            if (InputStrings == null || InputStrings.Length == 0)
            {
                return IntPtr.Zero;
            }

            // Compute total needed space to efficiently allocate memory the 1st time ...
            DataSize = Encoding.Unicode.GetByteCount(string.Join("!", InputStrings)) + 4;
            // DataSize is exact. Each "!" stands in for one string's 2-byte terminator, and the
            // extra 4 bytes cover the last terminator and the closing 0. For example, {"ab","c"}
            // joins to "ab!c", giving 8 + 4 = 12 bytes, written as "ab\0" (6), "c\0" (4) and the
            // final 2. No element may be null, since GetByteCount is called on each one.
            IntPtr ptr1;
            if ((MELRADEXBaseSource.cMELRADEX.DebugMode) || MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.MemoryStatsActive)
            {
                int ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_MemoryAllocateStringArray",
                    MELRADEXBase.EnterExitTraceLevels.Gross);

                MemoryMarker memmarkr = new();
                int markersize = Marshal.SizeOf(memmarkr);

                memmarkr.MemoryGUID = Guid.NewGuid();
                memmarkr.ptrUserMemory = IntPtr.Zero;
                memmarkr.UserBuffSize = DataSize;
                memmarkr.MarkerInt = unchecked((int)(0x12345678L));
                memmarkr.MarkerString = "SPI_MemoryMarkr";

                // Get the requested memory plus a header and trailer buffer of overwrite checking ...
                var ptr2 = Marshal.AllocHGlobal(memmarkr.UserBuffSize + markersize + markersize);

                ptr1 = IntPtr.Add(ptr2, markersize);

                memmarkr.ptrUserMemory = ptr1;

                Marshal.StructureToPtr(memmarkr, ptr2, false);

                // Record the trace 
                MemoryTraceEntry tracerecord;
                tracerecord = new();
                tracerecord.Creator = MELRADEXBase.StackFrame(true, 2);
                tracerecord.ptrRelease = ptr2;
                tracerecord.ptrUserMemory = ptr1;
                tracerecord.ManagedThreadId = Thread.CurrentThread.ManagedThreadId;
                tracerecord.cSPILog = MELRADEXBaseSource.cMELRADEX.cMELRADEXLog;
                tracerecord.TimeAllocated = DateTime.UtcNow;
                tracerecord.UserBuffSize = memmarkr.UserBuffSize;
                lock (m_MemoryTrace)
                {
                    m_MemoryTrace.Add(ptr1.ToInt64(), tracerecord);
                }


                // We no longer zero out this memory because it will be written in by the loop below.

                IntPtr pNextStr = ptr1;
                // Each string is copied with its terminator, and the pointer advances by the same
                // byte count.
                foreach (var str in InputStrings)
                {
                    int SizeofInput = Encoding.Unicode.GetByteCount(str) + 2;
                    CopyMemoryString(pNextStr, str, SizeofInput);
                    pNextStr = IntPtr.Add(pNextStr, SizeofInput);
                }
                // A (2 byte) 0 marks the end of the array, which is compatible with C++ where each
                // string is terminated by a (2 byte) 0.
                Marshal.WriteInt16(pNextStr, 0);

                // Write the trailer marker ...
                ptr2 = IntPtr.Add(ptr1, memmarkr.UserBuffSize);
                Marshal.StructureToPtr(memmarkr, ptr2, false);

                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPI_MemoryAllocateStringArray Allocated Bytes={0} 0x{1:x}",
                    memmarkr.UserBuffSize, ptr1.ToInt64()), true, true);

                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
            }
            else
            {
                // This block is not zeroed, but because DataSize is exact, the loop and the final
                // zero write every byte.
                ptr1 = Marshal.AllocHGlobal(DataSize);

                IntPtr pNextStr = ptr1;
                foreach (var str in InputStrings)
                {
                    int SizeofInput = Encoding.Unicode.GetByteCount(str) + 2;
                    CopyMemoryString(pNextStr, str, SizeofInput);
                    pNextStr = IntPtr.Add(pNextStr, SizeofInput);
                }
                // A (2 byte) 0 marks the end of the array, which is compatible with C++ where each
                // string is terminated by a (2 byte) 0.
                Marshal.WriteInt16(pNextStr, 0);
            }
            return ptr1;
        }


        // This subroutine checks the header and trailer marker of a memory allocation. If errors
        // are found, the header and trailer data is logged to the file, and execution is aborted
        // with an exception.

        public void SPI_MemoryVerify(IntPtr ptrBuffer)
        {
            // This does nothing unless debug mode or memory statistics are active.
            if ((!MELRADEXBaseSource.cMELRADEX.DebugMode) && !MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.MemoryStatsActive) { return; }

            var ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_MemoryVerify", MELRADEXBase.EnterExitTraceLevels.Gross);
            // The size is discarded. Only the exception on a corrupted marker matters here.
            _ = MemoryVerify(ptrBuffer, out _);
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
        }


        // Tests the pointer to see if SPI "owns" it.  If the pointer is not owned by the SPI cache, then ptrRelease
        // is set to IntPtr.Zero and incorrect pointers no longer cause exceptions to be thrown.
        // Returns the memory buffer size.
        
        private int MemoryVerify(IntPtr ptrBuffer, out nint ptrRelease)
        {
            // Returns -1 for a zero or untraced pointer, and otherwise the user size. Throws
            // ApplicationException when the header or trailer does not match.
            int MemoryVerifyRet = -1;
            MemoryTraceEntry CacheRecord;
            MemoryMarker memmarkr;
            int markersize;

            ptrRelease = IntPtr.Zero;

            if (ptrBuffer == IntPtr.Zero)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("MemoryVerify ignored due to null pointer.", true, true);
                return MemoryVerifyRet;
            }

            CacheRecord = new();

            // Attempt to match the pointer to the records in our cache ...
            lock (m_MemoryTrace)
            {
                // With an empty table the call returns -1 without a log line. Otherwise a miss
                // leaves CacheRecord at its default, with ptrRelease zero, which the next test
                // catches.
                if (!m_MemoryTrace.TryGetValue(ptrBuffer.ToInt64(), out CacheRecord) && m_MemoryTrace.Count == 0) { return MemoryVerifyRet; }
            }

            // Trap unmatched pointers. We want caller to be able to tell us always, but don't want to 
            // excessively throw exception spew for unmatched pointers...
            if (CacheRecord.ptrRelease == IntPtr.Zero)
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("MemoryVerify ignored because memory pointer is not found in our trace table. Perhaps the memory was allocated before tracing was started. "
                    + string.Format("Pointer=0x{0:x}", ptrBuffer.ToInt64()), true, true);

                return MemoryVerifyRet;
            }


            // This is the base address that SPI_MemoryFree passes to FreeHGlobal.
            ptrRelease = CacheRecord.ptrRelease;

            memmarkr = new();

            IntPtr ptr = ptrBuffer;
            markersize = Marshal.SizeOf(memmarkr);

            // Skip past the prefix ...
            ptr = IntPtr.Subtract(ptr, markersize);
            // The header sits just below the user pointer.
            memmarkr = (MemoryMarker)Marshal.PtrToStructure(ptr, typeof(MemoryMarker));
            IntPtr ptrUserMemory = IntPtr.Add(ptr, markersize);

            // Early detection for common pointer errors ...
            if (memmarkr.MarkerString != ("SPI_MemoryMarkr") || memmarkr.MarkerInt != unchecked((int)(0x12345678L))
                || memmarkr.ptrUserMemory != ptrUserMemory)
            {
                // This is reached when the memory below the pointer is not a header naming this
                // pointer. Only the header is dumped.
                string errstr = Environment.NewLine + MELRADEXBaseSource.cMELRADEX.MELRADEX_DumpMemory(ptr, markersize);
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Memory prefix is corrupted. " + errstr, true, true);
                throw new ApplicationException(string.Format("Memory prefix is corrupted at 0x{0:x}", ptrUserMemory.ToInt64()));
            }

            MemoryVerifyRet = memmarkr.UserBuffSize;
            // Skip past the UserBuffer ...
            MemoryMarker suffixmarkr = (MemoryMarker)Marshal.PtrToStructure(IntPtr.Add(ptr, markersize + memmarkr.UserBuffSize), typeof(MemoryMarker));
            // The trailer must equal the header in all five fields. A write past the user area
            // that alters the trailer fails here, and the whole block is dumped.
            if ((suffixmarkr.MemoryGUID != memmarkr.MemoryGUID) || (suffixmarkr.ptrUserMemory != memmarkr.ptrUserMemory)
                || (suffixmarkr.MarkerString != memmarkr.MarkerString) || (suffixmarkr.MarkerInt != memmarkr.MarkerInt)
                || (suffixmarkr.UserBuffSize != memmarkr.UserBuffSize))
            {
                string errstr = Environment.NewLine + MELRADEXBaseSource.cMELRADEX.MELRADEX_DumpMemory(ptr, markersize + memmarkr.UserBuffSize + markersize);
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Memory suffix is corrupted. " + errstr, true, true);
                throw new ApplicationException(string.Format("Memory suffix is corrupted at 0x{0:x}", ptrUserMemory.ToInt64()));
            }

            return MemoryVerifyRet;
        }


        // This subroutine frees memory allocated by SPI_MemoryAllocate or SPI_MemoryAllocateString.
        // It also verifies the memory block header and trailer. If errors
        // are found, the header and trailer data is logged to the file, and execution is aborted
        // with an exception. If the pointer was not found in our tracing object's
        // cache, then the memory is released directly. This eliminates frequent mismatch exception
        // spew from commonly passing unknown pointers to memory free.

        public void SPI_MemoryFree(ref IntPtr ptrBuffer)
        {
            // A zero pointer is ignored.
            if (ptrBuffer == IntPtr.Zero) { return; }
            IntPtr ptrRelease = IntPtr.Zero;
            // MemoryVerify runs whatever the debug mode, so a guarded block is still released
            // through its base address after tracing has been switched off. A corrupted marker
            // throws here, and the block is not freed.
            int buffersize = MemoryVerify(ptrBuffer, out ptrRelease);
            // A size of 0 or more means a traced block. -1 means a zero or untraced pointer, such
            // as a block from the untraced allocation paths, which is freed directly below.
            if (buffersize >= 0)
            {
                // Free is same process, different thread - Zero for debug tracing ...
                MemoryMarker memmarkr;
                int markersize;
                memmarkr = new();

                IntPtr ptr = ptrBuffer;
                markersize = Marshal.SizeOf(memmarkr);

                // Skip past the prefix ...
                ptr = IntPtr.Subtract(ptr, markersize);
                memmarkr = (MemoryMarker)Marshal.PtrToStructure(ptr, typeof(MemoryMarker));

                // Header, user bytes and trailer are all wiped before release.
                ZeroMemory(ptr, memmarkr.UserBuffSize + markersize + markersize);

                // should not block trace, but other code must beware of it in multi-thread environment
                lock (m_MemoryTrace)
                {
                    // NEVER never free ptrRelease by ptrUserMemory/ptrBuffer, they point to different addresses!
                    Marshal.FreeHGlobal(ptrRelease);

                    // The block is freed and its entry removed under one lock, so SPI_MemoryReport
                    // never lists a block that has already been released.
                    m_MemoryTrace.Remove(ptrBuffer.ToInt64());
                }

                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SPI_MemoryFree Bytes={0} 0x{1:x}", buffersize, ptrBuffer.ToInt64()), true, true);
                // Clearing the caller's variable makes a repeated free a no-op.
                ptrBuffer = IntPtr.Zero;
            }
            else
            {
                // Free from a different main program (DLL)
                Marshal.FreeHGlobal(ptrBuffer);
                ptrBuffer = IntPtr.Zero;
            }
        }


        // This method generates a memory usage report based on the current state of the memory trace
        // table in this process.
        
        public string SPI_MemoryReport()
        {
            string functionReturnValue = default;
            int ttot = 0;
            StringBuilder sSPIMemoryReport;
            sSPIMemoryReport = new StringBuilder(4096);

            try
            {
                ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".SPI_MemoryReport", MELRADEXBase.EnterExitTraceLevels.Gross);

                sSPIMemoryReport.Append("Unmanaged memory allocations:");
                sSPIMemoryReport.Append(Environment.NewLine);

                // Use a lock in order to get entire report parts instead of just single entries ...
                lock (m_MemoryTrace)
                {

                    // Walk the memory trace table to generate the report ...
                    foreach (MemoryTraceEntry CacheRecord in m_MemoryTrace.Values)
                    {
                        // Only blocks whose trace entry refers to the current cSPILog instance are
                        // listed.
                        if (CacheRecord.cSPILog == MELRADEXBaseSource.cMELRADEX.cMELRADEXLog)
                        {
                            sSPIMemoryReport.Append("Active memory allocated by ");
                            sSPIMemoryReport.Append(CacheRecord.Creator);
                            sSPIMemoryReport.Append(" at local time ");
                            sSPIMemoryReport.Append(CacheRecord.TimeAllocated.ToLocalTime().ToString("O"));
                            sSPIMemoryReport.Append(Environment.NewLine);
                            // Each pointer is shown in hex, then in decimal.
                            sSPIMemoryReport.Append(string.Format("    ptr=x{0:x}({1}), Bytes={2}, ManagedThreadId={3}", CacheRecord.ptrUserMemory.ToInt64(),
                                CacheRecord.ptrUserMemory.ToString(), CacheRecord.UserBuffSize, CacheRecord.ManagedThreadId));
                            sSPIMemoryReport.Append(Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(exc, "", "");
                throw;
            }
            finally
            {
                // The text is built in finally, but the catch rethrows, so it reaches a caller
                // only on success.
                functionReturnValue = sSPIMemoryReport.ToString();
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
            }

            return functionReturnValue;
        }


        // This subroutine allocates memory and populates it with the indicated byte array. It then
        // generates a dump of the allocated memory, up to the indicated number
        // of bytes to display. Since this subroutine allocates memory, some side effects may propogate
        // through caller's logic.

        public string DisplayByteArray(byte[] Bytes, int StartIndex = 0, int NumBytes = -1)
        {
            string ret;
            IntPtr ptrBytes;

            // Create a list of the bytes ...
            if (NumBytes <= 0) { NumBytes = Bytes.Length - StartIndex; }
            // A NumBytes of 0 or less means "to the end", and larger values are clamped. For
            // example, 10 bytes with StartIndex 4 give NumBytes 6 for both -1 and 20.
            if (NumBytes > (Bytes.Length - StartIndex)) { NumBytes = (Bytes.Length - StartIndex); }

            ret = string.Format("Displaying byte array, StartIndex={0}, NumBytes={1}", StartIndex, NumBytes) + Environment.NewLine;
            // Nothing is allocated for an empty range.
            if (NumBytes == 0) { return ret; }

            ptrBytes = IntPtr.Zero;
            try
            {
                ptrBytes = SPI_MemoryAllocate(NumBytes);
                Marshal.Copy(Bytes, StartIndex, ptrBytes, NumBytes);

                ret += MELRADEXBase.DisplayMemory(ptrBytes, NumBytes, true);
            }
            catch (Exception Exc)
            {
                // Errors are logged and swallowed, and the caller still gets the header line.
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Informational,
                MELRADEXBase.EventCategory.Success, Exc, "");
            }
            finally
            {
                if (ptrBytes != IntPtr.Zero)
                {
                    SPI_MemoryFree(ref ptrBytes);
                }
            }

            return ret;
        }


        // Module references this routine when it is no longer needed. This allows the class to
        // clean up after itself.

        public void Dispose()
        {
            // Passing false takes the path that traces and writes the memory report.
            Dispose(false);
        }


        // Dispose is a method in the IDisposable interface.
        // It allows an object in this module to deallocate itself when it is no longer needed.

        protected virtual void Dispose(bool FromFinalize)
        {
            int ttot = 0;
            // Exceptions from tracing or the report are swallowed, so Dispose never throws.
            try
            {
                // With true, nothing is done.
                if (!FromFinalize)
                {
                    ttot = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".Dispose", MELRADEXBase.EnterExitTraceLevels.Gross);
                    MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ttot);
                    // Blocks still in the trace table at this point are logged as outstanding
                    // allocations.
                    if (MELRADEXBaseSource.cMELRADEX.DebugMode || MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.MemoryStatsActive)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(SPI_MemoryReport(), true, true);
                    }
                }
            }
            catch { }
        }

        #endregion // INTERFACE SUBROUTINES AND FUNCTIONS

        #region ANY CODE YOU WANT IN A HIDDEN REGION OR IN AN AREA HIDDEN DURING UPGRADES

        public static string UserAndMachineNames
        {
            get
            {
                return Environment.UserDomainName + @"\" + Environment.UserName + " on " + MachineName.LocalMachine.ComputerName;
            }
        }

        // Returns the current computer high-resolution time in milliseconds.
        // An unsigned double holds 52 bits, so it approximately equals a
        // signed longlong, but it doesn't allow negative values.
        public static double HighResTimer()
        {
            double HighResTimerRet = 0;
            long lpPerformanceCount = 0L;
            long tTC_MS;
            // The timer source is decided once per process, on the first call, and later calls
            // keep it.
            if (!HighResTimer_Initialized)
            {
                HighResTimer_Initialized = true;
                if (Convert.ToBoolean(QueryPerformanceFrequency(ref HighResTimer_Frequency)))
                {
                    HighResTimer_UseHighRes = true;
                }
            }
            if (HighResTimer_UseHighRes)
            {
                // use the high-resolution timer ...
                _ = Convert.ToBoolean(QueryPerformanceCounter(ref lpPerformanceCount));
                // Milliseconds = count × 1000 / frequency, computed in double so the product
                // cannot overflow a long. For example, a count of 50,000,000 at 10,000,000 per
                // second gives 5000 ms.
                HighResTimerRet = (lpPerformanceCount * 1000.0) / Convert.ToDouble(HighResTimer_Frequency);
            }
            else
            {
                // high-resolution timer is not available ...
                tTC_MS = GetTickCount();
                // GetTickCount is read as a signed int, so it drops from 2147483647 to -2147483648
                // halfway through its cycle. Adding 2^32 there keeps the result rising (-2^31 +
                // 2^32 = 2^31). At the real wrap the int goes from -1 to 0, which needs no
                // correction. This holds as long as calls are less than 2^32 ms (about 49.7 days)
                // apart.
                if (tTC_MS < HighResTimer_LastTimerValue)
                {
                    // timer wrapped - increase the base ...
                    HighResTimer_BaseValue = HighResTimer_BaseValue + Math.Pow(2.0, 32);
                }
                HighResTimerRet = HighResTimer_BaseValue + tTC_MS;
                HighResTimer_LastTimerValue = tTC_MS;
            }

            return HighResTimerRet;
        }


        // This wrapper routine solves a problem with the time resolution of the Sleep method in various OSs.
        // The Windows OSs that recognize timeGetDevCaps will have a minimum Sleep time very close to the minimum
        // of the high timer resolution. Other OSs return 1 for both values meaning the CurrentHighResTimer Ticks
        // are not guaranteed to have a 10 millisecond resolution, but will have a 1 millisecond resolution.

        //    Inputs:
        //        Duration - The duration to halt the task.
        //        ReturnOnAnyEvent - Whether to return at any event.
        //                           Note: A value of False, can mask events on the event queue
        //                           that were placed there before the call.
        // 
        public static void SleepHighRes(double Duration, bool ReturnOnAnyEvent = false)
        {
            double LegalEndTime;
            int retval;

            // Get the system high timer resolution within range and to avoid repeated calls ...
            if (SleepHighRes_TimeCaps.PeriodMin == 0)
            {
                // Once we know, remember value and don't continue to call this ...
                retval = timeGetDevCaps(ref SleepHighRes_TimeCaps, Marshal.SizeOf(SleepHighRes_TimeCaps));
                // On failure PeriodMin becomes 15. This also stops the query from repeating, since
                // it runs only while PeriodMin is 0.
                if (retval != 0)
                {
                    // Set a high sleeper interval ...
                    SleepHighRes_TimeCaps.PeriodMin = 15;
                }
                if (MELRADEXBaseSource.IsMELRADEXCommonInitialized && MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("SleepHighRes RetCode={0}, TimeCaps.PeriodMin={1:n2}, TimeCaps.PeriodMax={2:n2}",
                         retval, SleepHighRes_TimeCaps.PeriodMin, SleepHighRes_TimeCaps.PeriodMax), true, true);
                }
            }

            // Nonpositive durations return at once, after the capabilities query. Larger values
            // are capped at 0x3FFFFFFF ms, so the SleepEx arguments computed below always fit in
            // an int.
            if (Duration <= 0)
            {
                return;
            }
            else if (Duration > ((double)0x3FFFFFFF))
            {
                Duration = ((double)0x3FFFFFFF);
            }

            // Compute the desired end time and microsleep duration
            LegalEndTime = HighResTimer() + Duration;

            // Loop while microsleeping so we don't halt until LegalEndTime
            double mDuration;
            int retsleep;
            // SleepEx returns 0 when the time elapses, and nonzero when an alertable wait is ended
            // by an I/O completion or APC. With ReturnOnAnyEvent that ends the wait early.
            // Otherwise the loop sleeps again for whatever time is left.
            do
            {
                // mDuration is the time remaining, in ms.
                mDuration = LegalEndTime - HighResTimer();
                // Exit if are close enough to timeout, because sleep might sleep a bit longer
                // than the time remaining and trigger a timeout condition ...
                // Previous was to "Exit Do when PC clock <> floor(PC clock)" which needlessly delayed.
                // At low MinPeriod values, this spins till the exact next clock tick.
                if (mDuration < SleepHighRes_TimeCaps.PeriodMin)
                {
                    // Because Sleep has too coarse of a time resolution, we can do this to satisfy timeout.
                    // Allow 0ms events to trigger ...
                    while (HighResTimer() < LegalEndTime)
                    {
                        // Alertable zero-length sleeps give up the time slice while the last part
                        // is spun out. Queued APCs can run here even when ReturnOnAnyEvent is
                        // false.
                        _ = SleepEx(0, true);
                    }
                    return;
                }

                // Sleeps less than the computed time ...
                retsleep = 0;
                // Sleeps the remainder less 1.5 × PeriodMin, never below 0, then loops. For
                // example, with 100 ms left and PeriodMin 15, it sleeps 77 ms. Once less than 15
                // ms remains, the spin above finishes the wait.
                if (SleepHighRes_TimeCaps.PeriodMin > 1)
                {
                    // Do a large sleep to avoid thrashing and deviation, but less than value minimum duration interval
                    // because above a certain point, the nominal duration is much shorter than the actual sleep time.
                    retsleep = SleepEx(Convert.ToInt32(Math.Max(0.0, Math.Floor(mDuration - (SleepHighRes_TimeCaps.PeriodMin * 1.5)))),
                        ReturnOnAnyEvent);

                    // Exit on error when allowed ...
                    if (ReturnOnAnyEvent && retsleep != 0)
                    {
                        return;
                    }
                }
                else
                {
                    // With a period of 1 ms or less, the whole remainder is slept in one call.
                    retsleep = SleepEx(Convert.ToInt32(Math.Floor(mDuration)), ReturnOnAnyEvent);

                    // Exit on error when allowed ...
                    if (ReturnOnAnyEvent && retsleep != 0)
                    {
                        return;
                    }
                }
            } while (!ReturnOnAnyEvent || retsleep == 0);
        }


        // Pause for a random ms duration ...

        public static void SPI_SleepRandom(int MinDuration, int MaxDuration, bool ReturnOnAnyEvent = false)
        {
            // This sleeps once for the value from GetRandomNumber, without the high-resolution
            // loop. The result of SleepEx is ignored.
            SleepEx(MELRADEXBaseSource.cMELRADEX.GetRandomNumber(MinDuration, MaxDuration), ReturnOnAnyEvent);
        }


        public static string DecodeAPIError(int APIErrorCode)
        {
            return MELRADEXBase.DecodeAPIError(APIErrorCode);
        }

        // Called to get the percentage of total memory in use.
        public static MEMORYSTATUSEX GetMemoryUsage()
        {
            MEMORYSTATUSEX lpBuffer = new();
            // The call fails unless dwLength holds the structure size.
            lpBuffer.dwLength = Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            // SetLastError on the declaration makes the failure code available to the
            // Win32Exception.
            if (!GlobalMemoryStatusEx(ref lpBuffer))
                throw new Win32Exception
                    (Marshal.GetLastWin32Error());//throws an exception if the call fails.
            return lpBuffer;
        }

        #endregion // ANY CODE YOU WANT IN A HIDDEN REGION OR IN AN AREA HIDDEN DURING UPGRADES
    } // Class
} // Namespace

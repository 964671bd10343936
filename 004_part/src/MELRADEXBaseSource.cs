/*
 * Holds the process-wide MELRADEXBase core and the text resource lookup used for localized
 * messages. The core is created lazily on first read of cMELRADEX, and once set it cannot be
 * swapped for a different instance. TextResourceMgr scans the calling assembly once for a message
 * resource and caches the manager. The MELRADEX_Msg overloads read through that manager, fall back
 * to an "Undefined Msg" placeholder, and under a non-English UI culture with an active log also
 * write the English text to the log. The message and version methods report errors through the
 * core only when it already exists, so they never create it themselves.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using LandaRia;

static class MELRADEXBaseSource
{
    /// <summary>
    /// Guards the one-time resource scan and the ForceInit reset in TextResourceMgr.
    /// </summary>
    static object m_LockTextResourceMgr = new object();
    /// <summary>
    /// Turns false when no resource manager is found or a MissingManifestResourceException occurs,
    /// and stays false until something sets it back.
    /// </summary>
    static bool m_MELRADEX_MsgEnabled = true;
    /// <summary>
    /// Fixed en-US culture, used to fetch the English text of a message for the log.
    /// </summary>
    static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");
    /// <summary>
    /// Backing field for cMELRADEX; error paths read it directly so they do not trigger lazy
    /// creation.
    /// </summary>
    static MELRADEXBase _cMELRADEX = null;
    /// <summary>
    /// Lazily builds the shared core on first read, named "MELRADEX" with default product and
    /// program ids and the versions read from the assemblies.
    /// </summary>
    internal static MELRADEXBase cMELRADEX
    {
        // The check-then-create has no lock, so the first read builds the core with versions taken
        // from the assembly files.
        get
        {
            if (_cMELRADEX is null)
            {
                _cMELRADEX = new MELRADEXBase("MELRADEX", default(MELRADEXBase.ProductIds), MELRADEX_ProductVersion(), MELRADEX_AssemblyFileVersion(), false, default(MELRADEXBase.MELRADEXProgramIds));
            }
            return _cMELRADEX;
        }
        set
        {
            // Clearing with null is always accepted, as is the first assignment; assigning the
            // same instance again does nothing.
            if (value is null || _cMELRADEX is null)
            {
                _cMELRADEX = value;
            }
            else if (!ReferenceEquals(value, _cMELRADEX))
            {
                // A different instance is rejected: the current core stays and the attempt is
                // logged with both instance ids and a stack trace.
                _cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Attempt to change instance of MELRADEXBase from Instance={0} to {1} ignored. ", _cMELRADEX.InstanceId.ToString(), value.InstanceId.ToString()) + Environment.NewLine + MELRADEXBase.StackTrace(true, 1), true, true);
            }
        }
    }
    internal static bool IsMELRADEXCommonInitialized 
    { 
        get 
        {
            // Reads the field rather than the property, so asking does not create the core.
            return (_cMELRADEX is not null);
        }
    }
    internal static global::System.Resources.ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        // m_MsgInit makes the scan run once; later calls return the cached manager, even a null
        // one, unless ForceInit drops it and rescans.
        lock ((m_LockTextResourceMgr))
        {
            if (m_MsgInit)
            {
                if (ForceInit)
                    m_TextResourceMgr = null;
                else
                    return m_TextResourceMgr;
            }
            m_MsgInit = true;
            if (m_TextResourceMgr is null)
            {
                // GetManifestResourceNames is read from the assembly whose code called this
                // method.
                foreach (var Resource in Assembly.GetCallingAssembly().GetManifestResourceNames())
                {
                    // The match ignores case, and the first matching name wins.
                    if (Resource.EndsWith(".spitext.resources", StringComparison.OrdinalIgnoreCase))
                    {
                        // ResourceManager wants the base name without ".resources" (10
                        // characters), so "App.MelradexText.resources" becomes "App.MelradexText".
                        m_TextResourceMgr = new ResourceManager(Resource.Substring(0, Resource.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
                }
            }
        }
        // This runs outside the lock; a failed scan clears the enabled flag.
        if (m_TextResourceMgr is null)
        {
            MELRADEX_MsgEnabled = false;
        }
        else
        {
            // m_MsgInit is already true here, so the nested TextResourceMgr call inside
            // MELRADEX_Msg returns the cache instead of rescanning.
            MELRADEX_Msg("xlxll");
        }
        return m_TextResourceMgr;
    }
    
    /// <summary>
    /// Set before the scan, so a scan that finds nothing is not repeated on every call.
    /// </summary>
    static bool m_MsgInit = default;
    
    static global::System.Resources.ResourceManager m_TextResourceMgr;
    internal static bool MELRADEX_MsgEnabled 
    { 
        get 
        { 
            // Reading the flag triggers the first resource scan if it has not run yet.
            if (TextResourceMgr() is null)
                m_MELRADEX_MsgEnabled = false;

            return m_MELRADEX_MsgEnabled; 
        } 
        set 
        { 
            m_MELRADEX_MsgEnabled = value; 
        } 
    }
    /// <summary>
    /// Looks up Key under the current UI culture; a missing key or any failure yields "Undefined
    /// Msg: " plus the key instead of null.
    /// </summary>
    internal static string MELRADEX_Msg(string Key)
    {
        string Result = default;
        try
        {
            if (TextResourceMgr() is not null)
            {
                Result = TextResourceMgr().GetString(Key);
            }
            if (Result is null)
            {
                Result = "Undefined Msg: " + Key;
            }
            else
            {   
                // A UI culture such as de-DE passes this test, but a neutral "en" name also passes
                // because it lacks the dash.
                if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && _cMELRADEX is not null && cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    string EnglishMsg = TextResourceMgr().GetString(Key, m_EnglishCultureInfo);
                    // The English text is logged only when it differs from the localized one, e.g.
                    // a German result with its English original beside it.
                    if (EnglishMsg != Result)
                    {
                        _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            switch (ex)
            {
                // A missing resource set also switches messages off.
                case global::System.Resources.MissingManifestResourceException _:
                    {
                        // The error is attached only if the core already exists, since
                        // MELRADEX_AssertErrAttach would otherwise create it.
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }
                        // Disable Msg Handler
                        MELRADEX_MsgEnabled = false;
                        Result = "Undefined Msg: " + Key;
                        break;
                    }

                default:
                    {
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }
                        Result = "Undefined Msg: " + Key;
                        break;
                    }
            }
        }
        return Result;
    }
    /// <summary>
    /// Same flow as the key overload, but looks the key up in the given culture.
    /// </summary>
    internal static string MELRADEX_Msg(string Key, CultureInfo CultureInfo)
    {
        string Result = default;
        try
        {
            if (TextResourceMgr() is not null)
            {
                Result = TextResourceMgr().GetString(Key, CultureInfo);
            }
            if (Result is null)
            {
                Result = "Undefined Msg: " + Key;
            }
            else
            {
                // The English comparison is still gated on the current UI culture, not on the
                // culture passed in.
                if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en-") && _cMELRADEX is not null && cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    string EnglishMsg = TextResourceMgr().GetString(Key, m_EnglishCultureInfo);
                    if (EnglishMsg != Result)
                    {
                        _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            switch (ex)
            {
                case global::System.Resources.MissingManifestResourceException _:
                    {
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }
                        // Disable Msg Handler
                        MELRADEX_MsgEnabled = false;
                        Result = "Undefined Msg: " + Key;
                        break;
                    }

                default:
                    {
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }
                        Result = "Undefined Msg: " + Key;
                        break;
                    }
            }
        }
        return Result;
    }
    /// <summary>
    /// The resource key is the number in decimal, so 1203 looks up "1203".
    /// </summary>
    internal static string MELRADEX_Msg(int MsgNumber, params string[] Inserts)
    {
        string EnglishMsg = "";
        string Result = "";
        try
        {
            if (TextResourceMgr() is not null) 
            {
                Result = TextResourceMgr().GetString(MsgNumber.ToString());
            }
            if (Result is null)
            {
                Result = "Undefined Msg: " + MsgNumber.ToString();
            }
            else
            {
                if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && _cMELRADEX is not null && cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    EnglishMsg = TextResourceMgr().GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
                }
            }
            // Text with a brace is formatted; otherwise inserts are appended with spaces, e.g.
            // "Copy failed" with ["a","b"] gives "Copy failed a b". The "Undefined Msg"
            // placeholder has no brace, so inserts are appended to it too.
            if (Inserts.Length > 0)
            {
                if (Result.IndexOf('{') >= 0)
                {
                    Result = string.Format(Result, Inserts);
                    if (!string.IsNullOrWhiteSpace(EnglishMsg))
                    {
                        EnglishMsg = string.Format(EnglishMsg, Inserts);
                    }
                }
                else
                {
                    Result = Result + " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(EnglishMsg))
                    {
                        EnglishMsg = EnglishMsg + " " + string.Join(" ", Inserts);
                    }
                }
            }
        }
        catch (FormatException)
        {
            // Reached when string.Format rejects the text, e.g. "Copied {0} of {1} {5}" with two
            // inserts. Each "{n}" is then replaced by hand, giving "Copied 3 of 9 {5}" for
            // ["3","9"].
            int L = 0;
            string Append = "";
            string A = null;

            foreach (string I in Inserts)
            {
                A = Result.Replace("{" + L.ToString() + "}", I);
                if (A == Result)
                {
                    Append = Append + " " + A;
                }
                else
                {
                    Result = A;
                }
                if (!string.IsNullOrWhiteSpace(EnglishMsg))
                {
                    A = EnglishMsg.Replace("{" + L.ToString() + "}", I);
                    if (A == EnglishMsg)
                    {
                        Append = Append + " " + A;
                    }
                    else
                    {
                        EnglishMsg = A;
                    }
                }
                L += 1;
            }
            Result = Result + Append;
            if (!string.IsNullOrWhiteSpace(EnglishMsg))
            {
                EnglishMsg = EnglishMsg + Append;
            }
        }
        catch (Exception ex)
        {
            switch (ex)
            {
                case global::System.Resources.MissingManifestResourceException _:
                    {
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }
                        // Disable Msg Handler
                        MELRADEX_MsgEnabled = false;
                        Result = "Undefined Msg: " + MsgNumber.ToString();
                        break;
                    }

                default:
                    {
                        if (IsMELRADEXCommonInitialized)
                        {
                            MELRADEX_AssertErrAttach(ex);
                        }

                        Result = "Undefined Msg: " + MsgNumber.ToString();
                        break;
                    }
            }
        }
        finally
        {
            // Runs on every path, so an English text that was already fetched is logged even when
            // formatting or lookup later failed.
            if (!string.IsNullOrWhiteSpace(EnglishMsg) && _cMELRADEX is not null && cMELRADEX.cMELRADEXLog.LogIsActive)
            {
                _cMELRADEX.cMELRADEXLog.InsertMsg(EnglishMsg, true, true);
            }
        }
        return Result;
    }
    /// <summary>
    /// Packs the first 8 bytes of this assembly's public key token into a ulong, first byte most
    /// significant, and compares it with Token.
    /// </summary>
    internal static bool MELRADEX_MsgToken(ulong Token, bool RaiseError = true)
    {
        var PublicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong T = 0UL;
        for (var Cb = 0; Cb <= 7; Cb++)
            T = (T << 8) | ((uint)PublicKeyToken[Cb]);
        if (T != Token)
        {
            if (RaiseError)
            {
                // RaiseError chooses between throwing and returning false on a mismatch.
                throw new ApplicationException("Assembly has invalid signature. ");
            }
            else
            {
                return false;
            }
        }
        return true;
    }
    internal static string MELRADEX_ProductVersion()
    {
        string Result;
        try
        {
            // Reads the file of the assembly whose code called this method.
            Result = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // if there is a "+" suffix, strip it off
            int P = Result.LastIndexOf("+");
            // Drops a "+" suffix, so "1.2.3+abc" becomes "1.2.3"; a "+" at position 0 is left in
            // place.
            if (P > 0)
            {
                Result = Result.Substring(0, P);
            }
        }
        catch (Exception ex)
        {
            // Uses the field, because the cMELRADEX getter calls this method while the core is
            // still null.
            if (_cMELRADEX is not null)
            {
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, Exception: ex);
            }
            Result = "(Unknown)";
        }
        return Result;
    }
    internal static string MELRADEX_AssemblyFileVersion()
    {
        try
        {
            // Unlike MELRADEX_ProductVersion, this reads the file of this executing assembly.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception ex)
        {
            if (_cMELRADEX is not null)
            {
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, Exception: ex);
            }
            return "";
        }
    }
    /// <summary>
    /// Goes through the cMELRADEX property, so unlike the guarded message paths it creates the core
    /// if none exists yet.
    /// </summary>
    internal static MELRADEXException MELRADEX_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {
        cMELRADEX.MELRADEX_ErrAttach(0, Desc, false, -1, Exception: Exception, Suffix: Suffix);
        MELRADEXException MELRADEXEx = cMELRADEX.MELRADEX_ThreadException;
        // At Critical severity or above, buffered log lines of every thread are flushed so they
        // are written out.
        if (MELRADEXEx.EventSeverity >= MELRADEXBase.EventSeverity.Critical)
        {
            cMELRADEX.cMELRADEXLog.FlushBufferedLinesAllThreads();
        }
        return MELRADEXEx;
    }
    static string _AppPath;
    public static string AppPath
    {
        get
        {
            // The path is computed once and cached; an empty or whitespace result counts as unset
            // and is recomputed on the next read.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cMELRADEX.MELRADEX_GetAppPath();

                // In debug mode, the listed product ids replace the detected path with fixed
                // install folders; other ids keep the detected one.
                if (cMELRADEX.DebugMode)
                {
                    switch (cMELRADEX.MELRADEX_ProductId)
                    {
                        case MELRADEXBase.ProductIds.DTSyncSvcFT:
                        case MELRADEXBase.ProductIds.LogEventSvc:
                        case MELRADEXBase.ProductIds.DTMMCFT:
                        case MELRADEXBase.ProductIds.LogManagerFT:
                            {
                                _AppPath = @"C:\Program Files (x86)\Example Vendor\SureSync MFT\";
                                break;
                            }

                        case MELRADEXBase.ProductIds.DTSyncSvcMFT:
                        case MELRADEXBase.ProductIds.DTSyncSvcDFT:
                            {
                                _AppPath = @"C:\Program Files\Example Vendor\SureSync MFT 3\";
                                break;
                            }

                        case MELRADEXBase.ProductIds.DTOEMAgent:
                        case MELRADEXBase.ProductIds.DTAgent:
                        case MELRADEXBase.ProductIds.DTAgentSecure:
                        case MELRADEXBase.ProductIds.DTSni:
                            {
                                _AppPath = @"C:\Program Files\Example Vendor\SureSync 9\";
                                break;
                            }

                        case MELRADEXBase.ProductIds.LogManager:
                        case MELRADEXBase.ProductIds.SelfUpdate:
                        case MELRADEXBase.ProductIds.DTSyncSvc:
                        case MELRADEXBase.ProductIds.DTMMC:
                            {
                                _AppPath = @"C:\Program Files\Example Vendor\SureSync 10\";
                                break;
                            }
                    }
                }
            }
            return _AppPath;
        }
    }
}

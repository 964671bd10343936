using System;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using System.Text;
using System.Resources;

using LandaRia;
using static LandaRia.MELRADEXBase;
using System.Xml.Serialization;

#pragma warning disable CA1707  // Identifiers should not contain underscores ... . Needed for BravaDor Standard.

/// <summary>
/// Static entry point for localized messages, version lookup and error reporting. Every member may
/// run before the shared MELRADEXBase instance exists, so each checks _cMELRADEX directly rather
/// than through cMELRADEX, whose getter would create it.
/// </summary>
internal static class MELRADEXBaseSource
{
    private static MELRADEXBase _cMELRADEX = null;
    private static ResourceManager m_TextResourceMgr;
    private static bool m_MsgInit;

    internal static MELRADEXBase cMELRADEX
    {
        // Singleton of MELRADEXBase object for common calling after MELRADEXBase.m_Instance.
        get
        {
            // Lazily builds a default instance on first use. This is not locked, so two threads
            // arriving together can each build one, and the last assignment wins.
            if (_cMELRADEX == null)
            {
                _cMELRADEX = new MELRADEXBase("MELRADEX", MELRADEXBase.ProductIds.OtherSoftware, MELRADEX_ProductVersion(), MELRADEX_AssemblyFileVersion());
            }

            return _cMELRADEX;
        }
        set
        {
            // Assigning null clears the instance, and the first non-null assignment is accepted.
            // After that, a different instance is refused and logged, so one MELRADEXBase stays in
            // use for the life of the process.
            if (value == null || _cMELRADEX == null)
            {
                _cMELRADEX = value;
            }
            else if (value != _cMELRADEX)
            {
                _cMELRADEX.cMELRADEXLog.InsertMsg("Attempt to change instance of MELRADEXBase from Instance=" +
                                        _cMELRADEX.InstanceId.ToString() + " to " +
                                        value.InstanceId.ToString() + " ignored. " + Environment.NewLine +
                                        MELRADEXBase.StackTrace(), true, true);

            }
        }
    }

    private static readonly object m_LockTextResourceMgr = new object();


    /// <summary>
    /// Reads the field, not the cMELRADEX property, so checking never creates an instance as a side
    /// effect.
    /// </summary>
    internal static bool IsMELRADEXCommonInitialized
    // Useful after Shutdown() or in destructor to known whether _cMELRADEX has been instantiated or not.
    {
        get
        {
            return _cMELRADEX != null;
        }
    }

    /// <summary>
    /// The manager is searched for only once. Later calls return the cached result, which may be
    /// null, unless ForceInit clears it and searches again.
    /// </summary>
    internal static ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        // Get Msg resource manager, but bypass initialization if not used or previously determined not in Assembly. If
        // MELRADEX_MsgEnabled is false then System Resource Msgs are not used.
        lock (m_LockTextResourceMgr)
        {
            if (m_MsgInit)
            {
                if (ForceInit)
                {
                    m_TextResourceMgr = null;
                }
                else
                {
                    return m_TextResourceMgr;
                }
            }

            // Set before the search, so a search that finds nothing is not repeated on every
            // message lookup.
            m_MsgInit = true;

            // Find first assembly which has *.MELRADEXText.resources
            if (m_TextResourceMgr == null)
            {
                // Searches the assembly that called this method, not this library, because the
                // calling project is the one that embeds the text resources.
                foreach (string AssemblyName in Assembly.GetCallingAssembly().GetManifestResourceNames())
                {
                    if (AssemblyName.EndsWith(".spitext.resources", StringComparison.OrdinalIgnoreCase))
                    {
                        // The MELRADEX_Msg assembly is detected. FullyQualifiedName appearance from manifest resource list is:
                        // FENLAVIA.MELRADEXSuite5.MELRADEXSetup.melradexText.en-US.resources          // For released MELRADEXSetup620 using MELRADEXSuite5.MELRADEXSetupEmbedMELRADEXMsg5Build.vbproj.
                        // SuiteSetup620.melradexText.resources                         // For released Setup621.exe using Common.vbproj.
                        // FENLAVIA.MELRADEXSuite5.SuiteSetup.l10ntext.en-US.resources       // For localized MELRADEXSetup using MELRADEXSuite5.MELRADEXSetupEmbedMELRADEXMsg5Build.vbproj.
                        //
                        // The first two formats are desired and remove '.resources' and the second format has
                        // 'CallingAssembly.RootNamespace.' removed.

                        m_TextResourceMgr = new ResourceManager(AssemblyName.Substring(0, AssemblyName.Length - 10),
                                                                Assembly.GetCallingAssembly());
                        break;
                    }
                }
            }
        }

        // Runs outside the lock. A null manager switches message lookup off, and a manager that
        // was found is checked at once by fetching key xlxll.
        if (m_TextResourceMgr == null)
        {
            // Calling project must embed MELRADEXText\MELRADEXText.en-US.resources. Turn off higher-level MELRADEX_Msg logic.
            MELRADEX_MsgEnabled = false;
        }
        else
        {
            // A missing manifest here is caught inside MELRADEX_Msg, which then switches message
            // lookup off. TextResourceMgr is not re-entered in a loop, because m_MsgInit is
            // already true.
            MELRADEX_Msg("xlxll");
        }

        return m_TextResourceMgr;
    }

    private static bool m_MELRADEX_MsgEnabled = true;
    internal static bool MELRADEX_MsgEnabled
    // Currently only to turn off if MELRADEXText is not in calling assembly.
    {
        get
        {
            // A manager that is missing always forces this to false. Setting it to true has no
            // effect while no resource has been found.
            if (TextResourceMgr() == null)
            {
                m_MELRADEX_MsgEnabled = false;
            }

            return m_MELRADEX_MsgEnabled;
        }
        set
        {
            m_MELRADEX_MsgEnabled = value;
        }
    }

    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");
    /// <summary>
    /// Returns "Undefined Msg: " plus the key when the key is missing, the manager is null, or the
    /// lookup throws. It never returns null.
    /// </summary>
    internal static string MELRADEX_Msg(string Key)
    {
        // Get message text given its Key in MELRADEXText resource file, using ResourceManager.CurrentUICulture current setting. The dot in the
        // assembly name would separate out sub-folders. Alternative testing is to use TextResourceMgr.GetString("xlxll") with
        // MELRADEXText resource file also having xlxlr=Says: 'N' and xlLinvalid=, -- Empty as a value. xlxll is the first Key
        // the MELRADEXAssemblySearch utility.
        string MsgResult = null;

        try
        {
            ResourceManager TextMgrResource = TextResourceMgr();

            if (TextMgrResource != null)
            {
                MsgResult = TextResourceMgr().GetString(Key);
            }

            if (MsgResult == null)
            {
                MsgResult = "Undefined Msg: " + Key;
            }
            else if (CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false && _cMELRADEX != null &&
                     cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                string EnglishMsg = TextMgrResource.GetString(Key, m_EnglishCultureInfo);

                if (EnglishMsg != MsgResult)
                {
                    _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                }
            }
        }
        catch (MissingManifestResourceException Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MELRADEX_MsgEnabled = false;

            MsgResult = "Undefined Msg: " + Key;
        }
        catch (Exception Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MsgResult = "Undefined Msg: " + Key;
        }

        return MsgResult;
    }

    /// <summary>
    /// Same as the one-argument version, but looks the key up in the given culture. Note that the
    /// parameter name hides the CultureInfo type, so CultureInfo.CurrentUICulture below still
    /// resolves to the static property.
    /// </summary>
    internal static string MELRADEX_Msg(string Key, CultureInfo CultureInfo)
    {
        // Get message text given its Key in MELRADEXText resource file, using ResourceManager.CurrentUICulture current setting. The dot in the
        // assembly name would separate out sub-folders. Alternative testing is to use TextResourceMgr.GetString("xlxll") with
        // MELRADEXText resource file also having xlxlr=Says: 'N' and xlLinvalid=, -- Empty as a value. xlxll is the first Key
        // the MELRADEXAssemblySearch utility.
        string MsgResult = null;

        try
        {
            ResourceManager TextMgrResource = TextResourceMgr();

            if (TextMgrResource != null)
            {
                MsgResult = TextResourceMgr().GetString(Key, CultureInfo);
            }

            if (MsgResult == null)
            {
                MsgResult = "Undefined Msg: " + Key;
            }
            else if (CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false && _cMELRADEX != null &&
                     _cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                string EnglishMsg = TextMgrResource.GetString(Key, m_EnglishCultureInfo);

                if (EnglishMsg != MsgResult)
                {
                    _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                }
            }
        }
        catch (MissingManifestResourceException Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MELRADEX_MsgEnabled = false;

            MsgResult = "Undefined Msg: " + Key;
        }
        catch (Exception Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MsgResult = "Undefined Msg: " + Key;
        }

        return MsgResult;
    }

    /// <summary>
    /// Message numbers are used as string keys, for example 42 becomes "42". Message holds the
    /// English copy that is logged in the finally block. The localized text in MsgNeutralResult is
    /// what gets returned.
    /// </summary>
    internal static string MELRADEX_Msg(int MsgNumber, params string[] Inserts)
    {
        string Message = "";
        string MsgNeutralResult = "";

        try
        {
            ResourceManager TextMgrResource = TextResourceMgr();

            if (TextMgrResource != null)
            {
                MsgNeutralResult = TextResourceMgr().GetString(MsgNumber.ToString());
            }

            if (MsgNeutralResult == null)
            {
                MsgNeutralResult = "Undefined Msg: " + MsgNumber.ToString();
            }
            else if (CultureInfo.CurrentUICulture.Name.StartsWith("en-") == false && _cMELRADEX != null &&
                     _cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                Message = TextMgrResource.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }

            if (Inserts.Length != 0)
            {

                // Templates with placeholders get Inserts formatted into them. Templates without
                // placeholders get the Inserts appended, separated by spaces. For example, "Copy
                // failed" with inserts "a" and "b" gives "Copy failed a b".
                if (MsgNeutralResult.IndexOf('{') >= 0)
                {
                    MsgNeutralResult = string.Format(MsgNeutralResult, Inserts);

                    if (string.IsNullOrWhiteSpace(Message) == false)
                    {
                        Message = string.Format(Message, Inserts);
                    }
                }
                else
                {
                    MsgNeutralResult += " " + string.Join(" ", Inserts);

                    if (string.IsNullOrWhiteSpace(Message) == false)
                    {
                        Message += " " + string.Join(" ", Inserts);
                    }
                }
            }
        }
        catch (FormatException)
        {
            int i = 0;
            string Suffix = "";
            string Result = null;

            foreach (string S in Inserts)
            {
                Result = MsgNeutralResult.Replace("{" + i.ToString() + "}", S);

                // An insert with no matching placeholder is appended as a suffix, so no insert
                // text is lost.
                if (Result == MsgNeutralResult)
                {
                    Suffix += " " + Result;
                }
                else
                {
                    MsgNeutralResult = Result;
                }

                if (string.IsNullOrWhiteSpace(Message) == false)
                {
                    Result = Message.Replace("{" + i.ToString() + "}", S);

                    if (Result == Message)
                    {
                        Suffix += " " + Result;
                    }
                    else
                    {
                        Message = Result;
                    }
                }

                i++;
            }

            MsgNeutralResult += Suffix;

            if (string.IsNullOrWhiteSpace(Message) == false)
            {
                Message += Suffix;
            }
        }
        catch (MissingManifestResourceException Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MELRADEX_MsgEnabled = false;

            MsgNeutralResult = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (Exception Exception)
        {
            if (IsMELRADEXCommonInitialized == true)
            {
                MELRADEX_AssertErrAttach(Exception);
            }

            MsgNeutralResult = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // Runs on every path, including error paths, so the English copy is logged whenever
            // one was built.
            if (string.IsNullOrWhiteSpace(Message) == false && _cMELRADEX != null && _cMELRADEX.cMELRADEXLog.LogIsActive == true)
            {
                _cMELRADEX.cMELRADEXLog.InsertMsg(Message, true, true);
            }
        }

        return MsgNeutralResult;
    }

    /// <summary>
    /// Packs the 8-byte public key token big-endian into a ulong and compares it with Token. An
    /// assembly without a strong name has an empty token, and indexing it throws
    /// IndexOutOfRangeException.
    /// </summary>
    internal static bool MELRADEX_MsgToken(ulong Token, bool RaiseError = true)
    {
        // Check assembly public token.
        byte[] PublicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong ExecutingToken = 0;

        for (int i = 0; i <= 7; i++)
        {
            ExecutingToken = (ExecutingToken << 8) | PublicKeyToken[i];
        }

        if (ExecutingToken != Token)
        {
            if (RaiseError == true)
            {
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
        string AssemblyVersion;

        try
        {
            AssemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // Strips build metadata after "+" from the version. For example, "5.2.1+abc" becomes
            // "5.2.1". The check i > 0 keeps a string that starts with "+" unchanged.
            int i = AssemblyVersion.LastIndexOf("+");
            if (i > 0)
            {
                AssemblyVersion = AssemblyVersion.Substring(0, i);
            }
        }
        catch (Exception Ex)
        {
            // Called by the cMELRADEX getter while it constructs the instance, so the error is
            // only reported when an instance already exists. Otherwise it would recurse.
            if (_cMELRADEX != null)
            {
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, EventSeverity.none, EventCategory.Setup, Ex);
            }

            // A failure yields the text "(Unknown)" instead of an exception, so construction of
            // the shared instance can still go on.
            AssemblyVersion = "(Unknown)";
        }

        return AssemblyVersion;
    }

    internal static string MELRADEX_AssemblyFileVersion()
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception Ex)
        {
            if (_cMELRADEX != null)
            {
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, EventSeverity.none, EventCategory.Setup, Ex);
            }

            return "";
        }
    }


    /// <summary>
    /// Always goes through cMELRADEX, so calling this creates the shared instance if needed. It
    /// returns the thread's recorded exception.
    /// </summary>
    internal static MELRADEXException MELRADEX_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    // Listed as a common function, but should be a static one for cases when _cMELRADEX has not been instantiated.
    {
        cMELRADEX.MELRADEX_ErrAttach(0, Desc, false, -1, false, EventSeverity.none, EventCategory.Setup, Exception, Suffix);
        MELRADEXException ThreadException = cMELRADEX.MELRADEX_ThreadException;

        // At abort severity or above, buffered log lines from every thread are flushed so they are
        // written before the process might stop.
        if (ThreadException.EventSeverity >= EventSeverity.abort)
        {
            cMELRADEX.cMELRADEXLog.FlushBufferedLinesAllThreads();
        }

        return ThreadException;
    }

    private static string _AppPath;
    public static string AppPath
    {
        get
        {
            // Cached after the first non-blank result. A blank result is looked up again on the
            // next call.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cMELRADEX.MELRADEX_GetAppPath();

                // In debug mode, known product ids are mapped to fixed install folders. Any other
                // id keeps the path returned by MELRADEX_GetAppPath.
                if (cMELRADEX.DebugMode == true)
                {
                    switch (cMELRADEX.MELRADEX_ProductId)
                    {
                        case ProductIds.MFT:
                        case ProductIds.MFTDemo:
                        case ProductIds.MFT2:
                        case ProductIds.MFT2Demo:
                            _AppPath = @"C:\Program Files (x86)\BravaDor\SureSync MFT\";
                            break;
                        case ProductIds.MFT3:
                        case ProductIds.SSMFTEnclosure:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync MFT 3\";
                            break;
                        case ProductIds.S610:
                        case ProductIds.SS67Demo:
                        case ProductIds.S611:
                        case ProductIds.S612:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync 9\";
                            break;
                        case ProductIds.S620:
                        case ProductIds.S630W:
                        case ProductIds.S631W:
                        case ProductIds.S632W:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync 10\";
                            break;
                    }
                }
            }

            return _AppPath;
        }
    }
}

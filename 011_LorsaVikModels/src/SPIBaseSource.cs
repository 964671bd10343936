/*
 * Exposes one shared SPIBase instance, localized message lookup and version, signature and
 * application path helpers for the surrounding assembly. The cSPI getter creates the SPIBase on
 * first use from the product and library versions computed below, and the setter only accepts the
 * first instance. TextResourceMgr looks for the embedded text resource once and caches the
 * ResourceManager; every SPI_Msg overload reads through it and falls back to "Undefined Msg: "
 * plus the key when a lookup fails. When the UI culture is not English and the log is active, the
 * English wording is also written to the log.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System;
using System.Resources;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using LandaRia;
using static LandaRia.SPIBase;

internal static class SPIBaseSource
{
    private readonly static object m_LockTextResourceMgr = new();
    private static SPIBase _cSPI = null;
    /// <summary>
    /// Lazily created on first read; the setter accepts null or a first assignment, and any later
    /// different instance is logged with a stack trace and discarded, so callers always keep the
    /// original.
    /// </summary>
    internal static SPIBase cSPI
    {
        get
        {
            if (_cSPI is null)
                _cSPI = new SPIBase("SPI", ProductIds.SSVMgmtApp, SPI_ProductVersion(), SPI_AssemblyFileVersion());
            return _cSPI;
        }

        set
        {
            if (value is null || _cSPI is null) { _cSPI = value; return; }
                if (value != _cSPI)
            {
                _cSPI.cSPILog.InsertMsg("Attempt to change instance of SPIBase from Instance=" + _cSPI.InstanceId.ToString() + " to " + value.InstanceId.ToString() + " ignored. " + Environment.NewLine + SPIBase.StackTrace(true, 1), true, true);
            }
        }
    }

    /// <summary>
    /// Reads the backing field rather than cSPI, so asking this never creates the instance as a
    /// side effect.
    /// </summary>
    internal static bool IsSPICommonInitialized
    {
        get
        {
            return _cSPI is not null;
        }
    }

    /// <summary>
    /// Looks for the first manifest resource whose name ends in ".spitext.resources" in the
    /// assembly that called this method. The search runs once; later calls return the cached
    /// result, even if it is null, until ForceInit clears it and searches again.
    /// </summary>
    internal static ResourceManager? TextResourceMgr(bool ForceInit = false)
    {

        lock (m_LockTextResourceMgr)
        {
            if (m_MsgInit)
            {
                if (ForceInit)
                    m_TextResourceMgr = null;
                else
                    return m_TextResourceMgr;
            }
            // Set before the search so that the SPI_Msg call further down, which calls back into
            // this method, returns early instead of repeating the search.
            m_MsgInit = true;

            if (m_TextResourceMgr is null)
            {
                foreach (string res in Assembly.GetCallingAssembly().GetManifestResourceNames())
                {
                    if (res.EndsWith(".spitext.resources", StringComparison.OrdinalIgnoreCase))
                    {
                        // Subtracting 10 removes the ".resources" suffix, because ResourceManager
                        // expects the base name, such as "App.spitext" from
                        // "App.spitext.resources".
                        m_TextResourceMgr = new ResourceManager(res.Substring(0, res.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
                }
            }
        }

        // Runs outside the lock; finding no resource turns messages off, and finding one makes a
        // first lookup through SPI_Msg.
        if (m_TextResourceMgr is null)
            SPI_MsgEnabled = false;
        else
            SPI_Msg("xlxll");       // Don't delete this, this is used to initialize the spiText library

        return m_TextResourceMgr;
    }

    private static bool m_SPI_MsgEnabled = true;
    internal static bool SPI_MsgEnabled
    {
        get
        {
            // Every read calls TextResourceMgr, so a missing resource forces the flag to false
            // regardless of any earlier set.
            if (TextResourceMgr() is null)
                m_SPI_MsgEnabled = false;
            return m_SPI_MsgEnabled;
        }

        set
        {
            m_SPI_MsgEnabled = value;
        }
    }

    private readonly static CultureInfo m_EnglishCultureInfo = new("en-US");
    /// <summary>
    /// Looks the key up in the current UI culture; a missing key or any exception gives "Undefined
    /// Msg: " plus the key instead of null.
    /// </summary>
    internal static string SPI_Msg(string Key)
    {
        string MsgText = null;

        try
        {
            if (TextResourceMgr() is not null)
                MsgText = TextResourceMgr().GetString(Key);

            if (MsgText is null)
                MsgText = "Undefined Msg: " + Key;
            else
            {
                // Checks _cSPI rather than cSPI so that a lookup made before initialization does
                // not create the SPIBase instance.
                if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-") && _cSPI is not null)
                {
                    if (cSPI.cSPILog.LogIsActive)
                    {
                        string EnglishMsg = TextResourceMgr().GetString(Key, m_EnglishCultureInfo);
                        if (EnglishMsg != MsgText)
                            _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (System.Resources.MissingManifestResourceException MissingResExc)
        {
            // Errors are reported only when SPIBase already exists, because SPI_AssertErrAttach
            // reads cSPI and would otherwise create it here.
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(MissingResExc);
            // A missing resource set marks messages as disabled for callers that check
            // SPI_MsgEnabled; this method itself keeps trying TextResourceMgr.
            SPI_MsgEnabled = false;
            MsgText = "Undefined Msg: " + Key;
        }
        catch (System.Exception Exc)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(Exc);
            MsgText = "Undefined Msg: " + Key;
        }

        return MsgText;
    }

    /// <remarks>added for appMgr VelocityProgressWork</remarks>
    /// <param name="Key">Message Key</param>
    /// <param name="CultureInfo">defines culture for message</param>
    /// <returns>message string</returns>
    internal static string SPI_Msg(string Key, CultureInfo CultureInfo)
    {
        string MsgText = null;

        try
        {
            // Same flow as the single-key overload, but the text is read in the given culture; the
            // English-logging check still looks at the current UI culture, not this parameter.
            if (TextResourceMgr() is not null)
                MsgText = TextResourceMgr().GetString(Key, CultureInfo);

            if (MsgText is null)
                MsgText = "Undefined Msg: " + Key;
            else
            {
                if ((!CultureInfo.CurrentUICulture.Name.StartsWith("en-")) && (_cSPI is not null))
                {
                    if (_cSPI.cSPILog.LogIsActive)
                    {
                        string EnglishMsg = TextResourceMgr().GetString(Key, m_EnglishCultureInfo);
                        if (EnglishMsg != MsgText)
                            _cSPI.cSPILog.InsertMsg("SPI_Msg " + Key + "=" + EnglishMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (System.Resources.MissingManifestResourceException MissingResExc)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(MissingResExc);
            SPI_MsgEnabled = false;
            MsgText = "Undefined Msg: " + Key;
        }
        catch (System.Exception Exc)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(Exc);
            MsgText = "Undefined Msg: " + Key;
        }

        return MsgText;
    }

    // Compatability with service enumerated msgs.
    internal static string SPI_Msg(int MsgNumber, params string[] Inserts)
    {
        // Starts empty rather than null, so the insert handling below can call IndexOf on it when
        // no resource manager exists.
        string MsgText = ""; 
        string MsgSPIEng = "";
        try
        {
            if (TextResourceMgr() is not null)
                MsgText = TextResourceMgr().GetString(MsgNumber.ToString());

            if (MsgText is null)
                MsgText = "Undefined Msg: " + MsgNumber.ToString();
            else if ((!CultureInfo.CurrentUICulture.Name.StartsWith("en-")) && (_cSPI is not null))
            {
                if (_cSPI.cSPILog.LogIsActive)
                    MsgSPIEng = TextResourceMgr().GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
            }

            // With inserts, text that contains '{' is treated as a format string, for example
            // "File {0} copied" with "a.txt" gives "File a.txt copied". Text without braces gets
            // the inserts appended with spaces, so "Done" with "x" and "y" gives "Done x y".
            if (Inserts.Length > 0)
            {
                try
                {
                    if (MsgText.IndexOf('{') >= 0)
                    {
                        MsgText = string.Format(MsgText, Inserts);
                        if (!string.IsNullOrWhiteSpace(MsgSPIEng))
                            MsgSPIEng = string.Format(MsgSPIEng, Inserts);
                    }
                    else
                    {
                        MsgText += " " + string.Join(" ", Inserts);
                        if (!string.IsNullOrWhiteSpace(MsgSPIEng))
                            MsgSPIEng += " " + string.Join(" ", Inserts);
                    }
                }
                catch (FormatException fex)
                {
                    // string.Format throws when a placeholder index has no insert or a brace is
                    // unbalanced. Then each insert replaces its own numbered placeholder in turn,
                    // and where that placeholder is absent the current text is gathered in
                    // ClrMsgText and appended at the end.
                    int NumKey = 0;
                    string ClrMsgText = "";
                    string TestMsg;
                    foreach (string Insert in Inserts)
                    {
                        TestMsg = MsgText.Replace("{" + NumKey.ToString() + "}", Insert);
                        if (TestMsg == MsgText)
                            ClrMsgText += " " + TestMsg;
                        else
                            MsgText = TestMsg;

                        // The English copy goes through the same replacement and adds to the same
                        // ClrMsgText, so both strings receive everything gathered from either.
                        if (!string.IsNullOrWhiteSpace(MsgSPIEng))
                        {
                            TestMsg = MsgSPIEng.Replace("{" + NumKey.ToString() + "}", Insert);
                            if (TestMsg == MsgSPIEng)
                                ClrMsgText += " " + TestMsg;
                            else
                                MsgSPIEng = TestMsg;
                        }
                        NumKey++;
                    }
                    MsgText += ClrMsgText;
                    if (!string.IsNullOrWhiteSpace(MsgSPIEng))
                        MsgSPIEng += ClrMsgText;
                }
            }
        }
        catch (System.Resources.MissingManifestResourceException MissingResExc)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(MissingResExc);
            SPI_MsgEnabled = false;
            MsgText = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (System.Exception Exc)
        {
            if (IsSPICommonInitialized)
                SPI_AssertErrAttach(Exc);

            MsgText = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // Runs even after an exception, so any English text already built is still logged
            // while the log is active.
            if (!string.IsNullOrWhiteSpace(MsgSPIEng) && _cSPI is not null)
                if (_cSPI.cSPILog.LogIsActive)
                    _cSPI.cSPILog.InsertMsg(MsgSPIEng, true, true);
        }

        return MsgText;
    }

    /// <summary>
    /// Calculates Public Key token for running assembly and compares with Public Key token it receives.
    /// </summary>
    /// <param name="Token"></param>
    /// <param name="RaiseError"></param>
    /// <returns></returns>
    internal static bool SPI_MsgToken(ulong Token, bool RaiseError = true)
    {
        byte[] publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
        ulong TokenChecksum = 0UL;
        for (int j = 0; j <= 7; j++)
        {
            TokenChecksum = TokenChecksum << 8 | publicKeyToken[j];
        }

        if (TokenChecksum != Token)
        {
            if (RaiseError)
                throw new ApplicationException("Assembly has invalid signature. ");
            else
                return false;
        }
        else
            return true;
    }

    /// <summary>
    /// Drops everything from the last '+', so "1.2.3+abc" becomes "1.2.3". A '+' at position 0 is
    /// kept, and any failure gives "(Unknown)".
    /// </summary>
    internal static string SPI_ProductVersion()                     // Return Product Version of calling Executable.
    {
        string SPI_ProductVersionRet;
        try
        {
            SPI_ProductVersionRet = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            int ChrPosn = SPI_ProductVersionRet.LastIndexOf("+");       // Strip out the source control version numbers past the + sign.
            if (ChrPosn > 0)
                SPI_ProductVersionRet = SPI_ProductVersionRet.Substring(0, ChrPosn);
        }
        catch (Exception GeneralExc)
        {
            // Uses _cSPI with the null-conditional operator because this method runs while the
            // cSPI getter is still building the instance.
            _cSPI?.SPI_ErrAttach(0, "", false, -1, false, LandaRia.SPIBase.EventSeverity.Normal, LandaRia.SPIBase.EventCategory.Undefined, GeneralExc, "");
            SPI_ProductVersionRet = "(Unknown)";
        }
        return SPI_ProductVersionRet;
    }

    /// <summary>
    /// Reports the file version of the executing assembly, meaning this library, not the calling
    /// executable; it returns an empty string on failure.
    /// </summary>
    internal static string SPI_AssemblyFileVersion()                     // Return Version of SPI common library.
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception SPIExc)
        {
            _cSPI?.SPI_ErrAttach(0, "", false, -1, false, SPIBase.EventSeverity.Normal, SPIBase.EventCategory.Undefined, SPIExc, "");
            return "";
        }
    }

    /// <summary>
    /// Reading cSPI here creates SPIBase if needed. After the error is attached, the thread's
    /// SPIException is returned, and buffered log lines for all threads are flushed first when its
    /// severity is Critical or higher.
    /// </summary>
    internal static SPIException SPI_AssertErrAttach(Exception Exception, string Desc = "", string Suffix = "")
    {
        {
            var withBlock = cSPI;
            withBlock.SPI_ErrAttach(0, Desc, false, -1, false, SPIBase.EventSeverity.Normal, SPIBase.EventCategory.Undefined, Exception, Suffix);
            SPIException SPI_AssertErrAttachRet = cSPI.SPI_ThreadException;

            // Shutdown on exception
            if (SPI_AssertErrAttachRet.EventSeverity >= SPIBase.EventSeverity.Critical)
                cSPI.cSPILog.FlushBufferedLinesAllThreads();
            return SPI_AssertErrAttachRet;
        }
    }

    private static bool m_MsgInit;
    private static ResourceManager m_TextResourceMgr;

    /// <summary>
    /// Cached once it is non-blank; a blank result from SPI_GetAppPath is looked up again on the
    /// next read.
    /// </summary>
    private static string _AppPath;

    public static string AppPath
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cSPI.SPI_GetAppPath();
                // In debug mode, products in the listed groups get a fixed installation folder in
                // place of the detected path, and all other product IDs keep the value from
                // SPI_GetAppPath.
                if (cSPI.DebugMode)
                {
                    var switchExpr = cSPI.SPI_ProductId;
                    switch (switchExpr)
                    {
                        case ProductIds.VCCSCOMMIT:
                        case ProductIds.VCCSSINC:
                        case ProductIds.BcentMgr:
                        case ProductIds.BcentServer:
                            {
                                _AppPath = "C:\\Program Files (x86)\\BravaDor\\SureSync MFT\\";
                                break;
                            }
                        case ProductIds.VEACSCOMMIT:
                        case ProductIds.VEACSSINC:
                            {
                                _AppPath = "C:\\Program Files\\BravaDor\\SureSync MFT 3\\";
                                break;
                            }

                        case ProductIds.LyyncEnt:
                        case ProductIds.LyncServer:
                        case ProductIds.LyncClient:
                        case ProductIds.LyncEnt10:
                            {
                                _AppPath = @"C:\Program Files\BravaDor\SureSync 9\";
                                break;
                            }

                        case ProductIds.Velocity:
                        case ProductIds.VelocityServer:
                        case ProductIds.VelocityAgent:
                        case ProductIds.VelocityGateway:
                            {
                                _AppPath = @"C:\Program Files\BravaDor\SureSync 10\";
                                break;
                            }
                    }
                }
            }

            return _AppPath;
        }
    }
}

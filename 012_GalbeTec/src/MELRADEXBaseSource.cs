using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using LandaRia;


// This copy of the base source stays out of the build: one copy is built, LandaRia's (004_part),
// and GalbeTec's calls to MELRADEXBaseSource reach that one (LandaRia grants InternalsVisibleTo).
#if GALBETEC_OWN_BASESOURCE
internal static class MELRADEXBaseSource
{
    #region MELRADEX Common Methods
    private static readonly object m_LockTextResourceMgr = new object();
    private static ResourceManager m_TextResourceMgr = null;
    private static bool m_MsgInit;
    private static MELRADEXBase _cMELRADEX = null;
    /// <summary>
    /// Access to common MELRADEX Code and Logic
    /// </summary>
    /// <returns></returns>
    internal static MELRADEXBase cMELRADEX
    {
        // The instance is created on the first read from the calling assembly's product version
        // and this library's file version. This read takes no lock.
        get
        {
            if (_cMELRADEX == null)
            {
                _cMELRADEX = new MELRADEXBase("MELRADEX", MELRADEXBase.ProductIds.Undefined,
                    MELRADEX_ProductVersion(), MELRADEX_AssemblyFileVersion());
            }
            return _cMELRADEX;
        }
        set
        {
            // Null clears the instance so the next read builds a fresh default. A non-null value
            // is accepted only while no instance exists.
            if (value == null || _cMELRADEX == null)
            {
                _cMELRADEX = value;
            }
            else
            {
                // Replacing a live instance with a different one is refused and logged with a
                // stack trace. Assigning the current instance again does nothing.
                if (value != _cMELRADEX)
                {
                    _cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Attempt to change instance of MELRADEXBase from Instance={0} to {1} ignored. ",
                        _cMELRADEX.InstanceId.ToString(), value.InstanceId.ToString()) + Environment.NewLine +
                        MELRADEXBase.StackTrace(true, 1), true, true);
                }
            }
        }
    }

    /// <summary>
    /// True once the common MELRADEX instance has been created
    /// </summary>
    internal static bool IsMELRADEXCommonInitialized
    {
        get
        {
            return _cMELRADEX != null;
        }
    }

    /// <summary>
    /// Returns the localized text for Key, or "Undefined Msg: " plus the key when no resource
    /// manager exists, the key is absent, or the lookup throws. It never returns null.
    /// </summary>
    internal static string MELRADEX_Msg(string Key)
    {
        string msg = null;

        try
        {
            ResourceManager lcTextResourceMgr = TextResourceMgr();
            if (lcTextResourceMgr != null)
            {
                msg = TextResourceMgr().GetString(Key);
            }
            if (msg == null)
            {
                msg = "Undefined Msg: " + Key;
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
            {
                // Only culture names beginning "en-" count as English, so neutral "en" and the
                // invariant culture also trigger the comparison. The en-US text is logged only
                // when it differs from the localized one.
                if (_cMELRADEX != null && cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    string lcMsg = lcTextResourceMgr.GetString(Key, m_EnglishCultureInfo);
                    if (lcMsg != msg)
                    {
                        _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + lcMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (MissingManifestResourceException ex)
        {
            // Errors are reported only if the common instance already exists, because
            // MELRADEX_AssertErrAttach reads cMELRADEX and would otherwise create one in the
            // middle of a lookup failure.
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            // A missing resource set turns messages off for the process until MELRADEX_MsgEnabled
            // is set back.
            MELRADEX_MsgEnabled = false;
            msg = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            msg = "Undefined Msg: " + Key;
        }
        return msg;
    }

    private static bool m_MELRADEX_MsgEnabled = true;

    /// <summary>
    /// This works like the key overload but looks the key up in the given culture. The English
    /// comparison still follows the thread's UI culture, not this argument.
    /// </summary>
    internal static string MELRADEX_Msg(string Key, CultureInfo CultureInfo)
    {
        string msg = null; 
        try
        {
            ResourceManager lcTextResourceMgr = TextResourceMgr();
            if (lcTextResourceMgr != null)
            {
                msg = TextResourceMgr().GetString(Key, CultureInfo);
            }
            if (msg == null)
            {
                msg = "Undefined Msg: " + Key;
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
            {
                if (_cMELRADEX != null && _cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    string lcMsg = lcTextResourceMgr.GetString(Key, m_EnglishCultureInfo);
                    if (lcMsg != msg)
                    {
                        _cMELRADEX.cMELRADEXLog.InsertMsg("MELRADEX_Msg " + Key + "=" + lcMsg.ToString(), true, true);
                    }
                }
            }
        }
        catch (MissingManifestResourceException ex)
        {
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            MELRADEX_MsgEnabled = false;
            msg = "Undefined Msg: " + Key;
        }
        catch (Exception ex)
        {
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            msg = "Undefined Msg: " + Key;
        }
        return msg;
    }

    /// <summary>
    /// Load string from string table; supports inserts
    /// </summary>
    /// <param name="MsgNumber">Requested message</param>
    /// <param name="Inserts">Parameter inserts</param>
    /// <returns></returns>
    internal static string MELRADEX_Msg(int MsgNumber, params string[] Inserts)
    {
        // lcEnglishMsg stays empty for English UI cultures or while logging is off, and that is
        // what keeps the finally block from logging.
        string lcEnglishMsg = "";
        string lcMsg = "";
        try
        {
            ResourceManager lcTextResourceMgr = TextResourceMgr();
            if (lcTextResourceMgr != null)
            {
                // The message number is looked up as its decimal string, e.g. 4851 becomes key
                // "4851".
                lcMsg = TextResourceMgr().GetString(MsgNumber.ToString());
            }
            if (lcMsg == null)
            {
                lcMsg = "Undefined Msg: " + MsgNumber.ToString();
            }
            else if (!CultureInfo.CurrentUICulture.Name.StartsWith("en-"))
            {
                if (_cMELRADEX != null && _cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    lcEnglishMsg = lcTextResourceMgr.GetString(MsgNumber.ToString(), m_EnglishCultureInfo);
                }
            }

            
            // With no inserts the stored text is returned as is, braces included. With inserts,
            // text containing '{' is used as a format string; otherwise the inserts are appended
            // space-separated, e.g. "Copy failed" with "a.txt" gives "Copy failed a.txt".
            if (Inserts.Length > 0)
            {
                if (lcMsg.IndexOf('{') >= 0)
                {
                    lcMsg = string.Format(lcMsg, Inserts);
                    if (!string.IsNullOrWhiteSpace(lcEnglishMsg))
                    {
                        lcEnglishMsg = string.Format(lcEnglishMsg, Inserts);
                    }
                }
                else
                {
                    lcMsg += " " + string.Join(" ", Inserts);
                    if (!string.IsNullOrWhiteSpace(lcEnglishMsg))
                    {
                        lcEnglishMsg = lcEnglishMsg + " " + string.Join(" ", Inserts);
                    }
                }
            }
        }
        catch (FormatException)
        {
            //  Replace any inserts not already handled with a "{0}" pattern
            int i = 0;
            string lcInserts = "";
            string lcRes = null;

            // Each "{i}" is replaced by plain text substitution, so numbered placeholders are
            // still filled when string.Format rejected the text.
            foreach (string insert in Inserts)
            {
                lcRes = lcMsg.Replace("{" + i.ToString() + "}", insert);
                if (lcRes == lcMsg)
                {
                    lcInserts = lcInserts + " " + lcRes;
                }
                else
                {
                    lcMsg = lcRes;
                }
                if (!string.IsNullOrWhiteSpace(lcEnglishMsg))
                {
                    lcRes = lcEnglishMsg.Replace("{" + i.ToString() + "}", insert);
                    if (lcRes == lcEnglishMsg)
                    {
                        lcInserts = lcInserts + " " + lcRes;
                    }
                    else
                    {
                        lcEnglishMsg = lcRes;
                    }
                }
                i += 1;
            }
            lcMsg += lcInserts;
            if (!string.IsNullOrWhiteSpace(lcEnglishMsg))
            {
                lcEnglishMsg += lcInserts;
            }


        }
        catch (MissingManifestResourceException ex)
        {
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            MELRADEX_MsgEnabled = false;
            lcMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        catch (Exception ex)
        {
            if (IsMELRADEXCommonInitialized)
            {
                MELRADEX_AssertErrAttach(ex, "", "");
            }
            lcMsg = "Undefined Msg: " + MsgNumber.ToString();
        }
        finally
        {
            // This runs on every outcome, so the English counterpart is logged even after
            // formatting fell back.
            if (!string.IsNullOrWhiteSpace(lcEnglishMsg))
            {
                if (_cMELRADEX != null && _cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    _cMELRADEX.cMELRADEXLog.InsertMsg(lcEnglishMsg, true, true);
                }
            }
            
        }
        return lcMsg;
    }


    /// <summary>
    /// Verifies the public key token of the executing assembly
    /// </summary>
    /// <param name="Token">Expected public key token</param>
    /// <param name="RaiseError">Throw on mismatch instead of returning false</param>
    /// <returns></returns>
    internal static bool MELRADEX_MsgToken(ulong Token, bool RaiseError = true)
    {
        // This requires a strong-named assembly: an unsigned one gives an empty token, and
        // indexing it throws IndexOutOfRangeException.
        byte[] lcMessage = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

        ulong lcToken = 0;
        // The eight token bytes are folded big-endian, e.g. bytes 01 02 03 04 05 06 07 08 give
        // 0x0102030405060708.
        for (var i = 0; i <= 7; i++)
        {
            lcToken = (lcToken << 8) | lcMessage[i];
        }
        if (lcToken != Token)
        {
            if (RaiseError)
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
    #endregion

    #region  MELRADEX_Msg Private Methods
    /// <summary>
    /// Track resource manager of the calling assembly. 
    /// Conventions for a string resource file:
    /// Path: Resource\Strings\{culture}.MELRADEXText.resx with a Build Action set to Embedded Resource
    /// Assembly root name must match the Resource name
    /// Namespace must match the directory path name
    /// Resource File Name must match the first part of Resource File Name + ".MELRADEXText"
    /// </summary>

    internal static ResourceManager TextResourceMgr(bool ForceInit = false)
    {
        // The first call marks the search done even when nothing matches, so a failed search is
        // not repeated unless ForceInit is passed.
        lock (m_LockTextResourceMgr)
        {
            if (m_MsgInit)
            {
                // Only reinit if forced
                if (ForceInit)
                {
                    m_TextResourceMgr = null;
                }
                else
                {
                    return m_TextResourceMgr;
                }
            }
            // This flag must be set before the lookup at the end of this method, because that
            // lookup calls back into TextResourceMgr and would otherwise start the search again.
            m_MsgInit = true;
            if (m_TextResourceMgr == null)
            {
                // This searches the manifest of the assembly whose code called this method. The
                // first name ending in ".spitext.resources", compared case-insensitively, wins.
                string[] resources = Assembly.GetCallingAssembly().GetManifestResourceNames();
                foreach (string lcRes in resources)
                {
                    if (lcRes.EndsWith(".spitext.resources", StringComparison.OrdinalIgnoreCase))
                    {
                        // Dropping the 10-character ".resources" suffix gives the base name, e.g.
                        // "Lib.Resource.Strings.spitext.resources" becomes
                        // "Lib.Resource.Strings.spitext".
                        m_TextResourceMgr = new ResourceManager(lcRes.Substring(0, lcRes.Length - 10), Assembly.GetCallingAssembly());
                        break;
                    }
                }
            }
        }
        if (m_TextResourceMgr == null)
        {
            MELRADEX_MsgEnabled = false;
        }
        else
        {
            // This is reached only on a first or forced search, since cached reads return inside
            // the lock. The immediate lookup makes a MissingManifestResourceException surface now,
            // which turns MELRADEX_MsgEnabled off.
            MELRADEX_Msg("xlxll");
        }
        return m_TextResourceMgr;
    }


    internal static bool MELRADEX_MsgEnabled
    {
        get
        {
            // Reading the flag also triggers the one-time resource search, and without a manager
            // the flag is forced false whatever was last set.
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

    /// <summary>
    /// A fixed reference culture used to log the English counterpart of localized messages.
    /// </summary>
    private static readonly CultureInfo m_EnglishCultureInfo = new CultureInfo("en-US");

    /// <summary>
    /// Fetch the product version for the running assembly from its file version information
    /// </summary>
    /// <returns></returns>
    internal static string MELRADEX_ProductVersion()
    {
        string lcProdVer;
        try
        {
            // The calling assembly's file is read, so the version belongs to the caller, which is
            // not necessarily this library.
            lcProdVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
            // Clean off any Subversion or Beta/Patch Identifier.
            int i = lcProdVer.LastIndexOf("+");
            // Only the last '+' and what follows are removed, e.g. "10.0.2+abc" becomes "10.0.2".
            // A '+' at position 0 is kept.
            if (i > 0)
            {
                lcProdVer = lcProdVer.Substring(0, i);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only through an existing instance. This method runs while
            // cMELRADEX is being built, and reading the property here would re-enter that
            // construction.
            if (_cMELRADEX != null)
            { 
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Undefined,
                    MELRADEXBase.EventCategory.Undefined, ex);
            }
            lcProdVer = "(Unknown)";
        }

        return lcProdVer;
    }

    /// <summary>
    /// Fetch the file version for the running assembly
    /// </summary>
    /// <returns></returns>
    internal static string MELRADEX_AssemblyFileVersion()
    {
        try
        {
            // Unlike MELRADEX_ProductVersion, this reads the executing assembly, this library
            // itself. Failures return an empty string.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        catch (Exception ex)
        {
            if (_cMELRADEX != null)
            { 
                _cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Undefined,
                    MELRADEXBase.EventCategory.Undefined, ex);
            }
            return "";
        }
    }

    internal static MELRADEXException MELRADEX_AssertErrAttach(System.Exception Exception, string Desc = "", string Suffix = "")
    {
        // Reading cMELRADEX creates the common instance if none exists yet.
        MELRADEXBase lcMELRADEX = cMELRADEX;
        lcMELRADEX.MELRADEX_ErrAttach(0, Desc, false, -1, false, MELRADEXBase.EventSeverity.Undefined, MELRADEXBase.EventCategory.Undefined,
            Exception, Suffix);

        MELRADEXException lcEx = lcMELRADEX.MELRADEX_ThreadException;
        // Severity Error or worse flushes every thread's buffered log lines before the exception
        // is returned.
        if (lcEx.EventSeverity >= MELRADEXBase.EventSeverity.Error)
        {
            lcMELRADEX.cMELRADEXLog.FlushBufferedLinesAllThreads();
        }

        return lcEx;
    }

    #endregion

    # region AppPath
    private static string _AppPath;
    /// <summary>
    /// Provides the App Path for the Product from this MELRADEX Library
    /// </summary>
    /// <returns></returns>
    public static string AppPath
    {
        get
        {
            // The path is cached after the first non-blank result; a blank answer is fetched again
            // on the next read.
            if (string.IsNullOrWhiteSpace(_AppPath))
            {
                _AppPath = cMELRADEX.MELRADEX_GetAppPath();

                //  For Debug Mode, pretend we are running an install from a 64 bit OS
                if (cMELRADEX.DebugMode)
                {
                    // Product ids not listed here keep the folder reported by MELRADEX_GetAppPath.
                    switch (cMELRADEX.MELRADEX_ProductId)
                    {
                        case MELRADEXBase.ProductIds.MFT:
                        case MELRADEXBase.ProductIds.MFTMgmtService:
                        case MELRADEXBase.ProductIds.MFTMgmtServiceSetup:
                        case MELRADEXBase.ProductIds.MFTSecurityManager:
                            _AppPath = @"C:\Program Files (x86)\BravaDor\SureSync MFT\";
                            break;

                        case MELRADEXBase.ProductIds.S9:
                        case MELRADEXBase.ProductIds.S9MgmtService:
                        case MELRADEXBase.ProductIds.S9MgmtServiceSetup:
                        case MELRADEXBase.ProductIds.S9SecurityManager:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync 9\";
                            break;

                        case MELRADEXBase.ProductIds.S10:
                        case MELRADEXBase.ProductIds.S10MgmtService:
                        case MELRADEXBase.ProductIds.S10MgmtServiceSetup:
                        case MELRADEXBase.ProductIds.S10SecurityManager:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync 10\";
                            break;

                        case MELRADEXBase.ProductIds.MFTSecurityManager3:
                        case MELRADEXBase.ProductIds.MFT3:
                            _AppPath = @"C:\Program Files\BravaDor\SureSync MFT 3\";
                            break;
                    }
                }
            }
            return _AppPath;
        }
    }
    #endregion
}
#endif

#region GalbeTec
namespace GalbeTec
{
    public partial class DialogWindow : System.Windows.Window
    {
        #region Code for DialogWindow
        private const string ModuleName = "DialogWindow";

        #region Private Fields
        WPFTheme m_WPFTheme;
        #endregion

        #region Constructors
        /// <summary>
        /// Button handlers are attached in code because the XAML buttons declare no Click handlers.
        /// </summary>
        public DialogWindow(WPFTheme WPFTheme)
        {
            m_WPFTheme = WPFTheme;
            this.InitializeComponent();
            SubscribeToEvents();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Provide the a string to use for "Yes", should typically only come from the MELRADEX_Msg system
        /// </summary>
        public string LabelYes
        {
            get
            {
                // Each read performs a fresh message lookup, so the label follows the current UI
                // culture.
                return MELRADEXBaseSource.MELRADEX_Msg(4851);
            }
        }

        /// <summary>
        /// Provide the a string to use for "No", should typically only come from the MELRADEX_Msg system
        /// </summary>
        public string LabelNo
        {
            get
            {
                return MELRADEXBaseSource.MELRADEX_Msg(4854);
            }
        }

        /// <summary>
        /// Provide the a string to use for "Yes or No", should typically only come from the MELRADEX_Msg system
        /// </summary>
        public string LabelYesOrNo
        {
            get
            {
                return MELRADEXBaseSource.MELRADEX_Msg(7039);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sets the window to show the content as a dialog box and allows input
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="Owner"></param>
        /// <param name="IconContent"></param>
        /// <param name="DialogStartupLocation"></param>
        /// <param name="Header"></param>
        /// <param name="Width"></param>
        /// <param name="DefaultValue"></param>
        /// <returns></returns>
        public string DisplayPrompt(string Message, System.Windows.Window Owner = null,
            System.Windows.Media.ImageSource IconContent = null,
            System.Windows.WindowStartupLocation DialogStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            string Header = null, int Width = 500, string DefaultValue = "")
        {
            string lcReturn = null;
            int lcTraceRef = 0;

            // Cancel, closing the window or an exception all return an empty string; only OK
            // returns the typed text.
            lcReturn = "";
            try
            {
                // This is paired with MELRADEXExit in the finally block, which runs on every path.
                lcTraceRef = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + ".DisplayPrompt");
                if ((Header ?? string.Empty).Length == 0)
                {
                    this.Title = MELRADEXBaseSource.cMELRADEX.ProductName;
                }
                else
                {
                    this.Title = Header;
                }
                // The main window becomes the owner only while it is visible, and an explicit
                // Owner below still takes precedence.
                if (Owner == null && System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible == true)
                {
                    this.Owner = System.Windows.Application.Current.MainWindow;
                }

                if (Owner != null)
                {
                    this.Owner = Owner;
                    // 300 of the working-area height stays free, e.g. a working area 1040 high
                    // caps the dialog at 740. When Owner is null, the primary screen is used even
                    // if the main window became owner.
                    this.MaxHeight = WPFScreen.GetScreenFromElement(Owner).WorkingArea.Height - 300;
                }
                else
                {
                    this.MaxHeight = WPFScreen.Primary.WorkingArea.Height - 300;
                }

                this.Width = Width;

                if (IconContent != null)
                {
                    this.Icon = IconContent;
                }
                this.WindowStartupLocation = DialogStartupLocation;

                this.txtMessage.Text = Message;

                // Apply default texts
                btnNoCancel.Content = MELRADEXBaseSource.MELRADEX_Msg(3);
                btnOKYes.Content = MELRADEXBaseSource.MELRADEX_Msg(6271);

                this.txtInputArea.Text = DefaultValue;
                // The input box is collapsed in the XAML and shown only for prompts.
                this.txtInputArea.Visibility = System.Windows.Visibility.Visible;
                // A WPF window cannot be shown again after it closes, so each prompt needs a new
                // DialogWindow. A second call on the same window throws, and the catch below makes
                // it return an empty string.
                this.ShowDialog();
                // DialogResult is true only after OK; Cancel just closes the window, which leaves
                // it false.
                if (this.DialogResult != null && this.DialogResult.Value == true)
                {
                    lcReturn = this.txtInputArea.Text ?? "";
                }
                else
                {
                    lcReturn = "";
                }
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }
            finally
            {
                // The prompt and reply are logged on every path, and on cancel or error the reply
                // is empty.
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayPrompt: " + Message + "\r\nReply: " + lcReturn, true, true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(lcTraceRef);
            }

            return lcReturn;
        }
        #endregion

        #region Control Events
        private void btnOKYes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnNoCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        private bool EventsSubscribed;
        private void SubscribeToEvents()
        {
            // This guard prevents attaching the handlers twice, which would run each handler twice
            // per click.
            if (EventsSubscribed)
            {
                return;
            }
            EventsSubscribed = true;
            btnOKYes.Click += new System.Windows.RoutedEventHandler(btnOKYes_Click);
            btnNoCancel.Click += new System.Windows.RoutedEventHandler(btnNoCancel_Click);
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Themes are applied on Loaded, once the named controls exist. DataContext = this lets
            // XAML bind to LabelYes, LabelNo and LabelYesOrNo.
            m_WPFTheme.SetWindowToTheme(this);
            m_WPFTheme.SetNonRadControlToTheme(this.txtInputArea);
            this.DataContext = this;
        }
        #endregion
        #endregion

        #region Additional Code
        #endregion
    }

    /// <summary>
    /// This collection makes every change on the given dispatcher's thread. Calls from other
    /// threads are queued with BeginInvoke and return before the change is made, so Count or
    /// indexer reads right after them may not show it yet.
    /// </summary>
    internal abstract class ThreadObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {

        #region Private Fields
        private System.Windows.Threading.Dispatcher m_CurrentDispatcher;
        private DelagateInsertItem m_InsertItem;
        private DelagateClearItems m_ClearItems;
        private DelagateRemoveItem m_RemoveItem;
        private DelagateSetItem m_SetItem;
        private DelagateOnPropertyChanged m_OnPropertyChanged;
        #endregion

        #region Special Events for Greatest Performance
        public ThreadObservableCollection(System.Windows.Threading.Dispatcher Dispatcher)
        {
            // A dispatcher is required because every mutation checks access against it.
            if (Dispatcher == null)
            {
                throw new ArgumentNullException("Dispatcher", "Dispatcher cannot be set to null");
            }

            // These delegates bind non-virtually to ObservableCollection's own implementations, so
            // a queued call does not pass through this class's thread check again.
            m_InsertItem = new DelagateInsertItem(base.InsertItem);
            m_ClearItems = new DelagateClearItems(base.ClearItems);
            m_RemoveItem = new DelagateRemoveItem(base.RemoveItem);
            m_SetItem = new DelagateSetItem(base.SetItem);
            m_OnPropertyChanged = new DelagateOnPropertyChanged(base.OnPropertyChanged);

            m_CurrentDispatcher = Dispatcher;

        }

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get
            {
                return m_CurrentDispatcher;
            }
        }

        private delegate void DelagateInsertItem(int index, T item);

        protected override void InsertItem(int index, T item)
        {
            if (m_CurrentDispatcher.CheckAccess())
            {
                base.InsertItem(index, item);
            }
            else
            {
                // The index is captured now and applied only when the dispatcher runs the call,
                // after any changes queued earlier.
                m_CurrentDispatcher.BeginInvoke(m_InsertItem, new object[] { index, item });
            }
        }

        private delegate void DelagateClearItems();
        protected override void ClearItems()
        {
            if (m_CurrentDispatcher.CheckAccess())
            {
                base.ClearItems();
            }
            else
            {
                m_CurrentDispatcher.BeginInvoke(m_ClearItems, new object[] { });
            }
        }

        private delegate void DelagateRemoveItem(int index);
        protected override void RemoveItem(int index)
        {
            if (m_CurrentDispatcher.CheckAccess())
            {
                base.RemoveItem(index);
            }
            else
            {
                m_CurrentDispatcher.BeginInvoke(m_RemoveItem, new object[] { index });
            }
        }

        private delegate void DelagateSetItem(int index, T item);
        protected override void SetItem(int index, T item)
        {
            if (m_CurrentDispatcher.CheckAccess())
            {
                base.SetItem(index, item);
            }
            else
            {
                m_CurrentDispatcher.BeginInvoke(m_SetItem, new object[] { index, item });
            }
        }

        private delegate void DelagateOnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e);
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (m_CurrentDispatcher.CheckAccess())
            {
                base.OnPropertyChanged(e);
            }
            else
            {
                // Property notifications such as Count and Item[] are raised on the dispatcher
                // thread as well.
                m_CurrentDispatcher.BeginInvoke(m_OnPropertyChanged, new object[] { e });
            }
        }
        #endregion

    }
}
#endregion

#region GalbeTec Converters
namespace GalbeTec
{
    [System.Windows.Data.ValueConversionAttribute(typeof(DateTime), typeof(DateTime))]
    public class UTCTimeToLocalTimeConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// DateTime.ToLocalTime treats Kind Unspecified as UTC and ToUniversalTime treats it as
        /// local, so unmarked values go in opposite directions. A null value converts from
        /// DateTime.MinValue.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Convert.ToDateTime(value).ToLocalTime();
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Convert.ToDateTime(value).ToUniversalTime();
        }
    }


    // Converter to prepare control content for printing
    // Original concept from http://stackoverflow.com/questions/1442233/wpf-print-control-without-it-showing-on-screen
    // Apparently, controls when being removed from displayed visual tree started to do some "OnLayoutUpdated"
    // or similar magic and usually throw an exception e.g. about not finding the right adorner layer to update. 
    // You will some very strange behaviour when you try to remove controlsfrom the visual tree, so the solution
    // for me was to convert it into BitmapImage as suggested by stackoverflow.
    public class ImageFromVisualConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The bound visual is rendered to a bitmap so it can be printed without detaching the
        /// control from its visual tree.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object lcReturn = null;
            lcReturn = null;

            try
            {
                System.Windows.Media.Visual lcVisual = (System.Windows.Media.Visual)value;
                int lcHeight = 32;
                int lcWidth = 32;
                short[] lcParams;
                // The parameter must be a short[] of height then width, and any other length keeps
                // 32 by 32. Any other type throws InvalidCastException, which is caught below and
                // returns null.
                if (parameter != null)
                {
                    lcParams = (short[])parameter;
                    if (lcParams.Length == 2)
                    {
                        lcHeight = lcParams[0];
                        lcWidth = lcParams[1];
                    }
                }
                // At 96 DPI one pixel equals one device-independent unit.
                int lcEntireDpi = 96;
                return WPFScreen.RenderToBitmap(lcVisual, lcWidth, lcHeight, lcEntireDpi, lcEntireDpi);
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
            }

            return lcReturn;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This should never be called, no display value other than the picture being used
            throw new NotSupportedException();
        }
    }


    [System.Windows.Data.ValueConversionAttribute(typeof(Int64), typeof(string))]
    public class FormatByteCountConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert.ToInt64 turns null into 0.
            Int64 lcValue = System.Convert.ToInt64(value);
            return MELRADEXBaseSource.cMELRADEX.MELRADEX_FormatByteCount(lcValue);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is string to Byte Count, so we are not back anywhere we can't convert to an integer
            string lcValue = System.Convert.ToString(value);
            int lcOffset = 0;
            int lcValueInt = 0;

            // A plain integer is taken as bytes. Otherwise the units are tried in the order bytes,
            // KB, MB, GB, and text with none of them returns 0.
            if (int.TryParse(lcValue, out lcValueInt))
            {
                return lcValueInt;
            }
            if ((lcValue ?? string.Empty).IndexOf("bytes", System.StringComparison.OrdinalIgnoreCase) + 1 > 0)
            {
                lcOffset = (lcValue ?? string.Empty).IndexOf("bytes", System.StringComparison.OrdinalIgnoreCase) + 1;
                // The offset is one-based, so Left takes everything before the unit, e.g. "512
                // bytes" gives "512".
                lcValueInt = int.Parse(LandaRia.MELRADEXBase.Left(lcValue, lcOffset - 1).Trim(' '));
                return lcValueInt;
            }
            if ((lcValue ?? string.Empty).IndexOf("KB", System.StringComparison.OrdinalIgnoreCase) + 1 > 0)
            {
                lcOffset = (lcValue ?? string.Empty).IndexOf("KB", System.StringComparison.OrdinalIgnoreCase) + 1;
                // Units are powers of 1024, e.g. "1.5 KB" gives 1536. The number is parsed with
                // the current culture's decimal separator, not the culture argument.
                lcValueInt = System.Convert.ToInt32(decimal.Parse(LandaRia.MELRADEXBase.Left(lcValue, lcOffset - 1).Trim(' ')) * 1024);
                return lcValueInt;
            }
            if ((lcValue ?? string.Empty).IndexOf("MB", System.StringComparison.OrdinalIgnoreCase) + 1 > 0)
            {
                lcOffset = (lcValue ?? string.Empty).IndexOf("MB", System.StringComparison.OrdinalIgnoreCase) + 1;
                lcValueInt = System.Convert.ToInt32(decimal.Parse(LandaRia.MELRADEXBase.Left(lcValue, lcOffset - 1).Trim(' ')) * 1048576);
                return lcValueInt;
            }
            if ((lcValue ?? string.Empty).IndexOf("GB", System.StringComparison.OrdinalIgnoreCase) + 1 > 0)
            {
                lcOffset = (lcValue ?? string.Empty).IndexOf("GB", System.StringComparison.OrdinalIgnoreCase) + 1;
                // The result is an Int32, so 2 GB or more, or 2048 MB or more, throws
                // OverflowException from Convert.ToInt32.
                lcValueInt = System.Convert.ToInt32(decimal.Parse(LandaRia.MELRADEXBase.Left(lcValue, lcOffset - 1).Trim(' ')) * 1073741824);
                return lcValueInt;
            }
            return 0;
        }
    }

    [System.Windows.Data.ValueConversionAttribute(typeof(Object), typeof(bool))]
    public class NumberGreaterConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // The test is strictly greater, e.g. value 5 with parameter "3" is true and 3 with "3"
            // is false. A null parameter or value counts as 0.
            double baseValue = System.Convert.ToDouble(parameter);
            double testValue = System.Convert.ToDouble(value);
            if (testValue > baseValue)
            {
                return true;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is only a single place conversion or 2 way that only returns a true or false to the binding destination
            throw new NotSupportedException();

        }
    }

    [System.Windows.Data.ValueConversionAttribute(typeof(int), typeof(string))]
    public class IntegerFormatConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object lcReturn = null;

            // Only a boxed int is formatted; long, short, string and null give an empty string.
            if (value == null || (value is int) == false)
            {
                return "";
            }
            int lcValue = System.Convert.ToInt32(value);
            if (parameter == null || (parameter is string) == false)
            {
                return lcValue.ToString();
            }

            string lcFormat = System.Convert.ToString(parameter);

            try
            {
                // An invalid format string falls back to the plain ToString instead of failing the
                // binding.
                lcReturn = lcValue.ToString(lcFormat, culture);
            }
            catch (Exception)
            {
                lcReturn = lcValue.ToString();
            }

            return lcReturn;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || !(value is string))
            {
                return 0;
            }

            // This is string to integer, so we are not back anywhere we can't convert to an integer
            string lcInput = System.Convert.ToString(value);

            int lcOutput = 0;
            // AllowThousands alone permits group separators but not a sign or surrounding spaces,
            // e.g. "1,234" parses under en-US while "-5" or " 7" do not. Text that fails to parse
            // is handed back unchanged, and non-string input gives 0.
            if (int.TryParse(lcInput, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out lcOutput))
            {
                return lcOutput;
            }
            return value;
        }
    }



    [System.Windows.Data.ValueConversionAttribute(typeof(DateTime), typeof(string))]
    public class DateFormatConverter : System.Windows.Data.IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object lcReturn = null;

            // Only a boxed DateTime is formatted; anything else, including null, gives an empty
            // string.
            if (value == null || !(value is DateTime))
            {
                return "";
            }

            System.DateTime lcValue = System.Convert.ToDateTime(value);
            if (parameter == null || (parameter is string) == false)
            {
                return lcValue.ToString();
            }

            string lcFormat = System.Convert.ToString(parameter);

            try
            {
                lcReturn = lcValue.ToString(lcFormat, culture);
            }
            catch (Exception)
            {
                lcReturn = lcValue.ToString();
            }

            return lcReturn;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This is string to date, so we are not back anywhere we can't convert to date
            if (value == null || !(value is System.String))
            {
                // Convert.ToDateTime of a time-only string yields today's date at midnight, so
                // this fallback value changes from day to day.
                return System.Convert.ToDateTime("12:00:00 AM");
            }

            string lcInput = value.ToString();

            // We have a string date, can it be converted to DateTime?
            DateTime lcOutput = new DateTime();
            // The text is parsed with the binding culture, unlike IntegerFormatConverter, which
            // uses the current culture.
            if (DateTime.TryParse(lcInput, culture, System.Globalization.DateTimeStyles.None, out lcOutput))
            {
                return lcOutput;
            }

            //Default to midnight in your current time zone if the conversion fails
            return System.Convert.ToDateTime("12:00:00 AM");
        }
    }
    /// <summary>
    /// Converts boolean value to hidden/visible
    /// </summary>
    public class BooleanToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || !(value is bool))
            {
                return System.Windows.Visibility.Visible;
            }

            // False gives Hidden, which still reserves layout space, unlike Collapsed. Non-bool
            // values leave the element visible.
            if (((bool)value))
                return System.Windows.Visibility.Visible;
            else
                return System.Windows.Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


    public class DurationFromSecondsConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "";
            }
            double lcDouble = 0;
            try
            {
                // A value that cannot be converted stays 0 and, like an actual zero, shows as
                // empty text.
                lcDouble = System.Convert.ToDouble(value);
            }
            catch (Exception)
            {
            }
            if (lcDouble == 0)
                return "";
            // Any non-zero value, negative ones included, is passed to MELRADEX_FormatDuration as
            // seconds.
            return MELRADEXBaseSource.cMELRADEX.MELRADEX_FormatDuration(lcDouble, true, true, false);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }


    public class WPFHelper
    {
    }
}
#endregion

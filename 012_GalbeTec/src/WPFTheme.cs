/*
 * Sets up the application's WPF look and offers themed UI helpers around it. The constructor fills
 * the table of selectable theme keys and calls InitializeResourceDictionary. That method takes the
 * theme name from its argument or from the current user's registry Options key, loads brushes from
 * a pack-URI XAML dictionary, lets SetApplicationTheme swap in theme-specific brushes and set the
 * Telerik application theme, then publishes the brushes under generic keys and merges the
 * dictionary into the application's resources. The theme name and brushes live in static fields,
 * so the public brush properties stay null until a constructor has run with a non-null
 * Application. Later calls read the current ThemeName to theme single controls and panels, show
 * alert, confirm and prompt dialogs on the UI dispatcher, keep a stack of status-bar messages with
 * their cursors, report exceptions, and save a new theme choice to the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using LandaRia;
using VallaDex;
using Telerik.Windows.Controls;

namespace GalbeTec
{
    /// <summary>
    /// Most state is static and shared by every instance, and the constructor replaces the global
    /// MELRADEXBaseSource.cMELRADEX. Creating a second instance therefore re-applies theme setup
    /// for the whole process. The per-instance parts are the dynamic resource dictionary, the
    /// status-bar stack and the fields that hold dialog results.
    /// </summary>
    public class WPFTheme
    {
        #region "Constants"

        /// <summary>
        /// Used as the prefix of every enter/exit trace name, for example
        /// "WPFTheme.SetControlToTheme".
        /// </summary>
        private const string ModuleName = "WPFTheme";

        #endregion
        #region "Properties"

        /// <summary>
        /// Loaded from SPIDynamicResources.xaml, read for theme-specific brushes, given the generic
        /// SPI* keys and then merged into the application resources. SetControlToTheme later
        /// replaces keys in this same object, so resource lookups by those keys see the new
        /// brushes.
        /// </summary>
        private ResourceDictionary m_DynRsrcDictionary = new ResourceDictionary();
        /// <summary>
        /// The m_SPI* brushes are the values returned by the public properties. The m_HighContrast*
        /// brushes are alternates that SetApplicationTheme copies into the matching m_SPI* fields
        /// for the expression_dark theme.
        /// </summary>
        private static Brush m_SPIBackgroundBrush;
        private static Brush m_SPIForegroundBrush;
        private static Brush m_SPIHorizontalDottedLineBrush;
        private static Brush m_HighContrastHorizontalDottedLineBrush;
        private static Brush m_SPIVerticalSplitterBrush;
        private static Brush m_HighContrastVerticalSplitterBrush;
        private static Brush m_SPIHorizontalSplitterBrush;
        private static Brush m_HighContrastHorizontalSplitterBrush;
        private static Brush m_SPIBorderBrush;
        private static Brush m_HighContrastBorderBrush;
        private static Brush m_SPIWarningBrush;
        private static Brush m_SPIExceptionBrush;
        private static Brush m_HighContrastBackgroundBrush = null;
        /// <summary>
        /// Cached default theme name, computed on the first read of DefaultTheme.
        /// </summary>
        private static string _DefaultTheme;

        /// <summary>
        /// Because the result is cached, a first read made before MELRADEXBaseSource is initialized
        /// fixes the default at "Office_Blue" for the rest of the process, even on a system where
        /// IsWin8 would later return true.
        /// </summary>
        private static string DefaultTheme
        {
            get
            {
                // Treats null and the empty string alike as not yet computed.
                if ((_DefaultTheme ?? "").Length == 0)
                {
                    _DefaultTheme = "Office_Blue";
                    // The initialized flag is checked first so that IsWin8 is only called through
                    // cMELRADEX once the common base reports itself ready.
                    if (MELRADEXBaseSource.IsMELRADEXCommonInitialized)
                        if (MELRADEXBaseSource.cMELRADEX.IsWin8())
                            _DefaultTheme = "Windows8";
                }

                return _DefaultTheme;
            }
        }
        /// <summary>
        /// Stored theme name. It may be null or empty, meaning "use the default", and it may be
        /// mixed case when read from the registry, so every comparison lowercases it or ignores
        /// case.
        /// </summary>
        private static string _ThemeName;
        /// <summary>
        /// Maps a lowercase theme key to its display text. OrdinalIgnoreCase lets "Office_Blue" and
        /// "office_blue" find the same entry. The empty key stands for the default choice.
        /// </summary>
        private static SortedDictionary<string, string> m_Themes = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Actions understood by UpdateStatusBar. SPIStatusBarInit has no case in that method's
        /// switch, so it only records the passed controls and refreshes the displayed text.
        /// </summary>
        public enum StatusBarActions
        {
            SPIStatusBarAdd = 0,
            SPIStatusBarRemove = 1,
            SPIStatusBarInit = 2,
            SPIStatusBarReplace = 3
        }

        #endregion
        #region "Constructor"

        /// <summary>
        /// The global cMELRADEX is set before anything else because every later step, tracing
        /// included, goes through it. An empty ThemeName makes InitializeResourceDictionary fall
        /// back to the registry value.
        /// </summary>
        public WPFTheme(MELRADEXBase clsSPI, Application app, string ThemeName = "")
        {
            MELRADEXBaseSource.cMELRADEX = clsSPI;
            // Starts at zero so the finally block has a value to pass to MELRADEXExit even when
            // MELRADEXEnter itself throws.
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + MethodBase.GetCurrentMethod().Name);
                MELRADEXBaseSource.cMELRADEX.TraceDLLVersion();

                // Sets a process-wide Telerik palette value before any theme is applied.
                Telerik.Windows.Controls.Windows8Palette.Palette.StrongColor = Colors.Black;

                // Clearing first keeps a second construction from throwing on duplicate keys in
                // the Add calls below.
                m_Themes.Clear();
                // The empty key is the default entry. Display texts for the first seven entries
                // come from the numbered message table.
                m_Themes.Add("", MELRADEXBaseSource.MELRADEX_Msg(4840));
                m_Themes.Add("expression_dark", MELRADEXBaseSource.MELRADEX_Msg(4842));
                m_Themes.Add("office_black", MELRADEXBaseSource.MELRADEX_Msg(4844));
                m_Themes.Add("office_blue", MELRADEXBaseSource.MELRADEX_Msg(4846));
                m_Themes.Add("office_silver", MELRADEXBaseSource.MELRADEX_Msg(4848));
                m_Themes.Add("summer", MELRADEXBaseSource.MELRADEX_Msg(5685));
                m_Themes.Add("transparent", MELRADEXBaseSource.MELRADEX_Msg(5686));
                // The last four entries use literal display names instead of table messages.
                m_Themes.Add("vista", "Vista");
                m_Themes.Add("windows7", "Windows 7");
                m_Themes.Add("windows8", "Windows 8");
                m_Themes.Add("windows8touch", "Windows 8 Touch");

                // InitializeResourceDictionary catches its own exceptions without rethrowing, so
                // the catch below only sees failures from the steps above this call.
                InitializeResourceDictionary(app, ThemeName);
            }
            catch (Exception e)
            {
                // The error is attached for tracing, then rethrown to the caller.
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        #endregion
        #region "Public Functions"

        /// <summary>
        /// Processes pending dispatcher work on the calling thread. It queues ExitFrame at
        /// Background priority and pushes a nested frame. The frame runs until that callback clears
        /// Continue, so queued work of higher priority than Background, such as input and
        /// rendering, is handled first.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();

            // The frame is passed as the callback argument so ExitFrame can stop exactly this
            // frame.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Setting Continue to false ends the PushFrame loop started by DoEvents.
        /// </summary>
        private static object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        #endregion
        #region "Public Properties"

        /// <summary>
        /// Gets the available themes to choose from.
        /// </summary>
        public static SortedDictionary<string, string> Themes
        {
            // Returns the live dictionary rather than a copy, so changes made by a caller affect
            // the theme check in SaveThemeChange.
            get { return m_Themes; }
        }

        /// <summary>
        /// True when the effective name matches the default ignoring case, including when nothing
        /// is stored, because ThemeName then falls back to DefaultTheme. Example: a stored
        /// "office_blue" with default "Office_Blue" gives true.
        /// </summary>
        public static bool IsDefaultTheme
        {
            get { return ThemeName.Equals(DefaultTheme, StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Gets the name of the theme currently in use.
        /// </summary>
        public static string ThemeName
        {
            // The first read writes the default into _ThemeName. After that the field stays
            // non-empty until SaveThemeChange clears it.
            get
            {
                if ((_ThemeName ?? "").Length == 0)
                {
                    _ThemeName = DefaultTheme;
                }

                return _ThemeName;
            }
        }

        /// <summary>
        /// These properties return whatever the static fields hold. They are null before
        /// InitializeResourceDictionary has run with an Application. SPIForegroundBrush stays null
        /// unless the theme is expression_dark or SetControlToTheme has been given a foreground.
        /// </summary>
        public static Brush SPIBackgroundBrush
        {
            get {
                return m_SPIBackgroundBrush;
            }
        }

        public static Brush SPIForegroundBrush
        {
            get {
                return m_SPIForegroundBrush;
            }
        }

        public static Brush SPIWarningBrush
        {
            get { return m_SPIWarningBrush; }
        }

        public static Brush SPIExceptionBrush
        {
            get { return m_SPIExceptionBrush; }
        }

        public static Brush SPIHorizontalDottedLineBrush
        {
            get {
                return m_SPIHorizontalDottedLineBrush;
            }
        }

        /// <summary>
        /// Returns the vertical splitter brush.
        /// </summary>
        public static Brush SPISplitterBrush
        {
            get {
                return m_SPIVerticalSplitterBrush;
            }
        }

        public static Brush SPIHorizontalSplitterBrush
        {
            get {
                return m_SPIHorizontalSplitterBrush;
            }
        }

        public static Brush SPIBorderBrush
        {
            get { return m_SPIBorderBrush; }
        }

        #endregion
        #region "Private Functions"

        /// <summary>
        /// The order matters. The theme name is settled first, then the dictionary and brushes are
        /// loaded, high contrast may override the name, SetApplicationTheme reads theme-specific
        /// keys from the loaded dictionary and replaces m_SPI* fields, and only then are those
        /// fields published under the generic keys and the dictionary merged. Exceptions are
        /// attached and swallowed, leaving any brushes not yet assigned as they were.
        /// </summary>
        private void InitializeResourceDictionary(Application app, string ThemeName = "")
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "InitializeResourceDictionary");

                Brush SPIBusyBackgroundBrush;
                // An explicit name wins over the registry value. With no name and no registry key,
                // _ThemeName keeps its previous value, and ThemeName falls back to the default.
                if (!string.IsNullOrEmpty(ThemeName))
                {
                    _ThemeName = ThemeName;
                }
                else
                {
                    // Opened read-only. The key path is the product's versioned base key plus
                    // "\Options", the same path SaveThemeChange writes to.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(MELRADEXBaseSource.cMELRADEX.ProductRegBaseKeyWithVer + @"\Options", false);
                    if (key != null)
                    {
                        // GetValue returns the supplied "" when the value is absent, so a missing
                        // Theme value yields an empty name, which means the default.
                        _ThemeName = (key.GetValue("Theme", "") == null ? null : Convert.ToString(key.GetValue("Theme", "")));
                        key.Close();
                        key = null;
                    }
                }

                // Without an Application the theme name is still recorded, but no brushes are
                // loaded and no Telerik theme is applied, so the brush properties stay null.
                if (app == null)
                {
                    if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("Ignoring setting brushes since we cannot access resource dictionaries because App=Nothing. ", true, true);
                    return;
                }

                // Loading a dictionary is *ONLY* from a pack URI.
                m_DynRsrcDictionary.Source = new System.Uri(@"pack://application:,,,/GalbeTec;component/SPIDynamicResources.xaml", UriKind.RelativeOrAbsolute);

                // The static resources are added only when the application has no merged
                // dictionaries yet. If any merged dictionary already exists,
                // SPIStaticResources.xaml is assumed to be present and is skipped, which also
                // keeps a second construction from adding it twice.
                if (app.Resources.MergedDictionaries.Count == 0)
                {
                    //get the static resources excluding the themes
                    ResourceDictionary staticResDictionary = new ResourceDictionary();
                    staticResDictionary.Source = new Uri("pack://application:,,,/GalbeTec;component/SPIStaticResources.xaml");
                    app.Resources.MergedDictionaries.Add(staticResDictionary);
                }

                // Set brushes appropriately
                try
                {
                    // Every value is cast to Brush. A value of another type throws and sends all
                    // twelve fields to the fallback values in the catch below. A failure to load
                    // the XAML source happens earlier and goes to the outer catch instead.
                    m_SPIBackgroundBrush = (Brush)m_DynRsrcDictionary["SPIBlueBackgroundBrush"];
                    m_HighContrastBackgroundBrush = (Brush)m_DynRsrcDictionary["SPIHighContrastBackground"];
                    m_SPIHorizontalDottedLineBrush = (Brush)m_DynRsrcDictionary["SPIHorizontalDottedLineDarkBrush"];
                    m_HighContrastHorizontalDottedLineBrush = (Brush)m_DynRsrcDictionary["SPIHorizontalDottedLineLightBrush"];
                    m_SPIVerticalSplitterBrush = (Brush)m_DynRsrcDictionary["SPIVerticalSplitterDarkBrush"];
                    m_HighContrastVerticalSplitterBrush = (Brush)m_DynRsrcDictionary["SPIVerticalSplitterLightBrush"];
                    m_SPIHorizontalSplitterBrush = (Brush)m_DynRsrcDictionary["SPIHorizontalSplitterDarkBrush"];
                    m_HighContrastHorizontalSplitterBrush = (Brush)m_DynRsrcDictionary["SPIHorizontalSplitterLightBrush"];
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderDfltBrush"];
                    m_HighContrastBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderDarkBrush"];
                    m_SPIWarningBrush = (Brush)m_DynRsrcDictionary["SPIWarningBrush"];
                    m_SPIExceptionBrush = (Brush)m_DynRsrcDictionary["SPIExceptionBrush"];
                }
                catch (Exception e)
                {
                    // The fallback assigns all twelve fields. The dark-side brushes become black
                    // and their high-contrast partners white, so the rest of the setup still has a
                    // full set of brushes.
                    MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);

                    // These are the same as we have defined in the Static Brushes collection. 
                    m_SPIBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 214, 223, 227));
                    m_HighContrastBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 30, 30, 30));
                    m_SPIHorizontalDottedLineBrush = new SolidColorBrush(Colors.Black);
                    m_HighContrastHorizontalDottedLineBrush = new SolidColorBrush(Colors.White);
                    m_SPIVerticalSplitterBrush = new SolidColorBrush(Colors.Black);
                    m_HighContrastVerticalSplitterBrush = new SolidColorBrush(Colors.White);
                    m_SPIHorizontalSplitterBrush = new SolidColorBrush(Colors.Black);
                    m_HighContrastHorizontalSplitterBrush = new SolidColorBrush(Colors.White);
                    m_SPIBorderBrush = new SolidColorBrush(Colors.Black);
                    m_HighContrastBorderBrush = new SolidColorBrush(Colors.White);
                    m_SPIWarningBrush = new SolidColorBrush(Colors.LightPink);
                    m_SPIExceptionBrush = new SolidColorBrush(Color.FromRgb(254, 245, 147));
                }

                // Reset so that a foreground exists only when SetApplicationTheme supplies one. A
                // null foreground makes the themed-control helpers leave foregrounds alone.
                m_SPIForegroundBrush = null;

                // With Windows high contrast on, Expression_Dark replaces any chosen theme for
                // this session only. Nothing is written back to the registry.
                if (SystemParameters.HighContrast)
                {
                    _ThemeName = "Expression_Dark";
                }

                SetApplicationTheme();

                // Now that everything is configured properly, get the references to our dynamic brushes
                m_DynRsrcDictionary.Add("SPIBackgroundBrush", m_SPIBackgroundBrush);
                // Cloning gives a separate brush, so the 0.56 opacity does not change the shared
                // background brush.
                SPIBusyBackgroundBrush = m_SPIBackgroundBrush.Clone();
                SPIBusyBackgroundBrush.Opacity = 0.56;
                m_DynRsrcDictionary.Add("SPIBusyBackgroundBrush", SPIBusyBackgroundBrush);
                // Stored even when null, so the key always exists and SetControlToTheme can remove
                // and re-add it.
                m_DynRsrcDictionary.Add("SPIForegroundBrush", m_SPIForegroundBrush);
                m_DynRsrcDictionary.Add("SPIHorizontalDottedLineBrush", m_SPIHorizontalDottedLineBrush);
                m_DynRsrcDictionary.Add("SPIVerticalSplitterBrush", m_SPIVerticalSplitterBrush);
                m_DynRsrcDictionary.Add("SPIHorizontalSplitterBrush", m_SPIHorizontalSplitterBrush);
                m_DynRsrcDictionary.Add("SPIBorderBrush", m_SPIBorderBrush);
                m_DynRsrcDictionary.Add("SPIWarningBrush", m_SPIWarningBrush);
                m_DynRsrcDictionary.Add("SPIExceptionBrush", m_SPIExceptionBrush);

                // Merged last so the application sees the complete set. In WPF, a later merged
                // dictionary wins over earlier ones for the same key.
                app.Resources.MergedDictionaries.Add(m_DynRsrcDictionary);
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        /// <summary>
        /// Chooses the Telerik application theme from the lowercased ThemeName and adjusts the
        /// static brush fields to match. A name not in the list, such as an unknown registry value,
        /// hits the default case and leaves both unchanged. Only the fields change here: the
        /// generic keys in m_DynRsrcDictionary are written by InitializeResourceDictionary after
        /// this returns.
        /// </summary>
        private void SetApplicationTheme()
        {
            switch (ThemeName.ToLower())
            {
                // The dark theme takes every high-contrast alternate, gets a light gray
                // foreground, and reads the dark warning and exception keys from the loaded
                // dictionary.
                case "expression_dark":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Expression_DarkTheme();
                    m_SPIBackgroundBrush = m_HighContrastBackgroundBrush;
                    m_SPIForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 221, 221, 221));
                    m_SPIHorizontalDottedLineBrush = m_HighContrastHorizontalDottedLineBrush; 
                    m_SPIVerticalSplitterBrush = m_HighContrastVerticalSplitterBrush;
                    m_SPIHorizontalSplitterBrush = m_HighContrastHorizontalSplitterBrush;
                    m_SPIBorderBrush = m_HighContrastBorderBrush;
                    m_SPIWarningBrush = (Brush)m_DynRsrcDictionary["SPIWarningDarkBrush"];
                    m_SPIExceptionBrush = (Brush)m_DynRsrcDictionary["SPIExceptionDarkBrush"];
                    break;
                // The three Office themes and Summer share the Office border key.
                case "office_black":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Office_BlackTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderOfficeBrush"];
                    break;
                case "office_blue":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Office_BlueTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderOfficeBrush"];
                    break;
                case "office_silver":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Office_SilverTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderOfficeBrush"];
                    break;
                case "summer":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.SummerTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderOfficeBrush"];
                    break;
                // Transparent changes the background instead of the border.
                case "transparent":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.TransparentTheme();
                    m_SPIBackgroundBrush = (Brush)m_DynRsrcDictionary["SPITransBackgroundBrush"];
                    break;
                case "vista":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.VistaTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderVistaBrush"];
                    break;
                // Windows7, Windows8 and Windows8Touch share the Win7 border key.
                case "windows7":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Windows7Theme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderWin7Brush"];
                    break;
                case "windows8":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Windows8Theme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderWin7Brush"];
                    break;
                case "windows8touch":
                    Telerik.Windows.Controls.StyleManager.ApplicationTheme = new Telerik.Windows.Controls.Windows8TouchTheme();
                    m_SPIBorderBrush = (Brush)m_DynRsrcDictionary["SPIBorderWin7Brush"];
                    break;
                default:
                    break;
             }
        }

        /// <summary>
        /// Only the expression_dark theme sets a per-control theme on the grid. Under any other
        /// theme the grid keeps the application theme.
        /// </summary>
        public void SetRadGridviewTheme(RadGridView RadGrid)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SetRadGridviewTheme");

                // Reads the static ThemeName, which also fills in the default if nothing is stored
                // yet.
                switch (WPFTheme.ThemeName.ToLower())
                {
                    case "expression_dark":
                        Telerik.Windows.Controls.StyleManager.SetTheme(RadGrid, new Telerik.Windows.Controls.Expression_DarkTheme());
                        break;
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        /// <summary>
        /// Uses the current shared foreground, which may be null. In that case only the Telerik
        /// theme is set on the control.
        /// </summary>
        public void SetNonRadControlToTheme(Control Ctl)
        {
            SetNonRadControlToTheme(Ctl, m_SPIForegroundBrush);
        }

        /// <summary>
        /// Sets the control's Telerik theme to match the current theme name, and sets nothing for
        /// an unknown name. The foreground is then applied only to a Label or a TextBlock. Other
        /// elements, such as text boxes or list boxes passed by the panel and control helpers, get
        /// the theme only. Exceptions are attached and rethrown.
        /// </summary>
        public void SetNonRadControlToTheme(DependencyObject Element, Brush ForegroundBrush)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SetNonRadControlToTheme");

                switch (WPFTheme.ThemeName.ToLower())
                {
                    case "expression_dark":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Expression_DarkTheme());
                        break;

                    case "office_black":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Office_BlackTheme());
                        break;

                    case "office_blue":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Office_BlueTheme());
                        break;

                    case "office_silver":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Office_SilverTheme());
                        break;

                    case "summer":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.SummerTheme());
                        break;

                    case "transparent":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.TransparentTheme());
                        break;

                    case "vista":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.VistaTheme());
                        break;

                    case "windows7":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Windows7Theme());
                        break;

                    case "windows8":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Windows8Theme());
                        break;

                    case "windows8touch":
                        Telerik.Windows.Controls.StyleManager.SetTheme(Element, new Telerik.Windows.Controls.Windows8TouchTheme());
                        break;
                }

                // A null brush leaves the element's own foreground in place.
                if (ForegroundBrush != null)
                {
                    if (Element is Label)
                    {
                        ((Label)Element).Foreground = ForegroundBrush;
                    }
                    else if (Element is TextBlock)
                    {
                        ((TextBlock)Element).Foreground = ForegroundBrush;
                    }
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        #region "Set control to theme"

        /// <summary>
        /// With every brush null, no shared brush is replaced. The window gets the current
        /// background, and the foreground when one exists, with no walk over its contents.
        /// </summary>
        public void SetWindowToTheme(Control Window)
        {
            SetControlToTheme(Window, null, null, null, false);
        }

        /// <summary>
        /// Each non-null brush replaces both the static field and the dictionary entry. Remove
        /// comes before Add because Add rejects an existing key, and controls that look up these
        /// keys then see the new brush. BorderBrush is only stored, never set on Ctl. Exceptions
        /// are attached and swallowed, including those rethrown by SetNonRadControlToTheme.
        /// </summary>
        public void SetControlToTheme(Control Ctl, Brush ForegroundBrush, Brush BackgroundBrush, Brush BorderBrush, bool AlterContents = false)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SetControlToTheme");

                if (ForegroundBrush != null) 
                {
                    m_SPIForegroundBrush = ForegroundBrush;
                    m_DynRsrcDictionary.Remove("SPIForegroundBrush");
                    m_DynRsrcDictionary.Add("SPIForegroundBrush", m_SPIForegroundBrush);
                }

                if (BackgroundBrush != null) 
                {
                    m_SPIBackgroundBrush = BackgroundBrush;
                    m_DynRsrcDictionary.Remove("SPIBackgroundBrush");
                    m_DynRsrcDictionary.Add("SPIBackgroundBrush", BackgroundBrush);
                }

                if (BorderBrush != null) 
                {
                    m_SPIBorderBrush = BorderBrush;
                    m_DynRsrcDictionary.Remove("SPIBorderBrush");
                    m_DynRsrcDictionary.Add("SPIBorderBrush", m_SPIBorderBrush);
                }

                // Set every time, even to null when no brushes were loaded.
                Ctl.Background = m_SPIBackgroundBrush;
                // The content walk runs only when a foreground exists, so AlterContents has no
                // effect otherwise.
                if (m_SPIForegroundBrush != null)
                {
                    Ctl.Foreground = m_SPIForegroundBrush;

                    if (AlterContents)
                    {
                        // ChildrenOfType is applied for five control types. Of these, only Labels
                        // receive the foreground, because SetNonRadControlToTheme sets it just for
                        // Label and TextBlock. The others get the Telerik theme only.
                        foreach (var subItem in Ctl.ChildrenOfType<TextBox>())
                        {
                            SetNonRadControlToTheme(subItem);
                        }

                        foreach (var subItem in Ctl.ChildrenOfType<PasswordBox>())
                        {
                            SetNonRadControlToTheme(subItem);
                        }

                        foreach (var subItem in Ctl.ChildrenOfType<Label>())
                        {
                            SetNonRadControlToTheme(subItem);
                        }

                        foreach (var subItem in Ctl.ChildrenOfType<ListView>())
                        {
                            SetNonRadControlToTheme(subItem);
                        }

                        foreach (var subItem in Ctl.ChildrenOfType<ListBox>())
                        {
                            SetNonRadControlToTheme(subItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        /// <summary>
        /// Walks the direct Children of the panel and recurses into nested panels. Elements held by
        /// a non-panel container such as a Border are not reached. Missing brushes default to the
        /// current shared ones. DoPanel is passed down, so nested panels get the background too.
        /// BorderBrush is only passed along to nested calls. If no foreground exists, no child is
        /// visited. Exceptions are attached and swallowed.
        /// </summary>
        public void SetPanelToTheme(Panel CtlPanel, Brush ForegroundBrush = null, Brush BackgroundBrush = null, Brush BorderBrush = null, bool DoToggleButton = true, bool DoTextBox = true, bool DoPanel = false)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SetPanelToTheme");

                // If a brush was not passed, use the current versions
                if (ForegroundBrush == null)
                    ForegroundBrush = m_SPIForegroundBrush;

                if (BackgroundBrush == null)
                    BackgroundBrush = m_SPIBackgroundBrush;

                if (BorderBrush == null)
                    BorderBrush = m_SPIBorderBrush;

                if (DoPanel)
                    CtlPanel.Background = BackgroundBrush;

                if (ForegroundBrush != null)
                {
                    // Manually go through this container (to try and avoid controls that don't like to be themed)
                    foreach (UIElement item in CtlPanel.Children)
                    {
                        // && binds tighter than ||, so each flag gates only its own types.
                        // Example: DoTextBox false skips TextBox, PasswordBox, ListView and
                        // ListBox, while Labels and TextBlocks are still themed.
                        if (item is Label || item is TextBlock || DoTextBox && item is TextBox || DoTextBox && item is PasswordBox || DoTextBox && item is ListView || DoTextBox && item is ListBox || DoToggleButton && item is System.Windows.Controls.Primitives.ToggleButton)
                        {
                            SetNonRadControlToTheme(item, ForegroundBrush);
                        }
                        else if (item is Panel)
                        {
                            // The same brushes and flags go down one level per nested panel.
                            SetPanelToTheme((Panel)item, ForegroundBrush, BackgroundBrush, BorderBrush, DoToggleButton, DoTextBox, DoPanel);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }
        #endregion

        /// <summary>
        /// An empty name means "return to the default". If the default is already in effect it
        /// returns at once, otherwise it clears _ThemeName so the next ThemeName read recomputes
        /// the default. A non-empty name must be a key of m_Themes (case ignored), and a name equal
        /// to the current one writes nothing. The chosen name is written as given, the empty string
        /// included, and the Telerik application theme is then re-applied.
        /// </summary>
        public void SaveThemeChange(string NewThemeName)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SaveThemeChange");

                // The empty key in m_Themes is never checked here, because this branch handles
                // null and empty first.
                if (string.IsNullOrEmpty(NewThemeName))
                {
                    if (IsDefaultTheme)
                        return;

                    _ThemeName = "";
                }
                else
                {
                    // Unknown names throw before anything is changed. The throw is attached and
                    // rethrown by the catch below.
                    if (!m_Themes.ContainsKey(NewThemeName))
                        throw new ApplicationException("Theme name '" + NewThemeName + "' is not recognized. ");

                    // Example: current "Office_Blue" and new "office_blue" compare equal ignoring
                    // case, so nothing is stored or applied.
                    if (NewThemeName.Equals(ThemeName, StringComparison.InvariantCultureIgnoreCase))
                        return;

                    _ThemeName = NewThemeName;
                }

                // Opened for writing, and created when missing. If creation also fails, the error
                // is reported through MELRADEX_ErrAttach and MELRADEX_ErrRaise with the full key
                // path.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(MELRADEXBaseSource.cMELRADEX.ProductRegBaseKeyWithVer + @"\Options", true); // Open for write
                if (key == null)
                {
                    key = Registry.CurrentUser.CreateSubKey(MELRADEXBaseSource.cMELRADEX.ProductRegBaseKeyWithVer + @"\Options");
                    if (key == null)
                    {
                        MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(1010, MELRADEXBaseSource.MELRADEX_Msg(2872) + MELRADEXBaseSource.cMELRADEX.ProductRegBaseKeyWithVer + @"\Options", false);
                        MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrRaise();
                    }
                }

                // InitializeResourceDictionary reads this value back when no theme name is passed
                // to the constructor.
                key.SetValue("Theme", NewThemeName);
                key.Close();
                key = null;


                // Changes the Telerik theme and the static brush fields from the new name. The
                // generic keys already merged into the application resources are not rebuilt here.
                SetApplicationTheme();
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }
        /// <summary>
        /// Parallel arrays holding the status stack. Slot 0 is the base message. Slots 1 through
        /// UpdateStatusBar_NumStatusItems hold pushed messages. StatusMouse[i] keeps the override
        /// cursor that was active before item i was pushed, so removing item i can restore it.
        /// </summary>
        private string[] UpdateStatusBar_StatusItems;
        private Cursor[] UpdateStatusBar_StatusMouse;
        private bool[] UpdateStatusBar_StatusEnabled;
        private int UpdateStatusBar_NumStatusItems;
        private TextBlock UpdateStatusBar_m_StatusMsgControl;
        private ContentControl UpdateStatusBar_m_ParentWindow;

        /// <summary>
        /// Keeps a stack of status messages and returns the new count, which is also the index of
        /// the message shown. Example: starting at count 0, adding "Loading" with the Wait cursor
        /// stores items[1]="Loading" and the previous override cursor in mouse[1], and returns 1.
        /// Removing index 1 then restores that cursor, drops the count to 0 and shows items[0]
        /// again.
        /// </summary>
        public int UpdateStatusBar(StatusBarActions Action, string StatusMsg = "", int StatusIndex = -1, Cursor MousePointer = null, TextBlock StatusMsgControl = null, ContentControl ParentWindow = null, bool IgnoreIfOthers = false)
        {
            int functionReturnValue = 0;

            int ModuleEntryExitCount = 0;
            int n = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "UpdateStatusBar");

                // The arrays are created with six slots only on a first call, when the count is
                // zero and no display control has been registered yet.
                if (UpdateStatusBar_NumStatusItems == 0)
                {
                    if (UpdateStatusBar_m_StatusMsgControl == null)
                    {
                        UpdateStatusBar_StatusItems = new string[6];
                        UpdateStatusBar_StatusMouse = new Cursor[6];
                        UpdateStatusBar_StatusEnabled = new bool[6];
                        UpdateStatusBar_StatusItems[0] = MELRADEXBaseSource.MELRADEX_Msg(356);
                        UpdateStatusBar_StatusMouse[0] = null;
                        UpdateStatusBar_StatusEnabled[0] = true;
                    }
                }

                // Registration happens only when a control is passed. The parent window is
                // replaced along with it, even by null.
                if (StatusMsgControl != null)
                {
                    UpdateStatusBar_m_StatusMsgControl = StatusMsgControl;
                    UpdateStatusBar_m_ParentWindow = ParentWindow;
                }

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("Action={0}, IgnoreIfOthers={1}, StatusIndex={2}, StatusMsg={3}", Action.ToString(), IgnoreIfOthers.ToString(), StatusIndex, StatusMsg), true, true);
                    if (MousePointer != null)
                    {
                        MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("MousePointer={0}", MousePointer.ToString()), true, true);
                    }
                }

                switch (Action)
                {
                    case StatusBarActions.SPIStatusBarAdd:
                        {
                            // IgnoreIfOthers skips the push whenever any message is already
                            // stacked. It returns 0 without touching the display.
                            if (IgnoreIfOthers & UpdateStatusBar_NumStatusItems > 0)
                            {
                                functionReturnValue = 0;
                                return functionReturnValue;
                            }

                            // Add the new item, resize the arrays if needed
                            if (UpdateStatusBar_NumStatusItems >= (UpdateStatusBar_StatusItems.GetUpperBound(0) - 0))
                            {
                                Array.Resize(ref UpdateStatusBar_StatusItems, UpdateStatusBar_StatusItems.GetUpperBound(0) + 6);
                                Array.Resize(ref UpdateStatusBar_StatusMouse, UpdateStatusBar_StatusItems.GetUpperBound(0) + 6);
                                Array.Resize(ref UpdateStatusBar_StatusEnabled, UpdateStatusBar_StatusItems.GetUpperBound(0) + 6);
                            }

                            // The count is incremented before the write, so an add never
                            // overwrites the base message in slot 0.
                            UpdateStatusBar_NumStatusItems = UpdateStatusBar_NumStatusItems + 1;
                            UpdateStatusBar_StatusItems[UpdateStatusBar_NumStatusItems] = StatusMsg;
                            // The cursor in force before this push is saved so a later Remove or
                            // Replace can restore it.
                            UpdateStatusBar_StatusMouse[UpdateStatusBar_NumStatusItems] = Mouse.OverrideCursor;
                            if (MousePointer != null)
                            {
                                Mouse.OverrideCursor = MousePointer;
                            }
                            // Records whether the parent window was enabled when this item was
                            // pushed. With no parent window, true is stored.
                            if (UpdateStatusBar_m_ParentWindow == null)
                            {
                                UpdateStatusBar_StatusEnabled[UpdateStatusBar_NumStatusItems] = true;
                            }
                            else
                            {
                                UpdateStatusBar_StatusEnabled[UpdateStatusBar_NumStatusItems] = UpdateStatusBar_m_ParentWindow.IsEnabled;
                            }

                            break;
                        }

                    // StatusIndex 0 with no message returns 0 at once, without a display refresh.
                    // An index of 0 or less with a message searches slots 1..count for an exact
                    // match. If no slot matches, n ends at count+1, which fails the range check
                    // below, so nothing is removed. -1 with no message means the top item.
                    // Removing index i drops it and everything above it and restores the cursor
                    // saved at i. Example: count 3, removing the message stored at index 2
                    // restores mouse[2] and sets the count to 1.
                    case StatusBarActions.SPIStatusBarRemove:
                        {
                            // If no index value, then see if we can find it by the actual string
                            if (StatusIndex == 0)
                            {
                                if ((StatusMsg ?? "").Length == 0)
                                {
                                    return functionReturnValue;
                                }
                            }

                            if (StatusIndex <= 0)
                            {
                                if ((StatusMsg ?? "").Length > 0)
                                {
                                    for (n = 1; n <= UpdateStatusBar_NumStatusItems; n++)
                                    {
                                        if (UpdateStatusBar_StatusItems[n] == StatusMsg)
                                            break;
                                    }

                                    StatusIndex = n;
                                }
                            }

                            // Reached only when no message was given, because a search always
                            // replaces StatusIndex with a number of 1 or more.
                            if (StatusIndex == -1)
                            {
                                StatusIndex = UpdateStatusBar_NumStatusItems;
                            }

                            if (StatusIndex <= UpdateStatusBar_NumStatusItems && StatusIndex > 0)
                            {
                                Mouse.OverrideCursor = UpdateStatusBar_StatusMouse[StatusIndex];
                                UpdateStatusBar_NumStatusItems = StatusIndex - 1;
                            }
                            break;
                        }

                    // A valid index restores that item's saved cursor and cuts the stack back to
                    // that index. The top message is then overwritten. With an index out of range,
                    // such as the default -1, the current top is replaced, and at count 0 that is
                    // the base message in slot 0.
                    case StatusBarActions.SPIStatusBarReplace:
                        {
                            // Update the message associated with this 'item'
                            if (StatusIndex <= UpdateStatusBar_NumStatusItems && StatusIndex > 0)
                            {
                                Mouse.OverrideCursor = UpdateStatusBar_StatusMouse[StatusIndex];
                                // Message Updating relies on the count of status messages (client should probably specify which one to update)
                                UpdateStatusBar_NumStatusItems = StatusIndex;
                            }

                            UpdateStatusBar_StatusItems[UpdateStatusBar_NumStatusItems] = StatusMsg;
                            // The cursor in force is saved into the top slot before the new
                            // pointer is set, so a later remove of this slot brings it back.
                            if (MousePointer != null)
                            {
                                UpdateStatusBar_StatusMouse[UpdateStatusBar_NumStatusItems] = Mouse.OverrideCursor;
                                Mouse.OverrideCursor = MousePointer;
                            }

                            break;
                        }
                }

                // Nothing is shown until a TextBlock has been registered. The parent window is
                // disabled while the override cursor is the Wait cursor and enabled whenever it is
                // not, whatever its state was before.
                if (UpdateStatusBar_m_StatusMsgControl != null)
                {
                    if (UpdateStatusBar_NumStatusItems >= 0)
                        UpdateStatusBar_m_StatusMsgControl.Text = UpdateStatusBar_StatusItems[UpdateStatusBar_NumStatusItems];
                    if (UpdateStatusBar_m_ParentWindow != null)
                    {
                        if (Cursors.Wait.Equals(Mouse.OverrideCursor))
                        {
                            // We want to block user input
                            if (UpdateStatusBar_m_ParentWindow.IsEnabled)
                            {
                                UpdateStatusBar_m_ParentWindow.IsEnabled = false;
                            }
                        }
                        else
                        {
                            // Possibly set back to the state we found it in
                            if (!UpdateStatusBar_m_ParentWindow.IsEnabled)
                            {
                                UpdateStatusBar_m_ParentWindow.IsEnabled = true;
                            }
                        }
                    }
                }

                // The returned count is logged on every call, without the LogIsActive check used
                // above.
                functionReturnValue = UpdateStatusBar_NumStatusItems;
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("New NumStatusItems=" + UpdateStatusBar_NumStatusItems.ToString() + " (index value returned)", true, true);
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Resolves the owner first. The dialog must run on the UI thread, so when there is no
        /// owner or the caller is not on the owner's thread, it runs synchronously through
        /// Application.Current's dispatcher. DisplayAlertInternal swallows its own exceptions, so
        /// the MessageBox fallback below is reached only by failures outside it, such as
        /// Application.Current being null. A failure of the fallback is ignored.
        /// </summary>
        public void DisplayAlert(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400)
        {
            try
            {
                Owner = FindOwnerWindow(Owner);

                if (Owner == null || !Owner.Dispatcher.CheckAccess()) 
                {
                    Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        DisplayAlertInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width);
                    }));
                }
                else
                {
                    DisplayAlertInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width);
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);

                // Last resort notification
                try
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayAlert via MsgBox: " + Message, true, true);
                    MessageBox.Show(Message);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Builds a wrapping TextBlock inside a vertically scrolling ScrollViewer, whose height is
        /// capped by the working area of the owner's screen, or of the primary screen when there is
        /// no owner. It then shows it through RadWindow.Alert. A Width of 400, the default, is
        /// treated as 500. The text width is Width minus 110, and RadAlert's MaxWidth is set only
        /// above 400. Example: the default gives a text width of 390 and an alert MaxWidth of 500,
        /// while Width 300 gives a text width of 190 and no style.
        /// </summary>
        private void DisplayAlertInternal(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "DisplayAlert", MELRADEXBase.EnterExitTraceLevels.Important);

                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayAlert: " + Message, true, true);

                // Title=Header
                if ((Header ?? "").Length == 0)
                    Header = MELRADEXBaseSource.cMELRADEX.ProductName;


                // Resolved again because the public wrapper may have passed a null owner.
                Owner = FindOwnerWindow(Owner);

                TextBlock Element = new TextBlock();

                //Scroll Viewer
                ScrollViewer mScrollViewer = new ScrollViewer();
                mScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                mScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (Owner != null)
                    mScrollViewer.MaxHeight = WPFScreen.GetScreenFromElement(Owner).WorkingArea.Height - 100;
                else
                    mScrollViewer.MaxHeight = WPFScreen.Primary.WorkingArea.Height - 300;

                //Text Block
                Element.Margin = new Thickness(10);
                Element.TextWrapping = TextWrapping.Wrap;

                // Text
                Element.Text = Message;

                // Max width
                Element.MaxWidth = 230; // 270

                // Element
                mScrollViewer.Content = Element;

                // Window Configuration
                DialogParameters Data = new DialogParameters();
                Data.Content = mScrollViewer;
                Data.DialogStartupLocation = DialogStartupLocation;
                Data.Header = Header;
                Data.IconContent = IconContent;
                // Under expression_dark the Telerik default modal background is kept, while other
                // themes use the current background brush.
                if (!WPFTheme.ThemeName.ToLower().Equals("expression_dark"))
                {
                    Data.ModalBackground = m_SPIBackgroundBrush;
                }
                Data.Owner = Owner;

                if (Width == 400)
                    Width = 500;

                Element.MaxWidth = Width - 110; // 270

                if (Width > 400)
                {
                    Style contentStyle = new Style(typeof(RadAlert));
                    contentStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, (double)Width));
                    Data.ContentStyle = contentStyle;
                }

                // Show The Alert
                RadWindow.Alert(Data);
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        /// <summary>
        /// Marshals to the UI thread the same way as DisplayAlert. Dispatcher.Invoke returns
        /// object, which is converted back to bool. If showing fails outside the internal method, a
        /// plain Yes/No MessageBox is used and true means Yes. If that also fails, false is
        /// returned.
        /// </summary>
        public bool DisplayConfirm(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400, bool UseYesNo = true)
        {
            bool functionReturnValue = false;
            bool functionOutput = false;

            try
            {
                Owner = FindOwnerWindow(Owner);

                if (Owner == null || !Owner.Dispatcher.CheckAccess()) 
                {
                    functionOutput = Convert.ToBoolean(Application.Current.Dispatcher.Invoke(new System.Func<bool>(() =>
                    {
                        return DisplayConfirmInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width, UseYesNo);
                    })));
                }
                else
                {
                    functionOutput = DisplayConfirmInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width, UseYesNo);
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);

                // Last resort notification
                try
                {
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayConfirm via MsgBox: " + Message, true, true);
                    functionReturnValue = (MessageBox.Show(Message, "", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
                }
                catch (Exception)
                {
                    functionReturnValue = false;
                }
                return functionReturnValue;
            }
            return functionOutput;
        }

        /// <summary>
        /// Returns false unless a dialog result has been recorded. The value comes from the
        /// instance fields that OnPromptClosed fills in when the confirm closes. UseYesNo replaces
        /// the OK and Cancel captions with two numbered table messages. Width is handled as in
        /// DisplayAlertInternal, with the style targeting RadConfirm. No default header is filled
        /// in here, unlike the alert and prompt paths.
        /// </summary>
        private bool DisplayConfirmInternal(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400, bool UseYesNo = true)
        {
            bool functionReturnValue = false;
            int ModuleEntryExitCount = 0;
            functionReturnValue = false;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "DisplayConfirm", MELRADEXBase.EnterExitTraceLevels.Important);

                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayConfirm: " + Message, true, true);

                Owner = FindOwnerWindow(Owner);

                TextBlock Element = new TextBlock();

                //Scroll Viewer
                ScrollViewer mScrollViewer = new ScrollViewer();
                mScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                mScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (Owner != null)
                    mScrollViewer.MaxHeight = WPFScreen.GetScreenFromElement(Owner).WorkingArea.Height - 100;
                else
                    mScrollViewer.MaxHeight = WPFScreen.Primary.WorkingArea.Height - 300;

                //Text Block
                Element.Margin = new Thickness(10);
                Element.TextWrapping = TextWrapping.Wrap;

                // Text
                Element.Text = Message;

                // Max width
                Element.MaxWidth = 230; // 270

                // Element
                mScrollViewer.Content = Element;

                // Window Configuration
                DialogParameters Data = new DialogParameters();

                Data.Content = mScrollViewer;
                Data.DialogStartupLocation = DialogStartupLocation;
                Data.Header = Header;
                Data.IconContent = IconContent;

                if (!ThemeName.ToLower().Equals("expression_dark"))
                    Data.ModalBackground = m_SPIBackgroundBrush;
                Data.Owner = Owner;

                //Handle the closed event
                Data.Closed += OnPromptClosed;

                if (UseYesNo)
                {
                    Data.CancelButtonContent = MELRADEXBaseSource.MELRADEX_Msg(4854);
                    Data.OkButtonContent = MELRADEXBaseSource.MELRADEX_Msg(4851);
                }

                if (Width == 400)
                    Width = 500;

                Element.MaxWidth = Width - 110; // 270

                if (Width > 400)
                {
                    Style contentStyle = new Style(typeof(RadConfirm));
                    contentStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, (double)Width));
                    Data.ContentStyle = contentStyle;
                }

                //Show The Alert
                RadWindow.Confirm(Data);

                // Wait for the window to close and populate the message
                if (m_DialogResult.HasValue)
                {
                    // m_DialogResult is never null once OnPromptClosed has run, so this gives true
                    // only for a positive result.
                    functionReturnValue = Convert.ToBoolean(m_DialogResult);
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);

            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Uses the same thread marshalling as DisplayConfirm. A failure outside the internal
        /// method returns null, whereas the internal method itself returns an empty string when it
        /// has no reply.
        /// </summary>
        public string DisplayPrompt(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400, string DefaultValue = "")
        {
            string functionReturnValue = null;
            string functionOutput = null;

            try
            {
                Owner = FindOwnerWindow(Owner);

                if (Owner == null || !Owner.Dispatcher.CheckAccess()) 
                {
                    functionOutput = Convert.ToString(Application.Current.Dispatcher.Invoke(new System.Func<string>(() =>
                    {
                        return DisplayPromptInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width, DefaultValue);
                    })));
                }
                else
                {
                    functionOutput = DisplayPromptInternal(Message, Owner, IconContent, DialogStartupLocation, Header, Width, DefaultValue);
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                return functionReturnValue;
            }
            return functionOutput;
        }

        /// <summary>
        /// Shows a RadWindow prompt whose text box starts with DefaultValue. A Width of 400 becomes
        /// 500. Above 350 the text width is Width minus 110, and RadPrompt gets both Width and
        /// MaxWidth set to Width. Example: Width 360 gives a 250 text width and a 360-wide prompt,
        /// while Width 300 leaves the text at 230 with no style. The message and the reply are
        /// logged in the finally block even when showing fails.
        /// </summary>
        public string DisplayPromptInternal(string Message, ContentControl Owner = null, object IconContent = null, WindowStartupLocation DialogStartupLocation = WindowStartupLocation.CenterOwner, string Header = null, int Width = 400, string DefaultValue = "")
        {
            string functionReturnValue = null;
            int ModuleEntryExitCount = 0;
            // Starts as an empty string, so callers receive "" rather than null when no reply was
            // recorded.
            functionReturnValue = "";
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "DisplayPrompt", MELRADEXBase.EnterExitTraceLevels.Important);

                // Title=Header
                if ((Header ?? "").Length == 0)
                    Header = MELRADEXBaseSource.cMELRADEX.ProductName;

                Owner = FindOwnerWindow(Owner);

                //Scroll Viewer
                ScrollViewer mScrollViewer = new ScrollViewer();
                mScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                mScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (Owner != null)
                    mScrollViewer.MaxHeight = WPFScreen.GetScreenFromElement(Owner).WorkingArea.Height - 100;
                else
                    mScrollViewer.MaxHeight = WPFScreen.Primary.WorkingArea.Height - 300;

                //Text Block
                TextBlock Element = new TextBlock();
                Element.Margin = new Thickness(10);
                Element.TextWrapping = TextWrapping.Wrap;

                // Text
                Element.Text = Message;

                // Max width
                Element.MaxWidth = 230; // 270

                // Element
                mScrollViewer.Content = Element;

                // Window Configuration
                DialogParameters Data = new DialogParameters();
                Data.Content = mScrollViewer;
                // Becomes the initial text of the prompt's input box.
                Data.DefaultPromptResultValue = DefaultValue;
                Data.DialogStartupLocation = DialogStartupLocation;
                Data.Header = Header;
                Data.IconContent = IconContent;
                if (!ThemeName.ToLower().Equals("expression_dark"))
                {
                    Data.ModalBackground = m_SPIBackgroundBrush;
                }
                Data.Owner = Owner;

                //Handle the closed event
                Data.Closed += OnPromptClosed;

                if (Width == 400)
                    Width = 500;
                if (Width > 350)
                {
                    Element.MaxWidth = Width - 110; // account for initial left label with some margin left over
                    Style contentStyle = new Style(typeof(RadPrompt));
                    contentStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, (double)Width));
                    contentStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, (double)Width));
                    Data.ContentStyle = contentStyle;
                }

                // Show The Alert
                RadWindow.Prompt(Data);

                // Wait for the window to close and populate the message
                if (m_DialogResult.HasValue)
                {
                    // Once OnPromptClosed has run, m_DialogResult always has a value because it
                    // substitutes false for null. The reply is then whatever PromptResult held,
                    // with null mapped to an empty string.
                    functionReturnValue = (m_DialogReply ?? "");
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);

            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("DisplayPrompt: " + Message + "\r\nReply: " + functionReturnValue, true, true);
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Shared by the confirm and prompt paths, and written only by OnPromptClosed.
        /// </summary>
        private bool? m_DialogResult;
        private string m_DialogReply = null;
        /// <summary>
        /// A window closed with no button choice has a null DialogResult, which is stored as false.
        /// The prompt text is kept as given and may be null.
        /// </summary>
        private void OnPromptClosed(object sender, WindowClosedEventArgs e)
        {
            m_DialogResult = e.DialogResult;
            if (!m_DialogResult.HasValue)
                m_DialogResult = false;
            m_DialogReply = e.PromptResult;

            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(string.Format("OnPromptClosed: DialogResult={0}, DialogReply={1}", m_DialogResult, m_DialogReply), true, true);
        }

        /// <summary>
        /// A MELRADEXException is reused, gaining Desc as a prefix and Suffix as an added message,
        /// and is logged when logging is active. Any other exception is wrapped with Warning
        /// severity and the ProgramControl category, and gets a generic prefix when no Desc is
        /// given. The severity picks the event type and counter, the entry is written to the event
        /// log, and unless there is no user interface an alert is shown, after which the logs are
        /// flushed.
        /// </summary>
        public void DebugNotify(Exception Exception, ContentControl Owner = null, string Desc = "", string Suffix = "")
        {
            MELRADEXException appException;
            if (Exception is MELRADEXException)
            {
                appException = (MELRADEXException)Exception;
                if ((Desc ?? "").Length > 0)
                {
                    appException.AddMessagePrefix(Desc);
                }
                if ((Suffix ?? "").Length > 0)
                {
                    appException.AddMessage(Suffix);
                }

                if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                    MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg(appException.ToString(), true, true);
            }
            else
            {
                appException = new MELRADEXException(MELRADEXBaseSource.cMELRADEX, Exception, 0, Desc, MELRADEXBase.EventSeverity.Warning, MELRADEXBase.EventCategory.ProgramControl, Suffix);
                if ((Desc ?? "").Length == 0)
                    appException.AddMessagePrefix("An unexpected error has occurred. " + (char)13 + (char)10);
            }

            EventLogEntryType eventType = EventLogEntryType.Information;
            // Severity values above 50 count as errors. Otherwise only the Warning severity is
            // counted, and any other severity logs as Information without counting.
            if ((int)appException.EventSeverity > 50)
            {
                eventType = EventLogEntryType.Error;
                // Pre-increment, then compare. Example: with a maximum of 3, the third critical
                // error sets the terminate flag.
                if (++MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrorCountCritical >= MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrorCountMaxCritical)
                    MELRADEXBaseSource.cMELRADEX.MELRADEX_TerminateProgram = true;
            }
            else if (appException.EventSeverity == MELRADEXBase.EventSeverity.Warning)
            {
                eventType = EventLogEntryType.Warning;
                if (++MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrorCountWarnings >= MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrorCountMaxWarnings)
                    MELRADEXBaseSource.cMELRADEX.MELRADEX_TerminateProgram = true;
            }

            // The event-log writer is disposed by the using block right after the single write.
            using (SPIBaseW LogEvent = new SPIBaseW(MELRADEXBaseSource.cMELRADEX))
            {
                LogEvent.SPI_LogEvent(appException.ToString(), eventType);
            }

            // Without a user interface the event is logged but no dialog appears, and the log
            // flush below is skipped too.
            if (MELRADEXBaseSource.cMELRADEX.NoUserInterface)
                return;

            string Msg = appException.Message;

            string Header = "Application Error: " + MELRADEXBaseSource.cMELRADEX.MELRADEX_ProgramName + " " + MELRADEXBaseSource.cMELRADEX.ProductVersion;

            // Width 600 is above 400, so the alert gets MaxWidth 600 and a 490-wide text block.
            DisplayAlert(Msg, Owner, null, WindowStartupLocation.CenterOwner, Header, 600);

            MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.FlushBufferedLinesAllThreads();
            // If the log file is not open, the buffered trace is dumped instead.
            if (!MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsOpen())
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.DumpWrapTrace(false);
        }

        /// <summary>
        /// The tab background is always hidden. Only the windows7 and windows8 themes also give
        /// this one control the Office_Blue theme, leaving the application theme unchanged.
        /// </summary>
        public void SetRadTabTheme(RadTabControl RadTabControl)
        {
            int ModuleEntryExitCount = 0;
            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "SetRadTabTheme");

                // Remove the theme gray stuff largely
                RadTabControl.BackgroundVisibility = Visibility.Hidden;
                switch (WPFTheme.ThemeName.ToLower())
                {
                    case "windows8":
                    case "windows7":
                        Telerik.Windows.Controls.StyleManager.SetTheme(RadTabControl, new Telerik.Windows.Controls.Office_BlueTheme());
                        break;
                }
            }
            catch (Exception e)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }
        }

        /// <summary>
        /// A given control resolves to its own window, or to the window that hosts it, and is used
        /// only when that window is visible. Otherwise the application's windows are scanned. With
        /// no windows the result is null. When there is exactly one window and it is visible,
        /// MainWindow is returned. Otherwise the result is the last visible active window, or the
        /// first visible window when none is active. Exceptions while scanning are ignored, and
        /// whatever was found so far is returned.
        /// </summary>
        public Window FindOwnerWindow(ContentControl ContentControl)
        {
            Window functionReturnValue = null;
            // Find the active window, which may be our own window or one of its owned ('modal') windows
            // Note: In WPF, the window that opens up a second (owned/modal) window is not active so we need to find the one that is
            functionReturnValue = null;

            if (ContentControl != null)
            {
                // We were shown the window or element we want to use as Owner, find which window owns it
                if (ContentControl is Window)
                {
                    functionReturnValue = (Window)ContentControl;
                }
                else
                {
                    functionReturnValue = Window.GetWindow(ContentControl);
                }

                if (functionReturnValue != null && functionReturnValue.IsVisible)
                    return functionReturnValue;

                functionReturnValue = null;
            }

            try
            {
                if (Application.Current == null || Application.Current.Windows.Count == 0)
                {
                    return functionReturnValue;
                }
                if (Application.Current.Windows.Count == 1 && Application.Current.Windows[0].IsVisible)
                {
                    return Application.Current.MainWindow;
                }

                foreach (Window windowEach in Application.Current.Windows)
                {
                    if (windowEach.IsVisible)
                    {
                        // The first visible window is taken as a fallback, and any later window
                        // replaces it only if it is active.
                        if (functionReturnValue == null || windowEach.IsActive)
                        {
                            functionReturnValue = windowEach;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Shows a message box unless there is no user interface or termination has been requested,
        /// in which case defaultResult is returned with no dialog. An OK-only box with no owner is
        /// shown as a themed alert, and defaultResult (Cancel unless given) is returned. For Error
        /// and Warning icons, a stack trace is appended after the dialog, so it reaches only the
        /// log and the event log. Event-log entries are written when there is no user interface or
        /// the type is not Information.
        /// </summary>
        public MessageBoxResult MessageBoxShow(string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Warning, MessageBoxResult defaultResult = MessageBoxResult.Cancel, MessageBoxOptions options = MessageBoxOptions.None, Window Owner = null)
        {
            MessageBoxResult functionReturnValue = default(MessageBoxResult);
            functionReturnValue = MessageBoxResult.None;

            EventLogEntryType eventType = EventLogEntryType.Information;
            int ModuleEntryExitCount = 0;

            try
            {
                ModuleEntryExitCount = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter(ModuleName + "." + "MessageBoxShow");

                // The default caption joins the product name, product version and program name.
                if ((caption ?? "").Length == 0)
                    caption = MELRADEXBaseSource.cMELRADEX.ProductName + " " + MELRADEXBaseSource.cMELRADEX.ProductVersion + " - " + MELRADEXBaseSource.cMELRADEX.MELRADEX_ProgramName;

                if (MELRADEXBaseSource.cMELRADEX.NoUserInterface || MELRADEXBaseSource.cMELRADEX.MELRADEX_TerminateProgram)
                {
                    functionReturnValue = defaultResult;
                }
                else if (Owner == null && button == MessageBoxButton.OK)
                {
                    DisplayAlert(messageBoxText);
                    functionReturnValue = defaultResult;
                }
                else
                {
                    if (Owner == null)
                        functionReturnValue = MessageBox.Show(messageBoxText, caption, button, icon, defaultResult, options);
                    else
                        functionReturnValue = MessageBox.Show(Owner, messageBoxText, caption, button, icon, defaultResult, options);
                }

                if (icon == MessageBoxImage.Error)
                {
                    eventType = EventLogEntryType.Error;
                    if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                    {
                        // IndexOf returns -1 when the marker is absent, so the +1 <= 0 test is
                        // true only then. This keeps a trace from being appended twice. Which
                        // marker is used depends on MELRADEX_MsgEnabled: the literal text when it
                        // is off, or table message 3873 when it is on.
                        if ((messageBoxText ?? "").IndexOf("Error StackTrace: ") + 1 <= 0)
                            messageBoxText = messageBoxText + Environment.NewLine + Environment.NewLine + "Error StackTrace: " + MELRADEXBase.StackTrace(MELRADEXBaseSource.cMELRADEX.DebugMode);
                    }
                    else
                    {
                        if ((messageBoxText ?? "").IndexOf(MELRADEXBaseSource.MELRADEX_Msg(3873)) + 1 <= 0)
                            messageBoxText = messageBoxText + Environment.NewLine + Environment.NewLine + MELRADEXBaseSource.MELRADEX_Msg(3873) + MELRADEXBase.StackTrace(MELRADEXBaseSource.cMELRADEX.DebugMode);
                    }
                }
                else if (icon == MessageBoxImage.Warning)
                {
                    eventType = EventLogEntryType.Warning;
                    if (!MELRADEXBaseSource.MELRADEX_MsgEnabled)
                    {
                        if ((messageBoxText ?? "").IndexOf("Error StackTrace: ") + 1 <= 0)
                            messageBoxText = messageBoxText + Environment.NewLine + Environment.NewLine + "Error StackTrace: " + MELRADEXBase.StackTrace(MELRADEXBaseSource.cMELRADEX.DebugMode);
                    }
                    else
                    {
                        if ((messageBoxText ?? "").IndexOf(MELRADEXBaseSource.MELRADEX_Msg(3873)) + 1 <= 0)
                            messageBoxText = messageBoxText + Environment.NewLine + Environment.NewLine + MELRADEXBaseSource.MELRADEX_Msg(3873) + MELRADEXBase.StackTrace(MELRADEXBaseSource.cMELRADEX.DebugMode);
                    }
                }
                else
                    eventType = EventLogEntryType.Information;

                // The reply is logged for every call, including the suppressed and alert paths
                // where it is defaultResult.
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg("MessageBoxShow: " + messageBoxText + Environment.NewLine + "Reply: " + functionReturnValue.ToString(), true, true);

                if (MELRADEXBaseSource.cMELRADEX.NoUserInterface || eventType != EventLogEntryType.Information)
                {
                    using (SPIBaseW LogEvent = new SPIBaseW(MELRADEXBaseSource.cMELRADEX))
                    {
                        LogEvent.SPI_LogEvent(messageBoxText, eventType);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is attached with Info severity and then rethrown to the caller.
                MELRADEXBaseSource.cMELRADEX.MELRADEX_ErrAttach(0, "", false, -1, false, MELRADEXBase.EventSeverity.Info, MELRADEXBase.EventCategory.None, e);
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(ModuleEntryExitCount);
            }

            return functionReturnValue;
        }
        #endregion
    }
}

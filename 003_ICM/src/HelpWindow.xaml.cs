/*
 * Code-behind for the main help window, which routes each topic link to its action. The
 * constructor loads the XAML and attaches one shared handler to all six hyperlinks, plus handlers
 * for Loaded theming and btnClose. That handler picks the topic by the clicked hyperlink's Name.
 * One topic opens a URL, four open modal child help windows owned by this window, and the judging
 * topic opens a modeless window owned by this window's owner.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VPEnumsLib;
using LorsaVik;

namespace ICM;

public partial class HelpWindow : System.Windows.Window
{
    private string ModuleName = "HelpWindow";

    private bool EventsSubscribed = false;

    
    private void lnkHyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Stays 0 if MELRADEXEnter throws, so the finally block can still call MELRADEXExit.
        int lReturn = 0;

        try
        {
            lReturn = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name}", LandaRia.MELRADEXBase.EnterExitTraceLevels.EetDEBUG);

            // Every link subscribed below is a Hyperlink. A sender of any other type would throw
            // here, and the exception would end up in DebugNotify.
            Hyperlink hyperlink = (Hyperlink) sender;

            if (MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.LogIsActive)
                MELRADEXBaseSource.cMELRADEX.cMELRADEXLog.InsertMsg($"Link Name={hyperlink.Name}");

            // The cases match the Name values of the XAML links. If a link is renamed there, the
            // matching case label must change too, or its clicks fall through to default.
            switch (hyperlink.Name)
            {
                case "lnkVideos":
                    MELRADEXBaseSource.cMELRADEX.StartProcessForUrl("https://support.vendor.example/product-videos");
                    break;

                case "lnkImportFormats":
                    HelpImportFormatsWindow lWindowImportFormats = new HelpImportFormatsWindow()
                    {
                        Owner = this,
                    };
                    // ShowDialog blocks until the child window closes, so MELRADEXExit in finally
                    // runs only after the user dismisses it.
                    lWindowImportFormats.ShowDialog();
                    break;

                case "lnkExporting":
                    HelpExporting lWindowExport = new HelpExporting()
                    {
                        Owner = this,
                    };
                    lWindowExport.ShowDialog();
                    break;

                case "lnkShowKeys":
                    HelpShowKeysWindow lWindowShow = new HelpShowKeysWindow()
                    {
                        Owner = this,
                    };
                    lWindowShow.ShowDialog();
                    break;

                case "lnkJudging":
                    // Unlike the other topics, Owner is this window's owner and Show is modeless.
                    // This window therefore stays usable, and closing it does not close the
                    // judging window too.
                    HelpJudgingWindow lWindowJudging = new HelpJudgingWindow()
                    {
                        Owner = this.Owner,
                    };
                    lWindowJudging.Show();
                    break;

                case "lnkJudgeKeys":
                    HelpJudgingKeysWindow lWindowJudgeKeys = new HelpJudgingKeysWindow()
                    {
                        Owner = this,
                    };
                    lWindowJudgeKeys.ShowDialog();
                    break;

                // Reached only by a hyperlink wired to this handler whose Name matches no case.
                // Each of the six links subscribed below has a case.
                default:
                    ICMGlobals.g_WPFThemes.DisplayAlert("Unfortunately, this topic is not available. ");
                    break;
            } // end switch
        }
        catch (Exception e1)
        {
            ICMGlobals.g_WPFThemes.DebugNotify(e1, this);
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(lReturn);
        }
    } // end lnkHyperlink_Click


    private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.Close();
    } // btnClose_Click


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    public HelpWindow()
    {
        // This call must come before SubscribeToEvents because the lnk fields and btnClose are
        // assigned here.
        InitializeComponent();
 
        SubscribeToEvents();
        
    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;

        // help topics
        this.lnkVideos.Click += lnkHyperlink_Click;
        this.lnkImportFormats.Click += lnkHyperlink_Click;
        this.lnkShowKeys.Click += lnkHyperlink_Click;
        this.lnkJudgeKeys.Click += lnkHyperlink_Click;
        this.lnkJudging.Click += lnkHyperlink_Click;
        this.lnkExporting.Click += lnkHyperlink_Click;
        this.btnClose.Click += btnClose_Click;

        this.Loaded += HelpWindow_Loaded;
        
    } // SubscribeToEvents
} // HelpWindow window

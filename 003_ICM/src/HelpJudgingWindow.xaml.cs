/*
 * Code-behind for the judging help window: construction loads the XAML and wires Loaded for
 * theming, plus the shortcuts and close buttons. btnShortcuts replaces this window with
 * HelpJudgingKeysWindow under the same owner, and that window can in turn switch back here.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ICM;

public partial class HelpJudgingWindow : System.Windows.Window
{

    private const string ModuleName = "HelpJudgingWindow";
    private bool EventsSubscribed = false;


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    private void btnShortcuts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Stays 0 if MELRADEXEnter throws, so MELRADEXExit in finally still receives a value.
        int lReturn = 0;
        try
        {
            // The return value is kept for MELRADEXExit in finally, and the trace name built here
            // reads "HelpJudgingWindow.btnShortcuts_Click".
            lReturn = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name}", LandaRia.MELRADEXBase.EnterExitTraceLevels.EetDEBUG);
            // Close comes first, so this window is closed before its replacement appears. Show is
            // modeless, so the handler returns at once.
            this.Close();
            HelpJudgingKeysWindow lWindow = new HelpJudgingKeysWindow()
            {
                Owner = this.Owner,
            };
            lWindow.Show();
        }
        catch (Exception e1)
        {
            ICMGlobals.g_WPFThemes.DebugNotify(e1, this);
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(lReturn);
        }
    } // btnShortcuts_Click


    private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.Close();
    } // btnClose_Click


    public HelpJudgingWindow()
    {
        // The named controls btnShortcuts and btnClose exist only after this call, so it comes
        // before SubscribeToEvents.
        InitializeComponent();

        SubscribeToEvents();
        
    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;

        this.Loaded += HelpWindow_Loaded;
        this.btnShortcuts.Click += btnShortcuts_Click;
        this.btnClose.Click += btnClose_Click;

    } // SubscribeToEvents
} // HelpJudgingWindow window

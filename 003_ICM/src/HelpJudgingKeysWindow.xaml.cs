/*
 * Code-behind for the judging-keys help window: the constructor loads the XAML, then wires Loaded
 * for theming and two buttons. btnJudging swaps this window for HelpJudgingWindow under the same
 * owner, and that window's own button swaps back.
 */
using ICM;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using VPEnumsLib;
using LorsaVik;

namespace ICM;

public partial class HelpJudgingKeysWindow : System.Windows.Window
{

    private const string ModuleName = "HelpJudgingKeysWindow";
    private bool EventsSubscribed = false;


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    private void btnJudging_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Starts at 0 so the finally block still has a value for MELRADEXExit if MELRADEXEnter throws.
        int lReturn = 0;
        try
        {
            // The returned value goes to MELRADEXExit in finally, and the name passed in reads
            // "HelpJudgingKeysWindow.btnJudging_Click".
            lReturn = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter($"{ModuleName}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name}", LandaRia.MELRADEXBase.EnterExitTraceLevels.EetDEBUG);
            this.Close();
            // Owner is copied from this window's owner rather than set to this, so the new window
            // stays attached to that owner instead of the window just closed.
            HelpJudgingWindow lWindow = new HelpJudgingWindow()
            {
                Owner = this.Owner,
            };
            lWindow.Show();
        }
        catch (Exception e1)
        {
            // Exceptions, including one from building the new window, are reported through
            // DebugNotify instead of leaving the handler.
            ICMGlobals.g_WPFThemes.DebugNotify(e1, this);
        }
        finally
        {
            MELRADEXBaseSource.cMELRADEX.MELRADEXExit(lReturn);
        }
    } // btnJudging_Click


    private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.Close();
    } // btnClose_Click


    public HelpJudgingKeysWindow()
    {
        // This call runs before SubscribeToEvents because btnJudging and btnClose are assigned by
        // InitializeComponent.
        InitializeComponent();

        SubscribeToEvents();
        
    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;

        this.Loaded += HelpWindow_Loaded;
        this.btnJudging.Click += btnJudging_Click;
        this.btnClose.Click += btnClose_Click;

    } // SubscribeToEvents
} // HelpJudgingKeysWindow window

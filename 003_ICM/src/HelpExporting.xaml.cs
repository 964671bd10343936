/*
 * Code-behind for a help window whose only behaviour is theming: the constructor loads the XAML,
 * then subscribes one Loaded handler that applies the shared theme.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ICM;

public partial class HelpExporting : System.Windows.Window
{

    /// <summary>
    /// Guards SubscribeToEvents so that a repeat call cannot attach the Loaded handler a second
    /// time.
    /// </summary>
    private bool EventsSubscribed = false;


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    public HelpExporting()
    {
        InitializeComponent();

        SubscribeToEvents();
        
    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;


        this.Loaded += HelpWindow_Loaded;
        
    } // SubscribeToEvents
} // HelpExporting window

/*
 * Code-behind for the import-formats help window, which only applies the shared theme: its
 * constructor loads the XAML and subscribes a Loaded handler that calls the theme helper.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ICM;

public partial class HelpImportFormatsWindow : System.Windows.Window
{

    private bool EventsSubscribed = false;


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    public HelpImportFormatsWindow()
    {
        InitializeComponent();

        SubscribeToEvents();
        
    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        // The early return keeps HelpWindow_Loaded from being attached twice if this method is
        // called again.
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;

        this.Loaded += HelpWindow_Loaded;
        
    } // SubscribeToEvents
} // HelpImportFormatsWindow window

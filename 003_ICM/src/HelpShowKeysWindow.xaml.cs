/*
 * Code-behind for the show-keys help window: the constructor loads the XAML, then subscribes
 * Loaded to apply the shared theme and btnClose to close the window.
 */
using System.Windows;
using VPEnumsLib;
using LorsaVik;

namespace ICM;

public partial class HelpShowKeysWindow : System.Windows.Window
{

    private bool EventsSubscribed = false;


    private void HelpWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // set dark and light mode
        ICMGlobals.g_WPFThemes.SetWindowToTheme(this);
    } // HelpWindow_Loaded


    private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.Close();
    } // btnClose_Click


    public HelpShowKeysWindow()
    {
        InitializeComponent();

        SubscribeToEvents();

    } // HelpWindow constructor


    private void SubscribeToEvents()
    {
        // The flag check makes a second call a no-op, so neither handler is attached twice.
        if (this.EventsSubscribed)
            return;

        this.EventsSubscribed = true;
        
        this.Loaded += HelpWindow_Loaded;
        this.btnClose.Click += btnClose_Click;

    } // SubscribeToEvents
} // HelpShowKeysWindow window

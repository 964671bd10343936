/*
 * A WPF waiting window that retries a database connection test every 2 seconds after it loads, and
 * closes itself once a connection succeeds. Each timer tick hands the check to RunAsTask. Before
 * each check the timer is stopped, and it is restarted only if the check fails, so checks never
 * overlap. On success CanOpenDatabase is set and Close is queued on the UI thread. Cancel closes
 * the window with the flag still false. Closing stops and disposes the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using LorsaVik;
using System.Timers;


namespace ICM
{
    /// <summary>
    /// Interaction logic for DBBusyWindow.xaml
    /// </summary>
    public partial class DBBusyWindow : Window
    {
        private const string ModuleName = "DBBusyWindow";

        /// <summary>
        /// Set to true only after a successful connection check, so after the window closes the
        /// caller can tell success from cancel.
        /// </summary>
        public bool CanOpenDatabase { get; set; } = false;

        public DBBusyWindow()
        {
            InitializeComponent();

            SubscribeToEvents();
        }

        /// <summary>
        /// Lets SubscribeToEvents attach the handlers only once, so no event fires its handler
        /// twice.
        /// </summary>
        bool EventsSubscribed = false;

        /// <summary>
        /// System.Timers.Timer raises Elapsed every 2000 ms on a thread-pool thread, not on the UI
        /// thread.
        /// </summary>
        Timer m_Timer { get; set; } = new Timer(2000); // timeout after 2 seconds

        internal static Boolean DatabaseCanBeOpened()
        {
            bool retValue = false;
            int LogID = 0;
            try
            {
                LogID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DBBusyWindow.DatabaseCanBeOpened");

                // A new context wrapper is created and disposed for each check, so no connection
                // is held between retries.
                using (ICMContextWrapper l_ICMContext = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                {
                    retValue = l_ICMContext.ICMContext.Database.CanConnect();
                }

                return retValue;
            }
            catch (Exception ex)
            {
                MELRADEXBaseSource.MELRADEX_AssertErrAttach(ex);
                // The error is attached to the log and then rethrown, so ProcessTimer_Elapsed's
                // catch reports it.
                throw;
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(LogID);
            }
        }
        #region Form events

        private void DBBusyWindow_Closing(object sender, CancelEventArgs e)
        {
            // Any exception from stopping or disposing the timer is swallowed, so it cannot
            // disturb the window closing.
            try
            {
                m_Timer.Stop();
                m_Timer.Dispose();
            }        
            catch (Exception)
            {
            }
        }
        #endregion
        private void DBBusyWindow_Loaded(object sender, RoutedEventArgs e)
        {
            int LogID = 0;

            try
            {
                LogID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DBBusyWindow.DBBusyWindow_Loaded");

                ICMGlobals.g_WPFThemes.SetWindowToTheme(this);

                m_Timer.Start();

            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(LogID);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MELRADEXBaseSource.cMELRADEX.RunAsTask(() =>
            {
                ProcessTimer_Elapsed(sender, e);
                return true;
            });
        }


        private void ProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            int LogID = 0;

            try
            {
                LogID = MELRADEXBaseSource.cMELRADEX.MELRADEXEnter("DBBusyWindow.ProcessTimer_Elapsed");

                // Stopping before the check keeps a slow connection attempt from overlapping the
                // next tick. On failure the timer restarts for another try 2 seconds later.
                m_Timer.Stop();

                if (DatabaseCanBeOpened())
                {
                    CanOpenDatabase = true;
                    // This method runs off the UI thread, so Close is queued through the window's
                    // Dispatcher.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                    }));

                }
                else
                {
                    m_Timer.Start();
                }

            }
            catch (Exception ex)
            {
                ICMGlobals.g_WPFThemes.DebugNotify(ex, this);
            }
            finally
            {
                MELRADEXBaseSource.cMELRADEX.MELRADEXExit(LogID);
            }
        }

        private void SubscribeToEvents()
        {
            if (EventsSubscribed) return;
            EventsSubscribed = true;

            m_Timer.Elapsed += m_Timer_Elapsed;
            this.Closing += DBBusyWindow_Closing;
            this.Loaded += DBBusyWindow_Loaded;
            this.btnCancel.Click += btnCancel_Click;
        }
    }
}

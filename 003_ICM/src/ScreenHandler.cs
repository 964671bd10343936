using System;
using System.Windows;
using System.Windows.Interop;
using GalbeTec;

namespace ICM
{
    /// <summary>
    /// One monitor a show or the judging windows can use, on GalbeTec's WPFScreen. Two entries for
    /// the same device are equal, so a saved choice can be compared with the main window's screen.
    /// </summary>
    public class ScreenInfoData
    {
        public ScreenInfoData(WPFScreen Screen)
        {
            this.Screen = Screen;
        }

        public WPFScreen Screen { get; }

        public string DeviceName => Screen.DeviceName;

        public override bool Equals(object obj)
        {
            return obj is ScreenInfoData Other && string.Equals(DeviceName, Other.DeviceName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(DeviceName ?? "");
        }

        public static bool operator ==(ScreenInfoData a, ScreenInfoData b)
        {
            return ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        }

        public static bool operator !=(ScreenInfoData a, ScreenInfoData b)
        {
            return !(a == b);
        }
    }

    /// <summary>
    /// Knows which screen the main window is on and where a window must go to fill a screen.
    /// </summary>
    public static class ScreenHandler
    {
        private static ScreenInfoData _MainWindowScreen;

        /// <summary>
        /// The screen of the main window, found on first read and again by UpdateMainWindowMonitor.
        /// </summary>
        public static ScreenInfoData MainWindowScreen
        {
            get
            {
                if (_MainWindowScreen == null)
                {
                    UpdateMainWindowMonitor();
                }
                return _MainWindowScreen;
            }
        }

        /// <summary>
        /// Takes the screen the main window is on now. Until the main window has a handle (it has not
        /// been shown yet) the primary screen stands in.
        /// </summary>
        public static void UpdateMainWindowMonitor()
        {
            Window Main = Application.Current?.MainWindow;
            if (Main != null && new WindowInteropHelper(Main).Handle != IntPtr.Zero)
            {
                _MainWindowScreen = new ScreenInfoData(WPFScreen.GetScreenFrom(Main));
            }
            else
            {
                _MainWindowScreen = new ScreenInfoData(WPFScreen.Primary);
            }
        }

        /// <summary>
        /// The whole of the screen in WPF units, for a window that fills it. With CenterWindow the
        /// window keeps its own size (at most the working area) and is centred in the working area
        /// instead. A null Screen means the main window's screen.
        /// </summary>
        public static Rect GetScreenBounds(Window Window, ScreenInfoData Screen, bool CenterWindow)
        {
            ScreenInfoData Target = Screen ?? MainWindowScreen;
            if (!CenterWindow)
            {
                return Target.Screen.DeviceBounds;
            }

            Rect Area = Target.Screen.WorkingArea;
            double Width = double.IsNaN(Window.Width) ? Area.Width : Math.Min(Window.Width, Area.Width);
            double Height = double.IsNaN(Window.Height) ? Area.Height : Math.Min(Window.Height, Area.Height);
            return new Rect(Area.Left + (Area.Width - Width) / 2, Area.Top + (Area.Height - Height) / 2, Width, Height);
        }
    }
}

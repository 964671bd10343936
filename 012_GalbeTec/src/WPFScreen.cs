namespace GalbeTec
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using System.Windows.Media;

    /// <summary>
    /// Represents an abstract view of a Screen
    /// </summary>
    public class WPFScreen
    {
        #region Declarations
        private Screen m_Screen;
        #endregion

        #region Static Methods
        /// <summary>
        /// Construct a collection of WPFScreens from the system
        /// </summary>
        /// <returns></returns>
        public static List<WPFScreen> AllScreens()
        {
            List<WPFScreen> rVal = null;

            rVal = new List<WPFScreen>();

            // Builds new wrappers on every call from the screens present right now, so the list
            // does not follow later monitor changes.
            foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                rVal.Add(new WPFScreen(screen));
            }

            return rVal;
        }

        /// <summary>
        /// Get a screen from its Window Handle
        /// </summary>
        /// <param name="window"></param>
        /// <returns></returns>
        public static WPFScreen GetScreenFrom(Window window)
        {
            // The handle is zero until the window's native window exists, so this reflects where
            // the window actually is only after it has been shown.
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(window);
            Screen screen = Screen.FromHandle(windowInteropHelper.Handle);
            WPFScreen wpfScreen = new WPFScreen(screen);
            return wpfScreen;
        }

        /// <summary>
        /// Gets a WPFScreen from a FrameworkElement by looking at which screen the majority of the FrameworkElement is on 
        /// </summary>
        /// <param name="Element"></param>
        /// <returns></returns>
        public static WPFScreen GetScreenFromElement(FrameworkElement Element)
        {
            // Walks up through Parent only, and returns the primary screen when no Window is
            // found.
            Window window = FindParentWindow(Element);
            if (window==null)
            {
                return WPFScreen.Primary;
            }
            return GetScreenFrom(window);
        }

        /// <summary>
        /// Finds the first parent that is a window in a visual tree
        /// </summary>
        /// <param name="Element"></param>
        /// <returns></returns>
        public static Window FindParentWindow(FrameworkElement Element)
        {
            Window rVal = null;

            rVal = null;
            while (Element != null)
            {
                if (Element is Window)
                {
                    return (Window)Element;
                }
                // The walk stops when the parent is null or is not a FrameworkElement.
                Element = Element.Parent as FrameworkElement;
            }
            return rVal;
        }
        #endregion

        #region Statics
        public static WPFScreen Primary
        {
            // Each read creates a new wrapper, so two reads are never the same reference.
            get { return new WPFScreen(System.Windows.Forms.Screen.PrimaryScreen); }
        }
        #endregion

        #region Constructors
        internal WPFScreen(System.Windows.Forms.Screen screen)
        {
            m_Screen = screen;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The device bounds of the screen
        /// </summary>
        public Rect DeviceBounds
        {
            get
            {
                // Some properties are exposed by .NET using System.Windows.Forms.Screen that are not
                // exposed by WPF as they could be used incorrectly.  This property will give us the 
                // correct values based on the tested knowledge of the MELRADEX libraries.
                var rect = new Rect();
                // Every screen's pixel bounds go through the primary screen's ratio, so a screen
                // to the right at X = 1920 with scale 0.8 starts at 1536.
                rect.X = m_Screen.Bounds.X * PrimaryScreenXScale();
                rect.Y = m_Screen.Bounds.Y * PrimaryScreenYScale();
                rect.Width = m_Screen.Bounds.Width * PrimaryScreenXScale();
                rect.Height = m_Screen.Bounds.Height * PrimaryScreenYScale();
                return rect;
            }
        }

        /// <summary>
        /// WPF units and System.Window.Windows[x] units are DIFFERENT. Please be aware of this.
        /// 
        /// System.Windows.Windows[x] units relate directly to the screen resolution of the device. So a 1920 wide screen in display properties is 1920 windows units wide.
        /// WPF is independent of this concept - so a screen with a different DPI to another with the same resolution will have a different number of WPF units.
        /// 
        /// 96 DPI screens mean that DIP’s = windows pixels. 120 DPI screens mean that each DIP is 25% bigger, hence the mismatch.
        /// </summary>
        /// <returns></returns>
        public static double PrimaryScreenXScale()
        {
            // Ratio of the primary screen's WPF work area to its Windows Forms working area, which
            // converts device pixels into WPF units. At 125% scaling a 1920 pixel work area
            // reports 1536 WPF units, so the scale is 0.8. Only the primary screen's ratio is
            // measured, and a zero working-area width gives Infinity or NaN rather than an
            // exception.
            return System.Windows.SystemParameters.WorkArea.Width / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
        }
        /// <summary>
        /// WPF units and System.Window.Windows[x] units are DIFFERENT. Please be aware of this.
        /// 
        /// System.Windows.Windows[x] units relate directly to the screen resolution of the device. So a 1920 wide screen in display properties is 1920 windows units wide.
        /// WPF is independent of this concept - so a screen with a different DPI to another with the same resolution will have a different number of WPF units.
        /// 
        /// 96 DPI screens mean that DIP’s = windows pixels. 120 DPI screens mean that each DIP is 25% bigger, hence the mismatch.
        /// </summary>
        /// <returns></returns>
        public static double PrimaryScreenYScale()
        {
            return System.Windows.SystemParameters.WorkArea.Height / System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height;
        }
        /// <summary>
        /// The bounds of the screen that are available for use
        /// </summary>
        public Rect WorkingArea
        {
            get
            {
                var rect = new Rect();
                rect.X = m_Screen.WorkingArea.X * PrimaryScreenXScale();
                rect.Y = m_Screen.WorkingArea.Y * PrimaryScreenYScale();
                rect.Width = m_Screen.WorkingArea.Width * PrimaryScreenXScale();
                rect.Height = m_Screen.WorkingArea.Height * PrimaryScreenYScale();
                return rect;
            }
        }

        /// <summary>
        /// Wpf Window Size units differ to the WPF drawing Size, as the Units are different depending on the DPI setup on the device.
        /// Windows Resolution is 1920x1200 is 1920 x 1200 in window size units, <- Don't use this rect for fitting to screen, use FitOntoScreen instead
        /// however, the same device Size with a Display DPI scaling to 120% - the drawing space becomes smaller. The window sizes don't.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private Rect GetRect(Rectangle value)
        {
            var left = (double)value.X;
            var top = (double)value.Y;

            var height = value.Height;

            return new Rect(left, top, value.Width,height);
        }
        /// <summary>
        /// Is this the primary screen?
        /// </summary>
        public bool IsPrimary
        {
            get { return m_Screen.Primary; }
        }

        /// <summary>
        /// The device name associated with a screen
        /// </summary>
        public string DeviceName
        {
            get { return m_Screen.DeviceName; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Scale a window to fit on its current screen, with a scaling factor applied
        /// </summary>
        /// <param name="wnd"></param>
        public static void FitOntoScreen(System.Windows.Window win)
        {
            // Using Win instead of the screen associated with win as for whatever reason, 
            // any windows without an associated screen do not appear (to succeed with a simple
            // Win.Show())
            System.Windows.Window windowForSizing = win;
            // An owned window is measured against its owner's screen, so dialogs open on the same
            // monitor as the window that owns them.
            if(win.Owner!=null)
            {
                windowForSizing = win.Owner;
            }
            Rect workingArea = WPFScreen.GetScreenFrom(windowForSizing).WorkingArea;

            if (win.SizeToContent == System.Windows.SizeToContent.Height ||
                 win.SizeToContent == System.Windows.SizeToContent.WidthAndHeight)
            {
                // Changing the height dynamically will recalculate the actual width, show the inconsistency in the height, and then overall it will grow. No good!
                if (win.Height == workingArea.Height)
                {
                    // Returns before anything is assigned once the size already equals the work
                    // area, because assigning again would start another size change.
                    return;
                }
            }
            if (win.SizeToContent == System.Windows.SizeToContent.Width ||
                win.SizeToContent == System.Windows.SizeToContent.WidthAndHeight)
            {
                // Changing the width width dynamically will recalculate the actual height, show the inconsistency in the width, and then overall it will grow. No good!
                if (win.Width == workingArea.Width)
                {
                    return;
                }
            }
                // These are WPF sizes. Windows assumes 96dpi.  
                win.MaxHeight = workingArea.Height;
            // The maximums are set before any clamping so that later content growth under
            // SizeToContent cannot push past the work area again.
            win.MaxWidth = workingArea.Width;

            // If the window height is larger than the available working area, turn on 
            // the scroll viewer and limit the height of the window
            if (win.Height > workingArea.Height)
            {
                // WPF lets MinHeight win over MaxHeight and Height, so MinHeight has to come down
                // first or the window would stay taller than the work area.
                if (win.MinHeight > workingArea.Height)
                {
                    win.MinHeight = workingArea.Height;
                }
                win.Height = workingArea.Height;
                win.Top = workingArea.Top;
            }

            if (win.Width > workingArea.Width)
            {
                if (win.MinWidth > workingArea.Width)
                {
                    win.MinWidth = workingArea.Width;
                }
                win.Width = workingArea.Width;
                win.Left = workingArea.Left;
            }

            // A Top outside the work area in either direction moves back to the top edge. The
            // bottom edge is handled afterwards by shifting the window up.
            if (win.Top < workingArea.Top || win.Top > workingArea.Bottom)
            {
                win.Top = workingArea.Top;
            }

            if (win.Left < workingArea.Left || win.Left > workingArea.Right)
            {
                win.Left = workingArea.Left;
            }

            // This runs after the size clamp, so Height is at most the work area height and the
            // new Top stays inside it. A 900 tall window at Top 500 in a 0 to 1080 area moves to
            // Top 180.
            if (win.Top + win.Height > workingArea.Top + workingArea.Height)
            {
                win.Top = workingArea.Bottom - win.Height;
            }

            if (win.Left + win.Width > workingArea.Left + workingArea.Width)
            {
                win.Left = workingArea.Right - win.Width;
            }
        }

        public static void FitOntoScreen(System.Windows.Window win, SizeChangedEventArgs e)
        {
            // This overload uses the window's own screen, never its owner's.
            Rect workingArea = WPFScreen.GetScreenFrom(win).WorkingArea;

            if (win.SizeToContent == System.Windows.SizeToContent.Height ||
                 win.SizeToContent == System.Windows.SizeToContent.WidthAndHeight)
            {
                // Changing the height dynamically will recalculate the actual width, show the inconsistency in the height, and then overall it will grow. No good!
                if (e.NewSize.Height == workingArea.Height)
                {
                    return;
                }
            }
            if (win.SizeToContent == System.Windows.SizeToContent.Width ||
                win.SizeToContent == System.Windows.SizeToContent.WidthAndHeight)
            {
                // Changing the width width dynamically will recalculate the actual height, show the inconsistency in the width, and then overall it will grow. No good!
                if (e.NewSize.Width == workingArea.Width)
                {
                    return;
                }
            }
            // These are WPF sizes. Windows assumes 96dpi.  
            win.MaxHeight = workingArea.Height;
            win.MaxWidth = workingArea.Width;
            // Uses the size from the event rather than the window's Height and Width, and every
            // later check here works from these values.
            double Height = e.NewSize.Height;
            double Width = e.NewSize.Width;
            // If the window height is larger than the available working area, turn on 
            // the scroll viewer and limit the height of the window
            if (Height > workingArea.Height)
            {
                if (win.MinHeight > workingArea.Height)
                {
                    win.MinHeight = workingArea.Height;
                }
                win.Height = workingArea.Height;
                Height = workingArea.Height;
                win.Top = workingArea.Top;
            }

            if (Width > workingArea.Width)
            {
                if (win.MinWidth > workingArea.Width)
                {
                    win.MinWidth = workingArea.Width;
                }
                win.Width = workingArea.Width;
                Width = workingArea.Width;
                win.Left = workingArea.Left;
            }

            if (win.Top < workingArea.Top || win.Top > workingArea.Bottom)
            {
                win.Top = workingArea.Top;
            }

            if (win.Left < workingArea.Left || win.Left > workingArea.Right)
            {
                win.Left = workingArea.Left;
            }

            if (win.Top + Height > workingArea.Top + workingArea.Height)
            {
                win.Top = workingArea.Bottom - Height;
            }

            if (win.Left + Width > workingArea.Left + workingArea.Width)
            {
                win.Left = workingArea.Right - Width;
            }
        }

        /// <summary>
        /// Take an object and render it at a designated size, returning a BitmapSource
        /// Used to re-bolster all icons that are using logical scaling to work in WPF,
        /// despite the OS scaling them beyond their original size.
        /// </summary>
        /// <param name="ItemToRender"></param>
        /// <param name="PixelWidth"></param>
        /// <param name="PixelHeight"></param>
        /// <returns></returns>
        public static BitmapSource RenderToBitmap(Visual ItemToRender, int PixelWidth, int PixelHeight, System.Windows.Media.PixelFormat PixelFormat, double DPI_X = 96, double DPI_Y = 96)
        {
            var rect = VisualTreeHelper.GetDescendantBounds(ItemToRender);
            if (rect == Rect.Empty)
            {
                // An element with nothing to measure returns Rect.Empty, and a 32 by 32 area is
                // drawn in its place.
                rect = new Rect(0, 0, 32, 32);
            }
            // The bitmap is PixelWidth by PixelHeight pixels. At 96 DPI one WPF unit is one pixel;
            // at 192 DPI a 32 unit element fills 64 pixels. Anything beyond the pixel size is cut
            // off.
            RenderTargetBitmap renderTarget = new RenderTargetBitmap(PixelWidth, PixelHeight, DPI_X, DPI_Y, PixelFormat);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                VisualBrush visualBrush = new VisualBrush(ItemToRender);
                // Drawing at the origin with the bounds' size drops any offset in the element's
                // bounds, so content starts at the bitmap's top-left corner.
                drawingContext.DrawRectangle(visualBrush, null, new Rect(new System.Windows.Point(), rect.Size));
            }
            renderTarget.Render(drawingVisual);
            return renderTarget;

        }

        /// <summary>
        /// Take an object and render it at a designated size, returning a BitmapSource
        /// Used to re-bolster all icons that are using logical scaling to work in WPF,
        /// despite the OS scaling them beyond their original size.
        /// </summary>
        /// <param name="ItemToRender"></param>
        /// <param name="PixelWidth"></param>
        /// <param name="PixelHeight"></param>
        /// <returns></returns>
        public static BitmapSource RenderToBitmap(Visual ItemToRender, int PixelWidth, int PixelHeight, double DPI_X = 96, double DPI_Y = 96)
        {
            // Pbgra32 is the pixel format RenderTargetBitmap accepts.
            return RenderToBitmap(ItemToRender, PixelWidth, PixelHeight, System.Windows.Media.PixelFormats.Pbgra32, DPI_X, DPI_Y);
        }
        #endregion
    }
}

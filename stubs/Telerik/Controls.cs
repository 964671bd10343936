// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// The simple controls: each is the nearest WPF control, plus the few properties the callers' XAML
// and code set on it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadComboBox : ComboBox { }

    public partial class RadListBox : ListBox { }

    public class RadSlider : Slider { }

    public class RadMenu : Menu { }

    public class RadMenuItem : MenuItem { }

    public class RadTabItem : TabItem { }

    /// <summary>A TextBox with a watermark; here the watermark is kept but not drawn.</summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register(nameof(WatermarkContent), typeof(object), typeof(RadWatermarkTextBox), new PropertyMetadata(null));

        public object WatermarkContent
        {
            get { return GetValue(WatermarkContentProperty); }
            set { SetValue(WatermarkContentProperty, value); }
        }
    }

    /// <summary>A TabControl whose content background can be hidden.</summary>
    public class RadTabControl : TabControl
    {
        public static readonly DependencyProperty BackgroundVisibilityProperty =
            DependencyProperty.Register(nameof(BackgroundVisibility), typeof(Visibility), typeof(RadTabControl), new PropertyMetadata(Visibility.Visible, OnBackgroundVisibilityChanged));

        public Visibility BackgroundVisibility
        {
            get { return (Visibility)GetValue(BackgroundVisibilityProperty); }
            set { SetValue(BackgroundVisibilityProperty, value); }
        }

        private static void OnBackgroundVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tabs = (RadTabControl)d;
            if ((Visibility)e.NewValue == Visibility.Visible)
                tabs.ClearValue(BackgroundProperty);
            else
                tabs.Background = Brushes.Transparent;
        }
    }

    /// <summary>
    /// Shows its Content; while IsBusy is true the content is disabled and BusyContent is shown
    /// over it.
    /// </summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(RadBusyIndicator), new PropertyMetadata(null));

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        public RadBusyIndicator()
        {
            Template = CreateTemplate();
        }

        private static ControlTemplate CreateTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Grid));

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.Name = "PART_Content";
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            content.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentTemplateProperty));
            root.AppendChild(content);

            var overlay = new FrameworkElementFactory(typeof(Border));
            overlay.Name = "PART_Busy";
            overlay.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            overlay.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)));
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            busy.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(BusyContentProperty));
            overlay.AppendChild(busy);
            root.AppendChild(overlay);

            var template = new ControlTemplate(typeof(RadBusyIndicator)) { VisualTree = root };
            var whileBusy = new Trigger { Property = IsBusyProperty, Value = true };
            whileBusy.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "PART_Busy"));
            // Only the content is disabled: the busy content (a Cancel button) stays usable.
            whileBusy.Setters.Add(new Setter(UIElement.IsEnabledProperty, false, "PART_Content"));
            template.Triggers.Add(whileBusy);
            return template;
        }
    }
}

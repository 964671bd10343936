// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// Themes: the theme classes the callers name, the StyleManager that records which theme an element
// (or the whole application) asked for, the Windows 8 palette, and the ChildrenOfType helper. The
// stand-in controls draw with the WPF system look whatever theme is recorded.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Telerik.Windows.Controls
{
    public class Theme { }

    public class Expression_DarkTheme : Theme { }

    public class Office_BlackTheme : Theme { }

    public class Office_BlueTheme : Theme { }

    public class Office_SilverTheme : Theme { }

    public class SummerTheme : Theme { }

    public class TransparentTheme : Theme { }

    public class VistaTheme : Theme { }

    public class Windows7Theme : Theme { }

    public class Windows8Theme : Theme { }

    public class Windows8TouchTheme : Theme { }

    public static class StyleManager
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.RegisterAttached("Theme", typeof(Theme), typeof(StyleManager), new PropertyMetadata(null));

        /// <summary>The theme for every control that has none of its own.</summary>
        public static Theme ApplicationTheme { get; set; }

        public static Theme GetTheme(DependencyObject element)
        {
            return (Theme)element.GetValue(ThemeProperty);
        }

        public static void SetTheme(DependencyObject element, Theme value)
        {
            element.SetValue(ThemeProperty, value);
        }
    }

    /// <summary>The colours of the Windows 8 theme, shared by every control that uses it.</summary>
    public class Windows8Palette
    {
        public static Windows8Palette Palette { get; } = new Windows8Palette();

        public Color StrongColor { get; set; }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>Every element of type T below this one in the visual tree, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (!(element is Visual) && !(element is Visual3D))
                yield break;
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (T below in child.ChildrenOfType<T>())
                    yield return below;
            }
        }
    }

    internal static class TreeHelper
    {
        /// <summary>The nearest element of type T above this one (visual tree, else logical).</summary>
        internal static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                element = element is Visual || element is Visual3D
                    ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
                if (element is T match)
                    return match;
            }
            return null;
        }
    }
}

// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// Namespaces that the callers import with `using` but take no type from. C# needs a namespace to
// hold a type before it can be imported, so each holds one internal marker, invisible to callers.

namespace Telerik.Windows
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.GridView.Export
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.Input
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Windows.Controls.SlideView
{
    internal static class NamespaceMarker { }
}

namespace Telerik.Licensing
{
    internal static class NamespaceMarker { }
}

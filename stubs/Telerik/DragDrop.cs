// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// Drag and drop: the visual shown under the cursor while dragging, and the contract of a provider
// that makes it (the program's own ICM.DragVisualProvider implements it).
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.DragDrop
{
    /// <summary>The element shown under the cursor while items are dragged.</summary>
    public class DragVisual : ContentControl { }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    public interface IDragVisualProvider
    {
        FrameworkElement CreateDragVisual(DragVisualProviderState state);

        Point GetDragVisualOffset(DragVisualProviderState state);

        bool UseDefaultCursors { get; }
    }

    /// <summary>What a drag visual provider is told about the drag that is starting.</summary>
    public class DragVisualProviderState
    {
        public DragVisualProviderState(Point relativeStartPoint, IEnumerable draggedItems, FrameworkElement host)
        {
            RelativeStartPoint = relativeStartPoint;
            DraggedItems = draggedItems;
            Host = host;
        }

        /// <summary>Where the drag began, relative to the dragged item.</summary>
        public Point RelativeStartPoint { get; }

        public IEnumerable DraggedItems { get; }

        /// <summary>The control the drag started from.</summary>
        public FrameworkElement Host { get; }
    }
}

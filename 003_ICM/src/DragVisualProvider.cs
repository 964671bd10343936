/*
 * Supplies the floating visual that Telerik drag-and-drop shows while items are dragged.
 * CreateDragVisual builds a DragVisual that displays the first dragged item through
 * DraggedItemTemplate and carries the host's theme, and GetDragVisualOffset anchors it at the drag
 * start point. The template's dependency property is registered on first read of its static
 * accessor.
 */
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;
using Telerik.Windows.DragDrop.Behaviors;

namespace ICM
{

    public class DragVisualProvider : DependencyObject, IDragVisualProvider
    {
        
        private static DependencyProperty _DraggedItemTemplateProperty;
        private bool m_UseDefaultCursors;

        public System.Windows.DataTemplate DraggedItemTemplate
        {
            get { return ((System.Windows.DataTemplate)(this.GetValue(DraggedItemTemplateProperty))); }
            set { this.SetValue(DraggedItemTemplateProperty, value); }
        }
        
        public static DependencyProperty DraggedItemTemplateProperty
        {
            get
            {
                // Registration runs once, on the first read, and later reads return the cached
                // field.
                if ((DragVisualProvider._DraggedItemTemplateProperty == null))
                {


                    try
                    {
                        DragVisualProvider._DraggedItemTemplateProperty = DependencyProperty.Register("DraggedItemTemplate", typeof(System.Windows.DataTemplate), typeof(DragVisualProvider), new PropertyMetadata(((PropertyChangedCallback)(null))));
                    }
                    catch (System.Exception)
                    {
                    }
                }
                return DragVisualProvider._DraggedItemTemplateProperty;
            }
        }
        
        public FrameworkElement CreateDragVisual(DragVisualProviderState state)
        {
            DragVisual dragVisual = new DragVisual();

            // Copying the host's theme makes the drag visual use the same styling as the control
            // it came from; with no theme set, the default is kept.
            Theme theme = StyleManager.GetTheme(state.Host);

            if( theme != null )
            {
                StyleManager.SetTheme(dragVisual, theme);
            }
            
            // Only the first dragged item is shown; with no items, Content is null.
            dragVisual.Content = state.DraggedItems.OfType<object>().FirstOrDefault();
            dragVisual.ContentTemplate = this.DraggedItemTemplate;
            return dragVisual;
        }
        
        public Point GetDragVisualOffset(DragVisualProviderState state)
        {
            // The offset is the start point relative to the drag source, so the pointer keeps its
            // original position on the visual.
            return state.RelativeStartPoint;
        }
        
        public bool UseDefaultCursors
        {
            get { return this.m_UseDefaultCursors; }
        }
        public DragVisualProvider()
        {
            // Runs the shared ICMGlobals initialization on every construction.
            ICMGlobals.AppInit();
        }
    }
}

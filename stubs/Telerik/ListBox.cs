// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// RadListBox's extras: items dragged from one list box to another (or within one) are moved
// between their ItemsSource lists, showing the DragVisualProvider's visual under the cursor; and
// ListBoxSelectedItemsBehavior keeps a list box's selection and a bound list the same.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.DragDrop.Behaviors;

namespace Telerik.Windows.Controls
{
    public partial class RadListBox
    {
        public static readonly DependencyProperty DragDropBehaviorProperty =
            DependencyProperty.Register(nameof(DragDropBehavior), typeof(ListBoxDragDropBehavior), typeof(RadListBox), new PropertyMetadata(null, OnDragDropBehaviorChanged));

        public static readonly DependencyProperty DragVisualProviderProperty =
            DependencyProperty.Register(nameof(DragVisualProvider), typeof(IDragVisualProvider), typeof(RadListBox), new PropertyMetadata(null));

        private Point? m_DragStart;

        /// <summary>With a behavior set, items can be dragged out of and dropped into this list box.</summary>
        public ListBoxDragDropBehavior DragDropBehavior
        {
            get { return (ListBoxDragDropBehavior)GetValue(DragDropBehaviorProperty); }
            set { SetValue(DragDropBehaviorProperty, value); }
        }

        public IDragVisualProvider DragVisualProvider
        {
            get { return (IDragVisualProvider)GetValue(DragVisualProviderProperty); }
            set { SetValue(DragVisualProviderProperty, value); }
        }

        private static void OnDragDropBehaviorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (RadListBox)d;
            box.AllowDrop = e.NewValue != null;
            box.PreviewMouseLeftButtonDown -= box.DragSource_MouseDown;
            box.PreviewMouseMove -= box.DragSource_MouseMove;
            box.Drop -= box.DropTarget_Drop;
            if (e.NewValue == null)
                return;
            box.PreviewMouseLeftButtonDown += box.DragSource_MouseDown;
            box.PreviewMouseMove += box.DragSource_MouseMove;
            box.Drop += box.DropTarget_Drop;
        }

        private void DragSource_MouseDown(object sender, MouseButtonEventArgs e)
        {
            m_DragStart = ItemAt(e.OriginalSource) == null ? null : e.GetPosition(this);
        }

        private void DragSource_MouseMove(object sender, MouseEventArgs e)
        {
            if (m_DragStart == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            Vector moved = e.GetPosition(this) - m_DragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            Point start = m_DragStart.Value;
            m_DragStart = null;
            List<object> items = SelectedItems.Cast<object>().ToList();
            if (items.Count > 0)
                DoDrag(start, items);
        }

        private void DoDrag(Point start, List<object> items)
        {
            AdornerLayer layer = null;
            DragAdorner adorner = null;
            UIElement root = Window.GetWindow(this)?.Content as UIElement;
            DragEventHandler follow = null;
            if (DragVisualProvider != null && root != null && (layer = AdornerLayer.GetAdornerLayer(root)) != null)
            {
                var state = new DragVisualProviderState(start, items, this);
                adorner = new DragAdorner(root, DragVisualProvider.CreateDragVisual(state), DragVisualProvider.GetDragVisualOffset(state));
                layer.Add(adorner);
                follow = (s, e) => adorner.MoveTo(e.GetPosition(root));
                root.PreviewDragOver += follow;
            }
            try
            {
                System.Windows.DragDrop.DoDragDrop(this, new DataObject(typeof(DragPayload), new DragPayload(this, items)), DragDropEffects.Move);
            }
            finally
            {
                if (adorner != null)
                {
                    root.PreviewDragOver -= follow;
                    layer.Remove(adorner);
                }
            }
        }

        private void DropTarget_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(typeof(DragPayload)) is DragPayload payload))
                return;
            // Dropped on an item, the items go before it; elsewhere, at the end.
            ListBoxItem onItem = ItemAt(e.OriginalSource);
            int index = onItem == null ? Items.Count : ItemContainerGenerator.IndexFromContainer(onItem);
            DragDropBehavior.MoveItems(payload.Source, this, payload.Items, index);
            e.Handled = true;
        }

        private ListBoxItem ItemAt(object element)
        {
            return element is DependencyObject d ? (d as ListBoxItem ?? TreeHelper.FindAncestor<ListBoxItem>(d)) : null;
        }

        private sealed class DragPayload
        {
            public DragPayload(RadListBox source, List<object> items)
            {
                Source = source;
                Items = items;
            }

            public RadListBox Source { get; }

            public List<object> Items { get; }
        }

        /// <summary>Shows the drag visual over the window, kept at the cursor less the provider's offset.</summary>
        private sealed class DragAdorner : Adorner
        {
            private readonly FrameworkElement m_Visual;
            private readonly Point m_Offset;
            private Point m_Position;

            public DragAdorner(UIElement root, FrameworkElement visual, Point offset) : base(root)
            {
                m_Visual = visual;
                m_Offset = offset;
                IsHitTestVisible = false;
                AddVisualChild(visual);
            }

            public void MoveTo(Point position)
            {
                m_Position = position;
                InvalidateArrange();
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            protected override Visual GetVisualChild(int index)
            {
                return m_Visual;
            }

            protected override Size MeasureOverride(Size constraint)
            {
                m_Visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return base.MeasureOverride(constraint);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                m_Visual.Arrange(new Rect(m_Position - (Vector)m_Offset, m_Visual.DesiredSize));
                return finalSize;
            }
        }
    }

    /// <summary>Keeps a list box's selected items and the bound list the same, whichever side changes.</summary>
    public static class ListBoxSelectedItemsBehavior
    {
        public static readonly DependencyProperty SelectedItemsSourceProperty =
            DependencyProperty.RegisterAttached("SelectedItemsSource", typeof(IList), typeof(ListBoxSelectedItemsBehavior), new PropertyMetadata(null, OnSelectedItemsSourceChanged));

        private static readonly DependencyProperty LinkProperty =
            DependencyProperty.RegisterAttached("Link", typeof(Link), typeof(ListBoxSelectedItemsBehavior), new PropertyMetadata(null));

        public static IList GetSelectedItemsSource(DependencyObject element)
        {
            return (IList)element.GetValue(SelectedItemsSourceProperty);
        }

        public static void SetSelectedItemsSource(DependencyObject element, IList value)
        {
            element.SetValue(SelectedItemsSourceProperty, value);
        }

        private static void OnSelectedItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ListBox box))
                return;
            ((Link)box.GetValue(LinkProperty))?.Detach();
            box.SetValue(LinkProperty, e.NewValue == null ? null : new Link(box, (IList)e.NewValue));
        }

        private sealed class Link
        {
            private readonly ListBox m_Box;
            private readonly IList m_List;
            private bool m_Busy;

            public Link(ListBox box, IList list)
            {
                m_Box = box;
                m_List = list;
                box.SelectionChanged += Box_SelectionChanged;
                if (list is INotifyCollectionChanged changing)
                    changing.CollectionChanged += List_CollectionChanged;
                List_CollectionChanged(list, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            public void Detach()
            {
                m_Box.SelectionChanged -= Box_SelectionChanged;
                if (m_List is INotifyCollectionChanged changing)
                    changing.CollectionChanged -= List_CollectionChanged;
            }

            private void Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                if (m_Busy || e.OriginalSource != m_Box)
                    return;
                m_Busy = true;
                try
                {
                    foreach (object item in e.RemovedItems)
                        m_List.Remove(item);
                    foreach (object item in e.AddedItems)
                        if (!m_List.Contains(item))
                            m_List.Add(item);
                }
                finally
                {
                    m_Busy = false;
                }
            }

            private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                if (m_Busy)
                    return;
                m_Busy = true;
                try
                {
                    if (m_Box.SelectionMode == SelectionMode.Single)
                    {
                        m_Box.SelectedItem = m_List.Count > 0 ? m_List[m_List.Count - 1] : null;
                        return;
                    }
                    if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
                    {
                        foreach (object item in e.NewItems)
                            if (m_Box.Items.Contains(item) && !m_Box.SelectedItems.Contains(item))
                                m_Box.SelectedItems.Add(item);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
                    {
                        foreach (object item in e.OldItems)
                            m_Box.SelectedItems.Remove(item);
                    }
                    else
                    {
                        m_Box.SelectedItems.Clear();
                        foreach (object item in m_List)
                            if (m_Box.Items.Contains(item))
                                m_Box.SelectedItems.Add(item);
                    }
                }
                finally
                {
                    m_Busy = false;
                }
            }
        }
    }
}

namespace Telerik.Windows.DragDrop.Behaviors
{
    /// <summary>Moves dropped items out of the list they came from and into the target list at the drop position.</summary>
    public class ListBoxDragDropBehavior
    {
        /// <summary>Whether items dropped on the list box they came from are reordered within it (off by default); the stand-in always moves them.</summary>
        public bool AllowReorder { get; set; }

        internal void MoveItems(ItemsControl source, ItemsControl target, IList<object> items, int index)
        {
            IList from = source.ItemsSource as IList ?? source.Items;
            IList to = target.ItemsSource as IList ?? target.Items;
            foreach (object item in items)
            {
                int oldIndex = from.IndexOf(item);
                if (oldIndex < 0)
                    continue;
                // Moving down within one list: the removal shifts the drop position up by one.
                if (from == to && oldIndex < index)
                    index--;
                from.RemoveAt(oldIndex);
                to.Insert(Math.Min(index, to.Count), item);
                index++;
            }
        }
    }
}

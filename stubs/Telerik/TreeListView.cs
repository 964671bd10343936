// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// RadTreeListView as a tree: given a TreeListViewTableDefinition, whose ItemsSource binding names
// each item's children, the grid lists its root items and, under each expanded row, that row's
// children, as one flat list. A first column holds each row's expand toggle, indented by depth.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    /// <summary>Where a tree row's children come from: a binding evaluated on the row's item.</summary>
    public class TreeListViewTableDefinition : GridViewTableDefinition
    {
        public Binding ItemsSource { get; set; }
    }

    public partial class RadTreeListView
    {
        private IEnumerable m_Roots;
        private readonly ObservableCollection<object> m_Rows = new ObservableCollection<object>();
        private readonly Dictionary<object, int> m_Depths = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly HashSet<object> m_Expanded = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private bool m_ShowingRows;

        private string ChildrenPath
        {
            get { return ChildTableDefinitions.OfType<TreeListViewTableDefinition>().FirstOrDefault()?.ItemsSource?.Path?.Path; }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (m_ShowingRows || ChildrenPath == null)
            {
                base.OnItemsSourceChanged(oldValue, newValue);
                return;
            }
            // The items given are the roots; the grid itself shows the flat list of rows.
            if (m_Roots is INotifyCollectionChanged oldRoots)
                oldRoots.CollectionChanged -= Roots_CollectionChanged;
            m_Roots = newValue;
            if (m_Roots is INotifyCollectionChanged newRoots)
                newRoots.CollectionChanged += Roots_CollectionChanged;
            if (!Columns.OfType<TreeToggleColumn>().Any())
                Columns.Insert(0, new TreeToggleColumn());
            ShowRoots();
            m_ShowingRows = true;
            try
            {
                ItemsSource = m_Rows;
            }
            finally
            {
                m_ShowingRows = false;
            }
        }

        private void Roots_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowRoots();
        }

        private void ShowRoots()
        {
            m_Rows.Clear();
            m_Depths.Clear();
            if (m_Roots != null)
                foreach (object root in m_Roots.Cast<object>().ToList())
                    InsertRows(root, 0, m_Rows.Count);
        }

        /// <summary>Puts the item at index, with its shown descendants after it; returns the index after them.</summary>
        private int InsertRows(object item, int depth, int index)
        {
            m_Rows.Insert(index++, item);
            m_Depths[item] = depth;
            if (m_Expanded.Contains(item))
                foreach (object child in ChildrenOf(item).Cast<object>().ToList())
                    index = InsertRows(child, depth + 1, index);
            return index;
        }

        internal IEnumerable ChildrenOf(object item)
        {
            foreach (string name in (ChildrenPath ?? "").Split('.'))
            {
                if (item == null)
                    break;
                item = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
            }
            return item as IEnumerable ?? Enumerable.Empty<object>();
        }

        internal int DepthOf(object item)
        {
            return item != null && m_Depths.TryGetValue(item, out int depth) ? depth : 0;
        }

        internal bool IsExpanded(object item)
        {
            return item != null && m_Expanded.Contains(item);
        }

        internal void SetExpanded(object item, bool expand)
        {
            int index = m_Rows.IndexOf(item);
            if (index < 0 || expand == m_Expanded.Contains(item))
                return;
            int depth = DepthOf(item);
            while (index + 1 < m_Rows.Count && DepthOf(m_Rows[index + 1]) > depth)
                m_Rows.RemoveAt(index + 1);
            m_Rows.RemoveAt(index);
            if (expand)
                m_Expanded.Add(item);
            else
                m_Expanded.Remove(item);
            InsertRows(item, depth, index);
        }

        /// <summary>The column of expand toggles.</summary>
        private sealed class TreeToggleColumn : GridViewColumn
        {
            internal override FrameworkElement CreateCellElement()
            {
                return new TreeToggle();
            }
        }

        private sealed class TreeToggle : ToggleButton
        {
            public TreeToggle()
            {
                Focusable = false;
                MinWidth = 18;
                Loaded += (s, e) => Refresh();
                DataContextChanged += (s, e) => Refresh();
            }

            private void Refresh()
            {
                RadTreeListView tree = TreeHelper.FindAncestor<RadTreeListView>(this);
                if (tree == null)
                    return;
                Margin = new Thickness(tree.DepthOf(DataContext) * 16, 0, 0, 0);
                Visibility = tree.ChildrenOf(DataContext).Cast<object>().Any() ? Visibility.Visible : Visibility.Hidden;
                IsChecked = tree.IsExpanded(DataContext);
                Content = IsChecked == true ? "-" : "+";
            }

            protected override void OnClick()
            {
                base.OnClick();
                TreeHelper.FindAncestor<RadTreeListView>(this)?.SetExpanded(DataContext, IsChecked == true);
            }
        }
    }
}

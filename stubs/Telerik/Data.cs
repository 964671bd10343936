// This is a compile-level stand-in for the Telerik UI for WPF controls, which are not served; written from this program's callers.
//
// Filtering of the grids: a column's filter keeps the rows whose value is one of its distinct
// values; the grid applies its columns' filters when notifications are not suspended.
using System;
using System.Collections.Generic;

namespace Telerik.Windows.Data
{
    /// <summary>Holds back change notifications between SuspendNotifications and ResumeNotifications.</summary>
    public interface ISuspendNotifications
    {
        void SuspendNotifications();

        void ResumeNotifications();
    }

    public interface IDistinctValuesFilterDescriptor
    {
        void AddDistinctValue(object value);
    }

    public interface IColumnFilterDescriptor
    {
        IDistinctValuesFilterDescriptor DistinctFilter { get; }
    }

    /// <summary>
    /// A grid's filters. While suspended, a change to any column's filter waits; resuming applies
    /// them all at once.
    /// </summary>
    public class CompositeFilterDescriptorCollection : ISuspendNotifications
    {
        private readonly Action m_Changed;
        private int m_SuspendCount;

        internal CompositeFilterDescriptorCollection(Action changed)
        {
            m_Changed = changed;
        }

        internal bool IsSuspended
        {
            get { return m_SuspendCount > 0; }
        }

        public void SuspendNotifications()
        {
            m_SuspendCount++;
        }

        public void ResumeNotifications()
        {
            if (m_SuspendCount > 0 && --m_SuspendCount == 0)
                m_Changed();
        }
    }

    /// <summary>One column's filter: the values its rows may hold (none kept means no filter).</summary>
    internal sealed class ColumnFilterDescriptor : IColumnFilterDescriptor, IDistinctValuesFilterDescriptor, ISuspendNotifications
    {
        private readonly Action m_Changed;
        private int m_SuspendCount;

        internal ColumnFilterDescriptor(Action changed)
        {
            m_Changed = changed;
        }

        internal List<object> DistinctValues { get; } = new List<object>();

        public IDistinctValuesFilterDescriptor DistinctFilter
        {
            get { return this; }
        }

        public void AddDistinctValue(object value)
        {
            if (!DistinctValues.Contains(value))
            {
                DistinctValues.Add(value);
                Notify();
            }
        }

        public void SuspendNotifications()
        {
            m_SuspendCount++;
        }

        public void ResumeNotifications()
        {
            if (m_SuspendCount > 0 && --m_SuspendCount == 0)
                m_Changed();
        }

        private void Notify()
        {
            if (m_SuspendCount == 0)
                m_Changed();
        }
    }
}

using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace GalbeTec
{
    /// <summary>
    /// This class is the parent of all property change notification classes in the system.  Basically
    /// it allows the background threads to update a bound property on the main WPF thread without
    /// crashing the program due to a cross-thread exception.  It does this by checking if the property
    /// being updated has to be done in the main GUI Thread.  If so it addes and invoke to the dispatcher
    /// with the PropertyChanged event to the main thread.
    /// </summary>
    /// <remarks>
    /// when a class inheret from this class it needs to use onPropertyChanged only and not use the PropertyChanged 
    /// event directly
    /// </remarks>
    abstract class ThreadBindableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the standard property changed event handler.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// When this object is created we need to get the current dispatcher (which should be the dispatcher for the
        /// GUI)
        /// </summary>
        /// <param name="Dispatcher">This is the starting dispatch (we should be in the main WPF thread) and is the
        /// main disptatcher.
        /// </param>
        /// <param name="ManagedThreadId">Not used.</param>
        public ThreadBindableObject(Dispatcher Dispatcher, int ManagedThreadId=0)
        {
            // The null check here lets OnPropertyChanged use the dispatcher without checking it
            // again.
            if (Dispatcher == null)
            {
                throw new ArgumentNullException("Dispatcher", "Dispatcher cannot be set to null");
            }
            // This delegate is built once and reused for every cross-thread notice. BeginInvoke
            // needs a typed Delegate, not a method group.
            m_MainThreadProperyChanged = new DelagateMainThreadProperyChanged(MainThreadProperyChanged);
            m_CurrentDispatcher = Dispatcher;
        }
        /// <summary>
        /// This variable holds the dispatcher.  This variable is readable.  It is initalized
        /// on the contruction of this class.  It is the dispatcher we give the Dispatcher.Invoke
        /// command when we want to call the MainThreadProperyChanged function as its delegate.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get { return m_CurrentDispatcher; }
        }
        private Dispatcher m_CurrentDispatcher; //this is the current dispatcher we are using to invoke threads


        /// <summary>
        /// This function should be called when we want to initialized a PropertyChanged
        /// event.  It is designed so anyone can call it (whether we're the main thread
        /// or in another thread), and it calls the delagate version that may nor may not
        /// be on the main thread to initiate the property chanage if its the system that
        /// is notifying anything that needs to know this variable was changed.
        /// </summary>
        /// <param name="PropertyName">This is the name of the property as definded in the standard
        /// DataBinding declaration.  The programmer writing this function will have to
        /// code this for this to work; ie. to bind to a property SSN that called SetSocialSecurity
        /// whenever its set the programmer would place "SSN" as the property name.</param>
        protected void OnPropertyChanged(string PropertyName)
        {
            // When the caller is already on the dispatcher's thread, the event is raised at once
            // and synchronously, with no trip through the queue.
            if (m_CurrentDispatcher.CheckAccess())
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
            }
            else
            {
                // The caller does not wait here. The event is queued and raised later on the
                // dispatcher thread, in the order it was queued. A binding then reads the property
                // as it is at that time, which may be a newer value than the one that caused this
                // notice.
                m_CurrentDispatcher.BeginInvoke(m_MainThreadProperyChanged, PropertyName);
            }
        }
        /// <summary>
        /// This function will handle the dispatcher call.  It is used by
        /// OnPropertyChange if the call is not in the main GUI thread.
        /// </summary>
        /// <param name="PropertyName">This is the name of the property as definded in the standard
        /// DataBinding declaration.  The programmer writing this function will have to
        /// code this for this to work; ie. to bind to a property SSN that called SetSocialSecurity
        /// whenever its set the programmer would place "SSN" as the property name.
        /// </param>
        private void MainThreadProperyChanged(string PropertyName)
        {
            // The handler list is read when the queued call runs, so handlers subscribed after
            // queuing still receive the event.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        private DelagateMainThreadProperyChanged m_MainThreadProperyChanged;
        /// <summary>
        /// The signature must match MainThreadProperyChanged's single string parameter, or
        /// BeginInvoke fails when it passes PropertyName.
        /// </summary>
        private delegate void DelagateMainThreadProperyChanged(string PropertyName);
    }
}

/*
 * Wraps one CompetitionGroup record for display, exposing it read-only as DBData next to a
 * settable CompTreeItem link, and offers change notification that callers raise through
 * OnPropertyChanged.
 */
using System.ComponentModel;
using LorsaVik.Models;

namespace ICM
{
    public class CompGroupInfo : INotifyPropertyChanged
    {
        private CompetitionGroup _CompetitionGroup;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public CompetitionGroup DBData
        {
            get
            {
                return _CompetitionGroup;
            }
        }

        #region ctor
        /// <summary>
        /// The passed record is stored as is, and DBData later returns that same instance.
        /// </summary>
        public CompGroupInfo(CompetitionGroup CompetitionGroup)
        {
            _CompetitionGroup = CompetitionGroup;
        }
        #endregion // ctor

        public CompTreeItem TreeNode { get; set; }


    }
}

/*
 * Represents one level of a competition as a checkable list entry with an image count. Its checked
 * state lives in the parent competition's SelectedCompLevelIds collection rather than in this
 * object, so every item of the same competition reads and writes that one shared collection. The
 * count is read from the database on first access and cached. Both CompetitionLevel and ParentComp
 * must be set before any property is read, and Dispose clears them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using LorsaVik;
using LorsaVik.Models;

namespace ICM
{
    public class CompLevelItem : IDisposable, INotifyPropertyChanged
    {

        #region Properties
        /// <summary>
        /// Setting true adds the level id only if absent, and setting false removes it only if
        /// present, so this setter never adds duplicates. PropertyChanged fires on every
        /// assignment, even when nothing changed.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return ParentComp.SelectedCompLevelIds.Contains(CompetitionLevel.CompLevelId);
            }
            set
            {
                if (value)
                {
                    if (!ParentComp.SelectedCompLevelIds.Contains(CompetitionLevel.CompLevelId))
                    {
                        ParentComp.SelectedCompLevelIds.Add(CompetitionLevel.CompLevelId);
                    }
                }
                else
                {
                    if (ParentComp.SelectedCompLevelIds.Contains(CompetitionLevel.CompLevelId))
                    {
                        ParentComp.SelectedCompLevelIds.Remove(CompetitionLevel.CompLevelId);
                    }
                }
                OnPropertyChanged("IsChecked");
            }
        }

        public string CompLevelName
        {
            get
            {
                return CompetitionLevel.LevelName;
            }
        }

        /// <summary>
        /// With n0 formatting, 1234 images display as " (1,234 images)" under a culture that uses
        /// comma group separators. The leading space is part of the text.
        /// </summary>
        public string ImageCountDisplay
        {
            get
            {
                return String.Format(" ({0:n0} images)", ImagesInLevelCount);
                           }
                }

        public int ImagesInLevelCount
        {
            get
            {
                if (!_ImagesInLevelCount.HasValue)
                {
                    // The context wrapper is disposed as soon as the count has been taken.
                    using (ICMContextWrapper iWrapper = ICMGlobals.g_cICMDb.CreateICMContextWrapper())
                    {
                        var icm = iWrapper.ICMContext;
                        // Counts the ImagesInCompetitions rows of this competition and level,
                        // leaving out rows with SeqImageNum above 1 and rows with Place 220 or
                        // more. The Select does not remove duplicate ids, so the result is a row
                        // count.
                        _ImagesInLevelCount = icm.ImagesInCompetitions
                                                   .Where(iic => iic.CompetitionId == ParentComp.DBData.CompetitionId
                                                                  && iic.CompLevelId == CompetitionLevel.CompLevelId
                                                                  && iic.SeqImageNum <= 1
                                                                  && iic.Place < 220
                                                           )
                                                    .Select(iic => iic.ImageId)
                                                    .Count();
                    }

                }

                // The cached field always holds a value at this point, so the conversion only
                // unwraps it.
                return Convert.ToInt32(_ImagesInLevelCount);
            }

        }
        #endregion // Properties

        #region Methods #

        #region Constructors #
        #endregion Constructors #


        #region Button click methods #
        #endregion Button click event methods #

        #region Control event handlers

        #region Grid Event methods
        #endregion Grid Event methods

        #region Combo box methods
        #endregion Combo box methods

        #region Text box methods #
        #endregion // Text box methods #

        #region Other event handler methods #
        #endregion Other event handler methods #

        #endregion // Control event handlers #


        #region Other methods #
        #endregion Other methods

        #endregion Methods #


        public CompetitionLevel CompetitionLevel { get; set; }
        public CompetitionInfo ParentComp { get; set; }

        #region Interfaces
        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CompetitionLevel = null;
                    ParentComp = null;
                }
            }
            // disposedValue is set whatever the disposing flag is, so a second Dispose call does
            // nothing. Afterwards IsChecked and the other properties fail, because the references
            // they read are null.
            disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Makes bound views re-read IsChecked from the shared collection and re-read
        /// ImageCountDisplay. The cached count is not cleared, so ImageCountDisplay still shows the
        /// result of the first query.
        /// </summary>
        internal void RefreshProperties()
        {
            OnPropertyChanged("IsChecked");
            OnPropertyChanged("ImageCountDisplay");
        }
        #endregion // INotifyPropertyChanged

        #endregion Interfaces

        #region Variable declarations
        bool disposedValue;
        int? _ImagesInLevelCount = null;
        #endregion // Variable declarations
    }
}

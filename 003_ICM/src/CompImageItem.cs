/*
 * Holds one competition entry's details (author, club, level, place, score, votes, sequence and
 * title) as bindable properties. Almost every setter stores a value only when it differs from the
 * current one and then raises PropertyChanged with the property's name, so bound views refresh
 * once per real change. ImageId, SourceImagePath and CompInfo are plain auto-properties that raise
 * no notification. AwardText derives its displayed value from Place. ToString builds a multi-line
 * text dump of the fields.
 */
using System;
using System.ComponentModel;
using System.Text;
using LorsaVik.Models;

namespace ICM
{
    public class CompImageItem : INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Setters here follow one pattern: compare with the backing field, assign, then notify.
        /// Assigning an equal value changes nothing and raises no event.
        /// </summary>
        public string AuthorImageId
        {
            get { return _AuthorImageId; }
            set
            {
                if (value != _AuthorImageId)
                {
                    _AuthorImageId = value;
                    OnPropertyChanged("AuthorImageId");
                }
            }
        }

        public int AuthorId
        {
            get { return _AuthorId; }
            set
            {
                if (value != _AuthorId)
                {
                    _AuthorId = value;
                    OnPropertyChanged("AuthorId");
                }
            }
        }

        /// <summary>
        /// This is an auto-property, so changing ImageId after binding raises no PropertyChanged
        /// and views showing it do not refresh.
        /// </summary>
        public int ImageId
        {
            get;
            set;
        }

        public int Place
        {
            get
            { return _Place; }
            set
            {
                if (value != _Place)
                {
                    _Place = value;
                    OnPropertyChanged("Place");
                }
            }
        }

        /// <summary>
        /// The guard uses exact floating-point inequality, so values that differ only in the last
        /// bit still notify. NaN never equals itself, so assigning NaN raises the event every time.
        /// </summary>
        public double RealScore
        {
            get
            { return _RealScore; }
            set
            {
                if (value != _RealScore)
                {
                    _RealScore = value;
                    OnPropertyChanged("RealScore");
                }
            }
        }

        public int VoteCount
        {
            get { return _VoteCount; }
            set
            {
                if (value != _VoteCount)
                {
                    _VoteCount = value;
                    OnPropertyChanged("VoteCount");
                }
            }
        }

        public float VoteValue
        {
            get { return _VoteValue; }
            set
            {
                if (value != _VoteValue)
                {
                    _VoteValue = value;
                    OnPropertyChanged("VoteValue");
                }
            }
        }

        public int OrigClubId
        {
            get { return _OrigClubId; }
            set
            {
                if (value != _OrigClubId)
                {
                    _OrigClubId = value;
                    OnPropertyChanged("OrigClubId");
                }
            }
        }

        public int SeqId
        {
            get { return _SeqId; }
            set
            {
                if (value != _SeqId)
                {
                    _SeqId = value;
                    OnPropertyChanged("SeqId");
                }
            }
        }

        public int SeqImageNum
        {
            get { return _SeqImageNum; }
            set
            {
                if (value != _SeqImageNum)
                {
                    _SeqImageNum = value;
                    OnPropertyChanged("SeqImageNum");
                }
            }
        }

        public int Sequence
        {
            get { return _Sequence; }
            set
            {
                if (value != _Sequence)
                {
                    _Sequence = value;
                    OnPropertyChanged("Sequence");
                }
            }
        }

        public Guid FileId
        {
            get { return _FileId; }
            set
            {
                if (value != _FileId)
                {
                    _FileId = value;
                    OnPropertyChanged("FileId");
                }
            }
        }

        /// <summary>
        /// Unlike most string fields, the backing field starts as null rather than an empty string,
        /// so the getter returns null until it is set.
        /// </summary>
        public string ClubShortName
        {
            get { return _ClubShortName; }
            set
            {
                if (value != _ClubShortName)
                {
                    _ClubShortName = value;
                    OnPropertyChanged("ClubShortName");
                }
            }
        }
        #endregion // Properties

        public string Title
        {
            get { return _Title; }
            set
            {
                if (value != _Title)
                {
                    _Title = value;
                    OnPropertyChanged("Title");
                }
            }
        }
        /// <summary>
        /// ToString prints TitleOverride on its own line only when it is neither null nor empty.
        /// The class itself never substitutes it for Title.
        /// </summary>
        public string TitleOverride
        {
            get
            { return _TitleOverride; }
            set
            {
                if (value != _TitleOverride)
                {
                    _TitleOverride = value;
                    OnPropertyChanged("TitleOverride");
                }
            }
        }
        public Guid CompLevelId
        {
            get { return _CompLevelId; }
            set
            {
                if (value != _CompLevelId)
                {
                    _CompLevelId = value;
                    OnPropertyChanged("CompLevelId");
                }
            }
        }
        /// <summary>
        /// The guard compares against the LevelName getter, which returns _LevelName, so it behaves
        /// like the other setters.
        /// </summary>
        public string LevelName
        {
            get { return _LevelName; }
            set
            {
                if (value != LevelName)
                {
                    _LevelName = value;
                    OnPropertyChanged("LevelName");
                }
            }
        }
        public short LevelSequence
        {
            get { return _LevelSequence; }
            set
            {
                if (value != _LevelSequence)
                {
                    _LevelSequence = value;
                    OnPropertyChanged("LevelSequence");
                }
            }
        }
        /// <summary>
        /// This auto-property raises no notification, like ImageId.
        /// </summary>
        public string SourceImagePath
        {
            get;
            set;
        }
        public string AuthorName
        {
            get { return _AuthorName; }
            set
            {
                if (value != _AuthorName)
                {
                    _AuthorName = value;
                    OnPropertyChanged("AuthorName");
                }
            }
        }
        /// <summary>
        /// A Place of 220 or more overrides whatever text was stored, and the getter returns
        /// Disqualified. For example, Place 220 gives Disqualified, while Place 3 gives the stored
        /// _AwardText. The setter still stores and notifies as usual. Changing Place raises only a
        /// Place notification and not an AwardText one, so a bound view may keep showing the old
        /// text.
        /// </summary>
        public string AwardText
        {
            get
            {
                if (Place >= 220) // Un-scored
                { return "Disqualified"; }
                return _AwardText;
            }
            set
            {
                if (value != _AwardText)
                {
                    _AwardText = value;
                    OnPropertyChanged("AwardText");
                }
            }
        }

        public string Message
        {
            get { return _Message; }
            set
            {
                if (value != _Message)
                {
                    _Message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        public bool IsWildlife
        {
            get { return _IsWildlife; }
            set
            {
                if (value != _IsWildlife)
                {
                    _IsWildlife = value;
                    OnPropertyChanged("IsWildlife");
                }
            }
        }

        public bool ThumbExists
        {
            get { return _ThumbExists; }
            set
            {
                if (value != _ThumbExists)
                {
                    _ThumbExists = value;
                    OnPropertyChanged("ThumbExists");
                }
            }
        }

        /// <summary>
        /// Links the entry to its competition, and ToString reads CompInfo.DBData.CompetitionId and
        /// CompInfo.DisplayName when this is non-null. Changing it raises no notification.
        /// </summary>
        public CompetitionInfo CompInfo
        {
            get;
            set;
        }

        #region Methods
        /// <summary>
        /// OnPropertyChanged is public, so outside code can also raise notifications for any
        /// property name, for example AwardText after Place changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name and does nothing when no handler is attached.
        /// The names passed in must match the property names exactly for bindings to pick them up.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Builds the dump as five fixed lines of fields, plus one optional line each for
        /// TitleOverride and CompInfo. The 4096-character capacity is only an initial buffer size,
        /// and the builder grows if needed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.AppendFormat("CompImageItem ImageId={0}", ImageId);
            sb.AppendFormat(", AuthorId={0}", AuthorId);
            sb.AppendFormat(", AuthorName={0}", AuthorName);
            sb.AppendFormat(", FileId={0}", FileId);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    AuthorImageId={0}", AuthorImageId);
            // This reads through the AwardText getter, so an entry with Place 220 or more prints
            // Disqualified rather than its stored text.
            sb.AppendFormat(", AwardText={0}", AwardText);
            sb.AppendFormat(", ClubShortName={0}", ClubShortName);
            sb.AppendFormat(", OrigClubId={0}", OrigClubId);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    LevelName={0}", LevelName);
            sb.AppendFormat(", LevelSequence={0}", LevelSequence);
            sb.AppendFormat(", Place={0}", Place);
            sb.AppendFormat(", RealScore={0}", RealScore);
            sb.AppendFormat(", Sequence={0}", Sequence);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    SeqId={0}", SeqId);
            sb.AppendFormat(", SeqImageNum={0}", SeqImageNum);
            sb.AppendFormat(", SourceImagePath={0}", SourceImagePath);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("    Title={0}", Title);
            if (!string.IsNullOrEmpty(TitleOverride))
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("    TitleOverride={0}", TitleOverride);
            }
            // The guard lets entries without a competition still print. The extra line shows the
            // competition id and display name.
            if (CompInfo != null)
            {
                sb.Append(Environment.NewLine);
                sb.AppendFormat("    CompInfo CompetitionId={0}", CompInfo.DBData.CompetitionId);
                sb.AppendFormat(", DisplayName={0}", CompInfo.DisplayName);
            }
            return sb.ToString();
        }
        #endregion // Methods

        #region Class var definitions
        /// <summary>
        /// Most string backing fields start as empty strings, so their getters return empty rather
        /// than null before the first assignment. The numeric, bool and Guid fields start at their
        /// defaults of 0, false and Guid.Empty.
        /// </summary>
        private string _AuthorImageId = "";
        private int _AuthorId;

        private string _Title = "";
        private string _TitleOverride = "";

        private string _LevelName = "";

        private string _AuthorName = "";

        private int _Place;
        private double _RealScore;
        private int _VoteCount;
        private float _VoteValue;

        private int _OrigClubId;
        private string _AwardText = "";

        private int _SeqId;
        private int _SeqImageNum;

        private int _Sequence;

        private Guid _FileId;

        private string _ClubShortName;

        private Guid _CompLevelId;


        private short _LevelSequence;
        private string _Message = "";
        private bool _IsWildlife;
        private bool _ThumbExists;

        #endregion // Class var definitions
    }
}

/*
 * Private nested data holders for SyncWithServer: one describes a file to transfer, one a
 * competition to process, one a thumbnail, and a response pairs a thumbnail list with competition
 * ids. Each has only auto-properties, with no validation or set defaults, so values stay at their
 * type defaults until assigned.
 */
using System;
using System.Collections.Generic;

namespace ICM
{
    internal partial class SyncWithServer : IDisposable
    {
        private partial class FileToTransfer
        {
            public string Title
            {
                get;
                set;
            }

            public Guid FileId
            {
                get;
                set;
            }

            public DateTime FileDate
            {
                get;
                set;
            }

            /// <summary>
            /// Kept separate from FileDate; if never set it stays DateTime.MinValue, as does every
            /// DateTime property here.
            /// </summary>
            public DateTime LocalFileModDate
            {
                get;
                set;
            }

            public int ImageSizeK
            {
                get;
                set;
            }
        }

        private class CompToProcess
        {
            public Guid CompetitionId
            {
                get;
                set;
            }

            /// <summary>
            /// A plain int with no range check, so nothing in this class limits which option values
            /// it can hold.
            /// </summary>
            public int LocalImagesOption // local DB OPTION
            {
                get;
                set;
            }

            public DateTime CompDate
            {
                get;
                set;
            }

            public DateTime CloseDate
            {
                get;
                set;
            }

            public string CompetitionTitle
            {
                get;
                set;
            }
        }

        private class ThumbInfo
        {
            public int ImageId
            {
                get;
                set;
            }

            public DateTime ThumbFileDate
            {
                get;
                set;
            }

            public DateTime LocalModDate
            {
                get;
                set;
            }

            public int ThumbSizeK
            {
                get;
                set;
            }
        }

        private class ThumbsResponse
        {
            /// <summary>
            /// Both lists start as null, so callers must assign or null-check them before
            /// enumerating or adding.
            /// </summary>
            public List<SyncWithServer.ThumbInfo> ThumbsToDownload
            {
                get;
                set;
            }

            public List<Guid> CompIdsToProcessForImages
            {
                get;
                set;
            }
        }
    }
}

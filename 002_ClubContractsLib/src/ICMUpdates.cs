/*
 * Carries one batch of data changes as a serializable data contract: a Flags word of refresh and
 * checkpoint bits plus, for each kind of record, a list of changed entities and a list of keys of
 * deleted ones. Deletes use the key shape of their record, either a plain int or Guid or one of
 * the nested CompoundKey classes when a record is identified by two or three values.
 * NumUpdatesPresent, ToString and TraceCounts treat a null list the same as an empty one. ToString
 * renders every entry for diagnostics. TraceCounts logs only per-list counts, and does nothing
 * unless the log reports itself active. The static helpers ListForSQLIn and SelectionList turn key
 * lists into text fragments for SQL criteria, quoting Guid values and leaving numbers bare.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LandaRia;
using System.Runtime.Serialization;
using VPEnumsLib;
using LorsaVik;
using LorsaVik.Models;

namespace ClubContractsLib
{
    /// <summary>
    /// Serialized under data contract rules: only members marked DataMember are written, in
    /// ascending Order. The computed NumUpdatesPresent property and the methods are not part of
    /// what is sent.
    /// </summary>
    [DataContract]
    public class ICMUpdates
    {
        /// <summary>
        /// A [Flags] enum, so values combine with bitwise OR and are tested with &amp; or HasFlag,
        /// and each named member below is one distinct bit. For example RefreshAwards |
        /// RefreshImages is 2 + 4096 = 4098, and Flags.ToString() renders that as "RefreshAwards,
        /// RefreshImages".
        /// </summary>
        [Flags]
        public enum ICMUpdates_Flags
        {
            /// <summary>
            /// Zero sets no bit; it is also what Flags holds on any instance where it was never
            /// assigned, because an enum field defaults to 0.
            /// </summary>
            None                                    = 0,
            /// <summary>
            /// Bit 0 is the only member here not named Refresh; it shares the word with the refresh
            /// bits and can be set alongside any of them.
            /// </summary>
            ServerCheckpointWasTooOld               = 1,
            RefreshAwards                           = 1 << 1,
            RefreshAwardSets                        = 1 << 2,
            RefreshAwardsGranted                    = 1 << 3,
            RefreshCompAwardSets                    = 1 << 4,
            RefreshCompetitionGroups                = 1 << 5,
            RefreshCompetitionJudges                = 1 << 6,
            RefreshCompetitions                     = 1 << 7,
            RefreshCompTypeAwardSets                = 1 << 8,
            RefreshImageFiles                       = 1 << 9,
            RefreshImageJudgings                    = 1 << 10,
            RefreshImageReviews                     = 1 << 11,
            RefreshImages                           = 1 << 12,
            RefreshImageSeqs                        = 1 << 13,
            RefreshImagesInCompetition              = 1 << 14,
            RefreshReviewStdCmts2                   = 1 << 15,
            RefreshShowStyles                       = 1 << 16,
            RefreshUserCompetitionLevels            = 1 << 17,
            RefreshUsers                            = 1 << 18,
            RefreshUsersInClubs                     = 1 << 19,
            RefreshExportDefns                      = 1 << 20,
            RefreshClubs                            = 1 << 21,
            RefreshClubsInRegion                    = 1 << 22,
            RefreshCompetitionTypes                 = 1 << 23,
            RefreshCompetitionLevels                = 1 << 24,
            /// <summary>
            /// The highest bit used is 1 &lt;&lt; 25 (33,554,432). Bits up to 1 &lt;&lt; 30 stay
            /// positive in the int base type, while 1 &lt;&lt; 31 would be the sign bit.
            /// </summary>
            RefreshCompClubs                        = 1 << 25,
        }

        /// <summary>
        /// Key of two Guids, used by CompAwardSetDeletes and CompTypeAwardSetDeletes. In both lists
        /// ToString prints Guid2 as AwardSetId, and prints Guid1 as CompetitionId or CompTypeId
        /// depending on the list.
        /// </summary>
        [DataContract]
        public class CompoundKey
        {
            [DataMember(Order = 1)]
            public Guid         Guid1 { get; set; }
            [DataMember(Order = 2)]
            public Guid         Guid2 { get; set; }

            /// <summary>
            /// Static and recomputed on each read, so callers use CompoundKey.KeySize without an
            /// instance; it evaluates to 64.
            /// </summary>
            static public  int  KeySize => (16 * 4);
        }

        /// <summary>
        /// Guid plus int key, used by ImageInCompetitionDeletes. SelectionList turns a list of
        /// these into SQL match criteria, comparing GuidKey quoted and IntKey bare.
        /// </summary>
        [DataContract]
        public class CompoundKey2
        {
            [DataMember(Order = 1)]
            public Guid         GuidKey { get; set; }
            [DataMember(Order = 2)]
            public int          IntKey { get; set; }

            /// <summary>
            /// Evaluates to 32 + 8 = 40.
            /// </summary>
            static public int  KeySize => (16 * 2) + (4 * 2);
        }
        /// <summary>
        /// Key made of an int and a short, serialized in that order.
        /// </summary>
        [DataContract]
        public class CompoundKey3
        {
            [DataMember(Order = 1)]
            public int          IntKey { get; set; }
            [DataMember(Order = 2)]
            public short        ShortKey { get; set; }

            /// <summary>
            /// Evaluates to 8 + 4 = 12.
            /// </summary>
            static public int KeySize => (4 * 2) + (2 * 2);
        }

        /// <summary>
        /// Key made of an int followed by a string.
        /// </summary>
        [DataContract]
        public class CompoundKey4
        {
            [DataMember(Order = 1)]
            public int          IntKey { get; set; }
            [DataMember(Order = 2)]
            public string       StringKey { get; set; }

            /// <summary>
            /// A fixed 64, where the other KeySize values are sums of terms; it does not change
            /// with the length of StringKey.
            /// </summary>
            static public int KeySize => 64;
        }

        /// <summary>
        /// Two ints and a Guid, used by UserCompetitionLevelDeletes. ToString prints IntKey1 as
        /// UserId, IntKey2 as ClubId and GuidKey as CompTypeId.
        /// </summary>
        [DataContract]
        public class CompoundKey5
        {
            [DataMember(Order = 1)]
            public int          IntKey1 { get; set; }
            [DataMember(Order = 2)]
            public int          IntKey2 { get; set; }
            [DataMember(Order = 3)]
            public Guid         GuidKey { get; set; }   // CompTypeId

            /// <summary>
            /// Evaluates to 16 + 32 = 48.
            /// </summary>
            static public int KeySize => (4 * 4) + (16 * 2);
        }

        /// <summary>
        /// Pair of ints used by both ClubsInRegionDeletes and UserInClubDeletes. For
        /// UserInClubDeletes, ToString prints IntKey1 as ClubId and IntKey2 as UserId.
        /// </summary>
        [DataContract]
        public class CompoundKey6
        {
            [DataMember(Order = 1)]
            public int          IntKey1 { get; set; }   // ClubId
            [DataMember(Order = 2)]
            public int          IntKey2 { get; set; }   // UserId

            /// <summary>
            /// Evaluates to 16.
            /// </summary>
            static public int KeySize => (4 * 4);
        }

        /// <summary>
        /// Int, Guid and a second int, used by CompClubDeletes. ToString prints IntKey as ClubId
        /// and GuidKey as CompetitionId, and leaves IntKey2 out of the text.
        /// </summary>
        [DataContract]
        public class CompoundKey7
        {
            [DataMember(Order = 1)]
            public int          IntKey { get; set; }     // ClubId
            [DataMember(Order = 2)]
            public Guid         GuidKey { get; set; }    // CompetitionId
            [DataMember(Order = 3)]
            public int          IntKey2 { get; set; }

            /// <summary>
            /// Evaluates to 16 + 32 = 48, the same as CompoundKey5.
            /// </summary>
            static public int KeySize => (4 * 4) + (16 * 2);
        }

        /// <summary>
        /// Bits from ICMUpdates_Flags, independent of the lists. A message may carry flags while
        /// every list is null, and NumUpdatesPresent does not count flags.
        /// </summary>
        [DataMember(Order = 1)]
        public ICMUpdates_Flags Flags { get; set; }

        /// <summary>
        /// From here each record kind has an Updates list of whole entities and a Deletes list of
        /// keys. Order values fix the sequence in which the serializer writes and expects members,
        /// so renumbering an existing member breaks agreement with the other end.
        /// </summary>
        [DataMember(Order = 2)]
        public List<Club>?                    ClubUpdates { get; set; }
        /// <summary>
        /// Deleted clubs are identified by an int id alone, which ToString prints as ClubId.
        /// ListForSQLIn renders such a list unquoted, e.g. 4,9.
        /// </summary>
        [DataMember(Order = 3)]
        public List<int>?                     ClubDeletes { get; set; }

        [DataMember(Order = 4)]
        public List<ClubsInRegion>?           ClubsInRegionUpdates { get; set; }
        /// <summary>
        /// Deletes for this kind are keyed by a CompoundKey6 pair of ints rather than by a single
        /// id.
        /// </summary>
        [DataMember(Order = 5)]
        public List<CompoundKey6>?            ClubsInRegionDeletes { get; set; }

        [DataMember(Order = 6)]
        public List<Award>?                   AwardUpdates { get; set; }
        /// <summary>
        /// Guid keys. Passed to ListForSQLIn, each comes out wrapped in single quotes.
        /// </summary>
        [DataMember(Order = 7)]
        public List<Guid>?                    AwardDeletes { get; set; }

        [DataMember(Order = 8)]
        public List<AwardSet>?                AwardSetUpdates { get; set; }
        [DataMember(Order = 9)]
        public List<Guid>?                    AwardSetDeletes { get; set; }

        [DataMember(Order = 10)]
        public List<AwardsGranted>?           AwardGrantedUpdates { get; set; }
        [DataMember(Order = 11)]
        public List<Guid>?                    AwardGrantedDeletes { get; set; }

        [DataMember(Order = 12)]
        public List<CompAwardSet>?            CompAwardSetUpdates { get; set; }
        /// <summary>
        /// Keyed by CompoundKey; ToString reads Guid1 as CompetitionId and Guid2 as AwardSetId.
        /// </summary>
        [DataMember(Order = 13)]
        public List<CompoundKey>?            CompAwardSetDeletes { get; set; }

        [DataMember(Order = 14)]
        public List<CompetitionGroup>?        CompetitionGroupUpdates { get; set; }
        [DataMember(Order = 15)]
        public List<Guid>?                    CompetitionGroupDeletes { get; set; }

        [DataMember(Order = 16)]
        public List<CompetitionJudge>?        CompetitionJudgeUpdates { get; set; }
        [DataMember(Order = 17)]
        public List<Guid>?                    CompetitionJudgeDeletes { get; set; }

        [DataMember(Order = 18)]
        public List<CompetitionLevel>?        CompetitionLevelUpdates { get; set; }
        [DataMember(Order = 19)]
        public List<Guid>?                    CompetitionLevelDeletes { get; set; }

        [DataMember(Order = 20)]
        public List<Competition>?             CompetitionUpdates { get; set; }
        [DataMember(Order = 21)]
        public List<Guid>?                    CompetitionDeletes { get; set; }

        [DataMember(Order = 22)]
        public List<CompetitionType>?            CompetitionTypeUpdates { get; set; }
        [DataMember(Order = 23)]
        public List<Guid>?                    CompetitionTypeDeletes { get; set; }

        [DataMember(Order = 24)]
        public List<CompTypeAwardSet>?        CompTypeAwardSetUpdates { get; set; }
        /// <summary>
        /// Same CompoundKey type as CompAwardSetDeletes, but here ToString reads Guid1 as
        /// CompTypeId.
        /// </summary>
        [DataMember(Order = 25)]
        public List<CompoundKey>?             CompTypeAwardSetDeletes { get; set; }

        [DataMember(Order = 26)]
        public List<int>?                     OBSOLETE_CompTypePlaceUpdates { get; set; }
        [DataMember(Order = 27)]
        public List<CompoundKey2>?            OBSOLETE_CompTypePlaceDeletes { get; set; }

        [DataMember(Order = 28)]
        public List<ImageFile>?               ImageFileUpdates { get; set; }
        [DataMember(Order = 29)]
        public List<Guid>?                    ImageFileDeletes { get; set; }
        [DataMember(Order = 30)]
        public List<ImageJudging>?            ImageJudgingUpdates { get; set; }
        [DataMember(Order = 31)]
        public List<Guid>?                    ImageJudgingDeletes { get; set; }
        [DataMember(Order = 32)]
        public List<ImageReview>?             ImageReviewUpdates { get; set; }
        [DataMember(Order = 33)]
        public List<Guid>?                    ImageReviewDeletes { get; set; }
        [DataMember(Order = 34)]
        public List<Image>?                   ImageUpdates { get; set; }
        /// <summary>
        /// Images are deleted by int id, while ImageFile, ImageJudging, ImageReview and ImageSeq
        /// deletes use Guid keys.
        /// </summary>
        [DataMember(Order = 35)]
        public List<int>?                     ImageDeletes { get; set; }
        [DataMember(Order = 36)]
        public List<ImageSeq>?                ImageSeqUpdates { get; set; }
        [DataMember(Order = 37)]
        public List<Guid>?                    ImageSeqDeletes { get; set; }
        [DataMember(Order = 38)]
        public List<ImagesInCompetition>?       ImageInCompetitionUpdates { get; set; }
        /// <summary>
        /// Pairs of CompoundKey2, which is the list type SelectionList accepts; it produces one
        /// (guid and int) term per pair.
        /// </summary>
        [DataMember(Order = 39)]
        public List<CompoundKey2>?            ImageInCompetitionDeletes { get; set; }
        /// <summary>
        /// Order jumps from 39 to 42. The values only need to ascend, and a new member should take
        /// an Order value not already used here.
        /// </summary>
        [DataMember(Order = 42)]
        public List<ShowStyle>?               ShowStyleUpdates { get; set; }
        [DataMember(Order = 43)]
        public List<Guid>?                    ShowStyleDeletes { get; set; }
        [DataMember(Order = 44)]
        public List<UserCompetitionLevel>?    UserCompetitionLevelUpdates { get; set; }
        /// <summary>
        /// CompoundKey5 triples; ToString prints all three fields of each entry.
        /// </summary>
        [DataMember(Order = 45)]
        public List<CompoundKey5>?            UserCompetitionLevelDeletes { get; set; }
        [DataMember(Order = 46)]
        public List<User>?                    UserUpdates { get; set; }
        [DataMember(Order = 47)]
        public List<int>?                     UserDeletes { get; set; }
        [DataMember(Order = 48)]
        public List<UsersInClub>?             UserInClubUpdates { get; set; }
        /// <summary>
        /// CompoundKey6 pairs, which ToString prints as ClubId followed by UserId.
        /// </summary>
        [DataMember(Order = 49)]
        public List<CompoundKey6>?            UserInClubDeletes { get; set; }

        /// <summary>
        /// Plain counters that ToString writes into its header with thousands separators. Nothing
        /// in this class sets or compares them, and NumUpdatesPresent is worked out from the lists,
        /// not from these.
        /// </summary>
        [DataMember(Order = 50)]
        public int                          TotalUpdateCount { get; set; }
        [DataMember(Order = 51)]
        public int                          UpdatesSentCount { get; set; }

        [DataMember(Order = 52)]
        public List<ExportDefn>?            ExportDefnUpdates { get; set; }
        [DataMember(Order = 53)]
        public List<Guid>?                  ExportDefnDeletes { get; set; }

        [DataMember(Order = 54)]
        public List<ReviewStdCmts2>?        ReviewStdCmt2Updates { get; set; }
        [DataMember(Order = 55)]
        public List<Guid>?                  ReviewStdCmt2Deletes { get; set; }

        [DataMember(Order = 56)]
        public List<CompClub>?             CompClubUpdates { get; set; }
        /// <summary>
        /// CompoundKey7 entries; ToString shows only IntKey and GuidKey of each.
        /// </summary>
        [DataMember(Order = 57)]
        public List<CompoundKey7>?            CompClubDeletes { get; set; }

        ///=====================================================================
        public int NumUpdatesPresent
        {
            // Computed on every read and never serialized. It adds the Count of every update and
            // delete list that is not null, so null and empty lists both add 0. For example 3
            // ClubUpdates and 2 ImageDeletes, with all other lists null, give 5.
            get
            {
                int NumUpdates = 0;

                NumUpdates = 0;
                if (AwardDeletes != null)
                    NumUpdates += AwardDeletes.Count;
                if (AwardGrantedDeletes != null)
                    NumUpdates += AwardGrantedDeletes.Count;
                if (AwardGrantedUpdates != null)
                    NumUpdates += AwardGrantedUpdates.Count;
                if (AwardSetDeletes != null)
                    NumUpdates += AwardSetDeletes.Count;
                if (AwardSetUpdates != null)
                    NumUpdates += AwardSetUpdates.Count;
                if (AwardUpdates != null)
                    NumUpdates += AwardUpdates.Count;
                if (ClubDeletes != null)
                    NumUpdates += ClubDeletes.Count;
                if (ClubsInRegionDeletes != null)
                    NumUpdates += ClubsInRegionDeletes.Count;
                if (ClubsInRegionUpdates != null)
                    NumUpdates += ClubsInRegionUpdates.Count;
                if (ClubUpdates != null)
                    NumUpdates += ClubUpdates.Count;
                if (CompClubUpdates != null)
                    NumUpdates += CompClubUpdates.Count;
                if (CompClubDeletes != null)
                    NumUpdates += CompClubDeletes.Count;
                if (CompAwardSetDeletes != null)
                    NumUpdates += CompAwardSetDeletes.Count;
                if (CompAwardSetUpdates != null)
                    NumUpdates += CompAwardSetUpdates.Count;
                if (CompetitionDeletes != null)
                    NumUpdates += CompetitionDeletes.Count;
                if (CompetitionGroupDeletes != null)
                    NumUpdates += CompetitionGroupDeletes.Count;
                if (CompetitionGroupUpdates != null)
                    NumUpdates += CompetitionGroupUpdates.Count;
                if (CompetitionJudgeDeletes != null)
                    NumUpdates += CompetitionJudgeDeletes.Count;
                if (CompetitionJudgeUpdates != null)
                    NumUpdates += CompetitionJudgeUpdates.Count;
                if (CompetitionLevelDeletes != null)
                    NumUpdates += CompetitionLevelDeletes.Count;
                if (CompetitionLevelUpdates != null)
                    NumUpdates += CompetitionLevelUpdates.Count;
                if (CompetitionTypeDeletes != null)
                    NumUpdates += CompetitionTypeDeletes.Count;
                if (CompetitionTypeUpdates != null)
                    NumUpdates += CompetitionTypeUpdates.Count;
                if (CompetitionUpdates != null)
                    NumUpdates += CompetitionUpdates.Count;
                if (CompTypeAwardSetDeletes != null)
                    NumUpdates += CompTypeAwardSetDeletes.Count;
                if (CompTypeAwardSetUpdates != null)
                    NumUpdates += CompTypeAwardSetUpdates.Count;
                if (ImageDeletes != null)
                    NumUpdates += ImageDeletes.Count;
                if (ImageFileDeletes != null)
                    NumUpdates += ImageFileDeletes.Count;
                if (ImageFileUpdates != null)
                    NumUpdates += ImageFileUpdates.Count;
                if (ImageInCompetitionDeletes != null)
                    NumUpdates += ImageInCompetitionDeletes.Count;
                if (ImageInCompetitionUpdates != null)
                    NumUpdates += ImageInCompetitionUpdates.Count;
                if (ImageJudgingDeletes != null)
                    NumUpdates += ImageJudgingDeletes.Count;
                if (ImageJudgingUpdates != null)
                    NumUpdates += ImageJudgingUpdates.Count;
                if (ImageReviewDeletes != null)
                    NumUpdates += ImageReviewDeletes.Count;
                if (ImageReviewUpdates != null)
                    NumUpdates += ImageReviewUpdates.Count;
                if (ImageSeqDeletes != null)
                    NumUpdates += ImageSeqDeletes.Count;
                if (ImageSeqUpdates != null)
                    NumUpdates += ImageSeqUpdates.Count;
                if (ImageUpdates != null)
                    NumUpdates += ImageUpdates.Count;
                if (ShowStyleDeletes != null)
                    NumUpdates += ShowStyleDeletes.Count;
                if (ShowStyleUpdates != null)
                    NumUpdates += ShowStyleUpdates.Count;
                if (UserCompetitionLevelDeletes != null)
                    NumUpdates += UserCompetitionLevelDeletes.Count;
                if (UserCompetitionLevelUpdates != null)
                    NumUpdates += UserCompetitionLevelUpdates.Count;
                if (UserDeletes != null)
                    NumUpdates += UserDeletes.Count;
                if (UserInClubDeletes != null)
                    NumUpdates += UserInClubDeletes.Count;
                if (UserInClubUpdates != null)
                    NumUpdates += UserInClubUpdates.Count;
                if (UserUpdates != null)
                    NumUpdates += UserUpdates.Count;
                if (ExportDefnUpdates != null)
                    NumUpdates += ExportDefnUpdates.Count;
                if (ExportDefnDeletes != null)
                    NumUpdates += ExportDefnDeletes.Count;
                if (ReviewStdCmt2Updates != null)
                    NumUpdates += ReviewStdCmt2Updates.Count;
                if (ReviewStdCmt2Deletes != null)
                    NumUpdates += ReviewStdCmt2Deletes.Count;

                // A new update or delete list must also get a check above, or its entries are left
                // out of this total.
                return NumUpdates;
            }
        }

        ///=====================================================================
        public override string ToString()
        {
            // Builds one multi-line diagnostic string. The 16 KB starting capacity only avoids
            // early regrowth; the builder still grows past it for large batches.
            StringBuilder SB = new StringBuilder(16 * 1024);
            // The header line comes first. {0:n0} and {1:n0} format the counters with the current
            // culture's group separator, e.g. 12345 as 12,345 in English cultures.
            // Flags.ToString() lists the names of the set bits separated by commas, or gives None.
            SB.AppendFormat("ICMUpdates UpdatesSentCount={0:n0}, TotalUpdateCount={1:n0}, Flags={2}",
                UpdatesSentCount, TotalUpdateCount, Flags.ToString());

            // Each non-null list adds one line per entry, each preceded by a newline, so the text
            // never ends in a blank line. Update lists use the entity's own ToString and delete
            // lists print their key fields. Lists come in a fixed order, with updates before
            // deletes of the same kind.
            if (ClubUpdates != null)
            {
                foreach (var item in ClubUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ClubDeletes != null)
            {
                foreach (var item in ClubDeletes)
                {
                    SB.Append(Environment.NewLine);
                    // The interpolated string becomes AppendFormat's format string and is parsed
                    // again for {} items. That works because an int or a default-format Guid
                    // contains no braces; a value containing braces would make AppendFormat throw
                    // FormatException.
                    SB.AppendFormat($"Club Delete ClubId={item}");
                }
            }

            if (ClubsInRegionUpdates != null)
            {
                foreach (var item in ClubsInRegionUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ClubsInRegionDeletes != null)
            {
                foreach (var item in ClubsInRegionDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ClubsInRegion Delete ClubId={item.IntKey2}");
                }
            }

            if (CompClubUpdates != null)
            {
                foreach (var item in CompClubUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompClubDeletes != null)
            {
                foreach (var item in CompClubDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompClub Delete ClubId={item.IntKey}, CompetitionId={item.GuidKey}");
                }
            }

            if (AwardUpdates != null)
            {
                foreach (var item in AwardUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (AwardDeletes != null)
            {
                foreach (var item in AwardDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"Award Delete AwardId={item}");
                }
            }

            if (AwardSetUpdates != null)
            {
                foreach (var item in AwardSetUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (AwardSetDeletes != null)
            {
                foreach (var item in AwardSetDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"AwardSet Delete AwardSetId={item}");
                }
            }

            if (AwardGrantedUpdates != null)
            {
                foreach (var item in AwardGrantedUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (AwardGrantedDeletes != null)
            {
                foreach (var item in AwardGrantedDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"AwardGranted Delete AwardGrantedId={item}");
                }
            }

            if (CompAwardSetUpdates != null)
            {
                foreach (var item in CompAwardSetUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompAwardSetDeletes != null)
            {
                foreach (var item in CompAwardSetDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompAwardSet Delete CompetitionId={item.Guid1}, AwardSetId={item.Guid2}");
                }
            }

            if (CompetitionGroupUpdates != null)
            {
                foreach (var item in CompetitionGroupUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompetitionGroupDeletes != null)
            {
                foreach (var item in CompetitionGroupDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompetitionGroup Delete CompGroupId={item}");
                }
            }

            if (CompetitionJudgeUpdates != null)
            {
                foreach (var item in CompetitionJudgeUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompetitionJudgeDeletes != null)
            {
                foreach (var item in CompetitionJudgeDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompetitionJudge Delete CompJudgeId={item}");
                }
            }

            if (CompetitionLevelUpdates != null)
            {
                foreach (var item in CompetitionLevelUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompetitionLevelDeletes != null)
            {
                foreach (var item in CompetitionLevelDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompetitionLevel Delete CompLevelId={item}");
                }
            }

            if (CompetitionUpdates != null)
            {
                foreach (var item in CompetitionUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompetitionDeletes != null)
            {
                foreach (var item in CompetitionDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"Competition Delete CompetitionId={item}");
                }
            }

            if (CompetitionTypeUpdates != null)
            {
                foreach (var item in CompetitionTypeUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompetitionTypeDeletes != null)
            {
                foreach (var item in CompetitionTypeDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompetitionType Delete CompTypeId={item}");
                }
            }

            if (CompTypeAwardSetUpdates != null)
            {
                foreach (var item in CompTypeAwardSetUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (CompTypeAwardSetDeletes != null)
            {
                foreach (var item in CompTypeAwardSetDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"CompTypeAwardSet Delete CompTypeId={item.Guid1}, AwardSetId={item.Guid2}");
                }
            }

            if (ExportDefnUpdates != null)
            {
                foreach (var item in ExportDefnUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ExportDefnDeletes != null)
            {
                foreach (var item in ExportDefnDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ExportDefn Delete ExportDefnId={item}");
                }
            }

            if (ImageFileUpdates != null)
            {
                foreach (var item in ImageFileUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageFileDeletes != null)
            {
                foreach (var item in ImageFileDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ImageFile Delete FileId={item}");
                }
            }

            if (ImageJudgingUpdates != null)
            {
                foreach (var item in ImageJudgingUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageJudgingDeletes != null)
            {
                foreach (var item in ImageJudgingDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ImageJudging Delete JudgingId={item}");
                }
            }

            if (ImageReviewUpdates != null)
            {
                foreach (var item in ImageReviewUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageReviewDeletes != null)
            {
                foreach (var item in ImageReviewDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ImageReview Delete ImageReviewId={item}");
                }
            }

            if (ImageUpdates != null)
            {
                foreach (var item in ImageUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageDeletes != null)
            {
                foreach (var item in ImageDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"Image Delete ImageId={item}");
                }
            }

            if (ImageSeqUpdates != null)
            {
                foreach (var item in ImageSeqUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageSeqDeletes != null)
            {
                foreach (var item in ImageSeqDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ImageSeq Delete ImageSeqId={item}");
                }
            }

            if (ImageInCompetitionUpdates != null)
            {
                foreach (var item in ImageInCompetitionUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ImageInCompetitionDeletes != null)
            {
                foreach (var item in ImageInCompetitionDeletes)
                {
                    SB.Append(Environment.NewLine);
                    // GuidKey is printed first as CompetitionId and IntKey second as ImageId, the
                    // reverse of CompoundKey2's member order.
                    SB.AppendFormat($"ImageInCompetition Delete CompetitionId={item.GuidKey}, ImageId={item.IntKey}");
                }
            }

            if (ShowStyleUpdates != null)
            {
                foreach (var item in ShowStyleUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (ShowStyleDeletes != null)
            {
                foreach (var item in ShowStyleDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"ShowStyle Delete ShowStyleId={item}");
                }
            }

            if (UserCompetitionLevelUpdates != null)
            {
                foreach (var item in UserCompetitionLevelUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (UserCompetitionLevelDeletes != null)
            {
                foreach (var item in UserCompetitionLevelDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"UserCompetitionLevel Delete UserId={item.IntKey1}, ClubId={item.IntKey2}, CompTypeId={item.GuidKey}");
                }
            }

            if (UserUpdates != null)
            {
                foreach (var item in UserUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (UserDeletes != null)
            {
                foreach (var item in UserDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"User Delete UserId={item}");
                }
            }

            if (UserInClubUpdates != null)
            {
                foreach (var item in UserInClubUpdates)
                {
                    SB.Append(Environment.NewLine);
                    SB.Append(item.ToString());
                }
            }
            if (UserInClubDeletes != null)
            {
                foreach (var item in UserInClubDeletes)
                {
                    SB.Append(Environment.NewLine);
                    SB.AppendFormat($"UserInClub Delete ClubId={item.IntKey1}, UserId={item.IntKey2}");
                }
            }

            // When every list is null or empty, the result is just the header line.
            return SB.ToString();
        }

        ///=====================================================================
        static public string ListForSQLIn<T>(List<T> ItemList)
        {
            // Joins the items with commas and no spaces. Guid values are wrapped in single quotes,
            // and every other item is written with its ToString. For example [3, 7] gives 3,7,
            // while a list of Guids gives each one quoted in its default hyphenated form. An empty
            // list gives an empty string, and a null list throws NullReferenceException at the
            // foreach.
            StringBuilder Keys = new StringBuilder(1024);
            foreach (T item in ItemList)
            {
                // A comma is written before every item except the first, found by checking whether
                // anything has been written yet, so there is never a trailing comma to trim.
                if (Keys.Length > 0)
                    Keys.Append(",");

                // Guids
                if (item is Guid)
                    Keys.AppendFormat("'{0}'", item);

                // ints, shorts etc.
                else
                    Keys.Append(item.ToString());
            }
            // No parentheses are added around the result; it is only the comma-separated values.
            return Keys.ToString();
        }

        // creates a chunk of the criteria to match a list of matching key pairs
        static public string SelectionList(List<CompoundKey2> Keys, string KeyName1, string KeyName2)
        {
            // Produces one parenthesised term per key, comparing KeyName1 to the quoted GuidKey
            // and KeyName2 to the bare IntKey. Each term ends with a space and terms are joined
            // with " or ", so two keys give two terms with two spaces before "or", and the string
            // ends in a space.
            StringBuilder Keys2 = new StringBuilder(1024);
            foreach (CompoundKey2 item in Keys)
            {
                // The separator goes only between terms, decided by whether the builder is still
                // empty. An empty Keys list returns an empty string, which is no criterion at all.
                if(Keys2.Length > 0)
                    Keys2.Append(" or ");
                // Column names are inserted verbatim, so they must already be valid in whatever
                // query the text ends up in.
                Keys2.AppendFormat("({0} = '{1}' and {2} = {3}) ", KeyName1, item.GuidKey, KeyName2, item.IntKey);
            }
            // A null Keys list throws at the foreach above before anything is returned.
            return Keys2.ToString();
        }
        ///=====================================================================
        public void TraceCounts(string MsgPrefix, MELRADEXBase clsSPI)
        {
            // Checked first, so nothing is formatted or allocated when the log is inactive.
            if (!clsSPI.cMELRADEXLog.LogIsActive)
                return;

            // One builder serves all output. TraceCountLine logs and clears it whenever it passes
            // 120 characters, so lines logged after such a flush start without MsgPrefix.
            StringBuilder SB = new StringBuilder(4096);
            SB.Append(MsgPrefix + " ");
            // One call per list. The calls' order is the order in which names appear in the log,
            // and each call writes "Name=count, " only when its list has entries.
            TraceCountLine<Guid>(SB, clsSPI, "AwardDeletes", AwardDeletes);
            TraceCountLine<Guid>(SB, clsSPI, "AwardGrantedDeletes", AwardGrantedDeletes);
            TraceCountLine<AwardsGranted>(SB, clsSPI, "AwardGrantedUpdates", AwardGrantedUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "AwardSetDeletes", AwardSetDeletes);
            TraceCountLine<AwardSet>(SB, clsSPI, "AwardSetUpdates", AwardSetUpdates);
            TraceCountLine<Award>(SB, clsSPI, "AwardUpdates", AwardUpdates);
            TraceCountLine<int>(SB, clsSPI, "ClubDeletes", ClubDeletes);
            TraceCountLine<CompoundKey6>(SB, clsSPI, "ClubsInRegionDeletes", ClubsInRegionDeletes);
            TraceCountLine<ClubsInRegion>(SB, clsSPI, "ClubsInRegionUpdates", ClubsInRegionUpdates);
            TraceCountLine<Club>(SB, clsSPI, "ClubUpdates", ClubUpdates);
            TraceCountLine<CompClub>(SB, clsSPI, "CompClubUpdates", CompClubUpdates);
            TraceCountLine<CompoundKey7>(SB, clsSPI, "CompClubDeletes", CompClubDeletes);
            TraceCountLine<CompoundKey>(SB, clsSPI, "CompAwardSetDeletes", CompAwardSetDeletes);
            TraceCountLine<CompAwardSet>(SB, clsSPI, "CompAwardSetUpdates", CompAwardSetUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "CompetitionDeletes", CompetitionDeletes);
            TraceCountLine<Guid>(SB, clsSPI, "CompetitionGroupDeletes", CompetitionGroupDeletes);
            TraceCountLine<CompetitionGroup>(SB, clsSPI, "CompetitionGroupUpdates", CompetitionGroupUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "CompetitionJudgeDeletes", CompetitionJudgeDeletes);
            TraceCountLine<CompetitionJudge>(SB, clsSPI, "CompetitionJudgeUpdates", CompetitionJudgeUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "CompetitionLevelDeletes", CompetitionLevelDeletes);
            TraceCountLine<CompetitionLevel>(SB, clsSPI, "CompetitionLevelUpdates", CompetitionLevelUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "CompetitionTypeDeletes", CompetitionTypeDeletes);
            TraceCountLine<CompetitionType>(SB, clsSPI, "CompetitionTypeUpdates", CompetitionTypeUpdates);
            TraceCountLine<Competition>(SB, clsSPI, "CompetitionUpdates", CompetitionUpdates);
            TraceCountLine<CompoundKey>(SB, clsSPI, "CompTypeAwardSetDeletes", CompTypeAwardSetDeletes);
            TraceCountLine<CompTypeAwardSet>(SB, clsSPI, "CompTypeAwardSetUpdates", CompTypeAwardSetUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "ExportDefnDeletes", ExportDefnDeletes);
            TraceCountLine<ExportDefn>(SB, clsSPI, "ExportDefnUpdates", ExportDefnUpdates);
            TraceCountLine<int>(SB, clsSPI, "ImageDeletes", ImageDeletes);
            TraceCountLine<Guid>(SB, clsSPI, "ImageFileDeletes", ImageFileDeletes);
            TraceCountLine<ImageFile>(SB, clsSPI, "ImageFileUpdates", ImageFileUpdates);
            TraceCountLine<CompoundKey2>(SB, clsSPI, "ImageInCompetitionDeletes", ImageInCompetitionDeletes);
            TraceCountLine<ImagesInCompetition>(SB, clsSPI, "ImageInCompetitionUpdates", ImageInCompetitionUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "ImageJudgingDeletes", ImageJudgingDeletes);
            TraceCountLine<ImageJudging>(SB, clsSPI, "ImageJudgingUpdates", ImageJudgingUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "ImageReviewDeletes", ImageReviewDeletes);
            TraceCountLine<ImageReview>(SB, clsSPI, "ImageReviewUpdates", ImageReviewUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "ImageSeqDeletes", ImageSeqDeletes);
            TraceCountLine<ImageSeq>(SB, clsSPI, "ImageSeqUpdates", ImageSeqUpdates);
            TraceCountLine<Image>(SB, clsSPI, "ImageUpdates", ImageUpdates);
            TraceCountLine<Guid>(SB, clsSPI, "ReviewStdCmt2Deletes", ReviewStdCmt2Deletes);
            TraceCountLine<ReviewStdCmts2>(SB, clsSPI, "ReviewStdCmt2Updates", ReviewStdCmt2Updates);
            TraceCountLine<Guid>(SB, clsSPI, "ShowStyleDeletes", ShowStyleDeletes);
            TraceCountLine<ShowStyle>(SB, clsSPI, "ShowStyleUpdates", ShowStyleUpdates);
            TraceCountLine<CompoundKey5>(SB, clsSPI, "UserCompetitionLevelDeletes", UserCompetitionLevelDeletes);
            TraceCountLine<UserCompetitionLevel>(SB, clsSPI, "UserCompetitionLevelUpdates", UserCompetitionLevelUpdates);
            TraceCountLine<int>(SB, clsSPI, "UserDeletes", UserDeletes);
            TraceCountLine<CompoundKey6>(SB, clsSPI, "UserInClubDeletes", UserInClubDeletes);
            TraceCountLine<UsersInClub>(SB, clsSPI, "UserInClubUpdates", UserInClubUpdates);
            TraceCountLine<User>(SB, clsSPI, "UserUpdates", UserUpdates);

            // Whatever was appended since the last flush is still in the builder, and it is logged
            // here as the final line.
            if (SB.Length > 0)
            {
                // Every entry TraceCountLine writes ends in ", ", so dropping two characters
                // removes the final separator.
                SB.Length -= 2;     // remove trailing ', '
                clsSPI.cMELRADEXLog.InsertMsg(SB.ToString(), true, true);
            }
        }

        ///=====================================================================
        void TraceCountLine<T>(StringBuilder Msg, MELRADEXBase clsSPI, string ListName, List<T>? ListToCount)
        {
            // Null and empty lists add nothing, so the log names only lists that hold entries.
            if (ListToCount == null || ListToCount.Count == 0)
                return;

            // n0 inserts the current culture's thousands separator, e.g. ImageUpdates=1,250 in
            // English cultures.
            Msg.AppendFormat("{0}={1:n0}, ", ListName, ListToCount.Count);
            // The length is checked after appending, so a logged line can run past 120 characters
            // by up to one entry. Example: at 110 characters, adding "ImageFileUpdates=3, " (20
            // characters) reaches 130 and triggers the flush.
            if (Msg.Length > 120)
            {
                // Only the separator is trimmed before logging; Clear then empties the builder, so
                // the caller continues building the next line from nothing.
                Msg.Length -= 2;        // remove trailing ', '
                clsSPI.cMELRADEXLog.InsertMsg(Msg.ToString(), true, true);
                Msg.Clear();
            }
        }
    }
}

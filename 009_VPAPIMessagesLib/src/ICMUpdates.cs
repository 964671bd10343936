/*
 * Defines a serializable message that carries a batch of record changes for many entity types,
 * with flags, two counts and a checkpoint value. For each entity it holds a list of record objects
 * and a list of delete keys. The nested CompoundKey classes give the delete lists a shape for
 * records keyed by more than one value. Three instance helpers read the lists without changing
 * them, and each treats a null list as empty: NumUpdatesPresent totals the entries, ToString
 * prints one line per entry, and TraceCounts logs per-list counts in lines of about 120
 * characters. Two static helpers turn key lists into text for SQL IN and OR clauses.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace VPAPIMessagesLib
{
    /// <summary>
    /// Each entity appears as a pair of members, such as ClubUpdates and ClubDeletes. The Updates
    /// list holds whole record objects and the Deletes list holds only keys, typed to match the
    /// entity's key: int for clubs, images and users, Guid for most others, and a CompoundKey class
    /// for link records. A null list is how this class's helpers see "nothing for this entity". The
    /// Order numbers set the serialized member order, so renumbering an existing member changes the
    /// layout the receiving side reads. New members are safest with a fresh, higher Order.
    /// </summary>
    [DataContract]
    //Can be full or incremental refresh
    public class ICMUpdates
    {
        /// <summary>
        /// A bit set built from ICMUpdates_Flags, so several values can be set at once. ToString
        /// prints it by name, for example "RefreshAwards, RefreshUsers".
        /// </summary>
        [DataMember(Order = 1)]
        public ICMUpdates_Flags Flags { get; set; }

        [DataMember(Order = 2)]
        public List<Club> ClubUpdates { get; set; }

        /// <summary>
        /// Club keys are plain ints, unlike the Guid keys used by most other delete lists. ToString
        /// prints each one as "Club Delete ClubId=n".
        /// </summary>
        [DataMember(Order = 3)]
        public List<int> ClubDeletes { get; set; }

        [DataMember(Order = 4)]
        public List<ClubsInRegion> ClubsInRegionUpdates { get; set; }

        /// <summary>
        /// Each CompoundKey6 here holds two int keys, but ToString prints only IntKey2, labelled
        /// ClubId. UserInClubDeletes uses the same key type and ToString prints both of its fields.
        /// </summary>
        [DataMember(Order = 5)]
        public List<CompoundKey6> ClubsInRegionDeletes { get; set; }


        [DataMember(Order = 6)]
        public List<Award> AwardUpdates { get; set; }

        [DataMember(Order = 7)]
        public List<Guid> AwardDeletes { get; set; }


        [DataMember(Order = 8)]
        public List<AwardSet> AwardSetUpdates { get; set; }

        [DataMember(Order = 9)]
        public List<Guid> AwardSetDeletes { get; set; }


        [DataMember(Order = 10)]
        public List<AwardsGranted> AwardGrantedUpdates { get; set; }

        [DataMember(Order = 11)]
        public List<Guid> AwardGrantedDeletes { get; set; }


        [DataMember(Order = 12)]
        public List<CompAwardSet> CompAwardSetUpdates { get; set; }

        /// <summary>
        /// ToString prints Guid1 as CompetitionId and Guid2 as AwardSetId for these keys.
        /// </summary>
        [DataMember(Order = 13)]
        public List<CompoundKey> CompAwardSetDeletes { get; set; }


        [DataMember(Order = 14)]
        public List<CompetitionGroup> CompetitionGroupUpdates { get; set; }

        [DataMember(Order = 15)]
        public List<Guid> CompetitionGroupDeletes { get; set; }


        [DataMember(Order = 16)]
        public List<CompetitionJudge> CompetitionJudgeUpdates { get; set; }

        [DataMember(Order = 17)]
        public List<Guid> CompetitionJudgeDeletes { get; set; }


        [DataMember(Order = 18)]
        public List<CompetitionLevel> CompetitionLevelUpdates { get; set; }

        [DataMember(Order = 19)]
        public List<Guid> CompetitionLevelDeletes { get; set; }


        [DataMember(Order = 20)]
        public List<Competition> CompetitionUpdates { get; set; }

        [DataMember(Order = 21)]
        public List<Guid> CompetitionDeletes { get; set; }


        [DataMember(Order = 22)]
        public List<CompetitionType> CompetitionTypeUpdates { get; set; }

        [DataMember(Order = 23)]
        public List<Guid> CompetitionTypeDeletes { get; set; }


        [DataMember(Order = 24)]
        public List<CompTypeAwardSet> CompTypeAwardSetUpdates { get; set; }

        /// <summary>
        /// Shares the CompoundKey shape with CompAwardSetDeletes, but ToString labels Guid1 as
        /// CompTypeId here.
        /// </summary>
        [DataMember(Order = 25)]
        public List<CompoundKey> CompTypeAwardSetDeletes { get; set; }


        /// <summary>
        /// Still part of the contract at Orders 26 and 27. NumUpdatesPresent, ToString and
        /// TraceCounts leave this pair out, and ICMUpdates_Flags has no Refresh bit for it.
        /// </summary>
        [DataMember(Order = 26)]
        public List<int> OBSOLETE_CompTypePlaceUpdates { get; set; }

        [DataMember(Order = 27)]
        public List<CompoundKey2> OBSOLETE_CompTypePlaceDeletes { get; set; }


        [DataMember(Order = 28)]
        public List<ImageFile> ImageFileUpdates { get; set; }

        [DataMember(Order = 29)]
        public List<Guid> ImageFileDeletes { get; set; }


        [DataMember(Order = 30)]
        public List<ImageJudging> ImageJudgingUpdates { get; set; }

        [DataMember(Order = 31)]
        public List<Guid> ImageJudgingDeletes { get; set; }


        [DataMember(Order = 32)]
        public List<ImageReview> ImageReviewUpdates { get; set; }

        [DataMember(Order = 33)]
        public List<Guid> ImageReviewDeletes { get; set; }


        [DataMember(Order = 34)]
        public List<Image> ImageUpdates { get; set; }

        [DataMember(Order = 35)]
        public List<int> ImageDeletes { get; set; }


        [DataMember(Order = 36)]
        public List<ImageSeq> ImageSeqUpdates { get; set; }

        [DataMember(Order = 37)]
        public List<Guid> ImageSeqDeletes { get; set; }


        [DataMember(Order = 38)]
        public List<ImagesInCompetition> ImageInCompetitionUpdates { get; set; }

        /// <summary>
        /// GuidKey is printed as CompetitionId and IntKey as ImageId. SelectionList takes lists of
        /// this same key type.
        /// </summary>
        [DataMember(Order = 39)]
        public List<CompoundKey2> ImageInCompetitionDeletes { get; set; }


        /// <summary>
        /// Orders 40 and 41 are not used, so the numbering jumps from 39 to 42 here.
        /// </summary>
        [DataMember(Order = 42)]
        public List<ShowStyle> ShowStyleUpdates { get; set; }

        [DataMember(Order = 43)]
        public List<Guid> ShowStyleDeletes { get; set; }


        [DataMember(Order = 44)]
        public List<UserCompetitionLevel> UserCompetitionLevelUpdates { get; set; }

        /// <summary>
        /// ToString reads these keys as IntKey1 = UserId, IntKey2 = ClubId and GuidKey =
        /// CompTypeId.
        /// </summary>
        [DataMember(Order = 45)]
        public List<CompoundKey5> UserCompetitionLevelDeletes { get; set; }


        [DataMember(Order = 46)]
        public List<User> UserUpdates { get; set; }

        [DataMember(Order = 47)]
        public List<int> UserDeletes { get; set; }


        [DataMember(Order = 48)]
        public List<UsersInClub> UserInClubUpdates { get; set; }

        /// <summary>
        /// Same CompoundKey6 type as ClubsInRegionDeletes, but ToString prints IntKey1 as ClubId
        /// and IntKey2 as UserId.
        /// </summary>
        [DataMember(Order = 49)]
        public List<CompoundKey6> UserInClubDeletes { get; set; }


        /// <summary>
        /// Set by whoever builds the message. This class only prints it in the ToString header and
        /// never checks it against the list sizes or NumUpdatesPresent.
        /// </summary>
        [DataMember(Order = 50)]
        public int TotalUpdateCount { get; set; }


        /// <summary>
        /// Like TotalUpdateCount, this is only echoed in the ToString header.
        /// </summary>
        [DataMember(Order = 51)]
        public int UpdatesSentCount { get; set; }


        /// <summary>
        /// Given Orders 52 and 53, after the two counts, so adding this pair left the earlier
        /// member orders unchanged.
        /// </summary>
        [DataMember(Order = 52)]
        public List<ExportDefn> ExportDefnUpdates { get; set; }

        [DataMember(Order = 53)]
        public List<Guid> ExportDefnDeletes { get; set; }


        [DataMember(Order = 54)]
        public List<ReviewStdCmts2> ReviewStdCmt2Updates { get; set; }

        [DataMember(Order = 55)]
        public List<Guid> ReviewStdCmt2Deletes { get; set; }


        [DataMember(Order = 56)]
        public List<CompClub> CompClubUpdates { get; set; }

        /// <summary>
        /// The CompoundKey7 keys carry three values, but ToString prints only IntKey (as ClubId)
        /// and GuidKey (as CompetitionId).
        /// </summary>
        [DataMember(Order = 57)]
        public List<CompoundKey7> CompClubDeletes { get; set; }


        /// <summary>
        /// There is no DataMember attribute here. Under a DataContract only DataMember members are
        /// serialized, so this value is not carried in the serialized form.
        /// </summary>
        public long NewServerCheckpoint { get; set; }

        /// <summary>
        /// Also lacks DataMember, so, like NewServerCheckpoint, it is left out of the serialized
        /// contract.
        /// </summary>
        public string ErrorMessage { get; set; }    //Should only use if cannot go retrieve dload message


        /// <summary>
        /// Each value is a separate power of two, so values combine with | and are tested with
        /// &amp; or HasFlag. For example, RefreshAwards | RefreshUsers = 0x02 | 0x40000 = 0x40002.
        /// There is one Refresh bit for each of the 25 non-obsolete list pairs. A new bit should
        /// take the next free power of two, 0x8000000.
        /// </summary>
        [Flags]
        public enum ICMUpdates_Flags
        {
            /// <summary>
            /// With no bits set, Flags.ToString() prints "None", which is what the ToString header
            /// shows for an empty flag set.
            /// </summary>
            None = 0x00,
            /// <summary>
            /// Bit 0x01 is the only flag here that is neither a Refresh bit nor DownloadComplete.
            /// Nothing in this class sets or reads it.
            /// </summary>
            ServerCheckpointWasTooOld = 0x01,

            //Refresh all
            RefreshAwards = 0x02,
            RefreshAwardSets = 0x04,
            RefreshAwardsGranted = 0x08,

            RefreshCompAwardSets = 0x10,
            RefreshCompetitionGroups = 0x20,
            RefreshCompetitionJudges = 0x40,

            RefreshCompetitions = 0x80,
            RefreshCompTypeAwardSets = 0x100,

            RefreshImageFiles = 0x200,
            RefreshImageJudgings = 0x400,
            RefreshImageReviews = 0x800,

            RefreshImages = 0x1000,
            RefreshImageSeqs = 0x2000,
            RefreshImagesInCompetition = 0x4000,

            RefreshReviewStdCmts2 = 0x8000,
            RefreshShowStyles = 0x10000,

            RefreshUserCompetitionLevels = 0x20000,

            RefreshUsers = 0x40000,
            RefreshUsersInClubs = 0x80000,
            RefreshExportDefns = 0x100000,

            RefreshClubs = 0x200000,
            RefreshClubsInRegion = 0x400000,
            RefreshCompetitionTypes = 0x800000,
            RefreshCompetitionLevels = 0x1000000,
            RefreshCompClubs = 0x2000000,

            /// <summary>
            /// DownloadComplete is the highest bit in use. It is combined with the Refresh bits in
            /// the same value, not kept in a field of its own.
            /// </summary>
            DownloadComplete = 0x4000000,
        }

        /// <summary>
        /// Returns the total number of entries across every Updates and Deletes list except the two
        /// OBSOLETE_ lists, taking a null list as zero. For example, 3 AwardUpdates plus 2
        /// UserDeletes, with everything else null, gives 5. A new list pair has to be added here,
        /// in ToString and in TraceCounts, or the three will disagree.
        /// </summary>
        public int NumUpdatesPresent    //Used only for testing
        {
            get
            {
                // Counts are summed in an int. Each null check keeps a list that was never
                // assigned, or came back missing after deserialization, from throwing.
                int Result = 0;

                if (AwardDeletes != null) { Result += AwardDeletes.Count; }
                if (AwardGrantedDeletes != null) { Result += AwardGrantedDeletes.Count; }
                if (AwardGrantedUpdates != null) { Result += AwardGrantedUpdates.Count; }
                if (AwardSetDeletes != null) { Result += AwardSetDeletes.Count; }
                if (AwardSetUpdates != null) { Result += AwardSetUpdates.Count; }
                if (AwardUpdates != null) { Result += AwardUpdates.Count; }

                if (ClubDeletes != null) { Result += ClubDeletes.Count; }

                if (ClubsInRegionDeletes != null) { Result += ClubsInRegionDeletes.Count; }
                if (ClubsInRegionUpdates != null) { Result += ClubsInRegionUpdates.Count; }

                if (ClubUpdates != null) { Result += ClubUpdates.Count; }
                if (CompClubUpdates != null) { Result += CompClubUpdates.Count; }
                if (CompClubDeletes != null) { Result += CompClubDeletes.Count; }

                if (CompAwardSetDeletes != null) { Result += CompAwardSetDeletes.Count; }
                if (CompAwardSetUpdates != null) { Result += CompAwardSetUpdates.Count; }
                if (CompetitionDeletes != null) { Result += CompetitionDeletes.Count; }
                if (CompetitionGroupDeletes != null) { Result += CompetitionGroupDeletes.Count; }
                if (CompetitionGroupUpdates != null) { Result += CompetitionGroupUpdates.Count; }
                if (CompetitionJudgeDeletes != null) { Result += CompetitionJudgeDeletes.Count; }
                if (CompetitionJudgeUpdates != null) { Result += CompetitionJudgeUpdates.Count; }
                if (CompetitionLevelDeletes != null) { Result += CompetitionLevelDeletes.Count; }
                if (CompetitionLevelUpdates != null) { Result += CompetitionLevelUpdates.Count; }
                if (CompetitionTypeDeletes != null) { Result += CompetitionTypeDeletes.Count; }
                if (CompetitionTypeUpdates != null) { Result += CompetitionTypeUpdates.Count; }
                if (CompetitionUpdates != null) { Result += CompetitionUpdates.Count; }
                if (CompTypeAwardSetDeletes != null) { Result += CompTypeAwardSetDeletes.Count; }
                if (CompTypeAwardSetUpdates != null) { Result += CompTypeAwardSetUpdates.Count; }

                if (ImageDeletes != null) { Result += ImageDeletes.Count; }
                if (ImageFileDeletes != null) { Result += ImageFileDeletes.Count; }
                if (ImageFileUpdates != null) { Result += ImageFileUpdates.Count; }
                if (ImageInCompetitionDeletes != null) { Result += ImageInCompetitionDeletes.Count; }
                if (ImageInCompetitionUpdates != null) { Result += ImageInCompetitionUpdates.Count; }
                if (ImageJudgingDeletes != null) { Result += ImageJudgingDeletes.Count; }
                if (ImageJudgingUpdates != null) { Result += ImageJudgingUpdates.Count; }
                if (ImageReviewDeletes != null) { Result += ImageReviewDeletes.Count; }
                if (ImageReviewUpdates != null) { Result += ImageReviewUpdates.Count; }
                if (ImageSeqDeletes != null) { Result += ImageSeqDeletes.Count; }
                if (ImageSeqUpdates != null) { Result += ImageSeqUpdates.Count; }
                if (ImageUpdates != null) { Result += ImageUpdates.Count; }


                if (ShowStyleDeletes != null) { Result += ShowStyleDeletes.Count; }
                if (ShowStyleUpdates != null) { Result += ShowStyleUpdates.Count; }

                if (UserCompetitionLevelDeletes != null) { Result += UserCompetitionLevelDeletes.Count; }
                if (UserCompetitionLevelUpdates != null) { Result += UserCompetitionLevelUpdates.Count; }

                if (UserDeletes != null) { Result += UserDeletes.Count; }
                if (UserInClubDeletes != null) { Result += UserInClubDeletes.Count; }
                if (UserInClubUpdates != null) { Result += UserInClubUpdates.Count; }
                if (UserUpdates != null) { Result += UserUpdates.Count; }

                if(ExportDefnUpdates != null) { Result += ExportDefnUpdates.Count; }
                if(ExportDefnDeletes != null) { Result += ExportDefnDeletes.Count; }

                if(ReviewStdCmt2Updates != null) { Result += ReviewStdCmt2Updates.Count; }
                if(ReviewStdCmt2Deletes != null) { Result += ReviewStdCmt2Deletes.Count; }

                return Result;
            }
        }

        /// <summary>
        /// Builds a multi-line dump: one header line, then one line per entry for each non-null
        /// list. Updates print through each record's own ToString, and deletes print their key
        /// fields with a label. The sections follow a fixed order (clubs, awards, competitions,
        /// export definitions, images, comments, show styles, users) rather than the Order numbers.
        /// </summary>
        public override string ToString()
        {
            // 16384 is only the starting capacity. The builder grows on its own when a large batch
            // produces more text.
            StringBuilder Result = new StringBuilder(16384);

            // {0:n0} formats the counts with group separators and no decimals, so 12345 prints as
            // "12,345" under a culture that uses commas.
            Result.AppendFormat("ICMUpdates UpdatesSentCount={0:n0}, TotalUpdateCount={1:n0}, Flags={2}",
                UpdatesSentCount, TotalUpdateCount, Flags.ToString());

            // Every entry starts with Environment.NewLine, so the header stays on the first line
            // and no trailing newline follows the last entry.
            if (ClubUpdates != null)
            {
                foreach (Club Update in ClubUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ClubDeletes != null)
            {
                foreach (int Delete in ClubDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("Club Delete ClubId={0}", Delete);
                }
            }

            if (ClubsInRegionUpdates != null)
            {
                foreach (ClubsInRegion Update in ClubsInRegionUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ClubsInRegionDeletes != null)
            {
                foreach (ICMUpdates.CompoundKey6 Delete in ClubsInRegionDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // Only IntKey2 is shown, so two keys that differ only in IntKey1 print the
                    // same line.
                    Result.AppendFormat("ClubsInRegion Delete ClubId={0}", Delete.IntKey2);
                }
            }

            // The CompClub sections are written right after the club sections, although their
            // Orders (56 and 57) are the last in the contract.
            if (CompClubUpdates != null)
            {
                foreach (CompClub Update in CompClubUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompClubDeletes != null)
            {
                foreach (CompoundKey7 Delete in CompClubDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // IntKey2 of CompoundKey7 is not included in this line.
                    Result.AppendFormat("CompClub Delete ClubId={0}, CompetitionId={1}", Delete.IntKey, Delete.GuidKey);
                }
            }


            if (AwardUpdates != null)
            {
                foreach (Award Update in AwardUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (AwardDeletes != null)
            {
                foreach (Guid Delete in AwardDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("Award Delete AwardId={0}", Delete);
                }
            }

            if (AwardSetUpdates != null)
            {
                foreach (AwardSet Update in AwardSetUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (AwardSetDeletes != null)
            {
                foreach (Guid Delete in AwardSetDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("AwardSet Delete AwardSetId={0}", Delete);
                }
            }


            if (AwardGrantedUpdates != null)
            {
                foreach (AwardsGranted Update in AwardGrantedUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (AwardGrantedDeletes != null)
            {
                foreach (Guid Delete in AwardGrantedDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("AwardGranted Delete AwardGrantedId={0}", Delete);
                }
            }

            if (CompAwardSetUpdates != null)
            {
                foreach (CompAwardSet Update in CompAwardSetUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompAwardSetDeletes != null)
            {
                foreach (CompoundKey Delete in CompAwardSetDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // Guid1 and Guid2 are labelled by position. CompTypeAwardSetDeletes uses the
                    // same key class with a different label for Guid1.
                    Result.AppendFormat("CompAwardSet Delete CompetitionId={0}, AwardSetId={1}", Delete.Guid1, Delete.Guid2);
                }
            }

            if (CompetitionGroupUpdates != null)
            {
                foreach (CompetitionGroup Update in CompetitionGroupUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompetitionGroupDeletes != null)
            {
                foreach (Guid Delete in CompetitionGroupDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("CompetitionGroup Delete CompGroupId={0}", Delete);
                }
            }


            if (CompetitionJudgeUpdates != null)
            {
                foreach (CompetitionJudge Update in CompetitionJudgeUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompetitionJudgeDeletes != null)
            {
                foreach (Guid Delete in CompetitionJudgeDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("CompetitionJudge Delete CompJudgeId={0}", Delete);
                }
            }

            if (CompetitionLevelUpdates != null)
            {
                foreach (CompetitionLevel Update in CompetitionLevelUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompetitionLevelDeletes != null)
            {
                foreach (Guid Delete in CompetitionLevelDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("CompetitionLevel Delete CompLevelId={0}", Delete);
                }
            }

            if (CompetitionUpdates != null)
            {
                foreach (Competition Update in CompetitionUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompetitionDeletes != null)
            {
                foreach (Guid Delete in CompetitionDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("Competition Delete CompetitionId={0}", Delete);
                }
            }

            if (CompetitionTypeUpdates != null)
            {
                foreach (CompetitionType Update in CompetitionTypeUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompetitionTypeDeletes != null)
            {
                foreach (Guid Delete in CompetitionTypeDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("CompetitionType Delete CompTypeId={0}", Delete);
                }
            }

            if (CompTypeAwardSetUpdates != null)
            {
                foreach (CompTypeAwardSet Update in CompTypeAwardSetUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (CompTypeAwardSetDeletes != null)
            {
                foreach (CompoundKey Delete in CompTypeAwardSetDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("CompTypeAwardSet Delete CompTypeId={0}, AwardSetId={1}", Delete.Guid1, Delete.Guid2);
                }
            }



            // The export definition sections sit between the competition and image sections, which
            // follows the names more than the member Order.
            if (ExportDefnUpdates != null)
            {
                foreach (ExportDefn Update in ExportDefnUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ExportDefnDeletes != null)
            {
                foreach (Guid Delete in ExportDefnDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ExportDefn Delete ExportDefnId={0}", Delete);
                }
            }

            if (ImageFileUpdates != null)
            {
                foreach (ImageFile Update in ImageFileUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageFileDeletes != null)
            {
                foreach (Guid Delete in ImageFileDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ImageFile Delete FileId={0}", Delete);
                }
            }


            if (ImageJudgingUpdates != null)
            {
                foreach (ImageJudging Update in ImageJudgingUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageJudgingDeletes != null)
            {
                foreach (Guid Delete in ImageJudgingDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ImageJudging Delete JudgingId={0}", Delete);
                }
            }


            if (ImageReviewUpdates != null)
            {
                foreach (ImageReview Update in ImageReviewUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageReviewDeletes != null)
            {
                foreach (Guid Delete in ImageReviewDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ImageReview Delete ImageReviewId={0}", Delete);
                }
            }


            if (ImageUpdates != null)
            {
                foreach (Image Update in ImageUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageDeletes != null)
            {
                foreach (int Delete in ImageDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("Image Delete ImageId={0}", Delete);
                }
            }

            if (ImageSeqUpdates != null)
            {
                foreach (ImageSeq Update in ImageSeqUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageSeqDeletes != null)
            {
                foreach (Guid Delete in ImageSeqDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ImageSeq Delete ImageSeqId={0}", Delete);
                }
            }


            if (ImageInCompetitionUpdates != null)
            {
                foreach (ImagesInCompetition Update in ImageInCompetitionUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ImageInCompetitionDeletes != null)
            {
                foreach (ICMUpdates.CompoundKey2 Delete in ImageInCompetitionDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // GuidKey is printed first even though it holds the second key label in the
                    // text. Both fields of CompoundKey2 are shown.
                    Result.AppendFormat("ImageInCompetition Delete CompetitionId={0}, ImageId={1}", Delete.GuidKey, Delete.IntKey);
                }
            }


            if (ReviewStdCmt2Updates != null)
            {
                foreach (ReviewStdCmts2 Update in ReviewStdCmt2Updates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ReviewStdCmt2Deletes != null)
            {
                foreach (Guid Delete in ReviewStdCmt2Deletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ReviewStdCmt2 Delete StdCmtId={0}", Delete);
                }
            }

            if (ShowStyleUpdates != null)
            {
                foreach (ShowStyle Update in ShowStyleUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (ShowStyleDeletes != null)
            {
                foreach (Guid Delete in ShowStyleDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("ShowStyle Delete ShowStyleId={0}", Delete);
                }
            }

            if (UserCompetitionLevelUpdates != null)
            {
                foreach (UserCompetitionLevel Update in UserCompetitionLevelUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (UserCompetitionLevelDeletes != null)
            {
                foreach (CompoundKey5 Delete in UserCompetitionLevelDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // All three fields of CompoundKey5 appear, in the order IntKey1, IntKey2,
                    // GuidKey.
                    Result.AppendFormat("UserCompetitionLevel Delete UserId={0}, ClubId={1}, CompTypeId={2}", Delete.IntKey1, Delete.IntKey2, Delete.GuidKey);
                }
            }

            if (UserUpdates != null)
            {
                foreach (User Update in UserUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (UserDeletes != null)
            {
                foreach (int Delete in UserDeletes)
                {
                    Result.Append(Environment.NewLine);
                    Result.AppendFormat("User Delete UserId={0}", Delete);
                }
            }

            if (UserInClubUpdates != null)
            {
                foreach (UsersInClub Update in UserInClubUpdates)
                {
                    Result.Append(Environment.NewLine);
                    Result.Append(Update.ToString());
                }
            }

            if (UserInClubDeletes != null)
            {
                foreach (CompoundKey6 Delete in UserInClubDeletes)
                {
                    Result.Append(Environment.NewLine);
                    // The labels here are the reverse of the ClubsInRegion delete line, which
                    // treats IntKey2 as the club.
                    Result.AppendFormat("UserInClub Delete ClubId={0}, UserId={1}", Delete.IntKey1, Delete.IntKey2);
                }
            }

            // With every list null or empty, the result is just the header line.
            return Result.ToString();
        }

        /// <summary>
        /// A key made of two Guids, used by CompAwardSetDeletes and CompTypeAwardSetDeletes. Which
        /// Guid means what depends on the list, as the ToString labels show.
        /// </summary>
        [DataContract]  //Generic structure for Awards, AwardSet, Competition, and 6 more classes
        public class CompoundKey
        {
            [DataMember(Order = 1)]
            public Guid Guid1 { get; set; }

            [DataMember(Order = 2)]
            public Guid Guid2 { get; set; }

            /// <summary>
            /// KeySize is a static constant that does not depend on any instance's values.
            /// </summary>
            public static int KeySize { get { return 64; } }    //32 x 2 per key.
        }

        /// <summary>
        /// A Guid plus an int, used by ImageInCompetitionDeletes and OBSOLETE_CompTypePlaceDeletes,
        /// and the key type SelectionList builds its clause from.
        /// </summary>
        [DataContract]  //Generic structure for CompTypePlace, & 4 more is a Guid and an Int
        public class CompoundKey2
        {
            [DataMember(Order = 1)]
            public Guid GuidKey { get; set; }

            [DataMember(Order = 2)]
            public int IntKey { get; set; }

            /// <summary>
            /// As with the other KeySize values, this is a fixed number, not computed from the two
            /// members.
            /// </summary>
            public static int KeySize { get { return 40; } }    //1 x Int32 & 32 for Cmpetition.  Order does not matter here as complex is used anywhere
        }

        /// <summary>
        /// An int plus a short. No list in this class is typed with it.
        /// </summary>
        [DataContract]  //Generic structure for ReportColumn int & short
        public class CompoundKey3
        {
            [DataMember(Order = 1)]
            public int IntKey { get; set; }

            [DataMember(Order = 2)]
            public short ShortKey { get; set; }

            public static int KeySize { get { return 12; } }    //1 x Int32 & 1 x Int16 + 8 for item order
        }

        /// <summary>
        /// An int plus a string key. The string can be null, since nothing here sets it.
        /// </summary>
        [DataContract]  //Generic structure for ReportColumnDefinition a Int & a string
        public class CompoundKey4
        {
            [DataMember(Order = 1)]
            public int IntKey { get; set; }

            [DataMember(Order = 2)]
            public string StringKey { get; set; }

            /// <summary>
            /// The same 64 is returned whatever the length of StringKey is.
            /// </summary>
            public static int KeySize { get { return 64; } }    //1 x Int32 & 32 for item order
        }

        /// <summary>
        /// Two ints and a Guid, serialized in that order, as used by UserCompetitionLevelDeletes.
        /// </summary>
        [DataContract]  //Generic structure for UserCompetitionLevel 2 Ints & a Guid
        public class CompoundKey5
        {
            [DataMember(Order = 1)]
            public int IntKey1 { get; set; }

            [DataMember(Order = 2)]
            public int IntKey2 { get; set; }

            [DataMember(Order = 3)]
            public Guid GuidKey { get; set; }

            public static int KeySize { get { return 48; } }    //2 x Int32 & 32 for guid
        }

        /// <summary>
        /// Two ints with no built-in meaning. ClubsInRegionDeletes and UserInClubDeletes each read
        /// the positions differently in ToString.
        /// </summary>
        [DataContract]  //Generic structure for UsersInClub & UsersInRegion & ClubsInRegion
        public class CompoundKey6
        {
            [DataMember(Order = 1)]
            public int IntKey1 { get; set; }

            [DataMember(Order = 2)]
            public int IntKey2 { get; set; }

            public static int KeySize { get { return 16; } }    //2 x Int32 
        }

        /// <summary>
        /// Holds an int, a Guid and a second int. CompClubDeletes uses it, and ToString shows the
        /// first two fields.
        /// </summary>
        [DataContract]
        public class CompoundKey7  //CompClub (Club + Guid keys) ClubId and CompetitionId
        {
            [DataMember(Order = 1)]
            public int IntKey { get; set; }

            [DataMember(Order = 2)]
            public Guid GuidKey { get; set; }

            /// <summary>
            /// IntKey2 was given Order 3, after the Guid, so the serialized order of the first two
            /// fields stays the same.
            /// </summary>
            [DataMember(Order = 3)]
            public int IntKey2 { get; set; }

            public static int KeySize { get { return 48; } }
        }

        #region Helper/Debug methods
        //For putting a SQL IN (...) clause together
        public static string ListForSQLIn<T>(List<T> ItemList)
        {
            // Joins the items into one comma-separated string, for example ints 1, 2, 3 give
            // "1,2,3". An empty list returns an empty string. The list itself must not be null,
            // because foreach dereferences it.
            var sb = new StringBuilder(1024);

            foreach (T Item in ItemList)
            {
                // A comma goes before every item except the first, detected by the builder still
                // being empty, so no trailing comma needs to be trimmed.
                if (sb.Length > 0) { sb.Append(","); }

                // When T is Guid each value is wrapped in single quotes, using the default
                // hyphenated Guid text. Other types, such as int, are written bare through
                // ToString.
                if (Item is Guid)
                { sb.AppendFormat("'{0}'", Item); }
                else
                { sb.Append(Item.ToString()); }
            }

            return sb.ToString();
        }

        //For putting together a list in the form (X = 'A' and Y = 'B') or (X = 'C' and Y = 'D') 
        public static string SelectionList(List<CompoundKey2> Keys, string KeyName1, string KeyName2)
        {
            // Each key becomes "(KeyName1 = 'guid' and KeyName2 = int) ", and terms are joined
            // with " or ". With names CompetitionId and ImageId and keys (g1, 5) and (g2, 7), the
            // result is "(CompetitionId = 'g1' and ImageId = 5)  or (CompetitionId = 'g2' and
            // ImageId = 7) ". An empty list gives an empty string.
            var sb = new StringBuilder(1024);


            foreach (CompoundKey2 Key in Keys)
            {
                // Every term already ends with a space, so the separator adds a second one before
                // "or". A SQL parser ignores the extra whitespace.
                if (sb.Length > 0) { sb.Append(" or "); }

                // The Guid is quoted and the int is not. KeyName1 and KeyName2 are inserted as
                // given, so they must be valid column names in the caller's query.
                sb.AppendFormat("({0} = '{1}' and {2} = {3}) ",
                    KeyName1, Key.GuidKey, KeyName2, Key.IntKey);
            }

            return sb.ToString();
        }


        /// <summary>
        /// Writes the count of each non-empty list (the same lists NumUpdatesPresent sums) to the
        /// log of clsSPI. Names and counts are packed into lines that are flushed once they pass
        /// 120 characters. TraceCountLine appends to and flushes the shared builder, and the final
        /// partial line is written here.
        /// </summary>
        public void TraceCounts(string MsgPrefix, LandaRia.MELRADEXBase clsSPI)
        {
            // Returns before any string work when clsSPI.cMELRADEXLog reports the log inactive, so
            // the call costs little when tracing is off.
            if (!clsSPI.cMELRADEXLog.LogIsActive) { return; }

            var sb = new StringBuilder(4096);
            // The prefix goes only at the start of the first line. Lines flushed later by
            // TraceCountLine begin straight with a list name.
            sb.Append(MsgPrefix + " ");

            // The calls run in a fixed, mostly alphabetical order, which sets the order of entries
            // in the log. Each empty or null list is skipped inside TraceCountLine.
            TraceCountLine(sb, clsSPI, "AwardDeletes", AwardDeletes);
            TraceCountLine(sb, clsSPI, "AwardGrantedDeletes", AwardGrantedDeletes);
            TraceCountLine(sb, clsSPI, "AwardGrantedUpdates", AwardGrantedUpdates);
            TraceCountLine(sb, clsSPI, "AwardSetDeletes", AwardSetDeletes);
            TraceCountLine(sb, clsSPI, "AwardSetUpdates", AwardSetUpdates);
            TraceCountLine(sb, clsSPI, "AwardUpdates", AwardUpdates);
            TraceCountLine(sb, clsSPI, "ClubDeletes", ClubDeletes);
            TraceCountLine(sb, clsSPI, "ClubsInRegionDeletes", ClubsInRegionDeletes);
            TraceCountLine(sb, clsSPI, "ClubsInRegionUpdates", ClubsInRegionUpdates);
            TraceCountLine(sb, clsSPI, "ClubUpdates", ClubUpdates);
            TraceCountLine(sb, clsSPI, "CompClubUpdates", CompClubUpdates);
            TraceCountLine(sb, clsSPI, "CompClubDeletes", CompClubDeletes);
            TraceCountLine(sb, clsSPI, "CompAwardSetDeletes", CompAwardSetDeletes);
            TraceCountLine(sb, clsSPI, "CompAwardSetUpdates", CompAwardSetUpdates);
            TraceCountLine(sb, clsSPI, "CompetitionDeletes", CompetitionDeletes);
            TraceCountLine(sb, clsSPI, "CompetitionGroupDeletes", CompetitionGroupDeletes);
            TraceCountLine(sb, clsSPI, "CompetitionGroupUpdates", CompetitionGroupUpdates);
            TraceCountLine(sb, clsSPI, "CompetitionJudgeDeletes", CompetitionJudgeDeletes);
            TraceCountLine(sb, clsSPI, "CompetitionJudgeUpdates", CompetitionJudgeUpdates);
            TraceCountLine(sb, clsSPI, "CompetitionLevelDeletes", CompetitionLevelDeletes);
            TraceCountLine(sb, clsSPI, "CompetitionLevelUpdates", CompetitionLevelUpdates);
            TraceCountLine(sb, clsSPI, "CompetitionTypeDeletes", CompetitionTypeDeletes);
            TraceCountLine(sb, clsSPI, "CompetitionTypeUpdates", CompetitionTypeUpdates);
            TraceCountLine(sb, clsSPI, "CompetitionUpdates", CompetitionUpdates);
            TraceCountLine(sb, clsSPI, "CompTypeAwardSetDeletes", CompTypeAwardSetDeletes);
            TraceCountLine(sb, clsSPI, "CompTypeAwardSetUpdates", CompTypeAwardSetUpdates);
            TraceCountLine(sb, clsSPI, "ExportDefnDeletes", ExportDefnDeletes);
            TraceCountLine(sb, clsSPI, "ExportDefnUpdates", ExportDefnUpdates);
            TraceCountLine(sb, clsSPI, "ImageDeletes", ImageDeletes);
            TraceCountLine(sb, clsSPI, "ImageFileDeletes", ImageFileDeletes);
            TraceCountLine(sb, clsSPI, "ImageFileUpdates", ImageFileUpdates);
            TraceCountLine(sb, clsSPI, "ImageInCompetitionDeletes", ImageInCompetitionDeletes);
            TraceCountLine(sb, clsSPI, "ImageInCompetitionUpdates", ImageInCompetitionUpdates);
            TraceCountLine(sb, clsSPI, "ImageJudgingDeletes", ImageJudgingDeletes);
            TraceCountLine(sb, clsSPI, "ImageJudgingUpdates", ImageJudgingUpdates);
            TraceCountLine(sb, clsSPI, "ImageReviewDeletes", ImageReviewDeletes);
            TraceCountLine(sb, clsSPI, "ImageReviewUpdates", ImageReviewUpdates);
            TraceCountLine(sb, clsSPI, "ImageSeqDeletes", ImageSeqDeletes);
            TraceCountLine(sb, clsSPI, "ImageSeqUpdates", ImageSeqUpdates);
            TraceCountLine(sb, clsSPI, "ImageUpdates", ImageUpdates);
            TraceCountLine(sb, clsSPI, "ReviewStdCmt2Deletes", ReviewStdCmt2Deletes);
            TraceCountLine(sb, clsSPI, "ReviewStdCmt2Updates", ReviewStdCmt2Updates);
            TraceCountLine(sb, clsSPI, "ShowStyleDeletes", ShowStyleDeletes);
            TraceCountLine(sb, clsSPI, "ShowStyleUpdates", ShowStyleUpdates);
            TraceCountLine(sb, clsSPI, "UserCompetitionLevelDeletes", UserCompetitionLevelDeletes);
            TraceCountLine(sb, clsSPI, "UserCompetitionLevelUpdates", UserCompetitionLevelUpdates);
            TraceCountLine(sb, clsSPI, "UserDeletes", UserDeletes);
            TraceCountLine(sb, clsSPI, "UserInClubDeletes", UserInClubDeletes);
            TraceCountLine(sb, clsSPI, "UserInClubUpdates", UserInClubUpdates);
            TraceCountLine(sb, clsSPI, "UserUpdates", UserUpdates);

            //Remove last two chars which will be ", " at end of line
            if (sb.Length > 0)
            {
                // Every entry ends in ", ", so dropping two characters removes that final
                // separator before the last partial line is logged. If TraceCountLine has just
                // flushed and cleared the builder, the length is 0 and nothing more is written.
                sb.Length -= 2;
                clsSPI.cMELRADEXLog.InsertMsg(sb.ToString(), true, true);
            }
        }


        /// <summary>
        /// Appends "ListName=count, " for one list. When the line has passed 120 characters, it
        /// logs the line and empties the builder. Entries such as "ImageUpdates=1,234, " are about
        /// 20 characters, so a flushed line usually holds five or six of them.
        /// </summary>
        private void TraceCountLine<T>(StringBuilder Msg, LandaRia.MELRADEXBase clsSPI, String ListName, List<T> ListToCount)
        {
            // Null and empty lists add nothing, so the log shows only lists that actually hold
            // entries.
            if (ListToCount == null || ListToCount.Count == 0) { return; }

            // n0 formatting adds group separators, so a count of 1234 prints as "1,234" under a
            // comma culture. This is why the two-character trim relies on the trailing ", " and
            // not on searching for commas.
            Msg.AppendFormat("{0}={1:n0}, ", ListName, ListToCount.Count);

            // The length is checked only after appending, so a flushed line can run past 120
            // characters by one entry.
            if (Msg.Length > 120)
            {
                // The trailing ", " is trimmed before logging, so each logged line ends with a
                // count.
                Msg.Length -= 2;
                clsSPI.cMELRADEXLog.InsertMsg(Msg.ToString(), true, true);
                // Clearing leaves the builder at length 0, so the next entry starts a fresh line.
                // If nothing follows, the final check in TraceCounts finds nothing to log.
                Msg.Clear();
            }
        }
        #endregion Helper methods


    }
}

using System;
using System.Collections.Generic;
using ClubContractsLib;
using LandaRia;
using VPEnumsLib;
using Xunit;
using Models = LorsaVik.Models;
using Msg = VPAPIMessagesLib;

namespace Parts.Tests
{
    public class ClubContractsTests
    {
        [Fact]
        public void ICMUpdatesListEachChangeAndCountThem()
        {
            Guid CompId = Guid.NewGuid();
            // The contract's batch: a title holding braces is written as it is.
            var Contract = new ICMUpdates
            {
                UpdatesSentCount = 3,
                ImageUpdates = new List<Models.Image> { new Models.Image { ImageId = 5, Title = "Red {1}" } },
                ImageInCompetitionDeletes = new List<ICMUpdates.CompoundKey2> { new ICMUpdates.CompoundKey2 { GuidKey = CompId, IntKey = 5 } },
                UserDeletes = new List<int> { 9 },
                ClubsInRegionDeletes = new List<ICMUpdates.CompoundKey6> { new ICMUpdates.CompoundKey6 { IntKey1 = 3, IntKey2 = 4 } }, // region, club
                OBSOLETE_CompTypePlaceUpdates = new List<int> { 1 }, // not counted
            };
            // Four counted lists with one entry each give 4. The obsolete list adds nothing.
            Assert.Equal(4, Contract.NumUpdatesPresent);
            string[] Lines = Contract.ToString().Split(Environment.NewLine);
            // One header line plus one line per change. They are asserted as ClubsInRegion, Image,
            // ImageInCompetition, User, not in the order the lists were set above.
            Assert.Equal(5, Lines.Length);
            Assert.StartsWith("ICMUpdates UpdatesSentCount=3, TotalUpdateCount=0, Flags=None", Lines[0]);
            // A CompoundKey6 delete prints only IntKey2 as ClubId. The region key 3 is not shown.
            Assert.Equal("ClubsInRegion Delete ClubId=4", Lines[1]);
            Assert.StartsWith("Image ImageId=5, Title=Red {1}", Lines[2]);
            Assert.Equal($"ImageInCompetition Delete CompetitionId={CompId}, ImageId=5", Lines[3]);
            Assert.Equal("User Delete UserId=9", Lines[4]);

            // The API batch the program sends.
            var Api = new Msg.ICMUpdates
            {
                ImageFileUpdates = new List<Msg.ImageFile> { new Msg.ImageFile() },
                ImageFileDeletes = new List<Guid> { CompId },
                UserInClubUpdates = new List<Msg.UsersInClub> { new Msg.UsersInClub { ClubId = 7, UserId = 8 } },
                ClubsInRegionDeletes = new List<Msg.ICMUpdates.CompoundKey6> { new Msg.ICMUpdates.CompoundKey6 { IntKey1 = 3, IntKey2 = 4 } },
            };
            // ImageFile updates and ImageFile deletes count as two, so four lists give 4 here as
            // well.
            Assert.Equal(4, Api.NumUpdatesPresent);
            // The NewLine right after ClubId=4 checks that nothing follows the club id on that
            // line.
            Assert.Contains("ClubsInRegion Delete ClubId=4" + Environment.NewLine, Api.ToString());
            Assert.Contains($"ImageFile Delete FileId={CompId}", Api.ToString());
        }

        [Theory]
        [InlineData(false, VPEnums.HostingRegions.Australia, "net.tcp://site.hosting-au.example:8006/SPIClubServices/", "https://site.hosting-au.example:8007/SPIClubServices/", "net.tcp://site.hosting-au.example:8008/SPIClubServices4/", 2)]
        [InlineData(true, VPEnums.HostingRegions.Australia, "net.tcp://localhost:8006/SPIClubServices/", "http://localhost:8007/SPIClubServices/", "net.tcp://localhost:8008/SPIClubServices/", 3)]
        public void SyncHelperAddressesFollowTheRegion(bool DebugMode, VPEnums.HostingRegions Region, string Tcp, string Http, string Tcp4, int Count)
        {
            // Debug mode uses localhost, plain http and SPIClubServices for the third address, and
            // returns 3 URIs instead of 2.
            Assert.Equal(Tcp, SyncHelper.TCPUri(DebugMode, Region).ToString());
            Assert.Equal(Http, SyncHelper.HTTPUri(DebugMode, Region).ToString());
            Assert.Equal(Tcp4, SyncHelper.TCPUri4(DebugMode, Region).ToString());
            Assert.Equal(Count, SyncHelper.ServerServiceURIs(DebugMode, Region).Length);
        }

        [Fact]
        public void VPExceptionDataCarriesTheMessage()
        {
            var Data = new VPExceptionData(Core.Instance, new InvalidOperationException("disk gone"));
            Assert.Equal(MELRADEXBase.EventSeverity.Critical, Data.EventSeverity);
            Assert.Contains("disk gone", Data.Message);
            // Above severity 20 the stack trace follows; every line is indented.
            string Text = Data.ToString(2);
            Assert.StartsWith($"  VPExceptionData EventSeverity={Data.EventSeverity}, EventCategory=AppMisc{Environment.NewLine}  Message=", Text);
            Assert.Contains(Environment.NewLine + "  StackTrace=", Text);
            Assert.Contains("disk gone", Data.CreateSPIException(Core.Instance).Message);

            var Custom = new VPExceptionData(12, "Bad input.", MELRADEXBase.EventSeverity.Event_JobSum, MELRADEXBase.EventCategory.AppMisc) { AppValue1 = 7 };
            // This severity adds no stack trace. ErrNumber and AppValue1 follow the category on
            // the first line.
            Assert.Equal($"VPExceptionData EventSeverity=Event_JobSum, EventCategory=AppMisc, ErrNumber=12, AppValue1=7{Environment.NewLine}Message=Bad input.", Custom.ToString());
        }
    }
}

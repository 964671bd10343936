using System;
using System.Collections.Generic;
using LandaRia;
using VPEnumsLib;
using Xunit;
using static VPEnumsLib.VPEnums;

namespace Parts.Tests
{
    public class VPEnumsTests
    {
        [Fact]
        public void HostingRegionsGiveNamesAndURLs()
        {
            Assert.Equal(("Australia, Canberra", "site.hosting-au.example"), (HostingRegionName(HostingRegions.Australia), HostingURL(HostingRegions.Australia)));
            // Unknown falls back to the main host rather than failing.
            Assert.Equal(("Unknown", "main.hosting.example"), (HostingRegionName(HostingRegions.Unknown), HostingURL(HostingRegions.Unknown)));
        }

        [Theory]
        [InlineData("web_accept", Transaction_ProviderTransTypes.web_accept)]
        [InlineData("Web_Accept", Transaction_ProviderTransTypes.Unknown)]
        public void PayPalTransactionTypesParseExactly(string TxnType, Transaction_ProviderTransTypes Expected)
        {
            Assert.Equal(Expected, Get_PayPal_txn_type(TxnType));
        }

        [Fact]
        public void OrgTimeZoneConvertsBothWays()
        {
            TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            // July is daylight time, UTC-4, so 16:00 UTC is 12:00 local.
            Assert.Equal(new DateTime(2024, 7, 1, 12, 0, 0), OrgLocalTime(new DateTime(2024, 7, 1, 16, 0, 0, DateTimeKind.Utc), Zone));
            // The Local kind is not honoured: 12:00 is read as time in Zone, whatever the
            // machine's zone is.
            Assert.Equal(new DateTime(2024, 7, 1, 16, 0, 0), OrgUTCDateFromLocal(new DateTime(2024, 7, 1, 12, 0, 0, DateTimeKind.Local), Zone));
            // 02:30 does not exist on the spring-forward day: midnight of that day is converted instead.
            Assert.Equal(new DateTime(2024, 3, 10, 5, 0, 0), OrgUTCDateFromLocal(new DateTime(2024, 3, 10, 2, 30, 0), Zone));
            // DBDateZero passes through both ways unchanged and formats as an empty string.
            Assert.Equal(MELRADEXBase.DBDateZero, OrgLocalTime(MELRADEXBase.DBDateZero, Zone));
            Assert.Equal(MELRADEXBase.DBDateZero, OrgUTCDateFromLocal(MELRADEXBase.DBDateZero, Zone));
            // January is standard time, UTC-5, so 12:00 becomes 07:00, with the zone's
            // abbreviation appended.
            Assert.Equal("2024-01-15 07:00 EST", OrgLocalTimeFormatted(new DateTime(2024, 1, 15, 12, 0, 0), Zone, "yyyy-MM-dd HH:mm"));
            Assert.Equal("2024-07-01 12:00 EDT", OrgLocalTimeFormatted(new DateTime(2024, 7, 1, 16, 0, 0), Zone, "yyyy-MM-dd HH:mm"));
            Assert.Equal("", OrgLocalTimeFormatted(MELRADEXBase.DBDateZero, Zone));
        }

        /// <summary>
        /// With 3 of 5, empty brackets are filled and a bare or "n of m" number is replaced. With
        /// no number bracket the value is put in front, and SeqId 0 leaves the title alone.
        /// </summary>
        [Theory]
        [InlineData("Dawn []", 1, "Dawn [3 of 5]")]
        [InlineData("Dawn [2 of 3] again", 1, "Dawn [3 of 5] again")]
        [InlineData("[2]Dawn", 1, "[3 of 5]Dawn")]
        [InlineData("Dawn [red]", 1, "[3 of 5] Dawn [red]")]
        [InlineData("Dawn [2]", 0, "Dawn [2]")]
        public void ImageTitlesGetTheirSequenceNumber(string Title, int SeqId, string Expected)
        {
            Assert.Equal(Expected, FormatImageTitle(Title, SeqId, 3, 5));
        }

        /// <summary>
        /// Fields run code~title~author!org~id, and "--" also separates them. "_" turns to a space,
        /// org is upper-cased, and "&lt;2&gt;" becomes "[2]". A bracketed number becomes the
        /// sequence and leaves "[]", but [-1] does not count. The outputs are reset even when the
        /// name is refused.
        /// </summary>
        [Theory]
        [InlineData("~E1~Sun_set[2]x~Jane!abc~42.JPG", "", "E1", "Sun set [] x", "Jane", "ABC", "42", 2)]
        [InlineData("Dawn [-1] [7].jpeg", "", "", "Dawn [-1] []", "", "", "", 7)]
        [InlineData("Sunset--Jane--4<2>.jpg", "", "", "Sunset", "Jane", "", "4[2]", 0)]
        [InlineData("Sunset~Jane.jpe", "", "", "Sunset", "Jane", "", "", 0)]
        [InlineData("Sunset.png", "Your file name does not end with .jpg or .jpeg: Sunset.png", "", "", "", "", "", 0)]
        public void ImageFileNamesAreParsed(string FileName, string Message, string Code, string Title, string Author, string Org, string AuthorsId, int Seq)
        {
            string T = null, Id = null, A = null, O = null, C = null;
            int S = -1;
            Assert.Equal(Message, ParseImageFileName(FileName, ref T, ref Id, ref A, ref O, ref C, ref S));
            Assert.Equal((Code, Title, Author, Org, AuthorsId, Seq), (C, T, A, O, Id, S));
        }

        [Fact]
        public void HostedImageAndBlobNamesFolderByTenThousand()
        {
            Guid FileId = new Guid("00000000-0000-0000-0000-000000000001");
            Assert.Equal(@"\12\123456T.jpg", HostedImageFileName(123456, Guid.Empty));
            Assert.Equal(@"\0\99I00000000-0000-0000-0000-000000000001.jpg", HostedImageFileName(99, FileId));
            Assert.Equal("Images/12/123456T.jpg", HostedBlobImageFileName(123456, Guid.Empty));
            Assert.Equal("Images/0/99I00000000-0000-0000-0000-000000000001.jpg", HostedBlobImageFileName(99, FileId));
        }

        [Fact]
        public void ListForSQLInQuotesGuidsOnly()
        {
            // Numbers go in bare and Guids quoted; an empty list gives an empty string.
            Assert.Equal("1,2,3", ListForSQLIn(new List<int> { 1, 2, 3 }));
            Assert.Equal("'00000000-0000-0000-0000-000000000001','00000000-0000-0000-0000-000000000002'",
                ListForSQLIn(new List<Guid> { new Guid("00000000-0000-0000-0000-000000000001"), new Guid("00000000-0000-0000-0000-000000000002") }));
            Assert.Equal("", ListForSQLIn(new List<string>()));
        }
    }
}

using System;
using VallaDex;
using Xunit;
using static VallaDex.SPIBaseW;

namespace Parts.Tests
{
    public class VallaDexTests
    {
        private static readonly SPIBaseW Win = new SPIBaseW(Core.Instance);

        private static SPIPathParts Split(string PathText, bool ConvertToUNC = true, bool TestNetWare = false, bool TestBanyan = false)
        {
            SPIPathParts Parts = new SPIPathParts();
            // DontVerify lets these made-up paths be split.
            Win.SPI_SplitPath(PathText, ref Parts, PathPartFlags.DontVerify, false, false, ConvertToUNC, TestNetWare, TestBanyan);
            return Parts;
        }

        /// <summary>
        /// The \\?\UNC\ prefix is dropped, and only the last dot starts the extension. A dot name
        /// right under the share is taken as a folder, but one level deeper as a file with an empty
        /// extension.
        /// </summary>
        [Theory]
        [InlineData(@"\\srv\share\d\f.txt", "srv", "share", @"\\srv\share", @"\d\", "f", ".txt", SPIPathTypes.PathIsFile)]
        [InlineData(@"\\?\UNC\srv\share\d\a.b.c", "srv", "share", @"\\srv\share", @"\d\", "a.b", ".c", SPIPathTypes.PathIsFile)]
        [InlineData(@"\\srv\share\dir\", "srv", "share", @"\\srv\share", @"\dir\", null, null, SPIPathTypes.PathIsDir)]
        [InlineData(@"\\srv\share", "srv", "share", @"\\srv\share", @"\", null, null, SPIPathTypes.PathIsShare)]
        [InlineData(@"\\srv\share\.profile", "srv", "share", @"\\srv\share", @"\.profile\", null, null, SPIPathTypes.PathIsDir)]
        [InlineData(@"\\srv\share\d\.profile", "srv", "share", @"\\srv\share", @"\d\", ".profile", "", SPIPathTypes.PathIsFile)]
        public void SplitPathTakesUNCPathsApart(string PathText, string Server, string Share, string Drive, string Dir, string File, string Ext, SPIPathTypes Type)
        {
            SPIPathParts Parts = Split(PathText);
            Assert.True(Parts.IsUNC);
            Assert.Equal((Server, Share, Drive, Dir, File, Ext, Type),
                (Parts.ServerName, Parts.ShareName, Parts.Drive, Parts.Directory, Parts.File, Parts.Ext, Parts.PathType));
        }

        [Fact]
        public void SplitPathFindsNetWareAndBanyanServers()
        {
            // For NetWare the server is the share text before "_"; for Banyan it is the text
            // before the first "@".
            SPIPathParts Parts = Split(@"\\TREE\SRV_VOL.OU\dir\f.txt", TestNetWare: true);
            Assert.Equal(("TREE", "SRV", @"\\TREE\SRV_VOL.OU", @"\dir\", "f"), (Parts.NDSTree, Parts.ServerName, Parts.Drive, Parts.Directory, Parts.File));
            Parts = Split(@"\\host\svc@grp@org\dir\f.txt", TestBanyan: true);
            Assert.Equal(("svc", "svc@grp@org", @"\\host\svc@grp@org", @"\dir\"), (Parts.ServerName, Parts.ShareName, Parts.Drive, Parts.Directory));
        }

        [Fact]
        public void SplitPathTakesURLsAndDrivePathsApart()
        {
            SPIPathParts Parts = Split("ftp://host/dir/sub/f.txt");
            Assert.True(Parts.IsFTP);
            // The drive of a URL is protocol plus host, and the directory keeps forward slashes.
            Assert.Equal(("ftp://", "host", "ftp://host", "/dir/sub/", "f", ".txt", SPIPathTypes.PathIsFile),
                (Parts.ProtocolStr, Parts.ServerName, Parts.Drive, Parts.Directory, Parts.File, Parts.Ext, Parts.PathType));

            // A drive path is turned into UNC through the Windows network API; that step is left out here.
            Parts = Split(@"C:\dir\f.txt", ConvertToUNC: false);
            Assert.False(Parts.IsUNC);
            Assert.Equal(("C:", @"\dir\", "f", ".txt", SPIPathTypes.PathIsFile), (Parts.Drive, Parts.Directory, Parts.File, Parts.Ext, Parts.PathType));
            // A local drive path gets this computer's name as its server.
            Assert.Equal(Core.Instance.MELRADEX_GetComputerName(), Parts.ServerName);
            Assert.Equal(SPIPathTypes.PathIsDrive, Split(@"C:\", ConvertToUNC: false).PathType);

            // Relative and empty paths stop before a type is set.
            Assert.Equal(0, (int)Split(@"dir\f.txt").PathType);
            Assert.Null(Split("  ").Path);
        }

        [Fact]
        public void SplitPathReportsAFailureAsMELRADEXException()
        {
            SPIPathParts Parts = new SPIPathParts();
            // An embedded NUL fails the split, and the failure surfaces as a MELRADEXException.
            Assert.Throws<LandaRia.MELRADEXException>(() => Win.SPI_SplitPath("a\0b", ref Parts, FullPath: true));
        }

        [Fact]
        public void MachineNamesCompareWithoutCaseAndByDomainOnlyWhenBothHaveOne()
        {
            // Names match without case. Domains count only when both sides have one, so "pc1"
            // equals "D\PC1", while D and E differ.
            MachineName Pc = new MachineName("pc1");
            Assert.True(Pc.Equals(new MachineName("D", "PC1"), Pc));
            Assert.True(Pc.Equals(new MachineName("d", "Pc1"), new MachineName("D", "PC1")));
            Assert.False(Pc.Equals(new MachineName("D", "PC1"), new MachineName("E", "PC1")));
            Assert.Equal(0, new MachineName("D", "PC1").CompareTo(Pc));
            // Domains order first here, so A\PC2 sorts before B\PC1.
            Assert.True(new MachineName("A", "PC2").CompareTo(new MachineName("B", "PC1")) < 0);
            Assert.True(new MachineName("pc1").CompareTo(new MachineName("PC2")) < 0);
            Assert.Equal(@"D\pc1", new MachineName("D", "pc1") { IncludeDomainInDisplayName = true }.DisplayName);
        }
    }
}

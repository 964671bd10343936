using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using IxlaLia;
using LandaRia;
using Xunit;

namespace Parts.Tests
{
    public class IxlaLiaTests
    {
        /// <summary>
        /// SPIAdoNet's constructor ends with the signature check, which refuses this build. The
        /// constructor is run on an object made beforehand, so that object is kept behind the
        /// refusal, like the core in Core.cs.
        /// </summary>
        private static SPIAdoNet NewAdoNet()
        {
            MELRADEXBase Core = Parts.Tests.Core.Instance;
            // GetUninitializedObject runs no constructor, and every field starts at its default.
            var Ado = (SPIAdoNet)RuntimeHelpers.GetUninitializedObject(typeof(SPIAdoNet));
            // Invoke on an existing object runs the constructor on it and wraps its exception in
            // TargetInvocationException. The assert fails if the check stops refusing.
            Assert.Throws<TargetInvocationException>(() => typeof(SPIAdoNet).GetConstructor(new[] { typeof(MELRADEXBase) }).Invoke(Ado, new object[] { Core }));
            return Ado;
        }

        [Fact]
        public void ConnectionStringsAreBuiltFromTheSettings()
        {
            SPIAdoNet Ado = NewAdoNet();
            Ado.SaveConnectionInfo(JetPath: "/data/club.mdb");
            Assert.True(Ado.IsJet);
            Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=/data/club.mdb;", Ado.DBConnString);
            Ado.ConnectionPooling = false;
            // With pooling off, the Jet string ends with OLE DB Services = -4.
            Assert.EndsWith(";OLE DB Services = -4;", Ado.DBConnString);

            // A database name wins over the Jet path; a local server alias becomes this computer's name.
            Ado.ConnectionPooling = true;
            // "(local)\SQLEXPRESS" becomes "{Machine}\sqlexpress": the alias is replaced and the
            // instance name is lowercased.
            Ado.SaveConnectionInfo("", "(local)", "/data/club.mdb", @"(local)\SQLEXPRESS", "ICM");
            string Machine = Core.Instance.MELRADEX_GetComputerName();
            Assert.True(Ado.IsSqlServer);
            Assert.Equal($@"Data Source={Machine}\sqlexpress;Failover Partner={Machine};Initial Catalog=ICM;Integrated Security=True;Multiple Active Result Sets=True", Ado.DBConnString);

            // A given string in the form built above is read back into its server and database.
            Ado.DBConnString = "Data Source=server;Initial Catalog=ICM;Integrated Security=True";
            Assert.Equal(("server", "ICM"), (Ado.SQLServerName, Ado.SQLDBName));
        }

        [Fact]
        public void ConnectionInfoIsSavedToItsFileAndReadBack()
        {
            string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            try
            {
                SPIAdoNet Saved = NewAdoNet();
                Saved.DBInfoFolder = Folder;
                Saved.SaveConnectionInfo("", "partner", "", "server", "ICM");
                Saved.WriteConnectionInfo();

                SPIAdoNet Loaded = NewAdoNet();
                Loaded.DBInfoFolder = Folder;
                // Called with no arguments, it reads back what Saved wrote to the same folder.
                Loaded.SaveConnectionInfo();
                Assert.Equal(("server", "ICM", "partner", Saved.DBConnString), (Loaded.SQLServerName, Loaded.SQLDBName, Loaded.SQLFailoverPartner, Loaded.DBConnString));
            }
            finally
            {
                // The recursive delete runs even when an assert fails.
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void SQLIsFormattedForTheProvider()
        {
            SPIAdoNet Ado = NewAdoNet();
            const string SQL = "<DELETE *> FROM T WHERE Name = <N>'<1>' AND D > <DATEQUOTE><2><DATEQUOTE> AND F = <True>";
            Ado.SaveConnectionInfo(SQLServerName: "server", SQLDBName: "ICM");
            // For SQL Server, <DELETE *> gives DELETE, <N> gives N, the quote in O'Brien is
            // doubled, <DATEQUOTE> gives ' and <True> gives 1. With the object array, values go in
            // as given, and the N prefix and the quotes around <1> are dropped.
            Assert.Equal("DELETE FROM T WHERE Name = N'O''Brien' AND D > '2021-03-04' AND F = 1", Ado.FormatSQLCommands(SQL, new[] { "O'Brien", "2021-03-04" }));
            Assert.Equal("DELETE FROM T WHERE Name = O'Brien AND D > 2021-03-04 AND F = 1", Ado.FormatSQLCommands(SQL, null, true, new object[] { "O'Brien", "2021-03-04" }));
            Ado.SaveConnectionInfo(JetPath: "/data/club.mdb");
            // For Jet, DELETE keeps its *, there is no N prefix, dates sit between # and true is
            // True.
            Assert.Equal("DELETE * FROM T WHERE Name = 'O''Brien' AND D > #2021-03-04# AND F = True", Ado.FormatSQLCommands(SQL, new[] { "O'Brien", "2021-03-04" }));
        }

        [Fact]
        public void LikePatternsAreTranslatedAndEscaped()
        {
            SPIAdoNet Ado = NewAdoNet();
            // * becomes % and ? becomes _.
            Assert.Equal("Sun%set_", Ado.SqlLike("Sun*set?"));
            // %, _ and [ are wrapped in brackets so that LIKE matches them literally.
            Assert.Equal("50[%] off [_][[]x]", Ado.SqlRemoveLikeCharacters("50% off _[x]"));
        }

        [Fact]
        public void DatesAreWrittenForTheProviderFromTheDatabaseZero()
        {
            SPIAdoNet Ado = NewAdoNet();
            Ado.SaveConnectionInfo(SQLServerName: "server", SQLDBName: "ICM");
            var When = new DateTime(2021, 3, 4, 5, 6, 7);
            // Style 120 is the SQL Server format yyyy-mm-dd hh:mi:ss.
            Assert.Equal("Convert(DateTime,'2021-03-04 05:06:07',120)", Ado.SQLDateTime(When));
            Assert.Equal("{ts'2021-03-04 05:06:07'}", Ado.SQLDateTime(When, true));
            // The day before 1900-01-01 counts from 1899-12-30 and is moved onto 1900-01-01.
            Assert.Equal("{ts'1900-01-02 10:00:00'}", Ado.SQLDateTime(new DateTime(1899, 12, 31, 10, 0, 0), true));
            Ado.SaveConnectionInfo(JetPath: "/data/club.mdb");
            Assert.Equal("#2021-03-04 05:06:07#", Ado.SQLDateTime(When, true));
        }

        /// <summary>
        /// Each number is a base followed by its check digit: 1244 is base 124 with digit 4. Per
        /// the data notes, a base whose digit would be 10 or 11 is skipped.
        /// </summary>
        [Theory]
        [InlineData(1230, 1244)]
        [InlineData(50, 78)]     // base 6 would take check digit 10
        [InlineData(1250, 1279)] // base 126 would take check digit 11
        public void Mod11NumbersAreHandedOutFromTheReservedBlock(int Last, int Next)
        {
            SPIAdoNet Ado = NewAdoNet();
            int NextNum = Last, EndOfRange = 99999;
            Assert.Equal(Next, Ado.ControlNumIncrement("Item", 1, true, ref NextNum, ref EndOfRange));
            Assert.Equal(Next, NextNum);
        }
    }
}

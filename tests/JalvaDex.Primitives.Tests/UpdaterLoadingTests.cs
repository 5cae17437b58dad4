/*
 * Tests that read updater definitions and embedded SQL resources from the compiled test and
 * library assemblies in the output folder. The expected names and texts match the two updater
 * classes declared next to these tests and the resources built into the test assembly.
 */
using System;
using System.IO;
using System.Linq;
using JalvaDex.Primitives;
using Xunit;

namespace JalvaDex.Primitives.Tests
{
    public class UpdaterLoadingTests
    {
        // xunit shadow-copies the test assembly, so the files are taken from the output folder.
        public static readonly string TestAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalvaDex.Primitives.Tests.dll");
        /// <summary>
        /// The library assembly has no upgrade scripts, so it serves as the negative case for
        /// IsUpdater.
        /// </summary>
        public static readonly string LibraryAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalvaDex.Primitives.dll");

        [Fact]
        public void LoadFromAssembly_FindsSubclasses()
        {
            // Names are sorted so the assertion does not depend on the order LoadFromAssembly
            // returns the instances in.
            string[] names = SQLUpdaterData.LoadFromAssembly(TestAssembly).Select(d => d.GetType().Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "OsobyUpdater", "Produkt__SBiznes2_0__SBiznes4_0" }, names);
        }

        [Fact]
        public void SBiznesLoadFromAssembly_ReturnsSBiznesUpdaterOnlyFromReferencingAssembly()
        {
            // Assert.Single fails on zero or several results. Only the SBiznes subclass is
            // expected, not OsobyUpdater.
            SQLUpdaterDataSBiznes data = Assert.Single(SQLUpdaterDataSBiznes.LoadFromAssembly(TestAssembly));
            Assert.Equal("Produkt", data.Produkt);
            Assert.Equal("SBiznes2_0", data.VersjaFrom);
            Assert.Equal("SBiznes4_0", data.VersjaTo);

            // An assembly with no updater subclasses must give an empty result, not an exception.
            Assert.Empty(SQLUpdaterDataSBiznes.LoadFromAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xunit.assert.dll")));
        }

        [Fact]
        public void Read_SortsResourcesAndReadsTexts()
        {
            SQLUpdaterOptions opts = SQLUpdaterOptions.Read(TestAssembly);
            // The expected order, 01 before 02, comes from the numeric prefixes of the resource
            // names.
            Assert.Equal(new[] { "JalvaDex.01_osoby.sql", "JalvaDex.02_osoby.sql" }, opts.UpgradeScripts.ToArray());
            Assert.Equal(SQLUpdaterOptions.RESOURCE_DB_TEST, opts.ScriptTest);
            Assert.Equal(SQLUpdaterOptions.RESOURCE_DB_LIST, opts.ScriptListDatabase);

            Assert.Equal("Uruchom ponownie serwer SQL: zażółć gęślą jaźń\n", opts.GetNotkaText());
            Assert.Equal("Dodaje tabelę osób i dwie osoby.\n", opts.GetInfoText());
            // Compared with the joined CheckScript text in the old-version test, these pieces are
            // what is left once each "\nGO" is cut out.
            Assert.Equal(new[] { "SELECT ''", "\nSELECT 'Wymagana wersja 2' FROM wersja WHERE numer < 2\n" }, opts.GetDbCheckScripts());
            Assert.Equal(new[] { "SELECT name FROM sys.databases\n" }, opts.GetDbListScripts());
        }

        [Fact]
        public void IsUpdater_OnlyForAssemblyWithUpgradeScripts()
        {
            Assert.True(SQLUpdaterOptions.IsUpdater(TestAssembly));
            Assert.False(SQLUpdaterOptions.IsUpdater(LibraryAssembly));

            // A plain text file must make IsUpdater return false rather than throw.
            string notAssembly = Path.GetTempFileName();
            File.WriteAllText(notAssembly, "to nie jest plik wykonywalny");
            Assert.False(SQLUpdaterOptions.IsUpdater(notAssembly));
            File.Delete(notAssembly);
        }

        [Fact]
        public void LoadFromOldVersion_GivesScriptTexts()
        {
            // The base and SBiznes loaders are expected to give the same content for the same
            // assembly.
            SQLUpdaterData[] all = { SQLUpdaterData.LoadFromOldVersion(TestAssembly), SQLUpdaterDataSBiznes.LoadFromOldVersion(TestAssembly) };
            foreach (SQLUpdaterData data in all)
            {
                Assert.Equal(new[] { "1", "2" }, data.Scripts.Keys.ToArray());
                Assert.Equal("INSERT INTO osoby VALUES (2, 'Jan')\n", data.Scripts["2"]);
                Assert.StartsWith("CREATE TABLE osoby", data.Scripts["1"]);
                Assert.Equal("SELECT ''\nGO\nSELECT 'Wymagana wersja 2' FROM wersja WHERE numer < 2\n", data.CheckScript);
                Assert.Equal("Uruchom ponownie serwer SQL: zażółć gęślą jaźń\n", data.Notka);
            }
        }

        [Fact]
        public void FileName_FromPathOrEmpty()
        {
            Assert.Equal("dbTest.sql", new FileInfo(Path.Combine("skrypty", FileInfo.FILE_NAME_DB_TEST)).FileName);
            // A null path must give an empty file name instead of throwing.
            Assert.Equal("", new FileInfo(null).FileName);
        }
    }
}

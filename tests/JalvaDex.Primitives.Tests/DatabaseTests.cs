/*
 * Tests SQLUpdaterMain and SQLUpdaterOptions against the in-process TDS server, which runs each
 * batch on SQLite. One server is started for the class and shared by every test here and by
 * ExampleTests, through ConnectionString, Scalar and NewDatabase. Each test uses a fresh database
 * name, so tests never see each other's tables. The tests cover upgrade with progress and log, a
 * failing statement, the version check, and reindexing.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using JalvaDex.Primitives;
using SqlServer;
using Xunit;

namespace JalvaDex.Primitives.Tests
{
    /// <summary>
    /// Check, upgrade and reindex against the SQL Server stand-in, started in-process on a free port.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// The static initializer starts the server once, when the type is first used. Port 0 takes
        /// a free port, which is read back through Port.
        /// </summary>
        private static readonly TdsServer Server = StartServer();

        private static TdsServer StartServer()
        {
            TdsServer server = new TdsServer(0);
            server.Start();
            return server;
        }

        public static string ConnectionString(string db)
        {
            // Encrypt=false matches the server's prelogin answer that encryption is not supported.
            // The server does not check the user and password.
            return "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=" + db + ";User ID=sa;Password=sa;Encrypt=false";
        }

        private static SqlConnection Open(string db)
        {
            SqlConnection conn = new SqlConnection(ConnectionString(db));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Each call opens its own connection. The server returns every column as text, so COUNT(*)
        /// comes back as "2", and a null result becomes "" through Convert.ToString.
        /// </summary>
        public static string Scalar(string db, string sql)
        {
            using (SqlConnection conn = Open(db))
            using (SqlCommand command = new SqlCommand(sql, conn))
                return Convert.ToString(command.ExecuteScalar());
        }

        public static string NewDatabase()
        {
            // Format "N" gives 32 hex digits without hyphens, so the name needs no quoting; on the
            // server, a new name means a new empty database.
            return "baza_" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void Upgrade_RunsEveryScriptOfEachUpdaterKind()
        {
            string assembly = UpdaterLoadingTests.TestAssembly;
            SQLUpdaterMain[] mains = { new SQLUpdaterMain(new OsobyUpdater()), new SQLUpdaterMain(SQLUpdaterData.LoadFromOldVersion(assembly)) };
            foreach (SQLUpdaterMain main in mains)
                AssertUpgrades((conn, db, log, handler) => { main.File_log = log; main.Upgrade(conn, db, handler); });
            SQLUpdaterOptions opts = SQLUpdaterOptions.Read(assembly);
            AssertUpgrades((conn, db, log, handler) => { opts.File_log = log; opts.Upgrade(conn, db, handler); });
        }

        private static void AssertUpgrades(Action<SqlConnection, string, string, ProgressChangedEventHandler> upgrade)
        {
            string db = NewDatabase(), log = Path.GetTempFileName();
            // Starting at -1 shows that the handler was called and that its last reported value
            // was 100.
            int progress = -1;
            using (SqlConnection conn = Open(db))
                upgrade(conn, db, log, (sender, e) => progress = e.ProgressPercentage);

            Assert.Equal("2", Scalar(db, "SELECT COUNT(*) FROM osoby"));
            Assert.Equal(100, progress);
            string text = File.ReadAllText(log);
            Assert.Contains("SCRIPT 1 GO", text);
            Assert.Contains("INSERT INTO osoby VALUES (1, 'Anna')", text);
            File.Delete(log);
        }

        [Fact]
        public void Upgrade_BadStatementThrowsNamingDatabaseAndLogsLine()
        {
            OsobyUpdater data = new OsobyUpdater();
            // Adds a third script whose INSERT the test expects to fail on the server.
            data.Scripts.Add("3", "INSERT INTO brak VALUES (1)");
            SQLUpdaterMain main = new SQLUpdaterMain(data) { File_log = Path.GetTempFileName() };
            string db = NewDatabase();

            using (SqlConnection conn = Open(db))
            {
                // The failure is wrapped: the outer Exception names the database in quotes, and
                // the inner one is the SqlException built from the server's ERROR token.
                Exception ex = Assert.Throws<Exception>(() => main.Upgrade(conn, db, null));
                Assert.Contains("'" + db + "'", ex.Message);
                Assert.IsType<SqlException>(ex.InnerException);
            }
            string log = File.ReadAllText(main.File_log);
            Assert.Contains("Błąd", log);
            // "Linia: 1" matches the line number the server reports for every error.
            Assert.Contains("Linia: 1", log);
            File.Delete(main.File_log);
        }

        [Fact]
        public void UpgradeCheck_ReturnsMessageUntilConditionHolds()
        {
            SQLUpdaterMain main = new SQLUpdaterMain(new OsobyUpdater());
            SQLUpdaterOptions opts = SQLUpdaterOptions.Read(UpdaterLoadingTests.TestAssembly);
            string db = NewDatabase();
            using (SqlConnection conn = Open(db))
            {
                // Without a wersja table the check throws instead of returning a message; version
                // 1 gives the message and version 2 gives "", for both main and opts.
                Exception ex = Assert.Throws<Exception>(() => main.UpgradeCheck(conn, db));
                Assert.Contains("'" + db + "'", ex.Message);

                new SqlCommand("CREATE TABLE wersja (numer INT); INSERT INTO wersja VALUES (1)", conn).ExecuteNonQuery();
                Assert.Equal("Wymagana wersja 2", main.UpgradeCheck(conn, db));
                Assert.Equal("Wymagana wersja 2", opts.UpgradeCheck(conn, db));

                new SqlCommand("UPDATE wersja SET numer = 2", conn).ExecuteNonQuery();
                Assert.Equal("", main.UpgradeCheck(conn, db));
                Assert.Equal("", opts.UpgradeCheck(conn, db));
            }
        }

        [Fact]
        public void DBReindex_RebuildsIndexesAndStatistics()
        {
            SQLUpdaterMain main = new SQLUpdaterMain(new OsobyUpdater()) { File_log = Path.GetTempFileName() };
            string db = NewDatabase();
            using (SqlConnection conn = Open(db))
            {
                main.Upgrade(conn, db, null);
                main.DBReindex(conn, db);
            }
            // sqlite_stat1 is filled by SQLite's ANALYZE, which is the server's translation of
            // sp_updatestats, so a non-zero count for osoby shows that statistics were built.
            Assert.NotEqual("0", Scalar(db, "SELECT COUNT(*) FROM sqlite_stat1 WHERE tbl = 'osoby'"));
            Assert.Contains("REINDEX BAZY DANYCH", File.ReadAllText(main.File_log));
            File.Delete(main.File_log);
        }
    }
}

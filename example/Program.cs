/*
 * Builds an updater executable from a folder of .sql scripts and then uses it to upgrade a
 * database. Main takes three arguments: a connection string, a script folder, and an output path
 * without ".exe". It points the options at the check, list, note and info files in that folder and
 * adds every other .sql file as an upgrade script. It then compiles the updater, confirms the
 * result is one, and reloads its data from the built file. Check, upgrade and reindex all run over
 * one open connection. Exit code 0 means success, 2 means the check returned a message, and 1
 * means bad usage or any exception.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.IO;
using JalvaDex.Primitives;
using FileInfo = JalvaDex.Primitives.FileInfo;

namespace JalvaDex
{
    /// <summary>
    /// Przykład: budowa aktualizatora ze skryptów katalogu i aktualizacja nim bazy danych
    /// Example.exe "connection string" katalog_skryptów plik_wynikowy (bez .exe)
    /// Uruchamiany z katalogu stubs/, w którym Compile znajduje kompilator.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Użycie: Example.exe \"<connection string>\" <katalog skryptów> <plik wynikowy>");
                return 1;
            }
            try
            {
                string folder = args[1], output = args[2];
                SQLUpdaterOptions opts = new SQLUpdaterOptions();
                opts.ScriptTest = Path.Combine(folder, FileInfo.FILE_NAME_DB_TEST);
                opts.ScriptListDatabase = Path.Combine(folder, FileInfo.FILE_NAME_DB_LIST);
                opts.Notka = Path.Combine(folder, FileInfo.FILE_NAME_NOTKA);
                opts.Info = Path.Combine(folder, FileInfo.FILE_NAME_INFO);
                string[] scripts = Directory.GetFiles(folder, "*.sql");
                // Ordinal order is independent of culture, so "01_a.sql" comes before "10_b.sql"
                // and uppercase names sort before lowercase ones; UpgradeScripts receives the
                // scripts in this order.
                Array.Sort(scripts, StringComparer.Ordinal);
                foreach (string script in scripts)
                {
                    FileInfo file = new FileInfo(script);
                    Console.WriteLine(file.FileName);
                    // The check and list scripts are already set by path above, so they are kept
                    // out of the upgrade list; the name comparison is exact and case-sensitive.
                    if (file.FileName != FileInfo.FILE_NAME_DB_TEST && file.FileName != FileInfo.FILE_NAME_DB_LIST)
                        opts.UpgradeScripts.Add(script);
                }

                opts.Compile(output, "JalvaDex.Resources.ikona.ico");
                // The rest of Main expects the compiled file at output + ".exe".
                if (!SQLUpdaterOptions.IsUpdater(output + ".exe"))
                    throw new Exception("Plik " + output + ".exe nie jest aktualizatorem");
                Console.WriteLine("Zbudowano " + output + ".exe");

                // The data is read back from the built executable, so the upgrade runs what was
                // compiled rather than the options held in memory.
                SQLUpdaterData data = SQLUpdaterData.LoadFromOldVersion(output + ".exe");
                SQLUpdaterMain main = new SQLUpdaterMain(data);
                main.File_log = output + ".log";
                using (SqlConnection conn = new SqlConnection(args[0]))
                {
                    conn.Open();
                    string msg = main.UpgradeCheck(conn, conn.Database);
                    // An empty string means the check passed; any other text stops before any
                    // script runs. UpgradeCheck can also throw, which ends in the catch with code
                    // 1.
                    if (msg != "")
                    {
                        Console.Error.WriteLine(msg);
                        return 2;
                    }
                    main.Upgrade(conn, conn.Database, delegate(object sender, ProgressChangedEventArgs e) { Console.WriteLine(e.ProgressPercentage + "%"); });
                    main.DBReindex(conn, conn.Database);
                }
                Console.WriteLine(data.Notka);
                return 0;
            }
            catch (Exception ex)
            {
                // Compile, connection and script failures all land here with exit code 1, which
                // ExampleTests expects for a failing compiler.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}

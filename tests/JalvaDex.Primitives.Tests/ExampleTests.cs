/*
 * Runs the built Example.exe under mono as a child process against the server shared with
 * DatabaseTests. One test does a full build and upgrade, one uses a folder without the check
 * script, and one uses a compiler that prints more than a pipe holds. Root is five directory
 * levels above the test output folder. Unless told otherwise, the child runs in stubs/.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using JalvaDex.Primitives;
using Xunit;

namespace JalvaDex.Primitives.Tests
{
    /// <summary>
    /// Building an updater through the example, run with mono from stubs/ (where Compile finds the compiler stand-in).
    /// </summary>
    public class ExampleTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        private static int RunExample(string folder, string db, string output, out string text)
        {
            return RunExample(Path.Combine(Root, "stubs"), folder, db, output, out text);
        }

        private static int RunExample(string workingDirectory, string folder, string db, string output, out string text)
        {
            // Every argument is quoted, so a path with a space, such as "Nowa aktualizacja",
            // reaches Example.exe as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe"), DatabaseTests.ConnectionString(db), folder, output));
            info.WorkingDirectory = workingDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process example = Process.Start(info))
            {
                Task<string> error = example.StandardError.ReadToEndAsync();
                // The wait is limited to 60 seconds; a process that is still running is killed and
                // reported as -1.
                bool exited = example.WaitForExit(60000);
                if (!exited)
                    example.Kill();
                // Standard output and standard error are joined, so a failed assertion shows both.
                text = example.StandardOutput.ReadToEnd() + error.Result;
                return exited ? example.ExitCode : -1;
            }
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void Example_BuildsUpdaterAndUpgradesDatabase()
        {
            string db = DatabaseTests.NewDatabase(), output = Path.Combine(NewFolder(), "Nowa aktualizacja"), text;
            Assert.True(RunExample(Path.Combine(Root, "example", "scripts"), db, output, out text) == 0, text);

            Assert.True(SQLUpdaterOptions.IsUpdater(output + ".exe"));
            // The info text built from the example's scripts folder must begin with this phrase,
            // and the upgrade must leave two rows in klienci.
            Assert.StartsWith("Dodaje tabelę klientów", SQLUpdaterOptions.Read(output + ".exe").GetInfoText());
            Assert.Equal("2", DatabaseTests.Scalar(db, "SELECT COUNT(*) FROM klienci"));
        }

        [Fact]
        public void Example_FolderWithoutCheckScriptFails()
        {
            string folder = NewFolder(), text;
            // This folder has a single upgrade script and no check file, so the example must fail
            // and name the missing check file in its output.
            File.WriteAllText(Path.Combine(folder, "01_klienci.sql"), "SELECT 1");
            Assert.NotEqual(0, RunExample(folder, DatabaseTests.NewDatabase(), Path.Combine(folder, "Aktualizacja"), out text));
            Assert.Contains(FileInfo.FILE_NAME_DB_TEST, text);
        }

        [Fact]
        public void Example_CompilerWithLongOutputFails()
        {
            // A compiler that prints more than a pipe holds, run from a folder of its own
            string folder = NewFolder(), compiler = Path.Combine(folder, "C:/Windows/Microsoft.NET/Framework/v2.0.50727/csc.exe"), text;
            // The fake compiler is a shell script printing 20000 lines. One copy sits under nested
            // "C:/Windows/..." folders and one is a single file whose name contains backslashes,
            // which Unix treats as ordinary characters, so a relative lookup finds whichever form
            // Compile uses.
            Directory.CreateDirectory(Path.GetDirectoryName(compiler));
            File.WriteAllText(compiler, "#!/bin/sh\nseq 1 20000\n");
            Process.Start("chmod", "+x \"" + compiler + "\"").WaitForExit();
            File.Copy(compiler, Path.Combine(folder, @"C:\Windows\Microsoft.NET\Framework\v2.0.50727\csc.exe"));

            // Exit code 1 comes from the example's catch block, and "19999" shows that the
            // compiler's late output reached the error message.
            Assert.Equal(1, RunExample(folder, Path.Combine(Root, "example", "scripts"), DatabaseTests.NewDatabase(), Path.Combine(folder, "Aktualizacja"), out text));
            Assert.Contains("19999", text);
        }
    }
}

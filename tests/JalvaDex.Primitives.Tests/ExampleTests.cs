using System;
using System.Diagnostics;
using System.IO;
using JalvaDex.Primitives;
using Xunit;

namespace JalvaDex.Primitives.Tests
{
    /// <summary>
    /// J5 through the example, run with mono from stubs/ (where Compile finds the compiler stand-in).
    /// </summary>
    public class ExampleTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        private static int RunExample(string folder, string db, string output, out string text)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe"), DatabaseTests.ConnectionString(db), folder, output));
            info.WorkingDirectory = Path.Combine(Root, "stubs");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process example = Process.Start(info))
            {
                text = example.StandardOutput.ReadToEnd() + example.StandardError.ReadToEnd();
                example.WaitForExit();
                return example.ExitCode;
            }
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void Example_BuildsUpdaterAndUpgradesDatabase()
        {
            string db = DatabaseTests.NewDatabase(), output = Path.Combine(NewFolder(), "Aktualizacja"), text;
            Assert.True(RunExample(Path.Combine(Root, "example", "scripts"), db, output, out text) == 0, text);

            Assert.True(SQLUpdaterOptions.IsUpdater(output + ".exe"));
            Assert.StartsWith("Dodaje tabelę klientów", SQLUpdaterOptions.Read(output + ".exe").GetInfoText());
            Assert.Equal("2", DatabaseTests.Scalar(db, "SELECT COUNT(*) FROM klienci"));
        }

        [Fact]
        public void Example_FolderWithoutCheckScriptFails()
        {
            string folder = NewFolder(), text;
            File.WriteAllText(Path.Combine(folder, "01_klienci.sql"), "SELECT 1");
            Assert.NotEqual(0, RunExample(folder, DatabaseTests.NewDatabase(), Path.Combine(folder, "Aktualizacja"), out text));
            Assert.Contains(FileInfo.FILE_NAME_DB_TEST, text);
        }
    }
}

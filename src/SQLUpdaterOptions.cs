/*
 * Builds and later runs a self-contained updater program. For building, the properties hold file
 * paths, and Compile copies them into a temporary folder. It also extracts sources and libraries
 * from the running program's resources and runs csc to produce an executable with all of these
 * embedded under fixed JalvaDex names. At run time, Read scans an assembly's resource names and
 * refills the same properties with those names. GetNotkaText, GetInfoText, UpgradeCheck and
 * Upgrade then read the texts back from that assembly. The names Compile embeds must match the
 * constants Read compares against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Data.SqlClient;

namespace JalvaDex.Primitives
{
    public class SQLUpdaterOptions
    {
        /// <summary>
        /// Relative, so it lives under the current working directory; Compile creates it when
        /// missing and deletes it with all contents after csc exits.
        /// </summary>
        private const string FILE_TMP_dir = "Update";

        /// <summary>
        /// Prefix for embedded upgrade scripts and the icon; names built with it pass Read's
        /// JalvaDex prefix test.
        /// </summary>
        public const string MAIN_NAMESPACE = "JalvaDex.";

        /// <summary>
        /// Read matches these names exactly, so every other "JalvaDex*.sql" resource counts as an
        /// upgrade script.
        /// </summary>
        public const string RESOURCE_DB_LIST = "JalvaDex.@@DBList@@.sql";
        public const string RESOURCE_DB_TEST= "JalvaDex.@@CheckScript@@.sql";
        /// <summary>
        /// Notka and Info end in .txt, so Read's .sql filter never takes them for upgrade scripts.
        /// </summary>
        public const string RESOURCE_NOTKA = "JalvaDex.@@Notka@@.txt";
        public const string RESOURCE_INFO = "JalvaDex.@@Info@@.txt";


        /// <summary>
        /// Holds file paths before Compile and resource names after Read; Upgrade runs them in list
        /// order, which after Read is the order GetManifestResourceNames returned.
        /// </summary>
        public List<string> UpgradeScripts { get; set; }
        /// <summary>
        /// File path for Compile, or the check resource's name after Read; UpgradeCheck only tests
        /// it for emptiness and always reads RESOURCE_DB_TEST.
        /// </summary>
        public string ScriptTest { get; set; }
        /// <summary>
        /// Optional: Compile embeds it only when it names an existing file.
        /// </summary>
        public string ScriptListDatabase { get; set; }
        /// <summary>
        /// Notka and Info are file paths used only by Compile; at run time the texts come from
        /// GetNotkaText and GetInfoText.
        /// </summary>
        public string Notka { get; set; }
        public string Info { get; set; }

        /// <summary>
        /// Every resource read goes to this assembly; only Read sets it, so the reading methods
        /// need an instance returned by Read.
        /// </summary>
        private Assembly _assembly;

        public string File_log { get; set; }

        /// <summary>
        /// Text resources are decoded with Windows code page 1250.
        /// </summary>
        private Encoding _encoding = Encoding.GetEncoding(1250);

        public SQLUpdaterOptions()
        {
            UpgradeScripts = new List<string>();
        }

        /// <summary>
        /// Odczyt notki informacyjnej
        /// </summary>
        /// <returns></returns>
        public string GetNotkaText()
        {
            // Returns an empty string when the note was not embedded.
            return ReadResources(RESOURCE_NOTKA);
        }

        /// <summary>
        /// Odczyt informacji na temat zmian
        /// </summary>
        /// <returns></returns>
        public string GetInfoText()
        {
            return ReadResources(RESOURCE_INFO);
        }

        /// <summary>
        /// Odczyt skryptu sprawdzającego prawidłowość relizacji aktualizacji
        /// </summary>
        /// <returns></returns>
        public string[] GetDbCheckScripts()
        {
            // Returns the check script cut into batches at its GO lines; an absent resource gives
            // an empty array.
            return ReadScriptResources(RESOURCE_DB_TEST);
        }

        /// <summary>
        /// Odczyt skryptu odczytującego wszystkie dostępne bazy na serwerze
        /// </summary>
        /// <returns></returns>
        public string[] GetDbListScripts()
        {
            return ReadScriptResources(RESOURCE_DB_LIST);
        }

        /// <summary>
        /// Kompilacja programu (formularza aktualizacji)
        /// </summary>
        /// <param name="output"></param>
        /// <param name="ico_file"></param>
        public void Compile(string output, string ico_file)
        {
            // Collects the error lines printed by csc; a non-empty value is thrown at the end.
            string err_output = "";
            if(!Directory.Exists(FILE_TMP_dir))
                Directory.CreateDirectory(FILE_TMP_dir);
            using (Process p = new Process())
            {
                p.StartInfo.FileName = @"C:\Windows\Microsoft.NET\Framework\v2.0.50727\csc.exe";
                // Produces a windowed x86 program named output plus .exe, built against only the
                // listed framework libraries.
                p.StartInfo.Arguments = @" /noconfig /unsafe+ /nowarn:1701,1702 /nostdlib+ /platform:x86 /errorreport:prompt /warn:4 /define:TRACE /errorendlocation /preferreduilang:pl-PL /highentropyva- /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\mscorlib.dll /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.dll /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Drawing.dll /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Data.dll /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Xml.dll /reference:C:\Windows\Microsoft.NET\Framework\v2.0.50727\System.Windows.Forms.dll /debug:pdbonly /filealign:512 /optimize+ /out:""" + output + @".exe"" /target:winexe /utf8output";
                // Scripts are copied by file name alone, so two scripts with the same name share
                // one copy in the folder.
                foreach (string f in UpgradeScripts)
                {
                    string fn = Path.GetFileName(f);
                    File.Copy(f, Path.Combine(FILE_TMP_dir, fn), true);
                    // Each script is embedded as "JalvaDex." + its file name, which lets Read
                    // later find it by the JalvaDex prefix and .sql suffix.
                    p.StartInfo.Arguments += @" /resource:""" + Path.Combine(FILE_TMP_dir, fn) + @""",""" + MAIN_NAMESPACE + fn + @"""";
                }
                // Libraries are taken from the running program's resources, referenced for
                // compiling and also embedded so the built updater carries them.
                string c = writeResource(FILE_TMP_dir, "JalvaDex.Resources.KonfiguratorControls.dll");
                p.StartInfo.Arguments += @" /reference:" + c;
                p.StartInfo.Arguments += @" /resource:""" + c + @""",""JalvaDex.KonfiguratorControls.dll""";

                // Embedded as JalvaDex.JalvaDex.Primitives.dll, the exact name
                // SQLUpdaterDataSBiznes.LoadFromAssembly reads to find its base class in a built
                // updater.
                c = writeResource(FILE_TMP_dir, "JalvaDex.Resources.JalvaDex.Primitives.dll");
                p.StartInfo.Arguments += @" /reference:"+c;
                p.StartInfo.Arguments += @" /resource:""" + c + @""",""JalvaDex.JalvaDex.Primitives.dll""";

                p.StartInfo.Arguments += @" /resource:""" + c + @""",""JalvaDex.JalvaDex.Primitives.pbd""";

                // The check script is required: File.Copy throws when ScriptTest is not an
                // existing file, before csc is started. It is embedded under RESOURCE_DB_TEST so
                // Read recognises it.
                File.Copy(ScriptTest, Path.Combine(FILE_TMP_dir, "dbTest.sql"), true);
                p.StartInfo.Arguments += @" /resource:""" + Path.Combine(FILE_TMP_dir, "dbTest.sql") + @""",""" + RESOURCE_DB_TEST.Trim() + @"""";

                // Notka and Info are likewise required files, embedded under the names
                // GetNotkaText and GetInfoText read.
                File.Copy(Notka, Path.Combine(FILE_TMP_dir, "dbNotka.txt"), true);
                p.StartInfo.Arguments += @" /resource:""" + Path.Combine(FILE_TMP_dir, "dbNotka.txt") + @""",""" + RESOURCE_NOTKA.Trim() + @"""";

                File.Copy(Info, Path.Combine(FILE_TMP_dir, "dbInfo.txt"), true);
                p.StartInfo.Arguments += @" /resource:""" + Path.Combine(FILE_TMP_dir, "dbInfo.txt") + @""",""" + RESOURCE_INFO.Trim() + @"""";

                // Without this script, GetDbListScripts in the built updater returns an empty
                // array.
                if (!string.IsNullOrEmpty(ScriptListDatabase) && File.Exists(ScriptListDatabase))
                {
                    File.Copy(ScriptListDatabase, Path.Combine(FILE_TMP_dir, "dbBaza.sql"), true);
                    p.StartInfo.Arguments += @" /resource:""" + Path.Combine(FILE_TMP_dir, "dbBaza.sql") + @""",""" + RESOURCE_DB_LIST.Trim() + @"""";
                }

                // ico_file names a resource of the running program, not a disk file; written as
                // ikona.ico, it becomes both the executable's icon and an embedded resource.
                c = writeResource(FILE_TMP_dir, ico_file, "ikona.ico");
                p.StartInfo.Arguments += @" /win32icon:"+c;
                p.StartInfo.Arguments += @" /resource:""" + c + @""",""" + MAIN_NAMESPACE + @"ikona.ico""";

                // AssemblyInfo.cs, Program.cs and frm_update.cs are written to the folder and
                // passed to csc as source files.
                c = writeResource(FILE_TMP_dir, "JalvaDex.Resources.AssemblyInfo.cs");
                p.StartInfo.Arguments += @" " + c;

                c = writeResource(FILE_TMP_dir, "JalvaDex.Resources.Program.cs");
                p.StartInfo.Arguments += @" " + c;

                c = writeResource(FILE_TMP_dir, "JalvaDex.Resources.frm_update.cs");
                p.StartInfo.Arguments += @" " + c;

                // Resource names passed without "JalvaDex.Resources." must match the entry
                // assembly's manifest names exactly, or writeResource throws and lists the ones it
                // has.
                c = writeResource(FILE_TMP_dir, MAIN_NAMESPACE + "frm_update");
                p.StartInfo.Arguments += @" " + c;

                // Given without a name, this resource is embedded under its file name,
                // JalvaDex.frm_update.resources.
                c = writeResource(FILE_TMP_dir, "JalvaDex.frm_update.resources");
                p.StartInfo.Arguments += @" /resource:" + c;

                // Redirecting standard output requires UseShellExecute to be false; no console
                // window is shown.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                
                p.Start();
                // The output is read to its end before the process is waited on, so that the
                // compiler never blocks on a full pipe.
                string messages = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                // Removes a fixed notice paragraph so that it is not counted as an error line.
                messages = messages.Replace("\r\r\n\r\r\nThis compiler is provided as part of the Microsoft (R) .NET Framework, but only supports language versions up to C# 5, which is no longer the latest version. For compilers that support newer versions of the C# programming language, see http://go.microsoft.com/fwlink/?LinkID=533240", "");
                if (!string.IsNullOrEmpty(messages))
                {
                    string[] lines = messages.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    if (lines.Length > 5)
                    {
                        for (int i = 4; i < lines.Length; i++)
                        {
                            err_output += lines[i] + Environment.NewLine;
                        }
                    }
                }
            }
            // Deletes every copied and extracted file; the .pdb that /debug:pdbonly writes beside
            // the executable is removed as well.
            Directory.Delete(FILE_TMP_dir, true);
            if (File.Exists(output + ".pdb"))
                File.Delete(output + ".pdb");
            // Any line after the header, warning or error, fails the build with that text.
            if (!string.IsNullOrEmpty(err_output))
                throw new Exception(err_output);
        }

        /// <summary>
        /// Zainstalowanie aktualizacji
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="db_name"></param>
        /// <param name="handler"></param>
        public void Upgrade(SqlConnection conn, string db_name, ProgressChangedEventHandler handler)
        {
            try
            {
                using (SqlCommand command = conn.CreateCommand())
                {
                    command.CommandTimeout = 300;
                    int s = 0;
                    // Same flow as SQLUpdaterMain.Upgrade, except that each script is read from
                    // the resources and split only when its turn comes.
                    while (s < UpgradeScripts.Count)
                    {
                        Log("------------------------ SCRIPT " + (s + 1) + " GO ------------------------" + Environment.NewLine);

                        string[] lines = ReadScriptResources(UpgradeScripts[s]);
                        int p = 0;
                        foreach (string line in lines)
                        {
                            command.CommandText = line;
                            Log(line + Environment.NewLine + "GO" + Environment.NewLine);
                            command.ExecuteNonQuery();
                            p++;
                            // With 3 scripts, s = 0 and 1 of 2 batches done: 0 + (100*1/3)/2 =
                            // 33/2 = 16 percent.
                            if (handler != null)
                                handler.Invoke(this, new ProgressChangedEventArgs((100 * s / UpgradeScripts.Count) + ((100 * p / UpgradeScripts.Count) / lines.Length), null));
                        }
                        s++;
                        if (handler != null)
                            handler.Invoke(this, new ProgressChangedEventArgs(100 * s / UpgradeScripts.Count, null));
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is SqlException)
                {
                    SqlException sex = ex as SqlException;
                    // The logged line number refers to the failing batch, not to the whole script.
                    Log("Błąd " + sex.Message + Environment.NewLine + "Linia: " + sex.LineNumber + Environment.NewLine);
                }
                else
                {
                    Log("Błąd " + ex.Message + Environment.NewLine);
                }

                // Earlier batches stay applied; the wrapper names the database and keeps the
                // original as InnerException.
                throw new Exception("Wystąpił błąd podczas wykonywania UPDATE na bazie '" + db_name + "' !" + Environment.NewLine + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sprawdzenie wykonania aktualizacji
        /// Sprawdza zdefiniowania w pliku '@@CheckScript@@.sql' Kod SQL
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="db_name"></param>
        /// <returns></returns>
        public string UpgradeCheck(SqlConnection connection, string db_name)
        {
            // Read sets ScriptTest only when the check resource exists; without it the check
            // counts as passed.
            if (!string.IsNullOrEmpty(ScriptTest))
            {
                try
                {
                    Log("------------------------ CHECK SCRIPT ------------------------" + Environment.NewLine);
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandTimeout = 300;
                        foreach (string line in GetDbCheckScripts())
                        {
                            command.CommandText = line;
                            Log(line + Environment.NewLine + "GO" + Environment.NewLine);
                            // The first batch returning non-empty text stops the check and that
                            // text is the reason; NULL or no rows counts as passing.
                            object err_msg = command.ExecuteScalar();
                            if (err_msg != null && !String.IsNullOrEmpty(err_msg.ToString()))
                                return err_msg.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Wystąpił błąd podczas sprawdzania warunków wykonania dla bazy '" + db_name + "' !" + Environment.NewLine + ex.Message, ex);
                }
            }
            return "";
        }

        #region Static functions

        /// <summary>
        /// Odczytanie skrptów UPDATE
        /// </summary>
        /// <returns></returns>
        public static SQLUpdaterOptions Read()
        {
            // Reads the running program itself, which is how a built updater finds its own
            // scripts.
            return Read(Assembly.GetEntryAssembly());
        }

        /// <summary>
        /// Odczytanie skryptów UPDATE
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static SQLUpdaterOptions Read(string fileName)
        {
            // LoadFrom loads the file into the current application domain, where it stays after
            // this returns.
            return Read(Assembly.LoadFrom(fileName));
        }

        private static SQLUpdaterOptions Read(Assembly assembly)
        {
            SQLUpdaterOptions options = new SQLUpdaterOptions();
            options._assembly = assembly;

            // Searching for resources
            foreach (string res in assembly.GetManifestResourceNames())
            {
                // The prefix test is case-sensitive, the suffix test is not: JalvaDex.A.SQL
                // counts, jalvadex.a.sql does not.
                if (res.StartsWith("JalvaDex") && res.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                {
                    if (res == RESOURCE_DB_TEST)
                        options.ScriptTest = res;
                    else if (res == RESOURCE_DB_LIST)
                        options.ScriptListDatabase = res;
                    else
                        options.UpgradeScripts.Add(res);
                }
            }
            return options;
        }

        /// <summary>
        /// Sprawdzenie czy plik zawiera Updater
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsUpdater(string fileName)
        {
            try
            {
                SQLUpdaterOptions opts = Read(Assembly.LoadFrom(fileName));
                // An updater needs at least one upgrade script and the check script; the list
                // script is optional.
                if (opts.UpgradeScripts.Count < 1) return false;
                if (string.IsNullOrEmpty(opts.ScriptTest)) return false;
                return true;
            }
            catch
            {
                // Any load or read failure, such as a file that is not a .NET assembly, yields
                // false.
                return false;
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Write failures are swallowed; an empty File_log turns logging off.
        /// </summary>
        private void Log(string message)
        {
            if (!string.IsNullOrEmpty(File_log))
            {
                try
                {
                    File.AppendAllText(File_log, message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads from the entry assembly, not _assembly; a missing name throws with every available
        /// resource name listed. The resource name doubles as the file name when new_name is empty.
        /// </summary>
        private string writeResource(string directory, string name, string new_name = null)
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    string msg = "Nie znaleziono "+name+" w " + Environment.NewLine;
                    foreach (string res in assembly.GetManifestResourceNames())
                        msg += res + Environment.NewLine;
                    throw new Exception(msg);
                }

                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                if (string.IsNullOrEmpty(new_name))
                    new_name = name;
                string file = Path.Combine(directory, new_name);
                File.WriteAllBytes(file, buffer);
                return file;
            }
        }

        /// <summary>
        /// Reads a whole text resource from _assembly with the code page 1250 encoding; a missing
        /// resource gives an empty string.
        /// </summary>
        internal string ReadResources(string resource)
        {
            using (Stream stream = _assembly.GetManifestResourceStream(resource))
            {
                if (stream != null)
                {
                    using (StreamReader sr = new StreamReader(stream, _encoding))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
            return "";
        }

        private string[] ReadScriptResources(string resource)
        {
            // A batch ends where a line starts with GO; empty pieces are dropped.
            return ReadResources(resource).Split(new string[] { Environment.NewLine + "GO" }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

namespace JalvaDex.Primitives
{
    /// <summary>
    /// Dane aktualizatora
    /// </summary>
    public class SQLUpdaterData
    {
        /// <summary>
        /// Kodowanie plików tekstowych
        /// </summary>
        public static Encoding Encoding
        {
            // The backing field is declared further down as a static initializer; code page 1250
            // must be available on the machine.
            get { return _encoding; }
        }

        /// <summary>
        /// Notka koniecznosci restartu serwery SQL
        /// </summary>
        public string Notka { get; protected set; }

        /// <summary>
        /// Informacja o skutkach aktualizacji
        /// </summary>
        public string Info { get; protected set; }

        /// <summary>
        /// Nazwa aktualizowanego produktu
        /// </summary>
        public string Produkt { get; protected set; }

        /// <summary>
        /// Skrypty do aktualizacji
        /// </summary>
        protected Dictionary<string, string> _scripts;
        /// <summary>
        /// The dictionary itself is exposed, so callers can add or remove scripts directly.
        /// </summary>
        public Dictionary<string, string> Scripts
        {
            get { return _scripts; }
        }

        /// <summary>
        /// Skrypt do sprawdzenie możliwości wykonania aktualizacji
        /// </summary>
        public string CheckScript { get; protected set; }

        /// <summary>
        /// Skrypt do wyszukiwania wszystkich baz nadających się do aktualizacji
        /// </summary>
        public string ListDBScript { get; protected set; }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public SQLUpdaterData()
        {
            _scripts = new Dictionary<string, string>();
        }

        /// <summary>
        /// Ładowanie danych aktualizatora z wybranego pliku
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SQLUpdaterData[] LoadFromAssembly(string filename)
        {
            List<SQLUpdaterData> list = new List<SQLUpdaterData>();

            // LoadFile loads into the current domain, so the file stays locked until the process
            // ends.
            Assembly assembly = Assembly.LoadFile(filename);
            foreach(Type type in assembly.GetTypes())
            {
                // Only strict subclasses are created, and each needs a public parameterless
                // constructor or CreateInstance throws.
                if(type.IsSubclassOf(typeof(SQLUpdaterData)))
                {
                    list.Add((SQLUpdaterData)Activator.CreateInstance(type));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Stary sposób odczytu danych szablonu aktualizacji
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SQLUpdaterData LoadFromOldVersion(string filename)
        {
            SQLUpdaterOptions opts = SQLUpdaterOptions.Read(filename);

            SQLUpdaterData data = new SQLUpdaterData();
            data.Notka = opts.GetNotkaText();
            data.Info = opts.GetInfoText();
            // Joined with the same separator SplitScript uses, so the parts split back apart.
            data.ListDBScript = String.Join(Environment.NewLine + "GO", opts.GetDbListScripts());
            data.CheckScript = String.Join(Environment.NewLine + "GO", opts.GetDbCheckScripts());

            int i = 1;
            foreach(string script in opts.UpgradeScripts)
            {
                data.Scripts.Add(i.ToString(), opts.ReadResources(script));
                i++;
            }
            return data;
        }

        /// <summary>
        /// Kodowanie plików tekstowych
        /// </summary>
        private static Encoding _encoding = Encoding.GetEncoding(1250);

        /// <summary>
        /// Odczytanie zasobu i stworzenie na jego podstawie pliku na dysk
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="name"></param>
        /// <param name="new_name"></param>
        /// <returns></returns>
        private string writeResource(string directory, string name, string new_name = null)
        {
            // Reads from the entry assembly, not from the updater file, so the resource must be
            // embedded in the running program.
            Assembly assembly = Assembly.GetEntryAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    string msg = "Nie znaleziono " + name + " w " + Environment.NewLine;
                    foreach (string res in assembly.GetManifestResourceNames())
                        msg += res + Environment.NewLine;
                    throw new Exception(msg);
                }

                // Relies on one Read filling the buffer for a resource stream of known length.
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                if (string.IsNullOrEmpty(new_name))
                    new_name = name;
                string file = Path.Combine(directory, new_name);
                File.WriteAllBytes(file, buffer);
                return file;
            }
        }
    }
}

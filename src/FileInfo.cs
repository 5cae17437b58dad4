using System.IO;

namespace JalvaDex.Primitives
{
    /// <summary>
    /// Opis pliku w aktualizatorze
    /// </summary>
    public class FileInfo
    {
        /// <summary>
        /// Nazwa pliku do testu możliwości aktualizacji
        /// </summary>
        public const string FILE_NAME_DB_TEST = "dbTest.sql";
        /// <summary>
        /// Nazwa pliku z listą baz
        /// </summary>
        public const string FILE_NAME_DB_LIST = "dbBaza.sql";
        /// <summary>
        /// Nazwa pliku z opisem czynności po zakończeniu aktualizacji
        /// </summary>
        public const string FILE_NAME_INFO = "dbInfo.txt";
        /// <summary>
        /// Nazwa pliku z notką poinformowania konieczności restartu serwera
        /// </summary>
        public const string FILE_NAME_NOTKA = "dbNotka.txt";

        /// <summary>
        /// Plik
        /// </summary>
        public string File { get; set; }

        /// <summary>
        /// Nazwa pliku (tylko nazwa, bez ścieżki)
        /// </summary>
        public string FileName
        {
            // Returns an empty string rather than null when File is null or empty, so callers can
            // show or compare the name without a null check.
            get
            {
                if (string.IsNullOrEmpty(File))
                    return "";
                else
                    return Path.GetFileName(File);
            }
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="file"></param>
        public FileInfo(string file)
        {
            // The path is stored exactly as given; nothing checks that it exists or is rooted.
            File = file;
        }
    }
}

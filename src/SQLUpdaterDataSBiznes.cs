using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;

namespace JalvaDex.Primitives
{
    /// <summary>
    /// Dane aktualizatora sBiznes
    /// </summary>
    public class SQLUpdaterDataSBiznes : SQLUpdaterData
    {
        /// <summary>
        /// Wersja SBiznes od której przechodzi aktualizacja
        /// </summary>
        public string VersjaFrom { get; protected set; }

        /// <summary>
        /// Wersja SBiznes do której przechodzi aktualizacja
        /// </summary>
        public string VersjaTo { get; protected set; }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public SQLUpdaterDataSBiznes()
            : base()
        {
            VersjaFrom = "";
            VersjaTo = "";
        }

        /// <summary>
        /// Nazwy klas scalają 3 elementy przedzielone "__" (dwa znaki podkreślenia)
        /// 1. Produkt
        /// 2. Wersja od
        /// 3. Wersja do
        /// Np. soft_in_kampania__SBiznes2_0__SBiznes4_0.cs
        /// 1. soft-in Kampania
        /// 2. sBiznes 2.0
        /// 3. sBiznes 4.0
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SQLUpdaterDataSBiznes[] LoadFromAssembly(string filename)
        {
            List<SQLUpdaterDataSBiznes> list = new List<SQLUpdaterDataSBiznes>();
            // A separate AppDomain is created so the loaded updater assembly can be released with
            // AppDomain.Unload once the types have been scanned.
            AppDomain domain = AppDomain.CreateDomain("");
            try
            {
                domain.SetData("filename", filename);
                // Loading by AssemblyName makes the domain resolve the file itself; the "filename"
                // slot set just above is only data and is not used by this method.
                Assembly assembly = domain.Load(AssemblyName.GetAssemblyName(filename));

                // Próba odczytania typu naszej klasy bazowej SQLUpdaterDataSBiznes
                Type baseClass = null;
                // The base type is only looked for when the updater references JalvaDex.Primitives,
                // because the copy of that library embedded as a resource is the one its classes
                // derive from.
                foreach (AssemblyName asm_name in assembly.GetReferencedAssemblies())
                {
                    if (asm_name.Name == "JalvaDex.Primitives")
                    {
                        using (Stream stream = assembly.GetManifestResourceStream("JalvaDex.JalvaDex.Primitives.dll"))
                        {
                            if (stream != null)
                            {
                                // A single Read is assumed to fill the whole buffer; a shorter read
                                // would leave trailing zero bytes and the load would fail.
                                byte[] buffer = new byte[stream.Length];
                                stream.Read(buffer, 0, buffer.Length);
                                Assembly asm = domain.Load(buffer);
                                // The type is looked up by full name in the embedded copy, because the
                                // typeof type in this domain is a different Type object from the one
                                // the updater's classes derive from.
                                baseClass = asm.GetType(typeof(SQLUpdaterDataSBiznes).FullName);
                                if (baseClass != null)
                                {
                                    foreach (Type type in assembly.GetTypes())
                                        if (type.BaseType == baseClass || type.IsSubclassOf(baseClass))
                                            list.Add((SQLUpdaterDataSBiznes)Activator.CreateInstance(type));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The domain is unloaded even though the instances were created from it, so the
                // returned objects must not depend on code that lives only in that domain.
                AppDomain.Unload(domain);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Stary sposób odczytania aktualizacji sBiznes z wbudowanego pliku *.exe
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static SQLUpdaterDataSBiznes LoadFromOldVersion(string filename)
        {
            // The old format keeps scripts as resources inside the exe, so they are read and
            // joined back into single strings here.
            SQLUpdaterOptions opts = SQLUpdaterOptions.Read(filename);

            SQLUpdaterDataSBiznes data = new SQLUpdaterDataSBiznes();
            data.Notka = opts.GetNotkaText();
            data.Info = opts.GetInfoText();
            // Joining on NewLine + "GO" gives the same separator SplitScript splits on, so the
            // parts come back whole; the joined text carries no trailing GO.
            data.ListDBScript = String.Join(Environment.NewLine + "GO", opts.GetDbListScripts());
            data.CheckScript = String.Join(Environment.NewLine + "GO", opts.GetDbCheckScripts());

            // Keys are "1", "2", ... in resource order, so script order comes from the order
            // GetManifestResourceNames returns.
            int i = 1;
            foreach (string script in opts.UpgradeScripts)
            {
                data.Scripts.Add(i.ToString(), opts.ReadResources(script));
                i++;
            }
            return data;
        }
    }
}

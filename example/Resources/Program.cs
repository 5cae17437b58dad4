/*
 * Entry point of the built updater. Main hooks assembly resolution to libraries embedded as
 * resources before any library type is touched, and only then shows the update form.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaDex
{
    static class Program
    {
        /// <summary>
        /// Aktualizator bazy danych
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Biblioteki są wbudowane w aktualizator jako zasoby JalvaDex.<nazwa>.dll
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(LoadEmbedded);
            Run();
        }

        /// <summary>
        /// Osobna metoda, żeby biblioteki ładowały się dopiero po podpięciu AssemblyResolve
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Run()
        {
            Application.EnableVisualStyles();
            Application.Run(new frm_update());
        }

        static Assembly LoadEmbedded(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalvaDex." + name + ".dll"))
            {
                // Returning null leaves the load to fail as it would without this handler.
                if (stream == null)
                    return null;
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return Assembly.Load(buffer);
            }
        }
    }
}

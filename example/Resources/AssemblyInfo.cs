using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Aktualizacja bazy danych")]
[assembly: AssemblyProduct("JalvaDex")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]

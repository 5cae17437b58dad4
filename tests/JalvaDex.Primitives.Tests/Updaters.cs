using JalvaDex.Primitives;

namespace JalvaDex.Primitives.Tests
{
    /// <summary>
    /// Aktualizator nowego typu: dwa skrypty, pierwszy z dwóch części
    /// </summary>
    public class OsobyUpdater : SQLUpdaterData
    {
        public OsobyUpdater()
        {
            Produkt = "Osoby";
            Info = "Dodaje tabelę osób";
            Notka = "Bez restartu";
            CheckScript = "SELECT ''\nGO\nSELECT 'Wymagana wersja 2' FROM wersja WHERE numer < 2\n";
            _scripts.Add("1", "CREATE TABLE osoby (id INT PRIMARY KEY, nazwa NVARCHAR(50))\nGO\nINSERT INTO osoby VALUES (1, 'Anna')\n");
            _scripts.Add("2", "INSERT INTO osoby VALUES (2, 'Jan')\n");
        }
    }

    /// <summary>
    /// Aktualizator sBiznes: produkt, wersja od, wersja do
    /// </summary>
    public class Produkt__SBiznes2_0__SBiznes4_0 : SQLUpdaterDataSBiznes
    {
        public Produkt__SBiznes2_0__SBiznes4_0()
        {
            Produkt = "Produkt";
            VersjaFrom = "SBiznes2_0";
            VersjaTo = "SBiznes4_0";
        }
    }
}

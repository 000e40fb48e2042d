/*
 * Stellvertreter für System.Management (WMI) außerhalb von Windows; Monos eigenes
 * System.Management wirft NotImplementedException. Liest die Instanzen einer Klasse aus
 * <STANDIN_PC>/<Klasse>.csv: ';'-getrennt, erste Zeile die Eigenschaften, ein leeres Feld ist null.
 * Ohne STANDIN_PC ein leerer PC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObject
    {
        readonly Dictionary<string, object> werte;

        internal ManagementObject(Dictionary<string, object> werte) { this.werte = werte; }

        /// <summary>Wie WMI: eine nicht abgefragte oder fehlende Eigenschaft wirft.</summary>
        public object this[string eigenschaft]
        {
            get
            {
                object v;
                if (!werte.TryGetValue(eigenschaft, out v)) throw new ManagementException("Nicht gefunden: " + eigenschaft);
                return v;
            }
        }
    }

    public sealed class ManagementException : Exception
    {
        public ManagementException(string text) : base(text) { }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        readonly string abfrage;

        /// <summary>
        /// The scope argument is ignored here, unlike System.Management, which uses it to choose
        /// the WMI namespace the query runs against.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) { abfrage = query; }

        /// <summary>"SELECT a, b FROM Klasse" oder "SELECT * FROM Klasse".</summary>
        public IEnumerable<ManagementObject> Get()
        {
            Match m = Regex.Match(abfrage, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Ungültige Abfrage");
            string pc = Environment.GetEnvironmentVariable("STANDIN_PC");
            string datei = string.IsNullOrEmpty(pc) ? null : Path.Combine(pc, m.Groups[2].Value + ".csv");
            if (datei == null || !File.Exists(datei)) return new ManagementObject[0];
            string[] zeilen = File.ReadAllLines(datei).Where(z => z.Trim() != "").ToArray();
            string[] kopf = zeilen[0].Split(';');
            string[] gewollt = m.Groups[1].Value.Trim() == "*" ? kopf : m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            var liste = new List<ManagementObject>();
            foreach (string zeile in zeilen.Skip(1))
            {
                string[] f = zeile.Split(';');
                var werte = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Every value stays a string or null in this stub, while WMI hands back typed
                // values, such as a number for NumberOfCores.
                for (int i = 0; i < kopf.Length; i++)
                    if (gewollt.Contains(kopf[i], StringComparer.OrdinalIgnoreCase))
                        werte[kopf[i]] = i < f.Length && f[i] != "" ? f[i] : null;
                liste.Add(new ManagementObject(werte));
            }
            return liste;
        }

        /// <summary>
        /// Dispose does nothing here, whereas the real searcher releases the WMI objects it holds.
        /// </summary>
        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>CIM-Datum wie 20240315103000.000000+060 (Abstand zu UTC in Minuten) in Ortszeit.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            Match m = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException("dmtfDate");
            DateTime zeit = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(m.Groups[2].Value) * 10);
            int abstand = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1);
            return DateTime.SpecifyKind(zeit.AddMinutes(-abstand), DateTimeKind.Utc).ToLocalTime();
        }
    }
}

/*
 * Reads every LibreHardwareMonitor sensor into flat rows with German group labels, type labels and
 * units, and writes them as a text report. Oeffnen enables all hardware categories, and the caller
 * must close the Computer it returns. Each call to Lesen updates the hardware tree and returns
 * rows grouped by hardware, with sub-hardware after its parent. The label and format helpers are
 * public for use elsewhere, while TestBericht combines them into one report file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using LibreHardwareMonitor.Hardware;

namespace PcDiagnose
{
    /// <summary>
    /// One sensor reading. Schluessel is the sensor identifier as text. Wert stays NaN when there
    /// was no finite reading, and Text then shows "-".
    /// </summary>
    internal sealed class SensorZeile
    {
        public string Schluessel, Gruppe, Name, Art, Einheit;
        public double Wert = double.NaN;
    }

    internal static class SensorLeser
    {
        /// <summary>
        /// Unlike Rekorder, this also enables controllers, power supply, network, battery and power
        /// monitors.
        /// </summary>
        public static Computer Oeffnen()
        {
            var pc = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = true,
                IsControllerEnabled = true,
                IsPsuEnabled = true,
                IsNetworkEnabled = true,
                IsBatteryEnabled = true,
                IsPowerMonitorEnabled = true
            };
            pc.Open();
            return pc;
        }

        public static List<SensorZeile> Lesen(Computer pc)
        {
            var liste = new List<SensorZeile>();
            foreach (var h in pc.Hardware) Sammeln(h, null, liste);
            return liste;
        }

        /// <summary>
        /// Builds the group label from the area name and, for sub-hardware, the parent's name, e.g.
        /// "Mainboard-Sensoren:  &lt;board&gt; / &lt;chip&gt;". If Update throws, the whole subtree
        /// is skipped.
        /// </summary>
        static void Sammeln(IHardware h, IHardware eltern, List<SensorZeile> liste)
        {
            try { h.Update(); } catch (Exception) { return; }
            if (h.HardwareType.ToString() == "Network" && !h.Sensors.Any(s => s.SensorType.ToString() == "Data" && s.Value.HasValue && s.Value.Value > 0.001f)) return; // Virtuelle Adapter ohne Datenverkehr ausblenden
            string gruppe = Bereich(h.HardwareType) + ":  " + (eltern == null ? "" : eltern.Name + " / ") + h.Name;
            // Sorts by sensor type in the order set by Rang, then by the library's index within
            // each type.
            foreach (var s in h.Sensors.OrderBy(x => Rang(x.SensorType)).ThenBy(x => x.Index))
            {
                string einheit;
                string art = Art(s.SensorType, out einheit);
                var eintrag = new SensorZeile { Schluessel = s.Identifier.ToString(), Gruppe = gruppe, Name = s.Name, Art = art, Einheit = einheit };
                // Infinite or NaN readings leave Wert at NaN.
                if (s.Value.HasValue && !float.IsNaN(s.Value.Value) && !float.IsInfinity(s.Value.Value))
                {
                    eintrag.Wert = s.Value.Value;
                    if (s.SensorType.ToString() == "Throughput") eintrag.Wert /= 1048576.0;    // Byte/s -> MB/s (binär)
                }
                liste.Add(eintrag);
            }
            foreach (var u in h.SubHardware) Sammeln(u, h, liste);
        }

        /// <summary>
        /// Returns the position in the fixed list. Types not in the list get 100, so they follow
        /// all listed ones.
        /// </summary>
        static int Rang(SensorType t)
        {
            var reihenfolge = new[] { "Temperature", "Voltage", "Current", "Power", "Clock", "Load", "Fan", "Control" };
            int i = Array.IndexOf(reihenfolge, t.ToString());
            return i < 0 ? 100 : i;
        }

        /// <summary>
        /// Matches on the enum name. Unknown types fall back to that name unchanged.
        /// </summary>
        public static string Bereich(HardwareType t)
        {
            switch (t.ToString())
            {
                case "Cpu": return "Prozessor";
                case "GpuNvidia": case "GpuAmd": case "GpuIntel": return "Grafik";
                case "Memory": return "Arbeitsspeicher";
                case "Motherboard": return "Mainboard";
                case "SuperIO": return "Mainboard-Sensoren";
                case "EmbeddedController": return "Mainboard-Controller";
                case "Storage": return "Laufwerk";
                case "Network": return "Netzwerk";
                case "Cooler": return "Kühlung";
                case "Psu": return "Netzteil";
                case "Battery": return "Akku";
                case "PowerMonitor": return "Strommessung";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Returns the German type label and, through einheit, the unit that Text uses to pick the
        /// format. Unknown types get their enum name and no unit.
        /// </summary>
        public static string Art(SensorType t, out string einheit)
        {
            switch (t.ToString())
            {
                case "Temperature": einheit = "°C"; return "Temperatur";
                case "Voltage": einheit = "V"; return "Spannung";
                case "Current": einheit = "A"; return "Stromstärke";
                case "Power": einheit = "W"; return "Leistung";
                case "Clock": einheit = "MHz"; return "Takt";
                case "Load": einheit = "%"; return "Auslastung";
                case "Fan": einheit = "U/min"; return "Lüfter";
                case "Control": einheit = "%"; return "Lüfter-Stufe";
                case "Level": einheit = "%"; return "Stand";
                case "Frequency": einheit = "Hz"; return "Frequenz";
                case "Data": einheit = "GB"; return "Datenmenge";
                case "SmallData": einheit = "MB"; return "Datenmenge";
                case "Throughput": einheit = "MB/s"; return "Datenrate";
                case "Energy": einheit = "mWh"; return "Energie";
                case "Factor": einheit = ""; return "Faktor";
                case "TimeSpan": einheit = "s"; return "Zeit";
                case "Noise": einheit = "dBA"; return "Lautstärke";
                case "Flow": einheit = "L/h"; return "Durchfluss";
                case "Humidity": einheit = "%"; return "Feuchtigkeit";
                default: einheit = ""; return t.ToString();
            }
        }

        /// <summary>
        /// Uses the current culture, unlike Zahl. For example, 12.1234 with "V" gives three
        /// decimals plus " V", and an empty unit adds no trailing space.
        /// </summary>
        public static string Text(double v, string einheit)
        {
            if (double.IsNaN(v)) return "-";
            string fmt;
            switch (einheit)
            {
                case "V": fmt = "0.000"; break;
                case "U/min": case "MHz": case "Hz": case "mWh": fmt = "0"; break;
                case "MB/s": fmt = "0.00"; break;
                default: fmt = "0.0"; break;
            }
            return v.ToString(fmt) + (einheit == "" ? "" : " " + einheit);
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Invariant culture with up to three decimals; NaN becomes an empty string.
        /// </summary>
        public static string Zahl(double v) { return double.IsNaN(v) ? "" : v.ToString("0.###", Inv); }

        // Interner Prüfbericht: welche Sensoren gefunden werden
        public static void TestBericht(string datei)
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine(SystemInfo.Erstellen());
            var pc = Oeffnen();
            try
            {
                Lesen(pc);          // prime: first tick can be empty
                // The report uses the second read, taken 1.5 s after the first.
                Thread.Sleep(1500);
                var zeilen = Lesen(pc);
                string letztGruppe = null;
                foreach (var z in zeilen)
                {
                    // A heading is written whenever the group changes. This works because Lesen
                    // returns each hardware's rows together.
                    if (z.Gruppe != letztGruppe) { letztGruppe = z.Gruppe; text.AppendLine(); text.AppendLine("== " + letztGruppe); }
                    // Name and type are padded to 34 and 14 characters, so the values line up in a
                    // column.
                    text.AppendLine(string.Format("  {0,-34} {1,-14} {2}", z.Name, z.Art, Text(z.Wert, z.Einheit)));
                }
            }
            finally { pc.Close(); }
            // Written only after a successful read. If Lesen throws, the finally closes the
            // Computer and no file is written.
            System.IO.File.WriteAllText(datei, text.ToString(), System.Text.Encoding.UTF8);
        }
    }
}

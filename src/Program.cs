/*
 * Runs either a one-shot command-line job or the main window, depending on the exact arguments
 * given. Ablage builds a folder for each day and minute under a root path. Messung holds the
 * readings of one second and turns them into a list of likely causes using fixed thresholds.
 * Ereignis holds a timestamped note with a crash flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace PcDiagnose
{
    static class Ablage
    {
        // Erstellt den Ordner für HEUTE und die aktuelle Uhrzeit
        // und gibt den Namen des Ordners zurück
        public static string Ordner(string wurzel)
        {
            DateTime n = DateTime.Now;
            // Gives one folder per day with one per minute inside it, so two calls in the same
            // minute share a folder; CreateDirectory leaves an existing folder as it is.
            string ordner = Path.Combine(wurzel, n.ToString("yyyy-MM-dd"),
                n.ToString("HH-mm") + " Uhr");
            Directory.CreateDirectory(ordner);
            return ordner;
        }
    }
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Erstellt nur den Bericht und geht dann wieder raus.
            if (args.Length == 3 && args[0] == "--auswerten")
            {
                File.WriteAllText(args[2], Auswertung.Erstellen(args[1]),
                    System.Text.Encoding.UTF8);
                return;
            }

            // Schreibt einen Bericht über die vorhandenen Sensoren
            if (args.Length == 2 && args[0] == "--sensoren")
            {
                SensorLeser.TestBericht(args[1]);
                return;
            }
            // These calls must come before any window exists. The screenshot mode therefore
            // follows them, while the report modes, which open no window, run before.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Bildschirmfoto: --bild <haupt|system> <Foto.png>
            if (args.Length == 3 && args[0] == "--bild")
            {
                Bildschirmfoto.Erstellen(args[1], args[2]);
                return;
            }

            Application.Run(new HauptFenster());
        }
    }

    // ==================================================================
    // Eine Messung = alle Werte, die zu einer bestimmten Sekunde gehören
    // ==================================================================
    sealed class Messung
    {
        public DateTime Zeit;
        public double Fps;
        public double CpuTemp, CpuLast, KernLast;
        public double GpuTemp, HotSpot, GpuLast;
        public double Platte;
        public bool Drosselt;

        // Fragt alle Auslöser der Problemsuche ab
        public List<string> Ursachen()
        {
            // Each check is independent, so several causes can be listed at once; an empty list
            // means no threshold was crossed.
            var u = new List<string>();
            if (Drosselt)                  u.Add("Der Prozessor hat sich selbst gebremst (Drosselung).");
            if (CpuTemp >= 90)             u.Add("Der Prozessor war sehr heiß (" + CpuTemp.ToString("0") + " °C).");
            // Reports the higher of the two readings, e.g. GpuTemp 80 and HotSpot 102 give "102
            // °C".
            if (GpuTemp >= 85 || HotSpot >= 100) u.Add("Die Grafikkarte war sehr heiß (" + Math.Max(GpuTemp, HotSpot).ToString("0") + " °C).");
            if (GpuLast >= 97)             u.Add("Die Grafikkarte war voll ausgelastet. Grafikeinstellungen niedriger stellen.");
            if (CpuLast >= 90 || KernLast >= 97) u.Add("Der Prozessor war am Limit.");
            if (!double.IsNaN(RamFrei) && RamFrei < 1500) u.Add("Der Arbeitsspeicher war fast voll. Andere Programme schließen.");
            if (Platte >= 95)              u.Add("Eine Festplatte war voll beschäftigt.");
            if (!double.IsNaN(Volt12) && Volt12 < 11.4)
                u.Add("Die 12-Volt-Spannung ist eingebrochen (" + Volt12.ToString("0.00") + " V). Netzteil prüfen.");
            return u;
        }

        /// <summary>
        /// NaN marks a value that was not measured; Ursachen then skips its check, so a missing
        /// sensor raises no warning.
        /// </summary>
        public double RamFrei = double.NaN;
        public double Volt12 = double.NaN;
    }

    sealed class Ereignis
    {
        public DateTime Zeit;
        public string Text;
        public bool Absturz;
    }
}

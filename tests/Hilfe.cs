using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Die Tests ändern Umgebungsvariablen und öffnen Fenster: einer nach dem anderen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcDiagnose.Tests
{
    /// <summary>Gemeinsames für die Tests: Ordner, der Stellvertreter-PC, Programmstart, Fenster.</summary>
    static class Hilfe
    {
        public static readonly string Programmordner = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Wurzel = Path.GetFullPath(Path.Combine(Programmordner, "..", "..", "..", ".."));

        static Hilfe()
        {
            // wie der Startbefehl: die Stellvertreter zuerst im PATH
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Wurzel, "stubs", "bin") + ":" + Path.Combine(Wurzel, ".werkzeug") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        public static string NeuerOrdner()
        {
            string d = Path.Combine(Path.GetTempPath(), "pcd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Ein neuer Stellvertreter-PC; STANDIN_PC zeigt für dieses Programm darauf.</summary>
        public static string NeuerPc()
        {
            string pc = NeuerOrdner();
            Environment.SetEnvironmentVariable("STANDIN_PC", pc);
            return pc;
        }

        public static void Schreiben(string ordner, string datei, params string[] zeilen)
        {
            Directory.CreateDirectory(ordner);
            File.WriteAllLines(Path.Combine(ordner, datei), zeilen);
        }

        /// <summary>Eine Zeile für ereignisse.csv.</summary>
        public static string Ereignis(string log, string quelle, int id, int stufe, DateTime zeit, string werte = "")
        {
            return log + ";" + quelle + ";" + id + ";" + stufe + ";" + zeit.ToString("yyyy-MM-dd HH:mm:ss") + ";" + werte + ";";
        }

        public static void Ereignisse(string pc, params string[] zeilen)
        {
            Schreiben(pc, "ereignisse.csv", new[] { "LogName;ProviderName;Id;Level;TimeCreated;Properties;Message" }.Concat(zeilen).ToArray());
        }

        /// <summary>Startet PC-Diagnose.exe wie der Startbefehl und wartet auf das Ende.</summary>
        public static void Starten(params string[] argumente)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Programmordner, "PC-Diagnose.exe") }.Concat(argumente).Select(a => "\"" + a + "\"")))
            { UseShellExecute = false };
            using (Process p = Process.Start(info))
            {
                Assert.True(p.WaitForExit(120000), "PC-Diagnose endet nicht");
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>Lässt das Fenster arbeiten, bis die Bedingung gilt (höchstens sekunden lang).</summary>
        public static bool Warten(Func<bool> bis, double sekunden = 10)
        {
            var uhr = Stopwatch.StartNew();
            while (uhr.Elapsed.TotalSeconds < sekunden)
            {
                Application.DoEvents();
                if (bis()) return true;
                Thread.Sleep(30);
            }
            return bis();
        }

        public static T[] Alle<T>(Control wurzel) where T : Control
        {
            return wurzel.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Alle<T>(c))).OfType<T>().ToArray();
        }

        /// <summary>Ein Klick, wie ihn Windows an ein selbst gezeichnetes Steuerelement schickt.</summary>
        public static void Klicken(Control c)
        {
            c.GetType().GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        public static Kachel Kachel(Form f, string titel) { return Alle<Kachel>(f).Single(k => k.Titel == titel); }

        public static Button Knopf(Form f, string text) { return Alle<Button>(f).Single(b => b.Text == text); }

        public static string Status(Form f) { return Alle<StatusZeile>(f).Single().Text; }

        /// <summary>Ein Hauptfenster mit leerem Ergebnisordner: die Läufe einer Minute teilen sich sonst einen Ordner.</summary>
        public static HauptFenster Hauptfenster()
        {
            var f = new HauptFenster();
            foreach (string d in Directory.GetDirectories(FensterTests.ErgebnisOrdner)) Directory.Delete(d, true);
            f.Show();
            return f;
        }

        /// <summary>Ob ein Prozess läuft, in dessen Befehlszeile der Text steht.</summary>
        public static bool ProzessLaeuft(string text)
        {
            return Directory.GetDirectories("/proc").Any(d => { try { return File.ReadAllText(d + "/cmdline").Contains(text); } catch (Exception) { return false; } });
        }
    }
}

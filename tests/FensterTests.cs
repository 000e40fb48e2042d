/*
 * Opens the main window and the sensor window in this process and works them the way a user would:
 * clicking tiles and buttons, typing into the filter box and invoking mouse handlers by
 * reflection. Hilfe.Warten polls while pumping window messages, so the windows keep updating
 * between checks. The Ergebnisse test puts a shell script named explorer.exe first on PATH, and
 * the script writes its arguments to a file. The sensor test is one sequence: values, filter,
 * min/max reset, overview, saved report, then a log that is closed with the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PcDiagnose.Tests
{
    /// <summary>Hauptfenster und Sensorfenster unter Xvfb, bedient über ihre Knöpfe.</summary>
    public class FensterTests
    {
        /// <summary>Wie im Programm: Dokumente/PC-Diagnose/Ergebnisse.</summary>
        internal static readonly string ErgebnisOrdner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PC-Diagnose", "Ergebnisse");

        [Fact]
        public void Hauptfenster_zeigt_Kacheln_Version_und_Starttext()
        {
            Hilfe.NeuerPc();
            using (var f = new HauptFenster())
            {
                f.Show();
                Hilfe.Warten(() => false, 0.3);
                // Order matters here, because AufzeichnungTests expects Spiel aufzeichnen as the
                // second tile.
                Assert.Equal(new[] { "Komplett-Check", "Spiel aufzeichnen", "Sensoren & System", "Abstürze im Detail", "Treiber prüfen", "Ergebnisse" },
                    Hilfe.Alle<Kachel>(f).Select(k => k.Titel).ToArray());
                Assert.Contains(Hilfe.Alle<Label>(f), l => l.Text == "Version 3.2.0");
                Assert.StartsWith("SO FUNKTIONIERT ES", Hilfe.Alle<RichTextBox>(f).Single().Text);
                Assert.Equal("Bereit. Es wird nur gelesen, am PC wird nichts verändert.", Hilfe.Alle<StatusZeile>(f).Single().Text);
                // Other test classes look for session files under this folder, so it must exist
                // once the window is open.
                Assert.True(Directory.Exists(ErgebnisOrdner));
            }
        }

        [Fact]
        public void Ergebnisse_oeffnet_den_Ergebnisordner_im_Explorer()
        {
            // ein explorer.exe, das sich merkt, womit es aufgerufen wurde
            string bin = Hilfe.NeuerOrdner(), merker = Path.Combine(bin, "aufruf.txt");
            Hilfe.Schreiben(bin, "explorer.exe", "#!/bin/sh", "echo \"$@\" > '" + merker + "'");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string pfad = Environment.GetEnvironmentVariable("PATH");
            // Prepending bin puts this script ahead of any other explorer.exe, including those in
            // the folders that Hilfe put first.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + pfad);
            try
            {
                using (var f = new HauptFenster())
                {
                    f.Show();
                    Hilfe.Klicken(Hilfe.Kachel(f, "Ergebnisse"));
                    Assert.True(Hilfe.Warten(() => File.Exists(merker)));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", pfad); }
            // The shell's > creates the file before echo has written to it, so the text is read
            // only after a short wait.
            Thread.Sleep(200);
            // Trim drops echo's line break, leaving exactly the results folder the script was
            // given.
            Assert.Equal(ErgebnisOrdner, File.ReadAllText(merker).Trim());
        }

        /// <summary>Der Wert der Zeile eines Sensors im Gitter, Spalte 2 bis 5.</summary>
        static string[] Zeile(DataGridView gitter, string sensor)
        {
            // Only rows with a Tag count. Null comes back while the sensor has no row yet, and the
            // callers poll until it appears.
            DataGridViewRow r = gitter.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => ((string)x.Cells[0].Value).Trim() == sensor && x.Tag != null);
            return r == null ? null : Enumerable.Range(2, 4).Select(i => (string)r.Cells[i].Value).ToArray();
        }

        [Fact]
        public void Sensorfenster_zeigt_Werte_filtert_setzt_zurueck_protokolliert_und_speichert()
        {
            Hilfe.NeuerPc();
            string ordner = Hilfe.NeuerOrdner();
            var f = new SensorFenster(ordner);
            f.Show();
            DataGridView gitter = Hilfe.Alle<DataGridView>(f).Single();
            Assert.True(Hilfe.Warten(() => Zeile(gitter, "CPU Total") != null && Zeile(gitter, "Total Activity") != null), "Zeilen");
            Assert.NotEqual("-", Zeile(gitter, "Memory Available")[0]);
            Assert.Contains(Hilfe.Alle<Label>(f), l => l.Text.Contains("Sensoren, jede Sekunde neu gelesen."));

            // Suche: nur noch die Kerne und ihre Gruppe
            Hilfe.Alle<TextBox>(f).Single().Text = "core";
            var sichtbar = gitter.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => ((string)r.Cells[0].Value).Trim()).ToList();
            // The filter was set to core in lower case and still shows CPU Core #1, so it ignores
            // case.
            Assert.Contains("CPU Core #1", sichtbar);
            Assert.DoesNotContain("Memory Available", sichtbar);
            Assert.DoesNotContain(sichtbar, s => s.StartsWith("Arbeitsspeicher"));
            Hilfe.Alle<TextBox>(f).Single().Text = "";

            // Last erzeugen, bis Minimum und Maximum auseinander liegen, dann zurücksetzen
            var last = new Thread(() => { var uhr = Stopwatch.StartNew(); while (uhr.ElapsedMilliseconds < 2500) { } });
            last.Start();
            Assert.True(Hilfe.Warten(() => Zeile(gitter, "CPU Total")[1] != Zeile(gitter, "CPU Total")[3]), "Last");
            last.Join();
            Hilfe.Knopf(f, "Min/Max zurücksetzen").PerformClick();
            // die nächste Messung ist dann zugleich Minimum und Maximum
            Assert.True(Hilfe.Warten(() => { string[] z = Zeile(gitter, "CPU Total"); return z[0] == z[1] && z[1] == z[3]; }, 3), "Zurücksetzen: " + string.Join("|", Zeile(gitter, "CPU Total")));

            // System-Übersicht
            var umschalter = Hilfe.Alle<Umschalter>(f).Single();
            // A left click 10 px from the switch's right edge must bring up the overview in place
            // of the grid.
            umschalter.GetType().GetMethod("OnMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(umschalter, new object[] { new MouseEventArgs(MouseButtons.Left, 1, umschalter.Width - 10, 10, 0) });
            RichTextBox uebersicht = Hilfe.Alle<RichTextBox>(f).Single();
            Assert.True(uebersicht.Visible && !gitter.Visible, "Umschalten");
            Assert.True(Hilfe.Warten(() => uebersicht.Text.Contains("PROZESSOR")), "Übersicht");

            // Bericht speichern (notepad.exe gibt ihn aus)
            Hilfe.Knopf(f, "Bericht speichern").PerformClick();
            string bericht = File.ReadAllText(Directory.GetFiles(ordner, "Sensor-Bericht_*.txt", SearchOption.AllDirectories).Single());
            Assert.Contains("SYSTEM", bericht);
            Assert.Matches(@"  CPU Total +Auslastung +\d", bericht);
            Assert.Contains("TECHNISCHER BERICHT", bericht);

            // Protokoll: beim Schließen wird die Datei zu
            Hilfe.Knopf(f, "Protokoll starten").PerformClick();
            Assert.Equal("Protokoll beenden", Hilfe.Knopf(f, "Protokoll beenden").Text);
            // A 2.5 s pause, after which the log must hold a header and at least two rows.
            Hilfe.Warten(() => false, 2.5);
            f.Close();
            string[] protokoll = File.ReadAllLines(Directory.GetFiles(ordner, "Sensor-Protokoll_*.csv", SearchOption.AllDirectories).Single());
            Assert.StartsWith("Datum,Uhrzeit,", protokoll[0]);
            Assert.Contains("Total Memory - Memory Available [GB]", protokoll[0]);
            Assert.True(protokoll.Length >= 3);
            // Rows must line up with the header field for field.
            Assert.Equal(protokoll[0].Split(',').Length, protokoll[1].Split(',').Length);
        }
    }
}

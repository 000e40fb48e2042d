/*
 * Drives the main window's recording tile from start to stop and checks the status line, the
 * report and the session files on disk. Starten opens the window through Hilfe.Hauptfenster, which
 * empties the results folder, so each test expects exactly one messung.csv. One test plays frame
 * times from bilder.txt through a dip; the other closes the window with no frames and checks that
 * PresentMon.exe and the writing both stop.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PcDiagnose.Tests
{
    /// <summary>Spiel aufzeichnen: Rekorder mit dem PresentMon-Stellvertreter, dann die Auswertung.</summary>
    public class AufzeichnungTests
    {
        static HauptFenster Starten()
        {
            HauptFenster f = Hilfe.Hauptfenster();
            Hilfe.Klicken(Hilfe.Kachel(f, "Spiel aufzeichnen"));
            Assert.Equal("Aufzeichnung beenden", Hilfe.Kachel(f, "Aufzeichnung beenden").Titel);
            return f;
        }

        [Fact]
        public void Aufzeichnen_und_beenden_zeigt_und_speichert_die_Auswertung()
        {
            // 7 s mit 100 Bildern, 3 s mit 20, dann wieder 100
            string pc = Hilfe.NeuerPc();
            // 700 times 10 ms give the 7 s at 100 frames per second, and 60 times 50 ms give the 3
            // s at 20.
            Hilfe.Schreiben(pc, "bilder.txt", Enumerable.Repeat("10", 700).Concat(Enumerable.Repeat("50", 60)).Concat(Enumerable.Repeat("10", 1000)).ToArray());
            using (HauptFenster f = Starten())
            {
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f).StartsWith("Aufzeichnung läuft.  Bildrate: 100"), 10), Hilfe.Status(f));
                // Sensoren und Aufzeichnung schließen sich aus
                Hilfe.Klicken(Hilfe.Kachel(f, "Sensoren & System"));
                Assert.Equal("Während der Aufzeichnung nicht möglich. Die Werte werden ja gerade aufgezeichnet.", Hilfe.Status(f));
                Assert.False(Application.OpenForms.OfType<SensorFenster>().Any());

                // A 15 s pause that ends early only on an error status, which the next assertion
                // then fails on; by its end the dip has played.
                Hilfe.Warten(() => Hilfe.Status(f).StartsWith("Fehler"), 15);
                Assert.StartsWith("Aufzeichnung läuft.", Hilfe.Status(f));
                Hilfe.Klicken(Hilfe.Kachel(f, "Aufzeichnung beenden"));
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f) == "Fertig. Gespeichert im Ordner der Sitzung.", 30), Hilfe.Status(f));
                string text = Hilfe.Alle<RichTextBox>(f).Single().Text;
                Assert.Contains("Übliche Bildrate: 100 Bilder pro Sekunde. Einbrüche: 1", text);
                // 2\d allows anything from 20 to 29 for the reported dip.
                Assert.Matches(@"Um \d\d:\d\d:\d\d Uhr nur noch 2\d Bilder pro Sekunde:", text);
                // Stopping must give the second tile its start title back.
                Assert.Equal("Spiel aufzeichnen", Hilfe.Alle<Kachel>(f)[1].Titel);
            }
            Assert.False(Hilfe.ProzessLaeuft("PresentMon.exe"));
            string ordner = Path.GetDirectoryName(Directory.GetFiles(FensterTests.ErgebnisOrdner, "messung.csv", SearchOption.AllDirectories).Single());
            Assert.Single(Directory.GetFiles(ordner, "analyse_*.txt"));
            string[] messung = File.ReadAllLines(Path.Combine(ordner, "messung.csv"));
            // Only a range fits, since the run's length depends on how soon the waits above end.
            Assert.InRange(messung.Length, 15, 30);
            // Zeit, Bildrate, Prozessorlast, freier Speicher und Laufwerk in jeder Zeile ab der zweiten Messung
            Assert.All(messung.Skip(2), z => Assert.Matches(@"^[\d.]+,[\d:.]+,[\d.]*,[\d.]*,[\d.]+,[\d.]+,,,,[\d.]+,[\d.]+,[\d.]*$", z));
            Assert.True(File.ReadAllLines(Path.Combine(ordner, "prozesse.csv")).Length >= messung.Length);
        }

        [Fact]
        public void Schliessen_beendet_die_Aufzeichnung_ohne_Bildrate()
        {
            Hilfe.NeuerPc();   // ohne bilder.txt liefert PresentMon keine Bilder
            HauptFenster f = Starten();
            Assert.True(Hilfe.Warten(() => Hilfe.ProzessLaeuft("PresentMon.exe"), 5));
            // A condition that is never true makes this a 3 s pause that keeps window messages
            // flowing.
            Hilfe.Warten(() => false, 3);
            f.Close();
            Assert.False(Hilfe.ProzessLaeuft("PresentMon.exe"));
            string datei = Directory.GetFiles(FensterTests.ErgebnisOrdner, "messung.csv", SearchOption.AllDirectories).Single();
            long laenge = new FileInfo(datei).Length;
            Hilfe.Warten(() => false, 1.5);
            // An unchanged length after 1.5 s shows that nothing keeps writing messung.csv after
            // the window is closed.
            Assert.Equal(laenge, new FileInfo(datei).Length);
            Assert.Contains("Keine Bildrate aufgezeichnet.", Auswertung.Erstellen(Path.GetDirectoryName(datei)));
        }
    }
}

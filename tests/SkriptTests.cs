/*
 * Drives the PowerShell diagnostic scripts in two ways: through tiles of the main window, and by
 * launching them directly with powershell.exe and an output folder. Each test first prepares a
 * simulated PC with Hilfe.NeuerPc and fills it with CSV tables and event entries. It then reads
 * the report from the window's RichTextBox or from the file the script wrote. Window tests wait on
 * the status text, and the cancel and close tests then check that check.ps1 has ended and left no
 * ergebnis.txt behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PcDiagnose.Tests
{
    /// <summary>
    /// Die Kacheln, die PowerShell-Skripte starten, über das Hauptfenster; dann die Regeln der
    /// Skripte, aufgerufen wie vom Programm.
    /// </summary>
    public class SkriptTests
    {
        /// <summary>
        /// The window must hold exactly one RichTextBox; Single throws otherwise, failing the test.
        /// </summary>
        static string Ausgabe(Form f) { return Hilfe.Alle<RichTextBox>(f).Single().Text; }

        /// <summary>
        /// Searches all subfolders, so a result file in any run folder below the results folder
        /// counts.
        /// </summary>
        static string[] Ergebnisse(string muster) { return Directory.GetFiles(FensterTests.ErgebnisOrdner, muster, SearchOption.AllDirectories); }

        [Fact]
        public void Komplett_Check_zeigt_die_Ampel()
        {
            string pc = Hilfe.NeuerPc();
            // Size 1,000,000,000,000 with FreeSpace 50,000,000,000 gives 5 % free on a local disk
            // (DriveType 3), which the assertion below expects as a problem.
            Hilfe.Schreiben(pc, "Win32_LogicalDisk.csv", "DeviceID;DriveType;Size;FreeSpace", "C:;3;1000000000000;50000000000");
            using (HauptFenster f = Hilfe.Hauptfenster())
            {
                Hilfe.Klicken(Hilfe.Kachel(f, "Komplett-Check"));
                // The actual status is passed as the failure message, so a timeout shows where the
                // run stopped.
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f) == "Fertig.", 30), Hilfe.Status(f));
                Assert.Contains("[PROBLEM] Laufwerk C: hat 5 % frei", Ausgabe(f));
                // No event entries are written for this PC, so the crash section must report none.
                Assert.Contains("[OK]      Keine Abstürze und keine unerwarteten Abschaltungen.", Ausgabe(f));
            }
        }

        /// <summary>Startet den Check und wartet, bis das Skript läuft.</summary>
        static HauptFenster CheckLaeuft()
        {
            Hilfe.NeuerPc();
            HauptFenster f = Hilfe.Hauptfenster();
            Hilfe.Klicken(Hilfe.Kachel(f, "Komplett-Check"));
            // Waits for the check.ps1 process itself rather than the status, so callers cancel or
            // close while the script is really running.
            Assert.True(Hilfe.Warten(() => Hilfe.ProzessLaeuft("check.ps1"), 10), "Das Skript startet nicht: " + Hilfe.Status(f));
            // The caller owns the returned window and must close or dispose it.
            return f;
        }

        [Fact]
        public void Pruefung_abbrechen_beendet_das_Skript()
        {
            using (HauptFenster f = CheckLaeuft())
            {
                Hilfe.Knopf(f, "Prüfung abbrechen").PerformClick();
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f) == "Abgebrochen.", 10), Hilfe.Status(f));
                // The condition never holds, so this waits out the full time, giving a stopped
                // script the chance to write anything it still would before the file checks.
                Hilfe.Warten(() => false, 3);
                // After cancelling, the output box shows its explanatory text again instead of a
                // partial report.
                Assert.StartsWith("SO FUNKTIONIERT ES", Ausgabe(f));
            }
            Assert.False(Hilfe.ProzessLaeuft("check.ps1"));
            // No ergebnis.txt anywhere means the script was stopped before it saved a result.
            Assert.Empty(Ergebnisse("ergebnis.txt"));
        }

        [Fact]
        public void Schliessen_beendet_das_laufende_Skript()
        {
            HauptFenster f = CheckLaeuft();
            f.Close();
            // Close disposes this modeless window; the assertion proves closing was not refused
            // while the script ran, unlike during the driver installation below.
            Assert.True(f.IsDisposed);
            Hilfe.Warten(() => false, 3);
            Assert.False(Hilfe.ProzessLaeuft("check.ps1"));
            Assert.Empty(Ergebnisse("ergebnis.txt"));
        }

        [Fact]
        public void Abstuerze_im_Detail_zeigt_Fazit_Absturzliste_und_Einzelheiten()
        {
            string pc = Hilfe.NeuerPc();
            // Two days back keeps both entries inside the 30-day range the report covers.
            DateTime zeit = DateTime.Now.AddDays(-2);
            // A Kernel-Power 41 entry followed one minute later by a WER 1001 entry with stop code
            // 0x00000116; the report must blame the graphics driver and show the code shortened to
            // 0x116.
            Hilfe.Ereignisse(pc,
                Hilfe.Ereignis("System", "Microsoft-Windows-Kernel-Power", 41, 1, zeit, "278|0|0|0|0"),
                Hilfe.Ereignis("System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, 2, zeit.AddMinutes(1), "0x00000116 (0x1, 0x2)|dump|x"));
            using (HauptFenster f = Hilfe.Hauptfenster())
            {
                Hilfe.Klicken(Hilfe.Kachel(f, "Abstürze im Detail"));
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f).StartsWith("Fertig. Gespeichert in: "), 30), Hilfe.Status(f));
                string text = Ausgabe(f);
                Assert.Contains("[PROBLEM] Wahrscheinlich der Grafiktreiber", text);
                // The crash list shows the Kernel-Power time as day.month. followed by the clock
                // time.
                Assert.Contains(zeit.ToString("dd.MM. HH:mm:ss") + "  Der PC ging unerwartet aus und startete neu.", text);
                Assert.Contains("========== Einzelheiten (für Fachleute) ==========", text);
                Assert.Contains("Microsoft-Windows-WER-SystemErrorReporting  ID 1001  Stoppcode 0x116", text);
                Assert.True(text.IndexOf("=== FAZIT") < text.IndexOf("=== ABSTÜRZE DER LETZTEN 30 TAGE UND WAS DAVOR WAR"));

                // ein PC ohne Abstürze
                Hilfe.Ereignisse(pc);
                // Running the tile again in the same window after emptying the event list checks
                // that a rerun replaces the old report.
                Hilfe.Klicken(Hilfe.Kachel(f, "Abstürze im Detail"));
                Assert.True(Hilfe.Warten(() => Ausgabe(f).Contains("[OK]      Keine Abstürze, Bluescreens oder Hardware-Fehler gefunden."), 30), Hilfe.Status(f));
                Assert.Contains("[OK]      Keine Abstürze gefunden.", Ausgabe(f));
            }
        }

        [Fact]
        public void Treiber_pruefen_und_nach_Ja_installieren()
        {
            string pc = Hilfe.NeuerPc();
            // Code 0 counts as working, so only the card reader with code 28 is reported.
            Hilfe.Schreiben(pc, "Win32_PnPEntity.csv", "Name;ConfigManagerErrorCode", "Maus;0", "Kartenleser;28");
            // Only rows of type Driver are offered; id-3 of type Software must not appear.
            Hilfe.Schreiben(pc, "updates.csv", "UpdateID;Title;Type;IsInstalled", "id-1;Treiber Eins;Driver;0", "id-2;Treiber Zwei;Driver;0", "id-3;Programm;Software;0");
            using (HauptFenster f = Hilfe.Hauptfenster())
            {
                Button installieren = Hilfe.Knopf(f, "Treiber installieren");
                Hilfe.Klicken(Hilfe.Kachel(f, "Treiber prüfen"));
                // The install button becoming visible marks that the check finished and found
                // drivers to offer.
                Assert.True(Hilfe.Warten(() => installieren.Visible, 30), Hilfe.Status(f));
                Assert.Contains("[PROBLEM] Kartenleser: kein Treiber installiert.", Ausgabe(f));
                Assert.Contains("Neu: Treiber Eins", Ausgabe(f));
                Assert.Contains("Neu: Treiber Zwei", Ausgabe(f));
                Assert.DoesNotContain("Programm", Ausgabe(f));

                // die Rückfrage mit "Ja" beantworten
                var ja = new Timer { Interval = 200 };
                ja.Tick += delegate
                {
                    // OpenForms is copied with ToList because clicking closes the dialog and
                    // changes the collection; removing the ampersand lets mnemonic captions such
                    // as &Yes match, in English or German.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
                        foreach (Button b in Hilfe.Alle<Button>(dialog).Where(b => b.Text.Replace("&", "") == "Yes" || b.Text.Replace("&", "") == "Ja"))
                        { ja.Stop(); b.PerformClick(); return; }
                };
                // Started before the click, since the click does not return until the dialog is
                // answered.
                ja.Start();
                installieren.PerformClick();
                // Closing during the installation must be refused, so the window stays usable for
                // the assertions that follow.
                f.Close();
                Assert.False(f.IsDisposed, "Während der Installation muss das Fenster offen bleiben.");
                Assert.True(Hilfe.Warten(() => Hilfe.Status(f) == "Fertig.", 30), Hilfe.Status(f));
                Assert.Contains("[OK]      Installiert: Treiber Eins", Ausgabe(f));
                Assert.Contains("[OK]      Installiert: Treiber Zwei", Ausgabe(f));
                // The installation must create a restore point first; the simulated PC records it
                // in this text file.
                Assert.Contains("vor der Treiber-Installation", File.ReadAllText(Path.Combine(pc, "wiederherstellungspunkte.txt")));

                // A second check must no longer offer the two installed drivers and must hide the
                // install button.
                Hilfe.Klicken(Hilfe.Kachel(f, "Treiber prüfen"));
                Assert.True(Hilfe.Warten(() => Ausgabe(f).Contains("[OK]      Windows Update bietet keine neuen Treiber an."), 30), Hilfe.Status(f));
                Assert.False(installieren.Visible);
            }
        }

        /// <summary>Ein Skript, aufgerufen wie von HauptFenster; gibt den Inhalt der Datei (Muster) zurück.</summary>
        static string Skript(string name, string ordner, string datei)
        {
            // Only the output folder is passed; the tests rely on the script reading the PC last
            // set up by Hilfe.NeuerPc, as the empty-PC run below shows.
            var info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Hilfe.Programmordner, name) + "\" -Ordner \"" + ordner + "\"")
            { UseShellExecute = false };
            // Fails the test if the script has not exited within 60,000 ms.
            using (Process p = Process.Start(info)) Assert.True(p.WaitForExit(60000));
            // Exactly one file in the output folder must match the pattern; none or several throw.
            return File.ReadAllText(Directory.GetFiles(ordner, datei).Single());
        }

        [Fact]
        public void Check_Grenzen_und_fehlende_Quellen()
        {
            string pc = Hilfe.NeuerPc();
            // Each disk has size 1000: C: with 99 free is 9.9 %, shown as 10 % yet still a
            // problem; D: at 15 % warns; E: at 20 % is OK; F: has DriveType 2 and is left out.
            Hilfe.Schreiben(pc, "Win32_LogicalDisk.csv", "DeviceID;DriveType;Size;FreeSpace", "C:;3;1000;99", "D:;3;1000;150", "E:;3;1000;200", "F:;2;1000;1");
            // HealthStatus 2 must be reported as a defect.
            Hilfe.Schreiben(pc, "MSFT_PhysicalDisk.csv", "FriendlyName;HealthStatus", "Platte;2");
            // 1,024,000 of 16,777,216 KB is about 6 % free memory, a problem; the boot time, ten
            // days ago, is written in WMI datetime format with offset +000.
            Hilfe.Schreiben(pc, "Win32_OperatingSystem.csv", "FreePhysicalMemory;TotalVisibleMemorySize;LastBootUpTime", "1024000;16777216;"
                + DateTime.UtcNow.AddDays(-10).ToString("yyyyMMddHHmmss") + ".000000+000");
            Hilfe.Schreiben(pc, "Win32_PnPEntity.csv", "Name;ConfigManagerErrorCode", "Kamera;22");
            // One WHEA-Logger entry from yesterday must give a count of 1.
            Hilfe.Ereignisse(pc, Hilfe.Ereignis("System", "Microsoft-Windows-WHEA-Logger", 19, 3, DateTime.Now.AddDays(-1)));
            string text = Skript("check.ps1", Hilfe.NeuerOrdner(), "ergebnis.txt");
            Assert.Contains("[PROBLEM] Laufwerk C: hat 10 % frei", text);
            Assert.Contains("[ACHTUNG] Laufwerk D: hat 15 % frei", text);
            Assert.Contains("[OK]      Laufwerk E: hat 20 % frei", text);
            Assert.DoesNotContain("Laufwerk F:", text);
            Assert.Contains("[PROBLEM] Platte meldet einen Defekt.", text);
            Assert.Contains("[PROBLEM] Freier Arbeitsspeicher:", text);
            Assert.Contains("[HINWEIS] Der PC läuft seit 10 Tagen ohne Neustart.", text);
            Assert.Contains("[PROBLEM] Windows meldete 1 Hardware-Fehler (WHEA).", text);
            Assert.Contains("[PROBLEM] Kamera: Problem, Code 22.", text);

            // A fresh PC with no files: each missing source must become a note or an OK line while
            // the script still writes ergebnis.txt.
            Hilfe.NeuerPc();   // ein leerer PC: Hinweise statt Abbruch
            text = Skript("check.ps1", Hilfe.NeuerOrdner(), "ergebnis.txt");
            Assert.Contains("[HINWEIS] Keine lokalen Laufwerke gefunden.", text);
            Assert.Contains("[HINWEIS] Arbeitsspeicher und Startzeit konnten nicht gelesen werden.", text);
            Assert.Contains("[OK]      Keine Abstürze und keine unerwarteten Abschaltungen.", text);
            Assert.Contains("[OK]      Alle Geräte arbeiten.", text);
        }

        [Theory]
        [InlineData("Microsoft-Windows-WER-SystemErrorReporting;1001;0x00000124 (0x0)", "[PROBLEM] Wahrscheinlich ein Hardware-Fehler")]
        [InlineData("Microsoft-Windows-WER-SystemErrorReporting;1001;0x0000001a (0x0)", "[PROBLEM] Wahrscheinlich der Arbeitsspeicher")]
        [InlineData("Display;4101;", "[PROBLEM] Wahrscheinlich der Grafiktreiber")]
        [InlineData("Microsoft-Windows-Kernel-Power;41;0|0|0", "[ACHTUNG] Der PC ging ohne Bluescreen aus")]
        [InlineData("Microsoft-Windows-WER-SystemErrorReporting;1001;0x000000ef (0x0)", "[HINWEIS] Keine eindeutige Ursache.")]
        [InlineData("", "[HINWEIS] Keine Ereignisliste gefunden")]
        [InlineData("unlesbar", "[HINWEIS] Keine Ereignisliste gefunden")]
        public void Fazit_ordnet_Stoppcodes_den_Ursachen_zu(string ereignis, string erwartet)
        {
            // diagnose.ps1 and auswertung.ps1 share this output folder, so the event list written
            // by the first is what the second evaluates.
            string ordner = Hilfe.NeuerOrdner();
            if (ereignis == "unlesbar")
            {
                // ein Systemprotokoll, das sich nicht lesen lässt: Hinweis, kein [OK] und keine Ereignisliste
                Directory.CreateDirectory(Path.Combine(Hilfe.NeuerPc(), "ereignisse.csv"));
                string bericht = Skript("diagnose.ps1", ordner, "bericht_*.txt");
                Assert.Contains("[HINWEIS] Das Systemprotokoll konnte nicht gelesen werden.", bericht);
                Assert.DoesNotContain("[OK]", bericht);
            }
            else if (ereignis != "")
            {
                string[] e = ereignis.Split(';');
                // Each case is source;event ID;event data, split at semicolons into one event an
                // hour old.
                Hilfe.Ereignisse(Hilfe.NeuerPc(), Hilfe.Ereignis("System", e[0], int.Parse(e[1]), 2, DateTime.Now.AddHours(-1), e[2]));
                // Only the event list written into the folder matters here; the returned content
                // is ignored.
                Skript("diagnose.ps1", ordner, "ereignisse_absturz.csv");
            }
            // In the empty case diagnose.ps1 never ran, so auswertung.ps1 finds no event list.
            string fazit = Skript("auswertung.ps1", ordner, "fazit.txt");
            Assert.Contains(erwartet, fazit);
            // Whatever the cause, the summary must carry exactly one tagged verdict line.
            Assert.Single(fazit.Split('\n'), z => z.StartsWith("[PROBLEM]") || z.StartsWith("[ACHTUNG]") || z.StartsWith("[HINWEIS]"));
        }
    }
}

/*
 * Main window of a Windows Forms diagnosis tool. Six tiles start a full check, a game-session
 * recording, a live sensor window, a crash analysis, a driver check, and the results folder. The
 * check, crash and driver actions each get a fresh folder under the results directory. They run a
 * PowerShell script on a worker task, read the text files it leaves there, and hand the text back
 * to the UI thread through BeginInvoke. Sperren locks the action tiles while work runs, and the
 * volatile fields laufend and abgebrochen let the UI thread kill the running script. Recording and
 * the sensor window exclude each other, and the window refuses to close while drivers install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PcDiagnose
{
    internal sealed class HauptFenster : Form
    {
        /// <summary>
        /// Folder of the executable; SkriptAusfuehren looks up the .ps1 files here and uses it as
        /// the PowerShell working directory.
        /// </summary>
        private static readonly string Programmordner = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Lives in the user's Personal (Documents) folder, so results survive and need no write
        /// access to the program folder.
        /// </summary>
        private static readonly string DatenOrdner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PC-Diagnose");
        /// <summary>
        /// Root for every saved report; the constructor creates it, and status lines show run
        /// folders relative to it.
        /// </summary>
        private static readonly string ErgebnisOrdner = Path.Combine(DatenOrdner, "Ergebnisse");
        private const string AufnahmeText = "Ruckelt ein Spiel? Mitschreiben und auswerten.";

        public const string Version = "3.2.0";

        /// <summary>
        /// At most one sensor window exists; the field is reset to null when that window closes so
        /// a new one can be opened.
        /// </summary>
        private SensorFenster sensorFenster;
        private readonly RichTextBox ausgabe = Design.Textfeld();
        private readonly Karte ausgabeKarte = new Karte();
        private readonly StatusZeile status = new StatusZeile();
        private readonly Label kopf = new Label { Text = "PC-Diagnose", AutoSize = true };

        private readonly Label unterzeile = new Label
        {
            Text = "Findet heraus, was mit deinem PC los ist. Es wird nur gelesen, am PC wird nichts verändert.",
            AutoSize = true
        };

        private readonly Label versionsText = new Label { AutoSize = true };

        private readonly Kachel btnCheck = new Kachel("\uE9D9", "Komplett-Check", "Was stimmt nicht? Ampel-Übersicht in wenigen Minuten.", Design.Akzent);
        private readonly Kachel btnAufnahme = new Kachel("\uE7FC", "Spiel aufzeichnen", AufnahmeText, Design.Lila);
        private readonly Kachel btnSensoren = new Kachel("\uEC4A", "Sensoren & System", "Temperaturen, Lüfter, Spannungen und Takt live.", Design.Tuerkis);
        private readonly Kachel btnDiagnose = new Kachel("\uE7BA", "Abstürze im Detail", "Bluescreens und Abschaltungen genau ansehen.", Design.Orange);
        private readonly Kachel btnTreiber = new Kachel("\uE896", "Treiber prüfen", "Fehlende oder neue Treiber finden, auch online.", Design.Gruen);
        private readonly Kachel btnOrdner = new Kachel("\uE838", "Ergebnisse", "Alle gespeicherten Berichte öffnen.", Design.Gelb);

        private readonly Button btnAbbrechen = Design.Knopf("Prüfung abbrechen", Design.KarteHell);
        private readonly Button btnInstallieren = Design.Knopf("Treiber installieren", Design.Akzent);
        /// <summary>
        /// Fires once a second, but only while a recording runs, to refresh the status line from
        /// the Rekorder.
        /// </summary>
        private readonly Timer takt = new Timer { Interval = 1000 };

        // ========================== Ausführung ==========================

        private volatile Process laufend;
        /// <summary>
        /// Set by Abbrechen and read by both threads; each run clears it at start, and the result
        /// callbacks check it before showing anything.
        /// </summary>
        private volatile bool abgebrochen;
        /// <summary>
        /// True from the install confirmation until the install result reaches the UI thread;
        /// OnFormClosing refuses to close while it is set.
        /// </summary>
        private bool installationLaeuft;
        /// <summary>
        /// Folder of the last completed driver check; TreiberInstallieren reads its lists and
        /// passes it back to the script.
        /// </summary>
        private string treiberOrdner;
        /// <summary>
        /// Non-null exactly while a recording runs; the tile click, the timer, SensorenZeigen and
        /// OnFormClosing all branch on it.
        /// </summary>
        private Rekorder rekorder;

        public HauptFenster()
        {
            Text = "PC-Diagnose";
            Design.Fenster(this);
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(980, 620);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;

            // Kopf
            kopf.Font = Design.Schrift(22f, true);
            kopf.ForeColor = Design.Text;
            kopf.Location = new Point(20, 14);
            unterzeile.Font = Design.Schrift(10f);
            unterzeile.ForeColor = Design.TextLeise;
            unterzeile.Location = new Point(24, 58);
            versionsText.Text = "Version " + Version;
            versionsText.Font = Design.Schrift(9f);
            versionsText.ForeColor = Design.TextLeise;

            // Aktionen
            btnAufnahme.Click += (s, e) =>
            {
                // A disabled tile does nothing; otherwise one click starts or stops recording
                // depending on whether a Rekorder exists.
                if (!btnAufnahme.Enabled) return;
                if (rekorder == null) AufzeichnungStarten(); else AufzeichnungBeenden();
            };
            btnCheck.Click += (s, e) => KomplettCheck();

            takt.Tick += (s, e) =>
            {
                // Shows the recorder's error if it has one, otherwise its progress text, so a
                // failing recording becomes visible without stopping it.
                if (rekorder != null) status.Text = rekorder.Fehler != null ? "Fehler: " + rekorder.Fehler : "Aufzeichnung läuft.  " + rekorder.Stand;
            };
            btnDiagnose.Click += (s, e) => Diagnose();
            btnSensoren.Click += (s, e) => SensorenZeigen();
            // Quotes the path so a folder name with spaces reaches Explorer as one argument.
            btnOrdner.Click += (s, e) => Process.Start("explorer.exe", "\"" + ErgebnisOrdner + "\"");

            btnTreiber.Click += (s, e) => TreiberPruefen();
            btnInstallieren.Visible = false;
            btnInstallieren.Click += (s, e) => TreiberInstallieren();
            btnAbbrechen.Visible = false;
            btnAbbrechen.Click += (s, e) => Abbrechen();

            status.Text = "Bereit. Es wird nur gelesen, am PC wird nichts verändert.";
            ausgabe.Dock = DockStyle.Fill;
            ausgabeKarte.Controls.Add(ausgabe);

            // Startanzeige
            Zeige(
                "SO FUNKTIONIERT ES\n\n" +
                "[HINWEIS] Was stimmt mit dem PC nicht?\n      → Auf \"Komplett-Check\" klicken.\n\n" +
                "[HINWEIS] Ruckelt ein Spiel?\n      → Auf \"Spiel aufzeichnen\" klicken, spielen, danach auf \"Aufzeichnung beenden\". Fertig.\n\n" +
                "[HINWEIS] Temperaturen, Lüfter, Spannungen, Takt und Stromverbrauch live sehen?\n      → Auf \"Sensoren & System\" klicken. Dort gibt es auch die System-Übersicht\n        " +
                "(Mainboard, BIOS, Arbeitsspeicher, Grafik, Laufwerke) und ein Protokoll zum Mitschreiben.\n\n" +
                "[HINWEIS] Ist der PC abgestürzt oder einfach ausgegangen?\n      → Auf \"Abstürze im Detail\" klicken.\n\n" +
                "[HINWEIS] Fehlen Treiber oder gibt es neue?\n      → Auf \"Treiber prüfen\" klicken.");

            // Adds all controls before Anordnen runs, so the first layout places every one of
            // them.
            Controls.AddRange(new Control[] {
                kopf, unterzeile, versionsText, btnCheck, btnAufnahme, btnSensoren, btnDiagnose, btnTreiber, btnOrdner,
                btnAbbrechen, btnInstallieren, status, ausgabeKarte });
            Anordnen();
            Directory.CreateDirectory(ErgebnisOrdner);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (ausgabeKarte != null) Anordnen();
        }

        private void Anordnen()
        {
            int breite = ClientSize.Width;
            Control[] kacheln = { btnCheck, btnAufnahme, btnSensoren, btnDiagnose, btnTreiber, btnOrdner };
            const int rand = 24;
            const int abstand = 12;
            // Six tiles share the width minus two margins and five gaps, and integer division
            // drops the remainder; at 1100 px that is (1100 − 48 − 60) / 6 = 165, so tile i starts
            // at 24 + i·177 and the last one ends at 1074.
            int kachelBreite = (breite - rand * 2 - (kacheln.Length - 1) * abstand) / kacheln.Length;
            for (int i = 0; i < kacheln.Length; i++)
                kacheln[i].SetBounds(rand + i * (kachelBreite + abstand), 100, kachelBreite, 140);
            versionsText.Location = new Point(breite - rand - versionsText.PreferredWidth, 26);

            int statustop = 256;
            // Cancel and install share one spot at the right end of the status row; the code only
            // ever shows one of them.
            btnAbbrechen.SetBounds(breite - rand - 180, statustop, 180, 36);
            btnInstallieren.SetBounds(breite - rand - 180, statustop, 180, 36);
            // The status line leaves 192 px for the 180 px button plus a 12 px gap; at 1100 px it
            // is 860 wide and ends at 884, the button starts at 896.
            status.SetBounds(rand, statustop, breite - rand * 2 - 192, 36);
            // The output card fills what is left below the status row: at 760 px height it starts
            // at 306 and is 430 high.
            ausgabeKarte.SetBounds(rand, statustop + 50, breite - rand * 2, ClientSize.Height - (statustop + 50) - rand);
        }

        private static string NeuerOrdner(string art)
        {
            // Creates the run folder through Ablage.Ordner inside the results directory;
            // DiagnoseFertig and TreiberPruefen later cut the results path off its front.
            return Ablage.Ordner(ErgebnisOrdner);
        }

        /// <summary>Ordner des neuesten Sensorprotokolls. Fehlt eins, wird ein frischer
        /// Ordner angelegt.</summary>
        private static string SitzungsOrdner()
        {
            // Searches every subfolder and takes the most recently written CSV for which
            // Auswertung.IstHwinfoProtokoll holds; other CSV files are skipped.
            FileInfo aktuell = new DirectoryInfo(ErgebnisOrdner).GetFiles("*.csv", SearchOption.AllDirectories)
                .OrderByDescending(delegate(FileInfo x) { return x.LastWriteTime; })
                .FirstOrDefault(delegate(FileInfo x) { return Auswertung.IstHwinfoProtokoll(x.FullName); });
            return aktuell != null ? aktuell.DirectoryName : NeuerOrdner("Sitzung");
        }

        private void Zeige(string text)
        {
            Design.Anzeigen(ausgabe, text);
        }

        private void SensorenZeigen()
        {
            // Recording and the live sensor window exclude each other; AufzeichnungStarten has the
            // mirror check.
            if (rekorder != null)
            {
                status.Text = "Während der Aufzeichnung nicht möglich. Die Werte werden ja gerade aufgezeichnet.";
                return;
            }
            if (sensorFenster != null && !sensorFenster.IsDisposed) { sensorFenster.Activate(); return; }
            sensorFenster = new SensorFenster(ErgebnisOrdner);
            sensorFenster.FormClosed += delegate { sensorFenster = null; };
            sensorFenster.Show();
        }

        private void AufzeichnungStarten()
        {
            if (sensorFenster != null && !sensorFenster.IsDisposed)
            {
                status.Text = "Bitte zuerst das Fenster \"Sensoren und System\" schließen, dann die Aufzeichnung starten.";
                return;
            }
            // Each recording writes messung.csv into a folder of its own.
            string ordner = NeuerOrdner("Sitzung");
            try
            {
                rekorder = new Rekorder();
                rekorder.Starten(Path.Combine(ordner, "messung.csv"), Programmordner);
            }
            catch (Exception fehler)
            {
                // Resetting to null keeps the tile in its start state, so the next click tries
                // again.
                rekorder = null;
                status.Text = "Die Aufzeichnung konnte nicht starten: " + fehler.Message;
                return;
            }
            btnAufnahme.Titel = "Aufzeichnung beenden";
            btnAufnahme.Untertitel = "Läuft gerade. Hier klicken, wenn du fertig bist.";
            btnAufnahme.Symbol = "\uE71A"; // Stop
            btnAufnahme.Hervorgehoben = true;
            // The recording tile itself stays enabled so it can be clicked to stop; the other
            // actions wait until the analysis is done.
            btnCheck.Enabled = btnDiagnose.Enabled = btnTreiber.Enabled = false;
            btnInstallieren.Visible = false;
            Zeige("DIE AUFZEICHNUNG LÄUFT\n\n" +
                "[HINWEIS] 1. Fenster verkleinern (nicht schließen).\n" +
                "[HINWEIS] 2. Spielen.\n" +
                "[HINWEIS] 3. Danach hier auf \"Aufzeichnung beenden\" klicken.");
            takt.Start();
        }

        /// <summary>
        /// Stops the timer before the recorder so no tick reads a recorder that is being stopped.
        /// The tiles stay locked here, and Auswerten unlocks them only once the analysis ends.
        /// </summary>
        private void AufzeichnungBeenden()
        {
            takt.Stop();
            rekorder.Stoppen();
            rekorder = null;
            btnAufnahme.Titel = "Spiel aufzeichnen";
            btnAufnahme.Untertitel = AufnahmeText;
            btnAufnahme.Symbol = "\uE7FC";
            btnAufnahme.Hervorgehoben = false;
            Auswerten();
        }

        private void KomplettCheck()
        {
            abgebrochen = false;
            Sperren(true, "Komplett-Check läuft, das dauert ein paar Minuten ...");
            btnAbbrechen.Visible = true;
            string ordner = NeuerOrdner("Check");
            // The script blocks until it exits, so it runs off the UI thread; every control change
            // goes back through BeginInvoke.
            Task.Run(delegate
            {
                try
                {
                    SkriptAusfuehren("check.ps1", ordner);
                    string ergebnis = Path.Combine(ordner, "ergebnis.txt");
                    string text = File.Exists(ergebnis) ? File.ReadAllText(ergebnis, Encoding.UTF8) : "Es wurde kein Ergebnis erstellt.";
                    // Even after a cancel the worker still reaches here; the UI discards the text
                    // and only reports the cancel.
                    BeginInvoke((Action)delegate
                    {
                        btnAbbrechen.Visible = false;
                        if (abgebrochen)
                        {
                            Sperren(false, "Abgebrochen.");
                            return;
                        }
                        Zeige(text);
                        Sperren(false, "Fertig.");
                    });
                }
                catch (Exception fehler)
                {
                    string nachricht = "Fehler beim Check: " + fehler.Message;
                    BeginInvoke((Action)delegate
                    {
                        btnAbbrechen.Visible = false;
                        if (abgebrochen)
                        {
                            Sperren(false, "Abgebrochen.");
                            return;
                        }
                        Zeige(nachricht);
                        Sperren(false, "Fertig.");
                    });
                }
            });
        }

        /// <summary>
        /// Locks or unlocks only the four working tiles; sensors and results stay usable. Locking
        /// also hides the install button so no install starts mid-run.
        /// </summary>
        private void Sperren(bool gesperrt, string meldung)
        {
            btnCheck.Enabled = btnAufnahme.Enabled = btnDiagnose.Enabled = btnTreiber.Enabled = !gesperrt;
            status.Text = meldung;
            if (gesperrt) btnInstallieren.Visible = false;
        }

        private void Auswerten()
        {
            Sperren(true, "Auswertung läuft ...");
            // Both outcomes reach the UI: on failure the error message replaces the report and
            // nothing is saved.
            Task.Run(delegate
            {
                string text = "";
                string auswerteOrdner = "";
                try
                {
                    // Chooses the newest matching CSV anywhere under the results folder, normally
                    // the file the recording just wrote, and writes the analysis next to it.
                    auswerteOrdner = SitzungsOrdner();
                    text = Auswertung.Erstellen(auswerteOrdner);
                    text += Environment.NewLine + "Gespeichert in: " + auswerteOrdner;
                    // The file name carries date and time to the minute, so each analysis gets its
                    // own file in the session folder.
                    File.WriteAllText(Path.Combine(auswerteOrdner, "analyse_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".txt"), text, Encoding.UTF8);
                }
                catch (Exception fehler) { text = "Fehler bei der Auswertung: " + fehler.Message; }
                BeginInvoke((Action)delegate
                {
                    Zeige(text);
                    Sperren(false, "Fertig. Gespeichert im Ordner der Sitzung.");
                });
            });
        }

        /// <summary>
        /// Blocks until the script exits, so it must only run on a worker thread. A missing script
        /// throws FileNotFoundException, and every caller turns that into a message.
        /// </summary>
        private void SkriptAusfuehren(string skriptName, string zielOrdner, string zusatz = "")
        {
            string skript = Path.Combine(Programmordner, skriptName);
            if (!File.Exists(skript)) throw new FileNotFoundException(skriptName + " fehlt im Programmordner.");
            // The script gets the run folder as -Ordner. zusatz is appended unchanged and must
            // therefore bring its own leading space, as " -Installieren" does.
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -File \"" + skript + "\" -Ordner \"" + zielOrdner + "\"" + zusatz);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = Programmordner;
            Process p = Process.Start(info);
            // Published before waiting so Abbrechen can kill this exact process; cleared
            // and disposed in finally even if waiting throws.
            laufend = p;
            try { p.WaitForExit(); }
            finally { laufend = null; p.Dispose(); }
        }

        private void Diagnose()
        {
            abgebrochen = false;
            Sperren(true, "Prüfung läuft, das kann ein paar Minuten dauern ...");
            btnAbbrechen.Visible = true;
            string ordner = NeuerOrdner("Pruefung");
            Task.Run(delegate
            {
                string fehlerText = null;
                try
                {
                    SkriptAusfuehren("diagnose.ps1", ordner);
                    // After a cancel, the second script is skipped; it works on what diagnose.ps1
                    // left in the same folder.
                    if (!abgebrochen) SkriptAusfuehren("auswertung.ps1", ordner);
                }
                catch (Exception fehler) { fehlerText = fehler.Message; }
                if (fehlerText == null && !abgebrochen)
                {
                    try
                    {
                        // Writes the crash summary from Auswertung.Abstuerze into the run folder
                        // so DiagnoseFertig can show it between the conclusion and the raw report.
                        File.WriteAllText(Path.Combine(ordner, "abstuerze.txt"),
                            Auswertung.Abstuerze(new List<Messung>()), Encoding.UTF8);
                    }
                    catch (Exception fehler) { fehlerText = fehler.Message; }
                }
                // Errors take priority over a cancel in DiagnoseFertig, so a failure during a
                // cancelled run still shows as an error.
                BeginInvoke((Action)delegate { DiagnoseFertig(fehlerText, ordner); });
            });
        }

        private void DiagnoseFertig(string fehler, string ordner)
        {
            btnAbbrechen.Visible = false;
            if (fehler != null) { Sperren(false, "Fehler: " + fehler); return; }
            if (abgebrochen) { Sperren(false, "Abgebrochen."); return; }
            DirectoryInfo neu = new DirectoryInfo(ordner);
            // A run without any bericht_*.txt counts as failed, even if fazit.txt or abstuerze.txt
            // exist.
            FileInfo bericht = neu.GetFiles("bericht_*.txt").FirstOrDefault();
            if (bericht is null) { Sperren(false, "Es wurde kein Bericht erstellt."); return; }
            StringBuilder anzeige = new StringBuilder();
            // Kurzfassung und Fazit zuerst: die Liste der einzelnen Versuche kommt
            // erst danach, damit man schneller zu den wichtigen Zeilen kommt.
            string fazit = Path.Combine(ordner, "fazit.txt");
            if (File.Exists(fazit)) anzeige.AppendLine(File.ReadAllText(fazit, Encoding.UTF8));
            string abstuerze = Path.Combine(ordner, "abstuerze.txt");
            if (File.Exists(abstuerze)) anzeige.AppendLine(File.ReadAllText(abstuerze, Encoding.UTF8));
            anzeige.AppendLine("========== Einzelheiten (für Fachleute) ==========");
            anzeige.AppendLine(File.ReadAllText(bericht.FullName, Encoding.UTF8));
            Zeige(anzeige.ToString());
            // Shows the folder relative to the results directory: with ordner = ErgebnisOrdner +
            // "\abc", Substring(Length + 1) gives "abc"; this requires the run folder to lie
            // directly under that path.
            Sperren(false, "Fertig. Gespeichert in: " + ordner.Substring(ErgebnisOrdner.Length + 1));
        }

        // ========================== Treiber ==========================

        private void TreiberPruefen()
        {
            abgebrochen = false;
            Sperren(true, "Treiber werden geprüft und online gesucht, das kann ein paar Minuten dauern ...");
            btnAbbrechen.Visible = true;
            string ordner = NeuerOrdner("Treiber");
            Task.Run(delegate
            {
                string text;
                try
                {
                    SkriptAusfuehren("treiber.ps1", ordner);
                    string ergebnis = Path.Combine(ordner, "treiber.txt");
                    text = File.Exists(ergebnis) ? File.ReadAllText(ergebnis, Encoding.UTF8) : "Es wurde kein Ergebnis erstellt.";
                }
                catch (Exception fehler)
                {
                    text = "Fehler bei der Treiber-Prüfung: " + fehler.Message;
                }
                BeginInvoke((Action)delegate
                {
                    btnAbbrechen.Visible = false;
                    // After a cancel the folder is not remembered, so an install keeps using the
                    // last completed check.
                    if (abgebrochen) { Sperren(false, "Abgebrochen."); return; }
                    Zeige(text);
                    Sperren(false, "Fertig. Gespeichert in: " + ordner.Substring(ErgebnisOrdner.Length + 1));
                    treiberOrdner = ordner;
                    // The install button appears only when the script left treiber_ids.txt;
                    // TreiberInstallieren then reads treiber_neu.txt from the same folder.
                    btnInstallieren.Visible = File.Exists(Path.Combine(ordner, "treiber_ids.txt"));
                });
            });
        }

        private void TreiberInstallieren()
        {
            string liste = File.ReadAllText(Path.Combine(treiberOrdner, "treiber_neu.txt"), Encoding.UTF8);
            DialogResult antwort = MessageBox.Show("Diese Treiber werden heruntergeladen und installiert:\n\n" +
                liste + "\nVorher wird ein Wiederherstellungspunkt erstellt. Lizenzbedingungen der Treiber werden dabei angenommen.\nWährend der Installation den PC nicht ausschalten.\n\nJetzt installieren?",
                "PC-Diagnose", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Anything but Yes leaves everything as it was; the flag and the lock come only after
            // consent.
            if (antwort != DialogResult.Yes) return;
            installationLaeuft = true;
            // No cancel button is shown here, so Abbrechen is reached only through closing the
            // window, which installationLaeuft blocks.
            Sperren(true, "Treiber werden installiert, bitte warten und den PC nicht ausschalten ...");
            // Copied to a local so the worker keeps this folder even if treiberOrdner changes
            // later.
            string ordner = treiberOrdner;
            Task.Run(delegate
            {
                try
                {
                    // Same script as the check, switched to install mode; it must leave
                    // installation.txt, otherwise the read below throws and the error path runs.
                    SkriptAusfuehren("treiber.ps1", ordner, " -Installieren");
                    string text = File.ReadAllText(Path.Combine(ordner, "installation.txt"), Encoding.UTF8);
                    // installationLaeuft is cleared on the UI thread together with the result, so the
                    // window can close only once the outcome is shown.
                    BeginInvoke((Action)delegate { installationLaeuft = false; Zeige(text); Sperren(false, "Fertig."); });
                }
                catch (Exception fehler)
                {
                    BeginInvoke((Action)delegate { installationLaeuft = false; Zeige("Fehler bei der Installation: " + fehler.Message); Sperren(false, "Fertig."); });
                }
            });
        }

        private void Abbrechen()
        {
            // The flag is set before the kill so the worker, which wakes from WaitForExit, already
            // sees it and skips follow-up steps.
            abgebrochen = true;
            // Copied once because the worker can set laufend to null between the check and the
            // Kill.
            Process p = laufend;
            if (p is null) return;
            try { p.Kill(); }
            // Der Prozess ist in der Zwischenzeit bereits beendet und aus der
            // laufend-Variablen im Skript-Thread bereits geräumt: nichts mehr zu tun.
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Während einer Treiber-Installation darf das Programm nicht geschlossen werden.
            if (installationLaeuft) { e.Cancel = true; return; }
            // On a normal close, a running script is killed and a running recording stopped, so
            // neither outlives the window.
            Abbrechen();
            if (rekorder != null) rekorder.Stoppen();
            base.OnFormClosing(e);
        }
    }
}

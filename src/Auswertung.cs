/*
 * Builds one plain-text diagnosis report from three sources: Windows event logs from the last 30
 * days, the newest sensor recording CSV in a folder, and the newest network-stats CSV of the game.
 * Erstellen runs the sections in order, and each section writes into the same StringBuilder. The
 * shared static event list must be loaded before LeseHwinfo and LeseLeague run, because Davor
 * reads it to add the Windows events that came just before each frame drop. Frame drops are found
 * as readings below 60 % of the median frame rate. Readings close in time are merged into
 * episodes, and each episode is then explained from disk, CPU, memory, background-program and
 * event data around it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PcDiagnose
{
    static class Auswertung
    {
        /// <summary>
        /// Shared list of translated Windows events, sorted by time. It is replaced by every
        /// LadeEreignisse call made from Erstellen and Abstuerze, and Davor only sees what the last
        /// load put here.
        /// </summary>
        static List<Ereignis> ereignisse = new List<Ereignis>();

        /// <summary>
        /// Reads the three logs from the given time on and keeps only the records that Deute
        /// recognises.
        /// </summary>
        static List<Ereignis> LadeEreignisse(DateTime seit)
        {
            var liste = new List<Ereignis>();
            // A log that does not exist or cannot be opened is skipped by the catches below, so
            // the other logs are still read.
            string[] protokolle = { "System", "Application", "Microsoft-Windows-Windows Defender/Operational" };
            foreach (string name in protokolle)
            {
                try
                {
                    // The XPath filter compares SystemTime in UTC, so the local start time is
                    // converted and written in the ISO form with a Z suffix.
                    var abfrage = new EventLogQuery(name, PathType.LogName,
                        "*[System[TimeCreated[@SystemTime >= '" + seit.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.000'Z'") + "']]]");
                    using (var leser = new EventLogReader(abfrage))
                    {
                        EventRecord r;
                        while ((r = leser.ReadEvent()) != null)
                            using (r) { var e = Deute(r); if (e != null) liste.Add(e); }
                    }
                }
                catch (EventLogException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Sorting by time is needed elsewhere: Abstuerze takes the last ten crashes from the
            // end of the list, and the GroupBy plus Last calls then keep the latest event of each
            // text.
            return liste.OrderBy(e => e.Zeit).ToList();
        }

        /// <summary>
        /// Maps one event record to a readable German message, or returns null for records of no
        /// interest. Only the crash-type entries set Absturz, so only they open a section in
        /// Abstuerze.
        /// </summary>
        static Ereignis Deute(EventRecord r)
        {
            string quelle = r.ProviderName ?? "";
            int id = r.Id;
            // Returns the event property at index i as text, or "?" when the record has fewer
            // properties, so the messages never index out of range.
            Func<int, string> eigenschaft = i => r.Properties.Count > i ? Convert.ToString(r.Properties[i].Value) : "?";

            string text = null;
            bool absturz = false;
            if (quelle == "Application Error" && id == 1000) { text = "Programm abgestürzt: " + eigenschaft(0) + " (Auslöser: " + eigenschaft(3) + ")"; absturz = true; }
            else if (quelle == "Application Hang" && id == 1002) { text = "Programm hat nicht mehr reagiert: " + eigenschaft(0); absturz = true; }
            else if (quelle == "Display" && id == 4101) text = "Der Grafiktreiber ist abgestürzt und wurde neu gestartet.";
            else if ((quelle == "nvlddmkm" || quelle == "amdkmdag" || quelle == "amdwddmg") && r.Level <= 2) text = "Der Grafiktreiber (" + quelle + ") meldete einen Fehler.";
            else if (quelle == "Microsoft-Windows-Kernel-Power" && id == 41) { text = "Der PC ging unerwartet aus und startete neu."; absturz = true; }
            else if (quelle.Contains("WHEA-Logger")) text = "Windows meldete einen Hardware-Fehler (WHEA " + id + ").";
            else if ((quelle == "disk" || quelle == "storahci" || quelle == "stornvme") && (id == 7 || id == 11 || id == 51 || id == 129 || id == 153)) text = "Eine Festplatte meldete ein Problem (Nr. " + id + ").";
            else if (quelle.EndsWith("Ntfs") && id == 55) text = "Fehler im Dateisystem.";
            else if (quelle.Contains("Resource-Exhaustion") && id == 2004) text = "Windows meldete: Arbeitsspeicher wird knapp.";
            else if (quelle == "Service Control Manager" && (id == 7031 || id == 7034)) text = "Ein Windows-Dienst ist abgestürzt: " + eigenschaft(0);
            else if (quelle.EndsWith("WindowsUpdateClient") && (id == 43 || id == 19)) text = "Windows Update hat im Hintergrund installiert.";
            else if (quelle.EndsWith("Windows Defender") && id == 1000) text = "Der Virenscanner hat eine Überprüfung gestartet.";

            // A record with a known source but no creation time is dropped too, since every later
            // step sorts and filters by time.
            if (text == null || !r.TimeCreated.HasValue) return null;
            return new Ereignis { Zeit = r.TimeCreated.Value, Text = text, Absturz = absturz };
        }

        /// <summary>
        /// Lists the events from the given number of minutes before a moment up to 10 seconds after
        /// it, to allow for small clock offsets. Each distinct text appears once, at its latest
        /// time. It returns an empty list when the shared event list has not been loaded.
        /// </summary>
        static List<string> Davor(DateTime zeit, int minuten)
        {
            return ereignisse
                .Where(e => e.Zeit >= zeit.AddMinutes(-minuten) && e.Zeit <= zeit.AddSeconds(10))
                .GroupBy(e => e.Text)
                .Select(g => g.Last())
                .OrderBy(e => e.Zeit)
                .Select(e => "Windows um " + e.Zeit.ToString("HH:mm:ss") + ": " + e.Text)
                .ToList();
        }

        /// <summary>Was kurz vor jedem Absturz passiert ist.</summary>
        public static string Abstuerze(List<Messung> messungen)
        {
            // Reloads the events on every call, so it gives current results even when called on
            // its own.
            ereignisse = LadeEreignisse(DateTime.Now.AddDays(-30));
            var t = new StringBuilder();
            t.AppendLine("=== ABSTÜRZE DER LETZTEN 30 TAGE UND WAS DAVOR WAR ===");
            var abstuerze = ereignisse.Where(e => e.Absturz).ToList();
            if (abstuerze.Count == 0) { t.AppendLine("[OK]      Keine Abstürze gefunden."); return t.ToString(); }

            // Only the ten most recent crashes are shown; with 3 crashes, Skip(0) keeps all of
            // them.
            foreach (var a in abstuerze.Skip(Math.Max(0, abstuerze.Count - 10)))
            {
                t.AppendLine();
                t.AppendLine(a.Zeit.ToString("dd.MM. HH:mm:ss") + "  " + a.Text);
                // Other events from the 5 minutes up to the crash, with the crash itself left out
                // and repeated texts reduced to their latest occurrence.
                var vorher = ereignisse
                    .Where(e => e != a && e.Zeit >= a.Zeit.AddMinutes(-5) && e.Zeit <= a.Zeit)
                    .GroupBy(e => e.Text).Select(g => g.Last()).OrderBy(e => e.Zeit).ToList();
                foreach (var e in vorher) t.AppendLine("  davor " + e.Zeit.ToString("HH:mm:ss") + ": " + e.Text);
                // Causes reported by the sensor readings in the 60 seconds before the crash.
                // Causes are deduplicated by the text before the first '(' so the same cause with
                // different numbers is listed once.
                var ursachen = messungen.Where(m => m.Zeit <= a.Zeit && m.Zeit >= a.Zeit.AddSeconds(-60))
                                     .SelectMany(m => m.Ursachen()).GroupBy(s => s.Split('(')[0]).Select(x => x.First()).ToList();
                foreach (var d in ursachen) t.AppendLine("  am PC: " + d);
                if (vorher.Count == 0 && ursachen.Count == 0) t.AppendLine("  Davor hat Windows nichts Passendes gemeldet.");
            }
            return t.ToString();
        }

        /// <summary>Alles auf einmal: der eine wichtige Text für dich.</summary>
        public static string Erstellen(string ordner)
        {
            // Each section sits in its own try block, so a failing section writes an error line
            // and the rest of the report is still built.
            var t = new StringBuilder();
            t.AppendLine("AUSWERTUNG vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "  (PC: " + Environment.MachineName + ")");
            t.AppendLine();

            t.AppendLine("=== DER PC ===");
            try { t.AppendLine(SystemInfo.Erstellen()); }
            catch (Exception e) { t.AppendLine("Die PC-Daten konnten nicht gelesen werden: " + e.Message); }

            var messungen = new List<Messung>();
            // Loaded before LeseHwinfo and LeseLeague because both call Davor while explaining
            // drops.
            ereignisse = LadeEreignisse(DateTime.Now.AddDays(-30));
            // If reading the recording throws, the empty list stays, and the game and crash
            // sections then run without sensor data.
            try { messungen = LeseHwinfo(ordner, t); }
            catch (Exception e) { t.AppendLine("Die Aufzeichnung konnte nicht gelesen werden: " + e.Message); }

            t.AppendLine();
            try { LeseLeague(ordner, messungen, t); }
            catch (Exception e) { t.AppendLine("Die League-Daten konnten nicht gelesen werden: " + e.Message); }

            t.AppendLine();
            t.Append(Abstuerze(messungen));
            t.AppendLine();
            t.AppendLine("Hinweis: Gezeigt wird, was gleichzeitig mit dem Ruckeln passiert ist.");
            t.AppendLine("Das ist ein starker Hinweis, aber kein Beweis für die Ursache.");
            return t.ToString();
        }

        /// <summary>
        /// A file counts as a recording when it has more than one line and its header starts with
        /// "Date,Time"; LeseHwinfo uses the same test to pick its file.
        /// </summary>
        public static bool IstHwinfoProtokoll(string pfad)
        {
            string[] zeilen = LeseGeteilt(pfad);
            return zeilen.Length > 1 && zeilen[0].StartsWith("Date,Time", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the recording section and returns all parsed readings for later sections, or an
        /// empty list when there is no usable recording. Columns are found by header prefixes in
        /// German or English, and each reading keeps the highest value among the matching columns.
        /// </summary>
        static List<Messung> LeseHwinfo(string ordner, StringBuilder t)
        {
            t.AppendLine("=== DEIN PC (Aufzeichnung) ===");
            var messungen = new List<Messung>();
            FileInfo datei = null;
            string[] zeilen = null;
            if (Directory.Exists(ordner))
            {
                // Newest files first; the first one that looks like a recording wins, and all
                // other files in the folder are ignored.
                foreach (var kandidat in new DirectoryInfo(ordner).GetFiles().OrderByDescending(x => x.LastWriteTime))
                {
                    string[] inhalt = LeseGeteilt(kandidat.FullName);
                    if (inhalt.Length > 1 && inhalt[0].StartsWith("Date,Time", StringComparison.OrdinalIgnoreCase)) { datei = kandidat; zeilen = inhalt; break; }
                }
            }
            if (datei == null) { t.AppendLine("Keine Aufzeichnung gefunden. Bitte zuerst \"Spiel aufzeichnen\" benutzen."); return messungen; }

            string[] kopf = Teile(zeilen[0]);
            // Each call may return several column indexes, for example one per GPU, or none when
            // the sensor was not logged.
            int[] fps = Spalten(kopf, "Bildrate", "Framerate [");
            int[] cpuTemp = Spalten(kopf, "CPU (Tctl", "CPU Package [", "CPU-Gehäuse [");
            int[] cpuLast = Spalten(kopf, "Gesamte CPU-Auslastung", "Total CPU Usage");
            int[] kernLast = Spalten(kopf, "Maximale CPU", "Max CPU/Thread");
            int[] gpuTemp = Spalten(kopf, "GPU-Temperatur", "GPU Temperature");
            int[] hotSpot = Spalten(kopf, "GPU-Hot-Spot-Temperatur", "GPU Hot Spot Temperature");
            int[] gpuLast = Spalten(kopf, "GPU-Auslastung", "GPU D3D-Auslastung [", "GPU Core Load", "GPU D3D Usage [", "GPU Utilization");
            int[] ramFrei = Spalten(kopf, "Physikalischer Speicher verfügbar", "Physical Memory Available");
            int[] platte = Spalten(kopf, "Gesamtaktivität", "Total Activity");
            int[] volt12 = Spalten(kopf, "+12V [");
            int[] drossel = Spalten(kopf, "Thermische Drosselung", "Thermal Throttling");

            foreach (string zeile in zeilen.Skip(1))
            {
                // Skips rows that do not begin with a digit, such as extra text or header lines,
                // since data rows start with a date.
                if (zeile.Length == 0 || !char.IsDigit(zeile[0])) continue;
                string[] w = Teile(zeile);
                var messung = new Messung();
                DateTime zeit;
                // Accepts dates with or without milliseconds; if neither format fits, the reading
                // keeps its default time.
                if (w.Length > 1 && DateTime.TryParseExact(w[0] + " " + w[1], new[] { "d.M.yyyy H:m:s.fff", "d.M.yyyy H:m:s" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out zeit))
                    messung.Zeit = zeit;
                messung.Fps = Hoechst(w, fps, 0);
                messung.CpuTemp = Hoechst(w, cpuTemp, 0);
                messung.CpuLast = Hoechst(w, cpuLast, 0);
                messung.KernLast = Hoechst(w, kernLast, 0);
                messung.GpuTemp = Hoechst(w, gpuTemp, 0);
                messung.HotSpot = Hoechst(w, hotSpot, 0);
                messung.GpuLast = Hoechst(w, gpuLast, 0);
                messung.Platte = Hoechst(w, platte, 0);
                // Memory and 12 V use NaN rather than 0 as the fallback, so "not logged" can be
                // told apart from a real reading and filtered out below.
                messung.RamFrei = Hoechst(w, ramFrei, double.NaN);
                messung.Volt12 = Hoechst(w, volt12, double.NaN);
                // Throttling counts when any matching column in this row says "Yes" or "Ja".
                messung.Drosselt = drossel.Any(i => i < w.Length && (w[i] == "Yes" || w[i] == "Ja"));
                messungen.Add(messung);
            }
            if (messungen.Count == 0) { t.AppendLine("Die Aufzeichnung ist leer."); return messungen; }

            // The time span comes from the first and last rows in file order.
            DateTime von = messungen[0].Zeit, bis = messungen[messungen.Count - 1].Zeit;
            t.AppendLine("Datei: " + datei.Name + "   von " + von.ToString("dd.MM. HH:mm") + " bis " + bis.ToString("HH:mm") + " (" + (bis - von).TotalMinutes.ToString("0") + " Minuten)");
            if ((bis - von).TotalMinutes < 5) t.AppendLine("ACHTUNG: Sehr kurze Aufzeichnung. Bitte während eines ganzen Spiels aufzeichnen.");
            t.AppendLine();
            Ampel(t, "Prozessor-Temperatur höchstens", messungen.Max(m => m.CpuTemp), 80, 90, "°C");
            Ampel(t, "Grafikkarten-Temperatur höchstens", messungen.Max(m => m.GpuTemp), 80, 85, "°C");
            // Load figures are averaged only over in-game rows that have a frame rate. With fewer
            // than 60 such rows, all rows are used instead.
            var imSpiel = messungen.Where(m => m.Fps > 0).ToList();
            if (imSpiel.Count < 60) imSpiel = messungen;
            Auslastung(t, "Prozessor", imSpiel.Select(m => m.CpuLast).ToList(), 70, 85);
            Auslastung(t, "Grafikkarte", imSpiel.Select(m => m.GpuLast).ToList(), 90, 97);
            var mitRam = messungen.Where(m => !double.IsNaN(m.RamFrei)).ToList();
            if (mitRam.Count > 0)
            {
                double minRam = mitRam.Min(m => m.RamFrei);
                // The threshold of 1500 is in the column's own unit; the value is divided by 1024
                // only for the GB display.
                t.AppendLine((minRam < 1500 ? "[PROBLEM] " : "[OK]      ") + "Freier Arbeitsspeicher mindestens: " + (minRam / 1024).ToString("0.0") + " GB");
            }
            var mitVolt = messungen.Where(m => !double.IsNaN(m.Volt12) && m.Volt12 > 0).ToList();
            if (mitVolt.Count > 0)
            {
                double minVolt = mitVolt.Min(m => m.Volt12);
                // Two levels: below 11.4 V is a problem, and 11.4 up to 11.6 V is a warning. For
                // example, 11.5 V gives [ACHTUNG].
                t.AppendLine((minVolt < 11.4 ? "[PROBLEM] " : minVolt < 11.6 ? "[ACHTUNG] " : "[OK]      ") + "Netzteil 12 Volt mindestens: " + minVolt.ToString("0.00") + " V (Grenze 11,4 V)");
            }
            if (messungen.Any(m => m.Drosselt)) t.AppendLine("[PROBLEM] Der Prozessor hat sich zeitweise wegen Hitze gebremst.");
            // A maximum CPU temperature of 0 or less means no temperature column gave a value in
            // any row.
            if (messungen.Max(m => m.CpuTemp) <= 0) t.AppendLine("[HINWEIS] Die Prozessor-Temperatur ist ohne den Zusatz-Treiber PawnIO nicht lesbar. Setup erneut starten und \"Treiber PawnIO installieren\" anhaken.");
            t.AppendLine();

            var mitFps = messungen.Where(m => m.Fps > 0).ToList();
            // With fewer than 10 readings that have a frame rate, drop detection is skipped, but
            // the readings are still returned for the other sections.
            if (mitFps.Count < 10)
            {
                t.AppendLine("Keine Bildrate aufgezeichnet. Ruckler können so nicht gefunden werden (Aufzeichnung während eines Spiels nötig).");
                return messungen;
            }

            double ueblich = Median(mitFps.Select(m => m.Fps));
            // A drop is any reading below 60 % of the median. With a median of 100 fps, readings
            // under 60 fps count. Readings no more than 15 seconds apart form one episode.
            var einbrueche = Gruppiere(mitFps.Where(m => m.Fps < ueblich * 0.6).ToList(), m => m.Zeit);
            t.AppendLine("Übliche Bildrate: " + ueblich.ToString("0") + " Bilder pro Sekunde. Einbrüche: " + einbrueche.Count);
            double[] grenzen = { 30, 60, 75, 90, 120, 144, 165, 180 };
            // Picks the common refresh or limit value nearest to the median, for example 58 fps
            // gives 60.
            double grenze = grenzen.OrderBy(x => Math.Abs(x - ueblich)).First();
            double anGrenze = (double)mitFps.Count(m => Math.Abs(m.Fps - grenze) <= 1.5) / mitFps.Count;
            double gpuSchnitt = mitFps.Average(m => m.GpuLast);
            // The frame-limit hint needs three things: at least 80 % of readings within 1.5 fps of
            // that value, the median itself within 1.5 fps of it, and average GPU load under 75 %.
            // Together these point to a cap, not to a GPU limit.
            if (anGrenze >= 0.8 && Math.Abs(ueblich - grenze) <= 1.5 && gpuSchnitt < 75)
                t.AppendLine("[HINWEIS] Die Bildrate lag fast immer bei genau " + grenze.ToString("0")
                    + ". Im Spiel ist vermutlich eine Grenze eingestellt (\"Bildrate begrenzen\" oder V-Sync). Die Grafikkarte war im Schnitt nur zu "
                    + gpuSchnitt.ToString("0") + " % ausgelastet und könnte mehr. Grenze z. B. auf 60 stellen.");

            // The median disk activity is the baseline for telling a disk spike from normal
            // activity.
            double platteUeblich = Median(messungen.Select(m => m.Platte));
            var speicherZeiten = new List<DateTime>();
            var prozesse = ProzessZeile.Lesen(Path.Combine(datei.DirectoryName, "prozesse.csv"));
            var einzelheiten = new StringBuilder();
            // The ten episodes with the lowest minimum frame rate are chosen and then put back in
            // time order. This makes speicherZeiten chronological for the autosave check.
            foreach (var gruppe in einbrueche.OrderBy(x => x.Min(m => m.Fps)).Take(10).OrderBy(x => x[0].Zeit))
            {
                var tief = gruppe.OrderBy(m => m.Fps).First();
                t.AppendLine();
                t.AppendLine("Um " + tief.Zeit.ToString("HH:mm:ss") + " Uhr nur noch " + tief.Fps.ToString("0") + " Bilder pro Sekunde:");
                // At most eight causes per reading; causes that differ only after the first '('
                // are merged.
                var gruende = gruppe.SelectMany(m => m.Ursachen().Take(8)).GroupBy(s => s.Split('(')[0]).Select(x => x.First()).ToList();
                // The window runs from 3 seconds before the episode to 2 seconds after it. The
                // "before" baseline is the period from 15 to 3 seconds earlier.
                var umher = messungen.Where(m => m.Zeit >= gruppe[0].Zeit.AddSeconds(-3) && m.Zeit <= gruppe[gruppe.Count - 1].Zeit.AddSeconds(2)).ToList();
                var vorher = messungen.Where(m => m.Zeit >= gruppe[0].Zeit.AddSeconds(-15) && m.Zeit < gruppe[0].Zeit.AddSeconds(-3) && !double.IsNaN(m.RamFrei)).ToList();
                double platteMax = umher.Count > 0 ? umher.Max(m => m.Platte) : 0;
                double ramMehr = 0;
                var umherRam = umher.Where(m => !double.IsNaN(m.RamFrei)).ToList();
                // Average free memory before, minus the lowest free memory during the episode. A
                // positive result is memory taken up during the drop.
                if (vorher.Count > 0 && umherRam.Count > 0) ramMehr = vorher.Average(m => m.RamFrei) - umherRam.Min(m => m.RamFrei);
                var pz = prozesse.Where(p => p.Zeit >= gruppe[0].Zeit.AddSeconds(-3) && p.Zeit <= gruppe[gruppe.Count - 1].Zeit.AddSeconds(2)).ToList();
                // The program most often in the foreground during the window is taken to be the
                // game; the result is empty when no process rows are present.
                string spiel = pz.Where(p => p.Vordergrund != "").GroupBy(p => p.Vordergrund).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault() ?? "";
                // Per program: the CPU share summed over the process samples and divided by the
                // sample count (at least 1), plus the highest disk value. Programs are ranked by
                // CPU plus twice their disk figure.
                var programme = pz.SelectMany(p => p.Programme).GroupBy(x => x.Item1)
                    .Select(x => Tuple.Create(x.Key, x.Sum(y => y.Item2) / Math.Max(1, pz.Count), x.Max(y => y.Item3)))
                    .OrderByDescending(x => x.Item2 + x.Item3 * 2).ToList();
                // Background programs exclude the game and this tool, and must reach at least 10 %
                // CPU or 5 MB/s disk.
                var nebenbei = programme.Where(x => x.Item1 != spiel && !ProzessBeobachter.Klartext(x.Item1).StartsWith("PC-Diagnose") && (x.Item2 >= 10 || x.Item3 >= 5)).ToList();
                var spielWerte = programme.FirstOrDefault(x => x.Item1 == spiel);
                // The game counts as loading when it used at least 5 MB/s of disk and no
                // background program used more.
                bool spielLaedt = spielWerte != null && spielWerte.Item3 >= 5 && (nebenbei.Count == 0 || spielWerte.Item3 >= nebenbei.Max(x => x.Item3));
                foreach (var programm in nebenbei.Take(2))
                    gruende.Add("Gleichzeitig lief nebenbei: " + ProzessBeobachter.Klartext(programm.Item1) + " (Prozessor " + programm.Item2.ToString("0")
                        + " %, Festplatte " + programm.Item3.ToString("0") + " MB/s). Das kann den Ruckler ausgelöst haben.");

                // A disk spike needs at least 25 % and at least three times the median plus 10.
                // With a median of 5 the bar is 25 %; with a median of 10 it is 40 %.
                if (platteMax >= 25 && platteMax >= platteUeblich * 3 + 10)
                {
                    gruende.Add((spielLaedt ? "Das Spiel (" + spiel + ") hat in diesem Moment selbst viel von der Festplatte geladen oder darauf gespeichert"
                                : nebenbei.Count > 0 ? "Die Festplatte war in diesem Moment stark beschäftigt"
                                : "Das Spiel hat in diesem Moment viel von der Festplatte geladen oder darauf gespeichert")
                        + " (Festplatte " + platteMax.ToString("0") + " % statt üblich " + platteUeblich.ToString("0") + " %"
                        + (ramMehr >= 150 ? ", " + ramMehr.ToString("0") + " MB mehr Arbeitsspeicher belegt" : "") + ").");
                    // Only disk-spike episodes are collected for the autosave pattern check.
                    speicherZeiten.Add(tief.Zeit);
                }
                else
                {
                    double kernMax = umher.Count > 0 ? umher.Max(m => m.KernLast) : 0;
                    // The core-load cause is added only when no reading already gave a cause
                    // starting with "Der Prozessor war am Limit".
                    if (kernMax >= 85 && !gruende.Any(s => s.StartsWith("Der Prozessor war am Limit")))
                        gruende.Add("Ein Prozessor-Kern hatte kurz sehr viel zu tun (" + kernMax.ToString("0") + " %). Das Spiel hat vermutlich gerade viel berechnet.");
                }
                // Windows events from 2 minutes before the deepest point are added as further
                // causes.
                gruende.AddRange(Davor(tief.Zeit, 2));
                if (gruende.Count == 0)
                    t.AppendLine("  - Am PC war nichts Auffälliges: Festplatte ruhig, Prozessor und Grafikkarte normal belastet"
                        + (pz.Count > 0 ? ", kein anderes Programm aktiv" : "")
                        + ". Der Ruckler kam vermutlich aus dem Spiel selbst (z. B. Berechnung im Spiel) oder aus dem Internet.");
                foreach (string grund in gruende) t.AppendLine("  - " + grund);

                einzelheiten.AppendLine();
                einzelheiten.AppendLine("Einbruch um " + tief.Zeit.ToString("HH:mm:ss") + " Uhr:");
                einzelheiten.AppendLine("  Uhrzeit    Bilder  Proz.%  Kern%  Grafik%  Platte%  RAM frei  beschäftigte Programme (Prozessor % / Festplatte MB/s)");
                // The detail table covers 6 seconds before to 4 seconds after the lowest reading.
                foreach (var mess in messungen.Where(x => x.Zeit >= tief.Zeit.AddSeconds(-6) && x.Zeit <= tief.Zeit.AddSeconds(4)))
                {
                    // Each reading is paired with the process sample nearest in time, but only
                    // when it lies within 600 ms; otherwise the program column stays empty.
                    var naechste = prozesse.Where(x => Math.Abs((x.Zeit - mess.Zeit).TotalMilliseconds) < 600)
                                           .OrderBy(x => Math.Abs((x.Zeit - mess.Zeit).TotalMilliseconds)).FirstOrDefault();
                    string liste = naechste == null ? "" : string.Join(", ", naechste.Programme.Take(3).Select(x => x.Item1 + " " + x.Item2.ToString("0") + "/" + x.Item3.ToString("0")));
                    einzelheiten.AppendLine(string.Format("  {0}  {1,6}  {2,6:0}  {3,5:0}  {4,7:0}  {5,7:0}  {6,8}  {7}",
                        mess.Zeit.ToString("HH:mm:ss"), mess.Fps > 0 ? mess.Fps.ToString("0") : "-", mess.CpuLast, mess.KernLast, mess.GpuLast, mess.Platte,
                        double.IsNaN(mess.RamFrei) ? "-" : (mess.RamFrei / 1024).ToString("0.0") + " GB", liste));
                }
            }

            // Disk-spike drops count as regular when there are at least three, their average gap
            // is 3 to 90 minutes, and every gap is within 30 % of that average. For example,
            // spikes at minutes 0, 10 and 21 give gaps of 10 and 11, an average of 10.5, and a
            // tolerance of 3.15, so the hint is shown.
            if (speicherZeiten.Count >= 3)
            {
                var abstaende = speicherZeiten.Zip(speicherZeiten.Skip(1), (a, b) => (b - a).TotalMinutes).ToList();
                double schnitt = abstaende.Average();
                if (schnitt >= 3 && schnitt <= 90 && abstaende.All(a => Math.Abs(a - schnitt) <= schnitt * 0.3))
                {
                    t.AppendLine();
                    t.AppendLine("[HINWEIS] Diese Einbrüche kamen regelmäßig etwa alle " + schnitt.ToString("0")
                        + " Minuten, jedes Mal mit viel Festplatten-Arbeit. Das passt zum automatischen Speichern des Spiels. Abhilfe: In den Spiel-Einstellungen seltener automatisch speichern lassen.");
                }
            }
            if (einzelheiten.Length > 0)
            {
                t.AppendLine();
                t.AppendLine("=== EINZELHEITEN ZU DEN EINBRÜCHEN (für Fachleute) ===");
                if (prozesse.Count == 0) t.AppendLine("(Diese Aufzeichnung ist älter und enthält noch keine Programm-Liste.)");
                t.Append(einzelheiten);
            }
            return messungen;
        }

        /// <summary>
        /// Finds the newest network-stats CSV across all fixed, ready drives, copies it into the
        /// report folder, and reports stretches with high ping, packet loss or low frame rate. It
        /// maps game seconds to clock time so that Windows events and sensor readings can be
        /// matched.
        /// </summary>
        static void LeseLeague(string ordner, List<Messung> messungen, StringBuilder t)
        {
            t.AppendLine("=== INTERNET IM SPIEL (letzte Runde League of Legends) ===");
            FileInfo neueste = null;
            foreach (var laufwerk in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                string pfad = Path.Combine(laufwerk.Name, "Riot Games\\League of Legends\\Logs\\GameLogs");
                if (!Directory.Exists(pfad)) continue;
                var datei = new DirectoryInfo(pfad).GetFiles("*_netstats.csv", SearchOption.AllDirectories).OrderByDescending(x => x.LastWriteTime).FirstOrDefault();
                if (datei != null && (neueste == null || datei.LastWriteTime > neueste.LastWriteTime)) neueste = datei;
            }
            if (neueste == null) { t.AppendLine("League of Legends wurde nicht gefunden. Das ist in Ordnung, wenn es nicht gespielt wird."); return; }

            // An IOException while copying is ignored, and the analysis still reads the original
            // file.
            try { neueste.CopyTo(Path.Combine(ordner, "league_" + neueste.Name), true); }
            catch (IOException) { }

            string[] zeilen = LeseGeteilt(neueste.FullName);
            if (zeilen.Length == 0) { t.AppendLine("Die League-Datei enthält keine Messwerte."); return; }
            string[] kopf = zeilen[0].Split(',');
            // Columns are found by exact header name. Only time and ping are required; an absent
            // loss or frame-time column gives index -1, and Zahl then returns NaN.
            int zeitSpalte = Array.IndexOf(kopf, "game.time");
            int pingSpalte = Array.IndexOf(kopf, "network.rtt_average");
            int verlustSpalte = Array.IndexOf(kopf, "network.packets_lost");
            int bildSpalte = Array.IndexOf(kopf, "game.frametime_average");
            if (zeitSpalte < 0 || pingSpalte < 0) { t.AppendLine("Die League-Datei hat ein unbekanntes Format."); return; }

            DateTime start;
            // The start time is taken from the file name part before the first '_'; if that does
            // not parse, the file's creation time is used.
            if (!DateTime.TryParseExact(neueste.Name.Split('_')[0], "yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
                start = neueste.CreationTime;

            var werte = new List<double[]>();
            foreach (string zeile in zeilen.Skip(1))
            {
                string[] w = zeile.Split(',');
                double spielzeit = Zahl(w, zeitSpalte), ping = Zahl(w, pingSpalte), bild = Zahl(w, bildSpalte);
                if (double.IsNaN(spielzeit) || double.IsNaN(ping)) continue;
                double verlust = Zahl(w, verlustSpalte);
                // Each row becomes game seconds, ping times 1000 for the ms display, lost packets
                // (NaN counts as 0), and frame rate as 1 divided by frame time. For example, a
                // frame time of 0.016 gives 62.5, and a frame time of 0 or less gives 0.
                werte.Add(new[] { spielzeit, ping * 1000, double.IsNaN(verlust) ? 0 : verlust, bild > 0 ? 1 / bild : 0 });
            }
            if (werte.Count == 0) { t.AppendLine("Die League-Datei enthält keine Messwerte."); return; }

            double ueblichPing = Median(werte.Select(w => w[1]));
            var bilder = werte.Where(w => w[3] > 0).Select(w => w[3]).ToList();
            double ueblichBild = bilder.Count > 0 ? Median(bilder) : 0;
            t.AppendLine("Runde vom " + start.ToString("dd.MM. HH:mm") + " Uhr. Üblicher Ping: " + ueblichPing.ToString("0") + " ms"
                + (ueblichBild > 0 ? ", übliche Bildrate: " + ueblichBild.ToString("0") : ""));

            // A row stands out when ping exceeds 80 or 1.8 times the median, whichever is higher,
            // or when packets were lost, or when the frame rate is below 60 % of its median. A
            // median ping of 40 gives a bar of 80, and a median of 60 gives 108.
            var auffaellig = werte.Where(w => w[1] > Math.Max(80, ueblichPing * 1.8) || w[2] > 0 || (w[3] > 0 && w[3] < ueblichBild * 0.6))
                                  .OrderBy(w => w[0]).ToList();
            // Rows are grouped on clock time, from start plus game seconds, with the same 15
            // second gap rule as the recording.
            var stellen = Gruppiere(auffaellig, w => start.AddSeconds(w[0]));
            if (stellen.Count == 0) { t.AppendLine("[OK]      Internet und Bildrate waren in dieser Runde unauffällig."); return; }

            t.AppendLine("Auffällige Stellen: " + stellen.Count);
            foreach (var stelle in stellen.Take(10))
            {
                DateTime zeit = start.AddSeconds(stelle[0][0]);
                var gruende = new List<string>();
                double hoechsterPing = stelle.Max(w => w[1]);
                if (hoechsterPing > Math.Max(80, ueblichPing * 1.8)) gruende.Add("Ping stieg auf " + hoechsterPing.ToString("0") + " ms (Internet)");
                if (stelle.Any(w => w[2] > 0)) gruende.Add("Datenpakete gingen verloren (Internet)");
                var ruckler = stelle.Where(w => w[3] > 0 && w[3] < ueblichBild * 0.6).ToList();
                if (ruckler.Count > 0) gruende.Add("Bildrate fiel auf " + ruckler.Min(w => w[3]).ToString("0") + " (PC)");
                t.AppendLine();
                t.AppendLine("Etwa " + zeit.ToString("HH:mm") + " Uhr (Spielminute " + (stelle[0][0] / 60).ToString("0") + "): " + string.Join(", ", gruende));
                foreach (string vorfall in Davor(zeit, 2)) t.AppendLine("  - " + vorfall);
                // Causes from the sensor recording are added only when the frame rate dropped,
                // using readings within 10 seconds either way of the stretch's start.
                if (ruckler.Count > 0)
                    foreach (string ursache in messungen.Where(m => Math.Abs((m.Zeit - zeit).TotalSeconds) <= 10)
                                                        .SelectMany(m => m.Ursachen()).GroupBy(u => u.Split('(')[0]).Select(x => x.First()))
                        t.AppendLine("  - " + ursache);
            }
        }

        /// <summary>Eine Datei lesen, egal ob die Programme alte oder neue Windows-Sonderzeichen benutzen.</summary>
        static string[] LeseGeteilt(string pfad)
        {
            var zeilen = new List<string>();
            try
            {
                // The share flags let a file be read while another program still has it open for
                // writing or deleting.
                using (var stream = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.Default, true))
                {
                    string z;
                    while ((z = reader.ReadLine()) != null) zeilen.Add(z);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Any read error gives an empty array instead of an exception, so callers must check
            // the length.
            return zeilen.ToArray();
        }

        /// <summary>Eine Protokoll-Zeile sauber in ihre Spalten zerlegen (mit Anführungszeichen drum herum).</summary>
        static string[] Teile(string zeile)
        {
            var teile = new List<string>();
            var rest = new StringBuilder();
            bool imText = false;
            foreach (char c in zeile)
            {
                // Quotes switch a mode in which commas are kept as text, and the quotes themselves
                // are dropped. For example, a,"1,5",b gives a, 1,5 and b.
                if (c == '"') imText = !imText;
                else if (c == ',' && !imText) { teile.Add(rest.ToString()); rest.Clear(); }
                else rest.Append(c);
            }
            // The last field is always added, so an empty line gives one empty field.
            teile.Add(rest.ToString());
            return teile.ToArray();
        }

        static int[] Spalten(string[] kopf, params string[] anfaenge)
        {
            // Returns every header index that starts with any of the prefixes, ignoring case, in
            // column order; the result is empty when none match.
            return Enumerable.Range(0, kopf.Length).Where(i => anfaenge.Any(a => kopf[i].StartsWith(a, StringComparison.OrdinalIgnoreCase))).ToArray();
        }

        static double Zahl(string[] w, int i)
        {
            double wert;
            // Returns NaN for an out-of-range index or for text that is not an invariant-culture
            // number, so a value such as "1,5" does not parse.
            if (i < 0 || i >= w.Length || !double.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out wert))
                return double.NaN;
            return wert;
        }

        static double Hoechst(string[] w, int[] spalten, double sonst)
        {
            // Uses the highest parseable value among the given columns, or the fallback when none
            // of them parse.
            var werte = spalten.Select(i => Zahl(w, i)).Where(v => !double.IsNaN(v)).ToList();
            return werte.Count > 0 ? werte.Max() : sonst;
        }

        /// <summary>Der übliche Wert: der Wert in der Mitte (von Ausreißern nicht verbogen).</summary>
        static double Median(IEnumerable<double> werte)
        {
            var sortiert = werte.OrderBy(v => v).ToList();
            // Returns the upper middle value for an even count, so 10, 20, 30 and 40 give 30. An
            // empty input gives 0.
            return sortiert.Count == 0 ? 0 : sortiert[sortiert.Count / 2];
        }

        /// <summary>Punkte, die zeitlich zusammengehören, zu einer Gruppe.</summary>
        static List<List<T>> Gruppiere<T>(List<T> punkte, Func<T, DateTime> zeit)
        {
            var gruppen = new List<List<T>>();
            foreach (var p in punkte)
            {
                // A point starts a new group when it comes more than 15 seconds after the last
                // point of the current group. Points at 0, 10 and 30 seconds give two groups: {0,
                // 10} and {30}. The input must already be in time order.
                if (gruppen.Count == 0 || (zeit(p) - zeit(gruppen[gruppen.Count - 1].Last())).TotalSeconds > 15)
                    gruppen.Add(new List<T>());
                gruppen[gruppen.Count - 1].Add(p);
            }
            return gruppen;
        }

        /// <summary>
        /// Rates the average load against the yellow and red limits and reports how often the load
        /// reached 90 % or more. NaN values are removed first, and the line is skipped when no
        /// value is above 0.
        /// </summary>
        static void Auslastung(StringBuilder t, string name, List<double> werte, double gelb, double rot)
        {
            werte = werte.Where(w => !double.IsNaN(w)).ToList();
            if (werte.Count == 0 || werte.Max() <= 0) return;
            double mittel = werte.Average();
            int voll = werte.Count(w => w >= 90);
            double prozent = (double)voll / werte.Count * 100;
            // Below 0.1 % the count of readings is printed as seconds; for example, 3 of 3600 is
            // 0.083 %, shown as "nur 3 Sekunden". Below 1 % one decimal is shown.
            string anteil = voll == 0 ? "nie über 90 %"
                          : prozent < 0.1 ? ("über 90 % nur " + voll + " Sekunde" + (voll == 1 ? "" : "n"))
                          : "über 90 % nur " + (prozent < 1 ? prozent.ToString("0.0") : prozent.ToString("0")) + " % der Zeit";
            t.AppendLine((mittel >= rot ? "[PROBLEM] " : mittel >= gelb ? "[ACHTUNG] " : "[OK]      ")
                + name + " im Durchschnitt ausgelastet: " + mittel.ToString("0") + " %  (höchstens " + werte.Max().ToString("0") + " %, " + anteil + ")");
        }

        static void Ampel(StringBuilder t, string name, double wert, double gelb, double rot, string einheit)
        {
            // A value of 0 or less is taken as "no reading" and prints nothing. Otherwise, with
            // limits 80 and 90, a value of 85 gives [ACHTUNG].
            if (wert <= 0) return;
            t.AppendLine((wert >= rot ? "[PROBLEM] " : wert >= gelb ? "[ACHTUNG] " : "[OK]      ") + name + ": " + wert.ToString("0") + " " + einheit);
        }
    }
}

/*
 * Runs the built PC-Diagnose.exe under mono with --auswerten, --sensoren and --bild through
 * Hilfe.Starten, then checks the files each run writes. The child process inherits STANDIN_PC from
 * this process, so the tables and events written into that folder beforehand feed the program.
 * Aufzeichnung lays out a two-minute recording with one known dip and returns the dip's start, so
 * expected times can be built from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PcDiagnose.Tests
{
    /// <summary>Die drei Aufrufe ohne Fenster, gestartet wie vom Benutzer.</summary>
    public class BefehlszeileTests
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Eine Aufzeichnung im Format des Rekorders: 120 Sekunden mit 100 Bildern, ab Sekunde 60
        /// drei Sekunden mit 30 Bildern, voller Festplatte und Windows Update nebenbei.
        /// </summary>
        internal static DateTime Aufzeichnung(string ordner, DateTime start)
        {
            var messung = new List<string> { "Date,Time,Framerate [FPS],CPU Package [°C],Total CPU Usage [%],Max CPU/Thread [%]," +
                "GPU Temperature [°C],GPU Hot Spot Temperature [°C],GPU Core Load [%],Physical Memory Available [MB],Total Activity [%],+12V [V]" };
            var prozesse = new List<string> { "Datum;Zeit;Vordergrund;Programme (Name|Prozessor %|Festplatte MB/s)" };
            for (int s = 0; s < 120; s++)
            {
                DateTime t = start.AddSeconds(s);
                bool einbruch = s >= 60 && s < 63;
                // Each row has twelve fields, as in the header. The blank fields leave CPU
                // package, both GPU temperatures and +12 V without values, and disk activity jumps
                // from 5 to 90 during the dip.
                messung.Add(t.ToString("d.M.yyyy", Inv) + "," + t.ToString("H:mm:ss.fff", Inv) + "," + (einbruch ? "30" : "100") + ",,40,60,,,70,8000," + (einbruch ? "90" : "5") + ",");
                // TiWorker, at 25 % and 30 MB/s, is listed only in the three dip seconds.
                prozesse.Add(t.ToString("d.M.yyyy", Inv) + ";" + t.ToString("H:mm:ss.fff", Inv) + ";Spiel;Spiel|40.0|1.0" + (einbruch ? ";TiWorker|25.0|30.0" : ""));
            }
            Hilfe.Schreiben(ordner, "messung.csv", messung.ToArray());
            Hilfe.Schreiben(ordner, "prozesse.csv", prozesse.ToArray());
            return start.AddSeconds(60);
        }

        [Fact]
        public void Auswerten_schreibt_Bericht_mit_Einbruch_Ursachen_League_und_Absturz()
        {
            string pc = Hilfe.NeuerPc();
            // Name and NumberOfCores as a Win32_Processor table; the report's model line must show
            // the Name.
            Hilfe.Schreiben(pc, "Win32_Processor.csv", "Name;NumberOfCores", "Testprozessor 3000;6");
            string ordner = Hilfe.NeuerOrdner();
            DateTime start = DateTime.Now.AddMinutes(-20);
            DateTime einbruch = Aufzeichnung(ordner, start);
            Hilfe.Ereignisse(pc,
                Hilfe.Ereignis("System", "Microsoft-Windows-WindowsUpdateClient", 19, 4, einbruch.AddSeconds(-50)),
                Hilfe.Ereignis("System", "Microsoft-Windows-Kernel-Power", 41, 1, start.AddMinutes(5), "0|0|0|0|0"));
            // die letzte Runde League of Legends auf dem festen Laufwerk
            string league = Path.Combine("/", "Riot Games", "League of Legends", "Logs", "GameLogs", "Test-" + Guid.NewGuid().ToString("N"));
            // game.time runs from 0 to 99, with round trips of 0.03 s (30 ms) and frame times of
            // 0.01 s (100 frames per second). The exception is 0.04 s, or 25 frames, at 70 s,
            // which is game minute 1.
            Hilfe.Schreiben(league, start.ToString("yyyy-MM-dd'T'HH-mm-ss") + "_netstats.csv",
                new[] { "game.time,network.rtt_average,network.packets_lost,game.frametime_average" }
                .Concat(Enumerable.Range(0, 100).Select(i => i + ",0.03,0," + (i == 70 ? "0.04" : "0.01"))).ToArray());
            string bericht = Path.Combine(ordner, "Bericht.txt");
            // The League folder sits under the root with a unique name, outside the temp folders;
            // finally removes it even when the run fails.
            try { Hilfe.Starten("--auswerten", ordner, bericht); }
            finally { Directory.Delete(league, true); }

            string text = File.ReadAllText(bericht);
            Assert.Contains("Modell:          Testprozessor 3000", text);
            Assert.Contains("Datei: messung.csv", text);
            Assert.Contains("Übliche Bildrate: 100 Bilder pro Sekunde. Einbrüche: 1", text);
            Assert.Contains("Um " + einbruch.ToString("HH:mm:ss") + " Uhr nur noch 30 Bilder pro Sekunde:", text);
            // 25 % in drei der acht Proben um den Einbruch herum: im Schnitt 9 %
            Assert.Contains("Gleichzeitig lief nebenbei: Windows Update (Prozessor 9 %, Festplatte 30 MB/s)", text);
            Assert.Contains("Die Festplatte war in diesem Moment stark beschäftigt (Festplatte 90 % statt üblich 5 %).", text);
            // The Windows Update event 19 sits 50 s before the dip and must still be linked to it.
            Assert.Contains("Windows um " + einbruch.AddSeconds(-50).ToString("HH:mm:ss") + ": Windows Update hat im Hintergrund installiert.", text);
            Assert.Contains("Üblicher Ping: 30 ms, übliche Bildrate: 100", text);
            Assert.Contains("(Spielminute 1): Bildrate fiel auf 25 (PC)", text);
            // The Kernel-Power 41 from five minutes into the recording must appear in the crash
            // list.
            Assert.Contains(start.AddMinutes(5).ToString("dd.MM. HH:mm:ss") + "  Der PC ging unerwartet aus und startete neu.", text);
        }

        [Fact]
        public void Sensoren_schreibt_Uebersicht_und_jeden_Sensor()
        {
            string pc = Hilfe.NeuerPc();
            // Two modules of 8589934592 bytes, 8 GiB each, give the 16 GB. 3200 appears only in
            // the part number, and 2133 is the configured speed.
            Hilfe.Schreiben(pc, "Win32_PhysicalMemory.csv", "BankLabel;DeviceLocator;Capacity;ConfiguredClockSpeed;PartNumber", "A;DIMM 1;8589934592;2133;X3200C16", "B;DIMM 2;8589934592;2133;X3200C16");
            string datei = Path.Combine(Hilfe.NeuerOrdner(), "sensoren.txt");
            Hilfe.Starten("--sensoren", datei);

            string text = File.ReadAllText(datei);
            Assert.Contains("Gesamt:          16 GB", text);
            Assert.Contains("[ACHTUNG] Der Arbeitsspeicher läuft mit 2133 statt 3200 MT/s.", text);
            Assert.Contains("== Prozessor:  ", text);
            // [.,] accepts either decimal separator.
            Assert.Matches(@"  CPU Total +Auslastung +\d+[.,]\d %", text);
            Assert.Contains("== Arbeitsspeicher:  Total Memory", text);
            Assert.Matches(@"  Memory Available +Datenmenge +\d+[.,]\d GB", text);
        }

        [Theory]
        [InlineData("haupt")]
        [InlineData("system")]
        public void Bild_speichert_beide_Aufnahmen(string welches)
        {
            Hilfe.NeuerPc();
            string datei = Path.Combine(Hilfe.NeuerOrdner(), "Foto.png");
            Hilfe.Starten("--bild", welches, datei);
            // Path.ChangeExtension turns Foto.png into Foto.zeichnung.png, and both files must
            // start with the PNG signature bytes.
            foreach (string png in new[] { datei, Path.ChangeExtension(datei, ".zeichnung.png") })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4).ToArray());
        }
    }
}

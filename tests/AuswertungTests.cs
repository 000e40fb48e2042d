/*
 * Checks the evaluation rules directly, without a window: the limits in Messung.Ursachen, how
 * Auswertung.Erstellen picks and reads a recording and groups dips, the crash list from
 * Auswertung.Abstuerze, and how ProzessZeile.Lesen drops bad input. Most tests write CSV files
 * into a fresh temp folder and first point STANDIN_PC at a fresh folder, so tables or events from
 * earlier tests cannot reach the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PcDiagnose.Tests
{
    /// <summary>Die Regeln der Auswertung: Ursachen, Aufzeichnung lesen, Einbrüche gruppieren, Absturzliste.</summary>
    public class AuswertungTests
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        [Fact]
        public void Ursachen_nur_ab_den_Grenzen_und_nicht_ohne_Messwert()
        {
            Assert.Empty(new Messung().Ursachen());
            // Each value sits just on the safe side, for example 89.9 °C, 1500 MB free or 11.4 V,
            // so none of them may count.
            Assert.Empty(new Messung { CpuTemp = 89.9, GpuTemp = 84.9, HotSpot = 99.9, GpuLast = 96.9, CpuLast = 89.9, KernLast = 96.9, RamFrei = 1500, Platte = 94.9, Volt12 = 11.4 }.Ursachen());
            List<string> alle = new Messung { Drosselt = true, CpuTemp = 90, GpuTemp = 80, HotSpot = 102, GpuLast = 97, KernLast = 97, RamFrei = 1499, Platte = 95, Volt12 = 11.39 }.Ursachen();
            // Eight causes: every field set above except GpuTemp, whose 80 °C stays under its
            // limit. The hot graphics card message comes from the 102 °C hot spot instead.
            Assert.Equal(8, alle.Count);
            Assert.Contains("Die Grafikkarte war sehr heiß (102 °C).", alle);
            // This one comes from KernLast 97, since CpuLast is not set here.
            Assert.Contains("Der Prozessor war am Limit.", alle);
            Assert.Contains(alle, u => u.StartsWith("Die 12-Volt-Spannung ist eingebrochen ("));
        }

        [Fact]
        public void Ohne_Aufzeichnung_oder_ohne_Bildrate_keine_Einbruchsuche()
        {
            Hilfe.NeuerPc();
            string ordner = Hilfe.NeuerOrdner();
            Hilfe.Schreiben(ordner, "andere.csv", "Date,Time,Framerate [FPS]");   // nur Kopf: keine Aufzeichnung
            Assert.Contains("Keine Aufzeichnung gefunden.", Auswertung.Erstellen(ordner));

            DateTime t = DateTime.Now.AddMinutes(-5);
            // Twenty rows one second apart: the first nine have 60 frames per second and the rest
            // have an empty field. This still counts as no frame rate, and messung.csv is picked
            // over the header-only file.
            Hilfe.Schreiben(ordner, "messung.csv", new[] { "Date,Time,Framerate [FPS],Total CPU Usage [%]" }
                .Concat(Enumerable.Range(0, 20).Select(i => t.AddSeconds(i).ToString("d.M.yyyy,H:mm:ss", Inv) + "," + (i < 9 ? "60" : "") + ",20")).ToArray());
            string text = Auswertung.Erstellen(ordner);
            Assert.Contains("Datei: messung.csv", text);
            Assert.Contains("Keine Bildrate aufgezeichnet.", text);
            Assert.DoesNotContain("Übliche Bildrate", text);
        }

        [Fact]
        public void HWiNFO_Protokoll_deutsch_mit_Anfuehrungszeichen_Einbrueche_gruppiert()
        {
            Hilfe.NeuerPc();
            string ordner = Hilfe.NeuerOrdner();
            DateTime t = DateTime.Now.AddMinutes(-10);
            // Quoted fields, a comma inside the quoted note, German column names and milliseconds
            // in the time must all be read.
            var zeilen = new List<string> { "Date,Time,\"Bildrate [FPS]\",\"CPU (Tctl/Tdie) [°C]\",\"GPU-Auslastung [%]\",\"Physikalischer Speicher verfügbar [MB]\",\"+12V [V]\",\"Thermische Drosselung [Ja/Nein]\",\"Notiz\"" };
            for (int i = 0; i < 120; i++)
            {
                // Einbrüche bei 30 und 40 Sekunden (ein Einbruch) und bei 70 Sekunden (ein zweiter)
                string fps = i == 30 || i == 40 ? "20" : i == 70 ? "25" : "60";
                zeilen.Add(t.AddSeconds(i).ToString("dd.MM.yyyy,HH:mm:ss.fff", Inv) + ",\"" + fps + "\",\"" + (i == 50 ? "85" : "70") + "\",50,\"" + (i == 90 ? "1200" : "6000") + "\",11.5,"
                    + (i == 100 ? "Ja" : "Nein") + ",\"a,b\"");
            }
            Hilfe.Schreiben(ordner, "hwinfo.csv", zeilen.ToArray());
            string text = Auswertung.Erstellen(ordner);

            Assert.Contains("[ACHTUNG] Prozessor-Temperatur höchstens: 85 °C", text);
            // The lowest free memory, 1200 MB at second 90, is shown as 1.2 GB.
            Assert.Contains("[PROBLEM] Freier Arbeitsspeicher mindestens: 1.2 GB", text);
            Assert.Contains("[ACHTUNG] Netzteil 12 Volt mindestens: 11.50 V", text);
            Assert.Contains("[PROBLEM] Der Prozessor hat sich zeitweise wegen Hitze gebremst.", text);
            // Seconds 30 and 40 lie 10 s apart and merge into one dip; 70 comes 30 s later and
            // counts on its own.
            Assert.Contains("Übliche Bildrate: 60 Bilder pro Sekunde. Einbrüche: 2", text);
            Assert.Contains("Um " + t.AddSeconds(30).ToString("HH:mm:ss") + " Uhr nur noch 20 Bilder pro Sekunde:", text);
            Assert.Contains("Um " + t.AddSeconds(70).ToString("HH:mm:ss") + " Uhr nur noch 25 Bilder pro Sekunde:", text);
            // fast immer genau 60 bei halb ausgelasteter Grafikkarte: eine Grenze im Spiel
            Assert.Contains("[HINWEIS] Die Bildrate lag fast immer bei genau 60.", text);
            Assert.Contains("(Diese Aufzeichnung ist älter und enthält noch keine Programm-Liste.)", text);
        }

        [Fact]
        public void Regelmaessige_Einbrueche_mit_Festplattenlast_deuten_auf_Speichern()
        {
            Hilfe.NeuerPc();
            string ordner = Hilfe.NeuerOrdner();
            DateTime t = DateTime.Now.AddMinutes(-40);
            var zeilen = new List<string> { "Date,Time,Framerate [FPS],Total Activity [%]" };
            for (int i = 0; i < 35 * 60; i++)
            {
                bool speichern = i == 300 || i == 900 || i == 1530;   // nach 10 und 10,5 Minuten
                zeilen.Add(t.AddSeconds(i).ToString("d.M.yyyy,H:mm:ss", Inv) + "," + (speichern ? "30" : "90") + "," + (speichern ? "80" : "3"));
            }
            Hilfe.Schreiben(ordner, "messung.csv", zeilen.ToArray());
            string text = Auswertung.Erstellen(ordner);
            Assert.Contains("Einbrüche: 3", text);
            // 80 is the disk activity at the dip, and 3 is the value in every other row.
            Assert.Contains("Das Spiel hat in diesem Moment viel von der Festplatte geladen oder darauf gespeichert (Festplatte 80 % statt üblich 3 %).", text);
            Assert.Contains("[HINWEIS] Diese Einbrüche kamen regelmäßig etwa alle 10 Minuten", text);
        }

        [Fact]
        public void Absturzliste_der_letzten_30_Tage_mit_dem_was_davor_war()
        {
            string pc = Hilfe.NeuerPc();
            Assert.Contains("[OK]      Keine Abstürze gefunden.", Auswertung.Abstuerze(new List<Messung>()));

            // Using noon today as the anchor keeps the shifted times, which move by at most 12
            // minutes, on their intended days.
            DateTime jetzt = DateTime.Now.Date.AddHours(12);
            var ereignisse = new List<string>();
            // zwölf Abschaltungen, eine am Tag, und ein Programmabsturz: nur die letzten zehn werden gezeigt
            for (int tag = 1; tag <= 12; tag++)
                ereignisse.Add(Hilfe.Ereignis("System", "Microsoft-Windows-Kernel-Power", 41, 1, jetzt.AddDays(-tag).AddMinutes(tag)));
            // Day -1 at 11:59 is two minutes before that day's shutdown at 12:01, so it is listed
            // as what came before it.
            ereignisse.Add(Hilfe.Ereignis("System", "Display", 4101, 3, jetzt.AddDays(-1).AddMinutes(-1)));
            ereignisse.Add(Hilfe.Ereignis("Application", "Application Error", 1000, 2, jetzt.AddHours(-2), "Spiel.exe|1.0|0|ntdll.dll"));
            // This is 31 days back, outside the 30-day window, so Alt.exe must not appear.
            ereignisse.Add(Hilfe.Ereignis("Application", "Application Error", 1000, 2, jetzt.AddDays(-31), "Alt.exe|1.0|0|x.dll"));
            // Kernel-Power in the Setup log must not count: if it did, the newest ten would start
            // at day -8 instead of day -9.
            ereignisse.Add(Hilfe.Ereignis("Setup", "Microsoft-Windows-Kernel-Power", 41, 1, jetzt.AddHours(-3)));
            Hilfe.Ereignisse(pc, ereignisse.ToArray());
            // Half a minute before the program crash, so the 95 °C reading is shown for that
            // crash.
            var heiss = new Messung { Zeit = jetzt.AddHours(-2).AddSeconds(-30), CpuTemp = 95 };

            string text = Auswertung.Abstuerze(new List<Messung> { heiss });
            // Crash lines start with their dd.MM. date, while detail lines are indented.
            string[] abstuerze = text.Split('\n').Where(z => z.Length > 0 && char.IsDigit(z[0])).ToArray();
            // Of twelve shutdowns and one program crash inside 30 days, only the newest ten
            // remain, oldest first.
            Assert.Equal(10, abstuerze.Length);
            Assert.Equal(jetzt.AddDays(-9).AddMinutes(9).ToString("dd.MM. HH:mm:ss") + "  Der PC ging unerwartet aus und startete neu.", abstuerze[0].TrimEnd());
            Assert.Equal(jetzt.AddHours(-2).ToString("dd.MM. HH:mm:ss") + "  Programm abgestürzt: Spiel.exe (Auslöser: ntdll.dll)", abstuerze[9].TrimEnd());
            Assert.DoesNotContain("Alt.exe", text);
            Assert.Contains("  davor " + jetzt.AddDays(-1).AddMinutes(-1).ToString("HH:mm:ss") + ": Der Grafiktreiber ist abgestürzt und wurde neu gestartet.", text);
            Assert.Contains("  am PC: Der Prozessor war sehr heiß (95 °C).", text);
            Assert.Contains("  Davor hat Windows nichts Passendes gemeldet.", text);
        }

        [Fact]
        public void Prozessprotokoll_ueberspringt_kaputte_Zeilen_und_Eintraege()
        {
            string ordner = Hilfe.NeuerOrdner();
            Assert.Empty(ProzessZeile.Lesen(Path.Combine(ordner, "fehlt.csv")));
            // Only the first row survives, and only its Spiel entry: kaputt has a non-numeric
            // share and halb lacks a field. The other rows have no valid date or end after the
            // time.
            Hilfe.Schreiben(ordner, "prozesse.csv", "Datum;Zeit;Vordergrund;Programme",
                "18.12.2026;9:05:01.250;Spiel;Spiel|40.5|1.0;kaputt|x|1;halb|3",
                "kein Datum;9:05:02;Spiel;Spiel|1|1",
                "18.12.2026;9:05:03");
            var zeile = ProzessZeile.Lesen(Path.Combine(ordner, "prozesse.csv")).Single();
            Assert.Equal(new DateTime(2026, 12, 18, 9, 5, 1, 250), zeile.Zeit);
            Assert.Equal("Spiel", zeile.Vordergrund);
            Assert.Equal(Tuple.Create("Spiel", 40.5, 1.0), zeile.Programme.Single());
        }
    }
}

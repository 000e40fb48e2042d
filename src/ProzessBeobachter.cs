/*
 * Samples every running process and reports which ones used processor time or disk traffic since
 * the previous sample, as a compact text line; it also names the foreground program and turns
 * process names into readable labels. ProzessBeobachter keeps the previous sample, so each Messen
 * call compares against the one before it and the first call returns an empty string. ProzessZeile
 * reads back log lines whose program fields have the same name|cpu|mbs shape that Messen builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace PcDiagnose {
    /// <summary>Welches Programm verursacht gerade die Last? (Windows-Schnittstellen der Systemüberwachung, wie der Task-Manager)</summary>
    sealed class ProzessBeobachter {
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint zugriff, bool erben, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        static extern bool GetProcessTimes(IntPtr h, out long start, out long ende, out long kern, out long nutzer);
        [DllImport("kernel32.dll")]
        static extern bool GetProcessIoCounters(IntPtr h, out IoZaehler z);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint pid);
        const uint NurInfosLesen = 0x1000;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        [StructLayout(LayoutKind.Sequential)]
        struct IoZaehler {
            public ulong LeseVorgaenge, SchreibVorgaenge, AndereVorgaenge;
            public ulong Gelesen, Geschrieben, Andere;
        }

        /// <summary>
        /// Returns the name of the process owning the foreground window, or an empty string when
        /// any step of the lookup throws.
        /// </summary>
        public static string Vordergrund() {
            try {
                uint pid;
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName;
            } catch (Exception) { return ""; }
        }

        Dictionary<int, long[]> vorher = new Dictionary<int, long[]>(); // pid → {CPU-Zeit (100 ns), gelesen+geschrieben}
        readonly Stopwatch uhr = Stopwatch.StartNew();
        /// <summary>
        /// Starts at 0, so the first interval is measured from construction.
        /// </summary>
        long letzteMs;

        public ProzessBeobachter() { }

        public string Messen() {
            long jetzt = uhr.ElapsedMilliseconds;
            // Floored at 0.2 seconds so two calls in quick succession cannot divide by a tiny or
            // zero duration and report huge rates.
            double dauer = Math.Max(0.2, (jetzt - letzteMs) / 1000.0);
            letzteMs = jetzt;
            var neu = new Dictionary<int, long[]>();
            var zeilen = new List<Tuple<string, double, double>>(); // Name, CPU%, IO MB/s
            foreach (Process p in Process.GetProcesses()) {
                using (p) {
                    if (p.Id == 0) continue; // Leerlauf-Prozess, keine eigene CPU-Zeit
                    IntPtr h = OpenProcess(NurInfosLesen, false, p.Id);
                    if (h == IntPtr.Zero) continue;
                    try {
                        long start, ende, kern, nutzer;
                        // A continue inside the try still runs the finally, so the handle is
                        // always closed.
                        if (!GetProcessTimes(h, out start, out ende, out kern, out nutzer)) continue;
                        // If the IO counters cannot be read, the process counts as zero bytes for
                        // this round.
                        IoZaehler io; long ioBytes = GetProcessIoCounters(h, out io) ? (long)(io.Gelesen + io.Geschrieben) : 0;
                        neu[p.Id] = new[] { kern + nutzer, ioBytes };
                        long[] alt;
                        // Processes without an earlier sample (new ones, or all of them on the
                        // first call) are recorded for next time but not reported.
                        if (!vorher.TryGetValue(p.Id, out alt)) continue;
                        // Example: 2e7 units of new CPU time over 1 second on 4 logical processors
                        // gives 2e7 / 1e7 / 1 / 4 * 100 = 50 %.
                        double cpu = (kern + nutzer - alt[0]) / 1e7 / dauer / Environment.ProcessorCount * 100; // 100-ns-Einheiten → Sekunden → Kerne → % der Gesamtleistung
                        // Negative byte differences are clamped to zero, for instance when a
                        // process ID now belongs to another process with lower counters.
                        double mbs = Math.Max(0, ioBytes - alt[1]) / 1048576.0 / dauer;
                        // Semicolons and pipes are stripped from names because they separate
                        // entries and fields in the returned text. Only processes at 1 % CPU or
                        // 0.5 MB/s or more are kept.
                        if (cpu >= 1 || mbs >= 0.5) zeilen.Add(Tuple.Create(p.ProcessName.Replace(";", "").Replace("|", ""), cpu, mbs));
                    } catch (Exception) { /* Prozess beendet / kein Zugriff */ } finally { CloseHandle(h); }
                }
            }
            // Replacing the whole dictionary drops processes that have exited.
            vorher = neu;
            // Processes sharing a name, such as several browser processes, are summed into one
            // entry.
            var zusammen = zeilen.GroupBy(x => x.Item1).Select(g => Tuple.Create(g.Key, g.Sum(x => x.Item2), g.Sum(x => x.Item3)));
            // Ranking weights disk traffic twice: 10 % CPU with 3 MB/s scores 16 and beats 15 %
            // CPU with no disk traffic. The result holds at most six entries with one decimal and
            // a dot, e.g. "chrome|12.5|0.8;svchost|3.0|0.0".
            return string.Join(";", zusammen.OrderByDescending(x => x.Item2 + x.Item3 * 2).Take(6)
                .Select(x => x.Item1 + "|" + x.Item2.ToString("0.0", Inv) + "|" + x.Item3.ToString("0.0", Inv)));
        }

        /// <summary>
        /// Matching ignores case. Unknown names come back unchanged, and browser labels keep the
        /// original name in brackets.
        /// </summary>
        public static string Klartext(string name) {
            switch (name.ToLowerInvariant()) {
                case "msmpeng": case "mpdefendercoreservice": return "Virenscanner (Windows Defender)";
                case "tiworker": case "trustedinstaller": case "wuauclt": case "usocoreworker": case "musnotification": return "Windows Update";
                case "searchindexer": case "searchprotocolhost": case "searchfilterhost": return "Windows-Suche (Indexierung)";
                case "onedrive": return "OneDrive (Synchronisierung)";
                case "steam": case "steamwebhelper": case "steamservice": return "Steam";
                case "epicgameslauncher": return "Epic Games Launcher";
                case "upc": case "uplay": case "ubisoftconnect": case "ubisoftgamelauncher": return "Ubisoft Connect";
                case "battle.net": case "agent": return "Battle.net";
                case "riotclientservices": case "riotclientux": return "Riot Client";
                case "vgc": case "vgtray": return "Riot Vanguard (Anti-Cheat)";
                case "discord": return "Discord";
                case "chrome": case "msedge": case "firefox": case "opera": case "brave": return "Browser (" + name + ")";
                case "msedgewebview2": return "Windows-Hilfsprogramm (WebView2)";
                case "system": return "Windows selbst (Treiber/Laufwerke)";
                case "svchost": return "Windows-Dienste (svchost)";
                case "dwm": return "Windows-Bildschirmdarstellung (dwm)";
                case "audiodg": return "Windows-Ton (audiodg)";
                case "compattelrunner": return "Windows-Telemetrie";
                case "mrt": return "Windows-Tool zum Entfernen von Schadsoftware";
                case "defrag": return "Windows-Laufwerksoptimierung";
                case "presentmon": case "pc-diagnose": return "PC-Diagnose (Messung)";
                case "lghub": case "lghub_agent": case "lghub_system_tray": return "Logitech G HUB";
                case "radeonsoftware": case "amdrsserv": return "AMD Radeon Software";
                case "nvcontainer": case "nvidia share": return "NVIDIA-Software";
                case "tailscaled": case "tailscale-ipn": return "Tailscale";
                case "op.gg": return "OP.GG";
                default: return name;
            }
        }
    }
    /// <summary>
    /// One logged record: its time, the foreground program, and each program with its CPU percent
    /// and MB/s.
    /// </summary>
    sealed class ProzessZeile {
        public DateTime Zeit;
        public string Vordergrund = "";
        public List<Tuple<string, double, double>> Programme = new List<Tuple<string, double, double>>();
        /// <summary>Liest alle gespeicherten Zeilen der Datei (die erste Zeile ist die Überschrift).</summary>
        public static List<ProzessZeile> Lesen(string datei) {
            var liste = new List<ProzessZeile>();
            // A missing file yields an empty list rather than an error.
            if (!System.IO.File.Exists(datei)) return liste;
            foreach (var zeile in System.IO.File.ReadAllLines(datei, System.Text.Encoding.UTF8).Skip(1)) {
                var t = zeile.Split(';');
                // Lines with fewer than three fields, or whose first two fields do not parse as
                // date and time, are skipped entirely. Parsing uses the invariant culture and
                // accepts one- or two-digit day and month, with or without milliseconds.
                if (t.Length < 3) continue;
                DateTime dt;
                if (!DateTime.TryParseExact(t[0] + " " + t[1], new[] { "d.M.yyyy H:mm:ss.fff", "d.M.yyyy H:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) continue;
                var z = new ProzessZeile { Zeit = dt, Vordergrund = t[2] };
                foreach (var teil in t.Skip(3)) {
                    var p = teil.Split('|');
                    double a, b;
                    // Each program field must have exactly three pipe-separated parts with numeric
                    // values, else only that entry is dropped. So "chrome|12.5|0.8" becomes
                    // ("chrome", 12.5, 0.8).
                    if (p.Length == 3 && double.TryParse(p[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(p[2], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                        z.Programme.Add(Tuple.Create(p[0], a, b));
                }
                liste.Add(z);
            }
            return liste;
        }
    }
}

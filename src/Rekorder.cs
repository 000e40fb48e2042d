/*
 * Records a once-per-second measurement series on a background thread, together with a per-second
 * process log in a second file next to it. Starten launches PresentMon, whose output handler
 * collects frame times per process ID in a shared, locked dictionary, and then starts the thread
 * that runs Messen. Each pass of Messen updates all LibreHardwareMonitor sensors, reduces them to
 * one value per column, and takes the foreground frame rate from Bildrate, which also empties the
 * dictionary. Stoppen signals the loop, waits for the thread, and then ends the PresentMon
 * session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LibreHardwareMonitor.Hardware;

namespace PcDiagnose
{
    // Schreibt im Hintergrund eine Messreihe mit Bildrate, Temperaturen, Auslastungen und
    // Leistungsdaten sowie ein Protokoll, welches Programm gerade im Vordergrund lag.
    internal sealed class Rekorder
    {
        /// <summary>
        /// The same session name is used when starting and when stopping, so the second PresentMon
        /// call in Stoppen ends exactly the session that Starten opened.
        /// </summary>
        private const string PmSitzung = "PCDiagnose";
        /// <summary>
        /// Stoppen sets this event, and the measuring loop waits on it between passes, so the loop
        /// ends at its next wait instead of in the middle of a pass.
        /// </summary>
        readonly ManualResetEvent ende = new ManualResetEvent(false);
        Thread faden;
        Process presentmon;
        /// <summary>
        /// Holds frame times in milliseconds, keyed by process ID. The output handler fills it on
        /// another thread and Bildrate empties it every second, so every access takes a lock on it.
        /// </summary>
        readonly Dictionary<int, List<double>> bilder = new Dictionary<int, List<double>>();
        /// <summary>
        /// Stand and Fehler are written by the measuring thread and read from other threads, hence
        /// volatile. Fehler holds the message of the exception that ended the measurement.
        /// </summary>
        public volatile string Stand = "Messung wird vorbereitet ...";
        public volatile string Fehler;

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint pid);

        public void Starten(string datei, string programmordner)
        {
            // PresentMon starts before the thread, so frame times are already collecting when the
            // first pass reads them.
            PresentMonStarten(System.IO.Path.Combine(programmordner, "PresentMon.exe"));
            // An exception ends only this thread and lands in Fehler. IsBackground means the
            // thread does not keep the process alive.
            faden = new Thread(delegate()
            {
                try { Messen(datei); }
                catch (Exception e) { Fehler = e.Message; }
            }) { IsBackground = true };
            faden.Start();
        }

        public void Stoppen()
        {
            ende.Set();
            // Waits at most 10 s. The PresentMon session is ended afterwards whether or not the
            // thread finished.
            if (faden != null) faden.Join(10000);
            Process pm = presentmon;
            if (pm == null) return;
            // Clearing the field first makes a second call return early.
            presentmon = null;
            try
            {
                // Sitzung in PresentMon beenden
                using (Process beenden = Process.Start(new ProcessStartInfo(pm.StartInfo.FileName,
                    "--terminate_existing_session --session_name " + PmSitzung)
                { UseShellExecute = false, CreateNoWindow = true })) beenden.WaitForExit(5000);
                // After the terminate call, PresentMon gets 3 s to exit on its own before it is
                // killed. The catches cover a process that is already gone or a helper that cannot
                // start.
                if (!pm.WaitForExit(3000)) pm.Kill();
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally { pm.Dispose(); }
        }

        // PresentMon liefert die Bildzeiten je Prozess; fehlt es im Programmordner,
        // bleibt die Bildrate leer
        void PresentMonStarten(string exe)
        {
            if (!File.Exists(exe)) return;
            var info = new ProcessStartInfo(exe,
                "--output_stdout --stop_existing_session --session_name " + PmSitzung)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // These stay -1 until a header line is seen. While spalteZeit is -1, every incoming
            // line is examined as a header.
            int spaltePid = -1, spalteZeit = -1;
            // die Zeit zwischen zwei Bildern wird je Prozess gesammelt
            DataReceivedEventHandler abarbeiten = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                string[] f = e.Data.Split(',');
                if (spalteZeit < 0)
                {
                    spaltePid = Array.IndexOf(f, "ProcessID");
                    spalteZeit = Array.FindIndex(f, delegate(string x)
                    {
                        return x.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase)
                            || x.Equals("FrameTime", StringComparison.OrdinalIgnoreCase);
                    });
                }
                else
                {
                    int pid;
                    double ms;
                    // Rows that are too short or unparseable, or whose frame time is 0 or less,
                    // are dropped. The number is parsed with the invariant culture, so a decimal
                    // point is expected whatever the system locale.
                    if (spaltePid < 0 || f.Length <= Math.Max(spaltePid, spalteZeit)
                        || !int.TryParse(f[spaltePid], out pid) || !double.TryParse(f[spalteZeit], System.Globalization.NumberStyles.Float, Inv, out ms) || ms <= 0) return;
                    // Output events arrive on a thread-pool thread while Bildrate may be reading,
                    // hence the lock.
                    lock (bilder)
                    {
                        List<double> liste;
                        if (!bilder.TryGetValue(pid, out liste)) bilder[pid] = liste = new List<double>();
                        liste.Add(ms);
                    }
                }
            };
            try
            {
                var pm = new Process { StartInfo = info };
                pm.OutputDataReceived += abarbeiten;
                pm.Start();
                pm.BeginOutputReadLine();
                // Stoppen therefore never tries to end a process that did not start.
                presentmon = pm;     // erst nach erfolgreichem Start
            }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Looks up the process that owns the foreground window. For example, 60 frame times
        /// averaging 16.67 ms give 1000 / 16.67 ≈ 60 FPS. With fewer than 15 frames since the last
        /// call, it returns 0, which is written as an empty field.
        /// </summary>
        double Bildrate()
        {
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            lock (bilder)
            {
                double fps = 0;
                List<double> liste;
                if (bilder.TryGetValue((int)pid, out liste) && liste.Count >= 15)
                    fps = 1000 / liste.Average();
                // Clearing every process's list means the next call sees only frames from the last
                // interval, and background processes' lists cannot grow without end.
                bilder.Clear();
                return fps;
            }
        }

        void Messen(string datei)
        {
            var pc = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMemoryEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true };
            pc.Open();
            var beobachter = new ProzessBeobachter();
            try
            {
                using (var tabelle = new StreamWriter(datei, false, Encoding.Default))
                using (var log = new StreamWriter(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(datei), "prozesse.csv"), false, new UTF8Encoding(true)))
                {
                    log.WriteLine("Datum;Zeit;Vordergrund;Programme (Name|Prozessor %|Festplatte MB/s)");
                    beobachter.Messen();      // erster Messdurchlauf umfasst die gesamte Zeit seit dem Start
                    tabelle.WriteLine("Date,Time,Framerate [FPS],CPU Package [°C],Total CPU Usage [%],Max CPU/Thread [%]," +
                        "GPU Temperature [°C],GPU Hot Spot Temperature [°C],GPU Core Load [%],Physical Memory Available [MB],Total Activity [%],+12V [V]");
                    var uhr = Stopwatch.StartNew();
                    long naechste = 1000;
                    // Deadlines are counted on the stopwatch rather than by sleeping a fixed 1000
                    // ms, so drift does not add up. If the pass due at 2000 ms ends at 2300 ms,
                    // the wait is 0 and the next pass runs at once.
                    while (!ende.WaitOne((int)Math.Max(0, naechste - uhr.ElapsedMilliseconds)))
                    {
                        naechste += 1000;
                        // The list is rebuilt each pass because Sammeln updates the hardware
                        // before taking its sensors.
                        var sensoren = new List<ISensor>();
                        foreach (var h in pc.Hardware) Sammeln(h, sensoren);

                        double fps = Bildrate();
                        double cpuTemp = CpuTemperatur(sensoren);
                        // Wert takes the maximum of all matching sensors. For the per-core column,
                        // loads of 30, 95 and 10 % give 95.
                        double cpuGesamt = Wert(sensoren, s => IstCpu(s) && s.SensorType == SensorType.Load && s.Name == "CPU Total");
                        double cpuKerne = Wert(sensoren, s => IstCpu(s) && s.SensorType == SensorType.Load && s.Name.StartsWith("CPU Core"));
                        double gpuTemp = Wert(sensoren, s => IstGpu(s) && s.SensorType == SensorType.Temperature && s.Name == "GPU Core");
                        double gpuHotSpot = Wert(sensoren, s => IstGpu(s) && s.SensorType == SensorType.Temperature && s.Name == "GPU Hot Spot");
                        double gpuAuslastung = Wert(sensoren, s => IstGpu(s) && s.SensorType == SensorType.Load && s.Name == "GPU Core");
                        // "Memory Available" liegt in GB vor; Faktor 1024 ergibt MB
                        double ramFreiMB = Wert(sensoren, s =>
                            s.Hardware.HardwareType == HardwareType.Memory && s.SensorType == SensorType.Data && s.Name == "Memory Available"
                            && s.Hardware.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0) * 1024;
                        // Gesamtauslastung der Festplatte: der am staerksten beanspruchte Datenspeicher
                        double plattenAktivitaet = Wert(sensoren, s => s.Hardware.HardwareType == HardwareType.Storage && s.SensorType == SensorType.Load && s.Name == "Total Activity");
                        double plus12 = Wert(sensoren, s => s.SensorType == SensorType.Voltage && s.Name.StartsWith("+12V"));

                        // One timestamp serves both files, so their rows line up.
                        var jetzt = DateTime.Now;
                        // Numbers use the invariant culture, so a decimal comma cannot collide
                        // with the comma separator. NaN and a frame rate of 0 become empty fields.
                        tabelle.WriteLine(
                            jetzt.ToString("d.M.yyyy", Inv) + "," + jetzt.ToString("H:mm:ss.fff", Inv) + "," + Zahl(fps > 0 ? fps : double.NaN) + "," +
                            Zahl(cpuTemp) + "," + Zahl(cpuGesamt) + "," + Zahl(cpuKerne) + "," +
                            Zahl(gpuTemp) + "," + Zahl(gpuHotSpot) + "," + Zahl(gpuAuslastung) + "," +
                            Zahl(ramFreiMB) + "," + Zahl(plattenAktivitaet) + "," + Zahl(plus12));
                        // Flushing every row keeps the file complete up to the last second if the
                        // program ends abruptly.
                        tabelle.Flush();
                        try
                        {
                            // Prozesslast je Messdurchlauf (eine Sekunde)
                            log.WriteLine(jetzt.ToString("d.M.yyyy", Inv) + ";" + jetzt.ToString("H:mm:ss.fff", Inv) + ";" + ProzessBeobachter.Vordergrund() + ";" + beobachter.Messen());
                            log.Flush();
                        }
                        catch (Exception) { }  // Fehler im Prozessprotokoll unterbrechen die Messung nicht

                        Stand = "Bildrate: " + (fps > 0 ? fps.ToString("0") : "-") +
                            "   Prozessor: " + Anzeige(cpuGesamt, " %") + (double.IsNaN(cpuTemp) ? "" : " / " + cpuTemp.ToString("0") + " °C") +
                            "   Grafikkarte: " + Anzeige(gpuAuslastung, " %") + (double.IsNaN(gpuTemp) ? "" : " / " + gpuTemp.ToString("0") + " °C");
                    }
                }
            }
            finally
            {
                // Close also runs when opening a file or the loop throws.
                pc.Close();
            }
        }

        /// <summary>
        /// Walks the hardware tree depth-first. If Update throws, that hardware and all of its
        /// sub-hardware are left out of this pass.
        /// </summary>
        static void Sammeln(IHardware h, List<ISensor> liste)
        {
            try { h.Update(); } catch (Exception) { return; }
            liste.AddRange(h.Sensors);
            foreach (var u in h.SubHardware) Sammeln(u, liste);
        }

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        static bool IstCpu(ISensor s) { return s.Hardware.HardwareType == HardwareType.Cpu; }
        static bool IstGpu(ISensor s) { var t = s.Hardware.HardwareType; return t == HardwareType.GpuNvidia || t == HardwareType.GpuAmd || t == HardwareType.GpuIntel; }

        static double CpuTemperatur(List<ISensor> sensoren)
        {
            // Takes the hotter of the package and Tctl sensors. A missing value (NaN) or 0 yields
            // NaN, so the CSV field stays empty and Stand omits the temperature.
            double t = Wert(sensoren, s => IstCpu(s) && s.SensorType == SensorType.Temperature && (s.Name == "CPU Package" || s.Name.StartsWith("Core (Tctl")));
            return t > 0 ? t : double.NaN;
        }

        static double Wert(List<ISensor> sensoren, Func<ISensor, bool> passt)
        {
            // Readings without a value or with NaN are ignored. If no sensor remains, the result
            // is NaN instead of an exception from Max.
            var werte = sensoren.Where(passt).Where(s => s.Value.HasValue && !float.IsNaN(s.Value.Value)).Select(s => (double)s.Value.Value).ToList();
            return werte.Count > 0 ? werte.Max() : double.NaN;
        }

        /// <summary>
        /// For example, 45.678 becomes "45.68" and 40 becomes "40".
        /// </summary>
        static string Zahl(double v) { return double.IsNaN(v) ? "" : v.ToString("0.##", Inv); }
        static string Anzeige(double v, string einheit) { return double.IsNaN(v) ? "-" : v.ToString("0") + einheit; }
    }
}

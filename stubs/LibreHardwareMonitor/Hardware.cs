/*
 * Stellvertreter für LibreHardwareMonitorLib (von NuGet nicht zu haben). Nur die Teile, die
 * PC-Diagnose aufruft. Liest echte Werte dieses Linux-Rechners bei jedem Update(): Prozessorlast
 * aus /proc/stat, Arbeitsspeicher aus /proc/meminfo, Laufwerks-Aktivität aus /proc/diskstats und,
 * wo vorhanden, Temperaturen, Lüfter und Spannungen aus /sys/class/hwmon. Nichts wird erfunden.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// This stub's enum has fewer members than the library's HardwareType, so types such as Network
    /// or Psu never occur with it.
    /// </summary>
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, SuperIO, Storage }

    /// <summary>
    /// Only five sensor types exist here. The library also has Clock, Power, Throughput and others,
    /// which this stub never reports.
    /// </summary>
    public enum SensorType { Temperature, Voltage, Load, Fan, Data }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        int Index { get; }
        /// <summary>
        /// Identifier is a plain string here, while the library returns an Identifier object.
        /// Callers that only use ToString work with both.
        /// </summary>
        string Identifier { get; }
        IHardware Hardware { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    sealed class Sensor : ISensor
    {
        public string Name { get; set; }
        public SensorType SensorType { get; set; }
        public float? Value { get; set; }
        public int Index { get; set; }
        public string Identifier { get; set; }
        public IHardware Hardware { get; set; }
    }

    /// <summary>Ein Gerät; liesNeu füllt bei jedem Update die Sensoren neu.</summary>
    sealed class Geraet : IHardware
    {
        readonly Action<Geraet> liesNeu;
        readonly List<Sensor> sensoren = new List<Sensor>();
        readonly string kennung;

        public Geraet(string name, HardwareType art, string kennung, Action<Geraet> liesNeu)
        {
            Name = name; HardwareType = art; this.kennung = kennung; this.liesNeu = liesNeu;
            SubHardware = new IHardware[0];
        }

        public string Name { get; private set; }
        public HardwareType HardwareType { get; private set; }
        public ISensor[] Sensors { get { lock (sensoren) return sensoren.ToArray(); } }
        public IHardware[] SubHardware { get; set; }
        public void Update() { liesNeu(this); }

        /// <summary>Legt den Sensor beim ersten Wert an und setzt danach nur den Wert.</summary>
        public void Setzen(string name, SensorType art, int index, float? wert)
        {
            lock (sensoren)
            {
                Sensor s = sensoren.FirstOrDefault(x => x.SensorType == art && x.Index == index);
                if (s == null)
                {
                    s = new Sensor { Name = name, SensorType = art, Index = index, Hardware = this,
                        Identifier = kennung + "/" + art.ToString().ToLowerInvariant() + "/" + index };
                    sensoren.Add(s);
                }
                s.Value = wert;
            }
        }
    }

    public sealed class Computer
    {
        readonly List<IHardware> geraete = new List<IHardware>();
        // letzte Zählerstände: /proc/stat je Zeile, /proc/diskstats je Laufwerk
        readonly Dictionary<string, long[]> vorher = new Dictionary<string, long[]>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsBatteryEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }

        public IList<IHardware> Hardware { get { return geraete.AsReadOnly(); } }

        /// <summary>
        /// The stub creates devices only for CPU, memory, hwmon-based mainboard sensors and disks,
        /// read from Linux files. The GPU, controller, PSU, network, battery and power-monitor
        /// flags are stored but never read, whereas the library adds such hardware when its flag is
        /// enabled.
        /// </summary>
        public void Open()
        {
            if (IsCpuEnabled && File.Exists("/proc/stat"))
                geraete.Add(new Geraet(CpuName(), HardwareType.Cpu, "/cpu/0", CpuLesen));
            if (IsMemoryEnabled && File.Exists("/proc/meminfo"))
                geraete.Add(new Geraet("Total Memory", HardwareType.Memory, "/ram", SpeicherLesen));
            if (IsMotherboardEnabled && Directory.Exists("/sys/class/hwmon"))
            {
                var board = new Geraet(Zeile("/sys/class/dmi/id/board_name") ?? "Mainboard", HardwareType.Motherboard, "/motherboard", g => { });
                board.SubHardware = Directory.GetDirectories("/sys/class/hwmon").OrderBy(x => x)
                    .Select(d => (IHardware)new Geraet(Zeile(Path.Combine(d, "name")) ?? Path.GetFileName(d), HardwareType.SuperIO,
                        "/" + Path.GetFileName(d), g => HwmonLesen(g, d))).ToArray();
                geraete.Add(board);
            }
            if (IsStorageEnabled && File.Exists("/proc/diskstats"))
                foreach (string[] f in Diskstats())
                {
                    string name = f[2];
                    // nur echte Laufwerke: loop, zram und Partitionen haben kein device
                    if (Directory.Exists("/sys/block/" + name + "/device"))
                        geraete.Add(new Geraet(Zeile("/sys/block/" + name + "/device/model") ?? name, HardwareType.Storage, "/storage/" + name, g => LaufwerkLesen(g, name)));
                }
        }

        public void Close() { geraete.Clear(); vorher.Clear(); }

        public string GetReport()
        {
            var t = new StringBuilder();
            foreach (IHardware h in geraete) Bericht(h, "", t);
            return t.ToString();
        }

        static void Bericht(IHardware h, string einzug, StringBuilder t)
        {
            t.AppendLine(einzug + "+- " + h.Name + " (" + h.HardwareType + ")");
            foreach (ISensor s in h.Sensors)
                t.AppendLine(einzug + "|  +- " + s.Name + " : " + (s.Value.HasValue ? s.Value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "-") + " (" + s.Identifier + ")");
            foreach (IHardware u in h.SubHardware) Bericht(u, einzug + "|  ", t);
        }

        static string Zeile(string pfad)
        {
            try { return File.Exists(pfad) ? File.ReadAllText(pfad).Trim() : null; }
            catch (Exception) { return null; }
        }

        static string CpuName()
        {
            string z = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(x => x.StartsWith("model name")) : null;
            return z != null ? z.Substring(z.IndexOf(':') + 1).Trim() : "CPU";
        }

        /// <summary>Anteil am Zuwachs zweier Zählerstände in %, beim ersten Lesen null.</summary>
        float? Anteil(string schluessel, long teil, long gesamt)
        {
            long[] alt;
            bool da;
            lock (vorher) { da = vorher.TryGetValue(schluessel, out alt); vorher[schluessel] = new[] { teil, gesamt }; }
            if (!da || gesamt - alt[1] <= 0) return null;
            return (float)Math.Min(100, Math.Max(0, 100.0 * (teil - alt[0]) / (gesamt - alt[1])));
        }

        void CpuLesen(Geraet g)
        {
            foreach (string zeile in File.ReadAllLines("/proc/stat").Where(x => x.StartsWith("cpu")))
            {
                string[] f = zeile.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long[] w = f.Skip(1).Take(8).Select(long.Parse).ToArray();
                long gesamt = w.Sum(), ruhe = w[3] + w[4];   // idle + iowait
                float? last = Anteil(f[0], gesamt - ruhe, gesamt);
                if (f[0] == "cpu") g.Setzen("CPU Total", SensorType.Load, 0, last);
                else
                {
                    int n = int.Parse(f[0].Substring(3)) + 1;
                    g.Setzen("CPU Core #" + n, SensorType.Load, n, last);
                }
            }
        }

        static void SpeicherLesen(Geraet g)
        {
            var kb = new Dictionary<string, double>();
            foreach (string zeile in File.ReadAllLines("/proc/meminfo"))
            {
                string[] f = zeile.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 2) kb[f[0]] = double.Parse(f[1], CultureInfo.InvariantCulture);
            }
            double gesamt = kb["MemTotal"], frei = kb["MemAvailable"];
            g.Setzen("Memory", SensorType.Load, 0, (float)(100 * (gesamt - frei) / gesamt));
            g.Setzen("Memory Used", SensorType.Data, 0, (float)((gesamt - frei) / 1048576));
            g.Setzen("Memory Available", SensorType.Data, 1, (float)(frei / 1048576));
        }

        static IEnumerable<string[]> Diskstats()
        {
            return File.ReadAllLines("/proc/diskstats").Select(z => z.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length >= 13);
        }

        void LaufwerkLesen(Geraet g, string name)
        {
            // Feld 13: Millisekunden, in denen das Laufwerk beschäftigt war
            string[] f = Diskstats().FirstOrDefault(x => x[2] == name);
            if (f == null) return;
            g.Setzen("Total Activity", SensorType.Load, 0, Anteil("/storage/" + name, long.Parse(f[12]), Environment.TickCount));
        }

        static void HwmonLesen(Geraet g, string ordner)
        {
            // temp*_input in m°C, fan*_input in U/min, in*_input in mV
            foreach (string datei in Directory.GetFiles(ordner, "*_input").OrderBy(x => x))
            {
                string name = Path.GetFileName(datei);
                string vorn = name.Substring(0, name.Length - "_input".Length);
                int index;
                SensorType art;
                double faktor;
                if (vorn.StartsWith("temp")) { art = SensorType.Temperature; faktor = 0.001; index = Nummer(vorn, 4); }
                else if (vorn.StartsWith("fan")) { art = SensorType.Fan; faktor = 1; index = Nummer(vorn, 3); }
                else if (vorn.StartsWith("in")) { art = SensorType.Voltage; faktor = 0.001; index = Nummer(vorn, 2); }
                else continue;
                double wert;
                if (index < 0 || !double.TryParse(Zeile(datei), NumberStyles.Float, CultureInfo.InvariantCulture, out wert)) continue;
                g.Setzen(Zeile(Path.Combine(ordner, vorn + "_label")) ?? vorn, art, index, (float)(wert * faktor));
            }
        }

        static int Nummer(string text, int ab)
        {
            int n;
            return int.TryParse(text.Substring(ab), out n) ? n : -1;
        }
    }
}

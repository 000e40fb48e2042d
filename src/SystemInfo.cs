/*
 * Collects hardware facts through WMI queries and one registry scan and assembles them into a
 * single German text report. Erstellen is the only public entry point. It writes the sections in a
 * fixed order, reading each WMI property through W or L, so a missing or unreadable value turns
 * into an empty string or 0 instead of an error. Graphics memory comes from GrafikSpeicher and
 * drive health from MSFT_StorageReliabilityCounter. Both are matched to their devices by name or
 * DeviceId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace PcDiagnose
{
    /// <summary>
    /// Die Hardware-Eckdaten: was für Prozessor, wieviel Speicher, welche
    /// Grafikkarte, welche Laufwerke, wie die Windows-Version ist.
    /// </summary>
    internal static class SystemInfo
    {
        // --- Hilfsfunktionen (für alle Eigenschaften gleich) ---

        private static List<ManagementObject> Abfrage(string ns, string wql)
        {
            // Any failure, such as an unavailable namespace or denied access, is swallowed and
            // leaves the list empty, so the section that called it prints only its heading.
            var liste = new List<ManagementObject>();
            try
            {
                // The searcher is disposed once enumeration ends, and the objects are copied into
                // the list so callers can loop over them afterwards.
                using (var s = new ManagementObjectSearcher(ns, wql))
                    foreach (ManagementObject o in s.Get())
                        liste.Add(o);
            }
            catch (Exception) { }
            return liste;
        }

        /// <summary>
        /// Returns "" for a null value or for a property the object lacks (the indexer throws), and
        /// returns trimmed text otherwise.
        /// </summary>
        private static string W(ManagementObject o, string feld)
        {
            try
            {
                object v = o[feld];
                return v == null ? "" : v.ToString().Trim();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Parses the text from W, so empty, non-numeric or decimal text all give 0, and callers
        /// treat 0 as unknown.
        /// </summary>
        private static long L(ManagementObject o, string feld)
        {
            long zahl;
            return long.TryParse(W(o, feld), out zahl) ? zahl : 0;
        }

        /// <summary>
        /// Empty input gives "-". A string the CIM datetime converter rejects is returned
        /// unchanged, not hidden.
        /// </summary>
        private static string Datum(string wmi)
        {
            try
            {
                return string.IsNullOrEmpty(wmi) ? "-"
                    : ManagementDateTimeConverter.ToDateTime(wmi).ToString("dd.MM.yyyy");
            }
            catch (Exception) { return wmi; }
        }

        /// <summary>
        /// Binary gigabytes with at most one decimal: 17179869184 bytes / 1024³ = 16 gives "16 GB",
        /// and 0 gives "0 GB".
        /// </summary>
        private static string GB(double bytes)
        {
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.#") + " GB";
        }

        // --- Prüfung ---

        public static string Erstellen()
        {
            // Sections are appended in the order Windows, processor, memory, graphics, drives, and
            // each foreach prints one block per instance returned.
            var b = new StringBuilder();

            // Windows und Mainboard
            b.AppendLine("SYSTEM");
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT Caption, Version, InstallDate, LastBootUpTime FROM Win32_OperatingSystem"))
            {
                b.AppendLine("  Windows:         " + W(o, "Caption") + " (" + W(o, "Version") + ")");
                b.AppendLine("  Installiert am:  " + Datum(W(o, "InstallDate")));
                b.AppendLine("  Letzter Start:   " + Datum(W(o, "LastBootUpTime")));
            }
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard"))
            {
                // A board version reported as "x.x" is left out, so only a real revision is
                // appended.
                b.AppendLine("  Mainboard:       " + W(o, "Manufacturer") + " " + W(o, "Product")
                    + (W(o, "Version") == "x.x" ? "" : " " + W(o, "Version")));
            }
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
            {
                b.AppendLine("  BIOS:            " + W(o, "Manufacturer") + ", Version " + W(o, "SMBIOSBIOSVersion")
                    + " vom " + Datum(W(o, "ReleaseDate")));
            }

            // Prozessor
            b.AppendLine();
            b.AppendLine("PROZESSOR");
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize, SocketDesignation FROM Win32_Processor"))
            {
                b.AppendLine("  Modell:          " + W(o, "Name"));
                b.AppendLine("  Kerne/Threads:   " + W(o, "NumberOfCores") + " / " + W(o, "NumberOfLogicalProcessors"));
                b.AppendLine("  Grundtakt:       " + W(o, "MaxClockSpeed") + " MHz");
                // The cache sizes are divided by 1024 to turn kilobytes into megabytes: 32768
                // gives "32 MB" and 512 gives "0.5 MB". A missing value shows "0 MB".
                b.AppendLine("  Cache L2 / L3:   " + (L(o, "L2CacheSize") / 1024.0).ToString("0.#") + " MB / " + (L(o, "L3CacheSize") / 1024.0).ToString("0.#") + " MB");
                b.AppendLine("  Sockel:          " + W(o, "SocketDesignation"));
            }

            // Arbeitsspeicher
            b.AppendLine();
            b.AppendLine("ARBEITSSPEICHER");
            // Sum of Capacity in bytes across all modules, printed as the total after the loop.
            double gesamt = 0;
            long zuLangsam = 0, mitXmp = 0; // läuft mit / ausgelegt für (MT/s)
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT BankLabel, DeviceLocator, Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, ConfiguredVoltage, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
            {
                gesamt += L(o, "Capacity");
                long typ = L(o, "SMBIOSMemoryType");
                // Only SMBIOS types 24, 26 and 34 are named. Any other code leaves the type text
                // empty.
                string art = typ == 26 ? "DDR4" : typ == 34 ? "DDR5" : typ == 24 ? "DDR3" : "";
                long volt = L(o, "ConfiguredVoltage");
                string hersteller = W(o, "Manufacturer");
                // A manufacturer reported as "Unknown" is dropped so the line shows only the part
                // number.
                if (hersteller == "Unknown") hersteller = "";
                string teilenummer = W(o, "PartNumber");
                // Teilenummern wie "...3200C16" enthalten den Takt, für den der Riegel ausgelegt ist
                var treff = System.Text.RegularExpressions.Regex.Match(teilenummer, @"(\d{4})C\d{2}");
                // The four captured digits always parse. With no match the rated speed stays 0,
                // which suppresses both the "ausgelegt für" text and the warning.
                long auslegung = treff.Success ? long.Parse(treff.Groups[1].Value) : 0;
                long aktuell = L(o, "ConfiguredClockSpeed");
                string platz = (W(o, "BankLabel") + " " + W(o, "DeviceLocator")).Trim();
                // The slot label is built from BankLabel and DeviceLocator, trimmed, so a module
                // without a BankLabel does not start with a space.
                b.AppendLine("  " + platz + ":  " + GB(L(o, "Capacity")) + " " + art + "  " + (hersteller + " " + teilenummer).Trim());
                // Voltage is in millivolts: 1350 is printed as "1.35 V". A voltage of 0 leaves the
                // voltage part out.
                b.AppendLine("      läuft mit " + aktuell + " MT/s"
                    + (auslegung > 0 ? " (ausgelegt für " + auslegung + " MT/s)" : "")
                    + (volt > 0 ? ", " + (volt / 1000.0).ToString("0.00") + " V" : ""));
                // A 100 MT/s tolerance applies: rated 3200 and running 2133 triggers the warning,
                // but 3200 and 3133 does not. Running 0 (unknown) never triggers. If several
                // modules qualify, the last one's values are kept.
                if (auslegung > aktuell + 100 && aktuell > 0)
                {
                    zuLangsam = aktuell;
                    mitXmp = auslegung;
                }
            }
            b.AppendLine("  Gesamt:          " + GB(gesamt));

            // One warning at most, printed after the total and based on the values kept above.
            if (zuLangsam > 0)
                b.AppendLine("[ACHTUNG] Der Arbeitsspeicher läuft mit " + zuLangsam + " statt " + mitXmp +
                    " MT/s. Im BIOS das Profil XMP (bzw. DOCP/EXPO) einschalten.");

            // Grafik
            b.AppendLine();
            b.AppendLine("GRAFIK");
            // Looked up by the exact WMI Name. If no registry DriverDesc matches, or the size is
            // 0, the memory line is omitted.
            Dictionary<string, long> grafikSpeicher = GrafikSpeicher();
            foreach (ManagementObject o in Abfrage("root\\cimv2",
                "SELECT Name, DriverVersion, DriverDate, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
            {
                string name = W(o, "Name");
                b.AppendLine("  " + name);
                long speicher;
                if (grafikSpeicher.TryGetValue(name, out speicher) && speicher > 0)
                    b.AppendLine("      Grafikspeicher: " + GB(speicher));
                b.AppendLine("      Treiber " + W(o, "DriverVersion") + " vom " + Datum(W(o, "DriverDate")));
                // The resolution line appears only when a horizontal resolution is reported, for
                // example not for an inactive adapter.
                if (L(o, "CurrentHorizontalResolution") > 0)
                    b.AppendLine("      Bild: " + W(o, "CurrentHorizontalResolution") + " x " + W(o, "CurrentVerticalResolution")
                        + " bei " + W(o, "CurrentRefreshRate") + " Hz");
            }

            // Laufwerke
            b.AppendLine();
            b.AppendLine("LAUFWERKE");
            // Gesundheitsdaten, schlüsselweise nach Laufwerk (DeviceId)
            Dictionary<string, ManagementObject> zaehler = Abfrage("root\\Microsoft\\Windows\\Storage",
                "SELECT * FROM MSFT_StorageReliabilityCounter")
                .ToDictionary(o => W(o, "DeviceId"), o => o);

            // Each disk is joined to its counters through DeviceId. Disks without a counter entry
            // get only the state line.
            foreach (ManagementObject o in Abfrage("root\\Microsoft\\Windows\\Storage",
                "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk"))
            {
                long art = L(o, "MediaType");      // 3 = HDD, 4 = SSD
                long anschluss = L(o, "BusType");  // 11 = SATA, 17 = NVMe
                long zustand = L(o, "HealthStatus"); // 0 = gesund

                // Codes other than those named fall back to a generic "Laufwerk" label, no bus
                // text, or "unbekannt".
                string artText = art == 4 ? "SSD" : art == 3 ? "Festplatte" : "Laufwerk";
                string anschlussText = anschluss == 17 ? "NVMe" : anschluss == 11 ? "SATA" : anschluss == 7 ? "USB" : anschluss == 8 ? "RAID" : "";
                string zustandText = zustand == 0 ? "in Ordnung" : zustand == 1 ? "WARNUNG" : zustand == 2 ? "DEFEKT" : "unbekannt";

                b.AppendLine("  " + W(o, "FriendlyName") + "  (" + artText + (anschlussText == "" ? "" : ", " + anschlussText) + ", " + GB(L(o, "Size")) + ")");
                b.AppendLine("      Zustand: " + zustandText);
                ManagementObject z;
                if (zaehler.TryGetValue(W(o, "DeviceId"), out z))
                {
                    var teile = new List<string>();
                    // Temperature is shown only when above 0. The maximum is printed alongside
                    // even if it reads 0.
                    if (L(z, "Temperature") > 0) teile.Add("Temperatur " + L(z, "Temperature") + " °C (höchste bisher " + L(z, "TemperatureMax") + " °C)");
                    // Wear and the error counters are checked for presence with W, not L, so a
                    // real value of 0 is still reported.
                    if (W(z, "Wear") != "") teile.Add("Abnutzung " + L(z, "Wear") + " %");
                    if (L(z, "PowerOnHours") > 0) teile.Add("Betriebsstunden " + L(z, "PowerOnHours"));
                    if (W(z, "ReadErrorsTotal") != "") teile.Add("Lesefehler " + L(z, "ReadErrorsTotal"));
                    if (W(z, "WriteErrorsTotal") != "") teile.Add("Schreibfehler " + L(z, "WriteErrorsTotal"));
                    // If no counter had a value, no extra line is written.
                    if (teile.Count > 0) b.AppendLine("      " + string.Join(", ", teile));
                }
            }

            return b.ToString();
        }

        /// <summary>Tatsächlicher Grafikspeicher je Karte (Name -> Bytes).</summary>
        /// <remarks>
        /// Win32_VideoController meldet höchstens 4 GB, weil die Größe im 32-Bit-Feld
        /// AdapterRAM steckt - bei einer 24-GB-Karte also viel zu wenig.
        /// Zuverlässig dagegen die Registrierung des grafischen Grundsystems.
        /// </remarks>
        private static Dictionary<string, long> GrafikSpeicher()
        {
            // Maps adapter DriverDesc to memory size in bytes. It stays empty if the class key is
            // missing or unreadable.
            var liste = new Dictionary<string, long>();
            try
            {
                using (RegistryKey klasse = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (klasse == null) return liste;
                    foreach (string adapter in klasse.GetSubKeyNames())
                    {
                        // A per-adapter try, so one subkey that cannot be opened or read is
                        // skipped without losing the others.
                        try
                        {
                            using (RegistryKey schluessel = klasse.OpenSubKey(adapter))
                            {
                                if (schluessel == null) continue;
                                string name = schluessel.GetValue("DriverDesc") as string;
                                // The 64-bit value is preferred, and the 32-bit value is used only
                                // when the 64-bit one is absent.
                                object wert = schluessel.GetValue("HardwareInformation.qwMemorySize")
                                           ?? schluessel.GetValue("HardwareInformation.MemorySize");
                                long bytes = 0;
                                // A DWORD arrives as int and is widened through uint, so sizes of
                                // 2 GB or more that read as negative ints stay positive.
                                if (wert is long) bytes = (long)wert;
                                else if (wert is int) bytes = (uint)(int)wert;
                                else if (wert is byte[])
                                {
                                    byte[] roh = (byte[])wert;
                                    // Binary data is read little-endian: eight or more bytes as
                                    // Int64, four to seven as UInt32, and anything shorter as 0.
                                    bytes = roh.Length >= 8 ? BitConverter.ToInt64(roh, 0)
                                          : roh.Length >= 4 ? BitConverter.ToUInt32(roh, 0) : 0;
                                }
                                // The first adapter with a given name keeps its entry. Entries
                                // with no name or no size are skipped.
                                if (name != null && bytes > 0 && !liste.ContainsKey(name))
                                    liste[name] = bytes;
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return liste;
        }
    }
}

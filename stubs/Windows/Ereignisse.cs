/*
 * Stellvertreter für System.Diagnostics.Eventing.Reader (das Windows-Ereignisprotokoll), das Monos
 * System.Core nicht hat. Liest <STANDIN_PC>/ereignisse.csv:
 * LogName;ProviderName;Id;Level;TimeCreated;Properties;Message, eine Zeile ein Ereignis,
 * TimeCreated in Ortszeit yyyy-MM-dd HH:mm:ss, Properties mit '|' verbunden. Beachtet den
 * Protokollnamen und "@SystemTime >= '…'" der Abfrage. Ohne STANDIN_PC keine Ereignisse.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public sealed class EventLogQuery
    {
        internal readonly string Pfad, Abfrage;

        /// <summary>
        /// pathType is ignored in this stub. In the real class it tells whether path is a log name
        /// or a file path.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Pfad = path; Abfrage = query; }
    }

    public class EventLogException : Exception { }

    public sealed class EventProperty
    {
        internal EventProperty(object wert) { Value = wert; }
        public object Value { get; private set; }
    }

    public sealed class EventRecord : IDisposable
    {
        public string ProviderName { get; internal set; }
        public int Id { get; internal set; }
        public byte? Level { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public IList<EventProperty> Properties { get; internal set; }
        public void Dispose() { }
    }

    public sealed class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> rest = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            string pc = Environment.GetEnvironmentVariable("STANDIN_PC");
            string datei = string.IsNullOrEmpty(pc) ? null : Path.Combine(pc, "ereignisse.csv");
            // Without STANDIN_PC or the file, this reader simply yields no events. The real reader
            // throws for a log that does not exist.
            if (datei == null || !File.Exists(datei)) return;
            DateTime seit = DateTime.MinValue;
            Match m = Regex.Match(eventQuery.Abfrage ?? "", @"@SystemTime\s*>=\s*'([^']+)'");
            if (m.Success) seit = DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            foreach (string zeile in File.ReadAllLines(datei).Skip(1))
            {
                string[] f = zeile.Split(new[] { ';' }, 7);
                if (f.Length < 6 || !string.Equals(f[0], eventQuery.Pfad, StringComparison.OrdinalIgnoreCase)) continue;
                DateTime zeit = DateTime.ParseExact(f[4], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                if (zeit.ToUniversalTime() < seit) continue;
                rest.Enqueue(new EventRecord
                {
                    ProviderName = f[1],
                    Id = int.Parse(f[2]),
                    Level = f[3] == "" ? (byte?)null : byte.Parse(f[3]),
                    TimeCreated = zeit,
                    Properties = f[5] == "" ? new List<EventProperty>() : f[5].Split('|').Select(p => new EventProperty(p)).ToList()
                });
            }
        }

        /// <summary>Das nächste Ereignis, null am Ende.</summary>
        public EventRecord ReadEvent() { return rest.Count > 0 ? rest.Dequeue() : null; }

        public void Dispose() { }
    }
}

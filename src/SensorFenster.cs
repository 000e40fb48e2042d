/*
 * Shows live hardware sensor readings in a grid with four summary cards, and offers a system
 * overview text as a second view. A background thread opens the sensor reader, reads every sensor
 * once per second and posts each list to the UI thread. There, Anzeigen updates running
 * min/avg/max statistics, creates grid rows on first use, refreshes the cards and the hint text,
 * and appends a log line while logging is on. The reader object pc is shared between that thread
 * and the report button and is only touched under sperre. Closing the window sets ende, which
 * stops the loop, and the thread then closes the reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace PcDiagnose
{
    sealed class SensorFenster : Form
    {
        /// <summary>
        /// Native call used once, to pass the search box its hint text as a window message.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, string lp);

        // Zeigt das Gitter ohne Flackern beim Neuladen jede Sekunde.
        sealed class GlattesGitter : DataGridView { public GlattesGitter() { DoubleBuffered = true; } }

        // Sensoren sehen praktisch immer gleich aus. Wer fragt, will aber wissen,
        // ob der Lüfter beim Anfahren kurz auf 9000 war. Darum Min und Max mitschneiden.
        sealed class Statistik
        {
            /// <summary>
            /// Min starts at the largest double and Max at the smallest, so the first real value
            /// replaces both; e.g. a first reading of 45 gives Min = Max = 45.
            /// </summary>
            public double Min = double.MaxValue, Max = double.MinValue, Summe;
            /// <summary>
            /// Counts only non-NaN readings, so Summe / Anzahl is the average; an entry is created
            /// only together with its first value, so Anzahl is never zero when it is read.
            /// </summary>
            public long Anzahl;
        }

        /// <summary>
        /// Folder for logs and reports; it is created just before each file is written.
        /// </summary>
        readonly string ergebnisOrdner;
        /// <summary>
        /// Sensor reader, opened and closed on the reader thread and also used by the report; every
        /// access happens under sperre.
        /// </summary>
        Computer pc;
        readonly GlattesGitter gitter = new GlattesGitter();
        readonly RichTextBox uebersicht = Design.Textfeld();
        readonly Karte inhalt = new Karte();
        readonly Label kopf = new Label { Text = "Sensoren & System", AutoSize = true, UseMnemonic = false };
        readonly Karte sucheRahmen = new Karte { Padding = new Padding(12, 8, 10, 6) };
        readonly Label hinweis = new Label { AutoEllipsis = true };
        readonly Umschalter umschalter = new Umschalter(new[] { "Sensoren live", "System-Übersicht" });
        readonly TextBox suche = new TextBox();
        readonly Button btnProtokoll = Design.Knopf("Protokoll starten", Design.Akzent);
        readonly Button btnReset = Design.Knopf("Min/Max zurücksetzen", Design.KarteHell);
        readonly Button btnBericht = Design.Knopf("Bericht speichern", Design.KarteHell);
        readonly WertKarte kCpu = new WertKarte("\uEC4A", "Prozessor");
        readonly WertKarte kGpu = new WertKarte("\uE7F4", "Grafikkarte");
        readonly WertKarte kRam = new WertKarte("\uE964", "Arbeitsspeicher");
        readonly WertKarte kPlatte = new WertKarte("\uEDA2", "Laufwerke");

        /// <summary>
        /// Stays empty until the background task has built the overview, so an early report has an
        /// empty system section.
        /// </summary>
        string systemText = "";
        /// <summary>
        /// Maps a sensor key to its grid row; a key enters only once its sensor has had a real
        /// value, and the count is the sensor number shown in the hint.
        /// </summary>
        readonly Dictionary<string, DataGridViewRow> zeilenNachSchluessel = new Dictionary<string, DataGridViewRow>();
        /// <summary>
        /// Maps a group name to its header row; header rows carry no Tag, which is how Filtern and
        /// ZeileAnlegen tell them apart from sensor rows.
        /// </summary>
        readonly Dictionary<string, DataGridViewRow> gruppenKopf = new Dictionary<string, DataGridViewRow>();
        readonly Dictionary<string, Statistik> statistik = new Dictionary<string, Statistik>();
        /// <summary>
        /// Latest reading list, used when logging starts and when the report is written.
        /// </summary>
        List<SensorZeile> letzte = new List<SensorZeile>();

        // Protokoll mitschreiben
        StreamWriter protokoll;
        string protokollDatei;
        /// <summary>
        /// Column order of the log, fixed when logging starts; sensors that appear later get no
        /// column.
        /// </summary>
        List<string> protokollSchluessel;

        /// <summary>
        /// Set on close; the reader thread waits on it between readings, so the wait ends at once
        /// instead of after the full second.
        /// </summary>
        readonly ManualResetEvent ende = new ManualResetEvent(false);
        /// <summary>
        /// Guards pc between the reader thread and the report on the UI thread.
        /// </summary>
        readonly object sperre = new object();

        public SensorFenster(string ergebnisOrdner)
        {
            this.ergebnisOrdner = ergebnisOrdner;
            Text = "PC-Diagnose  -  Sensoren & System";
            Design.Fenster(this);
            ClientSize = new Size(1180, 820);
            MinimumSize = new Size(940, 560);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;

            kopf.Font = Design.Schrift(18f, true);
            kopf.ForeColor = Design.Text;
            kopf.Location = new Point(20, 14);

            hinweis.Font = Design.Schrift(9.5f, false);
            hinweis.ForeColor = Design.TextLeise;
            hinweis.Text = "Sensoren werden gelesen ...";

            suche.BorderStyle = BorderStyle.None;
            suche.Dock = DockStyle.Fill;
            suche.BackColor = Design.Karte;
            suche.ForeColor = Design.Text;
            suche.Font = Design.Schrift(10.5f, false);
            // The message needs the native handle, so it is sent from HandleCreated rather than in
            // the constructor.
            suche.HandleCreated += delegate { SendMessage(suche.Handle, 0x1501, (IntPtr)1, "Sensor suchen, z. B. Lüfter oder Core"); };
            // Each keystroke refilters the rows that already exist; no rows are rebuilt.
            suche.TextChanged += delegate { Filtern(); };
            sucheRahmen.Controls.Add(suche);

            GitterEinrichten();
            uebersicht.Dock = DockStyle.Fill;
            uebersicht.Visible = false;
            inhalt.Controls.Add(gitter);
            inhalt.Controls.Add(uebersicht);

            umschalter.Gewechselt += delegate
            {
                // Index 0 is the live grid; search and min/max reset only apply to it, so they are
                // hidden together with it.
                bool liveAnsicht = umschalter.Gewaehlt == 0;
                gitter.Visible = sucheRahmen.Visible = btnReset.Visible = liveAnsicht;
                uebersicht.Visible = !liveAnsicht;
            };
            // One button toggles logging; protokoll being null means no log file is open.
            btnProtokoll.Click += delegate { if (protokoll == null) ProtokollStarten(); else ProtokollBeenden(); };
            // Dropping all statistics makes the next reading the first sample for every sensor.
            btnReset.Click += delegate { statistik.Clear(); };
            btnBericht.Click += delegate { BerichtSpeichern(); };

            Controls.AddRange(new Control[] { kopf, hinweis, kCpu, kGpu, kRam, kPlatte, umschalter,
                sucheRahmen, btnProtokoll, btnReset, btnBericht, inhalt });
            Anordnen();

            // The overview is built on a pool thread so the window opens without waiting; any
            // exception becomes the displayed text, and the result is posted back to the UI
            // thread.
            Task.Run(delegate
            {
                string text;
                try { text = SystemInfo.Erstellen(); }
                catch (Exception ex) { text = "Die Übersicht konnte nicht erstellt werden: " + ex.Message; }
                // Like Messen: Aufrufen drops the result while the window has no handle yet.
                while (!IsHandleCreated && !ende.WaitOne(100)) { }
                Aufrufen(delegate { systemText = text; Design.Anzeigen(uebersicht, text); });
            });

            // As a background thread it does not keep the process alive once the window is gone.
            Thread t = new Thread(Messen);
            t.IsBackground = true;
            t.Name = "Sensoren";
            t.Start();
        }

        void GitterEinrichten()
        {
            gitter.Dock = DockStyle.Fill;
            gitter.BackgroundColor = Design.Karte;
            gitter.BorderStyle = BorderStyle.None;
            gitter.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            gitter.GridColor = Design.Mischen(Design.Karte, Design.Rand, 0.6);
            gitter.EnableHeadersVisualStyles = false;
            gitter.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            gitter.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            gitter.ColumnHeadersHeight = 36;
            gitter.ColumnHeadersDefaultCellStyle.BackColor = Design.Karte;
            gitter.ColumnHeadersDefaultCellStyle.ForeColor = Design.TextLeise;
            gitter.ColumnHeadersDefaultCellStyle.SelectionBackColor = Design.Karte;
            gitter.ColumnHeadersDefaultCellStyle.Font = Design.Schrift(9f, true);
            gitter.DefaultCellStyle.BackColor = Design.Karte;
            gitter.DefaultCellStyle.ForeColor = Design.Text;
            gitter.DefaultCellStyle.SelectionBackColor = Design.KarteHell;
            gitter.DefaultCellStyle.SelectionForeColor = Design.Text;
            gitter.DefaultCellStyle.Font = Design.Schrift(10f, false);
            gitter.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
            gitter.RowHeadersVisible = false;
            gitter.AllowUserToAddRows = gitter.AllowUserToDeleteRows = gitter.AllowUserToResizeRows = false;
            gitter.AllowUserToOrderColumns = false;
            gitter.ReadOnly = true;
            gitter.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gitter.MultiSelect = false;
            gitter.RowTemplate.Height = 28;
            gitter.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            gitter.ScrollBars = ScrollBars.Vertical;

            string[] t = { "Sensor", "Art", "Aktuell", "Minimum", "Durchschnitt", "Maximum" };
            // Fill weights add up to 100, so each is a share of the grid width; the sensor name
            // column takes 34 of 100.
            float[] breit = { 34, 14, 13, 13, 13, 13 };
            for (int i = 0; i < t.Length; i++)
            {
                DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn
                {
                    HeaderText = t[i].ToUpper(),
                    FillWeight = breit[i],
                    SortMode = DataGridViewColumnSortMode.NotSortable
                };
                // Columns from index 2 on hold numbers and are right-aligned so digits line up;
                // column 1, the kind, is dimmed.
                if (i >= 2)
                {
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                if (i == 1) c.DefaultCellStyle.ForeColor = Design.TextLeise;
                gitter.Columns.Add(c);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (inhalt != null) Anordnen();
        }

        void Anordnen()
        {
            int breit = ClientSize.Width;
            hinweis.SetBounds(22, 52, breit - 44, 22);

            Control[] karten = { kCpu, kGpu, kRam, kPlatte };
            // Four cards share the width minus 40 pixels of outer margin and three 12 pixel gaps;
            // at 1180 wide each is (1180 - 76) / 4 = 276, placed at x = 20, 308, 596 and 884, the
            // last ending at 1160.
            int br = (breit - 40 - 36) / 4;
            for (int i = 0; i < karten.Length; i++) karten[i].SetBounds(20 + i * (br + 12), 84, br, 112);

            int zeile = 210;
            umschalter.SetBounds(20, zeile, 300, 38);
            sucheRahmen.SetBounds(332, zeile, 300, 38);
            // Buttons are placed from the right edge leftward with 10 pixel gaps; at 1180 wide the
            // report button starts at 1000, reset at 810 and logging at 640.
            btnBericht.SetBounds(breit - 20 - 160, zeile, 160, 38);
            btnReset.SetBounds(breit - 20 - 160 - 10 - 180, zeile, 180, 38);
            btnProtokoll.SetBounds(breit - 20 - 160 - 10 - 180 - 10 - 160, zeile, 160, 38);

            // The content fills the space below the toolbar row down to a 20 pixel bottom margin;
            // at 820 high that is 540 pixels starting at y = 260.
            inhalt.SetBounds(20, zeile + 50, breit - 40, ClientSize.Height - (zeile + 50) - 20);
        }

        /// <summary>
        /// Posts work to the UI thread without waiting. Calls made before the handle exists or
        /// after disposal are dropped. An exception from the window closing between check and call
        /// is swallowed, so the background threads carry on.
        /// </summary>
        void Aufrufen(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch (Exception) { } }

        void Messen()
        {
            try
            {
                // Opening and every read happen under sperre because the report uses the same
                // object from the UI thread.
                lock (sperre) pc = SensorLeser.Oeffnen();

                while (true)
                {
                    List<SensorZeile> daten;
                    lock (sperre) daten = SensorLeser.Lesen(pc);
                    // Aufrufen drops posts while there is no handle, so the first result waits
                    // here in 100 ms steps; closing during this wait ends it.
                    while (!IsHandleCreated && !ende.WaitOne(100)) { }
                    // daten is declared inside the loop, so each posted delegate keeps its own
                    // list even if the next read finishes first.
                    Aufrufen(delegate { Anzeigen(daten); });

                    // Returns true at once when ende is set, which ends the loop; otherwise the
                    // next read follows one second later.
                    if (ende.WaitOne(1000)) break;
                }
            }
            catch (Exception ex)
            {
                // Any failure ends reading for good and is shown in the hint; the finally block
                // still closes the reader.
                Aufrufen(delegate { hinweis.Text = "Die Sensoren konnten nicht gelesen werden: " + ex.Message; });
            }
            finally
            {
                lock (sperre) { if (pc != null) pc.Close(); pc = null; }
            }
        }

        // Temperaturen auf einen Blick: Grün "läuft", Gelb warm, Rot kritisch.
        static Color TempFarbe(double t, bool laufwerk)
        {
            // Zero, negative or missing values count as no reading and are grey. Drives use lower
            // limits: 55 is yellow for a drive but green for a processor, 62 is red for a drive,
            // and a processor turns yellow at 75 and red at 85.
            if (double.IsNaN(t) || t <= 0) return Design.TextLeise;
            if (t >= (laufwerk ? 60 : 85)) return Design.Rot;
            if (t >= (laufwerk ? 50 : 75)) return Design.Gelb;
            return Design.Gruen;
        }

        void Anzeigen(List<SensorZeile> zeilen)
        {
            // Stored first so logging and the report use the list that is now on screen.
            letzte = zeilen;
            bool neu = false;

            foreach (SensorZeile s in zeilen)
            {
                // Mitschnitt
                if (!double.IsNaN(s.Wert))
                {
                    // Only real values enter the statistics, so a NaN reading leaves min/avg/max
                    // unchanged; e.g. readings of 40, 50 and 60 give Summe 150, Anzahl 3 and an
                    // average of 50.
                    Statistik st;
                    if (!statistik.TryGetValue(s.Schluessel, out st)) statistik[s.Schluessel] = st = new Statistik();
                    st.Min = Math.Min(st.Min, s.Wert);
                    st.Max = Math.Max(st.Max, s.Wert);
                    st.Summe += s.Wert;
                    st.Anzahl++;
                }
                // Looked up after the update so the cells include this reading; null means the
                // sensor has had no real value since the last reset.
                Statistik st2; statistik.TryGetValue(s.Schluessel, out st2);

                DataGridViewRow row;
                if (!zeilenNachSchluessel.TryGetValue(s.Schluessel, out row))
                {
                    // A sensor gets no row until it reports a value, so sensors that never deliver
                    // stay out of the grid; once a row exists it is updated even with NaN.
                    if (double.IsNaN(s.Wert)) continue;
                    row = ZeileAnlegen(s);
                    neu = true;
                }

                Setzen(row.Cells[2], SensorLeser.Text(s.Wert, s.Einheit));
                Setzen(row.Cells[3], st2 == null ? "-" : SensorLeser.Text(st2.Min, s.Einheit));
                Setzen(row.Cells[4], st2 == null ? "-" : SensorLeser.Text(st2.Summe / st2.Anzahl, s.Einheit));
                Setzen(row.Cells[5], st2 == null ? "-" : SensorLeser.Text(st2.Max, s.Einheit));

                // Only temperatures are coloured: the current cell by the current value and the
                // maximum cell by the maximum, with drive limits for drive groups.
                if (s.Art == "Temperatur")
                {
                    bool lw = s.Gruppe.StartsWith("Laufwerk");
                    row.Cells[2].Style.ForeColor = TempFarbe(s.Wert, lw);
                    row.Cells[5].Style.ForeColor = st2 == null ? Design.TextLeise : TempFarbe(st2.Max, lw);
                }
            }

            // New rows are checked against the current search at once, otherwise they would show
            // despite an active filter.
            if (neu) Filtern();
            KartenAktualisieren(zeilen);

            // These two flags decide which extra hint is shown when processor temperature or
            // mainboard fans are not readable.
            bool cpuTempLesbar = zeilen.Any(z => z.Gruppe.StartsWith("Prozessor") && z.Art == "Temperatur" && z.Wert > 0);
            bool luefterLesbar = zeilen.Any(z => z.Gruppe.StartsWith("Mainboard") && z.Art == "Lüfter" && !double.IsNaN(z.Wert));
            string info = zeilenNachSchluessel.Count + " Sensoren, jede Sekunde neu gelesen.";
            // Checked on every reading. Missing administrator rights are reported first. With
            // rights but missing values, the hint depends on whether the driver's service key
            // exists.
            bool istAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!istAdmin) info += "  Ohne Administrator-Rechte fehlen viele Werte (Prozessor, Mainboard, Laufwerke).";
            else if (!cpuTempLesbar || !luefterLesbar)
                info += PawnIOInstalliert()
                    ? "  Manche Werte (" + (!cpuTempLesbar ? "Prozessor-Temperatur" : "Mainboard-Lüfter") + ") meldet dieser PC nicht."
                    : "  Prozessor-Temperatur, Mainboard-Spannungen und Lüfter fehlen: Treiber PawnIO fehlt. Setup erneut starten und \"Treiber PawnIO installieren\" anhaken.";
            if (protokoll != null) info += "   ● Protokoll läuft: " + Path.GetFileName(protokollDatei);
            hinweis.Text = info;
            // The hint turns yellow only when no processor temperature is read and the driver key
            // is missing.
            hinweis.ForeColor = (cpuTempLesbar || PawnIOInstalliert()) ? Design.TextLeise : Design.Gelb;

            // Logging runs after the grid update, and only while a log file is open.
            if (protokoll != null) ProtokollZeile(zeilen);
        }

        /// <summary>
        /// Writes a cell only when its text changed, so unchanged cells are not touched every
        /// second.
        /// </summary>
        static void Setzen(DataGridViewCell c, string text) { if (!Equals(c.Value, text)) c.Value = text; }

        DataGridViewRow ZeileAnlegen(SensorZeile z)
        {
            DataGridViewRow kopfZeile;
            int i;
            // A group seen for the first time gets a header row appended at the end, with no Tag
            // and its own style, and its first sensor goes right after it at the end.
            if (!gruppenKopf.TryGetValue(z.Gruppe, out kopfZeile))
            {
                i = gitter.Rows.Add(z.Gruppe, "", "", "", "", "");
                kopfZeile = gitter.Rows[i];
                kopfZeile.Tag = null;
                kopfZeile.Height = 38;
                kopfZeile.DefaultCellStyle.BackColor = Design.Flaeche;
                kopfZeile.DefaultCellStyle.SelectionBackColor = Design.Flaeche;
                kopfZeile.DefaultCellStyle.ForeColor = Design.Akzent;
                kopfZeile.DefaultCellStyle.SelectionForeColor = Design.Akzent;
                kopfZeile.DefaultCellStyle.Font = Design.Schrift(10.5f, true);
                gruppenKopf[z.Gruppe] = kopfZeile; i = gitter.Rows.Count;
            }
            else
            {
                // For a known group the sensor goes after the group's last row, found by walking
                // on from the header while Tag[0] holds this group; e.g. a header at 5 with
                // sensors at 6 and 7 inserts at 8, pushing later groups down.
                i = kopfZeile.Index + 1;
                while (i < gitter.Rows.Count && gitter.Rows[i].Tag != null &&
                    Equals(((object[])gitter.Rows[i].Tag)[0], z.Gruppe)) i++;
            }
            // The name is indented so sensors stand visibly under their header.
            gitter.Rows.Insert(i, "      " + z.Name, z.Art, "", "", "", "");
            DataGridViewRow row = gitter.Rows[i];
            // Tag holds the group, the key and the lowercase search text built from group, name
            // and kind; Filtern reads indexes 0 and 2.
            row.Tag = new object[] { z.Gruppe, z.Schluessel, (z.Gruppe + " " + z.Name + " " + z.Art).ToLowerInvariant() };
            zeilenNachSchluessel[z.Schluessel] = row;
            return row;
        }

        // Filtert Zeile für Zeile, ohne die Liste neu aufzubauen.
        void Filtern()
        {
            // Trimmed and lowercased to match the lowercase search text; an empty query shows
            // every row.
            string q = suche.Text.Trim().ToLowerInvariant();
            HashSet<string> sichtbareGruppen = new HashSet<string>();
            gitter.SuspendLayout();
            foreach (DataGridViewRow r in gitter.Rows)
            {
                object[] t = r.Tag as object[];
                if (t == null) continue;                               // Gruppenkopf
                // Matches anywhere in group, name or kind; e.g. "core" keeps every row whose name
                // contains "Core".
                bool treffer = q == "" || ((string)t[2]).Contains(q);
                if (r.Visible != treffer) r.Visible = treffer;
                if (treffer) sichtbareGruppen.Add((string)t[0]);
            }
            // A header stays visible only if at least one of its sensors is, so a search leaves no
            // empty groups.
            foreach (KeyValuePair<string, DataGridViewRow> h in gruppenKopf)
            {
                bool zeigen = sichtbareGruppen.Contains(h.Key);
                if (h.Value.Visible != zeigen) h.Value.Visible = zeigen;
            }
            gitter.ResumeLayout();
        }

        // Findet die erste Zahl zu einer Bedingung, damit die Übersicht weiß, wo was steht.
        static double Erster(List<SensorZeile> zeilen, Func<SensorZeile, bool> passt)
        {
            // Returns the first matching non-NaN value in list order, or NaN if there is none.
            foreach (SensorZeile z in zeilen) if (passt(z) && !double.IsNaN(z.Wert)) return z.Wert;
            return double.NaN;
        }

        static double Hoechster(List<SensorZeile> zeilen, Func<SensorZeile, bool> passt)
        {
            // Returns NaN when nothing matches, since Max on an empty list would throw.
            List<double> t = zeilen.Where(z => passt(z) && !double.IsNaN(z.Wert)).Select(z => z.Wert).ToList();
            return t.Count > 0 ? t.Max() : double.NaN;
        }

        /// <summary>
        /// Rounds to a whole number, e.g. 45.6 with "°C" gives "46 °C"; NaN gives "-".
        /// </summary>
        static string Ganz(double v, string einheit) { return double.IsNaN(v) ? "-" : v.ToString("0") + " " + einheit; }

        void KartenAktualisieren(List<SensorZeile> zeilen)
        {
            Func<SensorZeile, bool> cpu = z => z.Gruppe.StartsWith("Prozessor");
            // Prefers the package or Tctl sensor; if neither has a positive value, the hottest
            // positive processor temperature is used instead.
            double temp = Erster(zeilen, z => cpu(z) && z.Art == "Temperatur" &&
                (z.Name == "CPU Package" || z.Name.StartsWith("Core (Tctl")) && z.Wert > 0);
            if (double.IsNaN(temp)) temp = Hoechster(zeilen, z => cpu(z) && z.Art == "Temperatur" && z.Wert > 0);
            double last = Erster(zeilen, z => cpu(z) && z.Art == "Auslastung" && z.Name == "CPU Total");
            double watt = Erster(zeilen, z => cpu(z) && z.Art == "Leistung" && z.Name.StartsWith("Package") && z.Wert > 0);
            double takt = Erster(zeilen, z => cpu(z) && z.Art == "Takt" && z.Name == "Cores (Average)" && z.Wert > 0);
            // Without a temperature the card shows the load as its main value and says the
            // temperature is unreadable. The last argument is the load as a fraction, e.g. 37
            // percent gives 0.37, and NaN when unknown.
            kCpu.Setzen(!double.IsNaN(temp) ? Ganz(temp, "°C") : Ganz(last, "%"),
                (!double.IsNaN(temp) ? "Auslastung " + Ganz(last, "%") : "Temperatur nicht lesbar") +
                (double.IsNaN(watt) ? "" : "  ·  " + Ganz(watt, "W")) +
                (double.IsNaN(takt) ? "" : "  ·  " + Ganz(takt, "MHz")),
                !double.IsNaN(temp) ? TempFarbe(temp, false) : Design.Akzent,
                double.IsNaN(last) ? double.NaN : last / 100.0);

            // Takes the first graphics group with a readable temperature, else the first graphics
            // group at all; with none, the graphics card is not updated.
            string gpuGruppe = zeilen.Where(z => z.Gruppe.StartsWith("Grafik") && z.Art == "Temperatur" && !double.IsNaN(z.Wert))
                .Select(z => z.Gruppe).FirstOrDefault()
                ?? zeilen.Where(z => z.Gruppe.StartsWith("Grafik")).Select(z => z.Gruppe).FirstOrDefault();
            if (gpuGruppe != null)
            {
                Func<SensorZeile, bool> gpu = z => z.Gruppe == gpuGruppe;
                double gt = Erster(zeilen, z => gpu(z) && z.Art == "Temperatur" && z.Name == "GPU Core");
                double gh = Erster(zeilen, z => gpu(z) && z.Art == "Temperatur" && z.Name == "GPU Hot Spot");
                double gl = Erster(zeilen, z => gpu(z) && z.Art == "Auslastung" && z.Name == "GPU Core");
                double gw = Erster(zeilen, z => gpu(z) && z.Art == "Leistung");
                // The colour follows the hot spot when it is present, otherwise the core
                // temperature.
                kGpu.Setzen(!double.IsNaN(gt) ? Ganz(gt, "°C") : Ganz(gl, "%"),
                    "Auslastung " + Ganz(gl, "%") +
                    (double.IsNaN(gh) ? "" : "  ·  Hot Spot " + Ganz(gh, "°C")) +
                    (double.IsNaN(gw) ? "" : "  ·  " + Ganz(gw, "W")),
                    TempFarbe(double.IsNaN(gh) ? gt : gh, false),
                    double.IsNaN(gl) ? double.NaN : gl / 100.0);
            }

            // All three values come from the group ending in "Total Memory". The total is used
            // plus available, e.g. 12.3 and 3.7 give "12.3 von 16 GB belegt".
            double auslastung = Erster(zeilen, z => z.Gruppe.EndsWith("Total Memory") && z.Art == "Auslastung");
            double belegt = Erster(zeilen, z => z.Gruppe.EndsWith("Total Memory") && z.Name == "Memory Used");
            double frei = Erster(zeilen, z => z.Gruppe.EndsWith("Total Memory") && z.Name == "Memory Available");
            kRam.Setzen(Ganz(auslastung, "%"),
                double.IsNaN(belegt) ? "" : belegt.ToString("0.0") + " von " + (belegt + frei).ToString("0") + " GB belegt",
                auslastung >= 90 ? Design.Rot : auslastung >= 80 ? Design.Gelb : Design.Lila,
                double.IsNaN(auslastung) ? double.NaN : auslastung / 100.0);

            // Drives are counted as distinct drive groups. The main value is the hottest drive
            // temperature, else the drive count, else "-" when there are no drives at all.
            int festplatten = zeilen.Where(z => z.Gruppe.StartsWith("Laufwerk")).Select(z => z.Gruppe).Distinct().Count();
            double plattenTemp = Hoechster(zeilen, z => z.Gruppe.StartsWith("Laufwerk") && z.Art == "Temperatur" && z.Wert > 0);
            double plattenAkt = Hoechster(zeilen, z => z.Gruppe.StartsWith("Laufwerk") && z.Art == "Auslastung" && z.Name == "Total Activity");
            kPlatte.Setzen(!double.IsNaN(plattenTemp) ? Ganz(plattenTemp, "°C") : festplatten > 0 ? festplatten.ToString() : "-",
                festplatten == 0 ? "Werte nur mit Administrator-Rechten"
                    : festplatten + " Laufwerk" + (festplatten == 1 ? "" : "e") +
                      (double.IsNaN(plattenTemp) ? "" : ", wärmstes") +
                      (double.IsNaN(plattenAkt) ? "" : "  ·  aktiv " + Ganz(plattenAkt, "%")),
                TempFarbe(plattenTemp, true),
                double.IsNaN(plattenAkt) ? double.NaN : plattenAkt / 100.0);
        }

        /// <summary>
        /// Only checks that the driver's service key exists; any registry error counts as not
        /// installed. It can run twice per reading.
        /// </summary>
        static bool PawnIOInstalliert()
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO")) { return k != null; } }
            catch (Exception) { return false; }
        }

        // Setzt einen Spaltennamen in Anführungszeichen; enthaltene Anführungszeichen werden zu Apostrophen.
        static string Csv(string s) { return "\"" + s.Replace("\"", "'") + "\""; }

        void ProtokollStarten()
        {
            // Columns are the sensors of the latest reading that have a grid row, in reading
            // order; before the first reading there are none and logging does not start.
            List<SensorZeile> jetzt = letzte.Where(z => zeilenNachSchluessel.ContainsKey(z.Schluessel)).ToList();
            if (jetzt.Count == 0) { hinweis.Text = "Noch keine Werte da, bitte gleich nochmal versuchen."; return; }
            Directory.CreateDirectory(ergebnisOrdner);
            protokollDatei = Path.Combine(Ablage.Ordner(ergebnisOrdner), "Sensor-Protokoll_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv");
            // Creates or replaces the file as UTF-8 with a byte order mark; the timestamp in the
            // name keeps each run separate.
            protokoll = new StreamWriter(protokollDatei, false, new UTF8Encoding(true));
            protokollSchluessel = jetzt.Select(z => z.Schluessel).ToList();
            // The header is date, time, then one quoted column per sensor as "group - name
            // [unit]". A double space after a colon in the group is reduced to one, and the
            // bracket is left out when the unit is empty.
            protokoll.WriteLine("Datum,Uhrzeit," + string.Join(",", jetzt.Select(z =>
                Csv(z.Gruppe.Replace(":  ", ": ") + " - " + z.Name + (z.Einheit == "" ? "" : " [" + z.Einheit + "]")))));
            btnProtokoll.Text = "Protokoll beenden";
            Design.Faerben(btnProtokoll, Design.Rot);
        }

        void ProtokollZeile(List<SensorZeile> zeilen)
        {
            // Values are matched by key, so a sensor missing from this reading leaves an empty
            // field and the columns stay aligned with the header.
            Dictionary<string, double> aktuell = new Dictionary<string, double>();
            foreach (SensorZeile z in zeilen) aktuell[z.Schluessel] = z.Wert;
            DateTime jetzt = DateTime.Now;
            List<string> werte = new List<string> { jetzt.ToString("dd.MM.yyyy"), jetzt.ToString("HH:mm:ss") };
            foreach (string s in protokollSchluessel)
            {
                double v;
                werte.Add(aktuell.TryGetValue(s, out v) ? SensorLeser.Zahl(v) : "");
            }
            protokoll.WriteLine(string.Join(",", werte));
            // Flushed after every line so the file holds all readings so far while it is still
            // open.
            protokoll.Flush();
        }

        void ProtokollBeenden()
        {
            // Disposing closes the file; null marks logging as off for the button and for
            // Anzeigen.
            protokoll.Dispose();
            protokoll = null;
            btnProtokoll.Text = "Protokoll starten";
            Design.Faerben(btnProtokoll, Design.Akzent);
            MessageBox.Show(this, "Das Protokoll wurde gespeichert:\n\n" + protokollDatei + "\n\nEs lässt sich mit Excel öffnen.", "PC-Diagnose");
        }

        void BerichtSpeichern()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PC-Diagnose - Bericht vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine();
            // systemText is empty until the overview task has finished.
            sb.AppendLine(systemText);

            sb.AppendLine("SENSOREN (aktuell / minimum / durchschnitt / maximum)");
            string letzteGruppe = null;
            // Sensors without a grid row are skipped. A group heading is written whenever the
            // group differs from the previous sensor's. Values come from the grid cells, so they
            // match the screen.
            foreach (SensorZeile z in letzte)
            {
                DataGridViewRow row;
                if (!zeilenNachSchluessel.TryGetValue(z.Schluessel, out row)) continue;
                if (z.Gruppe != letzteGruppe) { letzteGruppe = z.Gruppe; sb.AppendLine(); sb.AppendLine("== " + letzteGruppe); }
                sb.AppendLine(string.Format("  {0,-34} {1,-13} {2,12} {3,12} {4,12} {5,12}",
                    z.Name, z.Art, row.Cells[2].Value, row.Cells[3].Value, row.Cells[4].Value, row.Cells[5].Value));
            }

            // Aus dem Hardware-Baum, für Fachleute; gesperrt, solange der Leser arbeitet.
            string bericht = "";
            // The reader thread uses pc too, so this waits until a running read finishes. With the
            // reader closed, the section stays empty.
            lock (sperre) { try { if (pc != null) bericht = pc.GetReport(); } catch (Exception ex) { bericht = "Technischer Bericht nicht möglich: " + ex.Message; } }
            sb.AppendLine();
            sb.AppendLine("TECHNISCHER BERICHT (für Fachleute)");
            sb.AppendLine(bericht);

            Directory.CreateDirectory(ergebnisOrdner);
            string datei = Path.Combine(Ablage.Ordner(ergebnisOrdner), "Sensor-Bericht_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".txt");
            // Line endings are first made all LF and then all CRLF, so mixed endings end up as
            // CRLF without doubling.
            File.WriteAllText(datei, sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"), Encoding.UTF8);
            System.Diagnostics.Process.Start("notepad.exe", "\"" + datei + "\"");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Wakes the reader thread so it leaves its loop and closes the reader itself; an open
            // log is closed here so the file is released.
            ende.Set();
            if (protokoll != null) { protokoll.Dispose(); protokoll = null; }
            base.OnFormClosed(e);
        }
    }
}

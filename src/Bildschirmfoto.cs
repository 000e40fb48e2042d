/*
 * Opens the main window or the sensor window off-screen and pumps its messages for seven seconds
 * so it can load and draw. It then saves two PNG captures: one rendered by Windows through
 * PrintWindow, and one drawn by the form itself, so the two can be compared. For "system", the
 * top-level Umschalter controls are clicked once beforehand so the captures show them opened.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PcDiagnose {
    /// <summary>
    /// Interner Test: baut die Fenster im Hintergrund auf und speichert Bildschirmfotos.
    /// </summary>
    static class Bildschirmfoto {
        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);

        public static void Erstellen(string welches, string datei) {
            var datenOrdner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PC-Diagnose-Test");
            // Any value other than "haupt" opens the sensor window, reading from a
            // PC-Diagnose-Test folder under the temp path.
            Form f = welches == "haupt" ? (Form)new HauptFenster() : new SensorFenster(datenOrdner);
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(-4000, -4000); // außerhalb des sichtbaren Bereichs
            f.ShowInTaskbar = false;
            f.Show();

            // Komponenten-Karten aufklappen (nur System-Fenster)
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool aufgeklappt = false;
            while (sw.ElapsedMilliseconds < 7000) {
                // Without DoEvents this blocking loop would stop paint and timer messages, and the
                // capture would show an unfinished window.
                Application.DoEvents();
                Thread.Sleep(30);
                if (welches == "system" && !aufgeklappt && sw.ElapsedMilliseconds > 500) {
                    foreach (Control c in f.Controls) {
                        var u = c as Umschalter;
                        if (u != null) {
                            // OnMouseClick is protected, hence reflection; the click lands 10
                            // pixels from the right edge and top. The flag is set only after all
                            // controls are checked, so every top-level Umschalter gets exactly one
                            // click.
                            u.GetType().GetMethod("OnMouseClick",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                .Invoke(u, new object[] { new MouseEventArgs(MouseButtons.Left, 1, u.Width - 10, 10, 0) });
                            aufgeklappt = true;
                        }
                    }
                }
            }

            using (Bitmap b = new Bitmap(f.Width, f.Height)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    IntPtr hdc = g.GetHdc();
                    PrintWindow(f.Handle, hdc, 2); // PW_RENDERFULLCONTENT
                    g.ReleaseHdc(hdc);
                }
                b.Save(datei, ImageFormat.Png);
            }
            // zusätzlich eine Vorschau der von .NET selbst gezeichneten Flächen (Text/Form-Steuerelemente) zum Gegenprüfen
            using (Bitmap b = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
                // ChangeExtension swaps only the last extension, so "shot.png" becomes
                // "shot.zeichnung.png".
                b.Save(System.IO.Path.ChangeExtension(datei, ".zeichnung.png"), ImageFormat.Png);
            }
            f.Close();
        }
    }
}

/*
 * The look of all windows: a dark colour set, fonts, flat buttons, the coloured report text box
 * and the drawn controls that HauptFenster and SensorFenster are built from. Karte is a plain card
 * panel, StatusZeile shows its text, Kachel is a clickable action tile, Umschalter a segmented
 * switch and WertKarte a card with one big value and a bar. Symbols use the Segoe MDL2 Assets
 * font; where it is missing the glyphs stay blank.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcDiagnose
{
    /// <summary>
    /// Design holds the shared colours and factory helpers. Each call to Schrift creates a new Font
    /// object, and Fenster and Knopf assign such fonts to controls without disposing them.
    /// </summary>
    static class Design
    {
        /// <summary>
        /// Flaeche is the darkest colour. Fenster uses it as the window background, and disabled
        /// Kachel tiles fade towards it.
        /// </summary>
        public static readonly Color Flaeche = Color.FromArgb(24, 26, 32);
        public static readonly Color Karte = Color.FromArgb(34, 37, 45);
        public static readonly Color KarteHell = Color.FromArgb(50, 54, 65);
        public static readonly Color Rand = Color.FromArgb(70, 75, 88);
        public static readonly Color Text = Color.FromArgb(235, 237, 242);
        public static readonly Color TextLeise = Color.FromArgb(150, 156, 170);
        /// <summary>
        /// Akzent also colours [HINWEIS] report lines and the selected Umschalter segment. Gruen,
        /// Gelb and Rot below mark [OK], [ACHTUNG] and [PROBLEM] lines in Anzeigen.
        /// </summary>
        public static readonly Color Akzent = Color.FromArgb(64, 140, 255);
        public static readonly Color Lila = Color.FromArgb(155, 110, 245);
        public static readonly Color Tuerkis = Color.FromArgb(40, 190, 200);
        public static readonly Color Orange = Color.FromArgb(245, 145, 60);
        public static readonly Color Gruen = Color.FromArgb(70, 195, 110);
        public static readonly Color Gelb = Color.FromArgb(240, 200, 60);
        public static readonly Color Rot = Color.FromArgb(235, 80, 80);

        public static Font Schrift(float groesse, bool fett = false)
        {
            // If Segoe UI is not installed, the Font constructor substitutes a default family
            // instead of throwing.
            return new Font("Segoe UI", groesse, fett ? FontStyle.Bold : FontStyle.Regular);
        }

        public static void Fenster(Form f)
        {
            f.BackColor = Flaeche;
            f.ForeColor = Text;
            // Child controls that set no font of their own inherit this 10 pt font from the form.
            f.Font = Schrift(10f);
        }

        public static Button Knopf(string text, Color farbe)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Text, Font = Schrift(10f, true), Cursor = Cursors.Hand };
            // With a zero border width, only the fill colour shows.
            b.FlatAppearance.BorderSize = 0;
            // Faerben is a separate method so that a button's colour can be changed later while
            // its hover and press shades stay in step with it.
            Faerben(b, farbe);
            return b;
        }

        public static void Faerben(Button b, Color farbe)
        {
            b.BackColor = farbe;
            // Hover lightens 12 % towards white and press darkens 15 % towards black. For Akzent
            // (64,140,255), hover gives (87,154,255), because 64+191·0.12 rounds to 87.
            b.FlatAppearance.MouseOverBackColor = Mischen(farbe, Color.White, 0.12);
            b.FlatAppearance.MouseDownBackColor = Mischen(farbe, Color.Black, 0.15);
        }

        /// <summary>anteil 0 gives a, 1 gives b.</summary>
        public static Color Mischen(Color a, Color b, double anteil)
        {
            // Each channel is interpolated linearly and rounded, and alpha is not carried, so the
            // result is opaque. For example, Karte (34,37,45) towards Rand (70,75,88) at 0.6 gives
            // (56,60,71), the bar background of WertKarte. An anteil outside 0..1 can push a
            // channel out of 0..255, and FromArgb then throws.
            Func<int, int, int> m = (x, y) => (int)Math.Round(x + (y - x) * anteil);
            return Color.FromArgb(m(a.R, b.R), m(a.G, b.G), m(a.B, b.B));
        }

        /// <summary>Read-only, fixed-width font, because the reports align their columns.</summary>
        public static RichTextBox Textfeld()
        {
            // With word wrap off, long lines stay on one row, and with URL detection off,
            // link-like text is not restyled.
            return new RichTextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Karte, ForeColor = Text,
                Font = new Font(FontFamily.GenericMonospace, 10f), WordWrap = false, DetectUrls = false
            };
        }

        /// <summary>Shows the text and colours each line by its marker; headings are bold.</summary>
        public static void Anzeigen(RichTextBox feld, string text)
        {
            // Layout is suspended so that the many Select and formatting calls below don't each
            // trigger a layout pass.
            feld.SuspendLayout();
            // The RichTextBox stores each line end as a single '\n'. Normalising first keeps the
            // offsets counted below equal to the positions in feld.Text; otherwise each \r\n line
            // would shift them by one.
            text = text.Replace("\r\n", "\n");
            feld.Text = text;
            // Not disposed: the text box keeps using the font for the bold lines.
            Font fett = new Font(feld.Font, FontStyle.Bold);
            // anfang is the character offset in feld.Text where the current line begins.
            int anfang = 0;
            foreach (string zeile in text.Split('\n'))
            {
                // The trimmed copy is used only for the tests. The selection uses the untrimmed
                // length, so any leading spaces are coloured too.
                string z = zeile.Trim();
                // The checks run in order and the first matching marker wins. Lines without a
                // marker keep the plain Text colour.
                Color farbe = z.StartsWith("[OK]") ? Gruen : z.StartsWith("[ACHTUNG]") ? Gelb
                    : z.StartsWith("[PROBLEM]") ? Rot : z.StartsWith("[HINWEIS]") ? Akzent : Text;
                // A line counts as a heading if it starts with "===" or contains letters that are
                // all upper case. So "[OK] RAM" is both green and bold, while "123" has no letters
                // and is not a heading.
                bool kopf = z.StartsWith("===") || (z.Length > 0 && z == z.ToUpperInvariant() && z.ToLowerInvariant() != z);
                // Plain lines are skipped because they already show in ForeColor. Empty lines are
                // skipped because there is nothing to select.
                if (zeile.Length > 0 && (farbe != Text || kopf))
                {
                    feld.Select(anfang, zeile.Length);
                    feld.SelectionColor = farbe;
                    if (kopf) feld.SelectionFont = fett;
                }
                // The +1 counts the '\n' that Split removed. The last line has none, but no line
                // follows it.
                anfang += zeile.Length + 1;
            }
            // This moves the caret back to the start of the text after the last coloured line.
            feld.SelectionStart = 0;
            feld.ResumeLayout();
        }
    }

    /// <summary>Eine Karte: ein Feld mit etwas hellerem Grund.</summary>
    class Karte : Panel
    {
        public Karte()
        {
            // Cards use the Karte colour, which is a little lighter than the window background
            // Flaeche.
            BackColor = Design.Karte;
            Padding = new Padding(12);
            // Double buffering reduces flicker while child controls on the card repaint.
            DoubleBuffered = true;
        }
    }

    /// <summary>Die Statuszeile unter den Kacheln.</summary>
    sealed class StatusZeile : Label
    {
        public StatusZeile()
        {
            BackColor = Design.Karte;
            ForeColor = Design.Text;
            Font = Design.Schrift(10f);
            TextAlign = ContentAlignment.MiddleLeft;
            // AutoEllipsis cuts long status text with "…" instead of wrapping it, and the side
            // padding keeps the text away from the edges.
            AutoEllipsis = true;
            Padding = new Padding(12, 0, 12, 0);
        }
    }

    /// <summary>Eine Kachel für eine Aktion: Symbol, Titel, Untertitel in ihrer Farbe.</summary>
    sealed class Kachel : Control
    {
        /// <summary>
        /// The tile's colour is fixed for its lifetime, but its three texts can be changed through
        /// the properties below.
        /// </summary>
        readonly Color farbe;
        string symbol, titel, untertitel;
        bool hervorgehoben;

        public Kachel(string symbol, string titel, string untertitel, Color farbe)
        {
            this.symbol = symbol; this.titel = titel; this.untertitel = untertitel; this.farbe = farbe;
            // With these styles, the control paints everything itself in OnPaint into an
            // off-screen buffer. ResizeRedraw repaints the whole tile on resize, because the
            // layout depends on Width and Height.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Each setter invalidates the tile so the next paint shows the new value. It does not
        /// check whether the value actually changed.
        /// </summary>
        public string Symbol { get { return symbol; } set { symbol = value; Invalidate(); } }
        public string Titel { get { return titel; } set { titel = value; Invalidate(); } }
        public string Untertitel { get { return untertitel; } set { untertitel = value; Invalidate(); } }
        public bool Hervorgehoben { get { return hervorgehoben; } set { hervorgehoben = value; Invalidate(); } }

        /// <summary>
        /// The tile repaints when Enabled changes, because OnPaint fades every colour while the
        /// tile is disabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Disabled tiles fade towards the window colour.
            Func<Color, Color> f = c => Enabled ? c : Design.Mischen(c, Design.Flaeche, 0.6);
            Graphics g = e.Graphics;
            // A highlighted tile tints its background 30 % towards its own colour.
            g.Clear(f(hervorgehoben ? Design.Mischen(Design.Karte, farbe, 0.3) : Design.Karte));
            using (var balken = new SolidBrush(f(farbe))) g.FillRectangle(balken, 0, 0, Width, 4);
            // The symbol string is drawn as a glyph from the Segoe MDL2 Assets font.
            using (Font sf = new Font("Segoe MDL2 Assets", 20f)) TextRenderer.DrawText(g, symbol, sf, new Point(14, 16), f(farbe));
            using (Font tf = Design.Schrift(11f, true))
                TextRenderer.DrawText(g, titel, tf, new Rectangle(14, 54, Width - 24, 24), f(Design.Text), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (Font uf = Design.Schrift(9f))
                TextRenderer.DrawText(g, untertitel, uf, new Rectangle(14, 80, Width - 24, Height - 84), f(Design.TextLeise), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>Umschalter zwischen einigen Ansichten, eine davon gewählt.</summary>
    sealed class Umschalter : Control
    {
        /// <summary>
        /// optionen must not be empty, because OnPaint divides Width by its length and an empty
        /// array throws DivideByZeroException.
        /// </summary>
        readonly string[] optionen;

        public Umschalter(string[] optionen)
        {
            this.optionen = optionen;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Gewaehlt starts at 0, so the first option is selected before any click. Only a mouse
        /// click changes it.
        /// </summary>
        public int Gewaehlt { get; private set; }

        public event EventHandler Gewechselt;

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The segment under the mouse.
            int i = Math.Max(0, Math.Min(optionen.Length - 1, e.X * optionen.Length / Math.Max(1, Width)));
            // Clicking the segment that is already selected raises no event.
            if (i == Gewaehlt) return;
            Gewaehlt = i;
            Invalidate();
            // The event is raised after Gewaehlt is updated, so handlers read the new index.
            if (Gewechselt != null) Gewechselt(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Design.Karte);
            // This is integer division, so leftover pixels stay plain card colour on the right.
            // For example, 301 pixels over three options gives 100-pixel segments and one spare
            // pixel.
            int breite = Width / optionen.Length;
            using (Font schrift = Design.Schrift(10f, true))
            using (var akzent = new SolidBrush(Design.Akzent))
                for (int i = 0; i < optionen.Length; i++)
                {
                    var r = new Rectangle(i * breite, 0, breite, Height);
                    // The selected segment is filled with Akzent, inset by 3 px on every side.
                    if (i == Gewaehlt) e.Graphics.FillRectangle(akzent, Rectangle.Inflate(r, -3, -3));
                    TextRenderer.DrawText(e.Graphics, optionen[i], schrift, r, i == Gewaehlt ? Design.Text : Design.TextLeise,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
        }
    }

    /// <summary>Eine Karte mit einem großen Wert, einer Zeile darunter und einem Balken.</summary>
    sealed class WertKarte : Control
    {
        readonly string symbol, titel;
        /// <summary>
        /// Until the first Setzen call, the card shows "-" in TextLeise with no subline, and anteil
        /// is NaN, so no bar is drawn.
        /// </summary>
        string wert = "-", unterzeile = "";
        Color farbe = Design.TextLeise;
        double anteil = double.NaN;

        public WertKarte(string symbol, string titel)
        {
            this.symbol = symbol; this.titel = titel;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>anteil 0..1 is drawn as a bar; NaN draws none.</summary>
        public void Setzen(string wert, string unterzeile, Color farbe, double anteil)
        {
            // All four values are replaced together and then one repaint is requested.
            this.wert = wert; this.unterzeile = unterzeile; this.farbe = farbe; this.anteil = anteil;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Design.Karte);
            // The symbol uses the same colour as the value, so it changes with each Setzen call.
            using (Font sf = new Font("Segoe MDL2 Assets", 12f)) TextRenderer.DrawText(g, symbol, sf, new Point(14, 12), farbe);
            using (Font tf = Design.Schrift(9.5f, true)) TextRenderer.DrawText(g, titel, tf, new Point(40, 12), Design.TextLeise);
            using (Font wf = Design.Schrift(20f, true)) TextRenderer.DrawText(g, wert, wf, new Point(12, 36), farbe);
            using (Font uf = Design.Schrift(9f))
                TextRenderer.DrawText(g, unterzeile, uf, new Rectangle(14, 74, Width - 24, 18), Design.TextLeise, TextFormatFlags.EndEllipsis);
            if (double.IsNaN(anteil)) return;
            // The bar spans the card minus 14 px on each side. With Width 200 that is 172 px, and
            // anteil 0.5 fills 86 px. Values are clamped, so 1.3 fills the whole bar and -0.2
            // fills none.
            int breite = Width - 28;
            using (var grund = new SolidBrush(Design.Mischen(Design.Karte, Design.Rand, 0.6))) g.FillRectangle(grund, 14, Height - 12, breite, 4);
            using (var balken = new SolidBrush(farbe)) g.FillRectangle(balken, 14, Height - 12, (int)(breite * Math.Max(0, Math.Min(1, anteil))), 4);
        }
    }
}

/*
 * Draws the custom header and side-panel controls: round header buttons, a keyboard-driven
 * drop-down menu, the account card and a cross-fade overlay. Each control paints itself in OnPaint
 * from a few fields, and the menu and the card also answer size questions (WunschBreite, Hoehe,
 * HoeheFuer, KnopfOrt) so the owner can lay them out before painting. Blende keeps two bitmaps:
 * the old view it is given and a capture of what lies beneath it, taken the first time Anteil
 * rises above zero. Menue closes before running an entry's action and raises Geschlossen whenever
 * an open menu closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BrataDex
{
    /// <summary>Runder Knopf der Kopfleiste mit seinem Zeichen; der Tipp steht im Tooltip.</summary>
    internal class KopfKnopf : Flaeche
    {
        /// <summary>
        /// Picks which symbol OnPaint draws; a value without a case in the switch leaves the disc
        /// empty.
        /// </summary>
        public KopfZeichen Zeichen; // was der Knopf zeigt
        /// <summary>
        /// Keeps the warm gold look even without hover, the same as when the pointer is over the
        /// button.
        /// </summary>
        public bool Gewaehlt;       // die Seite des Knopfs ist offen - bleibt in Gold
        public string Tipp = "";    // Text des Tooltips, unübersetzt

        public KopfKnopf() { Cursor = Cursors.Hand; Tastatur(true); }

        /// <summary>
        /// Paints a filled disc with a ring, then the symbol, then the focus ring, and puts the
        /// caller's SmoothingMode back at the end.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less than the smaller side, so the ring's stroke stays inside the control;
            // r is then centred on both axes.
            float d = Math.Min(Width, Height) - 1f;
            RectangleF r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            bool warm = Enabled && (Hover || Gewaehlt);
            bool rot = Zeichen == KopfZeichen.Schliessen && Hover && Enabled;   // Schliessen warnt in Rot
            // Pressing wins over hover or selection: a pressed enabled button gets the darkest
            // fill whatever else applies.
            Color grund = Down && Enabled ? Color.FromArgb(235, 12, 10, 7) : (warm ? Color.FromArgb(235, 50, 38, 22) : Color.FromArgb(205, 22, 18, 12));
            Color ring = rot ? Theme.Rot : (warm ? Theme.Gold : Theme.Bronze);
            using (Brush b = new SolidBrush(grund)) g.FillEllipse(b, r);
            using (Pen p = new Pen(Color.FromArgb(warm ? 235 : 150, ring), Math.Max(1f, Theme.S(1)))) g.DrawEllipse(p, r);

            // Das Zeichen mittig, etwas tiefer beim Drücken
            Color farbe = !Enabled ? Theme.Matt : (rot ? Color.FromArgb(255, 214, 200) : (warm ? Theme.Gold : Color.FromArgb(214, 176, 100)));
            // k is a fifth of the diameter and sets the size of every symbol; when pressed the
            // centre moves down by at least one pixel.
            float cx = r.X + d / 2f, cy = r.Y + d / 2f + (Down ? Math.Max(1, Theme.S(1)) : 0), k = d * 0.2f;
            using (Pen p = new Pen(farbe, Math.Max(1.5f, Theme.S(1.8))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Brush b = new SolidBrush(farbe))
            {
                switch (Zeichen)
                {
                    case KopfZeichen.Zahnrad:
                        // The gear takes half the diameter as a square centred on (cx, cy).
                        int z = (int)(d * 0.5f);
                        Theme.Zahnrad(g, new Rectangle((int)(cx - z / 2f), (int)(cy - z / 2f), z, z), farbe);
                        break;
                    case KopfZeichen.Minimieren:
                        // A single bar a little below the centre, 2k wide.
                        g.DrawLine(p, cx - k, cy + k * 0.25f, cx + k, cy + k * 0.25f);
                        break;
                    case KopfZeichen.Schliessen:
                        // Two diagonals of the square ±0.85k around the centre form the cross.
                        g.DrawLine(p, cx - k * 0.85f, cy - k * 0.85f, cx + k * 0.85f, cy + k * 0.85f);
                        g.DrawLine(p, cx - k * 0.85f, cy + k * 0.85f, cx + k * 0.85f, cy - k * 0.85f);
                        break;
                    case KopfZeichen.Chat:
                        // Sprechblase mit Zipfel und drei Punkten
                        RectangleF blase = new RectangleF(cx - k * 1.15f, cy - k * 0.85f, k * 2.3f, k * 1.5f);
                        // The bubble is 2.3k wide and 1.5k high, with corners of radius 0.5k.
                        using (GraphicsPath pfad = Theme.Rund(blase, k * 0.5f)) g.FillPath(b, pfad);
                        // The tail starts one pixel inside the bubble's bottom edge so no seam
                        // shows between them.
                        g.FillPolygon(b, new[] { new PointF(cx - k * 0.55f, blase.Bottom - 1f), new PointF(cx - k * 0.75f, blase.Bottom + k * 0.5f), new PointF(cx - k * 0.1f, blase.Bottom - 1f) });
                        float pr = Math.Max(1f, k * 0.16f);
                        // The three dots are painted in the disc's background colour, so they look
                        // cut out of the bubble; they sit 0.55k apart.
                        using (Brush punkt = new SolidBrush(grund))
                            for (int i = -1; i <= 1; i++)
                                g.FillEllipse(punkt, cx + i * k * 0.55f - pr, blase.Y + blase.Height / 2f - pr, pr * 2f, pr * 2f);
                        break;
                }
            }
            // Der Fokusring folgt dem Kreis
            if (FokusSichtbar)
                using (Pen p = new Pen(Color.FromArgb(230, Theme.Gold), Math.Max(1.5f, Theme.S(1.5))))
                    g.DrawEllipse(p, RectangleF.Inflate(r, -Theme.S(3), -Theme.S(3)));
            g.SmoothingMode = sm;
        }
    }

    /// <summary>
    /// Aufklappmenü unter der Kontokarte: Einträge mit Maus und Tastatur (Pfeile, Pos1, Ende,
    /// Eingabe, Leertaste) wählbar; ein Trenner setzt eine feine Linie vor den Eintrag.
    /// </summary>
    internal class Menue : Flaeche
    {
        /// <summary>
        /// One menu line; Tun runs after the menu has closed, and Farbe is swapped for gold only
        /// while the line is highlighted and Farbe is still LabelHell.
        /// </summary>
        internal class Eintrag
        {
            public string Text = "";
            public Action Tun;
            public bool Trenner;               // eine feine Linie davor
            public Color Farbe = Theme.LabelHell;
        }

        /// <summary>
        /// Read on every paint and every hit test, so entries can be changed at any time; the next
        /// repaint shows them.
        /// </summary>
        public readonly List<Eintrag> Eintraege = new List<Eintrag>();
        public event EventHandler Geschlossen;
        bool offen;
        /// <summary>
        /// Index of the highlighted entry; -1 means none, the field is never checked against the
        /// list length.
        /// </summary>
        int gewaehlt = -1;

        public Menue() { Visible = false; Cursor = Cursors.Hand; Tastatur(true); }

        public bool Offen { get { return offen; } }

        /// <summary>Der hervorgehobene Eintrag, -1 für keinen.</summary>
        public int Gewaehlt
        {
            get { return gewaehlt; }
            // Only a real change repaints, so repeated mouse moves over the same entry cost
            // nothing.
            set { if (gewaehlt != value) { gewaehlt = value; Invalidate(); } }
        }

        static Font Schrift { get { return Theme.Text(13.5f); } }
        static int Zeile { get { return Theme.S(34); } }
        static int Rand { get { return Theme.S(6); } }
        static int TrennerHoch { get { return Theme.S(9); } }

        /// <summary>Höhe in Pixeln, die alle Einträge brauchen.</summary>
        public int Hoehe
        {
            get
            {
                int h = Rand * 2;
                // Each entry adds one row, plus the gap of its separator. Counting the raw
                // constants 6, 34 and 9, two entries of which the second has a separator give 12 +
                // 34 + 43 = 89.
                foreach (Eintrag e in Eintraege) h += Zeile + (e.Trenner ? TrennerHoch : 0);
                return h;
            }
        }

        /// <summary>
        /// Walks down from the top margin: every earlier entry adds its separator gap and its row,
        /// entry i adds only its own separator gap. With the raw constants and a separator on entry
        /// 1, Ort(1).Y is 6 + 34 + 9 = 49.
        /// </summary>
        Rectangle Ort(int i)
        {
            int y = Rand;
            for (int j = 0; j <= i; j++) y += (Eintraege[j].Trenner ? TrennerHoch : 0) + (j < i ? Zeile : 0);
            return new Rectangle(Theme.S(4), y, Width - Theme.S(8), Zeile);
        }

        int Bei(Point p)
        {
            // Linear search through the entry rectangles; a point in a margin or separator gap
            // yields -1.
            for (int i = 0; i < Eintraege.Count; i++) if (Ort(i).Contains(p)) return i;
            return -1;
        }

        /// <summary>Zeigt das Menü; über die Tastatur geöffnet bekommt es den Fokus und den ersten Eintrag.</summary>
        public void Oeffnen(bool tastatur)
        {
            offen = true;
            // Opened by mouse nothing is highlighted; opened by keyboard the first entry is, so
            // Enter works at once.
            gewaehlt = tastatur && Eintraege.Count > 0 ? 0 : -1;
            Visible = true;
            BringToFront();
            Invalidate();
            // Focus is what makes the arrow keys reach OnKeyDown, and losing it later closes the
            // menu through OnLostFocus.
            if (tastatur && CanFocus) Focus();
        }

        public void Schliessen()
        {
            // The guard keeps Geschlossen from being raised twice, for example when a click closes
            // the menu and focus is lost right after.
            if (!offen) return;
            offen = false;
            gewaehlt = -1;
            Visible = false;
            if (Geschlossen != null) Geschlossen(this, EventArgs.Empty);
        }

        // Erst zu, dann tun: der Eintrag darf die Spalte neu legen.
        void Waehle(int i)
        {
            // -1 from a click in a gap or from Enter with nothing highlighted does nothing and
            // leaves the menu open.
            if (i < 0 || i >= Eintraege.Count) return;
            // The action is read before Schliessen so that it runs even if a Geschlossen handler
            // changes the list.
            Action tun = Eintraege[i].Tun;
            Schliessen();
            if (tun != null) tun();
        }

        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Gewaehlt = Bei(e.Location); }

        /// <summary>
        /// While the menu has focus the keyboard highlight survives the pointer leaving.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (!Focused) Gewaehlt = -1; }

        protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); if (e.Button == MouseButtons.Left) Waehle(Bei(e.Location)); }

        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Schliessen(); }

        /// <summary>
        /// Without this the arrow keys would move focus to another control instead of reaching
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys k) { return k == Keys.Up || k == Keys.Down || base.IsInputKey(k); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int n = Eintraege.Count;
            if (n == 0) return;
            switch (e.KeyCode)
            {
                // Up from the first entry or from nothing wraps to the last; with three entries, 0
                // goes to 2 and -1 goes to 2.
                case Keys.Up: Gewaehlt = gewaehlt <= 0 ? n - 1 : gewaehlt - 1; break;
                // Down wraps too: with three entries 2 goes to 0, and -1 goes to 0.
                case Keys.Down: Gewaehlt = (gewaehlt + 1) % n; break;
                case Keys.Home: Gewaehlt = 0; break;
                case Keys.End: Gewaehlt = n - 1; break;
                // SuppressKeyPress stops the key from also producing a KeyPress after the menu has
                // closed.
                case Keys.Return: case Keys.Space: e.SuppressKeyPress = true; Waehle(gewaehlt); break;
                // Other keys go to the base class and are left unhandled.
                default: base.OnKeyDown(e); return;
            }
            e.Handled = true;
        }

        public override int WunschBreite(Graphics g)
        {
            int breit = 0;
            foreach (Eintrag e in Eintraege) breit = Math.Max(breit, (int)Math.Ceiling(Theme.Mass(g, e.Text, Schrift).Width));
            // Widest text plus the row inset (4 each side) and the text padding (16 each side),
            // matching the rectangles used in OnPaint.
            return breit + Theme.S(4) * 2 + Theme.S(16) * 2;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            SmoothingMode sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Theme.Rund(new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), Theme.S(8)))
            {
                // The gradient rectangle reaches one pixel beyond the top and bottom, so the end
                // colours are not repeated at the edges of the path.
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, -1, Width, Height + 2), Color.FromArgb(250, 34, 27, 19), Color.FromArgb(250, 18, 15, 11), LinearGradientMode.Vertical))
                    g.FillPath(b, p);
                using (Pen pen = new Pen(Theme.Bronze, 1f)) g.DrawPath(pen, p);
            }
            for (int i = 0; i < Eintraege.Count; i++)
            {
                Eintrag eintrag = Eintraege[i];
                Rectangle r = Ort(i);
                // The hairline sits in the middle of the separator gap above the row.
                if (eintrag.Trenner) Theme.Haarlinie(g, new Rectangle(r.X + Theme.S(8), r.Y - TrennerHoch / 2 - 1, r.Width - Theme.S(16), Math.Max(1, Theme.S(1))));
                if (i == gewaehlt)
                    using (GraphicsPath p = Theme.Rund(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), Theme.S(5)))
                    using (Brush b = new SolidBrush(Color.FromArgb(64, 48, 24))) g.FillPath(b, p);
                Theme.Schrift(g, eintrag.Text, Schrift, i == gewaehlt && eintrag.Farbe == Theme.LabelHell ? Theme.Gold : eintrag.Farbe,
                    Spiegel.R(this, new Rectangle(r.X + Theme.S(16), r.Y, r.Width - Theme.S(32), r.Height)), StringAlignment.Near, StringAlignment.Center, true, false, false);
                if (i == gewaehlt) MaleFokus(g, Rectangle.Inflate(r, -Theme.S(1), -Theme.S(1)));
            }
            g.SmoothingMode = sm;
        }
    }

    /// <summary>
    /// Karte des angemeldeten Kontos: Name, darunter E-Mail-Adresse und ihr Stand, unten der
    /// Kontoknopf (ein Kind der Karte, gelegt nach <see cref="KnopfOrt"/>). Maße in DIP.
    /// </summary>
    internal class Kontokarte : Flaeche
    {
        /// <summary>
        /// Raw sizes, passed through Theme.S when painting; Oben is also the side margin of the
        /// account button in KnopfOrt.
        /// </summary>
        const int Rand = 16, Oben = 12, NameHoch = 28, ZeileHoch = 20, Luft = 10, KnopfHoch = 34;

        public string Email { get; private set; }
        public string Stand { get; private set; }
        /// <summary>
        /// Stays at Theme.Warnung until the first call to Setze.
        /// </summary>
        Color standFarbe = Theme.Warnung;

        public Kontokarte() { Email = ""; Stand = ""; }

        static Font NameSchrift { get { return Theme.Text(16.5f, FontStyle.Bold); } }
        static Font ZeileSchrift { get { return Theme.Text(12.5f); } }

        /// <summary>Name und Adresse erscheinen wie sie sind; der Stand wird übersetzt.</summary>
        public void Setze(string name, string email, string stand, Color standFarbe)
        {
            // Nothing changes, so no repaint; null email or status count as empty text.
            if (Text == name && Email == (email ?? "") && Stand == (stand ?? "") && this.standFarbe == standFarbe) return;
            Email = email ?? ""; Stand = stand ?? ""; this.standFarbe = standFarbe;
            // When only email, status or colour changed, Invalidate is called so those still get
            // redrawn.
            if (Text != name) Text = name; else Invalidate();
        }

        /// <summary>Höhe der Karte in DIP.</summary>
        public static int HoeheFuer(bool mitEmail, bool mitStand)
        {
            // With both lines: 12 + 28 + 20 + 20 + 10 + 34 + 12 = 136; without them 96.
            return Oben + NameHoch + (mitEmail ? ZeileHoch : 0) + (mitStand ? ZeileHoch : 0) + Luft + KnopfHoch + Oben;
        }

        /// <summary>Ort des Kontoknopfs in der Karte, in DIP.</summary>
        public static Rectangle KnopfOrt(int breite, bool mitEmail, bool mitStand)
        {
            // The button sits Oben above the bottom edge and Oben in from each side; with both
            // lines and width 300 that is (12, 90, 276, 34).
            return new Rectangle(Oben, HoeheFuer(mitEmail, mitStand) - Oben - KnopfHoch, breite - Oben * 2, KnopfHoch);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Theme.Karte(g, ClientRectangle);
            // x is the text inset, b the text width left between both insets, y the running top of
            // the next line.
            int x = Theme.S(Rand), b = Width - x * 2, y = Theme.S(Oben);
            // Ein langer Name wird verkleinert, höchstens bis auf 70 %.
            float breit = Theme.Mass(g, Text ?? "", NameSchrift, 100000, true).Width + 1f;
            // Example: text width 200 and measured name 250 give 200 / 250 × 0.98 = 0.784; a much
            // longer name stops at 0.7.
            Font name = breit <= b ? NameSchrift : Theme.Gleich(NameSchrift, Math.Max(0.7f, b / breit * 0.98f));
            Theme.Schrift(g, Text, name, Theme.LabelHell, Spiegel.R(this, new Rectangle(x, y, b, Theme.S(NameHoch))),
                StringAlignment.Near, StringAlignment.Center, true, false, true);
            y += Theme.S(NameHoch);
            // An empty email line takes no space, so the status moves up into its place, as
            // HoeheFuer assumes.
            if (Email.Length > 0)
            {
                Theme.Schrift(g, Email, ZeileSchrift, Theme.LabelMatt, Spiegel.R(this, new Rectangle(x, y, b, Theme.S(ZeileHoch))),
                    StringAlignment.Near, StringAlignment.Center, true, false, true);
                y += Theme.S(ZeileHoch);
            }
            if (Stand.Length > 0)
            {
                int p = Theme.S(8);
                // The coloured dot is 8 high and centred vertically in the status row; the text
                // starts 14 to its right.
                Theme.Punkt(g, Spiegel.R(this, new Rectangle(x, y + (Theme.S(ZeileHoch) - p) / 2, p, p)), standFarbe);
                Theme.Schrift(g, Stand, ZeileSchrift, standFarbe, Spiegel.R(this, new Rectangle(x + Theme.S(14), y, b - Theme.S(14), Theme.S(ZeileHoch))),
                    StringAlignment.Near, StringAlignment.Center, false, false, false);
            }
        }
    }

    /// <summary>
    /// Überblendung: das Bild der alten Ansicht liegt über der neuen und wird mit
    /// <see cref="Anteil"/> (0 bis 1) durchsichtig. Beim ersten Schritt nimmt die Blende ein
    /// Bild dessen auf, was unter ihr liegt, und malt das alte darüber.
    /// </summary>
    internal class Blende : Flaeche
    {
        /// <summary>
        /// alt is the old view handed to Neu; neu is the capture of what lies under the overlay,
        /// taken once per fade.
        /// </summary>
        Bitmap alt, neu;
        float anteil;

        /// <summary>Nimmt das Bild der alten Ansicht; der Anteil beginnt bei 0.</summary>
        public void Neu(Bitmap bild)
        {
            // Releases the bitmaps of the previous fade and resets Anteil to 0 before taking the
            // new one.
            Leeren();
            alt = bild;
            Invalidate();
        }

        public float Anteil
        {
            get { return anteil; }
            set
            {
                // Values outside 0..1 are clamped, so the painted weight stays between 0 and 1.
                anteil = Math.Max(0f, Math.Min(1f, value));
                // The capture is taken only once, on the first value above 0, and only if an old
                // image exists and the overlay has a parent to capture from.
                if (neu == null && alt != null && Parent != null && anteil > 0f) Unterlage();
                Invalidate();
            }
        }

        /// <summary>Gibt die Bilder frei.</summary>
        public void Leeren()
        {
            if (alt != null) alt.Dispose();
            if (neu != null) neu.Dispose();
            alt = neu = null;
            anteil = 0f;
        }

        // Das Bild der neuen Ansicht: der Eltern-Bereich unter der Blende, ohne sie selbst.
        void Unterlage()
        {
            // The overlay is hidden while the parent is captured so the capture shows what lies
            // underneath; finally makes it visible again even if the capture throws.
            Control eltern = Parent;
            Visible = false;
            try
            {
                using (Bitmap ganz = Bild(eltern))
                {
                    // Math.Max keeps a zero-sized overlay from failing with an invalid bitmap
                    // size.
                    neu = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb);
                    // Drawing the full parent image at (-Left, -Top) keeps exactly the part under
                    // the overlay.
                    using (Graphics g = Graphics.FromImage(neu)) g.DrawImageUnscaled(ganz, -Left, -Top);
                }
            }
            finally { Visible = true; }
        }

        /// <summary>
        /// Ein Bild der Fläche mit ihren sichtbaren Kindern. Unter Windows malt DrawToBitmap die
        /// Kinder mit; Mono malt nur die Fläche selbst, dort kommen die Kinder einzeln dazu.
        /// </summary>
        internal static Bitmap Bild(Control c)
        {
            // The bitmap is at least 1 × 1, so a control without size still yields an image.
            Bitmap bild = new Bitmap(Math.Max(1, c.Width), Math.Max(1, c.Height), PixelFormat.Format32bppPArgb);
            c.DrawToBitmap(bild, new Rectangle(Point.Empty, c.Size));
            // Type.GetType("Mono.Runtime") is non-null only on Mono; there the children are
            // painted on by hand.
            if (Type.GetType("Mono.Runtime") != null)
                using (Graphics g = Graphics.FromImage(bild)) Kinder(c, g, Point.Empty);
            return bild;
        }

        // Die Kinder von hinten nach vorn, jedes mit seinen eigenen Kindern.
        static void Kinder(Control c, Graphics g, Point ort)
        {
            // WinForms keeps the front-most child at index 0, so counting down paints from back to
            // front and later children cover earlier ones.
            for (int i = c.Controls.Count - 1; i >= 0; i--)
            {
                Control k = c.Controls[i];
                if (!k.Visible || k.Width <= 0 || k.Height <= 0) continue;
                // Offsets add up through each level, so grandchildren land at their position in
                // the top control.
                Point o = new Point(ort.X + k.Left, ort.Y + k.Top);
                using (Bitmap b = new Bitmap(k.Width, k.Height, PixelFormat.Format32bppPArgb))
                {
                    k.DrawToBitmap(b, new Rectangle(Point.Empty, k.Size));
                    g.DrawImageUnscaled(b, o);
                }
                // The recursion runs after the child itself is drawn, so its own children appear
                // on top of it.
                Kinder(k, g, o);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Before Neu, or after Leeren, nothing is painted at all.
            if (alt == null) return;
            Rectangle r = new Rectangle(Point.Empty, alt.Size);
            // Until the capture exists only the old image is drawn over whatever the overlay
            // covers.
            if (neu != null) g.DrawImageUnscaled(neu, 0, 0);
            // Smoothstep 3a² − 2a³: 0 and 1 stay fixed, 0.5 stays 0.5, 0.25 gives 0.15625, so the
            // fade starts and ends slowly.
            float w = anteil * anteil * (3f - 2f * anteil);   // weich aus- und einblenden
            Theme.Male(g, alt, r, 1f - w, false);
        }

        protected override void Dispose(bool disposing)
        {
            // Bitmaps are released only on an explicit Dispose, not from the finalizer path.
            if (disposing) Leeren();
            base.Dispose(disposing);
        }
    }
}

/*
 * Provides the hand-painted WinForms controls of the interface: links, status lamps, a coloured
 * dot, the bottom status strip, text fields, a heading, a checkbox, a value picker and a progress
 * bar. Each class derives from Flaeche and overrides OnPaint, which starts with Theme.Quality and
 * then draws text, images and shapes through Theme helpers. Several classes also override
 * WunschBreite using the same measurements as their painting, so a layout can size them to their
 * content. Setters and Setze methods compare old and new values and call Invalidate only on a real
 * change, and Sprache.Rechtslaeufig switches some layouts to right-to-left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex
{
    // =============================================================
    //  Elemente
    // =============================================================
    // Ein Verweis
    internal class Verweis : Flaeche
    {
        /// <summary>
        /// These are plain fields without Invalidate, so a change only shows at the next repaint.
        /// Gewaehlt turns the text gold, Zurueck adds a back angle, and Rechts switches to the
        /// right-aligned layout with an arrow.
        /// </summary>
        public bool Gewaehlt, Zurueck, Rechts;
        public bool Zahnrad { get; set; }
        public string Symbol;
        public Font Schrift = Theme.Text(12, FontStyle.Bold);
        public Color Ruhig = Theme.LabelMatt;
        public Verweis() { Cursor = Cursors.Hand; Tastatur(true); }
        // Rechts: Text rechtsbuendig vor einem Pfeil am rechten Rand.
        private void MaleRechts(Graphics g)
        {
            Theme.Quality(g);
            Color farbe = Hover ? Theme.LabelHell : Ruhig;
            int rand = Theme.S(8), gap = Theme.S(7);
            // The maximum width of 100000 keeps the text on one line for measuring, and two scaled
            // pixels are added as slack.
            int breite = (int)Theme.Mass(g, Text ?? "", Schrift, 100000).Width + Theme.S(2);
            // The text is placed so it ends before the gap, the margin and the arrow. At scale 1
            // with Width 200 and a text 78 wide, breite is 80 and x = 200 - 80 - 7 - 8 - 2 = 103.
            int x = Width - breite - gap - rand - Theme.S(2);
            Theme.Schrift(g, Text, Schrift, farbe,
                new Rectangle(x, 0, breite + Theme.S(2), Height),
                StringAlignment.Near, StringAlignment.Center, true, false, false);
            // Draws a right-pointing chevron whose tip is rand/2 to the right of ax. At scale 1
            // the points are (190, mitte-4), (194, mitte) and (190, mitte+4).
            int ax = Width - rand - Theme.S(2);
            int mitte = Height / 2;
            using (var pen = new Pen(farbe, Math.Max(1.5f, Theme.S(2)))
                         { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(pen, new Point[]
                {
                    new Point(ax, mitte - rand / 2),
                    new Point(ax + rand / 2, mitte),
                    new Point(ax, mitte + rand / 2)
                });
            // The focus frame starts four scaled pixels left of the text, clamped at 0, and runs
            // to the right edge, so it covers both the text and the arrow.
            MaleFokus(g, new Rectangle(Math.Max(0, x - Theme.S(4)), 0, Width - Math.Max(0, x - Theme.S(4)), Height));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Rechts takes priority over Zahnrad, Zurueck and Symbol, and MaleRechts draws its own
            // focus frame.
            if (Rechts) { MaleRechts(e.Graphics); return; }
            MaleInhalt(e);
            // The focus frame is limited to the preferred width plus 4, so it hugs the content
            // instead of spanning a wider control.
            MaleFokus(e.Graphics, new Rectangle(0, 0, Math.Min(Width, WunschBreite(e.Graphics) + Theme.S(4)), Height));
        }
        private void MaleInhalt(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            int x = 0;
            // A selected link stays gold even under the mouse, because Gewaehlt is checked before
            // Hover.
            Color farbe = Gewaehlt ? Theme.Gold : (Hover ? Theme.LabelHell : Ruhig);
            // Einstellungen-Verweis: Zahnrad links vor dem Text.
            if (Zahnrad)
            {
                int d = Theme.S(16);
                Theme.Zahnrad(g, new Rectangle(0, (Height - d) / 2, d, d), farbe);
                // The text starts at 16 + 7 = 23 scaled pixels, the same S(23) that WunschBreite
                // adds for the gear.
                x = d + Theme.S(7);
            }
            else if (Zurueck)
            {
                Theme.Winkel(g, new PointF(Theme.S(5), Height / 2f), Theme.S(5), 3, farbe,
                    Math.Max(1.6f, Theme.S(2)));
                x = Theme.S(18);
                // For right-to-left text the back link gets a box only as wide as its measured
                // text plus 2, clamped to the remaining width. The text is centred in that box,
                // and the method returns before the left-aligned draw.
                if (Sprache.Rechtslaeufig)
                {
                    int textBreite = Math.Min(Width - x,
                        (int)Math.Ceiling(Theme.Mass(g, Text ?? "", Schrift, 100000).Width) + 2);
                    Theme.Schrift(g, Text, Schrift, farbe, new Rectangle(x, 0, textBreite, Height),
                        StringAlignment.Center, StringAlignment.Center, true, false, false);
                    return;
                }
            }
            else if (Symbol != null)
            {
                int d = Theme.S(14);
                Theme.Eingepasst(g, Symbol, new Rectangle(0, (Height - d) / 2, d, d), Hover ? 1f : 0.8f, false);
                // The text starts at 14 + 6 = 20, matching the S(20) in WunschBreite.
                x = d + Theme.S(6);
            }
            Theme.Schrift(g, Text, Schrift, farbe,
                new Rectangle(x, 0, Width - x, Height), StringAlignment.Near, StringAlignment.Center,
                true, false, false);
        }
        /// <summary>
        /// Mirrors the paint layout. With a text 60 wide at scale 1, the Rechts form gives 60 + 2 +
        /// 7 + 8 + 4 = 81, and a gear link gives 60 + 4 + 23 = 87.
        /// </summary>
        public override int WunschBreite(Graphics g)
        {
            if (Rechts)
            {
                SizeF m = Theme.Mass(g, Text ?? "", Schrift, 100000);
                return (int)m.Width + Theme.S(2) + Theme.S(7) + Theme.S(8) + Theme.S(4);
            }
            return (int)Theme.Mass(g, Text ?? "", Schrift, 100000).Width + Theme.S(4)
                + (Zahnrad ? Theme.S(23) : (Zurueck ? Theme.S(18) : (Symbol != null ? Theme.S(20) : 0)));
        }
    }

    // Leuchte + Beschriftung in einer Zeile
    internal class Leuchte : Flaeche
    {
        /// <summary>
        /// Assigning Zustand directly does not repaint; Setze does.
        /// </summary>
        public Lampe Zustand;
        public bool Knapp;
        string unterzeile = "";
        public string Unter
        {
            get { return unterzeile; }
            set { if (unterzeile != value) { unterzeile = value ?? ""; Invalidate(); } }
        }
        public void Setze(Lampe zustand, string text, string unter)
        {
            // Returns early when nothing changed, so repeated status updates cause no repaint. A
            // null subline counts as "".
            if (Zustand == zustand && Text == text && Unter == (unter ?? "")) return;
            Zustand = zustand; Text = text; unterzeile = unter ?? ""; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // The lamp is 13 scaled pixels in the compact form and 19 otherwise, centred
            // vertically at the left.
            int d = Theme.S(Knapp ? 13 : 19);
            // Any state other than An, Fehler or Warten shows the black ball.
            string kugel = Zustand == Lampe.An ? "kugel_gruen"
                : (Zustand == Lampe.Fehler ? "kugel_rot"
                    : (Zustand == Lampe.Warten ? "kugel_weiss" : "kugel_schwarz"));
            Theme.Eingepasst(g, kugel, new Rectangle(0, (Height - d) / 2, d, d), 1f, false);
            int x = d + Theme.S(Knapp ? 7 : 9);
            // Both strings share the same rectangle, with the main text aligned left and the
            // subline aligned right.
            if (Knapp)
            {
                // Knappe Form: Text neben der Lampe, Unterzeile am rechten Rand.
                Theme.Schrift(g, Text, Theme.Text(12, FontStyle.Bold), Theme.LabelHell,
                    new Rectangle(x, 0, Width - x, Height),
                    StringAlignment.Near, StringAlignment.Center, true, false, false);
                Theme.Schrift(g, unterzeile, Theme.Text(11, FontStyle.Regular), Theme.LabelMatt,
                    new Rectangle(x, 0, Width - x, Height),
                    StringAlignment.Far, StringAlignment.Center, true, false, false);
                return;
            }
            // Without a subline the title is centred vertically next to the lamp.
            if (unterzeile.Length == 0)
            {
                // Eine Zeile: mittig neben der Leuchte.
                Theme.Schrift(g, Text, Theme.Text(13, FontStyle.Bold), Theme.Pergament,
                    new Rectangle(x, 0, Width - x, Height),
                    StringAlignment.Near, StringAlignment.Center, true, false, false);
                return;
            }
            // The title box ends just below the middle and aligns to its bottom, while the subline
            // box starts just below the middle and aligns to its top. At Height 40 and scale 1 the
            // title fills y 0 to 21 and the subline fills y 22 to 40.
            Theme.Schrift(g, Text, Theme.Text(13, FontStyle.Bold), Theme.Pergament,
                new Rectangle(x, 0, Width - x, Height / 2 + Theme.S(1)),
                StringAlignment.Near, StringAlignment.Far, true, false, false);
            Theme.Schrift(g, unterzeile, Theme.Text(11.5f), Theme.Matt,
                new Rectangle(x, Height / 2 + Theme.S(2), Width - x, Height / 2 - Theme.S(2)),
                StringAlignment.Near, StringAlignment.Near, true, false, false);
        }
    }
    // Ein kleines buntes Licht
    internal class Licht : Flaeche
    {
        Color farbe = Theme.ZustandArbeit;
        /// <summary>
        /// Repaints only when the colour actually changes.
        /// </summary>
        public Color Farbe { get { return farbe; } set { if (farbe != value) { farbe = value; Invalidate(); } } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Theme.Quality(e.Graphics);
            // The dot fills the whole client area, so the control's size sets the dot's size.
            Theme.Punkt(e.Graphics, ClientRectangle, farbe);
        }
    }
    // Der Zustandsstreifen unten
    internal class Zustandszeile : Flaeche
    {
        public Color Farbe = Theme.ZustandArbeit;
        public string Zusatz = "";
        public Font Schrift = Theme.Text(13.5f, FontStyle.Bold);
        public void Setze(string text, string zusatz, Color farbe)
        {
            // Skips the repaint when text, suffix and colour are all unchanged, and turns a null
            // suffix into "".
            if (Text == text && Zusatz == (zusatz ?? "") && Farbe == farbe) return;
            Text = text; Zusatz = zusatz ?? ""; Farbe = farbe; Invalidate();
        }
        // Die Meldung im Klartext.
        public string Ganz
        {
            get
            {
                if (string.IsNullOrEmpty(Text)) return "";
                // Text goes through Sprache.T, while Zusatz is appended as given after two spaces.
                return Sprache.T(Text) + (Zusatz.Length > 0 ? "  " + Zusatz : "");
            }
        }
        // In dieser Breite malt der Streifen den Text.
        public int TextBreite { get { return Width - Theme.S(24); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // ohne Meldung bleibt der Streifen leer
            if (string.IsNullOrEmpty(Text)) return;
            int p = Theme.S(18);
            // Licht auf die Mitte der ersten Textzeile
            int zeile = (int)Math.Ceiling(Theme.Mass(g, "Ag", Schrift, 100000, true).Height);
            // Centres the 18-pixel dot on that first line, moved down by one pixel. With zeile 24
            // at scale 1 its top is (24 - 18) / 2 + 1 = 4.
            Theme.Punkt(g, new Rectangle(0, (zeile - p) / 2 + Theme.S(1), p, p), Farbe);
            // The message is aligned to the top so the dot stays beside its first line even when
            // the text runs over several lines.
            Theme.Schrift(g, Ganz, Schrift, Theme.LabelHell,
                new Rectangle(Theme.S(24), 0, TextBreite, Height),
                StringAlignment.Near, StringAlignment.Near, true, true, true);
        }
    }
    // Eine mehrzeilige kleine Schrift
    internal class Schriftfeld : Flaeche
    {
        public Font Schrift = Theme.Text(13f);
        public Color Farbe = Theme.Pergament;
        public StringAlignment Waagerecht, Senkrecht;
        public bool Umbruch = true;
        public const float EinpassenMin = 0.72f;   // kleiner wird die Schrift beim Einpassen nicht
        public bool Einpassen;
        public bool Fest;
        Font Passend(Graphics g)
        {
            // Shrinking applies only to single-line, non-empty text with Einpassen set; otherwise
            // the field uses the configured font.
            if (!Einpassen || Umbruch || string.IsNullOrEmpty(Text)) return Schrift;
            float breite = Theme.Mass(g, Text, Schrift, 100000).Width + 1;
            if (breite <= Width) return Schrift;
            // Scales the font by the ratio of the available width to the needed width, less 2
            // percent, but never below EinpassenMin. At width 150 with text 200 wide the factor is
            // 0.735; at width 100 it would be 0.49, so it is raised to 0.72 and the text can still
            // overflow.
            return Theme.Gleich(Schrift, Math.Max(EinpassenMin, (Width / breite) * 0.98f));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Font f = Passend(g);
            // Feste Zeile bei Rechtslauf: Text auf seine Breite begrenzt und im Feld ausgerichtet.
            if (Fest && !Umbruch && !string.IsNullOrEmpty(Text) && Sprache.Rechtslaeufig)
            {
                int breite = Math.Min(Width, (int)Math.Ceiling(Theme.Mass(g, Text, f, 100000).Width) + 2);
                // At Width 200 and breite 80, Far gives x = 120 and Center gives x = 60.
                int x = Waagerecht == StringAlignment.Near ? 0
                    : (Waagerecht == StringAlignment.Far ? Width - breite : (Width - breite) / 2);
                Theme.Schrift(g, Text, f, Farbe, new Rectangle(x, 0, breite, Height),
                    StringAlignment.Center, Senkrecht, true, false, false);
                return;
            }
            Theme.Schrift(g, Text, f, Farbe, ClientRectangle, Waagerecht, Senkrecht, true, Umbruch, false);
        }
        public override int WunschBreite(Graphics g)
        {
            // Wrapping or empty fields report 0, meaning they ask for no width of their own.
            if (Umbruch || string.IsNullOrEmpty(Text)) return 0;
            int voll = (int)Theme.Mass(g, Text, Schrift, 100000).Width + 1;
            if (!Einpassen) return voll;
            // A fitting field may shrink to EinpassenMin, so it asks only for that share of the
            // full width. With a full width of 200 it asks for 144.
            return (int)Math.Ceiling(voll * EinpassenMin);
        }
    }
    // Eine goldene Ueberschrift
    internal class Ueberschrift : Flaeche
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Draws the heading in the gold title font at size 18, on one line and centred
            // vertically.
            Theme.Schrift(g, Text, Theme.Titel(18f, true),
                Theme.Gold, new Rectangle(0, 0, Width, Height),
                StringAlignment.Near, StringAlignment.Center, true, false, false);
        }
    }
    // Haken: ein von Hand gemaltes Ankreuzfeld mit Beschriftung — Maus und Tastatur
    internal class Haken : Flaeche
    {
        bool an;
        public bool An
        {
            get { return an; }
            // Geaendert is raised after Invalidate and only on a real change, for both clicks and
            // assignments in code.
            set { if (an != value) { an = value; Invalidate(); if (Geaendert != null) Geaendert(this, EventArgs.Empty); } }
        }
        public event EventHandler Geaendert;
        public Haken() { Cursor = Cursors.Hand; Tastatur(true); }
        /// <summary>
        /// Toggles through the property so that the repaint and the Geaendert event happen.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); An = !An; }
        protected override void OnPaint(PaintEventArgs e)
        {
            MaleInhalt(e);
            MaleFokus(e.Graphics, new Rectangle(0, 0, Math.Min(Width, WunschBreite(e.Graphics) + Theme.S(4)), Height));
        }
        private void MaleInhalt(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            int groesse = Theme.S(18);
            // bei Rechtslauf steht das Kaestchen rechts
            bool kastenRechts = Sprache.Rechtslaeufig;
            Theme.Kasten(g, new Rectangle(kastenRechts ? Width - groesse : 0, (Height - groesse) / 2,
                groesse, groesse), an, Hover, Enabled);
            // In both directions the label is 28 scaled pixels narrower than the control, which
            // leaves room for the 18-pixel box plus a 10-pixel gap. A disabled control draws its
            // label in the muted colour.
            Theme.Schrift(g, Text, Theme.Text(13f), Enabled ? (Hover ? Theme.LabelHell : Theme.Pergament) : Theme.Matt,
                new Rectangle(kastenRechts ? 0 : Theme.S(28), 0, Width - Theme.S(28), Height),
                StringAlignment.Near, StringAlignment.Center, false, false, false);
        }
        public override int WunschBreite(Graphics g)
        {
            // Adds 30 to the label width: 28 for the box and gap, and 2 more. The focus frame adds
            // another 4.
            return (int)Theme.Mass(g, Text ?? "", Theme.Text(13f), 100000).Width + Theme.S(30);
        }
    }
    // Ein Wahlfeld: klicken oder Pfeiltasten schalten weiter
    internal class Wahl : Flaeche
    {
        /// <summary>
        /// Changing this list does not adjust index; Index, Setze and the list menu do that.
        /// </summary>
        public List<string> Werte = new List<string>();
        int index;
        // Anzeigetext eines Werts
        public Func<string, string> Anzeige;
        // Statt weiterzuschalten klappt eine Liste auf.
        public bool Aufklappen { get; set; }
        // Bezeichnung eines Werts in der Liste.
        public Func<string, string> ListenName { get; set; }
        // Als Pille gemalt.
        public bool Modern { get; set; }
        public int Index
        {
            get { return index; }
            set
            {
                // Clamps into the list range, and an empty list gives 0. With three values, 5
                // becomes 2 and -1 becomes 0. Geaendert fires only if the clamped index differs.
                int i = Werte.Count == 0 ? 0 : Math.Max(0, Math.Min(Werte.Count - 1, value));
                if (i != index) { index = i; Invalidate(); if (Geaendert != null) Geaendert(this, EventArgs.Empty); }
            }
        }
        /// <summary>
        /// Returns "" for an empty list instead of indexing into it.
        /// </summary>
        public string Wert { get { return Werte.Count == 0 ? "" : Werte[index]; } }
        public event EventHandler Geaendert;
        /// <summary>
        /// Selects a value without raising Geaendert. A value not in the list is ignored.
        /// </summary>
        public void Setze(string wert)
        {
            int i = Werte.IndexOf(wert);
            if (i >= 0) { index = i; Invalidate(); }
        }
        public Wahl() { Cursor = Cursors.Hand; Tastatur(true); }
        /// <summary>
        /// Declaring the arrow keys as input keys makes them reach OnKeyDown instead of moving the
        /// focus to the next control.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Werte.Count > 0 && !Aufklappen &&
                (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                int s = (e.KeyCode == Keys.Left || e.KeyCode == Keys.Up) ? -1 : 1;
                // Steps with wrap-around; the added count keeps the remainder non-negative. With
                // three values and index 0, Left gives ((0 - 1) % 3 + 3) % 3 = 2.
                Index = ((index + s) % Werte.Count + Werte.Count) % Werte.Count;
                e.Handled = true;
                return;
            }
            // In list mode Return, Space and the up and down keys open the list. SuppressKeyPress
            // stops a following KeyPress.
            if (Aufklappen && Werte.Count > 0 &&
                (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space || e.KeyCode == Keys.Down || e.KeyCode == Keys.Up))
            { e.Handled = true; e.SuppressKeyPress = true; ListeZeigen(); return; }
            // Return/Leertaste schalten nicht weiter
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; return; }
            base.OnKeyDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || Werte.Count == 0) return;
            if (Aufklappen) { ListeZeigen(); return; }
            // A click in the left half steps back and a click in the right half steps forward,
            // both with the same wrap-around as the keys.
            int s = e.X < Width / 2 ? -1 : 1;            // links zurück, rechts weiter
            Index = ((index + s) % Werte.Count + Werte.Count) % Werte.Count;
        }
        // Aufklapper: die Liste öffnet sich über dem Feld
        void ListeZeigen()
        {
            ContextMenuStrip liste = ListeBauen();
            // Disposal is posted with BeginInvoke so the menu is disposed only after its Closed
            // handling has finished.
            liste.Closed += delegate { BeginInvoke(new Action(liste.Dispose)); };
            // Anchored at the control's top-left corner and opened upwards, so the list sits above
            // the field.
            liste.Show(this, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
        }
        // Aufklapper: der Listenbau, der gewählte Eintrag in Gold
        public ContextMenuStrip ListeBauen()
        {
            ContextMenuStrip liste = new ContextMenuStrip
            {
                ShowImageMargin = false, ShowCheckMargin = false,
                BackColor = Theme.Nacht, ForeColor = Theme.Pergament, Font = Theme.Text(13f),
                Renderer = new ToolStripProfessionalRenderer(new ListenFarben())
            };
            for (int i = 0; i < Werte.Count; i++)
            {
                // Copies the loop variable so that each click handler captures its own index
                // rather than the shared counter.
                int nr = i;
                // ListenName labels the menu entries and Anzeige labels the painted field, so the
                // two can differ. Without ListenName the raw value is shown.
                ToolStripMenuItem eintrag = new ToolStripMenuItem(ListenName != null ? ListenName(Werte[i]) : Werte[i])
                {
                    ForeColor = i == index ? Theme.Gold : Theme.Pergament,
                    Font = i == index ? Theme.Text(13f, FontStyle.Bold) : Theme.Text(13f)
                };
                // Goes through Index, so choosing an entry raises Geaendert when the selection
                // changes.
                eintrag.Click += delegate { Index = nr; };
                liste.Items.Add(eintrag);
            }
            return liste;
        }
        // Farben des Aufklapper-Menues
        private class ListenFarben : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Theme.Nacht; } }
            public override Color MenuBorder { get { return Theme.Bronze; } }
            public override Color MenuItemBorder { get { return Theme.Bronze; } }
            public override Color MenuItemSelected { get { return Color.FromArgb(64, 48, 24); } }
            public override Color MenuItemSelectedGradientBegin { get { return Color.FromArgb(64, 48, 24); } }
            public override Color MenuItemSelectedGradientEnd { get { return Color.FromArgb(64, 48, 24); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The pill form draws its own focus frame and returns.
            if (Modern) { MalePille(e.Graphics); return; }
            MaleInhalt(e);
            MaleFokus(e.Graphics, Fokusfeld);
        }
        Rectangle Fokusfeld { get { return Rectangle.Inflate(ClientRectangle, -Theme.S(2), -Theme.S(2)); } }
        Font PillenSchrift { get { return Theme.Text(13f, FontStyle.Bold); } }
        int Globus { get { return Theme.S(16); } }
        void MalePille(Graphics g)
        {
            Theme.Quality(g);
            Rectangle rand = ClientRectangle;
            // Hover or a pressed button highlights the border, and the pressed state and Enabled
            // are passed on separately.
            Theme.RandFlaeche(g, rand, Hover || Down, Down, Enabled);
            // Der Globus links des Werts — Hover → Gold.
            int durch = Globus;
            int gx = Theme.S(12);
            int cy = rand.Height / 2;
            Theme.Globus(g, new Rectangle(gx, cy - durch / 2, durch, durch),
                Hover ? Theme.Gold : Color.FromArgb(214, 176, 100));
            string text = Anzeige != null ? Anzeige(Wert) : Wert;
            // The text starts at 12 + 16 + 8 = 36 scaled pixels. Its width leaves 24 pixels at the
            // right for the chevron.
            int tx = gx + durch + Theme.S(8);
            Theme.Schrift(g, text, PillenSchrift, Hover ? Theme.LabelHell : Color.FromArgb(236, 222, 190),
                new Rectangle(tx, 0, rand.Width - tx - Theme.S(24), rand.Height),
                StringAlignment.Near, StringAlignment.Center, true, false, false);
            // der Aufklapp-Winkel rechts
            {
                // Points the chevron upwards, with its tip at the middle point, since the list
                // opens above the field.
                float ax = rand.Width - Theme.S(15);
                float ar = Theme.S(4);
                using (var pen = new Pen(Hover ? Theme.Gold : Theme.Bronze, Math.Max(1.5f, Theme.S(1.6)))
                             { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new PointF[]
                    {
                        new PointF(ax - ar, cy + ar * 0.5f), new PointF(ax, cy - ar * 0.5f), new PointF(ax + ar, cy + ar * 0.5f)
                    });
            }
            MaleFokus(g, Rectangle.Inflate(rand, -Theme.S(2), -Theme.S(2)));
        }
        // Breite der Pille: der längste Wert bestimmt sie.
        public override int WunschBreite(Graphics g)
        {
            // The classic form reports 0 and so asks for no width of its own.
            if (!Modern) return 0;
            int breitester = 0;
            foreach (string w in Werte)
                breitester = Math.Max(breitester, (int)Theme.Mass(g,
                    Anzeige != null ? Anzeige(w) : w, PillenSchrift, 100000).Width);
            // Uses the same sums as MalePille with the widest of all values, so the pill keeps one
            // width whatever is selected. At scale 1 this is 64 plus the widest text.
            return Theme.S(12) + Globus + Theme.S(8) + breitester + Theme.S(24) + Theme.S(4);
        }
        void MaleInhalt(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Stretches the "banner" image to the control size as its background.
            Theme.Male(g, Theme.Neun("banner", Width, Height, 22, 14, 22, 14, 0.8f), ClientRectangle, 1f, false);
            // The arrow symbols are 16 scaled pixels shorter than the control and centred
            // vertically.
            int v = Height - Theme.S(16);
            if (Aufklappen)
            {
                // In list mode a filled triangle pointing up marks the right side instead of the
                // two stepping arrows.
                float ax = Width - Theme.S(22);
                float cy = Height / 2f;
                float ar = Theme.S(4);
                using (Brush pinsel = new SolidBrush(Hover ? Theme.Gold : Theme.Bronze))
                    g.FillPolygon(pinsel, new PointF[]
                    {
                        new PointF(ax - ar, cy + ar * 0.6f), new PointF(ax + ar, cy + ar * 0.6f), new PointF(ax, cy - ar * 0.8f)
                    });
            }
            else
            {
                Theme.Eingepasst(g, "sym_links", new Rectangle(Theme.S(10), (Height - v) / 2, v, v), Hover ? 1f : 0.8f, false);
                Theme.Eingepasst(g, "sym_rechts", new Rectangle(Width - v - Theme.S(10), (Height - v) / 2, v, v), Hover ? 1f : 0.8f, false);
            }
            // The value is centred over the whole control, independent of the arrows.
            Theme.Schrift(g, Anzeige != null ? Anzeige(Wert) : Wert, Theme.Text(13f, FontStyle.Bold),
                Theme.Pergament, ClientRectangle,
                StringAlignment.Center, StringAlignment.Center, true, false, false);
        }
    }
    // Der Fortschrittsbalken
    internal class Balken : Flaeche
    {
        // Fluss der modernen Schiene, solange der Wert zwischen 0 und 1 liegt
        Fluss fluss;
        bool modern;
        /// <summary>Malt den Balken als moderne Fortschrittsschiene.</summary>
        public bool Modern
        {
            get { return modern; }
            set
            {
                modern = value;
                // Fluss is created only once, when Modern is first switched on, and is kept if
                // Modern is switched off later. Its condition reports activity only while the
                // value lies strictly between 0 and 0.999.
                if (value && fluss == null)
                    fluss = new Fluss(this, delegate { return wert > 0 && wert < 0.999; });
            }
        }
        double wert;
        Color farbe = Theme.ZustandArbeit;
        // Füllfarbe des Balkens
        public Color Farbe { get { return farbe; } set { if (farbe != value) { farbe = value; Invalidate(); } } }
        public double Wert
        {
            get { return wert; }
            set
            {
                // Clamps to the range 0 to 1. Changes of 0.001 or less are ignored, so 0.5 to
                // 0.5005 causes neither a repaint nor an Anstossen call.
                double v = Math.Max(0, Math.Min(1, value));
                if (Math.Abs(v - wert) > 0.001)
                {
                    wert = v; Invalidate();
                    if (fluss != null) fluss.Anstossen();
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // Passes the Fluss phase, or -1 when there is no Fluss.
            if (modern) { Theme.Schiene(g, ClientRectangle, wert, farbe, fluss != null ? fluss.Phase : -1); return; }
            Theme.Male(g, Theme.Neun("balken_rahmen", Width, Height, 32, 0, 32, 0, 1f), ClientRectangle, 1f, false);
            // The filled width is truncated. At Width 300 and a value of 0.42 it is 126 pixels.
            int fuell = (int)(Width * wert);
            if (fuell > 0)
            {
                // The fill image is drawn at full size and clipped to the filled width, so the
                // image is cut off rather than squeezed. ResetClip restores the full area
                // afterwards.
                g.SetClip(new Rectangle(0, 0, fuell, Height));
                Theme.Male(g, Theme.Neun("balken_fuell", Width, Height, 32, 0, 32, 0, 1f), ClientRectangle, 1f, false);
                g.ResetClip();
            }
        }
    }
}

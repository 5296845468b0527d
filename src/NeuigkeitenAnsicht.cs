/*
 * Shows news entries as a scrollable column of cards on the scrolling base control. Each card has
 * a kind badge, a date and a title, plus either a two-row preview or, when expanded, the full text
 * with colored sections and bullet lines. One layout routine serves both measuring and painting:
 * measuring stores each card's rectangle in content coordinates along with the total height, and
 * painting, hit testing, expanding and keyboard navigation all read those stored values. A cached
 * height of -1 or a changed width triggers a new measuring pass. An empty list paints a centered
 * placeholder instead of cards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BrataDex {
    internal class NeuigkeitenAnsicht : Rollflaeche {
        public bool Karte, Gross;
        /// <summary>
        /// Setting null stores an empty string, and a repaint is requested only when the text
        /// actually changes.
        /// </summary>
        public string LeerHinweis {
            get { return leerHinweis; }
            set { if (leerHinweis != (value ?? "")) { leerHinweis = value ?? ""; Invalidate(); } }
        }
        public int Anzahl { get { return eintraege.Count; } }
        /// <summary>
        /// Indexes straight into the current list, so i must lie between 0 and Anzahl - 1.
        /// </summary>
        public string TitelVon(int i) { return eintraege[i].Titel; }
        /// <summary>
        /// Current entries; Setze replaces the whole list and never leaves it null.
        /// </summary>
        List<Neuigkeit> eintraege = new List<Neuigkeit>();
        public string LeerText = "";
        string leerHinweis = "";
        /// <summary>
        /// Total content height from the last measuring pass; -1 marks it stale so the next paint
        /// or arrow key remeasures.
        /// </summary>
        int hoehe = -1;
        /// <summary>
        /// Width at which hoehe and orte were measured; a different current width forces a new
        /// measuring pass.
        /// </summary>
        int gemessenBei;
        /// <summary>
        /// Indices of expanded cards, not the entries themselves, which is why Setze clears them
        /// when a differently keyed list arrives.
        /// </summary>
        readonly HashSet<int> offen = new HashSet<int>();
        /// <summary>
        /// Card rectangles in content coordinates, with y counted from the top of the list before
        /// scrolling; only measuring passes rebuild them.
        /// </summary>
        readonly List<Rectangle> orte = new List<Rectangle>();
        /// <summary>
        /// warmKarte is the card under the mouse and marke the card chosen by keyboard; -1 means
        /// none.
        /// </summary>
        int warmKarte = -1, marke = -1;
        /// <summary>
        /// Key of the list last shown, built in Setze from each entry's date and title.
        /// </summary>
        string gezeigt;

        public static readonly string[] SortenWorte = { "Update", "Event", "Maintenance", "News" };

        public NeuigkeitenAnsicht() { Tastatur(true); }

        Rectangle Innen {
            get {
                // In card mode the content is inset from the frame on every side; otherwise it
                // fills the control.
                int randSeite = Karte ? Theme.S(22) : 0, randOben = Karte ? Theme.S(14) : 0;
                return new Rectangle(randSeite, randOben, Width - randSeite * 2, Height - randOben * 2);
            }
        }
        /// <summary>
        /// Card width leaves room for the scrollbar strip plus a small gap on the right.
        /// </summary>
        int Breite { get { return Innen.Width - Schiene - Theme.S(10); } }
        /// <summary>
        /// Clamped so the stale marker -1 reads as zero content height.
        /// </summary>
        protected override int Gesamt { get { return Math.Max(0, hoehe); } }
        protected override int Sichtbar { get { return Math.Max(1, Innen.Height); } }
        protected override int Schritt { get { return Theme.S(40); } }
        protected override Rectangle SchienenFeld {
            get {
                Rectangle k = Innen;
                // The bar sits at the right edge, pulled in slightly in card mode, and spans only
                // the inset content height.
                return new Rectangle(Width - Schiene - (Karte ? Theme.S(6) : 0), k.Y, Schiene, k.Height);
            }
        }

        /// <summary>
        /// The scroll position always returns to the top and the height is marked stale. Expanded
        /// cards and the keyboard mark survive when the new list has the same dates and titles in
        /// the same order, so refreshing identical news does not collapse what the reader opened.
        /// </summary>
        public void Setze(List<Neuigkeit> neu) {
            eintraege = neu ?? new List<Neuigkeit>();
            hoehe = -1;
            Oben = 0;
            string kennung = string.Join("\n", eintraege.Select(n => n.Datum + "|" + n.Titel).ToArray());
            if (kennung != gezeigt) {
                gezeigt = kennung;
                offen.Clear();
                marke = -1;
                // With ErsteOffen set, a newly keyed list opens with its first card expanded.
                if (ErsteOffen && eintraege.Count > 0) offen.Add(0);
            }
            warmKarte = -1;
            Invalidate();
        }

        bool Neu { get { return true; } }
        Font TitelFont { get { return Theme.Serif(Gross ? 19.0f : 16.5f, FontStyle.Bold); } }
        Font TextFont { get { return Theme.Text(Gross ? 14.5f : Neu ? 13.5f : 14.0f, FontStyle.Regular); } }
        Font DatumFont { get { return Theme.Text(Gross ? 12.5f : 12.5f, Neu ? FontStyle.Bold : FontStyle.Regular); } }
        Font AbschnittFont { get { return Theme.Text(Gross ? 13.5f : 12.5f, FontStyle.Bold); } }
        int Einzug { get { return Theme.S(Gross ? 30 : 26); } }

        /// <summary>
        /// Rounded up so wrapped text never gets a row shorter than it needs.
        /// </summary>
        int Hoch(Graphics g, string text, Font f, int breite) { return (int)Math.Ceiling(Theme.Mass(g, text, f, breite, true).Height); }

        /// <summary>
        /// Lays out an expanded card's body from y and returns the y just below it: optional lead
        /// text, then for each section a gap, an optional uppercase heading with a colored bar, and
        /// bullet lines indented by Einzug. With malen false it only measures; with malen true each
        /// block is drawn only if it overlaps the control vertically.
        /// </summary>
        int Inhalt(Graphics g, Neuigkeit n, int x0, int y, int breite, bool malen) {
            if (n.Text.Length > 0) {
                int t = Hoch(g, n.Text, TextFont, breite) + Theme.S(Neu ? 4 : 3);
                if (malen && y + t > 0 && y < Height) Theme.Schrift(g, n.Text, TextFont, Theme.NewsText, new Rectangle(x0, y, breite, t), StringAlignment.Near, StringAlignment.Near, false, true, true);
                y += t;
            }
            foreach (Abschnitt a in n.Abschnitte) {
                y += Theme.S(6);
                if (a.Name.Length > 0) {
                    // Headings get a minimum height so the colored bar stays visible beside a
                    // single short line.
                    int h = Math.Max(Theme.S(20), Hoch(g, a.Name, AbschnittFont, breite - Theme.S(14)));
                    if (malen && y + h > 0 && y < Height) {
                        using (var paint = new SolidBrush(a.Farbe)) g.FillRectangle(paint, x0, y + Theme.S(3), Theme.S(4), h - Theme.S(6));
                        Theme.Schrift(g, a.Name.ToUpperInvariant(), AbschnittFont, a.Farbe, new Rectangle(x0 + Theme.S(12), y, breite - Theme.S(12), h), StringAlignment.Near, StringAlignment.Center, true, true, true);
                    }
                    y += h + Theme.S(2);
                }
                foreach (string line in a.Zeilen) {
                    int h = Hoch(g, line, TextFont, breite - Einzug) + Theme.S(3);
                    if (malen && y + h > 0 && y < Height) {
                        // The bullet dot sits at a fixed offset from the line's top, near the
                        // middle of the first text row rather than of the whole wrapped block.
                        int p = Theme.S(5), py = y + Theme.S(Gross ? 10 : 9);
                        using (var paint = new SolidBrush(a.Farbe)) g.FillEllipse(paint, x0 + Theme.S(12), py - p / 2, p, p);
                        Theme.Schrift(g, line, TextFont, Theme.NewsText, new Rectangle(x0 + Einzug, y, breite - Einzug, h), StringAlignment.Near, StringAlignment.Near, false, true, true);
                    }
                    y += h;
                }
            }
            return y;
        }

        int Lauf(Graphics g, bool malen) { return LaufKarten(g, malen); }

        public bool ErsteOffen { get; set; }
        int Polster { get { return Theme.S(14); } }
        int Kopfzeile { get { return Theme.S(20); } }

        static Color SortenFarbe(string sorte) {
            switch (sorte) { case "update": return Theme.TagUpdate; case "event": return Theme.TagEvent; case "wartung": return Theme.TagWartung; default: return Theme.TagNews; }
        }
        public static string SortenWort(string sorte) {
            switch (sorte) { case "update": return "Update"; case "event": return "Event"; case "wartung": return "Maintenance"; default: return "News"; }
        }
        /// <summary>
        /// In German, a 10-character date with dashes at positions 4 and 7 is reordered as
        /// day.month.year; any other language or shape is shown unchanged.
        /// </summary>
        static string Tagestext(string datum) { return Sprache.Code == "de" && datum.Length == 10 && datum[4] == '-' && datum[7] == '-' ? datum.Substring(8, 2) + "." + datum.Substring(5, 2) + "." + datum.Substring(0, 4) : datum; }
        /// <summary>
        /// Preview for a collapsed card: the lead text if there is one, otherwise up to eight
        /// section lines joined by a dot separator; LaufKarten then caps it at two text rows.
        /// </summary>
        static string Vorschau(Neuigkeit n) {
            if (n.Text.Length > 0) return n.Text;
            var zeilen = new List<string>();
            foreach (Abschnitt a in n.Abschnitte) foreach (string c in a.Zeilen) if (zeilen.Count < 8) zeilen.Add(c);
            return string.Join("  ·  ", zeilen.ToArray());
        }

        /// <summary>
        /// Walks all cards top to bottom, accumulating y in content coordinates. Card height is
        /// padding + header row + gap + title + (gap + body, if any) + padding, where the body is
        /// the full Inhalt when expanded or the preview capped at two rows when collapsed. Returns
        /// the total without the trailing gap: three 100-pixel cards with an 8-pixel gap give 316,
        /// and an empty list gives 0.
        /// </summary>
        int LaufKarten(Graphics g, bool malen) {
            Rectangle innen = Innen;
            int x = innen.X, breit = Breite, y = 0, gap = Theme.S(8), pad = Polster, innerW = breit - pad * 2, z = Theme.Zeile(g, TextFont);
            // Only the measuring pass rebuilds the rectangles, so orte always matches the hoehe
            // from the same measurement.
            if (!malen) orte.Clear();
            for (int i = 0; i < eintraege.Count; i++) {
                Neuigkeit n = eintraege[i];
                bool auf = offen.Contains(i);
                int titelH = Math.Max(Theme.S(22), Hoch(g, n.Titel, TitelFont, innerW));
                string vorschau = auf ? "" : Vorschau(n);
                int innH = auf ? Inhalt(g, n, 0, 0, innerW, false) : (vorschau.Length == 0 ? 0 : Math.Min(z * 2, Hoch(g, vorschau, TextFont, innerW)));
                int hoehe = pad + Kopfzeile + Theme.S(6) + titelH + (innH > 0 ? Theme.S(4) + innH : 0) + pad;
                if (!malen) orte.Add(new Rectangle(x, y, breit, hoehe));
                // Screen y is the content y shifted down by the inset top and up by the scroll
                // offset.
                int ry = innen.Y + y - Oben;
                if (malen && ry + hoehe > 0 && ry < Height) {
                    var r = new Rectangle(x, ry, breit, hoehe);
                    Theme.Innenkarte(g, r, i == warmKarte, auf);
                    string sorte = n.Sorte;
                    int markeBreite = Theme.Marke(g, x + pad, ry + pad, Kopfzeile, SortenWort(sorte), SortenFarbe(sorte));
                    // The date fills the header between the badge and the chevron, with space
                    // reserved on the right for the chevron.
                    if (n.Datum.Length > 0) Theme.Schrift(g, Tagestext(n.Datum), DatumFont, Theme.LabelMatt, new Rectangle(x + pad + markeBreite + Theme.S(10), ry + pad, innerW - markeBreite - Theme.S(10) - Theme.S(20), Kopfzeile), StringAlignment.Near, StringAlignment.Center, false, false, true);
                    Theme.Winkel(g, new PointF(x + breit - pad - Theme.S(5), ry + pad + Kopfzeile / 2.0f), Theme.S(4), auf ? 1 : 0, i == warmKarte ? Theme.Gold : Theme.Bronze, Math.Max(1.5f, Theme.S(1.7f)));
                    int ytitel = ry + pad + Kopfzeile + Theme.S(6);
                    Theme.Schrift(g, n.Titel, TitelFont, i == warmKarte ? Theme.Gold : Theme.LabelHell, new Rectangle(x + pad, ytitel, innerW, titelH), StringAlignment.Near, StringAlignment.Near, true, true, true);
                    int iy = ytitel + titelH + Theme.S(4);
                    if (auf) Inhalt(g, n, x + pad, iy, innerW, true);
                    else if (innH > 0) Theme.Begrenzt(g, vorschau, TextFont, Color.FromArgb(202, 192, 170), new Rectangle(x + pad, iy, innerW, innH + 1));
                    // The focus frame is drawn only around the keyboard-marked card and only while
                    // FokusSichtbar is set.
                    if (FokusSichtbar && i == marke) Theme.Fokus(g, Rectangle.Inflate(r, -Theme.S(2), -Theme.S(2)));
                }
                y += hoehe + gap;
            }
            return eintraege.Count > 0 ? y - gap : 0;
        }

        /// <summary>
        /// Returns the index of the card under a control point, or -1 over the scrollbar strip, the
        /// top or bottom margin, the gaps between cards, or empty space. The point is shifted into
        /// content coordinates by removing the inset top and adding the scroll offset, then tested
        /// against the stored rectangles.
        /// </summary>
        int KarteBei(Point p) {
            Rectangle innen = Innen;
            if (p.X >= Width - Schiene - (Karte ? Theme.S(6) : 0) || p.Y < innen.Y || p.Y >= innen.Bottom) return -1;
            Point innerhalb = new Point(p.X, p.Y - innen.Y + Oben);
            for (int i = 0; i < orte.Count; i++) if (orte[i].Contains(innerhalb)) return i;
            return -1;
        }

        /// <summary>
        /// Toggles one card and ignores out-of-range indices. It remeasures at once so orte holds
        /// the card's new size, then scrolls just enough to show it: a card above the view or
        /// taller than the view is aligned to the top, and one running past the bottom is aligned
        /// to the bottom.
        /// </summary>
        public void Klappe(int i) {
            if (i < 0 || i >= eintraege.Count) return;
            // Remove returns false when the card was closed, so this one line both closes and
            // opens.
            if (!offen.Remove(i)) offen.Add(i);
            Messen(Theme.Messer);
            if (i < orte.Count) {
                Rectangle k = orte[i];
                if (k.Top < Oben || k.Height > Sichtbar) Oben = k.Top;
                else if (k.Bottom > Oben + Sichtbar) Oben = k.Bottom - Sichtbar;
            }
            Begrenze();
            Invalidate();
        }
        public bool IstOffen(int i) { return offen.Contains(i); }
        public void ZeigeWarm(int i) { warmKarte = i; Invalidate(); }
        /// <summary>
        /// Keeps the keyboard-marked card in view; unlike Klappe, a card taller than the view is
        /// placed so its top stays visible.
        /// </summary>
        void MarkeZeigen() {
            if (marke < 0 || marke >= orte.Count) return;
            Rectangle k = orte[marke];
            if (k.Top < Oben) Oben = k.Top;
            else if (k.Bottom > Oben + Sichtbar) Oben = Math.Min(k.Top, k.Bottom - Sichtbar);
            Begrenze();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            int w = KarteBei(e.Location);
            Cursor = w >= 0 ? Cursors.Hand : Cursors.Default;
            if (w != warmKarte) { warmKarte = w; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (warmKarte != -1) { warmKarte = -1; Invalidate(); }
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            int w = KarteBei(e.Location);
            // A click both moves the keyboard mark to the card and toggles it.
            if (w >= 0) { marke = w; Klappe(w); }
        }
        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            // Gaining focus without a mark starts keyboard navigation on the first card.
            if (marke < 0 && eintraege.Count > 0) marke = 0;
        }
        /// <summary>
        /// Runs the layout without drawing, refreshes hoehe and orte, and records the width used.
        /// </summary>
        void Messen(Graphics g) { hoehe = Lauf(g, false); gemessenBei = Width; }
        /// <summary>
        /// Measures with the supplied graphics first, so the answer reflects the current entries,
        /// expansions and width.
        /// </summary>
        public bool PasstOhneRollen(Graphics g) { Messen(g); return Gesamt <= Sichtbar; }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            Form f = FindForm();
            // Takes focus on hover only while this form already holds focus and the content
            // overflows, so the keys can scroll it without pulling focus from another window.
            if (f != null && f.ContainsFocus && Gesamt > Sichtbar) Focus();
        }
        protected override bool IsInputKey(Keys k) {
            // Arrow and page keys are claimed as input so they reach OnKeyDown instead of moving
            // focus.
            if (k == Keys.Up || k == Keys.Down || k == Keys.Prior || k == Keys.Next) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (eintraege.Count > 0 && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)) {
                // Moving the mark relies on orte, so stale measurements are refreshed first.
                if (hoehe < 0 || gemessenBei != Width) Messen(Theme.Messer);
                // Moves the mark one card and clamps it to the list: from -1 either arrow lands on
                // card 0, and at either end the mark stays put.
                marke = Math.Max(0, Math.Min(eintraege.Count - 1, marke + (e.KeyCode == Keys.Down ? 1 : -1)));
                MarkeZeigen(); Invalidate();
                e.Handled = true;
                return;
            }
            if (eintraege.Count > 0 && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)) {
                e.Handled = true;
                // Suppressing the key press keeps Enter and Space from also raising a key-press
                // event.
                e.SuppressKeyPress = true;
                // Without a mark, the first card is toggled.
                Klappe(marke < 0 ? 0 : marke);
                return;
            }
            // Reached for page keys, Home and End, and for arrows only when the list is empty.
            // Home and End use half the int range so that adding it to Oben cannot overflow;
            // Begrenze then clamps the offset to the first or last position.
            int d = e.KeyCode == Keys.Up ? -Schritt : e.KeyCode == Keys.Down ? Schritt : e.KeyCode == Keys.Prior ? -Sichtbar : e.KeyCode == Keys.Next ? Sichtbar : e.KeyCode == Keys.Home ? int.MinValue / 2 : e.KeyCode == Keys.End ? int.MaxValue / 2 : 0;
            if (d != 0) { Oben += d; Begrenze(); Invalidate(); e.Handled = true; return; }
            base.OnKeyDown(e);
        }

        void MaleLeer(Graphics g, Rectangle innen) {
            // Builds the placeholder from a leaf icon, the headline and the optional hint,
            // centered vertically as one block and capped at a fixed width horizontally.
            int blatt = Theme.S(Gross ? 52 : 40), gap = Theme.S(12);
            Font schrift = Theme.Serif(Gross ? 19.0f : 16.5f, FontStyle.Bold), hinweis = Theme.Text(13.0f, FontStyle.Regular);
            int breite = Math.Min(innen.Width - Theme.S(20), Theme.S(420));
            int tz = (int)Math.Ceiling(Theme.Mass(g, LeerText, schrift, breite, false).Height);
            int hz = leerHinweis.Length > 0 ? (int)Math.Ceiling(Theme.Mass(g, leerHinweis, hinweis, breite, false).Height) : 0;
            int gesamt = blatt + gap + tz + (hz > 0 ? Theme.S(6) + hz : 0);
            // When the block is taller than the area, it starts at the top instead of rising above
            // it.
            int y = innen.Y + Math.Max(0, (innen.Height - gesamt) / 2), x = innen.X + (innen.Width - breite) / 2;
            // The icon is drawn four fifths as wide as it is tall and centered horizontally.
            Theme.Blatt(g, new Rectangle(innen.X + (innen.Width - blatt * 4 / 5) / 2, y, blatt * 4 / 5, blatt), Color.FromArgb(170, 128, 70));
            y += blatt + gap;
            Theme.Schrift(g, LeerText, schrift, Theme.LabelHell, new Rectangle(x, y, breite, tz), StringAlignment.Center, StringAlignment.Near, true, true, false);
            y += tz + Theme.S(6);
            if (hz > 0) Theme.Schrift(g, leerHinweis, hinweis, Theme.LabelMatt, new Rectangle(x, y, breite, hz), StringAlignment.Center, StringAlignment.Near, true, true, false);
        }
        /// <summary>
        /// Computes the same height MaleLeer lays out (icon, gap, headline, and the hint with its
        /// spacing), so callers can size the control to fit the placeholder; the two must change
        /// together.
        /// </summary>
        public int LeerHoehe(Graphics g) {
            Font schrift = Theme.Serif(Gross ? 19.0f : 16.5f, FontStyle.Bold), hinweis = Theme.Text(13.0f, FontStyle.Regular);
            int breite = Math.Min(Innen.Width - Theme.S(20), Theme.S(420));
            int hz = leerHinweis.Length > 0 ? (int)Math.Ceiling(Theme.Mass(g, leerHinweis, hinweis, breite, false).Height) + Theme.S(6) : 0;
            return Theme.S(Gross ? 52 : 40) + Theme.S(12) + (int)Math.Ceiling(Theme.Mass(g, LeerText, schrift, breite, false).Height) + hz;
        }
        public int InnenHoehe { get { return Innen.Height; } }
        /// <summary>
        /// Remeasures if stale and clamps the scroll offset, then draws either the placeholder or
        /// the cards, clipped to the inset area minus the scrollbar strip.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            if (Karte) Theme.Karte(g, ClientRectangle);
            if (hoehe < 0 || gemessenBei != Width) Messen(g);
            Begrenze();
            Rectangle innen = Innen;
            if (eintraege.Count == 0) {
                if (Neu) MaleLeer(g, innen);
                else Theme.Schrift(g, LeerText, TextFont, Theme.LabelMatt, new Rectangle(innen.X, innen.Y + Theme.S(10), Breite, innen.Height - Theme.S(20)), StringAlignment.Near, StringAlignment.Near, true, true, false);
                return;
            }
            // Saving and restoring the graphics state keeps the clip from cutting off the fades
            // and the scrollbar drawn afterwards.
            var saved = g.Save();
            g.SetClip(new Rectangle(innen.X, innen.Y, innen.Width - Schiene, innen.Height));
            Lauf(g, true);
            g.Restore(saved);
            // Fades show that content is hidden: the top fade appears once the view is scrolled
            // down, and the bottom fade stays until the end is reached.
            if (Gesamt > Sichtbar) {
                Color vorhang = Karte ? Color.FromArgb(20, 16, 12) : Color.FromArgb(18, 14, 11);
                int weich = Theme.S(16);
                if (Oben > 0) using (var v = new LinearGradientBrush(new Rectangle(innen.X, innen.Y - 1, innen.Width - Schiene, weich + 2), vorhang, Color.FromArgb(0, vorhang), LinearGradientMode.Vertical)) g.FillRectangle(v, innen.X, innen.Y, innen.Width - Schiene, weich);
                if (Oben < Gesamt - Sichtbar) using (var v = new LinearGradientBrush(new Rectangle(innen.X, innen.Bottom - weich - 1, innen.Width - Schiene, weich + 2), Color.FromArgb(0, vorhang), vorhang, LinearGradientMode.Vertical)) g.FillRectangle(v, innen.X, innen.Bottom - weich, innen.Width - Schiene, weich);
            }
            MaleRollbalken(g);
        }
    }
}

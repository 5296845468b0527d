/*
 * Keeps a first-visible index Oben over Gesamt items, of which Sichtbar fit, and draws and drives
 * a rounded scrollbar on a rail at the right edge. A wheel notch or dragging the thumb changes
 * Oben, clamps it with Begrenze, calls the Geblaettert hook and repaints. Subclasses supply Gesamt
 * and Sichtbar and may move the rail. Tabelle is such a subclass: it sizes its columns, draws a
 * header bar, then paints rows from Oben downward with selection, hover and alternating stripes,
 * and draws the scrollbar last. Clicks map a y coordinate back to a row through the same header
 * offset and row height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex
{
    /// <summary>
    /// Eine scrollbare Liste oder Tabelle im Stil: ein Rollbalken rechts am Rand,
    /// per Rad oder Ziehen am Balken verfahren.
    /// </summary>
    internal abstract class Rollflaeche : Flaeche
    {
        /// <summary>
        /// Index of the first visible item. Begrenze holds it between 0 and Gesamt - Sichtbar, so
        /// callers may set it out of range, even to int.MaxValue, and clamp it afterwards.
        /// </summary>
        protected int Oben;
        protected abstract int Gesamt { get; }
        protected abstract int Sichtbar { get; }

        /// <summary>Gerastete Stufen je Rad-Klick – ein paar Stufen statt einem Schnipsel.</summary>
        protected virtual int Schritt { get { return 3; } }
        protected int Schiene { get { return Theme.S(14); } }
        /// <summary>
        /// By default the rail spans the full height at the right edge; Tabelle overrides this so
        /// the rail starts below its header.
        /// </summary>
        protected virtual Rectangle SchienenFeld { get { return new Rectangle(Width - Schiene, 0, Schiene, Height); } }

        /// <summary>Begrenzt den Blick auf den gültigen Bereich.</summary>
        protected void Begrenze() { Oben = Math.Max(0, Math.Min(Oben, Math.Max(0, Gesamt - Sichtbar))); }

        ///<summary>Der Griff des Rollbalkens auf der Schiene.</summary>
        Rectangle Griff()
        {
            Rectangle schiene = SchienenFeld;
            // Gesamt is raised to at least 1 and the visible count capped to it, so the divisions
            // below stay valid for an empty list.
            int gesamt = Math.Max(1, Gesamt);
            int sicht  = Math.Min(Sichtbar, gesamt);
            // The thumb height follows the visible share but never drops below 30 scaled pixels:
            // with a 300-pixel rail, 100 items and 20 visible it is 60.
            int h = Math.Max(Theme.S(30), schiene.Height * sicht / gesamt);
            int bereich = Math.Max(1, gesamt - sicht);
            // The thumb top moves over the free rail length in proportion to Oben over the scroll
            // range: with rail 300, thumb 60, Oben 40 and range 80 it sits 120 below the rail top.
            int oben = schiene.Y + (schiene.Height - h) * Oben / bereich;
            return new Rectangle(schiene.X + Theme.S(1), oben, schiene.Width - Theme.S(2), h);
        }

        protected void MaleRollbalken(Graphics g)
        {
            // While everything fits, no scrollbar is drawn.
            if (Gesamt <= Sichtbar) return;
            Rectangle schiene = SchienenFeld;
            // The previous smoothing mode is restored at the end, so later drawing on the same
            // Graphics is unaffected.
            SmoothingMode alt = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int breit = Theme.S(6);
            RectangleF spur = new RectangleF(schiene.X + (schiene.Width - breit) / 2f, schiene.Y, breit, schiene.Height);
            using (GraphicsPath p = Theme.Rund(spur, breit / 2f))
            using (Brush spurBrush = new SolidBrush(Color.FromArgb(150, 8, 6, 4))) g.FillPath(spurBrush, p);

            Rectangle griff = Griff();
            // The stick uses the track's x and width but the thumb's vertical extent; it turns
            // gold while a drag is in progress.
            RectangleF stift = new RectangleF(spur.X, griff.Y, breit, griff.Height);
            using (GraphicsPath p = Theme.Rund(stift, breit / 2f))
            using (Brush stiftBrush = new SolidBrush(ziehen ? Theme.Gold : Color.FromArgb(210, 160, 120, 64))) g.FillPath(stiftBrush, p);
            g.SmoothingMode = alt;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts, so every wheel event moves exactly Schritt items; a
            // positive delta (wheel up) lowers Oben.
            Oben -= Math.Sign(e.Delta) * Schritt;
            Begrenze();
            Geblaettert();
            Invalidate();
        }

        bool ziehen;
        int zugStart, zugOben;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus here lets later wheel messages reach this control.
            Focus();
            // A drag starts only with the left button on the rail and only when there is something
            // to scroll.
            if (e.Button == MouseButtons.Left && SchienenFeld.Contains(e.Location) && Gesamt > Sichtbar)
            {
                ziehen = true;
                zugStart = e.Y;
                zugOben = Oben;
                // Capturing the mouse keeps move and release events arriving here even after the
                // pointer leaves the control.
                Capture = true;
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!ziehen) return;
            Rectangle schiene = SchienenFeld;
            int bereich = Math.Max(1, schiene.Height - Griff().Height);
            // The pointer offset since the press is turned into items as offset times scroll range
            // over free rail length, added to Oben at the press. With 24 pixels, range 80 and 240
            // free pixels, Oben moves by 8. Integer division truncates.
            Oben = zugOben + (e.Y - zugStart) * (Gesamt - Sichtbar) / bereich;
            Begrenze();
            Geblaettert();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!ziehen) return;
            ziehen = false;
            // Releasing the capture ends the drag; the repaint drops the gold highlight.
            Capture = false;
            Invalidate();
        }

        /// <summary>Nach jeder Blätterung.</summary>
        protected virtual void Geblaettert() { }
    }

    /// <summary>
    /// A column: header title, a width in design pixels that is scaled at paint time, and the
    /// alignment used for both header and cells.
    /// </summary>
    internal class Spalte
    {
        public string Titel;
        public int Breite;                     // Entwurfs-Pixel
        public StringAlignment Ausrichtung;

        public Spalte(string titel, int breite, StringAlignment ausrichtung = StringAlignment.Near)
        {
            Titel = titel; Breite = breite; Ausrichtung = ausrichtung;
        }
    }

    /// <summary>Tabelle im dunklen Stil mit Kopfleiste.</summary>
    internal class Tabelle : Rollflaeche
    {
        /// <summary>
        /// Each row is a string array. Cells beyond the column count are ignored, and a short array
        /// leaves its trailing columns blank.
        /// </summary>
        public readonly System.Collections.Generic.List<Spalte> Spalten = new System.Collections.Generic.List<Spalte>();
        public readonly System.Collections.Generic.List<string[]> Zeilen = new System.Collections.Generic.List<string[]>();

        public int Zeilenhoehe = 24;
        /// <summary>
        /// Row indices into Zeilen; -1 means none.
        /// </summary>
        int gewaehlt = -1;
        int hover = -1;

        int ZH { get { return Theme.S(Zeilenhoehe); } }
        int Kopf { get { return Theme.S(28); } }

        public event EventHandler Auswahl;
        /// <summary>
        /// Auswahl fires only on a real change, so assigning the current index is silent. The value
        /// is not checked against Zeilen.Count.
        /// </summary>
        public int Gewaehlt { get { return gewaehlt; } set { if (value != gewaehlt) { gewaehlt = value; Invalidate(); if (Auswahl != null) Auswahl(this, EventArgs.Empty); } } }

        protected override int Gesamt { get { return Zeilen.Count; } }
        /// <summary>
        /// Only rows that fit completely below the header count, with a minimum of 1.
        /// </summary>
        protected override int Sichtbar { get { return Math.Max(1, (Height - Kopf) / ZH); } }
        protected override Rectangle SchienenFeld { get { return new Rectangle(Width - Schiene, Kopf, Schiene, Height - Kopf); } }

        /// <summary>
        /// Zellfarbe von außen – (Zeile, Spalte) → Farbe oder null für die Standardfarbe.
        /// </summary>
        public Func<int, int, Color?> Zellfarbe;

        public void Fuelle(System.Collections.Generic.IEnumerable<string[]> neueZeilen, bool auswahlHalten = true)
        {
            int alt = gewaehlt;
            Zeilen.Clear();
            Zeilen.AddRange(neueZeilen);
            // The old index is kept if it is still in range, even though the row at that index may
            // now hold different content; otherwise the selection is cleared.
            gewaehlt = auswahlHalten && alt < Zeilen.Count ? alt : -1;
            Begrenze();
            Invalidate();
        }

        /// <summary>Zusätzlicher Abstand, wenn eine linksbündige Spalte auf eine
        /// rechtsbündige folgt.</summary>
        int Abstand(int c)
        {
            // The extra gap applies only where a right-aligned column is followed by a
            // left-aligned one, so their texts do not touch.
            if (c <= 0 || Spalten[c - 1].Ausrichtung != StringAlignment.Far || Spalten[c].Ausrichtung != StringAlignment.Near)
                return 0;
            return Theme.S(12);
        }

        int ZeileBei(int y)
        {
            if (y < Kopf) return -1;
            int i = (y - Kopf) / ZH + Oben;
            // Points below the last row yield -1, like the header.
            return i >= Zeilen.Count ? -1 : i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The rail counts as no row, so hovering the scrollbar clears the row highlight.
            int neu = e.X < Width - Schiene ? ZeileBei(e.Y) : -1;
            if (neu != hover) { hover = neu; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Clicks on the rail never change the selection.
            if (e.X >= Width - Schiene) return;
            int i = ZeileBei(e.Y);
            if (i >= 0) Gewaehlt = i;
        }

        public string LeerText = "";

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Theme.Male(g, Theme.Neun("kopfleiste", Width, Kopf, 10, 8, 4, 8, 0.7f), new Rectangle(0, 0, Width, Kopf), 1f, false);

            int x = Theme.S(10);
            int[] breiten = new int[Spalten.Count];
            int rest = Width - Schiene - x;
            for (int i = 0; i < Spalten.Count; i++)
            {
                // Every column except the last gets its scaled width; the last takes whatever
                // remains after the margin and the rail, which can be small or negative when the
                // fixed columns are wide.
                breiten[i] = i == Spalten.Count - 1 ? rest : Theme.S(Spalten[i].Breite);
                rest -= breiten[i];
                int luft = Abstand(i);
                Theme.Schrift(g, Spalten[i].Titel, Theme.Titel(11.5f), Color.FromArgb(255, 234, 190),
                    new Rectangle(x + luft, 0, breiten[i] - Theme.S(6) - luft, Kopf),
                    Spalten[i].Ausrichtung, StringAlignment.Center, true, false, false);
                x += breiten[i];
            }
            // Oben is clamped again here because the height may have changed since the last fill.
            Begrenze();
            if (Zeilen.Count == 0 && LeerText.Length > 0)
                Theme.Schrift(g, LeerText, Theme.Text(13), Theme.Matt,
                    new Rectangle(Theme.S(14), Kopf + Theme.S(8), Width - Theme.S(28), Height - Kopf - Theme.S(16)),
                    StringAlignment.Center, StringAlignment.Near, true, true, false);

            int y = Kopf;
            // Only rows that fit completely are drawn, which matches Sichtbar; a partly visible
            // row at the bottom is skipped.
            for (int i = Oben; i < Zeilen.Count && y + ZH <= Height; i++, y += ZH)
            {
                Rectangle streifen = new Rectangle(0, y, Width - Schiene, ZH);
                // Selection takes priority over hover, and hover over the stripe on odd rows.
                if (i == gewaehlt)
                {
                    using (Brush b = new SolidBrush(Color.FromArgb(150, 128, 70, 28))) g.FillRectangle(b, streifen);
                    using (Pen p = new Pen(Color.FromArgb(200, 214, 164, 84))) g.DrawRectangle(p, streifen.X, streifen.Y, streifen.Width - 1, streifen.Height - 1);
                }
                else if (i == hover)
                {
                    using (Brush b = new SolidBrush(Color.FromArgb(70, 196, 150, 86))) g.FillRectangle(b, streifen);
                }
                else if ((i & 1) == 1)
                {
                    using (Brush b = new SolidBrush(Color.FromArgb(36, 255, 226, 170))) g.FillRectangle(b, streifen);
                }
                x = Theme.S(10);
                string[] z = Zeilen[i];
                for (int c = 0; c < Spalten.Count && c < z.Length; c++)
                {
                    // The callback receives the absolute row index in Zeilen, not the position on
                    // screen.
                    Color? farbe = Zellfarbe == null ? (Color?)null : Zellfarbe(i, c);
                    int luft = Abstand(c);
                    Theme.Schrift(g, z[c], Theme.Text(12.5f), farbe ?? Theme.Pergament,
                        new Rectangle(x + luft, y, breiten[c] - Theme.S(6) - luft, ZH), Spalten[c].Ausrichtung, StringAlignment.Center, true, false, false);
                    x += breiten[c];
                }
            }
            MaleRollbalken(g);
        }
    }
}

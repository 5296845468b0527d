using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex
{
    // Gemeinsame Grundlage aller Zeichenflächen: doppelpuffernd, durchsichtig, eigene Farben.
    internal class Flaeche : Control
    {
        protected bool Hover;   // Maus steht drauf
        protected bool Down;    // Taste wird gedrückt
        private bool fokusRing; // der Ring umkränzt nur die Wahl der Tastatur - nie die der Maus

        public Flaeche()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);   // von Haus aus nicht mit der Tastatur erreichbar
            TabStop = false;
            BackColor = Color.Transparent;
            ForeColor = Theme.Pergament;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hover = true; Invalidate(); }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hover = false; Down = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { Down = true; Invalidate(); } }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Down = false; Invalidate(); }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        // Tastenbedienung gibt es nur dort, wo eine abgeleitete Fläche sie einschaltet.
        protected void Tastatur(bool an)
        {
            SetStyle(ControlStyles.Selectable, an);
            TabStop = an;
        }

        // Der Ring erscheint nur, wenn die Wahl aus der Tastatur kommt - ein Mausklick lässt ihn aus.
        public bool FokusSichtbar { get { return fokuserzwungen || (Focused && fokusRing); } }

        private bool fokuserzwungen; // der Ring wird von aussen gezeigt, auch ohne Fokus

        public void ZeigeFokus(bool an) { fokuserzwungen = an; Invalidate(); }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            fokusRing = MouseButtons == MouseButtons.None;
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            fokusRing = false;
            Invalidate();
        }

        // Der Ring: von Haus aus in Gold.
        protected void MaleFokus(Graphics g, Rectangle r) { MaleFokus(g, r, Theme.Gold); }

        protected void MaleFokus(Graphics g, Rectangle r, Color farbe)
        {
            if (FokusSichtbar) Theme.Fokus(g, r, farbe);
        }

        // Wo Tastatur geht: Eingabetaste und Leertaste wirken wie ein Klick.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (GetStyle(ControlStyles.Selectable) && Enabled && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && !e.Alt && !e.Control)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Down = true; Invalidate();
                Druecke();
                Down = false; Invalidate();
            }
        }

        // Wie breit will die Fläche mit ihrem Text sein? 0 heisst: keine Vorgabe.
        public virtual int WunschBreite(Graphics g) { return 0; }

        // Löst einen Klick aus.
        public void Druecke() { OnClick(EventArgs.Empty); }

        // Den Hover-Zustand von aussen setzen.
        public void ZeigeHover(bool an) { Hover = an; Invalidate(); }
    }
}

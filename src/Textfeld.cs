using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrataDex {
    // ==============================================================
    // TEXTEINGABE
    // Eine mehrzeilige TextBox ohne eigenen Rahmen in einer Fläche, die den
    // Rahmen je nach Fokus und Maus selbst malt.
    // ==============================================================
    class Textfeld : Flaeche {
        public readonly TextBox Feld;

        public Textfeld() {
            Feld = new TextBox {
                Multiline = true, AcceptsReturn = true, WordWrap = true,
                ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None,
                BackColor = Theme.EingabeGrund, ForeColor = Theme.Pergament,
                Font = Theme.Text(13f)
            };
            // Repaint on focus change so the frame colour follows the focus.
            Feld.GotFocus += (s, e) => Invalidate();
            Feld.LostFocus += (s, e) => Invalidate();
            Controls.Add(Feld);
        }

        // Der Text (Zeilenwechsel als „\r\n“, wie die TextBox ihn braucht).
        public string Wert {
            get { return Feld.Text; }
            // Existing \r\n pairs are first reduced to \n so they are not doubled; then every \n
            // becomes \r\n. Null becomes empty. Example: "a\r\nb\nc" becomes "a\r\nb\r\nc".
            set { Feld.Text = (value == null ? "" : value).Replace("\r\n", "\n").Replace("\n", "\r\n"); }
        }

        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Inset by 10 units left and right and 8 top and bottom, so the painted frame stays
            // visible around the box.
            Feld.Bounds = new Rectangle(Theme.S(10), Theme.S(8), Width - Theme.S(20), Height - Theme.S(16));
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            using (var grund = new SolidBrush(Theme.EingabeGrund)) g.FillRectangle(grund, ClientRectangle);
            // Focus wins over hover.
            Theme.Rahmen(g, ClientRectangle, Feld.Focused ? Theme.Gold : (Hover ? Theme.Bronze : Color.FromArgb(120, 94, 56)));
        }

        // Ein Klick in die Fläche gibt dem Eingabefeld den Fokus.
        protected override void OnClick(EventArgs e) { base.OnClick(e); Feld.Focus(); }
    }
}

/*
 * Fills the panel near-black, then draws Bild scaled to fit, centred and faded when Matt is set,
 * or else LeerText centred with side padding. The public fields Bild, Matt and LeerText are read
 * on every paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrataDex {
    // ==============================================================
    // DIE VORSCHAU
    // Zeigt das Foto eingepasst und mittig; ohne Foto den Leertext.
    // ==============================================================
    class Vorschau : Flaeche {
        public Bitmap Bild;                 // das gezeigte Foto
        public bool Matt;                   // das Foto blass zeigen

        public Vorschau() { }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Rectangle r = ClientRectangle;
            using (var schwarz = new SolidBrush(Color.FromArgb(10, 8, 6))) g.FillRectangle(schwarz, r);
            if (Bild != null) {
                // The smaller ratio keeps the aspect ratio within a one-pixel margin. For example,
                // an 800×200 photo in a 202×102 panel gives s=0.25, so it is drawn at 200×50,
                // placed at (1,26).
                double s = Math.Min((double)(r.Width - 2) / Bild.Width, (double)(r.Height - 2) / Bild.Height);
                int w = (int)(Bild.Width * s), h = (int)(Bild.Height * s);
                Theme.Male(g, Bild, new Rectangle((r.Width - w) / 2, (r.Height - h) / 2, w, h), Matt ? 0.35f : 1f, false);
            } else {
                Theme.Schrift(g, LeerText, Theme.Text(11.5f), Theme.Matt, new Rectangle(Theme.S(8), 0, r.Width - Theme.S(16), r.Height),
                    StringAlignment.Center, StringAlignment.Center, true, true, false);
            }
            // The border is painted last so the photo cannot cover it.
            Theme.Rahmen(g, r, Color.FromArgb(120, 94, 56));
        }

        public string LeerText = "";
    }
}

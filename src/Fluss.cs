using System;
using System.Windows.Forms;

namespace BrataDex
{
    // Das Licht, das über eine Schiene läuft: es läuft im Takt, solange laeuft() gilt und die
    // Fläche auf einem sichtbaren, nicht verkleinerten Fenster zu sehen ist, und steht sonst.
    // Anstossen() oder ein Wecken des Takts lassen es wieder laufen.
    internal sealed class Fluss
    {
        const float Umlauf = 1.6f;   // Sekunden für einen Lauf über die Schiene

        readonly Control flaeche;
        readonly Func<bool> laeuft;
        float phase = -1f;
        bool unterwegs;   // der Schritt steckt im Takt

        // Wo das Licht steht, 0..1; -1, solange es still steht.
        public float Phase { get { return phase; } }

        public Fluss(Control flaeche, Func<bool> laeuft)
        {
            this.flaeche = flaeche;
            this.laeuft = laeuft;
            Takt.Aufgewacht += Anstossen;
            // Takt.Aufgewacht is static, so the handler is removed once the control is disposed.
            flaeche.Disposed += delegate { Takt.Aufgewacht -= Anstossen; };
        }

        bool Darf
        {
            get
            {
                if (!Takt.Erlaubt || flaeche.IsDisposed || !flaeche.Visible || !laeuft()) return false;
                Form f = flaeche.FindForm();
                return f != null && f.Visible && f.WindowState != FormWindowState.Minimized;
            }
        }

        // Lässt das Licht laufen, wenn es darf - sonst steht es still.
        public void Anstossen()
        {
            // Only one step runs in the Takt at a time, so calls made while it runs do nothing.
            if (unterwegs) return;
            if (!Darf) { Still(); return; }
            unterwegs = true;
            if (phase < 0) phase = 0f;
            Takt.Starte(Schritt);
        }

        bool Schritt(float sekunden)
        {
            // Clearing unterwegs lets a later Anstossen start the light again.
            if (!Darf) { unterwegs = false; Still(); return false; }
            // The phase advances by elapsed time and wraps: 0.9 + 0.32 / 1.6 = 1.1 becomes 0.1.
            phase = (phase + sekunden / Umlauf) % 1f;
            flaeche.Invalidate();
            return true;
        }

        void Still()
        {
            // If the light is already still, nothing is repainted.
            if (phase < 0) return;
            phase = -1f;
            if (!flaeche.IsDisposed) flaeche.Invalidate();
        }
    }
}

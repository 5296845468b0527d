using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BrataDex
{
    /// <summary>
    /// Eingabefeld: pergamentheller Text auf dunklem Grund, goldener Schein bei Fokus.
    /// Eine echte TextBox liegt rahmenlos obenauf, so bleiben Maustasten, Markieren und
    /// Tastatur – den Grund und den Fokus zeichnet das Feld.
    /// </summary>
    internal class Eingabe : Flaeche
    {
        /// <summary>
        /// With Gross on, the font is 15 instead of 13, and OnLayout and OnPaint switch to their
        /// larger variant.
        /// </summary>
        const float GrossSchrift = 15f;

        public readonly TextBox Feld = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = Theme.EingabeGrund,
            ForeColor = Theme.Pergament, Font = Theme.Text(13), AutoSize = false,
        };

        /// <summary>Enter im Feld – für „absenden“-Regler.</summary>
        public event EventHandler Bestaetigt;

        /// <summary>
        /// Jede Taste des Feldes – vor aller eigenen Verarbeitung. Für Fokusketten über
        /// mehrere Felder: man setzt e.SuppressKeyPress = true, zieht den Fokus selbst und
        /// gibt e.Handled = true zurück; Handled überspringt die eingebaute Enter-Behandlung.
        /// </summary>
        public event KeyEventHandler Taste;

        /// <summary>
        /// Goldener Schein immer an, auch wenn das Feld selbst keinen Fokus hat.
        /// </summary>
        bool erzwungen;
        public bool FokusErzwungen { get => erzwungen; set { erzwungen = value; Invalidate(); } }
        bool Leuchtet => Feld.Focused || erzwungen;

        /// <summary>Bestätigung nach außen – etwa für den Enter im zweiten Feld eines Paars.</summary>
        public void Bestaetigen()
        {
            if (Bestaetigt != null) Bestaetigt(this, EventArgs.Empty);
        }

        public string Wert { get => Feld.Text; set => Feld.Text = value ?? ""; }

        bool gross;
        /// <summary>Schrift gross, etwa für Ziffernfelder.</summary>
        public bool Gross
        {
            get => gross;
            // The font size changes the TextBox height in OnLayout, so layout must run again.
            set { gross = value; Feld.Font = Theme.Text(value ? GrossSchrift : 13); PerformLayout(); Invalidate(); }
        }

        /// <summary>Nur die Ziffern eines Textes, höchstens so viele, anderes fällt weg.</summary>
        public static string Ziffern(string text, int stellen)
        {
            var nur = new System.Text.StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c >= '0' && c <= '9') nur.Append(c);
                if (nur.Length >= stellen) break;
            }
            return nur.ToString();
        }

        /// <summary>PIN-Feld: ausschließlich bis zu so vielen Ziffern, zentriert. Wer mehr
        /// einfügt, bekommt nur die Ziffern und die höchstens so viele.</summary>
        public void NurZiffern(int stellen)
        {
            bool dabei = false;
            Feld.TextAlign = HorizontalAlignment.Center;
            Feld.KeyPress += (s, k) =>
            {
                // Control characters such as Backspace or Ctrl+V pass through. A digit is refused
                // once the text outside the selection already holds stellen characters, so typing
                // over a selection still works.
                if (!char.IsControl(k.KeyChar) &&
                    (k.KeyChar < '0' || k.KeyChar > '9' || Feld.TextLength - Feld.SelectionLength >= stellen))
                    k.Handled = true;
            };
            Feld.TextChanged += (_, __) =>
            {
                // Setting Feld.Text below raises TextChanged again, and this flag stops that
                // nested call.
                if (dabei) return;
                // This catches pasted text: "12-34 56" with stellen 4 becomes "1234", with the
                // caret moved to the end.
                string nur = Ziffern(Feld.Text, stellen);
                if (nur == Feld.Text) return;
                dabei = true; Feld.Text = nur; Feld.SelectionStart = nur.Length; dabei = false;
            };
        }

        public Eingabe()
        {
            Feld.KeyDown += (s, k) =>
            {
                // Taste runs first so a handler can take Enter for itself. Handled then skips
                // Bestaetigt.
                if (Taste != null) Taste(this, k);
                if (k.Handled) return;
                if (k.KeyCode == Keys.Return && Bestaetigt != null)
                {
                    // Suppressing the key press keeps the TextBox from treating Enter as typed
                    // input.
                    k.SuppressKeyPress = true;
                    Bestaetigt(this, EventArgs.Empty);
                }
            };
            Feld.GotFocus += (_, __) => Invalidate();
            Feld.LostFocus += (_, __) => Invalidate();
            Feld.MouseEnter += (_, __) => { Hover = true; Invalidate(); };
            // Moving from the TextBox onto the painted margin around it keeps Hover on. It clears
            // only when the pointer leaves the whole field.
            Feld.MouseLeave += (_, __) => { Hover = ClientRectangle.Contains(PointToClient(MousePosition)); Invalidate(); };
            Controls.Add(Feld);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // With Gross off, the TextBox is S(17) high, centred vertically, with S(15) of margin
            // on each side, so the width loses S(30).
            int hoehe = Theme.S(gross ? 21 : 17);
            Feld.Bounds = new Rectangle(Theme.S(gross ? 12 : 15), (Height - hoehe) / 2,
                Width - Theme.S(gross ? 24 : 30), hoehe);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            if (gross)
            {
                Theme.Eingabefeld(g, ClientRectangle, Leuchtet, Hover);
                return;
            }
            Theme.Male(g, Theme.Neun("banner", Width, Height, 22, 14, 22, 14, 0.8f), ClientRectangle, 1f, false);
            if (Leuchtet) Theme.Fokus(g, Rectangle.Inflate(ClientRectangle, -Theme.S(3), -Theme.S(3)));
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A click on the painted margin still puts the caret into the TextBox.
            Feld.Focus();
        }
    }
}

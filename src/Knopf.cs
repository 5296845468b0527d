/*
 * Draws a clickable surface in one of several looks chosen by Art: an image-only close button, a
 * ring with a centred symbol, a framed plate with optional symbol and angle mark, or a gold plate
 * with an optional halo and arrowhead. Mouse, focus and enable changes update Hover and Down in
 * the base class and then go to GlanzAnstossen, which eases a glow value toward its target on the
 * Takt ticker and repaints each step. OnPaint draws the content first and the focus ring over it.
 * Passend shrinks the font when Einpassen is set, and WunschBreite reports a width that already
 * assumes that shrinking.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex
{
    internal class Knopf : Flaeche
    {
        private KnopfArt art;
        public bool Gewaehlt;     // aktuell gewählt - bleibt hervorgehoben
        public bool Dreieck;      // Goldknopf: Pfeilspitze vor der Schrift
        public int Hof;           // Breite des Randschimmers um die Goldplatte
        public bool Pfeil;        // ein Winkel hinter der Schrift
        public bool Offen;        // der Winkel zeigt den aufgeklappten Zustand
        public bool Einpassen;     // Wo das Wort nicht passt, wird die Schrift verkleinert
        /// <summary>
        /// Passend never shrinks below this scale, and WunschBreite counts the text at exactly this
        /// scale.
        /// </summary>
        public const float EinpassenMin = 0.7f; // höchstens bis auf diesen Anteil
        /// <summary>
        /// glanz is eased toward GlanzZiel, and glanzLaeuft keeps a second ticker callback from
        /// starting while one is still running.
        /// </summary>
        private float glanz;       // 0 = aus, 1 = voller Glanz
        private bool glanzLaeuft;

        public KnopfArt Art
        {
            get { return art; }
            set
            {
                art = value;
                // This overrides the keyboard access the constructor grants: only Held and Gold
                // stay selectable and in the tab order.
                Tastatur(value == KnopfArt.Held || value == KnopfArt.Gold);
                Invalidate();
            }
        }
        public string Symbol { get; set; }   // optionales Symbol: links neben der Schrift, beim Ring mittig

        public float Schriftgroesse = 13f;
        private Font TextFont { get { return Theme.Titel(Schriftgroesse, true); } }

        public Knopf() { Cursor = Cursors.Hand; Tastatur(true); }

        /// <summary>Breite der Pfeilspitze, abgeleitet aus der Schriftgrösse.</summary>
        private int DreieckBreite { get { return (int)(TextFont.Size * 0.55f); } }

        // Die Platte: die Fläche ohne den Hof rundum.
        private Rectangle Platte
        {
            // Theme.S(Hof) is taken off every side, so with Theme.S(Hof) = 4 a 120 x 40 client
            // area gives a 112 x 32 plate at (4, 4), and the halo is drawn in that margin.
            get { return Hof <= 0 ? ClientRectangle : Rectangle.Inflate(ClientRectangle, -Theme.S(Hof), -Theme.S(Hof)); }
        }

        // Voller Glanz, solange die Maus ungedrückt darauf steht oder der Knopf gewählt ist.
        private float GlanzZiel { get { return (Enabled && ((Hover && !Down) || Gewaehlt)) ? 1f : 0f; } }

        /// <summary>
        /// Starts at most one ticker callback. The callback rereads GlanzZiel on every tick, so a
        /// target change while it runs, such as the mouse leaving during a fade-in, is followed by
        /// the running callback instead of a new one. Without Takt.Erlaubt the value jumps straight
        /// to the target.
        /// </summary>
        private void GlanzAnstossen()
        {
            if (!Takt.Erlaubt) { glanz = GlanzZiel; return; }
            if (glanzLaeuft || Math.Abs(glanz - GlanzZiel) < 0.001f) return;
            glanzLaeuft = true;
            Takt.Starte(dt =>
            {
                // A disposed control ends the callback and resets the flag instead of
                // invalidating.
                if (IsDisposed) { glanzLaeuft = false; return false; }
                float ziel = GlanzZiel;
                // Example: with dt = 0.016 the step is 0.1, so a full fade takes ten ticks, and
                // the Min and Max clamps stop it exactly on the target.
                float schritt = dt / 0.16f;  // in 0,16 Sekunden ganz auf- oder abgeblendet
                glanz = glanz < ziel ? Math.Min(ziel, glanz + schritt) : Math.Max(ziel, glanz - schritt);
                Invalidate();
                bool weiter = Math.Abs(glanz - ziel) >= 0.001f;
                // Clearing the flag before returning false lets the next trigger start a fresh
                // callback.
                if (!weiter) glanzLaeuft = false;
                return weiter;
            });
        }

        // Der aktuelle Glanz
        public float Glanz { get { return glanz; } }

        /// <summary>
        /// Unlike ZeigeHover from the base class, this also starts the glow fade.
        /// </summary>
        public void Waerme(bool an) { Hover = an; Invalidate(); GlanzAnstossen(); }

        /// <summary>
        /// Each override lets the base class update Hover and Down first, so GlanzAnstossen reads
        /// the new state.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); GlanzAnstossen(); }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); GlanzAnstossen(); }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); GlanzAnstossen(); }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); GlanzAnstossen(); }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); GlanzAnstossen(); }

        // Die Schrift, die dem Wort noch passt - eingebaute Schrift bleibt, wo sie schon reicht
        private Font Passend(Graphics g, int platz)
        {
            Font schrift = TextFont;
            if (!Einpassen || string.IsNullOrEmpty(Text)) return schrift;
            // Measured with a practically unlimited width plus one pixel; if the text fits, the
            // built-in font is returned unchanged.
            float breite = Theme.Mass(g, Text, schrift, 100000, false).Width + 1f;
            // Example: a measured 200 in 160 of room gives 160 / 200 * 0.98 = 0.784, while room of
            // 100 would give 0.49, which is raised to EinpassenMin.
            return breite <= platz ? schrift : Theme.Gleich(schrift, Math.Max(EinpassenMin, platz / breite * 0.98f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            MaleInhalt(e);
            // Der Fokusring: auf der Goldplatte dunkel und weiter innen
            if (Art == KnopfArt.Gold) MaleFokus(e.Graphics, Rectangle.Inflate(Platte, -Theme.S(5), -Theme.S(5)), Color.FromArgb(52, 32, 10));
            else MaleFokus(e.Graphics, Rectangle.Inflate(ClientRectangle, -Theme.S(2), -Theme.S(2)));
        }

        // Der Inhalt selbst - den Fokusring malt OnPaint hinterher darüber
        private void MaleInhalt(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Rectangle r = ClientRectangle;
            // Math.Max keeps the pressed shift at least one pixel whatever Theme.S(1) returns.
            int d = Down ? Math.Max(1, Theme.S(1)) : 0;   // gedrückt: Inhalt etwas tiefer
            bool lichtKante = (Hover && !Down) || Gewaehlt;

            // The gold plate draws its own text and arrowhead, so it leaves before the switch.
            if (Art == KnopfArt.Gold) { MaleGold(g, d); return; }

            switch (Art)
            {
                case KnopfArt.Schliessen:
                    // The close button is only an image, and pressed wins over hover.
                    Theme.Male(g, Theme.Bild(Down ? "x_druck" : (Hover ? "x_hover" : "x_normal")), r, 1f, false);
                    break;
                case KnopfArt.Ring:
                    Theme.Male(g, Theme.Bild("sym_ring_leer"), r, Hover ? 1f : 0.9f, false);  // Symbol mittig im Ring
                    if (Symbol != null) Theme.Eingepasst(g, Symbol, new Rectangle(r.Width / 4, r.Height / 4 + d, r.Width / 2, r.Height / 2), 1f, false);
                    break;
                default:
                    Theme.RandFlaeche(g, r, lichtKante && Enabled, Down && Enabled, Enabled);
                    int x = 0;
                    if (Symbol != null)
                    {
                        // The symbol square is the height minus Theme.S(18), and the text area
                        // starts after it plus Theme.S(7).
                        int sd = r.Height - Theme.S(18);
                        Theme.Eingepasst(g, Symbol, new Rectangle(Theme.S(11), Theme.S(9) + d, sd, sd), Enabled ? 1f : 0.5f, !Enabled);
                        x = sd + Theme.S(7);
                    }
                    Color schriftFarbe = !Enabled ? Color.FromArgb(120, 110, 92) : (Gewaehlt ? Theme.Gold : Color.FromArgb(244, 214, 150));
                    if (Pfeil)
                    {
                        int pfeilfeld = Theme.S(22);
                        Font passend = Passend(g, r.Width - Theme.S(18) - pfeilfeld);  // wo das Wort nicht passt: kleinere Schrift
                        int breite = (int)Math.Ceiling(Theme.Mass(g, Text, passend, 100000, false).Width) + Theme.S(2);
                        // Example: width 200, text 100 and an arrow field of 22 give tx = 39; when
                        // text and arrow together are wider than the button, tx stays at
                        // Theme.S(8).
                        int tx = Math.Max(Theme.S(8), (r.Width - breite - pfeilfeld) / 2);   // Schrift und Winkel gemeinsam zentriert
                        Theme.Schrift(g, Text, passend, schriftFarbe, new Rectangle(tx, d, breite, r.Height),
                            StringAlignment.Near, StringAlignment.Center, true, false, false);
                        // The angle sits centred in its field right after the text and moves with
                        // the pressed offset; it turns gold when lit or open.
                        Theme.Winkel(g, new PointF(tx + breite + pfeilfeld / 2f + Theme.S(2), r.Height / 2f + d),
                            Theme.S(4), Offen ? 1 : 0, Enabled ? ((lichtKante || Offen) ? Theme.Gold : Theme.Bronze) : Color.FromArgb(120, 110, 92),
                            Math.Max(1.5f, Theme.S(1.7)));
                    }
                    else Theme.Schrift(g, Text, Einpassen ? Passend(g, r.Width - x - Theme.S(18)) : TextFont, schriftFarbe, new Rectangle(x, d, r.Width - x, r.Height),
                        StringAlignment.Center, StringAlignment.Center, true, false, false);
                    break;
            }
        }

        // Die Goldplatte mit ihrem Hof rundum - beide folgen dem Glanz.
        private void MaleGold(Graphics g, int versatz)
        {
            Rectangle r = Platte;
            // Without animation the target is used directly, because glanz changes only when
            // something triggers GlanzAnstossen.
            float w = Takt.Erlaubt ? glanz : GlanzZiel;
            // Smoothstep: 0.25 becomes 0.156, 0.5 stays 0.5 and 0.75 becomes 0.844, so the fade
            // starts and ends gently.
            w = w * w * (3f - 2f * w);   // weich ein- und ausblenden
            int eck = Theme.S(r.Height >= Theme.S(56) ? 8 : 6);   // hohe Platten bekommen rundere Ecken
            if (Hof > 0 && Enabled)
                Theme.Hof(g, r, eck, Color.FromArgb(255, 206, 110), Down ? 0.35f : w, Theme.S(Hof) - 1);
            Theme.GoldKnopf(g, r, w, Down && Enabled, Enabled, eck);
            Color f = Theme.GoldKnopfSchrift(Enabled);
            int platz = r.Width - Theme.S(28);
            if (Dreieck)
            {
                // Spitze und Schrift gemeinsam mittig im Knopf
                int spitze = DreieckBreite; int luft = Theme.S(12);
                // The first fit reserves the arrowhead width of the unshrunk font, which is at
                // least as wide as the final arrowhead.
                Font schrift = Passend(g, platz - spitze - luft);
                int textBreite = (int)Math.Ceiling(Theme.Mass(g, Text, schrift, 100000, false).Width) + Theme.S(2);
                spitze = (int)(schrift.Size * 0.55f);  // die Spitze folgt der eingepassten Schrift
                // Centres arrowhead, gap and text together as one block inside the plate.
                int x = r.X + (r.Width - textBreite - spitze - luft) / 2;
                int my = r.Y + r.Height / 2 + versatz;
                // The previous smoothing mode is restored afterwards, so later drawing on the same
                // Graphics keeps its setting.
                SmoothingMode sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;  // die Pfeilspitze glaettet ihren Rand
                // A right-pointing triangle, 1.2 times as tall as it is wide, centred on the
                // middle line of the text.
                using (Brush pinsel = new SolidBrush(f)) g.FillPolygon(pinsel, new[] { new PointF(x, my - spitze * 0.6f), new PointF(x + spitze, my), new PointF(x, my + spitze * 0.6f) });
                g.SmoothingMode = sm;
                Theme.Schrift(g, Text, schrift, f, new Rectangle(x + spitze + luft, r.Y + versatz, textBreite + Theme.S(4), r.Height),
                    StringAlignment.Near, StringAlignment.Center, false, false, false);
            }
            else Theme.Schrift(g, Text, Passend(g, platz), f, new Rectangle(r.X, r.Y + versatz, r.Width, r.Height),
                StringAlignment.Center, StringAlignment.Center, false, false, false);
        }

        public override int WunschBreite(Graphics g)
        {
            // Image looks and empty text have no wish, and 0 means no preference.
            if (Art == KnopfArt.Schliessen || Art == KnopfArt.Ring || string.IsNullOrEmpty(Text)) return 0;
            // Extra room per look: for Gold, padding, arrowhead plus gap, and the halo on both
            // sides; for the others, the symbol square and margins, or margins plus the arrow
            // field.
            int zusatz = Art == KnopfArt.Gold ? Theme.S(24) + (Dreieck ? DreieckBreite + Theme.S(12) : 0) + Theme.S(Hof) * 2
                     : (Symbol != null ? Height - Theme.S(18) + Theme.S(30) : Theme.S(18) + (Pfeil ? Theme.S(22) : 0));
            float w = Theme.Mass(g, Text, TextFont, 100000, false).Width;
            // With Einpassen the text is counted at its minimum scale, so a 150-pixel word asks
            // for 105 plus the extra room and leaves the shrinking to Passend.
            return (int)(Einpassen ? Math.Ceiling(w * EinpassenMin) : w) + zusatz;
        }
    }
}

/*
 * Paints the updater's status and the server status in the side panel. Lagefeld takes a title,
 * status light, optional progress rail with percent, amounts and speed through Setze, repaints
 * only on a real change, and hands the moving light of the rail to a Fluss that runs while the
 * rail is shown. Braucht reports the height the current content needs, choosing one or two lines
 * for amounts and speed with the same rule OnPaint uses. Serverzeile shows reachability and player
 * count, and stays empty and zero-wide until its first Setze.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrataDex
{
    /// <summary>
    /// Die Lage des Updates in der Spalte: Licht und Titel, rechts der Anteil in Prozent,
    /// darunter die Schiene mit ihrem laufenden Licht und, wo Platz ist, Mengen und Tempo.
    /// Knapp: nur eine Zeile mit einer schmalen Schiene darunter.
    /// </summary>
    internal class Lagefeld : Flaeche
    {
        /// <summary>
        /// Compact mode: shorter rows, a thinner rail and never the amounts line.
        /// </summary>
        public bool Knapp;

        Color licht = Theme.ZustandArbeit, fuellung = Theme.ZustandArbeit;
        bool balken;
        double anteil;
        string prozent = "", zahlen = "", tempo = "";
        /// <summary>
        /// Created in the constructor with a check on balken, so the light runs exactly while the
        /// rail is shown and the control is visible on a shown, non-minimised window.
        /// </summary>
        readonly Fluss fluss;

        // Das Licht der Schiene läuft, solange der Balken steht, also geprüft oder geladen wird.
        public Lagefeld() { fluss = new Fluss(this, delegate { return balken; }); }

        static Font TitelSchrift { get { return Theme.Text(14f, FontStyle.Bold); } }
        static Font ProzentSchrift { get { return Theme.Text(13f, FontStyle.Bold); } }
        static Font ZahlenSchrift { get { return Theme.Text(12f); } }

        /// <summary>Stand des laufenden Lichts, -1 solange es steht.</summary>
        public float Phase { get { return fluss.Phase; } }

        /// <summary>Übernimmt die Lage; gezeichnet wird nur bei einer Änderung neu.</summary>
        public void Setze(string titel, Color licht, bool balken, double anteil, Color fuellung, string prozent, string zahlen, string tempo)
        {
            // Clamped before comparing, so values outside 0..1 never count as a change on their
            // own.
            anteil = Math.Max(0, Math.Min(1, anteil));
            // Progress counts as changed only past 0.0005, so a step from 0.5001 to 0.5003 does
            // not repaint.
            if (Text != titel || this.licht != licht || this.balken != balken || Math.Abs(this.anteil - anteil) > 0.0005 || this.fuellung != fuellung
                || this.prozent != (prozent ?? "") || this.zahlen != (zahlen ?? "") || this.tempo != (tempo ?? ""))
            {
                this.licht = licht; this.balken = balken; this.anteil = anteil; this.fuellung = fuellung;
                this.prozent = prozent ?? ""; this.zahlen = zahlen ?? ""; this.tempo = tempo ?? "";
                if (Text != titel) Text = titel; else Invalidate();
            }
            // Called on every update, changed or not, so the light starts when the rail appears
            // and stops at its next step once balken turns false.
            fluss.Anstossen();
        }

        // Höhe der Titelzeile und Lage der Schiene
        int Zeile { get { return Theme.S(Knapp ? 20 : 24); } }
        int SchieneY { get { return Theme.S(Knapp ? 25 : 31); } }
        int SchieneH { get { return Theme.S(Knapp ? 5 : 7); } }
        int Links { get { return Theme.S(22); } }
        /// <summary>
        /// Amounts and speed appear only in full mode, with the rail shown and at least one of the
        /// two texts non-empty.
        /// </summary>
        bool MitZahlen { get { return !Knapp && balken && (zahlen.Length > 0 || tempo.Length > 0); } }

        int ProzentBreite(Graphics g)
        {
            // Width of the percent text plus 8 of spacing, or 0 when there is no percent, which
            // also gives the title that room.
            return prozent.Length == 0 ? 0 : (int)Math.Ceiling(Theme.Mass(g, prozent, ProzentSchrift).Width) + Theme.S(8);
        }

        /// <summary>Breite, die der Titel in voller Schrift braucht.</summary>
        public int TitelBreite(Graphics g) { return (int)Math.Ceiling(Theme.Mass(g, Text ?? "", TitelSchrift).Width) + 1; }

        /// <summary>Platz des Titels neben Licht und Prozentangabe.</summary>
        public int TitelPlatz(Graphics g) { return Width - Links - ProzentBreite(g); }

        // Mengen und Tempo in einer Zeile, notfalls bis auf 80 % verkleinert; passt es auch so nicht, in zwei.
        Font Zahlenschrift(Graphics g, out bool zweiZeilen)
        {
            // The 12 extra keep a gap between the amounts on the left and the speed on the right.
            float noetig = Theme.Mass(g, zahlen, ZahlenSchrift).Width + Theme.Mass(g, tempo, ZahlenSchrift).Width + Theme.S(12);
            // Example: width 300 and 350 needed give 0.857, one line in a font scaled by 0.84; 400
            // needed gives 0.75, below 0.8, so two lines in the full font.
            float faktor = Math.Min(1f, Width / Math.Max(1f, noetig));
            zweiZeilen = faktor < 0.8f;
            return faktor >= 1f || zweiZeilen ? ZahlenSchrift : Theme.Gleich(ZahlenSchrift, faktor * 0.98f);
        }

        /// <summary>Höhe, die der Inhalt braucht.</summary>
        public int Braucht(Graphics g)
        {
            // Without the rail only the title row counts.
            if (!balken) return Zeile;
            int h = SchieneY + SchieneH;
            if (!MitZahlen) return h;
            bool zwei;
            Zahlenschrift(g, out zwei);
            // Below the rail come 8 of spacing and one 20-high row, or two when amounts and speed
            // are split.
            return h + Theme.S(8) + Theme.S(20) * (zwei ? 2 : 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            if (string.IsNullOrEmpty(Text)) return;
            // Ohne Schiene steht die knappe Zeile mittig, sonst oben.
            int y = Knapp && !balken ? (Height - Zeile) / 2 : 0;
            int punkt = Theme.S(12);
            Theme.Punkt(g, Spiegel.R(this, new Rectangle(Theme.S(2), y + (Zeile - punkt) / 2, punkt, punkt)), licht);
            int pb = ProzentBreite(g), platz = TitelPlatz(g), breit = TitelBreite(g);
            // A title that does not fit is scaled down, but not below 80 %; longer titles are then
            // clipped or trimmed by Theme.Schrift.
            Font titel = breit <= platz ? TitelSchrift : Theme.Gleich(TitelSchrift, Math.Max(0.8f, platz / (float)breit * 0.98f));
            Theme.Schrift(g, Text, titel, Theme.LabelHell, Spiegel.R(this, new Rectangle(Links, y, Math.Max(0, platz), Zeile)),
                StringAlignment.Near, StringAlignment.Center, true, false, false);
            if (pb > 0)
                Theme.Schrift(g, prozent, ProzentSchrift, Theme.Gold, Spiegel.R(this, new Rectangle(Width - pb, y, pb, Zeile)),
                    StringAlignment.Far, StringAlignment.Center, false, false, false);
            if (!balken) return;
            Theme.Schiene(g, new Rectangle(0, SchieneY, Width, SchieneH), anteil, fuellung, Phase);
            if (!MitZahlen) return;
            bool zwei;
            Font f = Zahlenschrift(g, out zwei);
            int zy = SchieneY + SchieneH + Theme.S(8), zh = Theme.S(20);
            Theme.Schrift(g, zahlen, f, Theme.LabelMatt, Spiegel.R(this, new Rectangle(0, zy, Width, zh)),
                StringAlignment.Near, StringAlignment.Center, false, false, false);
            // In one line the speed is right-aligned in its measured width; split, it takes the
            // whole second row, left-aligned.
            int tb = zwei ? Width : Math.Min(Width, (int)Math.Ceiling(Theme.Mass(g, tempo, f).Width) + Theme.S(2));
            Theme.Schrift(g, tempo, f, Theme.LabelMatt, Spiegel.R(this, new Rectangle(Width - tb, zwei ? zy + zh : zy, tb, zh)),
                zwei ? StringAlignment.Near : StringAlignment.Far, StringAlignment.Center, false, false, false);
        }
    }

    /// <summary>Fuß der Spalte: ob der Dienst der Welt antwortet und wie viele spielen.</summary>
    internal class Serverzeile : Flaeche
    {
        public enum Stand { Online, Fort }

        Stand stand;
        int spieler = -1;
        /// <summary>
        /// Also makes the first Setze always repaint, even with the default Online and -1 values.
        /// </summary>
        bool gesetzt;   // vor der ersten Antwort bleibt die Zeile leer

        static Font StandSchrift { get { return Theme.Text(13f, FontStyle.Bold); } }
        static Font SpielerSchrift { get { return Theme.Text(12.5f); } }

        /// <summary>Übernimmt Stand und Spielerzahl (-1: unbekannt).</summary>
        public void Setze(Stand stand, int spieler)
        {
            if (gesetzt && this.stand == stand && this.spieler == spieler) return;
            this.stand = stand; this.spieler = spieler; gesetzt = true;
            Invalidate();
        }

        string StandText { get { return stand == Stand.Online ? "Online" : "Nicht erreichbar"; } }
        /// <summary>
        /// An unknown count (-1) or an unreachable server shows no player text; 0 still shows "0
        /// Spieler".
        /// </summary>
        string SpielerText { get { return stand == Stand.Online && spieler >= 0 ? spieler + " Spieler" : ""; } }

        public override int WunschBreite(Graphics g)
        {
            if (!gesetzt) return 0;
            // 20 for the dot column, then the status text; the player text adds 12 of spacing and
            // its own width.
            int b = Theme.S(20) + (int)Math.Ceiling(Theme.Mass(g, StandText, StandSchrift).Width) + 1;
            if (SpielerText.Length > 0) b += Theme.S(12) + (int)Math.Ceiling(Theme.Mass(g, SpielerText, SpielerSchrift).Width) + 1;
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            // The hairline at the top is drawn before the gesetzt check, so it shows even while
            // the row is still empty.
            Theme.Haarlinie(g, new Rectangle(0, 0, Width, Math.Max(1, Theme.S(1))));
            if (!gesetzt) return;
            int punkt = Theme.S(10);
            Theme.Punkt(g, Spiegel.R(this, new Rectangle(Theme.S(2), (Height - punkt) / 2, punkt, punkt)),
                stand == Stand.Online ? Theme.ZustandBereit : Theme.ZustandFehler);
            Theme.Schrift(g, StandText, StandSchrift, stand == Stand.Online ? Theme.LabelHell : Theme.LabelMatt,
                Spiegel.R(this, new Rectangle(Theme.S(20), 0, Width - Theme.S(20), Height)), StringAlignment.Near, StringAlignment.Center, false, false, false);
            if (SpielerText.Length == 0) return;
            int sb = Math.Min(Width, (int)Math.Ceiling(Theme.Mass(g, SpielerText, SpielerSchrift).Width) + Theme.S(2));
            Theme.Schrift(g, SpielerText, SpielerSchrift, Theme.LabelMatt, Spiegel.R(this, new Rectangle(Width - sb, 0, sb, Height)),
                StringAlignment.Far, StringAlignment.Center, false, false, false);
        }
    }
}

/*
 * LogAnsicht keeps up to 8000 raw lines plus a filtered view, which it rebuilds on every append,
 * clear or filter change; it stays at the end while Folgen is set. Scrolling away turns following
 * off, and scrolling back to the last page turns it on again. Frage is a borderless modal dialog
 * that centers one button per label at the bottom and stores the clicked index in Antwort. Takt
 * runs registered animation steps on a single 16 ms WinForms timer, passing each the elapsed
 * seconds; a step that returns false is dropped, and the timer stops once no steps remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace BrataDex
{
    /// <summary>Mehrzeilige Log-Ansicht mit Filter und Rollbalken.</summary>
    internal class LogAnsicht : Rollflaeche
    {
        /// <summary>
        /// Once the cap is exceeded, the oldest lines are dropped.
        /// </summary>
        const int Grenze = 8000;
        readonly List<string> alle = new List<string>();
        List<string> sicht = new List<string>();
        string filter = "";
        public bool Folgen = true;

        public int ZeilenAnzahl { get { return sicht.Count; } }
        int ZH { get { return Theme.S(16); } }

        public string Filter
        {
            get { return filter; }
            set { filter = value ?? ""; Neuaufbau(); }
        }

        void Neuaufbau()
        {
            // The filter is a case-insensitive substring match; an empty filter copies every line.
            sicht = filter.Length == 0 ? new List<string>(alle)
                : alle.Where(z => z.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // int.MaxValue is clamped by Begrenze to the last page.
            if (Folgen) Oben = int.MaxValue;
            Begrenze();
            Invalidate();
        }

        public void Leeren() { alle.Clear(); Neuaufbau(); }

        public void Anhaengen(IEnumerable<string> zeilen)
        {
            alle.AddRange(zeilen);
            // With 7990 lines kept and 20 appended, the 10 oldest are removed.
            if (alle.Count > Grenze) alle.RemoveRange(0, alle.Count - Grenze);
            Neuaufbau();
        }

        /// <summary>
        /// Only the filtered lines are exported, joined with CRLF.
        /// </summary>
        public string AlsText() { return string.Join("\r\n", sicht.ToArray()); }

        protected override int Gesamt { get { return sicht.Count; } }
        /// <summary>
        /// Leaves a 4-pixel margin above and below the lines.
        /// </summary>
        protected override int Sichtbar { get { return Math.Max(1, (Height - Theme.S(8)) / ZH); } }

        /// <summary>
        /// Reaching the last page turns following back on; any position above it turns following
        /// off.
        /// </summary>
        protected override void Geblaettert() { Folgen = Oben >= Math.Max(0, Gesamt - Sichtbar); }

        static Color Farbe(string z)
        {
            // The first matching rule wins, so a line containing both ERROR and DEBUG is red. All
            // checks are case-sensitive.
            if (z.IndexOf("ERROR", StringComparison.Ordinal) >= 0 || z.IndexOf("Traceback", StringComparison.Ordinal) >= 0 || z.IndexOf("CRITICAL", StringComparison.Ordinal) >= 0) return Theme.Rot;
            if (z.IndexOf("WARNING", StringComparison.Ordinal) >= 0 || z.IndexOf("[WARN", StringComparison.Ordinal) >= 0) return Theme.Warnung;
            if (z.IndexOf("DEBUG", StringComparison.Ordinal) >= 0) return Theme.Matt;
            if (z.StartsWith("> ")) return Theme.Gold;
            if (z.IndexOf(" - FAILED", StringComparison.Ordinal) >= 0) return Theme.Rot;
            if (z.EndsWith(" - repaired", StringComparison.Ordinal)) return Theme.Gruen;
            if (z.StartsWith("    ", StringComparison.Ordinal)) return Theme.LabelMatt;
            return Theme.Pergament;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            using (Brush grund = new SolidBrush(Color.FromArgb(190, 8, 6, 4))) g.FillRectangle(grund, ClientRectangle);
            Begrenze();
            Font schrift = Theme.Fest(12.5f);
            int y = Theme.S(4);
            for (int i = Oben; i < sicht.Count && y + ZH <= Height; i++, y += ZH)
                Theme.Schrift(g, sicht[i], schrift, Farbe(sicht[i]),
                    new Rectangle(Theme.S(6), y, Width - Schiene - Theme.S(10), ZH),
                    StringAlignment.Near, StringAlignment.Center, false, false, false);
            MaleRollbalken(g);
        }
    }



    /// <summary>Kleiner Dialog im Stil mit Knöpfen, etwa für Bestätigungen.</summary>
    internal class Frage : Form
    {
        string titel, text;
        public int Antwort = -1;               // Index des gewählten Knopfes, sonst -1
        public Frage(string titel, string text, params string[] knoepfe) : this(titel, text, 240, knoepfe) { }
        public Frage(string titel, string text, int hoch, params string[] knoepfe)
        {
            this.titel = titel; this.text = text;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // A design height above 240 also widens the dialog from 520 to 620.
            ClientSize = Theme.R(0, 0, hoch > 240 ? 620 : 520, hoch).Size;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Theme.Nacht;

            int bw = Theme.S(150), gap = Theme.S(10);
            // Centers the button row: at unit scale, two 150-wide buttons with a 10 gap in 520
            // start at (520 - 310) / 2 = 105.
            int x = (ClientSize.Width - knoepfe.Length * bw - (knoepfe.Length - 1) * gap) / 2;
            for (int i = 0; i < knoepfe.Length; i++)
            {
                // A per-iteration copy, so each handler captures its own index instead of the loop
                // variable.
                int nr = i;
                var k = new Knopf
                {
                    Text = knoepfe[i],
                    Bounds = new Rectangle(x, ClientSize.Height - Theme.S(66), bw, Theme.S(46)),
                };
                // The chosen index is set before closing, so it is already stored when ShowDialog
                // returns.
                k.Click += (_, __) => { Antwort = nr; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(k);
                x += bw + gap;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Quality(g);
            Rectangle r = ClientRectangle;

            using (LinearGradientBrush grund = new LinearGradientBrush(new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
                Color.FromArgb(34, 27, 19), Color.FromArgb(16, 13, 10), LinearGradientMode.Vertical)) g.FillRectangle(grund, r);
            Theme.Rahmen(g, r, Color.FromArgb(168, 126, 62));
            // A two-pixel gold highlight along the top edge, transparent at both ends and
            // strongest in the middle.
            using (LinearGradientBrush licht = new LinearGradientBrush(new Rectangle(r.X - 1, r.Y, r.Width + 2, Theme.S(2)),
                Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)) { licht.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, Theme.Gold), Color.FromArgb(220, Theme.Gold), Color.FromArgb(0, Theme.Gold) }, Positions = new[] { 0f, .5f, 1f } }; g.FillRectangle(licht, new Rectangle(r.X + 1, r.Y + 1, r.Width - 2, Math.Max(1, Theme.S(2))));}
            Theme.Schrift(g, titel, Theme.Titel(18f),
                Theme.Gold, new Rectangle(Theme.S(32), Theme.S(22), r.Width - Theme.S(64), Theme.S(32)), StringAlignment.Center, StringAlignment.Center, true, false, false);
            Theme.Haarlinie(g, new Rectangle(Theme.S(60), Theme.S(64), r.Width - Theme.S(120), Math.Max(1, Theme.S(1))));
            Theme.Schrift(g, text, Theme.Text(13.5f), Theme.LabelHell,
                new Rectangle(Theme.S(44), Theme.S(76), r.Width - Theme.S(88), r.Height - Theme.S(156)),
                StringAlignment.Center, StringAlignment.Center, false, true, false);
        }
    }

    /// <summary>
    /// Gemeinsamer Takt für kurze Animationen: läuft nur, wenn Erlaubt gesetzt ist, und
    /// hält an, sobald kein Schritt mehr weiterlaufen will. Aufgewacht meldet ein Wecken.
    /// </summary>
    internal static class Takt
    {
        /// <summary>
        /// Gates both Starte and Wecken; while it is false, no step is registered and no wake-up is
        /// raised.
        /// </summary>
        public static bool Erlaubt;

        static Timer uhr;
        static long zuletzt;
        static readonly List<Func<float, bool>> laeufer = new List<Func<float, bool>>();
        static readonly Stopwatch zeit = new Stopwatch();

        public static event Action Aufgewacht;

        /// <summary>Der Schritt bekommt je ~16 ms die vergangenen Sekunden; gibt er false zurück, endet er.</summary>
        public static void Starte(Func<float, bool> schritt)
        {
            if (!Erlaubt) return;
            laeufer.Add(schritt);
            if (uhr == null) { uhr = new Timer { Interval = 16 }; uhr.Tick += Tick; }
            // The stopwatch is restarted only when the timer was idle, so the first tick of a new
            // run does not count the time spent stopped.
            if (!uhr.Enabled) { zeit.Restart(); zuletzt = 0; uhr.Start(); }
        }

        static void Tick(object s, EventArgs e)
        {
            long jetzt = zeit.ElapsedMilliseconds;
            // Capped at 0.1 s, so a delayed tick does not make animations jump.
            float sek = Math.Min(0.1f, (jetzt - zuletzt) / 1000f);
            zuletzt = jetzt;
            // Iterating backwards keeps RemoveAt from skipping the next step.
            for (int i = laeufer.Count - 1; i >= 0; i--)
            {
                bool mehr;
                // A step that touches a disposed control ends instead of breaking the timer.
                try { mehr = laeufer[i](sek); }
                catch (ObjectDisposedException) { mehr = false; }
                if (!mehr) laeufer.RemoveAt(i);
            }
            // The timer stops once no steps remain; the next Starte restarts it.
            if (laeufer.Count == 0) uhr.Stop();
        }

        /// <summary>Löst Aufgewacht aus, sofern Erlaubt gesetzt ist.</summary>
        public static void Wecken()
        {
            if (Erlaubt && Aufgewacht != null) Aufgewacht();
        }

        public static bool Tickt { get { return uhr != null && uhr.Enabled; } }
    }
}

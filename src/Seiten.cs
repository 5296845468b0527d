/*
 * Draws two kinds of self-painted panels using the shared Theme helpers. Seite keeps a list of
 * titled field rectangles, renders them once into an off-screen bitmap and copies that bitmap on
 * each paint. It rebuilds the bitmap when a field is added, when NeuZeichnen is called, or when
 * the control's size changes. WeltZeile paints one clickable row on every paint: a rounded
 * gradient background tinted by Gewaehlt and Hover, a state dot, name and subtitle, a status
 * capsule and a player count. Its WunschBreite reports the width the row's texts need.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex {
internal class Seite : Flaeche {
    public string Titel = "", Schluessel = "";
    /// <summary>
    /// Rectangles are scaled from design coordinates by Theme.R and drawn in insertion order, so a
    /// later field paints over an earlier one where they overlap.
    /// </summary>
    readonly List<KeyValuePair<Rectangle, string>> felder = new List<KeyValuePair<Rectangle, string>>();
    /// <summary>
    /// Null means the bitmap must be rebuilt at the next OnPaint.
    /// </summary>
    Bitmap cache;

    public void Feld(int x, int y, int w, int h, string titel) {
        felder.Add(new KeyValuePair<Rectangle, string>(Theme.R(x, y, w, h), titel));
        // Dropping the cache makes the next paint include the new field, but nothing here calls
        // Invalidate, so the field appears only when the control repaints for another reason.
        if (cache != null) cache.Dispose(); cache = null;
    }

    /// <summary>
    /// Forces a full rebuild and repaint, for changes that neither add a field nor alter the size.
    /// </summary>
    public void NeuZeichnen() { if (cache != null) cache.Dispose(); cache = null; Invalidate(); }

    void Baue() {
        if (cache != null) cache.Dispose();
        // Math.Max keeps a zero-sized control from creating a 0×0 Bitmap, which the constructor
        // rejects; such a control gets a 1×1 bitmap instead.
        cache = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(cache)) {
            Theme.Quality(g);
            foreach (var kv in felder) {
                // The fill is inset by rz on each side so it stays inside the plate's border. At a
                // scale where S(4) is 4, a 200×100 field gets a 192×92 fill at (x+4, y+4).
                Rectangle r = kv.Key; int rz = Theme.S(4);
                using (Brush b = new SolidBrush(Theme.Feld))
                    g.FillRectangle(b, new Rectangle(r.X + rz, r.Y + rz, r.Width - rz * 2, r.Height - rz * 2));
                Bitmap platte = Theme.Neun("platte", r.Width, r.Height, 32, 14, 14, 18, 0.8f);
                Theme.Male(g, platte, r, 1f, false);
                if (!string.IsNullOrEmpty(kv.Value)) {
                    // The title band starts S(36) in from the left edge and is S(56) narrower, so
                    // it ends S(20) before the right edge. The decorative line is drawn just below
                    // it at the same width.
                    Rectangle ti = new Rectangle(r.X + Theme.S(36), r.Y + Theme.S(12), r.Width - Theme.S(56), Theme.S(22));
                    Theme.Schrift(g, kv.Value, Theme.Titel(13.5f, true), Theme.Gold, ti, StringAlignment.Near, StringAlignment.Center, true, false, false);
                    Theme.Male(g, Theme.Bild("linie"), new Rectangle(ti.X, ti.Bottom + Theme.S(1), ti.Width, Theme.S(4)), 1f, false);
                }
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Comparing sizes rebuilds the cache after a resize without any resize handler.
        if (cache == null || cache.Width != Width || cache.Height != Height) Baue();
        e.Graphics.DrawImageUnscaled(cache, 0, 0);
    }
}

/// <summary>Eine Zeile der Weltkarte: Punkt + Name + Kapsel-Status + Spielerzahl.</summary>
internal class WeltZeile : Flaeche {
    public const int SpalteStatus = 640, SpalteSpieler = 840;   // Design-Koordinaten
    public bool Gewaehlt;
    public Lampe Zustand;
    public string Unter = "", Status = "", Spieler = "";
    public Color StatusFarbe = Theme.LabelHell;

    public WeltZeile() { Cursor = Cursors.Hand; }

    /// <summary>
    /// Returns the first space-separated token of Spieler when it starts with a digit. "12 Spieler"
    /// gives "12"; "offline" or an empty string gives "".
    /// </summary>
    string Zahl { get {
        string[] t = (Spieler ?? "").Split(' ');
        return t.Length > 0 && t[0].Length > 0 && char.IsDigit(t[0][0]) ? t[0] : "";
    } }

    static Font StatusSchrift { get { return Theme.Text(13.0f, FontStyle.Bold); } }
    static Font ZahlSchrift { get { return Theme.Titel(22f, true); } }

    /// <summary>
    /// Joins two half-circle arcs whose diameter is the shorter side; CloseFigure adds the straight
    /// edges. A 120×28 rectangle gets arcs at x and at Right−28.
    /// </summary>
    static GraphicsPath Kapsel(Rectangle r) {
        GraphicsPath p = new GraphicsPath();
        int d = Math.Min(r.Height, r.Width);
        p.AddArc(r.X, r.Y, d, d, 90, 180);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        p.CloseFigure();
        return p;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; Theme.Quality(g); Rectangle r = ClientRectangle;
        // Färbung: gewählt = deutliche Bronze, Zeiger = Mahagoni, sonst Stein.
        Color links = Gewaehlt ? Color.FromArgb(246, 58, 43, 24) : (Hover ? Color.FromArgb(236, 38, 31, 20) : Color.FromArgb(216, 22, 18, 13));
        Color rechts = Gewaehlt ? Color.FromArgb(238, 30, 24, 15) : (Hover ? Color.FromArgb(232, 26, 21, 14) : Color.FromArgb(212, 16, 13, 9));
        SmoothingMode sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset keeps the antialiased 1-pixel outline from being cut off at the
        // control's edge.
        using (GraphicsPath gp = Theme.Rund(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), Theme.S(8))) {
            using (LinearGradientBrush gb = new LinearGradientBrush(r, links, rechts, LinearGradientMode.Horizontal))
                g.FillPath(gb, gp);
            if (Gewaehlt) {      // aktive Zeile: Bronze-Querbalken links
                // The old clip is saved and restored so the gold bar follows the rounded left
                // corners and later drawing is not clipped.
                Region alt = g.Clip;
                g.SetClip(gp, CombineMode.Intersect);
                using (Brush b = new SolidBrush(Theme.Gold)) g.FillRectangle(b, 0, 0, Theme.S(5), r.Height);
                g.Clip = alt; alt.Dispose();
            }
            using (Pen pen = new Pen(Gewaehlt ? Theme.Gold : (Hover ? Theme.Bronze : Color.FromArgb(160, Theme.Haar)), 1f))
                g.DrawPath(pen, gp);
        }
        g.SmoothingMode = sm;

        // Punkt
        int punkt = Theme.S(24), punktY = (r.Height - punkt) / 2;
        Theme.Punkt(g, new Rectangle(Theme.S(20), punktY, punkt, punkt), Zustand == Lampe.An ? Theme.ZustandBereit : (Zustand == Lampe.Fehler ? Theme.ZustandFehler : (Zustand == Lampe.Warten ? Theme.ZustandWarten : Theme.Matt)));
        // Name
        int x0 = Theme.S(58), nameBreite = Theme.S(588) - x0;
        // The name fills the top 56% of the row, aligned to its bottom, and the subtitle starts at
        // 60%, leaving a small gap between them.
        Theme.Schrift(g, Text, Theme.Titel(23f, true), Gewaehlt ? Theme.Gold : Theme.LabelHell, new Rectangle(x0, 0, nameBreite, r.Height * 56 / 100), StringAlignment.Near, StringAlignment.Far, true, false, false);
        Theme.Schrift(g, Unter, Theme.Text(14f, FontStyle.Regular), Color.FromArgb(206, 192, 158), new Rectangle(x0, r.Height * 60 / 100, nameBreite, r.Height * 40 / 100), StringAlignment.Near, StringAlignment.Near, true, false, false);
        // Status-Kapsel
        int kx = Theme.S(600), kr = Theme.S(800), kh = Theme.S(28);
        // The capsule is the text width plus S(28) padding, capped so it ends S(10) before the
        // player column. The next line keeps it at least as wide as it is high. At scale 1,
        // 60-pixel text gives 88; 300-pixel text is capped at 190.
        int kb = Math.Min(kr - kx - Theme.S(10), (int)Theme.Mass(g, Status ?? "", StatusSchrift, 100000, false).Width + Theme.S(28));
        Rectangle kap = new Rectangle(kx, (r.Height - kh) / 2, Math.Max(kh, kb), kh);
        using (GraphicsPath kg = Kapsel(kap)) {
            using (Brush b = new SolidBrush(Color.FromArgb(Gewaehlt ? 62 : 44, StatusFarbe))) g.FillPath(b, kg);
            using (Pen pen = new Pen(Color.FromArgb(Gewaehlt ? 190 : 120, StatusFarbe), Math.Max(1f, Theme.S(1)))) g.DrawPath(pen, kg);
        }
        Theme.Schrift(g, Status, StatusSchrift, StatusFarbe, kap, StringAlignment.Center, StringAlignment.Center, false, false, false);
        // Spielerzahl
        Rectangle sp = new Rectangle(kr, 0, r.Width - kr - Theme.S(14), r.Height);
        // A numeric prefix is drawn large, with the word "Spieler" placed after its measured
        // width. Otherwise the whole Spieler string is drawn in a single font.
        if (Zahl.Length > 0) {
            int zb = (int)Theme.Mass(g, Zahl, ZahlSchrift, 100000, false).Width + Theme.S(6);
            Theme.Schrift(g, Zahl, ZahlSchrift, Gewaehlt ? Theme.Gold : Theme.LabelHell, new Rectangle(sp.X, 0, zb, r.Height), StringAlignment.Near, StringAlignment.Center, true, false, false);
            Theme.Schrift(g, "Spieler", Theme.Text(13f, FontStyle.Regular), Theme.LabelMatt, new Rectangle(sp.X + zb, 0, sp.Width - zb, r.Height), StringAlignment.Near, StringAlignment.Center, false, false, false);
        } else Theme.Schrift(g, Spieler, Theme.Text(16f, FontStyle.Regular), Theme.LabelMatt, sp, StringAlignment.Near, StringAlignment.Center, true, false, false);
    }

    public override int WunschBreite(Graphics g) {
        // Each column's need is added to the current Width as its overflow beyond the next
        // column's start, so it can also be negative. The name's right edge is compared with
        // S(600), and the status line compares with S(800) the same way. The player column is
        // measured in absolute terms.
        int breiteName = Theme.S(58) + (int)Math.Max(Theme.Mass(g, Text ?? "", Theme.Titel(23f, true), 100000, false).Width, Theme.Mass(g, Unter ?? "", Theme.Text(14f, FontStyle.Regular), 100000, false).Width) + Theme.S(12) + Width - Theme.S(600);
        int breiteStatus = Theme.S(600) + (int)Theme.Mass(g, Status ?? "", StatusSchrift, 100000, false).Width + Theme.S(28) + Theme.S(10) + Width - Theme.S(800);
        int breiteSpieler = Theme.S(800) + Theme.S(14);
        if (Zahl.Length > 0) breiteSpieler += (int)Theme.Mass(g, Zahl, ZahlSchrift, 100000, false).Width + Theme.S(6) + (int)Theme.Mass(g, "Spieler", Theme.Text(13f, FontStyle.Regular), 100000, false).Width;
        else breiteSpieler += (int)Theme.Mass(g, Spieler ?? "", Theme.Text(16f, FontStyle.Regular), 100000, false).Width;
        // The widest of the three requirements wins.
        return Math.Max(breiteName, Math.Max(breiteStatus, breiteSpieler));
    }
}
}

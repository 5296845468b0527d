using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BrataDex {
    // ==============================================================
    // DAS SPIELFENSTER
    // Gelesen wird allein das Spielfenster. Das Betriebssystem malt das Spiel
    // in einen Speicher (PrintWindow) — kein Bildschirmschnappschuss.
    // ==============================================================
    static class Spielfenster {
        const uint GA_ROOT = 2;
        const uint PW_CLIENTONLY = 1, PW_RENDERFULLCONTENT = 2;
        const long JpegMax = 1945600;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc je, IntPtr wert);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr fenster);
        // Verkleinert = das Spiel hat nichts zu zeigen.
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr fenster);
        // Die Innenfläche des Spielfensters (ohne Rahmen und Titelleiste).
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr fenster, out RECT r);
        // Der äußere Rahmen.
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr fenster, out RECT r);
        // Das oberste Fenster, zu dem ein Fenster gehört.
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr fenster, uint art);
        // Das Fenster von innen malen lassen — nicht vom Bildschirm abnehmen.
        [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr fenster, IntPtr dc, uint art);

        // Welcher Prozess zu einem Fenster gehört.
        public static int ProzessVon(IntPtr fenster) {
            uint v;
            GetWindowThreadProcessId(fenster, out v);
            return (int) v;
        }

        // Das Fenster der Spielprozesse.
        // `vorne`: das gerade vordere Fenster. Gehört sein oberstes Fenster zu einem
        // der Spielprozesse, ist es das; sonst das sichtbare Spielfenster mit der
        // größten Innenfläche.
        public static IntPtr Finde(IntPtr vorne, ICollection<int> pids) {
            if (pids.Count == 0) return IntPtr.Zero;
            if (vorne != IntPtr.Zero) {
                IntPtr wurzel = GetAncestor(vorne, GA_ROOT);
                if (wurzel != IntPtr.Zero && pids.Contains(ProzessVon(wurzel))) return wurzel;
            }
            IntPtr best = IntPtr.Zero; long groesse = 0;
            EnumWindows(delegate(IntPtr f, IntPtr w) {
                if (!IsWindowVisible(f) || !pids.Contains(ProzessVon(f))) return true;
                RECT r;
                if (!GetClientRect(f, out r)) return true;
                long fl = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
                if (fl > groesse) { groesse = fl; best = f; }
                return true;
            }, IntPtr.Zero);
            return best;
        }

        // Der äußere Rahmen.
        public static Rectangle Rahmen(IntPtr fenster) {
            RECT r;
            if (fenster == IntPtr.Zero || !GetWindowRect(fenster, out r)) return Rectangle.Empty;
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        // ----------------------------------------------------------
        // DAS FOTO
        // `PrintWindow` malt die Innenfläche des Fensters in einen Speicher.
        // `null` — das Spiel ist nicht zu sehen: kein Fenster, verkleinert, zu klein
        // oder zu groß, oder was `PrintWindow` lieferte, ist nichts als schwarz.
        // ----------------------------------------------------------
        public static Bitmap Foto(IntPtr fenster) {
            if (fenster == IntPtr.Zero || IsIconic(fenster)) return null;
            RECT r;
            if (!GetClientRect(fenster, out r)) return null;
            int breit = r.Right - r.Left, hoch = r.Bottom - r.Top;
            if (breit < 16 || hoch < 16 || breit > 8192 || hoch > 8192) return null;
            var bild = new Bitmap(breit, hoch, PixelFormat.Format32bppRgb);
            bool geklappt;
            using (Graphics g = Graphics.FromImage(bild)) {
                IntPtr dc = g.GetHdc();
                try { geklappt = PrintWindow(fenster, dc, PW_CLIENTONLY | PW_RENDERFULLCONTENT); }
                finally { g.ReleaseHdc(dc); }
            }
            if (!geklappt || Schwarz(bild)) { bild.Dispose(); return null; }
            return bild;
        }

        static bool Schwarz(Bitmap b) {
            for (int x = 1; x < 9; x++)
                for (int y = 1; y < 9; y++) {
                    Color c = b.GetPixel(b.Width * x / 9, b.Height * y / 9);
                    if (c.R + c.G + c.B > 12) return false;
                }
            return true;
        }

        // ----------------------------------------------------------
        // DER ANHANG
        // Höchstens 1920 Pixel breit; die Güte sinkt, bis das JPEG unter die
        // Größengrenze passt — sonst `null`.
        // ----------------------------------------------------------
        public static byte[] Jpeg(Bitmap quelle) {
            Bitmap b = quelle;
            if (quelle.Width > 1920) {
                b = new Bitmap(1920, Math.Max(1, quelle.Height * 1920 / quelle.Width), PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(b)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(quelle, 0, 0, b.Width, b.Height);
                }
            }
            try {
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                foreach (long q in new long[] { 85, 70, 50 }) {
                    using (var m = new MemoryStream()) {
                        using (var p = new EncoderParameters(1)) {
                            p.Param[0] = new EncoderParameter(Encoder.Quality, q);
                            b.Save(m, codec, p);
                            if (m.Length < JpegMax) return m.ToArray();
                        }
                    }
                }
                return null;
            }
            finally { if (!ReferenceEquals(b, quelle)) b.Dispose(); }
        }

        delegate bool EnumWindowsProc(IntPtr fenster, IntPtr wert);
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    }
}

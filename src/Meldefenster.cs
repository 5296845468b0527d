using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BrataDex
{
    // ==============================================================
    // EIN PROBLEM MELDEN
    // Ein kleines Fenster im Stil der Frage: Beschreibung, das Bild des
    // Spielfensters, was angehängt wird, Senden und Abbrechen, darunter eine
    // Zeile für den Ausgang. Gesendet wird mit dem Zeichen der Sitzung an die
    // Meldestelle des Kontodienstes (`/verwaltung/melden`), im Hintergrund.
    // ==============================================================
    internal class Meldefenster : Frage
    {
        public const int LogZeilen = 200;

        readonly Bereich b;
        readonly string weg, launcherFassung, ordner;
        Bitmap foto;
        volatile bool sendet;

        internal readonly Textfeld eText = new Textfeld();
        internal readonly Vorschau vorschau = new Vorschau { LeerText = "Kein Bild des Spielfensters" };
        internal readonly Haken hBild = new Haken { Text = "Bild des Spielfensters anhängen" };
        internal readonly Haken hLog = new Haken { Text = "Spielprotokoll anhängen", An = true };
        internal readonly Schriftfeld lAusgang = new Schriftfeld
            { Text = "", Waagerecht = StringAlignment.Center, Senkrecht = StringAlignment.Center };
        internal readonly Knopf bSenden = new Knopf { Text = "Senden" };
        internal readonly Knopf bAbbrechen = new Knopf { Text = "Abbrechen" };

        // Grund, Rahmen, Titel und Größe (620 x 540) kommen von der Frage, ohne ihre Knöpfe.
        public Meldefenster(Bereich b, string weg, IntPtr spielfenster, string launcherFassung)
            : base("Ein Problem melden", "", 540)
        {
            // Null weg and launcher version become empty strings, so Inhalt never gets null for
            // them.
            this.b = b; this.weg = weg ?? ""; this.launcherFassung = launcherFassung ?? "";
            ordner = Spiellog.Ordner(spielfenster, b);

            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;   // von aus dem Spiel gerufen: auffindbar bleiben
            Text = Sprache.T("Ein Problem melden");

            var hinweis = new Schriftfeld
            {
                Text = "Beschreibe, was passiert ist und was du davor getan hast.",
                Farbe = Theme.LabelMatt, Senkrecht = StringAlignment.Center, Umbruch = false,
                Einpassen = true, Bounds = Theme.R(44, 76, 532, 24)
            };
            eText.Bounds = Theme.R(44, 104, 532, 132);
            eText.Feld.MaxLength = 4000;
            vorschau.Bounds = Theme.R(44, 252, 232, 131);
            hBild.Bounds = Theme.R(292, 256, 284, 28);
            hLog.Bounds = Theme.R(292, 292, 284, 28);
            var info = new Schriftfeld
            {
                Farbe = Theme.Matt, Schrift = Theme.Text(11.5f), Bounds = Theme.R(292, 328, 284, 56),
                Text = Spiellog.Dump(ordner) != null ? "Das Spielprotokoll nimmt das jüngste Absturzabbild mit."
                     : "Namen, Kennungen und Zugangsnummern werden aus dem Protokoll entfernt."
            };
            lAusgang.Bounds = Theme.R(44, 396, 532, 52);

            int bw = Theme.S(150), gap = Theme.S(10);
            // The two buttons and the gap are centred together. Unscaled, 150 + 10 + 150 = 310, so
            // x = (width - 310) / 2.
            int x = (ClientSize.Width - 2 * bw - gap) / 2;
            bSenden.Bounds = new Rectangle(x, ClientSize.Height - Theme.S(66), bw, Theme.S(46));
            bAbbrechen.Bounds = new Rectangle(x + bw + gap, ClientSize.Height - Theme.S(66), bw, Theme.S(46));
            bSenden.Click += (s, e) => Absenden();
            bAbbrechen.Click += (s, e) => Close();
            hBild.Geaendert += (s, e) => { vorschau.Matt = !hBild.An; vorschau.Invalidate(); };

            Controls.AddRange(new Control[] { hinweis, eText, vorschau, hBild, hLog, info, lAusgang, bSenden, bAbbrechen });

            BildSetzen(Spielfenster.Foto(spielfenster));
            // This only warns. Absenden checks the session again when sending.
            if (b == null || b.Sitzung == null)
                Sage("Zum Senden musst du angemeldet sein.", Theme.Warnung);
        }

        // Das Bild des Spielfensters (null: keines); der Haken folgt ihm.
        internal void BildSetzen(Bitmap bild)
        {
            Bitmap alt = foto;
            foto = bild;
            vorschau.Bild = bild;
            hBild.Enabled = bild != null;
            hBild.An = bild != null;
            vorschau.Matt = false;
            vorschau.Invalidate();
            // The old bitmap is disposed only after the preview shows the new one. Passing the
            // same instance again keeps it alive.
            if (alt != null && !ReferenceEquals(alt, bild)) alt.Dispose();
        }

        // Was die Zeile für den Ausgang gerade sagt.
        internal string Ausgang { get { return lAusgang.Text; } }
        // Eine Meldung ist unterwegs.
        internal bool Sendet { get { return sendet; } }

        void Sage(string text, Color farbe) { lAusgang.Farbe = farbe; lAusgang.Text = text; lAusgang.Invalidate(); }

        // ----------------------------------------------------------
        // SENDEN
        // Ohne Sitzung oder ohne Beschreibung geht nichts hinaus. Das Bild wird
        // hier (im Fenster-Thread, dem es gehört) zum JPEG, alles andere liest der
        // Hintergrund.
        // ----------------------------------------------------------
        internal void Absenden()
        {
            if (sendet) return;
            KontoSitzung s = b == null ? null : b.Sitzung;
            string text = eText.Wert.Trim();
            string adresse = Launcher.SupportAdresse(b);
            if (s == null || string.IsNullOrEmpty(s.Token))
            { Sage("Zum Senden musst du angemeldet sein. Es wurde nichts gesendet.", Theme.Rot); return; }
            if (text.Length == 0)
            { Sage("Bitte beschreibe zuerst das Problem.", Theme.Rot); eText.Feld.Focus(); return; }
            if (adresse == null)
            { Sage("Diese Welt nimmt keine Meldungen an.", Theme.Rot); return; }

            // The JPEG is encoded here on the window thread, before the worker starts. The worker
            // only gets the finished bytes and never touches foto.
            byte[] jpeg = hBild.An && foto != null ? Spielfenster.Jpeg(foto) : null;
            bool mitLog = hLog.An;
            // The token, text, log choice and image bytes are copied into locals first. The
            // background then reads no controls.
            string token = s.Token;
            // The flag is set before the thread starts, so a second click returns at the top of
            // Absenden. It is volatile because it is cleared on other threads.
            sendet = true;
            bSenden.Enabled = false;
            Sage("Die Meldung wird gesendet ...", Theme.Matt);
            var t = new Thread(() =>
            {
                KontoAntwort a;
                // Every exception becomes a failed KontoAntwort, so Fertig always receives a
                // result.
                try { a = KontoDienst.Rufe(adresse, "", Inhalt(weg, text, launcherFassung, ordner, mitLog, jpeg), token, 30000); }
                catch (Exception) { a = new KontoAntwort { Fehler = "Die Meldung konnte nicht gesendet werden." }; }
                // BeginInvoke throws InvalidOperationException once the window handle is gone. The
                // flag is then cleared here, because Fertig will not run.
                try { BeginInvoke((Action)(() => Fertig(a))); }
                catch (InvalidOperationException) { sendet = false; }
            }) { IsBackground = true, Name = "Meldung" };
            t.Start();
        }

        // Der Inhalt der Meldung: Bild, Protokoll und Abbild nur, wo gewählt und da.
        internal static Dictionary<string, object> Inhalt(string weg, string text, string launcherFassung,
            string ordner, bool mitLog, byte[] jpeg)
        {
            var d = new Dictionary<string, object>
            {
                {"weg", weg},
                {"text", text},
                {"launcher_version", launcherFassung},
                {"client_version", Spiellog.Version(ordner)}
            };
            if (jpeg != null) d["bild"] = Convert.ToBase64String(jpeg);
            if (mitLog)
            {
                // The dump is sent only together with the log, and each is added only when
                // Spiellog returns something.
                string log = Spiellog.Zeilen(ordner, LogZeilen);
                if (log != null) d["log"] = log;
                byte[] dump = Spiellog.DumpLesen(Spiellog.Dump(ordner));
                if (dump != null) d["dump"] = Convert.ToBase64String(dump);
            }
            return d;
        }

        void Fertig(KontoAntwort a)
        {
            // The flag is cleared first, even when the window is already disposed.
            sendet = false;
            if (IsDisposed) return;
            if (a.Ok)
            {
                string nr = a.Text("nummer");
                Sage(nr.Length > 0 ? "Danke, die Meldung ist angekommen. Nummer: " + nr
                                   : "Danke, die Meldung ist angekommen.", Theme.Gruen);
                bAbbrechen.Text = "Schließen";
                // Senden stays disabled after success, so the same report cannot go out twice.
                return;
            }
            bSenden.Enabled = true;
            // An expired session gets its own text. Other errors show Fehler, or Code when Fehler
            // is empty.
            if (a.Code == "sitzung_ungueltig")
                Sage("Die Anmeldung ist abgelaufen. Bitte melde dich neu an.", Theme.Rot);
            else
                Sage("Nicht gesendet: " + (a.Fehler.Length > 0 ? a.Fehler : a.Code), Theme.Rot);
        }

        // ----------------------------------------------------------
        // ZEIGEN
        // ----------------------------------------------------------
        public void Zeigen(Form owner)
        {
            // Centring on the owner happens only when the owner is visible and not minimized.
            // Otherwise the CenterScreen position from the constructor stays.
            if (owner != null && owner.Visible && owner.WindowState != FormWindowState.Minimized)
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);
            }
            if (owner != null) Show(owner); else Show();
            Vorholen();
        }

        // Nach vorn: aus dem Spiel gerufen liegt das Spiel noch darüber.
        public void Vorholen()
        {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            // Switching TopMost on and straight off lifts the window above the game without
            // keeping it topmost.
            TopMost = true;
            TopMost = false;
            Activate();
            eText.Feld.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The preview lets go of the image before it is disposed, so it never paints a
            // disposed bitmap.
            vorschau.Bild = null;
            if (foto != null) { foto.Dispose(); foto = null; }
        }
    }
}

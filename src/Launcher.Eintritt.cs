/*
 * Builds the round header buttons with hand-drawn tooltips, runs cross-fades between views and
 * handles the launcher's start from the command line. SpielerEintritt reads the switches and picks
 * one of four paths: screenshots or a layout check, a motion test, a windowless update or news run
 * that reports to the console, or the normal window. The windowless paths poll
 * update.Schnappschuss() in a loop and turn the observed state into an exit code, 0 for success
 * and 1 for failure or timeout.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BrataDex
{
    internal partial class Launcher : Form
    {
        // ---- Kopf: die runden Knöpfe oben rechts ----

        private void BaueKopf()
        {
            // OwnerDraw lets Popup and Draw below size and paint every tooltip with the same
            // helpers that KopfBild uses for its screenshot.
            tipp = new ToolTip { OwnerDraw = true, InitialDelay = 400 };
            tipp.Popup += delegate (object s, PopupEventArgs e) { e.ToolTipSize = TippMass(tipp.GetToolTip(e.AssociatedControl)); };
            tipp.Draw += delegate (object s, DrawToolTipEventArgs e) { TippMalen(e.Graphics, e.Bounds, e.ToolTipText); };
            discordEinladung = Ini("discord", "");
            // Buttons are listed left to right; KopfLegen places them from the right, so the close
            // button ends up rightmost.
            kDiscord = KopfKnopfNeu(KopfZeichen.Chat, "Discord", delegate
            {
                // A failure to open the invitation is caught and ignored, so a click never takes
                // the launcher down.
                try { using (Process.Start(discordEinladung)) { } }   // null, wenn ein laufender Browser die Adresse übernimmt
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            });
            kEinstellungen = KopfKnopfNeu(KopfZeichen.Zahnrad, "Settings", delegate { OptionenUmschalten(); });
            kKlein = KopfKnopfNeu(KopfZeichen.Minimieren, "Minimize", delegate { WindowState = FormWindowState.Minimized; });
            kSchliessen = KopfKnopfNeu(KopfZeichen.Schliessen, "Close", delegate { Close(); });
            KopfLegen();
            TippsSetzen();
        }

        private KopfKnopf KopfKnopfNeu(KopfZeichen zeichen, string tippText, EventHandler tun)
        {
            KopfKnopf k = new KopfKnopf { Zeichen = zeichen, Tipp = tippText };
            k.Click += tun;
            kopf.Add(k);
            Controls.Add(k);
            return k;
        }

        // Von rechts nach links; Discord nur mit einer gültigen Einladung.
        private void KopfLegen()
        {
            bool mitDiscord = discordEinladung != null && DiscordForm.IsMatch(discordEinladung);
            kDiscord.Visible = mitDiscord;
            // x runs leftwards from the right edge; each button takes KopfD and then KopfLuft of
            // space.
            int x = BreiteLogisch - KopfRand;
            for (int i = kopf.Count - 1; i >= 0; i--)
            {
                // A hidden chat button is skipped entirely, so it leaves no gap and the settings
                // button moves to its place.
                if (kopf[i] == kDiscord && !mitDiscord) continue;
                x -= KopfD;
                kopf[i].Bounds = Theme.R(x, KopfY, KopfD, KopfD);
                x -= KopfLuft;
            }
        }

        private void TippsSetzen()
        {
            // Without BaueKopf having run there is nothing to label.
            if (tipp == null) return;
            foreach (KopfKnopf k in kopf)
                tipp.SetToolTip(k, Sprache.T(k.Tipp));
        }

        private static Font TippSchrift { get { return Theme.Text(12f, FontStyle.Regular); } }

        // Die Größe eines Tipps, dessen Text schon übersetzt ist.
        private static Size TippMass(string text)
        {
            // Text wraps at 400 wide; the tooltip adds 20 across and 12 down as padding.
            SizeF m = Theme.Mass(Theme.Messer, text ?? "", TippSchrift, Theme.S(400), true);
            return new Size((int)Math.Ceiling(m.Width) + Theme.S(20), (int)Math.Ceiling(m.Height) + Theme.S(12));
        }

        private static void TippMalen(Graphics g, Rectangle r, string text)
        {
            using (Brush b = new SolidBrush(Theme.Nacht)) g.FillRectangle(b, r);
            using (Pen p = new Pen(Theme.Bronze)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            Theme.Schrift(g, text, TippSchrift, Theme.Pergament, r, StringAlignment.Center, StringAlignment.Center, false, false, true);
        }

        // Zwei Bilder des Kopfes: mit dem Tipp der Einstellungen und mit dem Discord-Knopf.
        private void KopfBild(string datei, string mitTipp, string mitDiscord)
        {
            // Pending paints are processed first so the capture shows the current layout.
            Application.DoEvents();
            using (Bitmap bild = Blende.Bild(this))
            {
                string text = Sprache.T(kEinstellungen.Tipp);
                Size m = TippMass(text);
                // The tooltip sits 6 below the settings button and left-aligned with it, but is
                // moved left to keep 4 of space at the right edge.
                Rectangle r = new Rectangle(Math.Min(kEinstellungen.Left, Width - m.Width - Theme.S(4)),
                                            kEinstellungen.Bottom + Theme.S(6), m.Width, m.Height);
                using (Graphics g = Graphics.FromImage(bild)) TippMalen(g, r, text);
                bild.Save(BildName(datei, mitTipp), ImageFormat.Png);
            }
            // The chat button is shown only with a matching invitation, so a valid one is set just
            // for the second image and the previous value and layout are restored afterwards.
            string vorher = discordEinladung;
            discordEinladung = "https://discord.gg/bratadex";
            KopfLegen();
            Foto(datei, mitDiscord);
            discordEinladung = vorher;
            KopfLegen();
        }

        // Legt ein Bild der alten Ansicht über sie und wechselt sofort darunter.
        private void Ueberblenden(Control quelle, Action wechsel)
        {
            // Any fade still running is ended first, so only one overlay is ever in use.
            BlendeEnden();
            // Without animation, or with the window hidden or minimised, no overlay is made and
            // the switch happens at once.
            if (Takt.Erlaubt && Visible && WindowState != FormWindowState.Minimized)
            {
                Control q = quelle ?? this;
                if (blende == null) blende = new Blende();
                // The overlay covers either the whole client area or just the source control,
                // converted from screen to form coordinates.
                blende.Bounds = q == this ? ClientRectangle : RectangleToClient(q.RectangleToScreen(q.ClientRectangle));
                Controls.Add(blende);
                // BlendeBeginnen is called before wechsel, while the old view is still in place.
                BlendeBeginnen(blendeNr, q, quelle);
            }
            // Runs in every case, with or without an overlay.
            wechsel();
        }

        // ---- Eintritt: Main hat die Schalter schon geprüft ----

        private static int SpielerEintritt(string[] argv)
        {
            string ziel = Wert(argv, "--ziel"), quelle = Wert(argv, "--quelle"), dokumente = Wert(argv, "--dokumente");
            // The target folder is made absolute and marked as redirected.
            if (ziel != null) { Orte.Wurzel = Path.GetFullPath(ziel); Orte.Umgelenkt = true; }
            if (quelle != null) Orte.Quelle = quelle;
            if (dokumente != null) Dokumente.PruefPfad = dokumente;
            SpracheVorgabe = Wert(argv, "--sprache");
            long frei;
            // Missing or unparsable numbers fall back to -1 for frei and vollNach and to 120 s for
            // the wait.
            if (!long.TryParse(Wert(argv, "--frei"), out frei)) frei = -1;
            int vollNach, warten;
            if (!int.TryParse(Wert(argv, "--voll-nach"), out vollNach)) vollNach = -1;
            if (!int.TryParse(Wert(argv, "--ablauf-warten"), out warten)) warten = 120;
            string bilder = Wert(argv, "--screenshot");

            // Screenshots and the layout check share one window; with only screenshots the exit
            // code is always 0.
            if (bilder != null || argv.Contains("--layout"))
            {
                Bildschirmlos = true;
                using (Launcher l = new Launcher(Orte.Wurzel))
                {
                    if (bilder != null) { l.Show(); l.SpielerBilder(bilder); }
                    if (!argv.Contains("--layout")) return 0;
                    List<string> fehler = l.LayoutFehler();
                    foreach (string f in fehler) Console.WriteLine(f);
                    // Every layout error is printed, and any error makes the exit code 1.
                    return fehler.Count == 0 ? 0 : 1;
                }
            }
            if (argv.Contains("--bewegung"))
            {
                Launcher l = new Launcher(Orte.Wurzel);
                // A 600 ms timer steps the test between a simulated download of 12 MiB of 48 MiB
                // (12L << 20 bytes and 48L << 20) and the ready state.
                Bewegungsprobe p = new Bewegungsprobe
                {
                    fenster = l,
                    uhr = new System.Windows.Forms.Timer { Interval = 600 },
                    laedt = new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Geladen = 12L << 20, Gesamt = 48L << 20 },
                    bereit = new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit }
                };
                p.ist = p.Ist;
                p.uhr.Tick += p.Schritt;
                l.Shown += p.Starte;
                Application.Run(l);
                // The exit code after the window closes is 1 as soon as any step counted as bad.
                return p.schlecht == 0 ? 0 : 1;
            }
            if (argv.Any(a => a.StartsWith("--ablauf")) || argv.Contains("--neuigkeiten-pruefen"))
            {
                Unsichtbar = true;
                Launcher l = new Launcher(Orte.Wurzel);
                string konto = Wert(argv, "--ablauf-konto");
                // The value is split at its first colon, so the part after it may contain further
                // colons.
                if (konto != null && konto.Contains(':'))
                {
                    KontoAntwort a = KontoDienst.Rufe(l.Dev.KontoBasis, "/anmelden", new Dictionary<string, object>
                        { { "name", konto.Substring(0, konto.IndexOf(':')) }, { "passwort", konto.Substring(konto.IndexOf(':') + 1) }, { "bleiben", false } },
                        null, 8000);
                    Console.WriteLine("Anmeldung: " + (a.Ok ? "ok" : a.Code + " " + a.Fehler));
                    // Only a successful login leaves a session behind; a failed one is printed and
                    // the run continues without it.
                    if (a.Ok) l.Dev.Sitzung = new KontoSitzung { Token = a.Text("token"), Name = a.Text("name"), Konto = a.Zahl("konto"), Url = l.Dev.KontoBasis };
                }
                l.SpielerStarten(argv, frei, vollNach);
                // The news check and the update run each return their own exit code.
                return argv.Contains("--neuigkeiten-pruefen") ? l.NeuigkeitenPruefen(warten) : l.Ablauf(warten, argv.Contains("--ablauf-reparieren"));
            }

            Launcher fenster = new Launcher(Orte.Wurzel);
            string nachUpdate = Wert(argv, "--nach-update");
            if (nachUpdate != null)
                fenster.Shown += delegate
                {
                    // Once the window is shown, the named event from the switch value is set, so a
                    // process waiting on that name sees the window appeared.
                    using (EventWaitHandle e = new EventWaitHandle(false, EventResetMode.ManualReset, Aktualisierer.StartZeichen(nachUpdate)))
                        e.Set();
                };
            fenster.SpielerStarten(argv, frei, vollNach);
            Application.Run(fenster);
            return 0;
        }

        // Der Updater ohne Fenster: jede neue Lage auf die Konsole, Ende bei Bereit, Fehler oder Anmeldung.
        private int Ablauf(int warten, bool reparieren)
        {
            // Polls every 100 ms until the wait runs out, and prints a state only when it differs
            // from the previous one.
            Stopwatch uhr = Stopwatch.StartNew();
            Aktualisierer.Lage? vorige = null;
            int alterBericht = -1;
            while (uhr.Elapsed.TotalSeconds < warten)
            {
                Application.DoEvents();
                Aktualisierer.Bild b = update.Schnappschuss();
                if (b.Lage != vorige)
                {
                    vorige = b.Lage;
                    Console.WriteLine(b.Lage + (b.Lage == Aktualisierer.Lage.Fehler ? " " + b.Art + " " + b.Technik : ""));
                }
                // An error or a login request ends the run with 1 at once.
                if (b.Lage == Aktualisierer.Lage.Fehler || b.Lage == Aktualisierer.Lage.Anmeldung) return 1;
                if (b.Lage == Aktualisierer.Lage.Bereit)
                {
                    if (!reparieren) return 0;
                    if (alterBericht < 0)
                    {
                        // On the first ready state the number of the current report (0 if none) is
                        // kept and a repair is started.
                        alterBericht = b.Bericht == null ? 0 : b.Bericht.Nummer;
                        update.Reparieren();
                    }
                    else if (b.Bericht != null && b.Bericht.Nummer != alterBericht && b.Bericht.Fertig)
                    {
                        foreach (string z in b.Bericht.Zeilen()) Console.WriteLine(z);
                        return b.Bericht.Fehlgeschlagen == 0 ? 0 : 1;
                    }
                }
                Thread.Sleep(100);
            }
            Console.WriteLine("Zeit abgelaufen nach " + warten + " s");
            return 1;
        }

        // Wartet auf den ersten Versuch, die Neuigkeiten zu holen, und nennt ihre Titel.
        private int NeuigkeitenPruefen(int warten)
        {
            Stopwatch uhr = Stopwatch.StartNew();
            // NeuigkeitenVersuche stays 0 until the first attempt to fetch the news, so the loop
            // waits for that or for the timeout.
            while (update.Schnappschuss().NeuigkeitenVersuche == 0)
            {
                if (uhr.Elapsed.TotalSeconds >= warten) { Console.WriteLine("Zeit abgelaufen nach " + warten + " s"); return 1; }
                Thread.Sleep(100);
            }
            NeuigkeitenLaden();
            for (int i = 0; i < neuigkeiten.Anzahl; i++) Console.WriteLine(neuigkeiten.TitelVon(i));
            // Missing news after that attempt gives exit code 1 even when titles were printed.
            bool fehlen = update.Schnappschuss().NeuigkeitenFehlen;
            Console.WriteLine(fehlen ? "Neuigkeiten fehlen" : "Neuigkeiten: " + neuigkeiten.Anzahl);
            return fehlen ? 1 : 0;
        }
    }
}

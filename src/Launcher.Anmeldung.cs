/*
 * Drives the launcher's world page and sign-in column: keyboard handling, choosing and entering a
 * world, starting the game client and switching what the sign-in column shows. SpielStarten checks
 * sign-in, readiness and the Documents folder, then in background work fetches a game session when
 * the world needs one, builds the client command line through ClientArgumente and Zitat, and
 * starts the process, while a follow-up delegate reacts to refusals. The column's state lives in
 * anzeige, anzeigeWelt and the kontoLage fields, and ZeigeAnzeige rebuilds it from an empty state
 * on each switch. AnmeldeWelt decides whose sign-in the column shows, and most column methods go
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrataDex
{
    partial class Launcher : Form
    {
        /// <summary>
        /// The views the sign-in column can show; anzeige holds the current one, and ZeigeAnzeige,
        /// SpalteSetzen and the click handlers switch between them.
        /// </summary>
        enum Anzeige { Anmelden, Registrieren, Angemeldet, Vergessen, Zuruecksetzen, Rechnung, Passwort, Email, EmailCode, Warteliste, Meldung }

        /// <summary>
        /// Keys are checked in a fixed order: Esc for the player part first, then the world page
        /// (only while beschaeftigt is 0), then the news page; whatever is not consumed goes to the
        /// base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc: erst der Spieler-Teil, dann die Seiten.
            if (keyData == Keys.Escape && EscSpieler()) return true;
            // Welten-Seite: Pfeile, Pos1 und Ende wählen die Welt, Enter betritt sie, Esc führt
            // zurück; steht der Fokus auf einer Fläche, gehört ihr Enter.
            if (aktuelleSeite != null && aktuelleSeite.Schluessel == "welten" && aktuelleSeite.Visible && beschaeftigt == 0)
            {
                // When focus sits on a Flaeche that is a tab stop, Enter is left to that control
                // instead of entering the world.
                bool imMenue = ActiveControl is Flaeche && ((Flaeche)ActiveControl).TabStop;
                switch (keyData)
                {
                    // Left and Right are not taken here; break lets them fall through to the base
                    // handler.
                    case Keys.Left: break;
                    case Keys.Right: break;
                    case Keys.Up: WeltPerTaste(-1); return true;
                    case Keys.Down: WeltPerTaste(1); return true;
                    case Keys.Home: WeltPerTaste(int.MinValue); return true;
                    case Keys.End: WeltPerTaste(int.MaxValue); return true;
                    case Keys.Escape: ZeigeSeite(SeiteStart); return true;
                    // Enter presses bBetreten only when it is enabled and focus is not on a menu
                    // surface; otherwise break passes the key on to the base handler.
                    case Keys.Enter: if (!imMenue && bBetreten.Enabled) { bBetreten.Druecke(); return true; } break;
                }
            }
            // On the news page only Esc is handled, leading back to the start page.
            if (aktuelleSeite != null && aktuelleSeite.Schluessel == "neuigkeiten" && aktuelleSeite.Visible
                && keyData == Keys.Escape) { ZeigeSeite(SeiteStart); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Eine Zeile der Welten-Seite: Klick wählt die Welt, Doppelklick betritt sie.
        WeltZeile Weltzeile(Seite s, Func<int, int, int, int, Rectangle> ort, string titel, int y,
            Func<Bereich> welt)
        {
            var z = new WeltZeile { Text = titel };
            z.Bounds = ort(40, y, 1020, 88);
            // welt is a function evaluated on each click, so the row selects whatever world it
            // returns at that moment; clearing weltenNotiz lets the hint fall back to the world's
            // own.
            z.Click += delegate { WaehleWelt(welt()); weltenNotiz = ""; WeltenHinweisSetzen(); };
            // A double click enters only while bBetreten is enabled, the same guard the Enter key
            // uses.
            z.DoubleClick += delegate { if (bBetreten.Enabled) Betreten(); };
            s.Controls.Add(z);
            return z;
        }

        /// <summary>
        /// Shows the world page; a non-empty notiz replaces the world's hint until a row is clicked
        /// or the world is entered, and null is treated as empty.
        /// </summary>
        public void WeltenZeigen(string notiz = "")
        {
            weltenNotiz = notiz ?? "";
            ZeigeSeite(SeiteWelten);
            WeltenHinweisSetzen();
        }

        /// <summary>
        /// Takes the hint from the active world's Lage unless weltenNotiz holds text, then
        /// refreshes the buttons through KnoepfeSetzen.
        /// </summary>
        void WeltenHinweisSetzen()
        {
            var l = LageVon(Aktiv, zustand);
            weltenHinweis.Text = weltenNotiz.Length > 0 ? weltenNotiz : l.Hinweis;
            weltenHinweis.Invalidate();
            KnoepfeSetzen();
        }

        void WeltenKopfSetzen(Zustand z)
        {
            // The header names the session of AnmeldeWelt, which need not be the marked world; the
            // hint is refreshed only while the world page is the current one.
            var welt = AnmeldeWelt(); var s = welt == null ? null : welt.Sitzung;
            weltenWer.Text = s != null ? "Angemeldet als " + s.Name : "Ohne Anmeldung";
            if (aktuelleSeite != null && aktuelleSeite.Schluessel == "welten") WeltenHinweisSetzen();
        }

        /// <summary>
        /// Enter path for the marked world: a world that needs an account sends the user to the
        /// sign-in on the start page, a world that is not enterable is ignored without a message,
        /// otherwise note and hint are cleared and the main client is started.
        /// </summary>
        void Betreten()
        {
            var l = LageVon(Aktiv, zustand);
            if (l.BrauchtKonto)
            {
                // Die Anmeldung steht auf der Startseite.
                Sage("Erst anmelden: Diese Welt verlangt ein Konto.");
                ZeigeSeite(SeiteStart);
                ZurAnmeldung(Aktiv.Titel + " verlangt ein Konto. Bitte anmelden.", Theme.Warnung);
                return;
            }
            if (!l.Betretbar) return;
            weltenNotiz = "";
            weltenHinweis.Text = "";
            SpielStarten(false);
        }

        /// <summary>
        /// Builds the raw argument list for world b; SpielStarten quotes each entry with Zitat
        /// before joining them. Without konto the ini entry is used (default StandardKonto),
        /// without sid a fresh GUID.
        /// </summary>
        public List<string> ClientArgumente(Bereich b, string konto = null, string sid = null)
        {
            // Ports are loaded first because Login and ChatPort are read below.
            b.LadePorts();
            // Size comes from the ini as WIDTHxHEIGHT: 1600x900 gives -w 1600 -h 900; a value
            // without x becomes the whole width and the height stays 720.
            var fenster = Ini("fenster", "1280x720").Split('x');
            // Der Client bekommt die Sprache des Launchers.
            string sprache = Sprache.Code;
            // A remote world uses its client address, a local one loopback; the same ip serves
            // both the login endpoint (ip:Login) and -bica.
            string ip = b.Entfernt ? b.ClientAdresse() : "127.0.0.1";
            var args = new List<string> { "-ip", ip + ":" + b.Login,
                "-bica", ip, "-bicp", b.ChatPort.ToString() };
            // Rootkey aus launcher.ini, sonst der eingebaute.
            string rk = RootKey();
            // -rootkey is added only when RootKey yields non-empty text.
            if (rk.Length > 0) { args.Add("-rootkey"); args.Add(rk); }
            args.AddRange(new[] {
                "-uid", "0", "-accid", konto ?? Ini("konto", StandardKonto),
                "-sid", sid ?? Guid.NewGuid().ToString(),
                "-w", fenster[0], "-h", fenster.Length > 1 ? fenster[1] : "720",
                "-language", sprache, "-serverlanguage", sprache,
                "-instanceid", "815", "-standalone"
            });
            // World-specific support arguments come last, after the fixed set.
            args.AddRange(SupportArgumente(b));
            return args;
        }

        public string RootKey()
        {
            // launcher.ini gewinnt; sonst der eingebaute Schlüssel.
            string ini = Ini("rootkey", "");
            if (ini.Length > 0) return ini;
            return SpielerRootKey;
        }

        // Jedes weitere Fenster braucht ein eigenes Konto — der Charakter folgt der accid.
        public string KontoWeiteresFenster(int n)
        {
            // A non-numeric ini account falls back to StandardKonto, and the window number is
            // added: konto 1000 with n 2 gives 1002. FreiesWeiteresFenster starts at 1, so an
            // extra window never gets the base account itself.
            long basis; if (!long.TryParse(Ini("konto", StandardKonto), out basis)) basis = long.Parse(StandardKonto);
            return (basis + n).ToString();
        }

        /// <summary>
        /// Finds the smallest number from 1 upward that is not in weitereFenster or whose process
        /// has exited. Example: 1 running and 2 exited gives 2; 1 and 2 running gives 3. Numbers
        /// are reused once their process ends.
        /// </summary>
        int FreiesWeiteresFenster()
        {
            int n = 1;
            Process p;
            while (weitereFenster.TryGetValue(n, out p) && !p.HasExited) n++;
            return n;
        }

        // Startet den Client der markierten Welt; ein weiteres Fenster bekommt ein eigenes Konto.
        void SpielStarten(bool weiteres)
        {
            // The world is captured once, so a later change of Aktiv does not affect this start.
            var b = Aktiv;
            // Test braucht kein Konto; Alpha: Login-Pflicht nach Sitzung (Bereich.LoginPflicht)
            bool login = b.LoginPflicht;
            if (login && b.Sitzung == null)
            {
                Sage("Erst anmelden: Diese Welt verlangt ein Konto.");
                ZeigeSeite(SeiteStart); ZurAnmeldung("Bitte zuerst anmelden.", Theme.Warnung);
                return;
            }
            // Mit Login-Pflicht gibt es kein weiteres Fenster.
            if (login && weiteres) { Sage("Ein weiteres Fenster braucht hier ein eigenes Konto."); return; }
            // The checks run in this order before any background work: sign-in, extra-window rule,
            // game readiness, Documents folder; any failure ends the start here.
            if (!SpielBereit) { Sage("Das Spiel wird noch geladen."); return; }
            if (!DokumenteGut()) return;
            // These locals are set inside the work delegate and read in the follow-up delegate,
            // carrying the outcome between the two.
            bool verloren = false, emailNoetig = false, warteliste = false;
            string verlorenText = ""; KontoAntwort abgelehnt = null;
            KontoAntwort gewaehrt = null;
            Arbeit(weiteres ? "Starte weiteres Spielfenster ..." : "Starte " + b.Titel + " ...",
            () =>
            {
                // Im Hintergrund: erst prüfen, ob das Spiel startbereit ist.
                if (update != null)
                {
                    string start = update.StartPruefen();
                    // If the game is not ready to start, update.Anstossen is called and the
                    // returned reason is thrown, which aborts the start.
                    if (start != null) { update.Anstossen(); throw new InvalidOperationException(start); }
                }
                // Mit Login-Pflicht holt der Start eine Spielsitzung.
                string konto = null, sid = null;
                if (login)
                {
                    var antwort = SpielSitzungHolen(b);
                    // E-mail and waiting-list refusals return without throwing, so the follow-up
                    // can show their own views instead of an error.
                    if (!antwort.Ok && antwort.Code == "email_noetig")
                    { emailNoetig = true; abgelehnt = antwort; Sage(EmailNoetigText); return; }
                    if (!antwort.Ok && antwort.Code == "warteliste")
                    { warteliste = true; Sage(WartelisteKurz); return; }
                    // Other refusals throw; verloren is set only when the server actually
                    // answered, so a connection failure does not lead to SitzungVerloren in the
                    // follow-up.
                    if (!antwort.Ok) { verloren = !antwort.KeineVerbindung; verlorenText = antwort.Fehler;
                        throw new InvalidOperationException(antwort.Fehler); }
                    // The granted answer is kept so the follow-up can store the e-mail state it
                    // may carry.
                    konto = antwort.Text("konto"); sid = antwort.Text("sid");
                    gewaehrt = antwort;
                }
                string exe = Path.Combine(b.ClientHeim, "dro_client.exe");
                if (!File.Exists(exe)) throw new FileNotFoundException("Client fehlt: " + exe);
                // The main window uses number 0; an extra window gets the next free number and an
                // account derived from it.
                int n = weiteres ? FreiesWeiteresFenster() : 0;
                if (weiteres) konto = KontoWeiteresFenster(n);
                // Creates the DSOClient folder under the temp path before launch; CreateDirectory
                // does nothing when it already exists.
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DSOClient"));
                var psi = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = b.ClientHeim, UseShellExecute = false,
                    Arguments = string.Join(" ", ClientArgumente(b, konto, sid).Select(Zitat).ToArray())
                };
                // The command line is recorded even when no process is started below.
                LetzteClientzeile = psi.Arguments;
                // Beim weiteren Fenster bleibt die Welt des ersten (spielWelt).
                if (!weiteres) spielWelt = b;
                // Without a screen or while invisible, no process is started, yet the success
                // message below is still sent.
                if (!Bildschirmlos && !Unsichtbar)
                {
                    var p = Process.Start(psi);
                    if (!weiteres) spielPid = p.Id;
                // Extra windows are tracked by number for FreiesWeiteresFenster; only the main
                // window is passed to AbsturzBeobachten.
                if (weiteres) weitereFenster[n] = p; else AbsturzBeobachten(p, b);
                }
                Sage("Spiel gestartet: " + b.Titel + (weiteres ? ", eigenes Konto " + konto + "." : "."));
            },
            () =>
            {
                // At most one of these outcome branches runs, checked in this order; the e-mail
                // state is stored only after a granted session.
                if (verloren) { SitzungVerloren(b, verlorenText); return; }
                // Abgelehntes Konto kann noch bestätigt werden: Feld und Hinweis dazu, Fenster bleibt offen.
                if (emailNoetig) { EmailNoetigZeigen(b, abgelehnt); return; }
                if (warteliste) { WartelisteZeigen(b); return; }
                // Meldet der Server den E-Mail-Stand, wird er in der Sitzung gemerkt.
                if (gewaehrt != null && b.Sitzung != null && (gewaehrt.Hat("email") || gewaehrt.Hat("email_bestaetigt")))
                {
                    b.Sitzung.NimmEmail(gewaehrt);
                    SitzungMerken(b);
                }
            });
        }

        // Der Satz zur Lage des Dokumente-Ordners.
        static string DokumenteSatz(Dokumente.Lage lage, string pfad)
        {
            // Maps the Lage to its sentence; every value other than KeinOrdner and Fehlt,
            // NichtSchreibbar included, gets the write message.
            switch (lage)
            {
                case Dokumente.Lage.KeinOrdner:
                    return "Windows reports no valid Documents folder. The game cannot start without it.";
                case Dokumente.Lage.Fehlt:
                    return "Your Documents folder does not exist: " + pfad;
                default:
                    return "The game cannot write to your Documents folder: " + pfad;
            }
        }

        // Prüft den Dokumente-Ordner vor dem Start; ohne Bildschirm wird nur die Sperre gemerkt.
        bool DokumenteGut()
        {
            // LetzteSperre is reset on every check, so it only describes the most recent one.
            string pfad; Dokumente.Lage lage = Dokumente.Pruefe(out pfad);
            LetzteSperre = null;
            if (lage == Dokumente.Lage.Gut) return true;
            // Nur bei Schreibschutz darf man trotzdem starten; sonst gibt es nur OK.
            bool nurOk = lage != Dokumente.Lage.NichtSchreibbar;
            // Headless or invisible runs never ask and never start with a failed folder check.
            if (Bildschirmlos || Unsichtbar)
            { LetzteSperre = lage + " " + pfad; return false; }
            using (Frage f = DokumenteFrage(lage, pfad))
            {
                f.ShowDialog(this);
                // Answer 0 is the first button; only the NichtSchreibbar dialog has "Start anyway"
                // there, and nurOk keeps the OK-only dialog's button 0 from counting.
                if (!nurOk && f.Antwort == 0) return true; // „Start anyway"
            }
            LetzteSperre = lage + " " + pfad;
            return false;
        }

        // Der Dialog zur Lage: bei Schreibschutz mit „Start anyway“, sonst nur OK.
        static Frage DokumenteFrage(Dokumente.Lage lage, string pfad)
        {
            // Each text goes through Sprache.T separately and the parts are joined with blank
            // lines.
            string text = Sprache.T(DokumenteSatz(lage, pfad)) + "\n\n" +
                Sprache.T(DokumenteWeg) + "\n\n" + Sprache.T(DokumenteOneDrive);
            return lage == Dokumente.Lage.NichtSchreibbar
                ? new Frage("Documents folder", text, 400, new[] { "Start anyway", "Cancel" })
                : new Frage("Documents folder", text, 400, new[] { "OK" });
        }

        // Bilder der beiden Dialoge.
        static void DokumenteBild(string datei)
        {
            // Renders the Fehlt and NichtSchreibbar dialogs to one PNG each, using a fixed example
            // path.
            foreach (var lage in new[] { Dokumente.Lage.Fehlt, Dokumente.Lage.NichtSchreibbar })
            {
                using (var f = DokumenteFrage(lage, @"D:\OneDrive\Documents"))
                {
                    // Abseits vom Schirm und ohne Taskleiste.
                    f.StartPosition = FormStartPosition.Manual;
                    // Placed left of the virtual screen by its own width plus 400 and fully
                    // transparent, so it can be shown and captured without being seen.
                    f.Location = new Point(SystemInformation.VirtualScreen.Left - f.Width - 400,
                        SystemInformation.VirtualScreen.Top);
                    f.Opacity = 0; f.ShowInTaskbar = false;
                    // DoEvents lets the form paint before Blende.Bild captures it.
                    f.Show(); Application.DoEvents();
                    using (var b = Blende.Bild(f))
                    {
                        b.Save(BildName(datei, lage == Dokumente.Lage.Fehlt ? "18_documents_fehlt" : "19_documents_schreibschutz"),
                            System.Drawing.Imaging.ImageFormat.Png); }
                }
            }
        }

        // Alle Texte, die DokumenteFrage zeigen kann.
        public static string[] DokumenteTexte()
        {
            // Lists every text DokumenteFrage can show; the sentences that contain a path are
            // built with an empty path or C:\a.
            return new[] { "Documents folder", "Start anyway", "Cancel",
                DokumenteWeg, DokumenteOneDrive,
                DokumenteSatz(Dokumente.Lage.KeinOrdner, ""),
                DokumenteSatz(Dokumente.Lage.Fehlt, @"C:\a"),
                DokumenteSatz(Dokumente.Lage.NichtSchreibbar, @"C:\a") };
        }

        // Ein Argument für die Kommandozeile des Clients, bei Bedarf in Anführungszeichen.
        public static string Zitat(string wert)
        {
            // Returns the value unchanged when it is non-empty and has no space, tab or quote;
            // otherwise it follows the usual Windows argument rules and wraps the result in
            // quotes, so an empty value becomes "".
            if (wert.Length > 0 && wert.IndexOf(' ') < 0 && wert.IndexOf('\t') < 0 && wert.IndexOf('"') < 0) return wert;
            // Backslashes before a quote are doubled and the quote escaped: a"b becomes a\"b, and
            // x\"y becomes x\\\"y.
            string s = Regex.Replace(wert, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\x y\
            // becomes C:\x y\\ before wrapping.
            s = Regex.Replace(s, @"(\\+)$", "$1$1");
            return "\"" + s + "\"";
        }

        // Sprache merken, setzen und die Neuigkeiten neu laden.
        void SpracheWaehlen(string code)
        {
            // The choice is stored in the ini before it is applied, then the UI texts and the news
            // follow the new language.
            IniSetze("sprache", code);
            Sprache.Setze(code);
            SpracheGewechselt();
            NeuigkeitenLaden();
            Invalidate(true);
        }

        // Die Welt, deren Anmeldung die Spalte zeigt: die markierte, wenn sie ein Konto verlangt,
        // sonst die erste eingerichtete mit Login-Pflicht.
        public Bereich AnmeldeWelt()
        {
            if (Aktiv.LoginPflicht) return Aktiv;   // z.B. Alpha geöffnet: Anmeldung der Alpha, nicht Dev
            // Checked in the fixed order Dev, Live, Test, counting only worlds that are set up and
            // have login duty; if none qualifies Dev is returned anyway, so callers always get a
            // world.
            foreach (var b in new[] { Dev, Live, Test })
                if (b.Eingerichtet && b.LoginPflicht) return b;
            return Dev; // sonst Dev
        }

        /// <summary>
        /// Builds the sign-in column once: fields, buttons and links are created, wired and added
        /// to pAnmeldung, and the closing ZeigeAnzeige call sets up the first view.
        /// </summary>
        private void BaueAnmeldung(Seite s, Func<int, int, int, int, Rectangle> ort)
        {
            pAnmeldung = new Flaeche { Bounds = ort(764, SpY, 320, SpH) };
            s.Controls.Add(pAnmeldung);
            kAnmeldung = new Ueberschrift { Text = "Anmeldung" };
            lFeld1 = KleinesFeld(); lFeld2 = KleinesFeld(); lFeld3 = KleinesFeld(); lEinladung = KleinesFeld();
            lEinladung.Einpassen = true;
            lEinladung.Text = "Einladungscode";
            eFeld1 = new Eingabe { Gross = true }; eFeld2 = new Eingabe { Gross = true };
            eFeld3 = new Eingabe { Gross = true }; eEinladung = new Eingabe { Gross = true };
            // eFeld2 and eFeld3 always mask input; eFeld1 is switched by ZeigeAnzeige for the
            // Passwort view.
            eFeld2.Feld.UseSystemPasswordChar = true; eFeld3.Feld.UseSystemPasswordChar = true;
            // The loop below subscribes to eEmail and eCode, which this method does not create, so
            // this call has to come first.
            BaueEmailTeile();
            // Enter in any field first jumps to the next empty visible field; only when none is
            // left does it act: play for Anmelden and Angemeldet, KontoAktion for every other
            // view.
            foreach (var f in new[] { eEinladung, eFeld1, eEmail, eCode, eFeld2, eFeld3 })
                f.Bestaetigt += delegate
                {
                    if (NaechstesLeeresFeld(f) != null) { NaechstesLeeresFeld(f).Feld.Focus(); return; }
                    if (anzeige == Anzeige.Anmelden || anzeige == Anzeige.Angemeldet) SpielenGedrueckt();
                    else KontoAktion();
                };

            hBleiben = new Haken { Text = "Angemeldet bleiben" };
            bSpielen = new Knopf { Art = KnopfArt.Gold, Text = "SPIELEN", Schriftgroesse = 28f, Dreieck = true };
            bSpielen.Click += delegate { SpielenGedrueckt(); };
            bKontoAktion = new Knopf { Art = KnopfArt.Gold, Schriftgroesse = 16.0f };
            bKontoAktion.Click += delegate { KontoAktion(); };
            vWechsel = new Verweis
                { Schrift = Theme.Text(14.0f, FontStyle.Bold), Ruhig = Theme.Gold };
            vWechsel.Click += delegate
            {
                // The link toggles: from Anmelden to Registrieren, and from any other view back to
                // Angemeldet when AnmeldeWelt has a session, else to Anmelden; the message is
                // cleared either way.
                ZeigeAnzeige(anzeige == Anzeige.Anmelden ? Anzeige.Registrieren :
                             AnmeldeWelt().Sitzung != null ? Anzeige.Angemeldet : Anzeige.Anmelden);
                KontoSage("", Theme.Matt);
            };
            kontoMeldung = new Schriftfeld
                { Schrift = Theme.Text(13.0f, FontStyle.Regular), Farbe = Theme.Matt };
            kontoName = new Schriftfeld { Schrift = Theme.Text(19.0f, FontStyle.Bold),
                Farbe = Theme.LabelHell, Umbruch = false, Senkrecht = StringAlignment.Center };
            vAbmelden = new Verweis { Text = "Abmelden",
                Schrift = Theme.Text(13.0f, FontStyle.Bold), Ruhig = Theme.Gold };
            vAbmelden.Click += delegate { Abmelden(); };
            vPasswort = new Verweis { Text = "Passwort ändern",
                Schrift = Theme.Text(13.0f, FontStyle.Bold), Ruhig = Theme.Gold };
            vPasswort.Click += delegate { ZeigeAnzeige(Anzeige.Passwort); KontoSage("", Theme.Matt); };
            lOhneKonto = new Schriftfeld { Schrift = Theme.Text(13f, FontStyle.Regular),
                Farbe = Theme.HinweisGold, Text = "Test-Alpha geht ohne Konto: Felder leer lassen und Spielen drücken." };
            lRegistrierung = new Schriftfeld { Schrift = Theme.Text(13f, FontStyle.Regular),
                Farbe = Theme.LabelHell };
            BaueSpalteSpieler();
            // The controls of every view are added to pAnmeldung once here; ZeigeAnzeige hides
            // each child before a view is laid out.
            foreach (var c in new Control[] { kontoMenue, kAnmeldung, kontokarte, lEmailText, lEmailAdresse, lEmailStand, lEinladung, eEinladung,
                lFeld1, eFeld1, lEmail, eEmail, lCode, eCode, lFeld2, eFeld2, lFeld3, eFeld3,
                hBleiben, bSpielen, lagefeld, bKontoAktion, vNochmal, vAdresse,
                vWechsel, vVergessen, kontoMeldung, lPflicht, lDatenschutz, lRegistrierung, serverzeile,
                kontoName, vAbmelden, vPasswort, vEmail, MeldenVerweis(), lOhneKonto })
                pAnmeldung.Controls.Add(c);
            ZeigeAnzeige(Anzeige.Anmelden);
        }

        // Eingabefelder in Tab-Reihenfolge, nur die sichtbaren
        public List<Eingabe> SichtbareFelder()
        {
            // This order is the Enter order and matches the array used when wiring Bestaetigt.
            var felder = new[] { eEinladung, eFeld1, eEmail, eCode, eFeld2, eFeld3 };
            return felder.Where(f => f.Visible).ToList();
        }

        // Enter springt zum nächsten leeren sichtbaren Feld.
        Eingabe NaechstesLeeresFeld(Eingabe von)
        {
            var feld = SichtbareFelder();
            // If von is not visible, i is -1 and the loop stops at once, giving null. Example:
            // visible eFeld1, eFeld2, eFeld3 with eFeld2 filled; from eFeld1 the result is eFeld3.
            int i = feld.IndexOf(von);
            for (int k = i + 1; i >= 0 && k < feld.Count; k++)
                if (feld[k].Wert.Length == 0) return feld[k];
            return null;
        }

        /// <summary>
        /// Shared style for the small single-line field captions.
        /// </summary>
        Schriftfeld KleinesFeld()
        {
            return new Schriftfeld { Schrift = Theme.Text(12.5f, FontStyle.Regular),
                Farbe = Theme.LabelRuhig, Umbruch = false, Senkrecht = StringAlignment.Center,
                Einpassen = true };
        }

        // Legt ein Element sichtbar in die Spalte und merkt es.
        void Lege(Control c, int x, int y, int w, int h)
        {
            c.Bounds = Theme.R(x, y, w, h);
            c.Visible = true;
            // anzeigeElemente records what the current view placed; KontoSage checks it to know
            // whether lDatenschutz belongs to the view.
            anzeigeElemente.Add(c);
        }

        void ZeigeAnzeige(Anzeige neu)
        {
            // Sobald die Start-Fläche sichtbar ist, wird übergeblendet.
            if (!blendeInnen && startSichtbar)
            {
                // blendeInnen stops the recursion: the inner call from Ueberblenden skips this
                // branch and does the actual switch, and finally clears the flag even if something
                // throws.
                blendeInnen = true;
                try { Ueberblenden(pAnmeldung, delegate { ZeigeAnzeige(neu); }); }
                finally { blendeInnen = false; }
                return;
            }
            anzeige = neu;
            // anzeigeWelt remembers which world the view was built for; SpalteSetzen compares it
            // to decide whether a view survives a world change.
            anzeigeWelt = AnmeldeWelt();
            // Alles, was diese Spalte sonst zeigen kann, wird ausgeblendet, bevor Neues dazukommt.
            anzeigeElemente.Clear();
            foreach (Control c in pAnmeldung.Controls) c.Visible = false;
            // Every input is emptied on each switch, so nothing typed carries over between views.
            eFeld1.Wert = eFeld2.Wert = eFeld3.Wert = eEinladung.Wert = eEmail.Wert = eCode.Wert = "";
            eFeld1.Feld.UseSystemPasswordChar = (neu == Anzeige.Passwort);
            EmailAnsichtVerlassen(neu);
            // emailZeilen records whether the Angemeldet view was built with e-mail lines;
            // RegistrierungSetzen rebuilds the view when this no longer matches EmailAn.
            emailZeilen = neu == Anzeige.Angemeldet && EmailAn();
            SpielerSpalte(neu);
        }

        bool EinladungNoetig()
        {
            var welt = AnmeldeWelt();
            // The stored Lage counts only if it belongs to the current AnmeldeWelt; with none
            // known, no invitation is required.
            return kontoLageFelder != null && kontoLageWelt == welt && kontoLageFelder.Einladung;
        }

        // Schlüssel nur, wenn die Lage der Anmeldewelt eine Einladung verlangt.
        bool SchluesselNoetig() { return EinladungNoetig() && kontoLageFelder.Schluessel; }

        // Meldung unter dem Konto.
        void KontoSage(string text, Color farbe)
        {
            // An empty text clears the message and, in Registrieren, brings lDatenschutz back if
            // the view placed it.
            kontoMeldung.Text = text; kontoMeldung.Farbe = farbe; kontoMeldung.Invalidate();
            // Beim Registrieren weicht der Datenschutz-Hinweis einer Meldung.
            if (anzeige == Anzeige.Registrieren && anzeigeElemente.Contains(lDatenschutz))
                lDatenschutz.Visible = text.Length == 0;
            // Beim Anmelden die Registrierungszeile neu setzen.
            if (anzeige == Anzeige.Anmelden && lagefeld != null) RegistrierungZeigen();
        }

        static string KeineNeuenKonten(Bereich b)
        {
            return "Auf der Welt " + b.Titel + " sind gerade keine neuen Konten möglich.";
        }

        /// <summary>
        /// Takes the account state from z for AnmeldeWelt and refreshes the registration line and,
        /// if needed, the signed-in view.
        /// </summary>
        void RegistrierungSetzen(Zustand z)
        {
            // Die Lage der Welt, an deren Spalte man steht — der zuerst antwortende Bereich ist
            // nicht unbedingt der, mit dem man sich anmelden will.
            var b = AnmeldeWelt();
            KontoLage lage;
            // Without a Lage for b, the stored one is kept if it already belongs to b; a different
            // world clears it.
            if (z.KontoLagen.TryGetValue(b, out lage))
            {
                // When the world gave no answer this time, Email and EmailPflichtAb are copied
                // from the previous Lage of the same world so they are not lost.
                if (!lage.Da && kontoLageFelder != null && kontoLageWelt == b)
                {
                    lage.Email = kontoLageFelder.Email;
                    lage.EmailPflichtAb = kontoLageFelder.EmailPflichtAb;
                }
                kontoLageFelder = lage; kontoLageWelt = b;
            }
            else if (kontoLageWelt != b) { kontoLageFelder = null; kontoLageWelt = b; }
            RegistrierungZeigen();
            // Ändert sich, ob E-Mail-Zeilen dazugehören, wird die Anzeige neu aufgebaut.
            if (anzeige == Anzeige.Angemeldet && b.Sitzung != null && EmailAn() != emailZeilen)
                ZeigeAnzeige(Anzeige.Angemeldet);
        }

        void RegistrierungZeigen()
        {
            // Only the Anmelden view shows the registration link or line.
            if (anzeige != Anzeige.Anmelden) return;
            var b = AnmeldeWelt();
            var l = kontoLageWelt == b ? kontoLageFelder : null;
            // Registrieren nur, wenn die Welt antwortet und neue Konten zulässt.
            bool offen = l != null && l.Da && l.Registrierung;
            vWechsel.Visible = offen;
            // Three cases: no known Lage shows an empty line, a silent world says it does not
            // answer, and an answering world closed to new accounts gets KeineNeuenKonten.
            lRegistrierung.Text = l == null || offen ? "" :
                !l.Da ? b.Titel + " antwortet gerade nicht."
                      : KeineNeuenKonten(b);
            lRegistrierung.Visible = !offen;
            LinksLegen(offen, EmailAn());
        }

        /// <summary>
        /// Leads to the sign-in form with a message; a view shown while AnmeldeWelt has a session
        /// is kept and only the message changes.
        /// </summary>
        void ZurAnmeldung(string text, Color farbe)
        {
            // Ohne Sitzung zurück zur Anmeldung.
            if (anzeige != Anzeige.Anmelden && AnmeldeWelt().Sitzung == null)
                ZeigeAnzeige(Anzeige.Anmelden);
            KontoSage(text, farbe);
            // Focus moves to the first field only with a visible window and when the field can
            // take focus.
            if (!Bildschirmlos && !Unsichtbar && eFeld1.CanFocus) eFeld1.Feld.Focus();
        }

        /// <summary>
        /// Realigns the column with AnmeldeWelt after its world or session may have changed,
        /// loading a stored session first.
        /// </summary>
        void SpalteSetzen()
        {
            var b = AnmeldeWelt();
            AnmeldungLaden(b);
            // E-Mail-Ansichten sowie Vergessen und Zurücksetzen bleiben nur bei derselben Welt
            // stehen, Registrieren immer.
            bool zurEmail = anzeigeWelt == b && (anzeige == Anzeige.Email || anzeige == Anzeige.EmailCode || anzeige == Anzeige.Warteliste);
            // With a session, an Email, EmailCode or Warteliste view of the same world stays,
            // otherwise Angemeldet; without one, Registrieren always stays, Vergessen and
            // Zuruecksetzen only for the same world, otherwise Anmelden. Example: Email view,
            // world switched, session present gives Angemeldet.
            bool zurLage = anzeige == Anzeige.Registrieren || (anzeigeWelt == b &&
                (anzeige == Anzeige.Vergessen || anzeige == Anzeige.Zuruecksetzen));
            var soll = b.Sitzung != null ? (zurEmail ? anzeige : Anzeige.Angemeldet)
                                         : (zurLage ? anzeige : Anzeige.Anmelden);
            // ZeigeAnzeige runs only on a change, so an unchanged view keeps its typed input.
            if (soll != anzeige) ZeigeAnzeige(soll);
            if (b.Sitzung != null) kontoName.Text = b.Sitzung.Name;
            KontokarteSetzen();
        }

        // Die gemerkte Anmeldung wird je Welt einmal gelesen.
        void AnmeldungLaden(Bereich b)
        {
            // SitzungGeladen marks the attempt, so a world whose stored session reads as null is
            // not read again.
            if (b.Sitzung != null || b.SitzungGeladen) return;
            b.SitzungGeladen = true;
            b.Sitzung = SitzungSpeicher.Lies(b.SitzungsDatei, b.KontoBasis);
        }

        // Spielen: mit ausgefüllten Feldern erst anmelden, sonst zur Welten-Seite.
        void SpielenGedrueckt()
        {
            if (beschaeftigt != 0) return; // es läuft noch etwas
            // A typed name or password on the Anmelden view means signing in first; the world page
            // is not shown then.
            if (anzeige == Anzeige.Anmelden && (eFeld1.Wert.Trim().Length > 0 || eFeld2.Wert.Length > 0))
            { KontoAktion(); return; }
            // Im Spieler, solange das Spiel nicht bereit ist: höchstens anmelden.
            if (SpielerFassung && !SpielBereit)
            {
                // While the game is not ready in the player build, only a sign-in from the
                // Anmelden view may proceed; every other press does nothing.
                if (anzeige == Anzeige.Anmelden) KontoAktion();
                return;
            }
            // The account message is cleared before the world page opens with no note.
            KontoSage("", Theme.Matt);
            WeltenZeigen("");
        }
    }
}

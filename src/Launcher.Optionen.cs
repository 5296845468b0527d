/*
 * Builds and updates the launcher's settings page: a language grid, a game card with repair and
 * crash-report options, an account card, and a footer with the game version and a launcher
 * identifier. OptionenUmschalten and EscSpieler open and close the page and remember the previous
 * page index in optionenVon. SeiteGewechselt calls OptionenSetzen whenever the settings page is
 * shown, so visibility, layout and texts follow the current session and language. The file also
 * ties animation to the Windows client-area animation setting, draws an open account menu into
 * captured bitmaps, supplies sample news and design texts, and runs a layout check that steps
 * through column and settings states and then restores them. Finally it creates the message
 * receiver whose window handle is passed to the game together with a support address.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrataDex
{
    partial class Launcher : Form
    {
        /// <summary>
        /// Creates the gold back link at the top left of a page, adds it to that page and wires the
        /// given handler; the caller keeps the returned link in a field.
        /// </summary>
        Verweis ZurueckVerweis(Seite s, EventHandler tun)
        {
            Verweis v = new Verweis { Text = "Zurück", Zurueck = true, Bounds = Theme.R(40, 16, 190, 24), Schrift = Theme.Text(14f, FontStyle.Bold), Ruhig = Theme.Gold };
            v.Click += tun;
            s.Controls.Add(v);
            return v;
        }

        /// <summary>
        /// Runs once to build the settings page; the controls go into fields that OptionenSetzen
        /// later repositions, shows, hides or fills with text.
        /// </summary>
        void BaueOptionen()
        {
            Seite seite = Spielseite("optionen", "EINSTELLUNGEN");
            // Positions given to ort use y measured from the window top; subtracting SpielY makes
            // them page-relative before Theme.R builds the final rectangle, so the language card's
            // 112 becomes 112 - SpielY.
            Func<int, int, int, int, Rectangle> ort = delegate (int x, int y, int w, int h) {
                return Theme.R(x, y - SpielY, w, h);
            };
            vOptionenZurueck = ZurueckVerweis(seite, delegate { OptionenVerlassen(); });

            seite.Controls.Add(new Schriftfeld { Bounds = ort(240, 56, 620, 40), Schrift = Theme.Titel(28f, true), Farbe = Theme.Gold, Umbruch = false, Waagerecht = StringAlignment.Center, Senkrecht = StringAlignment.Center, Text = "Settings", Einpassen = true });

            // SPRACHE
            kOptSprache = new Optionskarte { Text = "Sprache", Bounds = ort(40, 112, 502, 292) };
            // The grid height comes from the number of language entries, so more languages make
            // the grid taller; only the first element of each entry is stored as a value.
            sprachraster = new Sprachraster { Bounds = Theme.R(20, 56, 462, Sprachraster.HoeheFuer(Sprache.Namen.Length)) };
            foreach (string[] name in Sprache.Namen)
                sprachraster.Werte.Add(name[0]);
            // The initial selection is set before the Geaendert handler is attached, so it cannot
            // reach SpracheWaehlen.
            sprachraster.Setze(Sprache.Code);
            sprachraster.Geaendert += delegate { SpracheWaehlen(sprachraster.Wert); };
            kOptSprache.Controls.Add(sprachraster);
            seite.Controls.Add(kOptSprache);

            // SPIEL
            kOptSpiel = new Optionskarte { Text = "Game", Bounds = ort(558, 112, 502, 292) };
            bReparieren = new Knopf { Text = "Repair game", Bounds = Theme.R(20, 56, 260, 36), Schriftgroesse = 13f, Einpassen = true };
            bReparieren.Click += delegate { ReparierenGedrueckt(); };
            lOptReparieren = new Schriftfeld { Bounds = Theme.R(20, 102, 462, 54), Schrift = Theme.Text(13f, FontStyle.Regular), Farbe = Theme.LabelRuhig, Text = ReparierenSatz };
            // Divider line at y 166, between the repair text (which ends at 102 + 54 = 156) and
            // the crash-report checkbox at 182.
            kOptSpiel.Linien.Add(166);
            hAbsturzOption = AbsturzHaken();
            hAbsturzOption.Bounds = Theme.R(20, 182, 462, 24);
            lOptAbsturz = new Schriftfeld { Bounds = Theme.R(48, 210, 434, 70), Schrift = Theme.Text(13f, FontStyle.Regular), Farbe = Theme.LabelRuhig, Text = AbsturzSatz };
            foreach (Control c in new Control[] { bReparieren, lOptReparieren, hAbsturzOption, lOptAbsturz })
                kOptSpiel.Controls.Add(c);
            seite.Controls.Add(kOptSpiel);

            // KONTO
            kOptKonto = new Optionskarte { Text = "Account", Bounds = ort(40, 420, 1020, 112) };
            // The account buttons get no bounds here; OptionenSetzen lays them out, because
            // whether the e-mail button is visible changes every button's width.
            bOptPasswort = OptionsKnopf("Passwort ändern", delegate { vPasswort.Druecke(); });
            bOptEmail = OptionsKnopf("E-Mail-Adresse", delegate { vEmail.Druecke(); });
            bOptMelden = OptionsKnopf("Report a problem", delegate { vMelden.Druecke(); });
            bOptAbmelden = OptionsKnopf("Abmelden", delegate { vAbmelden.Druecke(); });
            seite.Controls.Add(kOptKonto);

            // LAUNCHER: Version und Kennung.
            lOptVersion = new Schriftfeld { Bounds = ort(40, 544, 500, 20), Schrift = Theme.Text(12f, FontStyle.Regular), Farbe = Theme.LabelMatt, Umbruch = false, Senkrecht = StringAlignment.Center, Einpassen = true, Fest = true };
            lOptLauncher = new Schriftfeld { Bounds = ort(560, 544, 500, 20), Schrift = Theme.Text(12f, FontStyle.Regular), Farbe = Theme.LabelMatt, Umbruch = false, Waagerecht = StringAlignment.Far, Senkrecht = StringAlignment.Center, Einpassen = true, Fest = true };
            seite.Controls.Add(lOptVersion);
            seite.Controls.Add(lOptLauncher);
            // Only starts the hash; the label shows the result the next time OptionenSetzen runs
            // after the hash has finished.
            LauncherKennung();
        }

        /// <summary>
        /// The click handler switches to the start page first and only then runs the action, so the
        /// forwarded link press acts while the start page is shown; kOptKonto must already exist,
        /// because the button is added to it.
        /// </summary>
        Knopf OptionsKnopf(string text, EventHandler tun)
        {
            Knopf k = new Knopf { Text = text, Schriftgroesse = 12.5f, Einpassen = true };
            k.Click += delegate (object sender, EventArgs e) {
                ZeigeSeite(SeiteStart);
                tun(sender, e);
            };
            kOptKonto.Controls.Add(k);
            return k;
        }

        // Die ersten acht Zeichen der Pruefsumme der eigenen Datei, im Hintergrund berechnet.
        void LauncherKennung()
        {
            // In headless mode no file is hashed and a fixed eight-character value is used.
            if (Bildschirmlos)
            {
                launcherKennung = "0a1b2c3d";
                return;
            }
            string exe = Application.ExecutablePath;
            // The hash is computed on a thread-pool thread; an IO or access error, an empty result
            // or one shorter than eight characters leaves launcherKennung unchanged, so the footer
            // stays without an identifier.
            ThreadPool.QueueUserWorkItem(delegate {
                try
                {
                    string sha = Kopf.ShaDatei(exe);
                    if (!string.IsNullOrEmpty(sha) && sha.Length >= 8)
                        launcherKennung = sha.Substring(0, 8);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            });
        }

        /// <summary>
        /// Brings the settings page in line with the current state. Every property is compared
        /// before it is assigned, so repeated calls cause no relayout or repaint when nothing has
        /// changed. It returns at once if BaueOptionen has not yet run.
        /// </summary>
        void OptionenSetzen()
        {
            if (kOptKonto == null) return;
            KontoSitzung sitzung = AnmeldeWelt().Sitzung;
            if (kOptKonto.Visible != (sitzung != null))
                kOptKonto.Visible = sitzung != null;
            if (sprachraster.Wert != Sprache.Code)
                sprachraster.Setze(Sprache.Code);
            // An empty launcherKennung gives an empty label rather than a bare "Launcher: "
            // prefix.
            string kennung = launcherKennung.Length > 0 ? "Launcher: " + launcherKennung : "";
            if (lOptLauncher.Text != kennung)
                lOptLauncher.Text = kennung;
            // When signed out, the hidden account card is skipped: at unscaled sizes the footer
            // moves to 112 + 292 + 12 = 416 instead of 420 + 112 + 12 = 544.
            int oben = (sitzung != null ? kOptKonto.Bottom : kOptSprache.Bottom) + Theme.S(12);
            if (lOptVersion.Top != oben)
            {
                lOptVersion.Top = oben;
                lOptLauncher.Top = oben;
            }
            // Without a session the account card is hidden, so its note and buttons are not laid
            // out.
            if (sitzung == null) return;

            bool mail = EmailAn();
            // The card note shows the account name, and adds the e-mail address after a middle dot
            // only when e-mail is enabled, the address is known and it is not empty.
            string notiz = sitzung.Name + (mail && sitzung.EmailBekannt && sitzung.Email.Length > 0 ? "  ·  " + sitzung.Email : "");
            if (kOptKonto.Notiz != notiz)
            {
                kOptKonto.Notiz = notiz;
                kOptKonto.Invalidate();
            }

            List<Knopf> knoepfe = new List<Knopf> { bOptPasswort };
            if (mail) knoepfe.Add(bOptEmail);
            knoepfe.Add(bOptMelden);
            knoepfe.Add(bOptAbmelden);
            bOptEmail.Visible = mail;
            const int breite = 980;
            const int abstand = 12;
            // The 980 units are split evenly with 12-unit gaps. For four buttons, (980 - 36) / 4 =
            // 236, giving x = 20, 268, 516, 764 and a last right edge of 1000. For three buttons,
            // 956 / 3 gives 318 after integer division.
            int je = (breite - abstand * (knoepfe.Count - 1)) / knoepfe.Count;
            for (int i = 0; i < knoepfe.Count; i++)
                knoepfe[i].Bounds = Theme.R(20 + i * (je + abstand), 56, je, 36);
        }

        /// <summary>
        /// Toggles the settings page. When it is already shown, the page is left. Otherwise the
        /// call does nothing while beschaeftigt is nonzero, and IndexOf returning -1 is clamped to
        /// page 0.
        /// </summary>
        void OptionenUmschalten()
        {
            if (aktuelleSeite != null && aktuelleSeite.Schluessel == "optionen")
            {
                OptionenVerlassen();
                return;
            }
            if (beschaeftigt != 0) return;
            optionenVon = Math.Max(0, seiten.IndexOf(aktuelleSeite));
            ZeigeSeite(SeiteOptionen);
            // Focus is only moved while a real, visible window exists.
            if (!Bildschirmlos && !Unsichtbar && sprachraster.CanFocus)
                sprachraster.Focus();
        }

        /// <summary>
        /// If the remembered page is the settings page itself, the start page is shown instead, so
        /// leaving never lands back on settings.
        /// </summary>
        void OptionenVerlassen()
        {
            ZeigeSeite(optionenVon == SeiteOptionen ? SeiteStart : optionenVon);
        }

        /// <summary>
        /// Runs on each page change: it closes an open account menu, marks the settings header
        /// button only while the settings page is shown, and refreshes the settings page on entry.
        /// </summary>
        void SeiteGewechselt(int nr)
        {
            if (kontoMenue != null && kontoMenue.Offen)
                kontoMenue.Schliessen();
            if (kEinstellungen != null)
            {
                kEinstellungen.Gewaehlt = nr == SeiteOptionen;
                kEinstellungen.Invalidate();
            }
            if (nr == SeiteOptionen)
                OptionenSetzen();
        }

        /// <summary>
        /// Escape handling: an open account menu is closed first, with focus returned to the
        /// account button; otherwise a visible settings page is left. Returns false when neither
        /// applies, so the caller can handle the key.
        /// </summary>
        bool EscSpieler()
        {
            if (kontoMenue != null && kontoMenue.Offen)
            {
                kontoMenue.Schliessen();
                if (bKonto.CanFocus && !Bildschirmlos && !Unsichtbar)
                    bKonto.Focus();
                return true;
            }
            if (aktuelleSeite != null && aktuelleSeite.Schluessel == "optionen" && aktuelleSeite.Visible)
            {
                OptionenVerlassen();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The null check lets this run before BaueOptionen has built the grid; the column is laid
        /// out again after the texts change.
        /// </summary>
        void SpracheGewechselt()
        {
            TippsSetzen();
            if (sprachraster != null && sprachraster.Wert != Sprache.Code)
                sprachraster.Setze(Sprache.Code);
            SpalteNeuLegen();
        }

        /// <summary>
        /// If the system query fails, animation counts as allowed.
        /// </summary>
        static bool WindowsBewegt()
        {
            bool an;
            // SPI_GETCLIENTAREAANIMATION
            if (SystemParametersInfo(0x1042, 0, out an, 0))
                return an;
            return true;
        }

        /// <summary>
        /// In headless or invisible mode animation is off and no events are attached. The handler
        /// on the static UserPreferenceChanged event is removed on FormClosed, so the system event
        /// does not keep calling into a closed form. Minimizing ends any fade, and other resizes
        /// wake the clock.
        /// </summary>
        void BewegungEinrichten()
        {
            Takt.Erlaubt = !Bildschirmlos && !Unsichtbar && WindowsBewegt();
            if (Bildschirmlos || Unsichtbar) return;
            UserPreferenceChangedEventHandler neu = delegate {
                Takt.Erlaubt = WindowsBewegt();
                if (!Takt.Erlaubt)
                    BlendeEnden();
            };
            SystemEvents.UserPreferenceChanged += neu;
            FormClosed += delegate { SystemEvents.UserPreferenceChanged -= neu; };
            Resize += delegate {
                if (WindowState == FormWindowState.Minimized)
                {
                    BlendeEnden();
                    return;
                }
                Takt.Wecken();
            };
        }

        /// <summary>
        /// Increments blendeNr and clears both fade flags even when no overlay is attached; only an
        /// attached overlay is removed, hidden and emptied.
        /// </summary>
        void BlendeEnden()
        {
            blendeNr++;
            blendeWartet = false;
            blendeLaeuft = false;
            if (blende == null || blende.Parent == null) return;
            Controls.Remove(blende);
            blende.Visible = false;
            blende.Leeren();
        }

        // Ein offenes Kontomenue liegt ueber allem und wird ins Bild nachgezeichnet.
        void ObenNachzeichnen(Bitmap bild)
        {
            if (kontoMenue == null || !kontoMenue.Offen || !kontoMenue.Visible) return;
            // The menu's origin is converted from screen coordinates to this form's client
            // coordinates, so it is drawn at the same spot in a form-sized bitmap.
            Point lage = PointToClient(kontoMenue.PointToScreen(Point.Empty));
            using (Bitmap menue = Aufnahme(kontoMenue))
            using (Graphics gfx = Graphics.FromImage(bild))
            {
                gfx.DrawImageUnscaled(menue, lage.X, lage.Y);
            }
        }

        static Bitmap Aufnahme(Control c)
        {
            return Blende.Bild(c);
        }

        /// <summary>
        /// Sample news: one update with two coloured changelog sections, followed by three
        /// text-only items, one of them of kind "event".
        /// </summary>
        static List<Neuigkeit> BeispielNeuigkeiten()
        {
            Abschnitt wuensche = new Abschnitt { Name = "Wishes", Farbe = SignierteNeuigkeiten.Lesbar("#f1c40f") };
            wuensche.Zeilen.Add("Example line of a changelog: what changed, in one sentence.");
            wuensche.Zeilen.Add("A second example line, long enough to show how a line wraps inside the open card of the start page.");
            Abschnitt fehler = new Abschnitt { Name = "Fixes", Farbe = SignierteNeuigkeiten.Lesbar("#2ecc71") };
            fehler.Zeilen.Add("Example of a fixed bug.");
            Neuigkeit update = new Neuigkeit { Datum = "2026-11-20", Titel = "Example: Update 20.11.2026" };
            update.Abschnitte.Add(wuensche);
            update.Abschnitte.Add(fehler);
            return new List<Neuigkeit> {
                update,
                new Neuigkeit { Datum = "2026-11-18", Titel = "Example: a weekend event", Art = "event", Text = "Example text of an announcement. It shows two lines on the closed card and all of it once the card is opened by a click." },
                new Neuigkeit { Datum = "2026-11-16", Titel = "Example: maintenance on Monday morning", Text = "Example text: when the server is down and for how long." },
                new Neuigkeit { Datum = "2026-11-12", Titel = "Example: a word from the team", Text = "Example text of plain news without a changelog." },
            };
        }

        /// <summary>
        /// Collects the fixed labels, the repair and crash sentences, the news kind words and the
        /// play words, so each text can be checked.
        /// </summary>
        public static string[] DesignTexte()
        {
            List<string> texte = new List<string> { "Settings", "Account", "Game", "Minimize", "Close", "Report a problem", ReparierenSatz, AbsturzSatz, "Game version: 1", "Online", "Nicht erreichbar", "12 Spieler", "Sprache", "Send crash reports" };
            texte.AddRange(NeuigkeitenAnsicht.SortenWorte);
            texte.AddRange(SpielenWorte);
            return texte.ToArray();
        }

        // Spielt die Zustaende der Spalte und der Optionen durch und sammelt, was ueberlaeuft,
        // ueberlappt oder zu schmal ist; danach wird der vorige Zustand wiederhergestellt.
        void SpielerLayoutFehler(Graphics g, List<string> problems)
        {
            // Checks each control three ways: it must lie inside the parent's client area, a
            // Flaeche must be at least as wide as it wants, and no two controls may overlap, with
            // each pair tested once because j starts after i.
            Action<string, Control, IEnumerable<Control>> pruefeTeile = delegate (string wo, Control eltern, IEnumerable<Control> teile) {
                List<Control> je = teile.ToList();
                for (int i = 0; i < je.Count; i++)
                {
                    Control c = je[i];
                    if (!eltern.ClientRectangle.Contains(c.Bounds))
                        problems.Add(wo + ": " + Bezeichner(c) + " ragt aus " + eltern.GetType().Name);
                    Flaeche flaeche = c as Flaeche;
                    if (flaeche != null && flaeche.WunschBreite(g) > c.Width)
                        problems.Add(wo + ": " + Bezeichner(c) + " zu schmal, braucht " + flaeche.WunschBreite(g) + ", hat " + c.Width);
                    for (int j = i + 1; j < je.Count; j++)
                        if (c.Bounds.IntersectsWith(je[j].Bounds))
                            problems.Add(wo + ": " + Bezeichner(c) + " überlappt " + Bezeichner(je[j]));
                }
            };
            // Measures the wrapped text at the field's width and allows one scaled unit of
            // tolerance; an empty text is skipped.
            Action<string, Schriftfeld> pruefeHoehe = delegate (string wo, Schriftfeld f) {
                if (string.IsNullOrEmpty(f.Text)) return;
                int braucht = (int)Math.Ceiling(Theme.Mass(g, f.Text, f.Schrift, f.Width, false).Height);
                if (braucht > f.Height + Theme.S(1))
                    problems.Add(wo + ": \"" + f.Text + "\" zu hoch, braucht " + braucht + ", hat " + f.Height);
            };

            // Saves the session and the layout fields, because every step below changes the live
            // controls; they are restored at the end.
            Bereich welt = AnmeldeWelt();
            KontoSitzung alteSitzung = welt.Sitzung;
            KontoLage alteFelder = kontoLageFelder;
            Bereich alteWelt = kontoLageWelt;

            foreach (KopfKnopf k in kopf)
                if (!ClientRectangle.Contains(k.Bounds))
                    problems.Add("kopf: " + Bezeichner(k) + " ragt aus dem Fenster");
            foreach (KopfKnopf k in kopf)
                if (TippMass(Sprache.T(k.Tipp)).Width > Theme.S(260))
                    problems.Add("kopf: Tooltip \"" + k.Tipp + "\" zu breit");

            // A long version string tests whether the footer still fits; it is cleared again at
            // the end.
            fVersion.Text = "Game version: 2026-11-20.12";
            pruefeTeile("fuss", pFuss, pFuss.Controls.Cast<Control>());

            // Anmeldung, ohne Sitzung
            welt.Sitzung = null;
            // Signed out, both with Da false and with Da true, without registration.
            foreach (bool da in new[] { false, true })
            {
                kontoLageFelder = new KontoLage { Da = da, Registrierung = false, Email = true };
                kontoLageWelt = welt;
                ZeigeAnzeige(Anzeige.Anmelden);
                string wo = "spalte-anmelden-" + (da ? "zu" : "fort");
                pruefeHoehe(wo, lRegistrierung);
                pruefeTeile(wo, pAnmeldung, new Control[] { lagefeld, lRegistrierung, vVergessen, serverzeile });
            }
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Email = true };
            kontoLageWelt = welt;
            ZeigeAnzeige(Anzeige.Anmelden);

            string[] meldungen = {
                "Zu viele Fehlversuche. Bitte später noch einmal versuchen.",
                "Das Zertifikat des Kontodienstes ist nicht gültig. Nichts wurde gesendet.",
                "Anmeldung nicht möglich: Keine sichere Verbindung zum Kontodienst. Nichts wurde gesendet.",
                "BrataDex verlangt ein Konto. Bitte anmelden.",
                "Passwort geändert. Bitte mit dem neuen Passwort anmelden.",
                "Zu viele Versuche. Bitte in 45 Sekunden noch einmal versuchen.",
            };
            // Each error message is checked both with registration shown and with it hidden; the
            // checked set then swaps vWechsel for lRegistrierung.
            foreach (bool zu in new[] { false, true })
            {
                foreach (string meldung in meldungen)
                {
                    kontoLageFelder = new KontoLage { Da = true, Registrierung = !zu, Email = true };
                    kontoLageWelt = welt;
                    KontoSage(meldung, Theme.Rot);
                    string wo = "spalte-anmelden-meldung" + (zu ? "-zu" : "");
                    pruefeHoehe(wo, kontoMeldung);
                    pruefeTeile(wo, pAnmeldung, new Control[] { bSpielen, kontoMeldung, zu ? (Control)lRegistrierung : vWechsel, vVergessen, serverzeile });
                }
            }
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Email = true };
            kontoLageWelt = welt;
            KontoSage("", Theme.Matt);

            foreach (Serverzeile.Stand stand in new[] { Serverzeile.Stand.Online, Serverzeile.Stand.Fort })
            {
                // Each status is set with the value 99999, and the row's wanted width is compared
                // with its actual width.
                serverzeile.Setze(stand, 99999);
                if (serverzeile.WunschBreite(g) > serverzeile.Width)
                    problems.Add("spalte-server: " + stand + " zu schmal, braucht " + serverzeile.WunschBreite(g) + ", hat " + serverzeile.Width);
            }

            // Angemeldet, mit allen Stufen der E-Mail-Adresse
            foreach (int v in new[] { 0, 1, 2, 3 })
            {
                welt.Sitzung = new KontoSitzung { Name = "Beispielname-Mit-24-Zeichen", Konto = 1000000001L, Token = "x", EmailBekannt = v > 0, Email = v == 1 ? "" : "b***@beispiel-adresse.example", EmailBestaetigt = v == 3 };
                kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Email = v > 0 };
                kontoLageWelt = welt;
                ZeigeAnzeige(Anzeige.Angemeldet);
                string wo = "spalte-konto-" + v;
                pruefeTeile(wo, pAnmeldung, new Control[] { kontokarte, bSpielen, lagefeld, kontoMeldung, serverzeile });
                pruefeTeile(wo + "-karte", kontokarte, new Control[] { bKonto });
                // The account menu is opened only to measure its width and position, then closed
                // again.
                KontoMenueZeigen(true);
                if (kontoMenue.WunschBreite(g) > kontoMenue.Width)
                    problems.Add(wo + ": das Menü ist zu schmal, braucht " + kontoMenue.WunschBreite(g) + ", hat " + kontoMenue.Width);
                if (!pAnmeldung.ClientRectangle.Contains(kontoMenue.Bounds))
                    problems.Add(wo + ": das Menü ragt aus der Spalte");
                KontoMenueZeigen(false);
                foreach (string text in new[] { "E-Mail-Adresse bestätigt.", "Passwort geändert. Andere Anmeldungen sind beendet.", AbsturzGesendet, EmailNoetigText, "Fehler: Das Spiel ist noch nicht vollständig geladen." })
                {
                    kontoMeldung.Text = text;
                    pruefeHoehe(wo + "-meldung", kontoMeldung);
                }
                kontoMeldung.Text = "";
            }

            // Optionen, mit und ohne E-Mail
            foreach (bool mail in new[] { true, false })
            {
                kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Email = mail };
                kontoLageWelt = welt;
                OptionenSetzen();
                string wo = "optionen-" + (mail ? "mail" : "ohne");
                pruefeTeile(wo + "-sprache", kOptSprache, kOptSprache.Controls.Cast<Control>());
                pruefeTeile(wo + "-spiel", kOptSpiel, kOptSpiel.Controls.Cast<Control>());
                pruefeTeile(wo + "-konto", kOptKonto, kOptKonto.Controls.Cast<Control>().Where(c => c != bOptEmail || mail));
                pruefeHoehe(wo, lOptReparieren);
                pruefeHoehe(wo, lOptAbsturz);
                foreach (Optionskarte karte in new[] { kOptSprache, kOptSpiel, kOptKonto })
                    if (karte.WunschBreite(g) > karte.Width)
                        problems.Add(wo + ": Überschrift \"" + karte.Text + "\" zu breit");
            }

            foreach (string sorte in NeuigkeitenAnsicht.SortenWorte)
                if (Theme.MarkeBreite(g, sorte) > Theme.S(200))
                    problems.Add("neuigkeiten: Marke \"" + sorte + "\" zu breit, " + Theme.MarkeBreite(g, sorte));

            // Restores the saved state and calls OptionenSetzen again, so the settings page
            // matches it.
            welt.Sitzung = alteSitzung;
            kontoLageFelder = alteFelder;
            kontoLageWelt = alteWelt;
            fVersion.Text = "";
            OptionenSetzen();
        }

        /// <summary>
        /// If creating the receiver throws either handled exception, empfaenger stays null;
        /// SupportArgumente then returns an empty list, and the properties below report 0, -1 and a
        /// zero handle.
        /// </summary>
        void MeldenBauen()
        {
            try
            {
                empfaenger = new Empfaenger();
                empfaenger.Angekommen = AusDemSpiel;
            }
            catch (Win32Exception)
            {
                empfaenger = null;
            }
            catch (NullReferenceException) // Mono: kein Fenster nur für Nachrichten
            {
                empfaenger = null;
            }
        }

        Verweis MeldenVerweis()
        {
            vMelden = new Verweis { Text = "Report a bug", Schrift = Theme.Text(13f, FontStyle.Bold), Ruhig = Theme.Gold };
            // The report opens for the current login region, with source "launcher" and a zero
            // window handle.
            vMelden.Click += delegate { MeldungOeffnen(AnmeldeWelt(), "launcher", IntPtr.Zero); };
            return vMelden;
        }

        /// <summary>
        /// Returns null when there is no region, when login is not required, or when the address
        /// would be 255 characters or longer. For example, a KontoBasis of 240 characters gives 257
        /// and returns null.
        /// </summary>
        public static string SupportAdresse(Bereich b)
        {
            if (b == null || !b.LoginPflicht) return null;
            string adresse = b.KontoBasis + "/verwaltung/melden";
            if (adresse.Length >= 255) return null;
            return adresse;
        }

        // Argumente fuer das Spiel: wohin eine Meldung geht und welches Fenster sie empfaengt.
        public List<string> SupportArgumente(Bereich b)
        {
            List<string> args = new List<string>();
            string adresse = SupportAdresse(b);
            // Returns an empty list unless there is an address and a receiver with a nonzero
            // handle; the handle is written as an invariant decimal number.
            if (adresse == null || empfaenger == null || empfaenger.Handle == IntPtr.Zero)
                return args;
            args.Add("-supporturl");
            args.Add(adresse);
            args.Add("-receiverwindow");
            args.Add(empfaenger.Handle.ToInt64().ToString(CultureInfo.InvariantCulture));
            return args;
        }

        public int EmpfangenAnzahl
        {
            get { return empfaenger != null ? empfaenger.Anzahl : 0; }
        }

        public double EmpfangenMs
        {
            // -1 means there is no receiver, as opposed to a measured time.
            get { return empfaenger != null ? empfaenger.LetzteMs : -1d; }
        }

        public IntPtr EmpfaengerFenster
        {
            get { return empfaenger != null ? empfaenger.Handle : IntPtr.Zero; }
        }

        public Meldefenster OffeneMeldung
        {
            get
            {
                // A disposed report window counts as no open report.
                if (offeneMeldung == null || offeneMeldung.IsDisposed) return null;
                return offeneMeldung;
            }
        }
    }
}

/*
 * Runs the account column's e-mail confirmation, forgotten-password and waiting-list steps, and
 * fills the update and repair report panel. Each action method reads its input fields up front,
 * clears the one-shot fields, checks the input and then hands a KontoDienst.Rufe call to Arbeit.
 * Arbeit's second delegate reads the answer that the first one stored and acts on it only after
 * checking that the session or view the call was started for is still there. The *Bilder methods
 * save the account state, stage each view with made-up sessions, take a Foto of each, and then
 * restore what they saved. BaueUpdateFlaeche creates the report controls, and BerichtZeigen fills
 * them from a Reparaturbericht using BerichtListe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrataDex
{
    internal partial class Launcher : Form
    {
        /// <summary>
        /// Dispatches on the current view (anzeige): Email sends an address, EmailCode confirms it,
        /// Vergessen requests a reset code, and any other view is handled as the reset step with a
        /// new password.
        /// </summary>
        private void EmailAktion()
        {
            // A non-zero beschaeftigt means another Arbeit call is still running, so a second
            // click is ignored rather than starting an overlapping request.
            if (beschaeftigt != 0) return;
            Bereich welt = AnmeldeWelt();
            // If the column shows a different world than the one used for login, the click only
            // redraws the column, so no request goes to the wrong account server.
            if (!ReferenceEquals(anzeigeWelt, welt)) { SpalteSetzen(); return; }
            string basis = welt.KontoBasis;
            Anzeige was = anzeige;
            // Abgeholt, bevor die Antwort von einem anderen Thread kommt und sie leert.
            string adresse = eEmail.Wert.Trim();
            string code = eCode.Wert;
            string kennung = eFeld1.Wert.Trim();
            string feld2 = eFeld2.Wert, feld3 = eFeld3.Wert;
            // A null token means there is no session; the Email and EmailCode branches then just
            // redraw, while the two forgotten-password branches send no token at all.
            string token = welt.Sitzung != null ? welt.Sitzung.Token : null;
            // The password is sent along only when the password field is actually visible in the
            // Email view; otherwise a server that wants one answers passwort_falsch (see below).
            bool mitPasswort = was == Anzeige.Email && eFeld2.Visible;
            // Both password fields are emptied before validation, so a rejected attempt also
            // leaves them blank; the values live on in feld2 and feld3.
            eFeld2.Wert = "";
            eFeld3.Wert = "";
            KontoAntwort antwort = null;

            if (was == Anzeige.Email)
            {
                if (token == null) { SpalteSetzen(); return; }
                // WieEmail is only a local format check; whether the address is taken or allowed
                // is decided by the server's answer.
                if (!WieEmail(adresse)) { KontoSage(EmailUngueltig, Theme.Rot); return; }
                if (mitPasswort && feld2.Length == 0) { KontoSage(PasswortFuerAdresse, Theme.Rot); return; }
                KontoSage("", Theme.Matt);
                Arbeit("Sende Code ...",
                    delegate
                    {
                        var daten = new Dictionary<string, object> { { "email", adresse } };
                        if (mitPasswort) daten["passwort"] = feld2;
                        // Runs inside Arbeit's first delegate; antwort is the only result handed
                        // to the second delegate, and it stays null if this step never assigns it.
                        antwort = KontoDienst.Rufe(basis, "/email", daten, token, 8000);
                    },
                    delegate
                    {
                        // The session can be gone by the time the answer arrives, for example
                        // after a logout; the answer is then dropped without touching the view.
                        if (antwort == null || welt.Sitzung == null) return;
                        if (!antwort.Ok)
                        {
                            // SitzungWeg returning true means it has already dealt with an answer
                            // that ends the session, so nothing further is shown here.
                            if (SitzungWeg(welt, antwort, true)) return;
                            // The server asks for the password only when none was sent; the flag
                            // plus redisplay makes the password field appear, and the typed
                            // address is written back so the user need not retype it.
                            if (antwort.Code == "passwort_falsch" && !mitPasswort)
                            {
                                emailPasswortVerlangt = true;
                                ZeigeAnzeige(Anzeige.Email); eEmail.Wert = adresse;
                                KontoSage(PasswortFuerAdresse, Theme.Warnung); FokusAuf(eFeld2);
                                return;
                            }
                            KontoSage(KontoFehler(antwort), Theme.Rot);
                            return;
                        }
                        string gemeldet = antwort.Text("email");
                        // The server's own spelling of the address is preferred; if it reports
                        // none, the local Maske form of the typed address is stored, e.g. a masked
                        // form like t***@mail.example.
                        welt.Sitzung.Email = gemeldet.Length > 0 ? gemeldet : Maske(adresse);
                        welt.Sitzung.EmailBestaetigt = false;
                        welt.Sitzung.EmailBekannt = true;
                        SitzungMerken(welt);
                        ZeigeAnzeige(Anzeige.EmailCode);
                        // Starts the resend cooldown for the code view using SendePause, so the
                        // "send again" action cannot fire immediately.
                        SendeRuhe(Anzeige.EmailCode, SendePause);
                        KontoSage("", Theme.Matt);
                        FokusAuf(eCode);
                    });
            }
            else if (was == Anzeige.EmailCode)
            {
                if (token == null) { SpalteSetzen(); return; }
                // The code must have exactly CodeStellen characters; any other length is rejected
                // locally without spending the server's single attempt.
                if (code.Length != CodeStellen) { KontoSage(CodeFehlt, Theme.Rot); return; }
                // Der Code gilt für genau einen Versuch beim Server, also auch hier nur für einen.
                eCode.Wert = "";
                KontoSage("", Theme.Matt);
                Arbeit("Prüfe Code ...",
                    delegate
                    {
                        antwort = KontoDienst.Rufe(basis, "/email_bestaetigen",
                            new Dictionary<string, object> { { "code", code } }, token, 8000);
                    },
                    delegate
                    {
                        if (antwort == null || welt.Sitzung == null) return;
                        if (!antwort.Ok)
                        {
                            if (SitzungWeg(welt, antwort, true)) return;
                            KontoSage(KontoFehler(antwort), Theme.Rot);
                            FokusAuf(eCode);
                            return;
                        }
                        // NimmEmail takes the confirmed address from the answer; the flags set
                        // next mark it as confirmed, known and no longer required.
                        welt.Sitzung.NimmEmail(antwort);
                        welt.Sitzung.EmailBestaetigt = true;
                        welt.Sitzung.EmailBekannt = true;
                        welt.Sitzung.EmailNoetig = false;
                        SitzungMerken(welt);
                        ZeigeAnzeige(Anzeige.Angemeldet);
                        KontoSage("E-Mail-Adresse bestätigt.", Theme.Gruen);
                        Sage("E-Mail-Adresse bestätigt.");
                        KnoepfeSetzen();
                        // Ein neues Konto auf der Warteliste soll seinen Schlüssel nicht erst im
                        // Spiel zu sehen bekommen, nachdem es die Adresse bestätigt hat.
                        if (welt.Sitzung.Warteliste) WartelisteZeigen(welt);
                    });
            }
            else if (was == Anzeige.Vergessen)
            {
                // Either an account name or an address is accepted here; the server decides which
                // it is.
                if (kennung.Length == 0) { KontoSage("Bitte Kontoname oder E-Mail-Adresse eingeben.", Theme.Rot); return; }
                KontoSage("", Theme.Matt);
                Arbeit("Sende Code ...",
                    delegate
                    {
                        antwort = KontoDienst.Rufe(basis, "/passwort_vergessen",
                            new Dictionary<string, object> { { "kennung", kennung } }, null, 8000);
                    },
                    delegate
                    {
                        // Unlike the session branches, this one checks the view: if the user has
                        // left the Vergessen view meanwhile, the answer is ignored.
                        if (antwort == null || anzeige != Anzeige.Vergessen) return;
                        // Only a lost connection, too many attempts, 404 or a 5xx status are shown
                        // as errors; any other failure, e.g. status 400, carries on to the reset
                        // view exactly like success, so the outcome does not show whether the name
                        // exists.
                        bool geheim = antwort.KeineVerbindung || antwort.Code == "zu_viele_versuche" ||
                            antwort.Status == 404 || antwort.Status >= 500;
                        if (!antwort.Ok && geheim) { KontoSage(KontoFehler(antwort), Theme.Rot); return; }
                        ZeigeAnzeige(Anzeige.Zuruecksetzen);
                        // The name is remembered for the reset step, which reads it from
                        // vergessenKennung and not from the field.
                        vergessenKennung = kennung;
                        SendeRuhe(Anzeige.Zuruecksetzen, SendePause);
                        KontoSage("", Theme.Matt);
                        FokusAuf(eCode);
                    });
            }
            else
            {
                // The reset step uses the name from the previous step; if it is empty, the user is
                // sent back to enter one.
                kennung = vergessenKennung;
                if (kennung.Length == 0) { ZeigeAnzeige(Anzeige.Vergessen); return; }
                if (code.Length != CodeStellen) { KontoSage(CodeFehlt, Theme.Rot); return; }
                if (feld2.Length == 0) { KontoSage("Bitte ein Passwort eingeben.", Theme.Rot); return; }
                // The two new password entries must match exactly, so e.g. geheim123 and geheim124
                // are refused before any request.
                if (feld2 != feld3) { KontoSage("Die beiden Passwörter sind verschieden.", Theme.Rot); return; }
                // Ebenfalls für genau einen Versuch beim Server.
                eCode.Wert = "";
                KontoSage("", Theme.Matt);
                Arbeit("Prüfe Code ...",
                    delegate
                    {
                        // Neither forgotten-password call sends a token, because both run without
                        // a session.
                        antwort = KontoDienst.Rufe(basis, "/passwort_zuruecksetzen",
                            new Dictionary<string, object>
                            { { "kennung", kennung }, { "code", code }, { "neues", feld2 } }, null, 8000);
                    },
                    delegate
                    {
                        // An answer arriving after the user left the reset view is dropped.
                        if (antwort == null || anzeige != Anzeige.Zuruecksetzen) return;
                        if (!antwort.Ok)
                        {
                            KontoSage(KontoFehler(antwort), Theme.Rot);
                            FokusAuf(eCode);
                            return;
                        }
                        // Frisches Passwort, also neu anmelden.
                        ZeigeAnzeige(Anzeige.Anmelden);
                        // A name without '@' is treated as an account name and prefilled for the
                        // login; an address is not copied into the name field.
                        if (kennung.IndexOf('@') < 0) eFeld1.Wert = kennung;
                        KontoSage("Passwort geändert. Bitte mit dem neuen Passwort anmelden.", Theme.Gruen);
                        // Focus goes to the password field when a name is already filled in,
                        // otherwise to the name field.
                        FokusAuf(eFeld1.Wert.Length > 0 ? eFeld2 : eFeld1);
                    });
            }
        }

        /// <summary>
        /// Layout self-check: appends a message to problems for each label in teile whose wrapped
        /// text is taller than its box, and for some views a heading that is too wide; wo names the
        /// view being checked.
        /// </summary>
        private void EmailTextFehler(Graphics g, string wo, List<Control> teile,
            List<string> problems)
        {
            // spalteKnapp, when set, holds a description of the column that had too little space
            // and is reported as is.
            if (spalteKnapp != null)
                problems.Add(wo + ": zu wenig Platz in der Spalte: " + spalteKnapp);
            Schriftfeld[] felder = { lEmailText, lPflicht, lDatenschutz };
            foreach (Schriftfeld f in felder)
            {
                // Labels not part of this view's controls, or without text, are skipped.
                if (!teile.Contains(f) || string.IsNullOrEmpty(f.Text)) continue;
                SizeF m = Theme.Mass(g, f.Text, f.Schrift, f.Width, false);
                int braucht = (int)Math.Ceiling(m.Height);
                // One scaled pixel of overflow is tolerated; for a 40-pixel-high label, a measured
                // height of 41.2 rounds up to 42 and is reported only if 42 is greater than 40
                // plus Theme.S(1).
                if (braucht > f.Height + Theme.S(1))
                    problems.Add(wo + ": \"" + f.Text + "\" zu hoch, braucht " + braucht + ", hat " + f.Height);
            }
            // The heading width is checked only for views whose name ends in one of these
            // suffixes; for all others the method stops here.
            if (!wo.EndsWith("-EmailCode") && !wo.EndsWith("-EmailUnbestaetigt") && !wo.EndsWith("-EmailAendern")
                && !wo.EndsWith("-Vergessen") && !wo.EndsWith("-Zuruecksetzen")) return;
            // A width of 100000 keeps the heading on one line, so the measured width is its full
            // unwrapped length.
            int breit = (int)Math.Ceiling(Theme.Mass(g, kAnmeldung.Text, Theme.Titel(18f, true), 100000, false).Width);
            if (breit > kAnmeldung.Width)
                problems.Add(wo + ": Überschrift \"" + kAnmeldung.Text + "\" zu breit, braucht " + breit + ", hat " + kAnmeldung.Width);
        }

        /// Die Lagen, die es bei einer Sitzung ohne Adresse und bei einer mit nicht bestätigter
        /// gibt, plus eine ohne Angabe beim Konto.
        private void EmailBilder(string datei)
        {
            // The current settings, target world and session are saved first and put back at the
            // end, since every step below overwrites them.
            Bereich welt = AnmeldeWelt();
            KontoLage merkerLage = kontoLageFelder;
            Bereich merkerWelt = kontoLageWelt;
            KontoSitzung merkerSitzung = welt.Sitzung;
            // Thirty days ahead in Unix seconds (30 × 24 × 3600 = 2,592,000), used as a deadline
            // for the optional-address case.
            long spaeter = JetztUnix() + 30L * 24 * 3600;

            ZeigeSeite(SeiteStart);
            if (SpielerFassung) bSpielen.Enabled = true;

            // Turns the e-mail parts of the account column on for this world, whatever the server
            // reported.
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Einladung = true, Email = true };
            kontoLageWelt = welt;

            // Die Lage ohne Code: das alte Verfahren mit Passwort.
            welt.Sitzung = null;
            ZeigeAnzeige(Anzeige.Anmelden); KontoSage("", Theme.Matt);
            Foto(datei, "email_01_anmelden_passwort_vergessen");
            ZeigeAnzeige(Anzeige.Registrieren);
            eEinladung.Wert = "ABCD-1234"; eFeld1.Wert = "Testspieler";
            eEmail.Wert = "testspieler@mail.example";
            eFeld2.Wert = "geheim123"; eFeld3.Wert = "geheim123";
            Foto(datei, "email_02_neues_konto_mit_email");
            KontoSage(KontoFehler(new KontoAntwort { Code = "email_vergeben" }), Theme.Rot);
            Foto(datei, "email_03_neues_konto_adresse_vergeben");
            KontoSage("", Theme.Matt);
            welt.Sitzung = new KontoSitzung { Name = "Testspieler", Konto = 1000000001L, Token = "x",
                Email = "t***@mail.example", EmailBekannt = true, EmailNoetig = true };
            ZeigeAnzeige(Anzeige.EmailCode);
            // Simulates a running cooldown of 48 so the resend control appears locked in the
            // picture.
            SendeRuhe(Anzeige.EmailCode, 48);
            eCode.FokusErzwungen = true;
            Foto(datei, "email_04_code_neues_konto_ruhe");
            eCode.Wert = "Code: 493 027";
            // Resetting sendeRuheBis to MinValue ends the cooldown; NochmalSetzen then updates the
            // resend control to match.
            sendeRuheBis = DateTime.MinValue; NochmalSetzen();
            Foto(datei, "email_05_code_eingefuegt_erneut_frei");
            eCode.Wert = "";
            KontoSage(KontoFehler(new KontoAntwort { Code = "code_falsch" }), Theme.Rot);
            Foto(datei, "email_06_code_falsch");
            KontoSage(KontoFehler(new KontoAntwort { Code = "code_abgelaufen" }), Theme.Rot);
            Foto(datei, "email_07_code_abgelaufen");
            SendeRuhe(Anzeige.EmailCode, 312);
            // The Warte value in the made-up error matches the 312 cooldown set just above, so
            // message and control agree.
            KontoSage(KontoFehler(new KontoAntwort { Code = "zu_viele_versuche", Warte = 312 }), Theme.Rot);
            Foto(datei, "email_08_zu_viele_versuche_wartezeit");
            eCode.FokusErzwungen = false;
            sendeRuheBis = DateTime.MinValue;
            ZeigeAnzeige(Anzeige.Email);
            eEmail.Wert = "testspieler@mail.example";
            eEmail.FokusErzwungen = true;
            Foto(datei, "email_09_adresse_korrigieren");
            eEmail.FokusErzwungen = false;

            // Ein bestehendes Konto: bis zum Stichtag freiwillig.
            welt.Sitzung = new KontoSitzung { Name = "Altkonto", Konto = 1000000002L, Token = "x",
                EmailBekannt = true, EmailPflichtAb = spaeter };
            ZeigeAnzeige(Anzeige.Email); KontoSage("", Theme.Matt);
            Foto(datei, "email_10_altes_konto_adresse_spaeter");
            welt.Sitzung.Email = "t***@mail.example";
            ZeigeAnzeige(Anzeige.EmailCode);
            Foto(datei, "email_11_altes_konto_code_spaeter");
            ZeigeAnzeige(Anzeige.Angemeldet);
            Foto(datei, "email_12_konto_nicht_bestaetigt");
            welt.Sitzung.Email = "";
            ZeigeAnzeige(Anzeige.Angemeldet);
            Foto(datei, "email_13_konto_ohne_adresse");

            // Eine Adresse, ohne die es nicht weitergeht.
            welt.Sitzung.EmailNoetig = true;
            ZeigeAnzeige(Anzeige.Email);
            Foto(datei, "email_14_spielstart_email_noetig");

            // Eine bestätigte Adresse lässt sich ändern.
            welt.Sitzung = new KontoSitzung { Name = "Testspieler", Konto = 1000000001L, Token = "x",
                Email = "t***@mail.example", EmailBestaetigt = true, EmailBekannt = true };
            ZeigeAnzeige(Anzeige.Angemeldet); KontoSage("E-Mail-Adresse bestätigt.", Theme.Gruen);
            Foto(datei, "email_15_konto_bestaetigt");
            KontoSage("", Theme.Matt);
            ZeigeAnzeige(Anzeige.Email);
            Foto(datei, "email_16_adresse_aendern_mit_passwort");
            KontoSage(KontoFehler(new KontoAntwort { Code = "passwort_falsch" }), Theme.Rot);
            Foto(datei, "email_17_adresse_aendern_passwort_falsch");
            KontoSage("", Theme.Matt);

            // Ohne Sitzung: »Passwort vergessen«.
            welt.Sitzung = null;
            ZeigeAnzeige(Anzeige.Vergessen);
            eFeld1.Wert = "Testspieler"; eFeld1.FokusErzwungen = true;
            Foto(datei, "email_18_passwort_vergessen_schritt1");
            eFeld1.FokusErzwungen = false;
            vergessenKennung = "Testspieler";
            ZeigeAnzeige(Anzeige.Zuruecksetzen);
            SendeRuhe(Anzeige.Zuruecksetzen, 57);
            Foto(datei, "email_19_passwort_vergessen_schritt2");
            eCode.Wert = "493027"; eFeld2.Wert = "geheim123"; eFeld3.Wert = "geheim124";
            KontoSage("Die beiden Passwörter sind verschieden.", Theme.Rot);
            Foto(datei, "email_20_passwort_vergessen_verschieden");
            // Nach dem Setzen zurück zur Anmeldung.
            ZeigeAnzeige(Anzeige.Anmelden);
            eFeld1.Wert = "Testspieler";
            KontoSage("Passwort geändert. Bitte mit dem neuen Passwort anmelden.", Theme.Gruen);
            Foto(datei, "email_21_passwort_gesetzt_zurueck_zur_anmeldung");

            // Eine Fassung ohne E-Mail-Angabe.
            eFeld1.Wert = "";
            KontoSage("", Theme.Matt);
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Einladung = true };
            kontoLageWelt = welt;
            ZeigeAnzeige(Anzeige.Anmelden);
            Foto(datei, "email_22_ohne_email_anmelden");
            ZeigeAnzeige(Anzeige.Registrieren);
            Foto(datei, "email_23_ohne_email_neues_konto");
            // A session with no e-mail fields at all, shown while the e-mail settings are turned
            // off.
            welt.Sitzung = new KontoSitzung { Name = "Testspieler", Konto = 1000000001L, Token = "x" };
            SpalteSetzen();
            Foto(datei, "email_24_ohne_email_konto");

            // Restores everything saved at the start, ends any cooldown left over from the
            // pictures, and shows the login view if there was no session.
            welt.Sitzung = merkerSitzung;
            sendeRuheBis = DateTime.MinValue;
            kontoLageFelder = merkerLage;
            kontoLageWelt = merkerWelt;
            SpalteSetzen();
            if (welt.Sitzung == null) ZeigeAnzeige(Anzeige.Anmelden);
            KontoSage("", Theme.Matt);
        }

        /// Ob die gerade angezeigte Welt gerade auf den Schlüssel wartet.
        private bool WartelisteAn()
        {
            // True only when a key is required and the current account settings have the waiting
            // list turned on.
            return SchluesselNoetig() && kontoLageFelder.Warteliste;
        }

        /// Zeigt die Eingabe für den Zugangsschlüssel in der Anmeldekarte.
        private void WartelisteZeigen(Bereich b)
        {
            // Without a session there is nothing to unlock, so nothing changes.
            KontoSitzung s = b.Sitzung;
            if (s == null) return;
            // The flag is set on the session even when another world is on screen, so it still
            // applies when that world is shown.
            s.Warteliste = true;
            ZeigeSeite(SeiteStart);
            // The key input is shown only when b is the world the column logs into.
            if (!ReferenceEquals(AnmeldeWelt(), b)) return;
            ZeigeAnzeige(Anzeige.Warteliste);
            KontoSage("", Theme.Matt);
            KnoepfeSetzen();
            FokusAuf(eEinladung);
        }

        /// Den Schlüssel einlösen.
        private void WartelisteAktion()
        {
            // Same guards as EmailAktion: no overlapping work, and no request unless the shown
            // world is the login world.
            if (beschaeftigt != 0) return;
            Bereich welt = AnmeldeWelt();
            if (!ReferenceEquals(anzeigeWelt, welt)) { SpalteSetzen(); return; }
            string basis = welt.KontoBasis;
            string schluessel = eEinladung.Wert.Trim();
            string token = welt.Sitzung != null ? welt.Sitzung.Token : null;
            // The key field is emptied before any check, so even a refused or empty entry has to
            // be typed again.
            eEinladung.Wert = ""; // Nur der eine Versuch.
            if (token == null) { SpalteSetzen(); return; }
            if (schluessel.Length == 0) { KontoSage("Bitte den Zugangsschlüssel eingeben.", Theme.Rot); return; }
            KontoAntwort antwort = null;
            KontoSage("", Theme.Matt);
            Arbeit("Löse Schlüssel ein ...",
                delegate
                {
                    antwort = KontoDienst.Rufe(basis, "/schluessel_einloesen",
                        new Dictionary<string, object> { { "schluessel", schluessel } },
                        token, 8000);
                },
                delegate
                {
                    if (antwort == null || welt.Sitzung == null) return;
                    // warteliste_nicht is treated as success: the account was not on the waiting
                    // list, so it may play without a key.
                    bool war = antwort.Code == "warteliste_nicht";
                    if (!antwort.Ok && !war)
                    {
                        if (SitzungWeg(welt, antwort, true)) return;
                        // An unknown or used key gets its own message; every other failure uses
                        // the general KontoFehler text.
                        KontoSage(antwort.Code == "einladung_falsch"
                            ? "Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen."
                            : KontoFehler(antwort), Theme.Rot);
                        FokusAuf(eEinladung);
                        return;
                    }
                    // Steht das Konto nicht auf der Liste, reicht Spielen.
                    welt.Sitzung.Warteliste = false;
                    ZeigeAnzeige(Anzeige.Angemeldet);
                    // The success message and Sage notice appear only when a key was actually
                    // redeemed; when the account was not on the list, the message line is just
                    // cleared.
                    KontoSage(war ? "" : WartelisteFertig, war ? Theme.Matt : Theme.Gruen);
                    if (!war) Sage(WartelisteFertig);
                    KnoepfeSetzen();
                });
        }

        /// Die Warteliste in ihren Lagen: neues Konto, Schlüssel eingeben, falscher Schlüssel, eingelöst.
        private void WartelisteBilder(string datei)
        {
            // Saves and restores the same state as EmailBilder, since each step overwrites
            // settings and session.
            Bereich welt = AnmeldeWelt();
            KontoLage merkerLage = kontoLageFelder;
            Bereich merkerWelt = kontoLageWelt;
            KontoSitzung merkerSitzung = welt.Sitzung;

            ZeigeSeite(SeiteStart);
            if (SpielerFassung) bSpielen.Enabled = true;

            // Turns on key access, e-mail and the waiting list together, so every waiting-list
            // view can be shown.
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Einladung = true, Zugang = "schluessel",
                Email = true, Warteliste = true };
            kontoLageWelt = welt;

            welt.Sitzung = null;
            ZeigeAnzeige(Anzeige.Registrieren); KontoSage("", Theme.Matt);
            eFeld1.Wert = "Testspieler";
            eEmail.Wert = "testspieler@mail.example";
            eFeld2.Wert = "geheim123"; eFeld3.Wert = "geheim123";
            Foto(datei, "warteliste_01_neues_konto_ohne_schluessel");
            // A confirmed account that is still on the waiting list, the state WartelisteZeigen
            // leads to.
            welt.Sitzung = new KontoSitzung { Name = "Testspieler", Konto = 1000000001L, Token = "x",
                Email = "t***@mail.example", EmailBekannt = true, EmailBestaetigt = true, Warteliste = true };
            ZeigeAnzeige(Anzeige.Warteliste); KontoSage("", Theme.Matt);
            eEinladung.FokusErzwungen = true;
            Foto(datei, "warteliste_02_ansicht");
            eEinladung.Wert = "DRKN-ABCD-EFGH-JKLM";
            KontoSage("Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen.", Theme.Rot);
            Foto(datei, "warteliste_03_schluessel_falsch");
            eEinladung.FokusErzwungen = false;
            eEinladung.Wert = "";
            welt.Sitzung.Warteliste = false;
            ZeigeAnzeige(Anzeige.Angemeldet);
            KontoSage(WartelisteFertig, Theme.Gruen);
            Foto(datei, "warteliste_04_eingeloest");

            welt.Sitzung = merkerSitzung;
            kontoLageFelder = merkerLage;
            kontoLageWelt = merkerWelt;
            SpalteSetzen();
            if (welt.Sitzung == null) ZeigeAnzeige(Anzeige.Anmelden);
            KontoSage("", Theme.Matt);
        }

        /// <summary>
        /// Builds that are not the player build are always ready; the player build is ready only
        /// once an updater exists and reports IstBereit.
        /// </summary>
        public bool SpielBereit { get { return !SpielerFassung || (update != null && update.IstBereit); } }

        // --- Update -----------------------------------------------------------

        /// Baut das Hinweisband und die Fläche für den Update- und Reparaturbericht.
        private void BaueUpdateFlaeche(Seite s, Func<int, int, int, int, Rectangle> ort)
        {
            // ort turns four numbers into the bounds of a control on page s; the banner and panel
            // start hidden.
            band = new Hinweisband { Bounds = ort(24, 232, KarteB, 60), Visible = false };
            s.Controls.Add(band);

            pUpdate = new Flaeche { Bounds = ort(44, 314, UpdateB, UpdateH), Visible = false };
            s.Controls.Add(pUpdate);

            uLicht = new Licht { Bounds = Theme.R(0, 5, 18, 18) };
            Verweis vNews = new Verweis { Text = "All news", Rechts = true, Ruhig = Theme.Gold,
                Schrift = Theme.Text(13f, FontStyle.Bold), Bounds = Theme.R(440, 2, 220, 24) };
            vNews.Click += delegate { ZeigeSeite(SeiteNeuigkeiten); };
            pUpdate.Controls.Add(vNews);
            uTitel = new Schriftfeld { Bounds = Theme.R(26, 0, 398, 28), Schrift = Theme.Titel(18f, true),
                Farbe = Theme.Gold, Umbruch = false, Senkrecht = StringAlignment.Center, Einpassen = true };
            foreach (Control c in new Control[] { uLicht, uTitel }) pUpdate.Controls.Add(c);

            uSumme = new Schriftfeld { Bounds = Theme.R(0, 38, UpdateB, 44),
                Schrift = Theme.Text(13.5f, FontStyle.Regular), Farbe = Theme.LabelHell };
            uListe = new LogAnsicht { Bounds = Theme.R(0, 88, UpdateB, 164), Folgen = false };
            bBerichtKopieren = new Knopf { Text = "Copy list", Bounds = Theme.R(0, 264, 180, 36),
                Schriftgroesse = 12.5f, Einpassen = true };
            bBerichtDatei = new Knopf { Text = "Open file", Bounds = Theme.R(192, 264, 180, 36),
                Schriftgroesse = 12.5f, Einpassen = true };
            bBerichtZu = new Knopf { Text = "Close", Bounds = Theme.R(500, 264, 160, 36),
                Schriftgroesse = 12.5f, Einpassen = true };
            bBerichtKopieren.Click += delegate
            {
                // Does nothing without an open report, or when the launcher runs without a screen
                // or invisibly.
                if (berichtOffen == null || Bildschirmlos || Unsichtbar) return;
                // Copies the report lines joined with CRLF; if the clipboard cannot be opened, the
                // ExternalException is swallowed and the button keeps its old text.
                try { Clipboard.SetText(string.Join("\r\n", berichtOffen.Zeilen().ToArray())); bBerichtKopieren.Text = "Copied"; }
                catch (ExternalException) { }
            };
            bBerichtDatei.Click += delegate
            {
                if (berichtOffen == null || Bildschirmlos || Unsichtbar || !File.Exists(berichtOffen.Datei)) return;
                // Opens the report file in Notepad with a quoted path; if Notepad cannot be
                // started, the Win32Exception is swallowed. The Process object is disposed at once
                // and the editor keeps running.
                try { Process.Start(new ProcessStartInfo("notepad.exe", Zitat(berichtOffen.Datei)) { UseShellExecute = false }).Dispose(); }
                catch (System.ComponentModel.Win32Exception) { }
            };
            bBerichtZu.Click += delegate
            {
                // Remembers the number of the report being closed in berichtZu, then redraws from
                // a fresh updater snapshot.
                if (berichtOffen != null) berichtZu = berichtOffen.Nummer;
                if (update != null) UpdateZeigen(update.Schnappschuss());
            };
            foreach (Control c in new Control[] { uSumme, uListe, bBerichtKopieren, bBerichtDatei, bBerichtZu }) pUpdate.Controls.Add(c);
        }

        private void ReparierenGedrueckt()
        {
            if (update == null) return;
            // The report from before the repair is marked as closed, so the new run's report
            // replaces it.
            Reparaturbericht alt = update.Schnappschuss().Bericht;
            if (alt != null) berichtZu = alt.Nummer;
            // Switches to the start page, where the report panel sits, unless the player is on the
            // page keyed spielen.
            if (aktuelleSeite != null && aktuelleSeite.Schluessel != "spielen") ZeigeSeite(SeiteStart);
            update.Reparieren();
        }

        /// Die Liste, wie sie angezeigt wird, mit gekürzten Pfaden.
        private static List<string> BerichtListe(Reparaturbericht r)
        {
            var zeilen = new List<string>();
            // At most 1500 findings are listed; the rest are counted in a final line.
            foreach (Befund b in r.Befunde.Take(1500))
            {
                // Paths longer than 84 characters keep only their last 81 characters after "...",
                // so the line is 84 long; a 100-character path starts at index 19.
                zeilen.Add(b.Pfad.Length > 84 ? "..." + b.Pfad.Substring(b.Pfad.Length - (84 - 3)) : b.Pfad);
                // A failed finding shows its error text; any other shows its detail in brackets,
                // if there is one, and marks repaired ones.
                if (b.Ergebnis == "FAILED")
                    zeilen.Add("    " + b.Grund + ", " + Reparaturbericht.Menge(b.Groesse) + " - FAILED: " + b.Fehler);
                else
                    zeilen.Add("    " + b.Grund + (b.Einzelheit.Length > 0 ? " (" + b.Einzelheit + ")" : "") +
                        ", " + Reparaturbericht.Menge(b.Groesse) + (b.Ergebnis == "repaired" ? " - repaired" : ""));
            }
            // With 1600 findings, this adds "... and 100 more files, see the report file".
            if (r.Befunde.Count > 1500) zeilen.Add("... and " + (r.Befunde.Count - 1500) + " more files, see the report file");
            return zeilen;
        }

        /// Passt Hinweis und Liste zum Stand. Die Liste wird nur neu aufgebaut, wenn sich der
        /// Bericht oder sein Fertig-Stand ändert.
        private void BerichtZeigen(Aktualisierer.Bild b, Reparaturbericht r)
        {
            // berichtOffen is what the copy and open-file buttons act on.
            berichtOffen = r;
            int n = r.Befunde.Count;
            string titel, summe;
            Color ton = Theme.Gold;
            // Three cases: no findings, repair still running, or finished with or without
            // failures.
            if (n == 0)
            {
                titel = "All files are OK";
                ton = Theme.Gruen;
                summe = r.Geprueft + " files checked. Nothing to repair.";
            }
            else if (!r.Fertig)
            {
                titel = "Repairing files";
                // While the updater waits, the files are fetched only after the game is closed, so
                // the text asks for that.
                summe = n + " files are missing or damaged (" + Reparaturbericht.Menge(r.Bytes) + "). " +
                    (b.Lage == Aktualisierer.Lage.Wartet ? "Close the game, then they are downloaded again." : "They are being downloaded again.");
            }
            else
            {
                titel = r.Fehlgeschlagen == 0 ? "Repair finished" : "Repair incomplete";
                ton = r.Fehlgeschlagen == 0 ? Theme.Gruen : Theme.Warnung;
                summe = r.Geprueft + " files checked, " + r.Repariert + " repaired, " + r.Fehlgeschlagen + " failed.";
                // In the Fehler state, the summary and the reason are each passed through
                // Sprache.T and joined with a space.
                if (b.Lage == Aktualisierer.Lage.Fehler) summe = Sprache.T(summe) + " " + Sprache.T(Grundtext(b));
            }
            uTitel.Text = titel;
            if (uTitel.Farbe != ton) { uTitel.Farbe = ton; uTitel.Invalidate(); }
            // Green-ready for no findings or a clean finish, the working color while running, and
            // the error color after a finish with failures.
            uLicht.Farbe = n == 0 ? Theme.ZustandBereit : (r.Fertig && r.Fehlgeschlagen == 0 ? Theme.ZustandBereit : (!r.Fertig ? Theme.ZustandArbeit : Theme.ZustandFehler));
            uSumme.Text = summe;
            // The list is rebuilt only when the report number or its finished state changes, so
            // repeated redraws keep the scroll position and the copy button's text.
            if (berichtGezeigt != r.Nummer || berichtGezeigtFertig != r.Fertig)
            {
                berichtGezeigt = r.Nummer;
                berichtGezeigtFertig = r.Fertig;
                uListe.Leeren();
                uListe.Anhaengen(BerichtListe(r));
                bBerichtKopieren.Text = "Copy list";
            }
        }

        // --- Beispiele --------------------------------------------------------

        private static Reparaturbericht BeispielBericht(int nummer, int art)
        {
            // art selects the example: 0 finished with no findings, 1 three findings still
            // running, 2 all three repaired, and 3 like 2 but with the second one failed.
            var r = new Reparaturbericht { Nummer = nummer, Fertig = art != 1, Version = "2026-11-08.1",
                Geprueft = 152071, Sekunden = 15.0, Datei = "" };
            if (art == 0) return r;
            r.Befunde.Add(new Befund { Pfad = "export_win32/textures/dropitems/all_drop_quest_chest_01_color.dds",
                Grund = "damaged", Einzelheit = "checksum mismatch", Groesse = 43832 });
            r.Befunde.Add(new Befund { Pfad = "export_win32/audio/music_bank_01.bank",
                Grund = "damaged", Einzelheit = "size is 1048576 bytes, expected 8388608", Groesse = 8388608 });
            r.Befunde.Add(new Befund { Pfad = "export_win32/ui/window_inventory.xml", Grund = "missing", Groesse = 9120 });
            if (art == 1) return r;
            // From art 2 on, every finding is marked repaired before art 3 turns one back into a
            // failure.
            foreach (Befund bb in r.Befunde) bb.Ergebnis = "repaired";
            if (art == 3)
            {
                r.Befunde[1].Ergebnis = "FAILED";
                r.Befunde[1].Fehler = "no connection to the update server";
                r.Abbruch = "stopped: no connection to the update server";
            }
            return r;
        }
    }
}

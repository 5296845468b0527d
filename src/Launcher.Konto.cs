/*
 * Handles the account side of the launcher form: signing in, registering, changing the password,
 * signing out, and the e-mail confirmation and password-reset views. KontoAktion and NochmalSenden
 * copy form values into locals, then pass Arbeit one delegate that calls KontoDienst and a second
 * that reads the captured answer and updates the form. Session state lives on the Bereich returned
 * by AnmeldeWelt and is mirrored to its SitzungsDatei. kontoLageFelder only counts while
 * kontoLageWelt is that same Bereich. A resend cooldown (sendeRuheFuer, sendeRuheBis) drives the
 * "send code again" link, with a timer refreshing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace BrataDex
{
    partial class Launcher : Form
    {
        /// <summary>
        /// Main button handler. E-mail and waitlist views are handed off first; the rest checks
        /// input, calls the server through Arbeit, and then picks the next view from the answer.
        /// </summary>
        private void KontoAktion()
        {
            // A nonzero beschaeftigt blocks a second request while one is running.
            if (beschaeftigt != 0) return;
            if (anzeige == Anzeige.Email || anzeige == Anzeige.EmailCode
                || anzeige == Anzeige.Vergessen || anzeige == Anzeige.Zuruecksetzen) { EmailAktion(); return; }
            if (anzeige == Anzeige.Warteliste) { WartelisteAktion(); return; }
            Bereich b = AnmeldeWelt();
            // Field values, the checkbox and the current view are read into locals before the
            // fields are cleared below, so both delegates work on these copies.
            string basis = b.KontoBasis, feld1 = eFeld1.Wert, feld2 = eFeld2.Wert, feld3 = eFeld3.Wert;
            string einladung = eEinladung.Wert.Trim(), email = eEmail.Wert.Trim();
            bool bleiben = hBleiben.An;
            Anzeige wo = anzeige;
            bool mitCode = wo == Anzeige.Registrieren && eEinladung.Visible;
            bool mitSchluessel = mitCode && SchluesselNoetig();
            bool mitEmail = wo == Anzeige.Registrieren && eEmail.Visible;
            // The earlier layout is used only if it was recorded for this same Bereich. Otherwise
            // lageVorher is null, and the e-mail decision is made later from the server.
            KontoLage lageVorher = ReferenceEquals(kontoLageWelt, b) ? kontoLageFelder : null;
            bool emailAn = lageVorher != null && lageVorher.Da && lageVorher.Email;

            // Passwords and the invitation code are cleared before the request, whether it
            // succeeds or fails.
            eFeld2.Wert = ""; eFeld3.Wert = ""; eEinladung.Wert = "";
            // eFeld1 keeps its text only on Anmelden, where it holds the name. In the Passwort
            // view it holds the old password (sent as "altes"), so it is blanked.
            if (wo != Anzeige.Registrieren) eFeld1.Wert = wo == Anzeige.Anmelden ? feld1 : "";

            if (wo == Anzeige.Angemeldet) return;
            // Anmelden has no repeat field. Registrieren and Passwort both require eFeld2 and
            // eFeld3 to match.
            if (wo != Anzeige.Anmelden && feld2 != feld3)
            { KontoSage("Die beiden Passwörter sind verschieden.", Theme.Rot); return; }
            if (wo == Anzeige.Anmelden || wo == Anzeige.Registrieren)
                if (feld1.Trim().Length == 0)
                { KontoSage("Bitte einen Namen eingeben.", Theme.Rot); return; }
            if (feld2.Length == 0)
            { KontoSage("Bitte ein Passwort eingeben.", Theme.Rot); return; }
            // An empty code is accepted while WartelisteAn() is true. Otherwise a visible but
            // empty code or key field stops the request before any server call.
            if (mitCode && einladung.Length == 0 && !WartelisteAn())
            { KontoSage(mitSchluessel ? "Neue Konten gibt es hier nur mit Zugangsschlüssel. Bitte den Schlüssel eintragen."
                : "Neue Konten gibt es hier nur mit Einladungscode. Bitte den Code eintragen.", Theme.Rot); return; }
            if (mitEmail && !WieEmail(email))
            { KontoSage(EmailUngueltig, Theme.Rot); return; }

            string name = feld1.Trim();
            KontoAntwort antwort = null, angelegt = null;
            KontoSitzung neue = null;
            // The current token is captured now because the /passwort call must be authorised by
            // the existing session.
            string alterToken = b.Sitzung != null ? b.Sitzung.Token : null;
            KontoSage("", Theme.Matt);
            Arbeit(wo == Anzeige.Registrieren ? "Lege Konto an ..." :
                   wo == Anzeige.Passwort ? "Ändere Passwort ..." : "Melde an ...",
                delegate
                {
                    // Password change sends the old and new password with the current token and
                    // skips the sign-in step.
                    if (wo == Anzeige.Passwort)
                    {
                        antwort = KontoDienst.Rufe(basis, "/passwort",
                            new Dictionary<string, object>() { { "altes", feld1 }, { "neues", feld2 } },
                            alterToken, 8000);
                        return;
                    }
                    // Registration is followed by a normal sign-in with the same name and
                    // password. The registration answer is kept in angelegt so its e-mail and
                    // waitlist data reach the new session too.
                    if (wo == Anzeige.Registrieren)
                    {
                        Dictionary<string, object> daten = new Dictionary<string, object>()
                            { { "name", name }, { "passwort", feld2 } };
                        // The same value goes under "schluessel" or "einladung", depending on
                        // which of the two the form asked for.
                        if (mitCode) daten[mitSchluessel ? "schluessel" : "einladung"] = einladung;
                        if (mitEmail) daten["email"] = email;
                        antwort = KontoDienst.Rufe(basis, "/registrieren", daten, null, 8000);
                        if (!antwort.Ok) return;
                        angelegt = antwort;
                    }
                    antwort = KontoDienst.Rufe(basis, "/anmelden",
                        new Dictionary<string, object>() { { "name", name }, { "passwort", feld2 }, { "bleiben", bleiben } },
                        null, 8000);
                    if (!antwort.Ok) return;
                    neue = new KontoSitzung();
                    neue.Token = antwort.Text("token"); neue.Name = antwort.Text("name");
                    neue.Konto = antwort.Zahl("konto"); neue.Url = basis;
                    // The registration answer is applied first and the sign-in answer second, for
                    // both e-mail and waitlist data.
                    neue.NimmEmail(angelegt);
                    neue.NimmEmail(antwort);
                    neue.NimmWarteliste(angelegt);
                    neue.NimmWarteliste(antwort);
                    // Without a known layout for this Bereich, whether e-mail confirmation is on
                    // is fetched from the server, and only when the session knows of an address.
                    if (lageVorher == null && neue.EmailBekannt)
                        emailAn = KontoDienst.Lage(basis).Email;
                },
                delegate
                {
                    // Without an answer there is nothing to show.
                    if (antwort == null) return;
                    if (!antwort.Ok)
                    {
                        // The server has closed registration. A copy of the layout with
                        // Registrierung off is stored, and the form switches to sign-in.
                        if (wo == Anzeige.Registrieren && antwort.Code == "registrierung_zu")
                        {
                            kontoLageFelder = LageKopie(b);
                            kontoLageFelder.Registrierung = false;
                            kontoLageWelt = b;
                            ZeigeAnzeige(Anzeige.Anmelden);
                            KontoSage(KeineNeuenKonten(b) + " Anmelden geht weiter.", Theme.Warnung);
                            return;
                        }
                        // A wrong invitation or key can also come back when no code field was
                        // shown. That case is handled inside the branch below.
                        if (wo == Anzeige.Registrieren && antwort.Code == "einladung_falsch")
                        {
                            if (!mitCode) // der Schlüssel fehlte im Formular: Feld zeigen, dann nachfragen
                            {
                                kontoLageFelder = LageKopie(b);
                                kontoLageFelder.Registrierung = true;
                                kontoLageFelder.Einladung = true;
                                kontoLageWelt = b;
                                ZeigeAnzeige(Anzeige.Registrieren);
                                eFeld1.Wert = name; eEmail.Wert = email;
                            }
                            KontoSage(SchluesselNoetig() ? "Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen."
                                : "Der Einladungscode stimmt nicht. Bitte prüfen und noch einmal versuchen.",
                                Theme.Rot);
                            return;
                        }
                        // The server asks for an e-mail address that the form did not show. The
                        // field is turned on, and the name is put back, since eFeld1 was not
                        // cleared for Registrieren.
                        if (wo == Anzeige.Registrieren && !mitEmail)
                        {
                            if (antwort.Code == "email_ungueltig" || antwort.Code == "email_noetig")
                            {
                                kontoLageFelder = LageKopie(b);
                                kontoLageFelder.Registrierung = true; kontoLageFelder.Email = true;
                                kontoLageWelt = b;
                                ZeigeAnzeige(Anzeige.Registrieren); eFeld1.Wert = name;
                                KontoSage("Neue Konten brauchen hier eine E-Mail-Adresse. Bitte eintragen.", Theme.Rot);
                                return;
                            }
                        }
                        KontoSage(KontoFehler(antwort), Theme.Rot);
                        // A failed connection during sign-in also opens the world list with the
                        // error text.
                        if (wo == Anzeige.Anmelden && antwort.KeineVerbindung)
                            WeltenZeigen("Anmeldung nicht möglich: " + antwort.Fehler);
                        return;
                    }
                    if (wo == Anzeige.Passwort)
                    {
                        // Diese Sitzung bekommt den neuen Token; die anderen Anmeldungen sind beendet.
                        b.Sitzung.Token = antwort.Text("token");
                        // The file is rewritten only if one exists, so a session that was not
                        // meant to be kept stays unsaved.
                        if (File.Exists(b.SitzungsDatei))
                            SitzungSpeicher.Schreibe(b.SitzungsDatei, b.Sitzung);
                        ZeigeAnzeige(Anzeige.Angemeldet);
                        KontoSage("Passwort geändert. Andere Anmeldungen sind beendet.", Theme.Gruen);
                        return;
                    }
                    // The new session replaces any old one. Its file is kept only if "stay signed
                    // in" was ticked, and otherwise deleted.
                    b.Sitzung = neue;
                    if (bleiben) SitzungSpeicher.Schreibe(b.SitzungsDatei, neue);
                    else SitzungSpeicher.Loesche(b.SitzungsDatei);
                    // The checkbox is reset so the next sign-in starts unticked.
                    hBleiben.An = false;
                    SpalteSetzen();
                    KontoSage("", Theme.Matt);
                    Sage("Angemeldet als " + neue.Name + ".");
                    if (update != null) update.Anstossen();
                    // Follow-ups are checked in order: unconfirmed e-mail first, then the
                    // waitlist, then game readiness. The world is only chosen after a plain
                    // sign-in.
                    if (emailAn && neue.EmailBekannt && !neue.EmailBestaetigt)
                    {
                        EmailFragen(b, wo == Anzeige.Registrieren && mitEmail);
                        return;
                    }
                    if (neue.Warteliste) { WartelisteZeigen(b); return; }
                    if (!SpielBereit) { KnoepfeSetzen(); return; }
                    if (wo == Anzeige.Anmelden) { WaehleWelt(b); WeltenZeigen(""); }
                });
        }

        /// <summary>
        /// Signs out locally first: session, file and panel. The server is told afterwards with the
        /// saved token. Arbeit gets no second delegate, so its result is not read, and the local
        /// sign-out stands even if that call fails.
        /// </summary>
        private void Abmelden()
        {
            Bereich b = AnmeldeWelt();
            KontoSitzung s = b.Sitzung;
            if (s == null) return;
            b.Sitzung = null;
            SitzungSpeicher.Loesche(b.SitzungsDatei);
            string basis = b.KontoBasis;
            SpalteSetzen();
            KontoSage("Abgemeldet.", Theme.Matt);
            Arbeit("Melde ab ...", delegate
            { KontoDienst.Rufe(basis, "/abmelden", new Dictionary<string, object>(), s.Token, 8000); }, null);
        }

        /// <summary>
        /// Asks the server for a game session with the Bereich's token, or with a null token when
        /// there is no session.
        /// </summary>
        private KontoAntwort SpielSitzungHolen(Bereich b)
        {
            string basis = b.KontoBasis;
            KontoSitzung s = b.Sitzung;
            return KontoDienst.Rufe(basis, "/spielsitzung",
                new Dictionary<string, object>(), s == null ? null : s.Token, 8000);
        }

        /// <summary>
        /// Drops the session and its file, then returns to the start page and the sign-in view
        /// showing text in red.
        /// </summary>
        private void SitzungVerloren(Bereich b, string text)
        {
            b.Sitzung = null;
            SitzungSpeicher.Loesche(b.SitzungsDatei);
            SpalteSetzen();
            ZeigeSeite(SeiteStart);
            ZurAnmeldung(text, Theme.Rot);
        }

        // Wird die Emailzeile noch gezeigt?
        private bool EmailAn()
        { return kontoLageFelder != null && ReferenceEquals(kontoLageWelt, AnmeldeWelt()) && kontoLageFelder.Email; }
        /// <summary>
        /// Returns a new object, so changing the copy leaves the stored layout alone. Fields are
        /// taken over only when the stored layout belongs to b. Da is always set to true.
        /// </summary>
        private KontoLage LageKopie(Bereich b)
        {
            KontoLage alt = ReferenceEquals(kontoLageWelt, b) ? kontoLageFelder : null;
            if (alt == null) return new KontoLage { Da = true };
            return new KontoLage { Da = true, Registrierung = alt.Registrierung, Einladung = alt.Einladung,
                Email = alt.Email, EmailPflichtAb = alt.EmailPflichtAb, Spieler = alt.Spieler,
                Zugang = alt.Zugang, Warteliste = alt.Warteliste };
        }
        /// <summary>
        /// A deadline on the session (above 0) comes first. Otherwise the layout's value is used,
        /// but only if it belongs to the current AnmeldeWelt. A result of 0 means no deadline.
        /// </summary>
        private long PflichtAb(KontoSitzung s)
        {
            if (s != null && s.EmailPflichtAb > 0) return s.EmailPflichtAb;
            if (kontoLageFelder == null || !ReferenceEquals(kontoLageWelt, AnmeldeWelt())) return 0;
            return kontoLageFelder.EmailPflichtAb;
        }
        /// <summary>
        /// Whole seconds since 1970 in UTC. The cast to long drops the fraction.
        /// </summary>
        private static long JetztUnix() { return (long)(DateTime.UtcNow - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; }
        /// <summary>
        /// Null sessions and confirmed addresses never need action. Otherwise it is needed when the
        /// EmailNoetig flag is set or the deadline has passed: with ab = 1000 it is true at second
        /// 1000 but not at 999.
        /// </summary>
        private bool EmailJetztNoetig(KontoSitzung s)
        {
            if (s == null || (s.EmailBekannt && s.EmailBestaetigt)) return false;
            long ab = PflichtAb(s);
            return s.EmailNoetig || (ab > 0 && JetztUnix() >= ab);
        }
        /// <summary>
        /// Turns Unix seconds into a local date. German uses "dd.MM.yyyy" and other languages
        /// "yyyy-MM-dd". Invariant culture keeps the separators fixed.
        /// </summary>
        private static string Datum(long unix)
        {
            return new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(unix).ToLocalTime()
                .ToString(Sprache.Code == "de" ? "dd.MM.yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Gives an empty text when nothing is owed. If e-mail is already due it gives the
        /// "required" text, and otherwise the future deadline, or empty when there is none.
        /// </summary>
        private string PflichtSatz(KontoSitzung s)
        {
            if (s == null || (s.EmailBekannt && s.EmailBestaetigt)) return "";
            if (EmailJetztNoetig(s))
                return EmailNoetigText;
            long ab = PflichtAb(s);
            return ab <= 0 ? "" : "Ab dem " + Datum(ab) + " ist eine bestätigte E-Mail-Adresse Pflicht.";
        }
        // Kurze Prüfung der Schreibweise.
        private static bool WieEmail(string text)
        {
            // Rules: at most 254 characters and exactly one '@', neither first nor last, with no
            // whitespace or control characters. "a@b" passes, while "@b", "a@" and "a@@b" fail.
            if (string.IsNullOrEmpty(text) || text.Length > 254) return false;
            int at = text.IndexOf('@');
            if (at <= 0 || at != text.LastIndexOf('@') || at == text.Length - 1) return false;
            foreach (char zeichen in text)
                if (char.IsWhiteSpace(zeichen) || char.IsControl(zeichen)) return false;
            return true;
        }
        private static string Maske(string adresse)
        {
            int at = (adresse ?? "").IndexOf('@');
            return at <= 0 ? "" : adresse.Substring(0, 1) + "***" + adresse.Substring(at);
        }
        // Zeigt die Wartezeit als Sekunden oder Minuten.
        private static string WarteSatz(int sekunden)
        {
            // From 120 seconds up the value is rounded up to whole minutes: 121 s gives (121 + 59)
            // / 60 = 3 minutes, and 120 s gives 2.
            return sekunden >= 120
                ? "Bitte in " + ((sekunden + 59) / 60) + " Minuten noch einmal versuchen."
                : "Bitte in " + sekunden + " Sekunden noch einmal versuchen.";
        }
        /// <summary>
        /// Turns known error codes into text. zu_viele_versuche adds the wait only if the server
        /// gave one. Any other code, or none, shows the server's own message, except that a 404
        /// gets a fixed text.
        /// </summary>
        private string KontoFehler(KontoAntwort antwort)
        {
            switch (antwort.Code)
            {
                case "email_ungueltig": return EmailUngueltig;
                case "email_vergeben": return "Diese E-Mail-Adresse gehört schon zu einem anderen Konto.";
                case "email_noetig": return EmailNoetigText;
                case "code_falsch": return "Der Code stimmt nicht. Bitte prüfen und noch einmal eingeben.";
                case "code_abgelaufen": return "Der Code ist abgelaufen oder verbraucht. Bitte einen neuen anfordern.";
                case "passwort_falsch": return "Das Passwort ist falsch.";
                case "zu_viele_versuche":
                    return antwort.Warte > 0 ? "Zu viele Versuche. " + WarteSatz(antwort.Warte) : antwort.Fehler;
                case null: default:
                    return antwort.Status == 404 ? "Das geht auf diesem Server gerade nicht." : antwort.Fehler;
            }
        }

        /// <summary>
        /// Creates the e-mail and code controls and wires their links. Every link that changes the
        /// view returns early while a request is running.
        /// </summary>
        private void BaueEmailTeile()
        {
            lEmail = KleinesFeld();
            lEmail.Einpassen = true;
            lEmail.Text = "E-Mail-Adresse";
            lCode = KleinesFeld();
            lCode.Einpassen = true;
            lCode.Text = "Code aus der E-Mail";
            eEmail = new Eingabe();
            eEmail.Gross = true;
            eCode = new Eingabe();
            eCode.Gross = true;
            // The code box takes only digits, up to CodeStellen.
            eCode.NurZiffern(CodeStellen);
            lEmailText = new Schriftfeld();
            lEmailText.Schrift = Theme.Text(13f, FontStyle.Regular);
            lEmailText.Farbe = Theme.LabelHell;
            lEmailAdresse = new Schriftfeld();
            lEmailAdresse.Schrift = Theme.Text(13f, FontStyle.Regular);
            lEmailAdresse.Farbe = Theme.LabelHell;
            lEmailAdresse.Umbruch = false;
            lEmailAdresse.Einpassen = true;
            lEmailAdresse.Senkrecht = StringAlignment.Center;
            lEmailStand = new Schriftfeld();
            lEmailStand.Schrift = Theme.Text(12.5f, FontStyle.Regular);
            lEmailStand.Farbe = Theme.Warnung;
            lEmailStand.Umbruch = false;
            lEmailStand.Einpassen = true;
            lEmailStand.Senkrecht = StringAlignment.Center;
            lPflicht = new Schriftfeld();
            lPflicht.Schrift = Theme.Text(12.5f, FontStyle.Regular);
            lPflicht.Farbe = Theme.Warnung;
            lDatenschutz = new Schriftfeld();
            lDatenschutz.Schrift = Theme.Text(12f, FontStyle.Regular);
            lDatenschutz.Farbe = Theme.Matt;
            lDatenschutz.Text = DatenschutzText;

            vVergessen = new Verweis();
            vVergessen.Text = "Passwort vergessen?";
            vVergessen.Schrift = Theme.Text(13f, FontStyle.Bold);
            vVergessen.Ruhig = Theme.Gold;
            vVergessen.Click += delegate
            {
                if (beschaeftigt != 0) return;
                ZeigeAnzeige(Anzeige.Vergessen);
                KontoSage("", Theme.Matt);
                FokusAuf(eFeld1);
            };
            vEmail = new Verweis();
            vEmail.Text = "E-Mail-Adresse";
            vEmail.Schrift = Theme.Text(13f, FontStyle.Bold);
            vEmail.Ruhig = Theme.Gold;
            vEmail.Click += delegate { EmailOeffnen(); };
            vNochmal = new Verweis();
            vNochmal.Text = "Code erneut senden";
            vNochmal.Schrift = Theme.Text(13f, FontStyle.Bold);
            vNochmal.Ruhig = Theme.Gold;
            vNochmal.Click += delegate { NochmalSenden(); };
            vAdresse = new Verweis();
            vAdresse.Text = "Adresse ändern";
            vAdresse.Schrift = Theme.Text(13f, FontStyle.Bold);
            vAdresse.Ruhig = Theme.Gold;
            // Toggles between the address view and the code view and focuses the matching input.
            // In any other view it only clears the message.
            vAdresse.Click += delegate
            {
                if (beschaeftigt != 0) return;
                if (anzeige == Anzeige.EmailCode) { ZeigeAnzeige(Anzeige.Email); FokusAuf(eEmail); }
                else if (anzeige == Anzeige.Email) { ZeigeAnzeige(Anzeige.EmailCode); FokusAuf(eCode); }
                KontoSage("", Theme.Matt);
            };
            // Without a screen no timer is made, so every later use must check sendeTakt for null.
            if (!Bildschirmlos)
            {
                sendeTakt = new Timer();
                // Each tick every half second redraws the countdown through NochmalSetzen.
                sendeTakt.Interval = 500;
                sendeTakt.Tick += delegate { NochmalSetzen(); };
            }
        }

        /// <summary>
        /// Focus is skipped when there is no screen, the form is hidden, or the input cannot take
        /// focus.
        /// </summary>
        private void FokusAuf(Eingabe e) { if (!Bildschirmlos && !Unsichtbar && e.CanFocus) e.Feld.Focus(); }

        /// <summary>
        /// Runs when leaving an e-mail view. vergessenKennung survives only into Zuruecksetzen,
        /// where NochmalSenden needs it. The password request survives only while staying on Email.
        /// The timer keeps running only for the two views that show the countdown.
        /// </summary>
        private void EmailAnsichtVerlassen(Anzeige neu)
        {
            if (neu != Anzeige.Zuruecksetzen) vergessenKennung = "";
            if (neu != Anzeige.Email) emailPasswortVerlangt = false;
            if (sendeTakt != null && neu != Anzeige.EmailCode && neu != Anzeige.Zuruecksetzen)
                sendeTakt.Stop();
        }

        // Die Zeilen bleiben leer, wenn die angemeldete Sitzung die Adresse (noch) nicht kennt.
        private void EmailZeilenSetzen(KontoSitzung s)
        {
            // A session can know about the e-mail field while holding an empty address. That case
            // shows "no address" instead of a confirmed or unconfirmed state.
            bool bekannt = s != null && s.EmailBekannt && s.Email.Length > 0;
            lEmailAdresse.Text = bekannt ? s.Email : "";
            lEmailStand.Text = s == null || !s.EmailBekannt ? ""
                : !bekannt ? "Keine E-Mail-Adresse hinterlegt"
                : s.EmailBestaetigt ? "E-Mail bestätigt" : "E-Mail nicht bestätigt";
            // Green only for a non-empty, confirmed address, and warning colour otherwise.
            lEmailStand.Farbe = bekannt && s.EmailBestaetigt ? Theme.Gruen : Theme.Warnung;
        }

        /// <summary>
        /// Lays out one of four views in a column of width breite. Positions are fixed pixel rows,
        /// and the content ends above the privacy text at 388, with height 52 reaching 440.
        /// </summary>
        private void ZeigeEmailAnsicht(Anzeige neu, int breite)
        {
            KontoSitzung s = AnmeldeWelt().Sitzung;
            int k;
            if (neu == Anzeige.EmailCode)
            {
                kAnmeldung.Text = "E-Mail bestätigen";
                lEmailText.Text = s != null && s.Email.Length > 0
                    ? "Gib den 6-stelligen Code ein, den wir an " + s.Email + " gesendet haben."
                    : "Gib den 6-stelligen Code aus unserer E-Mail ein.";
                Lege(lEmailText, 0, 32, breite, 54);
                lCode.Text = "Code aus der E-Mail";
                Lege(lCode, 0, 90, breite, 20);
                Lege(eCode, 0, 112, breite, 40);
                bKontoAktion.Text = "BESTÄTIGEN";
                Lege(bKontoAktion, 0, 158, breite, 46);
                Lege(vNochmal, 0, 210, breite, 22);
                vAdresse.Text = "Adresse ändern";
                Lege(vAdresse, 0, 234, breite, 22);
                vWechsel.Text = EmailJetztNoetig(s) ? "Zurück" : "Später";
                Lege(vWechsel, 0, 258, breite, 22);
                // The message box fills what is left down to 384. With no deadline line, k stays
                // at 284 and the box is 100 high. With a deadline line, k = 322 and the box is 62
                // high.
                k = 284;
                lPflicht.Text = PflichtSatz(s);
                if (lPflicht.Text.Length > 0) { Lege(lPflicht, 0, k, breite, 34); k += 38; }
                Lege(kontoMeldung, 0, k, breite, 384 - k);
                Lege(lDatenschutz, 0, 388, breite, 52);
                NochmalSetzen();
                return;
            }
            if (neu == Anzeige.Email)
            {
                bool hat = s != null && s.EmailBekannt && s.Email.Length > 0;
                // The current password is asked for when this was requested earlier or the
                // existing address is already confirmed.
                bool altPassw = emailPasswortVerlangt || (hat && s.EmailBestaetigt);
                kAnmeldung.Text = "E-Mail-Adresse";
                EmailZeilenSetzen(s);
                // Rows stack from 32, and empty status lines take no space. With no address shown,
                // the label sits at 32, the input at 54, and the button at 100.
                k = 32;
                if (lEmailAdresse.Text.Length > 0) { Lege(lEmailAdresse, 0, k, breite, 17); k += 18; }
                if (lEmailStand.Text.Length > 0) { Lege(lEmailStand, 0, k, breite, 18); k += 22; }
                lEmail.Text = hat ? "Neue E-Mail-Adresse" : "E-Mail-Adresse";
                Lege(lEmail, 0, k, breite, 20); Lege(eEmail, 0, k + 22, breite, 40);
                k += 66;
                if (altPassw)
                {
                    lFeld2.Text = "Aktuelles Passwort";
                    Lege(lFeld2, 0, k, breite, 20); Lege(eFeld2, 0, k + 22, breite, 40);
                    k += 66;
                }
                bKontoAktion.Text = "CODE SENDEN";
                Lege(bKontoAktion, 0, k + 2, breite, 46);
                k += 54;
                if (hat && !s.EmailBestaetigt)
                {
                    vAdresse.Text = "Code eingeben";
                    Lege(vAdresse, 0, k, breite, 22);
                    k += 24;
                }
                vWechsel.Text = s != null && s.EmailBekannt && s.EmailBestaetigt ? "Zurück"
                    : EmailJetztNoetig(s) ? "Zurück" : "Später";
                Lege(vWechsel, 0, k, breite, 22);
                k += 26;
                lPflicht.Text = PflichtSatz(s);
                if (lPflicht.Text.Length > 0) { Lege(lPflicht, 0, k, breite, 34); k += 38; }
                Lege(kontoMeldung, 0, k, breite, 384 - k);
                Lege(lDatenschutz, 0, 388, breite, 52);
                return;
            }
            if (neu == Anzeige.Vergessen)
            {
                kAnmeldung.Text = "Passwort vergessen";
                lEmailText.Text = "Gib deinen Kontonamen oder deine E-Mail-Adresse ein. Wir senden einen Code an die bestätigte Adresse des Kontos.";
                Lege(lEmailText, 0, 32, breite, 88);
                lFeld1.Text = "Kontoname oder E-Mail-Adresse";
                Lege(lFeld1, 0, 124, breite, 20); Lege(eFeld1, 0, 146, breite, 40);
                bKontoAktion.Text = "CODE ANFORDERN";
                Lege(bKontoAktion, 0, 194, breite, 46);
                vWechsel.Text = "Zurück";
                Lege(vWechsel, 0, 248, breite, 22);
                Lege(kontoMeldung, 0, 276, breite, 164);
                return;
            }
            // Any other view is the reset view with code, password and repeat blocks 58 apart.
            // They start at 106, 164 and 222, so k ends at 280. The button goes at 282, the resend
            // link at 328, "back" at 352, and the message at 378 with 440 - 280 - 98 = 62 height.
            kAnmeldung.Text = "Neues Passwort";
            lEmailText.Text = VergessenNeutral;
            Lege(lEmailText, 0, 32, breite, 72);
            lCode.Text = "Code aus der E-Mail";
            lFeld2.Text = "Passwort, mindestens 8 Zeichen";
            lFeld3.Text = "Noch einmal";
            k = 106;
            foreach (KeyValuePair<Schriftfeld, Eingabe> block in new KeyValuePair<Schriftfeld, Eingabe>[]
                { new KeyValuePair<Schriftfeld, Eingabe>(lCode, eCode),
                  new KeyValuePair<Schriftfeld, Eingabe>(lFeld2, eFeld2),
                  new KeyValuePair<Schriftfeld, Eingabe>(lFeld3, eFeld3) })
            { Lege(block.Key, 0, k, breite, 18); Lege(block.Value, 0, k + 19, breite, 36); k += 58; }
            bKontoAktion.Text = "PASSWORT SETZEN";
            Lege(bKontoAktion, 0, k + 2, breite, 42);
            Lege(vNochmal, 0, k + 48, breite, 22);
            vWechsel.Text = "Zurück";
            Lege(vWechsel, 0, k + 72, breite, 22);
            Lege(kontoMeldung, 0, k + 98, breite, 440 - k - 98);
            NochmalSetzen();
        }

        // Der Zeitvergleich steht an einer Stelle, damit nichts anderes die Sekunden rechnet.
        private int SendeRuheRest()
        {
            // The cooldown belongs only to the view it was set for. In any other view it reads as
            // 0.
            if (sendeRuheFuer != anzeige) return 0;
            double rest = (sendeRuheBis - DateTime.UtcNow).TotalSeconds;
            // Rounded up, so 0.2 s left still shows 1 and keeps the link off.
            return rest <= 0 ? 0 : (int)Math.Ceiling(rest);
        }

        private void SendeRuhe(Anzeige fuer, int sekunden)
        {
            sendeRuheFuer = fuer;
            // Negative values are treated as 0, which ends the cooldown at once.
            sendeRuheBis = DateTime.UtcNow.AddSeconds(Math.Max(0, sekunden));
            NochmalSetzen();
        }

        /// <summary>
        /// Shows either the countdown or the active link, and turns the link off while counting.
        /// The timer runs only while time is left and a view with the link is open, so once the
        /// count reaches 0 a tick stops it.
        /// </summary>
        private void NochmalSetzen()
        {
            int rest = SendeRuheRest();
            vNochmal.Text = rest > 0 ? "Erneut senden in " + rest + " s" : "Code erneut senden";
            vNochmal.Enabled = rest == 0;
            vNochmal.Ruhig = rest > 0 ? Theme.Matt : Theme.Verweisfarbe;
            vNochmal.Invalidate();
            if (sendeTakt == null) return;
            if (rest > 0 && (anzeige == Anzeige.EmailCode || anzeige == Anzeige.Zuruecksetzen))
                sendeTakt.Start();
            else
                sendeTakt.Stop();
        }

        /// <summary>
        /// Resends a confirmation code (EmailCode, needs a token) or a reset code (Zuruecksetzen,
        /// needs the stored vergessenKennung). Any other view, or a missing value, does nothing.
        /// </summary>
        private void NochmalSenden()
        {
            if (beschaeftigt != 0 || SendeRuheRest() > 0) return;
            Bereich b = AnmeldeWelt();
            Anzeige wo = anzeige;
            if (wo != Anzeige.EmailCode && wo != Anzeige.Zuruecksetzen) return;
            string basis = b.KontoBasis;
            string kennung = vergessenKennung;
            string token = b.Sitzung != null ? b.Sitzung.Token : null;
            if (wo == Anzeige.EmailCode && token == null) return;
            if (wo == Anzeige.Zuruecksetzen && kennung.Length == 0) return;
            KontoAntwort antwort = null;
            KontoSage("", Theme.Matt);
            Arbeit("Sende Code ...", delegate
            {
                antwort = wo == Anzeige.EmailCode
                    ? KontoDienst.Rufe(basis, "/email_code", new Dictionary<string, object>(), token, 8000)
                    : KontoDienst.Rufe(basis, "/passwort_vergessen",
                        new Dictionary<string, object>() { { "kennung", kennung } }, null, 8000);
            }, delegate
            {
                // The answer is dropped if the user has left the view meanwhile.
                if (antwort == null || anzeige != wo) return;
                if (antwort.Ok)
                {
                    // Success starts the regular SendePause cooldown.
                    SendeRuhe(wo, SendePause);
                    KontoSage(wo == Anzeige.EmailCode ? "Wir haben einen neuen Code gesendet."
                        : VergessenNeutral, wo == Anzeige.EmailCode ? Theme.Gruen : Theme.Matt);
                    return;
                }
                // A lost session is checked only for the token-based confirmation call. A
                // server-given wait from a rate limit becomes the cooldown.
                if (SitzungWeg(b, antwort, wo == Anzeige.EmailCode)) return;
                if (antwort.Code == "zu_viele_versuche" && antwort.Warte > 0) SendeRuhe(wo, antwort.Warte);
                KontoSage(KontoFehler(antwort), Theme.Rot);
            });
        }
        /// <summary>
        /// Opens the code view when an address exists but is not confirmed, and the address view
        /// otherwise.
        /// </summary>
        private void EmailOeffnen()
        {
            if (beschaeftigt != 0) return;
            KontoSitzung s = AnmeldeWelt().Sitzung;
            if (s == null) return;
            bool code = s.EmailBekannt && s.Email.Length > 0 && !s.EmailBestaetigt;
            ZeigeAnzeige(code ? Anzeige.EmailCode : Anzeige.Email);
            KontoSage("", Theme.Matt);
            FokusAuf(code ? eCode : eEmail);
        }
        /// <summary>
        /// After a fresh registration e-mail becomes mandatory for this session. When there is an
        /// address, the resend cooldown is started right away.
        /// </summary>
        private void EmailFragen(Bereich b, bool ebenAngelegt)
        {
            KontoSitzung s = b.Sitzung;
            if (s == null) return;
            if (ebenAngelegt) s.EmailNoetig = true;
            bool code = s.Email.Length > 0;
            ZeigeAnzeige(code ? Anzeige.EmailCode : Anzeige.Email);
            if (ebenAngelegt && code) SendeRuhe(Anzeige.EmailCode, SendePause);
            KontoSage("", Theme.Matt);
            KnoepfeSetzen();
            FokusAuf(code ? eCode : eEmail);
        }
        /// <summary>
        /// Takes the e-mail data from a server answer, marks e-mail as required, and returns to the
        /// start page. It switches the account view only if b is still the sign-in Bereich.
        /// </summary>
        private void EmailNoetigZeigen(Bereich b, KontoAntwort antwort)
        {
            KontoSitzung s = b.Sitzung;
            if (s == null) return;
            s.NimmEmail(antwort);
            s.EmailNoetig = true;
            ZeigeSeite(SeiteStart);
            if (!ReferenceEquals(AnmeldeWelt(), b)) return;
            bool code = s.EmailBekannt && s.Email.Length > 0 && !s.EmailBestaetigt;
            ZeigeAnzeige(code ? Anzeige.EmailCode : Anzeige.Email);
            KontoSage("", Theme.Matt);
            FokusAuf(code ? eCode : eEmail);
        }
        // Eine Sitzung ohne Datei bleibt nur am Bereich und ohne "Eingeloggt bleiben".
        private void SitzungMerken(Bereich b)
        {
            // Rewrites only an existing file, so a session kept in memory only is never written to
            // disk here.
            if (b.Sitzung != null && File.Exists(b.SitzungsDatei))
                SitzungSpeicher.Schreibe(b.SitzungsDatei, b.Sitzung);
        }
        /// <summary>
        /// Returns true and signs out locally only for a token-based call whose answer was reached
        /// (not KeineVerbindung) and is a 401 or "sitzung_ungueltig". Callers stop their own
        /// handling when it returns true.
        /// </summary>
        private bool SitzungWeg(Bereich b, KontoAntwort antwort, bool mitLogin)
        {
            if (!mitLogin || antwort.KeineVerbindung ||
                (antwort.Status != 401 && antwort.Code != "sitzung_ungueltig")) return false;
            SitzungVerloren(b, antwort.Fehler);
            return true;
        }
    }
}

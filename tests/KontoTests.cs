/*
 * Drives the launcher window's account column through its private members by reflection, against a
 * local Dienst that records each request and answers with the status and JSON a test set for that
 * path. Each test builds a window with Fenster, fills fields with Tippe and triggers the private
 * action. It then compares the recorded request (path, form fields, token) with the window's view,
 * message and session. Setze must be called before the action it answers, and Letzte returns the
 * latest request on a path, or null if that path was never called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace BrataDex.Tests
{
    // Die Kontoaufgaben der Anmeldespalte, wie das Fenster sie ausführt: Fenster bauen
    // (Bildschirmlos, Arbeit läuft gleich mit), Felder füllen, Aktion drücken; ein eigener
    // Kontodienst auf 127.0.0.1 merkt sich jede Anfrage und antwortet wie eingestellt.
    public class KontoTests
    {
        // Ein privates Feld lesen (ohne Wert) oder setzen, oder eine private Methode rufen;
        // Zeichenketten für Aufzählungen werden umgewandelt.
        static object R(object o, string name, params object[] a)
        {
            // Both public and non-public instance members are searched, so the same helper reaches
            // private fields and methods; static members are not found.
            const BindingFlags B = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = o.GetType().GetField(name, B);
            // A field wins over a method of the same name: with no extra argument the field is
            // read, and with one the first argument is written and null returned, which is how
            // "sendeRuheBis" is reset later.
            if (f != null) { if (a.Length == 0) return f.GetValue(o); f.SetValue(o, a[0]); return null; }
            MethodInfo m = o.GetType().GetMethod(name, B);
            ParameterInfo[] p = m.GetParameters();
            // Enum parameters may be given as strings, so "Anmelden" passed to ZeigeAnzeige
            // becomes the matching member of that parameter's enum type; arguments are matched to
            // parameters by position and converted in place in the params array.
            for (int i = 0; i < a.Length; i++)
                if (p[i].ParameterType.IsEnum && a[i] is string) a[i] = Enum.Parse(p[i].ParameterType, (string)a[i]);
            // Invoke returns the result boxed, or null for a void method; an exception thrown
            // inside arrives wrapped in TargetInvocationException.
            return m.Invoke(o, a);
        }

        static void Tippe(Launcher l, params string[] feldWert)
        {
            // Arguments come in pairs of field name and value, so indexes 0, 2, 4 name Eingabe
            // fields and 1, 3, 5 hold their text; an odd count runs past the array end.
            for (int i = 0; i < feldWert.Length; i += 2) ((Eingabe)R(l, feldWert[i])).Wert = feldWert[i + 1];
        }

        /// <summary>
        /// The current view is read and turned into text, so tests compare it with names such as
        /// "Anmelden" or "EmailCode".
        /// </summary>
        static string Anzeige(Launcher l) { return R(l, "anzeige").ToString(); }
        static string Meldung(Launcher l) { return ((Schriftfeld)R(l, "kontoMeldung")).Text; }

        static Launcher Fenster(Dienst d)
        {
            // The settings point the account base at this test's Dienst, so every account call of
            // the window reaches the local listener.
            Launcher l = Hilfe.Fenster("dev_adresse=127.0.0.1\ndev_konto=" + d.Basis + "\ndev_vorgabe=2\n");
            // Abseits gezeigt: nur sichtbare Felder (Code, E-Mail) gehen mit hinaus.
            l.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            l.Location = new System.Drawing.Point(-4000, 0);
            l.ShowInTaskbar = false;
            // The window must really be shown, not only built; the placement above keeps it off
            // the visible desktop.
            l.Show();
            // The /status JSON given to the Dienst constructor (zugang, email, warteliste) is read
            // here, before any test action, and decides which views and fields the column offers.
            R(l, "ZustandHolen");   // wie der Takt des Fensters: /status lesen
            return l;
        }

        // Angemeldet, ohne den Weg über /anmelden.
        static void Angemeldet(Launcher l, KontoSitzung s)
        {
            // The session Url is set to the window's account base so later calls with this session
            // go to the local Dienst.
            s.Url = l.Dev.KontoBasis;
            l.Dev.Sitzung = s;
            // SpalteSetzen rebuilds the column from the session just set, which gives the
            // "Angemeldet" view without any login request.
            R(l, "SpalteSetzen");
        }

        static void Anmelden(Launcher l, string name, string passwort, bool bleiben)
        {
            R(l, "ZeigeAnzeige", "Anmelden");
            // On the login view eFeld1 holds the name and eFeld2 the password; other views reuse
            // the same fields for other meanings, such as old and new password.
            Tippe(l, "eFeld1", name, "eFeld2", passwort);
            ((Haken)R(l, "hBleiben")).An = bleiben;
            // KontoAktion is the one action for every view; what it sends depends on the view
            // shown at that moment.
            R(l, "KontoAktion");
        }

        [Fact]
        public void AnmeldenMitUndOhneBleibenNeustartUndAbmelden()
        {
            using (var d = new Dienst())
            {
                // The answer is set before the window exists; its "konto" number comes back as a
                // long, hence 1000000001L below.
                d.Setze("/anmelden", 200, "{\"ok\":true,\"token\":\"t-1\",\"name\":\"Anna\",\"konto\":1000000001}");
                Launcher l = Fenster(d);
                // The name is typed with surrounding spaces and recorded as "Anna", so it is
                // trimmed before sending; the password goes as typed, bleiben as a JSON boolean,
                // and the token is null because no session exists yet.
                Anmelden(l, "  Anna ", "geheim123", true);
                Anfrage a = d.Letzte("/anmelden");
                Assert.Equal(new object[] { "Anna", "geheim123", true, null }, new[] { a.Daten["name"], a.Daten["passwort"], a.Daten["bleiben"], a.Token });
                Assert.Equal(new object[] { "t-1", "Anna", 1000000001L, "Angemeldet" },
                    new object[] { l.Dev.Sitzung.Token, l.Dev.Sitzung.Name, l.Dev.Sitzung.Konto, Anzeige(l) });
                // Only with bleiben true is the session written to SitzungsDatei.
                Assert.True(File.Exists(l.Dev.SitzungsDatei));

                // Neustart: die gemerkte Sitzung ist wieder da.
                var neu = new Launcher(Orte.Wurzel);
                // A fresh Launcher on the same root shows the saved token and name after
                // SpalteSetzen, with no new request to the Dienst.
                R(neu, "SpalteSetzen");
                Assert.Equal(new object[] { "t-1", "Anna", "Angemeldet" }, new object[] { neu.Dev.Sitzung.Token, neu.Dev.Sitzung.Name, Anzeige(neu) });
                // Disposed at once so that only the first window acts on the Dienst from here on.
                neu.Dispose();

                // Abmelden: Sitzung und Datei weg, der Dienst erfährt es mit dem Token.
                R(l, "Abmelden");
                Assert.Equal("t-1", d.Letzte("/abmelden").Token);
                Assert.Null(l.Dev.Sitzung);
                Assert.False(File.Exists(l.Dev.SitzungsDatei));
                // After logout the column returns to the login view and shows "Abgemeldet.".
                Assert.Equal(new[] { "Anmelden", "Abgemeldet." }, new[] { Anzeige(l), Meldung(l) });

                // Ohne »Angemeldet bleiben« wird nichts gemerkt.
                Anmelden(l, "Anna", "geheim123", false);
                Assert.Equal(false, d.Letzte("/anmelden").Daten["bleiben"]);
                // Without bleiben a session still exists in memory, taken from the same answer
                // (token t-1), but no file is written.
                Assert.Equal("t-1", l.Dev.Sitzung.Token);
                Assert.False(File.Exists(l.Dev.SitzungsDatei));
                l.Dispose();
            }
        }

        [Fact]
        public void AnmeldenFalschesPasswortUndZuVieleVersuche()
        {
            using (var d = new Dienst())
            {
                Launcher l = Fenster(d);
                // The code passwort_falsch is mapped to the window's own text; the Dienst's fehler
                // text is not what appears.
                d.Setze("/anmelden", 403, "{\"ok\":false,\"code\":\"passwort_falsch\",\"fehler\":\"Name oder Passwort falsch.\"}");
                Anmelden(l, "Anna", "falsch", true);
                // After a failed login the name stays in eFeld1 and the password field is emptied.
                Assert.Equal(new object[] { "Das Passwort ist falsch.", "Anmelden", null, "Anna", "" },
                    new object[] { Meldung(l), Anzeige(l), l.Dev.Sitzung, ((Eingabe)R(l, "eFeld1")).Wert, ((Eingabe)R(l, "eFeld2")).Wert });
                // warte 300 is shown as "5 Minuten"; the e-mail test shows warte 90 as "90
                // Sekunden".
                d.Setze("/anmelden", 429, "{\"ok\":false,\"code\":\"zu_viele_versuche\",\"fehler\":\"Zu viele.\",\"warte\":300}");
                Anmelden(l, "Anna", "falsch", true);
                Assert.Equal("Zu viele Versuche. Bitte in 5 Minuten noch einmal versuchen.", Meldung(l));
                Assert.Null(l.Dev.Sitzung);
                Assert.False(File.Exists(l.Dev.SitzungsDatei));
                l.Dispose();
            }
        }

        [Fact]
        public void RegistrierenMitCodeOderSchluesselUndEmail()
        {
            // Runs once per zugang value in the status JSON; the typed code is sent under a field
            // named after that value, read back as daten[zugang].
            foreach (string zugang in new[] { "einladung", "schluessel" })
                using (var d = new Dienst("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"einladung\":true,\"zugang\":\"" + zugang + "\",\"email\":true}"))
                {
                    d.Setze("/anmelden", 200, "{\"ok\":true,\"token\":\"t-2\",\"name\":\"Neu\",\"konto\":5,\"email\":\"n***@post.example\",\"email_bestaetigt\":false}");
                    Launcher l = Fenster(d);
                    R(l, "ZeigeAnzeige", "Registrieren");
                    // The code is typed with spaces and sent as "CODE-1"; eFeld3 repeats the
                    // password from eFeld2.
                    Tippe(l, "eEinladung", " CODE-1 ", "eFeld1", "Neu", "eEmail", "neu@post.example", "eFeld2", "geheim123", "eFeld3", "geheim123");
                    R(l, "KontoAktion");
                    // A successful registration is followed by a login: /registrieren, then
                    // /anmelden, and the session comes from the /anmelden answer.
                    Assert.Equal(new[] { "/registrieren", "/anmelden" }, d.Wege());
                    var daten = d.Letzte("/registrieren").Daten;
                    Assert.Equal(new object[] { "Neu", "geheim123", "CODE-1", "neu@post.example" },
                        new[] { daten["name"], daten["passwort"], daten[zugang], daten["email"] });
                    // Angemeldet, und gleich weiter zum Code aus der E-Mail.
                    Assert.Equal(new object[] { "t-2", "n***@post.example", "EmailCode" }, new object[] { l.Dev.Sitzung.Token, l.Dev.Sitzung.Email, Anzeige(l) });
                    l.Dispose();
                }
        }

        [Fact]
        public void RegistrierenZuOderCodeFalsch()
        {
            using (var d = new Dienst("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"einladung\":true,\"zugang\":\"schluessel\"}"))
            {
                Launcher l = Fenster(d);
                // With zugang schluessel the code einladung_falsch is shown as the access-key
                // text, not an invitation text.
                d.Setze("/registrieren", 403, "{\"ok\":false,\"code\":\"einladung_falsch\",\"fehler\":\"x\"}");
                R(l, "ZeigeAnzeige", "Registrieren");
                Tippe(l, "eEinladung", "FALSCH", "eFeld1", "Neu", "eFeld2", "geheim123", "eFeld3", "geheim123");
                R(l, "KontoAktion");
                // Only one request was made: a failed registration sends no login.
                Assert.Equal(new[] { "/registrieren" }, d.Wege());
                Assert.Equal(new object[] { "Registrieren", "Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen.", null },
                    new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung });

                // registrierung_zu sends the column back to the login view with a text naming the
                // world.
                d.Setze("/registrieren", 403, "{\"ok\":false,\"code\":\"registrierung_zu\",\"fehler\":\"zu\"}");
                Tippe(l, "eEinladung", "K-1", "eFeld1", "Neu", "eFeld2", "geheim123", "eFeld3", "geheim123");
                R(l, "KontoAktion");
                Assert.Equal(new[] { "Anmelden", "Auf der Welt BrataDex sind gerade keine neuen Konten möglich. Anmelden geht weiter." },
                    new[] { Anzeige(l), Meldung(l) });
                l.Dispose();
            }
        }

        [Fact]
        public void PasswortAendern()
        {
            using (var d = new Dienst())
            {
                Launcher l = Fenster(d);
                // Session injected directly with token t-alt so the password change can be checked
                // for a token swap.
                Angemeldet(l, new KontoSitzung { Name = "Anna", Konto = 7, Token = "t-alt" });
                d.Setze("/passwort", 403, "{\"ok\":false,\"code\":\"passwort_falsch\",\"fehler\":\"x\"}");
                R(l, "ZeigeAnzeige", "Passwort");
                Tippe(l, "eFeld1", "falsch", "eFeld2", "neuespw12", "eFeld3", "neuespw12");
                R(l, "KontoAktion");
                // A wrong old password keeps the Passwort view and the old token.
                Assert.Equal(new object[] { "Passwort", "Das Passwort ist falsch.", "t-alt" }, new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung.Token });

                d.Setze("/passwort", 200, "{\"ok\":true,\"token\":\"t-neu\"}");
                // Here eFeld1 is the old password and eFeld2 and eFeld3 hold the new one twice.
                Tippe(l, "eFeld1", "geheim123", "eFeld2", "neuespw12", "eFeld3", "neuespw12");
                R(l, "KontoAktion");
                Anfrage a = d.Letzte("/passwort");
                // The request carries the old token, with the fields altes and neues.
                Assert.Equal(new object[] { "t-alt", "geheim123", "neuespw12" }, new[] { a.Token, a.Daten["altes"], a.Daten["neues"] });
                Assert.Equal(new object[] { "Angemeldet", "Passwort geändert. Andere Anmeldungen sind beendet.", "t-neu" },
                    new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung.Token });
                l.Dispose();
            }
        }

        [Fact]
        public void EmailEintragenBestaetigenUndNeuSenden()
        {
            using (var d = new Dienst("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"email\":true}"))
            {
                Launcher l = Fenster(d);
                Angemeldet(l, new KontoSitzung { Name = "Anna", Konto = 7, Token = "t-3", EmailBekannt = true });
                d.Setze("/email", 200, "{\"ok\":true,\"email\":\"a***@post.example\"}");
                // EmailOeffnen opens the view for entering an address.
                R(l, "EmailOeffnen");
                // The address is typed with spaces and sent trimmed.
                Tippe(l, "eEmail", " anna@post.example ");
                R(l, "KontoAktion");
                Anfrage a = d.Letzte("/email");
                Assert.Equal(new object[] { "t-3", "anna@post.example" }, new[] { a.Token, a.Daten["email"] });
                // Sitzung.Email takes the masked address from the answer, not the typed one; the
                // view moves on to code entry and EmailBestaetigt stays false.
                Assert.Equal(new object[] { "EmailCode", "a***@post.example", false }, new object[] { Anzeige(l), l.Dev.Sitzung.Email, l.Dev.Sitzung.EmailBestaetigt });

                // Neu senden erst nach der Pause, dann mit dem Token.
                R(l, "NochmalSenden");
                // No request reached /email_code, so Letzte returns null.
                Assert.Null(d.Letzte("/email_code"));
                // A resend pause end of DateTime.MinValue lies in the past, so the next
                // NochmalSenden sends.
                R(l, "sendeRuheBis", DateTime.MinValue);
                R(l, "NochmalSenden");
                Assert.Equal(new[] { "t-3", "Wir haben einen neuen Code gesendet." }, new[] { d.Letzte("/email_code").Token, Meldung(l) });

                d.Setze("/email_bestaetigen", 200, "{\"ok\":true,\"email\":\"a***@post.example\",\"email_bestaetigt\":true}");
                Tippe(l, "eCode", "123456");
                R(l, "KontoAktion");
                a = d.Letzte("/email_bestaetigen");
                // Confirmation sends the session token and the typed code.
                Assert.Equal(new object[] { "t-3", "123456" }, new[] { a.Token, a.Daten["code"] });
                Assert.Equal(new object[] { "Angemeldet", "E-Mail-Adresse bestätigt.", true }, new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung.EmailBestaetigt });
                l.Dispose();
            }
        }

        [Fact]
        public void EmailCodeFalschAbgelaufenZuOftUndSitzungWeg()
        {
            using (var d = new Dienst("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"email\":true}"))
            {
                Launcher l = Fenster(d);
                Angemeldet(l, new KontoSitzung { Name = "Anna", Konto = 7, Token = "t-4", Email = "a***@post.example", EmailBekannt = true });
                // Each case holds status, answer JSON and the text the window is expected to show.
                var faelle = new[] {
                    new[] { "400", "{\"ok\":false,\"code\":\"code_falsch\",\"fehler\":\"x\"}", "Der Code stimmt nicht. Bitte prüfen und noch einmal eingeben." },
                    new[] { "400", "{\"ok\":false,\"code\":\"code_abgelaufen\",\"fehler\":\"x\"}", "Der Code ist abgelaufen oder verbraucht. Bitte einen neuen anfordern." },
                    new[] { "429", "{\"ok\":false,\"code\":\"zu_viele_versuche\",\"fehler\":\"x\",\"warte\":90}", "Zu viele Versuche. Bitte in 90 Sekunden noch einmal versuchen." } };
                foreach (string[] f in faelle)
                {
                    // Reopened each round so every case starts from the EmailCode view, which the
                    // next line checks.
                    R(l, "EmailOeffnen");
                    Assert.Equal("EmailCode", Anzeige(l));
                    d.Setze("/email_bestaetigen", int.Parse(f[0]), f[1]);
                    Tippe(l, "eCode", "654321");
                    R(l, "KontoAktion");
                    // All three failures keep the code view and leave EmailBestaetigt false.
                    Assert.Equal(new object[] { "EmailCode", f[2], false }, new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung.EmailBestaetigt });
                }
                // Zu oft neu gesendet: die Wartezeit des Dienstes sperrt den Verweis.
                d.Setze("/email_code", 429, "{\"ok\":false,\"code\":\"zu_viele_versuche\",\"fehler\":\"x\",\"warte\":300}");
                R(l, "NochmalSenden");
                Assert.Equal("Zu viele Versuche. Bitte in 5 Minuten noch einmal versuchen.", Meldung(l));
                // SendeRuheRest counts the seconds left of the Dienst's warte of 300; a few
                // seconds may pass between call and check, hence 290 to 300.
                Assert.InRange((int)R(l, "SendeRuheRest"), 290, 300);

                // Sitzung beim Dienst unbekannt: zurück zur Anmeldung.
                d.Setze("/email_bestaetigen", 401, "{\"ok\":false,\"code\":\"sitzung_ungueltig\",\"fehler\":\"Die Anmeldung ist abgelaufen. Bitte neu anmelden.\"}");
                Tippe(l, "eCode", "111111");
                // For sitzung_ungueltig the Dienst's own fehler text is shown, unlike the mapped
                // codes above, and the session is cleared.
                R(l, "KontoAktion");
                Assert.Equal(new object[] { "Anmelden", "Die Anmeldung ist abgelaufen. Bitte neu anmelden.", null },
                    new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung });
                l.Dispose();
            }
        }

        [Fact]
        public void PasswortVergessen()
        {
            using (var d = new Dienst())
            {
                Launcher l = Fenster(d);
                R(l, "ZeigeAnzeige", "Vergessen");
                // eFeld1 holds name or address; it is sent trimmed as kennung, with no token.
                Tippe(l, "eFeld1", " Anna ");
                R(l, "KontoAktion");
                // The view moves on to Zuruecksetzen for the code and the new password.
                Assert.Equal(new object[] { "Anna", null, "Zuruecksetzen" }, new[] { d.Letzte("/passwort_vergessen").Daten["kennung"], d.Letzte("/passwort_vergessen").Token, Anzeige(l) });

                d.Setze("/passwort_zuruecksetzen", 400, "{\"ok\":false,\"code\":\"code_abgelaufen\",\"fehler\":\"x\"}");
                Tippe(l, "eCode", "222222", "eFeld2", "neuespw12", "eFeld3", "neuespw12");
                R(l, "KontoAktion");
                // code_abgelaufen keeps the Zuruecksetzen view so another code can be tried.
                Assert.Equal(new[] { "Zuruecksetzen", "Der Code ist abgelaufen oder verbraucht. Bitte einen neuen anfordern." }, new[] { Anzeige(l), Meldung(l) });

                d.Setze("/passwort_zuruecksetzen", 200, "{\"ok\":true}");
                Tippe(l, "eCode", "333333", "eFeld2", "neuespw12", "eFeld3", "neuespw12");
                R(l, "KontoAktion");
                var daten = d.Letzte("/passwort_zuruecksetzen").Daten;
                // The kennung from the first step is sent again with the code and the new
                // password.
                Assert.Equal(new object[] { "Anna", "333333", "neuespw12" }, new[] { daten["kennung"], daten["code"], daten["neues"] });
                // After success the login view has the name already filled in.
                Assert.Equal(new[] { "Anmelden", "Passwort geändert. Bitte mit dem neuen Passwort anmelden.", "Anna" },
                    new[] { Anzeige(l), Meldung(l), ((Eingabe)R(l, "eFeld1")).Wert });
                l.Dispose();
            }
        }

        [Fact]
        public void WartelisteSchluesselEinloesen()
        {
            using (var d = new Dienst("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"einladung\":true,\"zugang\":\"schluessel\",\"warteliste\":true}"))
            {
                // warteliste true in the login answer leads to the Warteliste view instead of
                // Angemeldet.
                d.Setze("/anmelden", 200, "{\"ok\":true,\"token\":\"t-5\",\"name\":\"Dora\",\"konto\":9,\"warteliste\":true}");
                Launcher l = Fenster(d);
                Anmelden(l, "Dora", "dorapw123", false);
                Assert.Equal(new object[] { "Warteliste", true }, new object[] { Anzeige(l), l.Dev.Sitzung.Warteliste });

                d.Setze("/schluessel_einloesen", 403, "{\"ok\":false,\"code\":\"einladung_falsch\",\"fehler\":\"x\"}");
                // On the waitlist view eEinladung takes the access key.
                Tippe(l, "eEinladung", "FALSCH");
                R(l, "KontoAktion");
                Assert.Equal(new[] { "Warteliste", "Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen." }, new[] { Anzeige(l), Meldung(l) });

                d.Setze("/schluessel_einloesen", 200, "{\"ok\":true}");
                Tippe(l, "eEinladung", " ZUGANG-2 ");
                R(l, "KontoAktion");
                Anfrage a = d.Letzte("/schluessel_einloesen");
                // The key is sent trimmed under "schluessel" with the session token.
                Assert.Equal(new object[] { "t-5", "ZUGANG-2" }, new[] { a.Token, a.Daten["schluessel"] });
                // A redeemed key clears Warteliste and shows the logged-in view.
                Assert.Equal(new object[] { "Angemeldet", false }, new object[] { Anzeige(l), l.Dev.Sitzung.Warteliste });
                Assert.StartsWith("Zugangsschlüssel eingelöst", Meldung(l));
                l.Dispose();
            }
        }

        // Ein fertig geladenes Spiel: signierter Stand, Liste und dro_client.exe, der Aktualisierer bereit.
        static void SpielBereit(Launcher l)
        {
            // Creates the client home and the state folder the start path reads.
            Directory.CreateDirectory(l.Dev.ClientHeim); Directory.CreateDirectory(Orte.Stand);
            byte[] exe = Hilfe.Utf8("x");
            File.WriteAllBytes(Path.Combine(l.Dev.ClientHeim, "dro_client.exe"), exe);
            // One list line: hash of the client file, two numbers and the file name, gzip-packed.
            byte[] liste = Hilfe.Gz(Hilfe.Utf8(Kopf.Sha(exe) + " 1 1 dro_client.exe\n"));
            // liste_sha256 and liste_groesse are computed from the packed list just made, so
            // stand.txt and liste.gz agree.
            string felder = "format 1\nfolge 1\nversion 1.0\nlauncher_sha256 " + new string('a', 64) + "\nlauncher_groesse 1\nliste_sha256 " + Kopf.Sha(liste)
                + "\nliste_groesse " + liste.Length + "\ndateien 1\nbytes 1\nladen_bytes 0\n";
            File.WriteAllBytes(Path.Combine(Orte.Stand, "liste.gz"), liste);
            // stand.txt is written as signed by Hilfe.Signiert.
            File.WriteAllBytes(Path.Combine(Orte.Stand, "stand.txt"), Hilfe.Signiert(felder));
            var u = new Aktualisierer();
            // The updater's private state is set directly to Bereit, passed as a real enum value
            // rather than a string.
            R(u, "lage", Aktualisierer.Lage.Bereit);
            // The window's updater is replaced so SpielStarten sees a ready game.
            l.update = u;
        }

        [Fact]
        public void SpielsitzungUndStartMitDokumentenPruefung()
        {
            using (var d = new Dienst())
            {
                Launcher l = Fenster(d);
                SpielBereit(l);
                // PruefPfad is static, so the finally block resets it to null for other tests.
                Dokumente.PruefPfad = Hilfe.Ordner();
                try
                {
                    Angemeldet(l, new KontoSitzung { Name = "Anna", Konto = 7, Token = "t-6" });
                    d.Setze("/spielsitzung", 200, "{\"ok\":true,\"konto\":\"1000000001\",\"sid\":\"sid-42\"}");
                    // SpielStarten asks /spielsitzung with the session token, and konto and sid
                    // from the answer end up in the client command line kept in LetzteClientzeile.
                    R(l, "SpielStarten", false);
                    Assert.Equal("t-6", d.Letzte("/spielsitzung").Token);
                    Assert.Contains("-accid 1000000001 -sid sid-42 ", l.LetzteClientzeile);

                    // Ohne Dokumente-Ordner: kein Start, keine Spielsitzung.
                    d.Vergiss(); l.LetzteClientzeile = null;
                    Dokumente.PruefPfad = Path.Combine(Hilfe.Ordner(), "fehlt");
                    R(l, "SpielStarten", false);
                    Assert.StartsWith("Fehlt ", l.LetzteSperre);
                    // The documents check fails before any request is made, and no client line is
                    // built.
                    Assert.Equal(new object[] { new string[0], null }, new object[] { d.Wege(), l.LetzteClientzeile });
                    Dokumente.PruefPfad = Hilfe.Ordner();

                    // Der Dienst verlangt erst die E-Mail, dann den Schlüssel; dann ist die Sitzung weg.
                    d.Setze("/spielsitzung", 403, "{\"ok\":false,\"code\":\"email_noetig\",\"fehler\":\"x\"}");
                    R(l, "SpielStarten", false);
                    // email_noetig sets EmailNoetig and opens the Email view; no client is
                    // started.
                    Assert.Equal(new object[] { "Email", true, null }, new object[] { Anzeige(l), l.Dev.Sitzung.EmailNoetig, l.LetzteClientzeile });
                    d.Setze("/spielsitzung", 403, "{\"ok\":false,\"code\":\"warteliste\",\"fehler\":\"x\"}");
                    R(l, "SpielStarten", false);
                    // warteliste opens the Warteliste view; again no client line.
                    Assert.Equal(new object[] { "Warteliste", null }, new object[] { Anzeige(l), l.LetzteClientzeile });
                    d.Setze("/spielsitzung", 401, "{\"ok\":false,\"code\":\"sitzung_ungueltig\",\"fehler\":\"Die Anmeldung ist abgelaufen. Bitte neu anmelden.\"}");
                    R(l, "SpielStarten", false);
                    Assert.Equal(new object[] { "Anmelden", "Die Anmeldung ist abgelaufen. Bitte neu anmelden.", null, null },
                        new object[] { Anzeige(l), Meldung(l), l.Dev.Sitzung, l.LetzteClientzeile });
                }
                finally { Dokumente.PruefPfad = null; l.Dispose(); }
            }
        }

        [Fact]
        public void AbsturzberichtNachAbsturzUndSchalter()
        {
            using (var d = new Dienst())
            {
                Launcher l = Fenster(d);
                Angemeldet(l, new KontoSitzung { Name = "Anna", Konto = 7, Token = "t-7" });
                string heim = Hilfe.Ordner();
                l.Dev.ClientHeim = heim;
                // Starts a shell that sleeps 0.3 s and exits with code 3, writes a game log with
                // an error line, then calls Beobachten with process, area, start time and false
                // and returns its result; sh must be on the path.
                Func<bool> absturz = () =>
                {
                    DateTime start = DateTime.Now;
                    Process p = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 0.3; exit 3\"") { UseShellExecute = false });
                    Directory.CreateDirectory(Path.Combine(heim, "logfiles"));
                    File.WriteAllText(Spiellog.Datei(heim), "Local Date/Time: 2026-01-01 12:00\nApp Version: 1.0\nApplication Error: crash\n");
                    return (bool)R(l, "Beobachten", p, l.Dev, start, false);
                };
                d.Setze("/absturz", 200, "{\"ok\":true,\"nummer\":\"A-1\"}");
                Assert.True(absturz());
                Anfrage a = d.Letzte("/absturz");
                // exit_code is read through Convert because the parsed JSON number type is not
                // fixed; LetzterAbsturzVersand holds "gesendet" and the number from the answer.
                Assert.Equal(new object[] { "t-7", 3, "gesendet A-1" }, new object[] { a.Token, Convert.ToInt32(a.Daten["exit_code"]), l.LetzterAbsturzVersand });

                // Der Schalter in den Einstellungen: aus, dann geht nichts hinaus.
                d.Vergiss();
                ((Haken)R(l, "hAbsturzOption")).An = false;
                // With the option unticked Beobachten returns false.
                Assert.False(absturz());
                // Nothing is sent, the status reads "abgeschaltet" and the ini entry
                // absturzberichte is stored as "0".
                Assert.Equal(new object[] { new string[0], "abgeschaltet", "0" }, new object[] { d.Wege(), l.LetzterAbsturzVersand, l.Ini("absturzberichte", "") });
                l.Dispose();
            }
        }
    }
}

/*
 * Drives the Launcher window from tests, with reflection reaching its private parts. Feld reads a
 * private instance field by name, and Rufe invokes the first private instance method with that
 * name and that number of arguments. Gezeigt builds the window headless in a fresh folder through
 * Hilfe.Fenster and shows it. Sichtbare then finds the one visible page. The tests cover page
 * switching, which sidebar fields each mode shows, layout in two languages and world choice by
 * key. The last test starts the built program as a child process under mono. The "Oberflaeche"
 * collection and the assembly-wide switch in Hilfe.cs keep these tests sequential, because the
 * Launcher keeps static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BrataDex.Tests
{
    // Das Fenster: Seiten, Spalte, Layout, Weltwahl per Taste und das Programm mit seinen Schaltern.
    [Collection("Oberflaeche")]
    public class FensterTests
    {
        /// <summary>
        /// Only non-public instance members match these flags. A wrong field name makes GetField
        /// return null, and Feld then fails on the null rather than with a readable message.
        /// </summary>
        const BindingFlags Privat = BindingFlags.NonPublic | BindingFlags.Instance;

        // Private Teile des Launchers: ein Feld lesen, eine Methode rufen.
        static T Feld<T>(Launcher l, string name) { return (T)typeof(Launcher).GetField(name, Privat).GetValue(l); }
        /// <summary>
        /// Overloads are told apart only by their parameter count, so two private methods with the
        /// same name and arity would pick whichever GetMethods lists first.
        /// </summary>
        static object Rufe(Launcher l, string name, params object[] werte)
        {
            // First throws if nothing matches. Arguments pass as an object array, so value types
            // such as Keys and Message are boxed, and the result comes back as object for the
            // caller to cast.
            return typeof(Launcher).GetMethods(Privat).First(m => m.Name == name && m.GetParameters().Length == werte.Length).Invoke(l, werte);
        }

        // Wie --screenshot: ohne Bildschirm gebaut und gezeigt, damit Visible die Lage wiedergibt.
        static Launcher Gezeigt(string ini = null)
        {
            // The Launcher comes from a fresh temporary root. Any ini text is written there before
            // the constructor runs.
            Launcher l = Hilfe.Fenster(ini);
            // In WinForms a child control reports Visible as false while its form is hidden, so
            // without Show every zu(...) check would read false.
            l.Show();
            return l;
        }

        /// <summary>
        /// Returns the index of the shown page in the private seiten list.
        /// </summary>
        static int Sichtbare(Launcher l)
        {
            List<Seite> seiten = Feld<List<Seite>>(l, "seiten");
            // Fails if no page or more than one page is visible, so the index returned below is
            // unambiguous.
            Assert.Single(seiten, s => s.Visible);
            return seiten.FindIndex(s => s.Visible);
        }

        [Fact]
        public void FensterHatVierSeitenUndDerEinstellungsknopfSchaltetHinUndZurueck()
        {
            using (Launcher l = Gezeigt())
            {
                // The page order is fixed: index 0 start, 1 worlds, 2 news, 3 options. Later
                // checks compare against these indices.
                Assert.Equal(new[] { "spielen", "welten", "neuigkeiten", "optionen" },
                    Enumerable.Range(0, l.SeitenAnzahl).Select(l.SeitenName).ToArray());
                Assert.Equal(0, Sichtbare(l));
                KopfKnopf einstellungen = Feld<KopfKnopf>(l, "kEinstellungen");

                l.ZeigeSeite(Launcher.SeiteWelten);
                Assert.Equal(1, Sichtbare(l));
                // Pressing the settings button on the worlds page jumps to page 3 and marks the
                // button selected. The second press goes back to page 1, not to the start page.
                einstellungen.Druecke();
                Assert.Equal(3, Sichtbare(l));
                Assert.True(einstellungen.Gewaehlt);
                einstellungen.Druecke();                       // zweiter Druck: zurück, woher man kam
                Assert.Equal(1, Sichtbare(l));
                Assert.False(einstellungen.Gewaehlt);
            }
        }

        [Fact]
        public void SpalteZeigtJeAnzeigeIhreFelder()
        {
            using (Launcher l = Gezeigt())
            {
                // Reads any named private field as a Control and reports its Visible state. It
                // only works because Gezeigt has shown the form.
                Func<string, bool> zu = n => Feld<Control>(l, n).Visible;
                Verweis wechsel = Feld<Verweis>(l, "vWechsel");
                Schriftfeld registrierung = Feld<Schriftfeld>(l, "lRegistrierung");

                // Anmelden: Name, Passwort, Angemeldet bleiben; ohne Antwort der Welt kein "Neues Konto".
                Assert.True(zu("eFeld1") && zu("eFeld2") && zu("hBleiben") && zu("bSpielen"));
                // Before any registration state arrives, the login mode keeps eFeld3, the
                // invitation field and the account card hidden.
                Assert.False(zu("eFeld3") || zu("eEinladung") || zu("kontokarte"));
                Assert.False(wechsel.Visible);

                // Registration state is keyed by world, so each KontoLage is stored under l.Dev
                // and handed to the private RegistrierungSetzen.
                Launcher.Zustand z = Launcher.Zustand.Leer();
                z.KontoLagen[l.Dev] = new KontoLage { Da = false };
                Rufe(l, "RegistrierungSetzen", z);
                Assert.False(wechsel.Visible);
                // Da false means no answer from the service. The label then shows this exact text
                // and the switch link stays hidden.
                Assert.Equal("BrataDex antwortet gerade nicht.", registrierung.Text);
                z.KontoLagen[l.Dev] = new KontoLage { Da = true };
                Rufe(l, "RegistrierungSetzen", z);
                Assert.False(wechsel.Visible);
                // The service answers but without Registrierung, so the link still stays hidden
                // and the label explains why.
                Assert.Contains("keine neuen Konten", registrierung.Text);

                // Neue Konten offen, mit Einladung und E-Mail: Registrieren zeigt dazu Code, Adresse, Wiederholung.
                z.KontoLagen[l.Dev] = new KontoLage { Da = true, Registrierung = true, Einladung = true, Email = true };
                Rufe(l, "RegistrierungSetzen", z);
                // With registration open, the link appears and takes the place of the label.
                Assert.True(wechsel.Visible);
                Assert.False(registrierung.Visible);
                wechsel.Druecke();
                Assert.True(zu("eEinladung") && zu("eFeld1") && zu("eEmail") && zu("eFeld2") && zu("eFeld3") && zu("lDatenschutz"));
                // In registration mode the stay-logged-in box and the play button are hidden. The
                // second press returns to login mode and hides eFeld3 again.
                Assert.False(zu("hBleiben") || zu("bSpielen"));
                wechsel.Druecke();                             // Zurück
                Assert.True(zu("hBleiben") && !zu("eFeld3"));

                // The forgotten link leaves only eFeld1 and the action button, with no password
                // field and no stay-logged-in box.
                Feld<Verweis>(l, "vVergessen").Druecke();
                Assert.True(zu("eFeld1") && zu("bKontoAktion"));
                Assert.False(zu("eFeld2") || zu("hBleiben"));

                // Mit Sitzung wechselt die Spalte zur Kontokarte, ohne zurück zur Anmeldung.
                l.Dev.Sitzung = new KontoSitzung { Name = "Anna", Token = "t", Url = l.Dev.KontoBasis };
                // After a session is set, SpalteSetzen must be called again for the sidebar to
                // pick it up.
                Rufe(l, "SpalteSetzen");
                Assert.True(zu("kontokarte") && zu("bSpielen"));
                Assert.False(zu("eFeld1") || zu("eFeld2"));
                Feld<Verweis>(l, "vPasswort").Druecke();
                // The password link on the account card shows all three fields, with eFeld1
                // masked.
                Assert.True(zu("eFeld1") && zu("eFeld2") && zu("eFeld3"));
                Assert.True(Feld<Eingabe>(l, "eFeld1").Feld.UseSystemPasswordChar);   // bisheriges Passwort verdeckt
                l.Dev.Sitzung = null;
                // Clearing the session and refreshing returns to login mode. eFeld1 loses its
                // mask, so the masking does not carry over into login.
                Rufe(l, "SpalteSetzen");
                Assert.True(zu("hBleiben") && !zu("kontokarte") && !zu("eFeld3"));
                Assert.False(Feld<Eingabe>(l, "eFeld1").Feld.UseSystemPasswordChar);
            }
        }

        [Fact]
        public void LayoutOhneBefundAufDeutschUndEnglisch()
        {
            // Sprache is static, so the finally block restores "de" even if an assertion fails.
            // Later tests compare German texts.
            try
            {
                // The language comes from launcher.ini, written before construction. Sprache.Code
                // must follow it, and LayoutFehler must report nothing in either language.
                foreach (string sprache in new[] { "de", "en" })
                    using (Launcher l = Hilfe.Fenster("sprache=" + sprache + "\n"))
                    {
                        Assert.Equal(sprache, Sprache.Code);
                        Assert.Empty(l.LayoutFehler());
                    }
            }
            finally { Sprache.Setze("de"); }
        }

        [Fact]
        public void WeltPerTasteNurAufDerWeltenseiteUndBeiDerEinzigenWelt()
        {
            using (Launcher l = Gezeigt())
            {
                WeltZeile dev = Feld<WeltZeile>(l, "zeileDev");
                // Calls ProcessCmdKey directly with an empty Message. A true result means the
                // window handled the key.
                Func<Keys, bool> taste = k => (bool)Rufe(l, "ProcessCmdKey", new Message(), k);

                // On the start page End is not handled, so the key stays free for other controls.
                Assert.False(taste(Keys.End));                 // Startseite: die Taste gehört nicht der Weltwahl
                l.ZeigeSeite(Launcher.SeiteWelten);
                foreach (Keys k in new[] { Keys.Down, Keys.End, Keys.Up, Keys.Home })
                {
                    // On the worlds page each navigation key is handled. With only one world the
                    // selection stays on Dev for every key.
                    Assert.True(taste(k));
                    Assert.Same(l.Dev, l.Aktiv);               // die Spielerfassung hat nur die eine Welt
                    Assert.True(dev.Gewaehlt);
                }
                // An index far past the end still leaves Dev active rather than failing.
                l.WeltPerTaste(int.MaxValue);
                Assert.Same(l.Dev, l.Aktiv);
                // Escape is handled and returns to the start page, index 0.
                Assert.True(taste(Keys.Escape));
                Assert.Equal(0, Sichtbare(l));
            }
        }

        // Das echte Programm als Kindprozess (der Testlauf selbst steht schon unter xvfb-run): Ausgabe und Exitcode.
        static int Starte(out string ausgabe, out string fehler, params string[] schalter)
        {
            // The exe is expected next to the test assembly. The switches are joined with spaces
            // and no further quoting, so a switch that contains a space would split.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrataDex.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", schalter))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to its end. This way neither
                // pipe can fill up and stall the child while the test waits on the other.
                var rest = p.StandardError.ReadToEndAsync();
                ausgabe = p.StandardOutput.ReadToEnd();
                // Waits up to 120000 ms (two minutes). On timeout the child is killed and the
                // exception names the switches used.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(string.Join(" ", schalter)); }
                // Result is only read after the exit, when stderr is complete.
                fehler = rest.Result;
                return p.ExitCode;
            }
        }

        [Fact]
        public void ProgrammBestehtBewegungUndLayoutUndLehntFremdeSchalterAb()
        {
            string ziel = Hilfe.Ordner(), aus, err;
            // aus + err is the assertion message, so a failure shows the child's whole output.
            Assert.True(Starte(out aus, out err, "--bewegung", "--ziel=" + ziel, "--quelle=http://127.0.0.1:9") == 0, aus + err);
            // Multiline regex: some line must read "Bewegung: N gut, 0 Fehler", with N at least 1
            // and no leading zero. The optional \r allows Windows line endings.
            Assert.Matches(@"(?m)^Bewegung: [1-9]\d* gut, 0 Fehler\r?$", aus);
            Assert.True(Starte(out aus, out err, "--layout", "--ziel=" + ziel) == 0, aus + err);
            // An unknown switch ends with exit code 2, and the message appears on stdout, not
            // stderr.
            Assert.Equal(2, Starte(out aus, out err, "--gibtsnicht"));
            Assert.Contains("Unbekannter Schalter: --gibtsnicht", aus);
        }
    }
}

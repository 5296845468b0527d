/*
 * Self-test helpers of the launcher window. Two sequences switch the account column through its
 * email and waitlist views, yield each view's name with a snapshot of its controls, and afterwards
 * put the saved session and account state back. Layout and text-height checks add problem strings
 * to a list. Bewegungsprobe drives a timer through the animation checks that BlendeBeginnen and
 * Takt serve, then ends the process with its result. Empfaenger is a message-only window that
 * reads a global atom name from one private message and hands it to a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BrataDex
{
    partial class Launcher : Form
    {
        enum Grund { Start, Welten, Werkzeug }

        /// <summary>
        /// COM calls these methods by vtable slot, so their order and count must match the native
        /// IShellLinkW. Reordering or dropping one would call the wrong native method.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        // Geht die Ansichten der Anmeldung mit E-Mail der Reihe nach durch und stellt danach
        // den vorigen Zustand wieder her.
        private sealed partial class EmailDurchgang : IEnumerable<KeyValuePair<string, List<Control>>>,
            IEnumerator<KeyValuePair<string, List<Control>>>
        {
            /// <summary>
            /// A start of -2 marks the fresh sequence handed out by EmailAnsichten, and 0 marks an
            /// enumerator ready to run. The creating thread's id is kept so GetEnumerator reuses
            /// this instance only on that thread.
            /// </summary>
            public EmailDurchgang(int anfang) {
                schritt = anfang;
                faden = Environment.CurrentManagedThreadId;
            }

            /// <summary>
            /// Each call shows one view, stores its name and a copy of anzeigeElemente in aktuell,
            /// and advances schritt. States 0 to 7 give eight views, and state 8 restores the saved
            /// state and ends. Any other value, including -1 after the end, returns false.
            /// </summary>
            bool IEnumerator.MoveNext() {
                string name;
                switch (schritt) {
                // The window's session, account fields and world are saved first, so step 8 can
                // put them back before sample account fields with every option switched on are
                // installed.
                case 0:
                    welt = fenster.AnmeldeWelt();
                    felder = fenster.kontoLageFelder;
                    vorigeWelt = fenster.kontoLageWelt;
                    sitzung = welt.Sitzung;
                    fenster.kontoLageFelder = new KontoLage {
                        Da = true,
                        Registrierung = true,
                        Einladung = true,
                        Email = true,
                        EmailPflichtAb = JetztUnix() + 2592000L,
                    };
                    fenster.kontoLageWelt = welt;
                    fenster.ZeigeAnzeige(Anzeige.Anmelden);
                    name = "anmeldung-AnmeldenMitEmail";
                    break;
                case 1:
                    fenster.ZeigeAnzeige(Anzeige.Registrieren);
                    name = "anmeldung-RegistrierenMitEmail";
                    break;
                case 2:
                    fenster.ZeigeAnzeige(Anzeige.Vergessen);
                    name = "anmeldung-Vergessen";
                    break;
                case 3:
                    fenster.vergessenKennung = "Beispielname";
                    fenster.ZeigeAnzeige(Anzeige.Zuruecksetzen);
                    fenster.SendeRuhe(Anzeige.Zuruecksetzen, SendePause);
                    name = "anmeldung-Zuruecksetzen";
                    break;
                case 4:
                    // The world's session is replaced by a sample account whose email is known but
                    // not yet confirmed. Step 7 then changes this same object.
                    welt.Sitzung = new KontoSitzung {
                        Name = "Beispielname",
                        Konto = 1000000001L,
                        Token = "x",
                        Email = "b***@beispiel-adresse.example",
                        EmailBekannt = true,
                    };
                    fenster.ZeigeAnzeige(Anzeige.Angemeldet);
                    name = "anmeldung-AngemeldetMitEmail";
                    break;
                case 5:
                    fenster.ZeigeAnzeige(Anzeige.EmailCode);
                    fenster.SendeRuhe(Anzeige.EmailCode, SendePause);
                    name = "anmeldung-EmailCode";
                    break;
                case 6:
                    fenster.ZeigeAnzeige(Anzeige.Email);
                    name = "anmeldung-EmailUnbestaetigt";
                    break;
                case 7:
                    // This changes the sample session from step 4, not the saved one, which is no
                    // longer attached to the world.
                    welt.Sitzung.EmailBestaetigt = true;
                    fenster.ZeigeAnzeige(Anzeige.Email);
                    name = "anmeldung-EmailAendern";
                    break;
                case 8:
                    // Setting -1 before restoring makes every later MoveNext return false through
                    // the default case.
                    schritt = -1;
                    welt.Sitzung = sitzung;
                    // This clears sendeRuheBis, which steps 3 and 5 may have set through
                    // SendeRuhe.
                    fenster.sendeRuheBis = DateTime.MinValue;
                    fenster.kontoLageFelder = felder;
                    fenster.kontoLageWelt = vorigeWelt;
                    return false;
                default:
                    return false;
                }
                // ToList copies the controls, so later steps that change anzeigeElemente do not
                // alter views already yielded.
                aktuell = new KeyValuePair<string, List<Control>>(name, fenster.anzeigeElemente.ToList());
                schritt++;
                return true;
            }

            KeyValuePair<string, List<Control>> IEnumerator<KeyValuePair<string, List<Control>>>.Current {
                get { return aktuell; }
            }

            object IEnumerator.Current {
                get { return aktuell; }
            }

            /// <summary>
            /// Reset is not supported. To go through the views again, call GetEnumerator, which
            /// returns a new instance once this one is in use.
            /// </summary>
            void IEnumerator.Reset() {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose() {
            }
        }

        // Die andere Hälfte: der Zustand des Durchgangs und der Anfang.
        private sealed partial class EmailDurchgang
        {
            private int schritt, faden;
            public Launcher fenster;
            private Bereich welt, vorigeWelt;
            private KontoLage felder;
            private KontoSitzung sitzung;
            private KeyValuePair<string, List<Control>> aktuell;

            IEnumerator<KeyValuePair<string, List<Control>>> IEnumerable<KeyValuePair<string, List<Control>>>.GetEnumerator() {
                // Only the first GetEnumerator call on the creating thread reuses this object,
                // switching it from -2 to 0. Any later call, or a call from another thread, gets a
                // new instance starting at 0 with the same window, so two enumerations never share
                // a step counter.
                if (schritt == -2 && faden == Environment.CurrentManagedThreadId) {
                    schritt = 0;
                    return this;
                }
                return new EmailDurchgang(0) { fenster = fenster };
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return ((IEnumerable<KeyValuePair<string, List<Control>>>)this).GetEnumerator();
            }
        }

        IEnumerable<KeyValuePair<string, List<Control>>> EmailAnsichten() {
            // The -2 start lets a foreach over the result use this same object as its enumerator.
            return new EmailDurchgang(-2) { fenster = this };
        }

        // Die Ansichten der Registrierung mit Warteliste; danach gilt wieder der vorige Zustand.
        IEnumerable<KeyValuePair<string, List<Control>>> WartelisteAnsichten() {
            // Nothing here runs before the first MoveNext. The saved session, fields and world
            // come back only when enumeration goes on past the second view.
            var welt = AnmeldeWelt();
            var felder = kontoLageFelder;
            var vorigeWelt = kontoLageWelt;
            var sitzung = welt.Sitzung;
            kontoLageFelder = new KontoLage {
                Da = true,
                Registrierung = true,
                Einladung = true,
                Zugang = "schluessel",
                Email = true,
                Warteliste = true,
            };
            kontoLageWelt = welt;
            ZeigeAnzeige(Anzeige.Registrieren);
            yield return new KeyValuePair<string, List<Control>>("anmeldung-RegistrierenMitWarteliste", anzeigeElemente.ToList());

            welt.Sitzung = new KontoSitzung {
                Name = "Beispielname",
                Konto = 1000000001L,
                Token = "x",
                Email = "b***@beispiel-adresse.example",
                EmailBekannt = true,
                EmailBestaetigt = true,
                Warteliste = true,
            };
            ZeigeAnzeige(Anzeige.Warteliste);
            // The red message makes the waitlist view show an error text. It is cleared with an
            // empty text in Theme.Matt before the saved state is restored.
            KontoSage("Der Zugangsschlüssel ist ungültig oder schon benutzt. Bitte prüfen und noch einmal versuchen.", Theme.Rot);
            yield return new KeyValuePair<string, List<Control>>("anmeldung-Warteliste", anzeigeElemente.ToList());

            KontoSage("", Theme.Matt);
            welt.Sitzung = sitzung;
            kontoLageFelder = felder;
            kontoLageWelt = vorigeWelt;
        }

        // Legt Beschriftung und Eingabe untereinander und gibt die nächste freie Zeile zurück.
        int Feldpaar(Action<Control, int, int, int, int> lege, int y, bool eng, Schriftfeld l, Eingabe e) {
            // Example: with eng and y=100, the label spans 100 to 118, the input spans 119 to 157
            // and the next row starts at 162. Without eng, the input spans 120 to 160 and the next
            // row starts at 168.
            if (eng) {
                lege(l, 0, y, SpB, 18);
                lege(e, 0, y + 19, SpB, 38);
                return y + 62;
            }
            lege(l, 0, y, SpB, 18);
            lege(e, 0, y + 20, SpB, 40);
            return y + 68;
        }

        // Legt ein Bild der alten Ansicht darüber und blendet es aus, solange keine neuere
        // Blende begonnen hat.
        void BlendeBeginnen(int nr, Control quelle, Control was) {
            // blendeNr names the latest requested blend. If it has changed since this call was
            // scheduled, a newer blend owns the overlay and this call does nothing.
            if (nr != blendeNr) return;
            blendeWartet = false;
            // A hidden or disposed target leaves nothing to fade into, so the blend ends at once.
            if (was != null && (!was.Visible || was.IsDisposed)) {
                BlendeEnden();
                return;
            }
            // The overlay is hidden while it takes the image from Aufnahme(quelle), then shown and
            // brought to the front so it covers the new view.
            blende.Visible = false;
            blende.Neu(Aufnahme(quelle));
            blende.Visible = true;
            blende.BringToFront();
            float t = 0f;
            blendeLaeuft = true;
            // t grows by dt/BlendeSekunden on each tick and is passed to blende.Anteil. For
            // example, if dt is 0.05 and BlendeSekunden is 0.25, Anteil goes 0.2, 0.4, 0.6, 0.8,
            // and the fifth tick reaches 1 and calls BlendeEnden. The callback returns false once
            // done, when a newer blend starts, or when blendeLaeuft is cleared.
            Takt.Starte(dt => {
                if (nr != blendeNr || !blendeLaeuft) return false;
                t += dt / BlendeSekunden;
                if (t >= 1f) {
                    BlendeEnden();
                    return false;
                }
                blende.Anteil = t;
                return true;
            });
        }

        // Selbsttest der Bewegungen: Schritt für Schritt per Uhr, am Ende Ausgang mit 0 oder 1.
        sealed class Bewegungsprobe
        {
            public int gut;
            public int schlecht;
            public int schritt;
            public Action<bool, string> ist;
            public Aktualisierer.Bild laedt;
            public Aktualisierer.Bild bereit;
            public Timer uhr;
            public Launcher fenster;

            /// <summary>
            /// Console output can throw IOException. It is swallowed after counting, so the tally
            /// stays right.
            /// </summary>
            public void Ist(bool ok, string was) {
                if (ok) gut++; else schlecht++;
                try {
                    Console.WriteLine((ok ? "GUT     " : "FEHLER  ") + was);
                } catch (IOException) { }
            }

            /// <summary>
            /// Runs on each timer tick. The post-increment picks the current case and advances, so
            /// each case runs once. Step 0 sets a 70 ms interval so step 1 catches the fade midway,
            /// and step 1 sets 450 ms so step 2 lands after it. Later steps keep 450 ms.
            /// </summary>
            public void Schritt(object sender, EventArgs e) {
                switch (schritt++) {
                case 0:
                    Takt.Erlaubt = true;
                    fenster.UpdateZeigen(bereit);
                    ist(!Takt.Tickt, "Ruhe: die Uhr steht, solange sich nichts bewegt");
                    fenster.ZeigeSeite(SeiteOptionen);
                    ist(fenster.aktuelleSeite.Schluessel == "optionen", "Der Wechsel der Ansicht ist sofort getan, nur das Bild blendet");
                    ist(fenster.blende != null && fenster.blende.Parent == fenster, "Überblenden: das alte Bild liegt über der neuen Ansicht");
                    uhr.Interval = 70;
                    return;
                case 1:
                    ist(Takt.Tickt && fenster.blende.Parent == fenster && fenster.blende.Anteil > 0f && fenster.blende.Anteil < 1f,
                        "Überblenden läuft: nach 70 ms bei " + (fenster.blende == null ? "-" : fenster.blende.Anteil.ToString("0.00", CultureInfo.InvariantCulture)));
                    uhr.Interval = 450;
                    return;
                case 2:
                    ist(fenster.blende.Parent == null && !Takt.Tickt, "Überblenden vorbei: das Bild ist weg, die Uhr steht");
                    fenster.ZeigeSeite(SeiteStart);
                    return;
                case 3:
                    // Signing in on Dev and calling SpalteSetzen should move the column to
                    // Angemeldet through a fade.
                    fenster.Dev.Sitzung = new KontoSitzung { Name = "Beispielname", Konto = 1000000001L, Token = "x" };
                    fenster.SpalteSetzen();
                    ist(fenster.anzeige == Anzeige.Angemeldet && fenster.blende.Parent == fenster, "Die Spalte blendet in ihre nächste Ansicht");
                    return;
                case 4:
                    ist(fenster.blende.Parent == null && !Takt.Tickt, "Spalte: das Bild ist weg, die Uhr steht");
                    // The button is enabled before Waerme(true), which should start the clock.
                    // Steps 5 and 6 then expect Glanz full (above 0.99) and off (below 0.01), with
                    // the clock stopped each time.
                    fenster.bSpielen.Enabled = true;
                    fenster.bSpielen.Waerme(true);
                    ist(Takt.Tickt, "Der große Knopf: das Licht läuft an");
                    return;
                case 5:
                    ist(fenster.bSpielen.Glanz > 0.99f && !Takt.Tickt,
                        "Der große Knopf: das Licht ist voll (" + fenster.bSpielen.Glanz.ToString("0.00", CultureInfo.InvariantCulture) + "), die Uhr steht");
                    fenster.bSpielen.Waerme(false);
                    return;
                case 6:
                    ist(fenster.bSpielen.Glanz < 0.01f && !Takt.Tickt, "Der große Knopf: das Licht ist aus, die Uhr steht");
                    fenster.UpdateZeigen(laedt);
                    return;
                case 7:
                    ist(Takt.Tickt && fenster.lagefeld.Phase >= 0f, "Die Schiene: das Licht läuft, solange geladen wird");
                    // The window is hidden while loading. Step 8 expects the clock to stop, then
                    // shows the window and calls Takt.Wecken, and step 9 expects it running again.
                    fenster.Hide();
                    return;
                case 8:
                    ist(!Takt.Tickt, "Fenster nicht in Sicht: die Uhr steht, obwohl geladen wird");
                    fenster.Show();
                    Takt.Wecken();
                    return;
                case 9:
                    ist(Takt.Tickt, "Fenster wieder da: das Licht der Schiene läuft wieder");
                    fenster.UpdateZeigen(bereit);
                    return;
                case 10:
                    ist(!Takt.Tickt && fenster.lagefeld.Phase < 0f, "Fertig geladen: das Licht steht, die Uhr steht");
                    // With Takt.Erlaubt off, a page switch, the button glow and loading are
                    // repeated. None of them may show the overlay or start the clock.
                    Takt.Erlaubt = false;
                    fenster.ZeigeSeite(SeiteOptionen);
                    fenster.bSpielen.Waerme(true);
                    ist(fenster.aktuelleSeite.Schluessel == "optionen" && (fenster.blende == null || fenster.blende.Parent == null) && !Takt.Tickt,
                        "Animationen aus: die Ansicht wechselt ohne Bild darüber, keine Uhr");
                    fenster.UpdateZeigen(laedt);
                    ist(!Takt.Tickt && fenster.lagefeld.Phase < 0f, "Animationen aus: die Schiene steht still");
                    uhr.Stop();
                    try {
                        Console.WriteLine("Bewegung: " + gut + " gut, " + schlecht + " Fehler");
                    } catch (IOException) { }
                    // The exit code is 0 only when no check failed and 1 otherwise. The timer is
                    // stopped first so no later tick runs.
                    Environment.Exit(schlecht == 0 ? 0 : 1);
                    return;
                default:
                    return;
                }
            }

            public void Starte(object sender, EventArgs e) {
                // This is meant as an event handler, and ticks then go to Schritt.
                uhr.Start();
            }
        }

        // Prüft die Anordnung: ragt ein Teil aus dem Eltern-Element, ist es zu schmal oder
        // überlappt es ein anderes.
        void Anordnungspruefung(string wo, Control eltern, IEnumerable<Control> teile, Graphics g, List<string> probleme) {
            var liste = teile.ToList();
            // Each pair is compared once (j > i), so n controls give n(n-1)/2 overlap tests, for
            // example 6 for 4 controls. Bounds are in the parent's client coordinates, which is
            // why they are tested against ClientRectangle.
            for (int i = 0; i < liste.Count; i++) {
                var c = liste[i];
                if (!eltern.ClientRectangle.Contains(c.Bounds)) probleme.Add(wo + ": " + Bezeichner(c) + " ragt aus " + eltern.GetType().Name);
                // A Flaeche must also be at least as wide as WunschBreite measured with g.
                if (c is Flaeche && ((Flaeche)c).WunschBreite(g) > c.Width) probleme.Add(wo + ": " + Bezeichner(c) + " zu schmal, braucht " + ((Flaeche)c).WunschBreite(g) + ", hat " + c.Width);
                for (int j = i + 1; j < liste.Count; j++)
                    if (c.Bounds.IntersectsWith(liste[j].Bounds)) probleme.Add(wo + ": " + Bezeichner(c) + " überlappt " + Bezeichner(liste[j]));
            }
        }

        // Prüft, ob der Text in die Höhe seines Feldes passt.
        void Massprobe(string wo, Schriftfeld f, Graphics g, List<string> probleme) {
            if (string.IsNullOrEmpty(f.Text)) return;
            // The text is measured wrapped to the field width and rounded up. Overflow up to
            // Theme.S(1.0) is tolerated. For example, if that is 1 and the field is 18 high, 19
            // passes and 20 is reported.
            var h = (int)Math.Ceiling(Theme.Mass(g, f.Text, f.Schrift, f.Width, false).Height);
            if (h > f.Height + Theme.S(1.0)) probleme.Add(wo + ": \"" + f.Text + "\" zu hoch, braucht " + h + ", hat " + f.Height);
        }

        // Der E-Mail-Knopf zählt nur mit, wenn E-Mail angeboten wird.
        bool Behalten(Control c, bool mail) {
            // Returns true for every control except bOptEmail, which is kept only when mail is
            // true.
            return c != bOptEmail || mail;
        }
    }

    internal class Empfaenger : NativeWindow {
        public const int Nachricht = 1040;
        public Action<int, string> Angekommen;
        public int Anzahl;
        public double LetzteMs;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GlobalGetAtomNameW(ushort atom, StringBuilder text, int size);

        public Empfaenger() {
            // Parent -3 is HWND_MESSAGE, so this is a message-only window that receives messages
            // but is never shown.
            CreateHandle(new CreateParams {
                Caption = "BrataDex-Empfaenger",
                Parent = new IntPtr(-3),
            });
        }

        protected override void WndProc(ref Message m) {
            // Every other message gets the default handling.
            if (m.Msg != Nachricht) { base.WndProc(ref m); return; }
            var sw = Stopwatch.StartNew();
            var name = new StringBuilder(512);
            // The low 16 bits of LParam are read as a global atom. GlobalGetAtomNameW returns the
            // number of characters copied, or 0 on failure, in which case the callback gets an
            // empty string.
            uint n = GlobalGetAtomNameW((ushort)((long)m.LParam & 0xffff), name,
                name.Capacity);
            Anzahl++;
            // The delegate is copied to a local, so the null check and the call see the same
            // value.
            var wirke = Angekommen;
            // Exceptions from the callback are swallowed so they cannot escape into the message
            // loop. Anzahl is counted before the call, and LetzteMs includes the callback's time.
            try {
                if (wirke != null) wirke((int)m.WParam.ToInt64(), n > 0 ? name.ToString(0, (int)n) : "");
            } catch (Exception) { }
            m.Result = IntPtr.Zero;
            LetzteMs = sw.Elapsed.TotalMilliseconds;
        }
    }
}

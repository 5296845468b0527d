/*
 * Runs the launcher's crash reporting, opens the single support dialog when the game asks for it,
 * checks the launcher's layout without showing it, saves page screenshots and holds the program
 * entry point. A crash is watched on a background thread that waits for the game process, asks
 * Absturzwaechter whether the exit was a crash, posts a report through KontoDienst and then
 * marshals any notice back to the UI thread with BeginInvoke. The layout check walks every
 * container, page and sign-in view, fills in worst-case texts and collects each overflow or
 * overlap as a readable line. Main sets the scale, rejects unknown switches with exit code 2 and
 * hands the rest to SpielerEintritt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BrataDex
{
    internal partial class Launcher : Form
    {
        /// <summary>
        /// Only messages of kind 1 with a non-empty text are handled; the text is compared with
        /// each area's support address in the order spielWelt, Aktiv, Dev, Live, Test, and the
        /// first match wins.
        /// </summary>
        private void AusDemSpiel(int art, string text)
        {
            if (art != 1 || string.IsNullOrEmpty(text)) return;
            Bereich b = new[] { spielWelt, Aktiv, Dev, Live, Test }
                .FirstOrDefault(w => w != null && SupportAdresse(w) == text);
            if (b == null) return;
            // The foreground window is captured here, before the hop to the UI thread, so the
            // dialog can later look for the game window that was in front when the message
            // arrived; BeginInvoke throws InvalidOperationException when the form has no handle,
            // and the message is then dropped.
            IntPtr vorne = GetForegroundWindow();
            try { BeginInvoke((Action)(() => MeldungOeffnen(b, "support", vorne))); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Builds the process ids used to find the game window: a positive SpielPidVorgabe is
        /// returned alone; otherwise, unless KeinSpielfenster is set, spielPid is followed by every
        /// client process whose executable folder equals the area's ClientHeim, so the same id can
        /// appear twice.
        /// </summary>
        private List<int> SpielPids(Bereich b)
        {
            var pids = new List<int>();
            if (SpielPidVorgabe > 0) pids.Add(SpielPidVorgabe);
            if (KeinSpielfenster || SpielPidVorgabe > 0) return pids;
            if (spielPid > 0) pids.Add(spielPid);
            string heim = b == null ? null : b.ClientHeim;
            foreach (Process p in Process.GetProcessesByName("dro_client"))
            {
                // Each Process from GetProcessesByName is disposed here; processes that exit
                // meanwhile or deny access to MainModule throw and are skipped.
                using (p)
                {
                    try
                    {
                        // GetDirectoryName returns the folder without a trailing backslash, so
                        // ClientHeim is normalised to match: a home ending in "\Game\" becomes
                        // "\Game" before the case-insensitive compare.
                        if (heim != null && string.Equals(
                            Path.GetDirectoryName(p.MainModule.FileName),
                            Path.GetFullPath(heim).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                            pids.Add(p.Id);
                    }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                    catch (ArgumentException) { }
                }
            }
            return pids;
        }

        /// <summary>
        /// At most one support dialog exists: if one is open it is brought forward and returned
        /// instead of a new one.
        /// </summary>
        public Meldefenster MeldungOeffnen(Bereich b, string weg, IntPtr vorne = default(IntPtr))
        {
            Meldefenster offen = OffeneMeldung;
            if (offen != null) { offen.Vorholen(); return offen; }
            var f = new Meldefenster(b, weg, Spielfenster.Finde(vorne, SpielPids(b)), LauncherFassung());
            offeneMeldung = f;
            // The field is cleared only if it still points at this form, so a later dialog is not
            // forgotten when an older one closes.
            f.FormClosed += (s, e) =>
            { if (offeneMeldung == f) offeneMeldung = null; };
            f.Zeigen(this);
            return f;
        }

        /// <summary>
        /// Takes the first line of stand.txt that starts with "version " and strips those 8
        /// characters, so "version X" gives "Player X"; a missing or unreadable file gives plain
        /// "Player".
        /// </summary>
        private static string LauncherFassung()
        {
            try
            {
                foreach (string z in File.ReadAllLines(Path.Combine(Orte.Stand, "stand.txt")))
                    if (z.StartsWith("version "))
                        return "Player " + z.Substring(8).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return "Player";
        }

        /// <summary>
        /// Reports are on unless AbsturzAusProbe is set or the stored value is exactly "0"; a
        /// missing value defaults to "1".
        /// </summary>
        public bool AbsturzberichteAn { get { return !AbsturzAusProbe && Ini("absturzberichte", "1") != "0"; } }

        /// <summary>
        /// Every crash-report checkbox built here is kept in absturzHaken; a change saves the
        /// setting and copies it to the others, and only boxes that still differ are set, so a box
        /// changed by this loop finds nothing left to change if it raises Geaendert itself.
        /// </summary>
        private Haken AbsturzHaken()
        {
            var h = new Haken { Text = "Send crash reports", An = AbsturzberichteAn };
            h.Geaendert += (s, e) =>
            {
                IniSetze("absturzberichte", h.An ? "1" : "0");
                foreach (Haken a in absturzHaken)
                    if (a != h && a.An != h.An) a.An = h.An;
            };
            absturzHaken.Add(h);
            return h;
        }

        /// <summary>
        /// Takes ownership of p: the watcher thread disposes it when done, so the caller must not
        /// use or dispose it afterwards.
        /// </summary>
        private void AbsturzBeobachten(Process p, Bereich b)
        {
            // The start time is read now, on the calling thread; if it cannot be read, the current
            // time is used instead.
            DateTime start;
            try { start = p.StartTime; }
            catch (InvalidOperationException) { start = DateTime.Now; }
            catch (Win32Exception) { start = DateTime.Now; }
            var t = new Thread(() =>
            {
                // Any exception while waiting or reporting is swallowed so the background thread
                // ends quietly.
                try { try { Beobachten(p, b, start, true); } catch (Exception) { } }
                finally { p.Dispose(); }
            })
            { IsBackground = true, Name = "Absturzwaechter",
              Priority = ThreadPriority.BelowNormal };
            t.Start();
        }
        /// <summary>
        /// Blocks until the game exits; without a readable exit code nothing is reported and false
        /// is returned, while a missing exit time falls back to now.
        /// </summary>
        private bool Beobachten(Process p, Bereich b, DateTime start, bool zeigen)
        {
            p.WaitForExit();
            int code;
            try { code = p.ExitCode; } catch (InvalidOperationException) { return false; }
            DateTime ende;
            try { ende = p.ExitTime; } catch (InvalidOperationException) { ende = DateTime.Now; }
            return Melden(b, Absturzwaechter.Pruefen(b.ClientHeim, code, start),
                          start, ende, zeigen);
        }
        /// <summary>
        /// LetzterAbsturz is always updated; the reason checks run in order, so a clean exit reads
        /// "kein Absturz" even when reports are off or nobody is signed in.
        /// </summary>
        private bool Melden(Bereich b, AbsturzBefund f, DateTime start, DateTime ende, bool zeigen)
        {
            LetzterAbsturz = f;
            KontoSitzung s = b.Sitzung;
            string warum = !f.Absturz ? "kein Absturz" : !AbsturzberichteAn ? "abgeschaltet"
                         : s == null ? "ohne Anmeldung" : null;
            if (warum != null) { LetzterAbsturzVersand = warum; return false; }
            // Only reached with a crash, reports on and a session, so s.Token is present here.
            KontoAntwort a = KontoDienst.Rufe(
                b.KontoBasis, "/absturz",
                Absturzwaechter.Inhalt(b.ClientHeim, f, start, ende, LauncherFassung()),
                s.Token, 15000);
            // A success records the server's report number; a failure records the server's code if
            // non-empty, else the transport error.
            LetzterAbsturzVersand = a.Ok ? "gesendet " + a.Text("nummer")
                : "nicht gesendet: " + (a.Text("code").Length > 0 ? a.Text("code") : a.Fehler);
            // Without a window (Bildschirmlos or Unsichtbar) or when zeigen is false, a successful
            // send still returns true but shows nothing.
            if (!a.Ok || !zeigen || Bildschirmlos || Unsichtbar) return a.Ok;
            // Melden runs on the watcher thread, so the notice is posted to the UI thread.
            try { BeginInvoke((Action)(() =>
            {
                KontoSage(AbsturzGesendet, Theme.Gold);
                Sage(AbsturzGesendet);
            })); }
            catch (InvalidOperationException) { }
            return true;
        }

        /// <summary>
        /// Rechnet das Launcher-Fenster durch, ohne eines zu zeigen.
        /// </summary>
        public List<string> LayoutFehler()
        {
            // Each problem is one human-readable line prefixed with where it was found.
            var problems = new List<string>();
            // The current page index is remembered so it can be shown again at the end; a page not
            // in the list gives -1 and nothing is restored.
            int zurueck = seiten.IndexOf(aktuelleSeite);
            // A 1×1 bitmap supplies a Graphics for measuring text without a visible window.
            using (Bitmap bild = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bild))
            {
                Action<string, Control, List<Control>> geschwister = null;
                // For each child not a TextBox: it must lie inside the parent's client area, a
                // Flaeche must be at least as wide as it wants to draw, and it must not intersect
                // any later sibling; each pair is tested once, apart from the pairs listed below
                // that may overlap.
                geschwister = (where, parent, kids) =>
                {
                for (int i = 0; i < kids.Count; i++)
                {
                    Control c = kids[i];
                    if (c is TextBox) continue;
                    if (!parent.ClientRectangle.Contains(c.Bounds))
                        problems.Add(where + ": " + Bezeichner(c) + " ragt aus dem Fenster " + c.Bounds);
                    var f = c as Flaeche;
                    if (f != null)
                    {
                        int want = f.WunschBreite(g);
                        if (want > c.Width) problems.Add(where + ": " + Bezeichner(c)
                            + " zu schmal, braucht " + want + ", hat " + c.Width);
                    }
                    for (int j = i + 1; j < kids.Count; j++)
                    {
                        Control d = kids[j];
                        if (d is TextBox) continue;
                        if (c == pFuss && d == pLeiste) continue;
                        if (c == pLeiste && d == pFuss) continue;
                        if (c == vWechsel && d == lRegistrierung) continue;
                        if (c == lRegistrierung && d == vWechsel) continue;
                        // StartsWith also matches "anmeldung-RegistrierenMitCode", so the
                        // exemption covers both registration views.
                        if ((c == kontoMeldung && d == lDatenschutz
                             || c == lDatenschutz && d == kontoMeldung)
                            && where.StartsWith("anmeldung-Registrieren")) continue;
                        if (lagefeld != null && (c == kontoMeldung && d == lagefeld || c == lagefeld && d == kontoMeldung)) continue;
                        if (pUpdate != null && (c == pUpdate || d == pUpdate)
                            && (c == neuigkeiten || d == neuigkeiten
                                || c == lNeuigkeitenTitel || d == lNeuigkeitenTitel)) continue;
                        if (pUpdate != null && (c == pUpdate || d == pUpdate)
                            && (c == vAlleNeuigkeiten || d == vAlleNeuigkeiten)) continue;
                        if (c.Bounds.IntersectsWith(d.Bounds))
                            problems.Add(where + ": " + Bezeichner(c) + " überlappt " + Bezeichner(d));
                    }
                }
                };
                // Pages are left out of each container's children because every page is checked on
                // its own below.
                Func<Control, List<Control>> Kinder = c => c.Controls.Cast<Control>()
                    .Where(k => !(k is Seite)).ToList();
                geschwister("Rahmen", this, Kinder(this));
                geschwister("Fuß", pFuss, Kinder(pFuss));
                geschwister("Leiste", pLeiste, Kinder(pLeiste));
                for (int i = 0; i < seiten.Count; i++)
                {
                    geschwister(seiten[i].Schluessel, seiten[i], Kinder(seiten[i]));
                    // The start, worlds, news and options pages may reach down to FussStartY; all
                    // other pages must end above FussY, both scaled with Theme.S.
                    bool ohneRolle = i == SeiteStart || i == SeiteWelten || i == SeiteNeuigkeiten || i == SeiteOptionen;
                    if (seiten[i].Bottom > Theme.S(ohneRolle ? FussStartY : FussY))
                        problems.Add(seiten[i].Schluessel + " reicht in die Fußzeile");
                }
                // The longest status and player texts are put into all three world rows before the
                // worlds page is checked again; ZustandAnzeigen is called afterwards with the
                // stored zustand.
                WeltZeile[] zeilen = { zeileTest, zeileLive, zeileDev };
                for (int i = 0; i < zeilen.Length; i++)
                {
                    WeltZeile z = zeilen[i];
                    z.Status = "Nicht erreichbar";
                    z.Spieler = "9999 Spieler";
                }
                geschwister("welten", seiten[SeiteWelten], Kinder(seiten[SeiteWelten]));
                // Each label the enter button can show is measured in turn, so the button must fit
                // the widest of them; its Text is left at the last word until ZustandAnzeigen
                // runs.
                string[] knopfWorte = { "NICHT ERREICHBAR", "SPIEL LÄUFT", "ANMELDEN", "BETRETEN", "BITTE WARTEN" };
                for (int i = 0; i < knopfWorte.Length; i++)
                {
                    string w = knopfWorte[i];
                    bBetreten.Text = w;
                    if (bBetreten.WunschBreite(g) > bBetreten.Width)
                        problems.Add("welten: " + Bezeichner(bBetreten) + " zu schmal, braucht " + bBetreten.WunschBreite(g));
                }
                ZustandAnzeigen(zustand);
                // AnmeldeAnsichten switches views lazily, so every list is checked while its own
                // view is shown.
                foreach (var seite in AnmeldeAnsichten())
                {
                    geschwister(seite.Key, pAnmeldung, seite.Value);
                    EmailTextFehler(g, seite.Key, seite.Value, problems);
                }
                NeuigkeitenLaden();
                if (!SpielerFassung && !neuigkeiten.PasstOhneRollen(g))
                    problems.Add("spielen: Die Neuigkeiten passen nicht ohne Rollen in ihre Fläche");
                if (SpielerFassung)
                {
                    // Both empty-state texts are tried in both news views, and each view's own
                    // hint is put back after measuring.
                    string[] leereTexte = { NeuigkeitenLeerText, NeuigkeitenFehlenText };
                    foreach (string leer in leereTexte)
                        foreach (NeuigkeitenAnsicht n in new[] { neuigkeiten, neuigkeitenAlle })
                        {
                            if (n == null) continue;
                            string frueher = n.LeerHinweis;
                            n.LeerHinweis = leer;
                            if (n.LeerHoehe(g) > n.InnenHoehe)
                                problems.Add("neuigkeiten: der leere Zustand braucht "
                                    + n.LeerHoehe(g) + ", hat " + n.InnenHoehe);
                            n.LeerHinweis = frueher;
                        }
                }
                if (SpielerFassung) UpdateLayoutFehler(g, problems);
            }
            if (zurueck >= 0) ZeigeSeite(zurueck);
            return problems;
        }
        /// <summary>
        /// Names a control by type, quoted text and bounds for problem lines; null gives "nichts".
        /// </summary>
        private static string Bezeichner(Control c)
        {
            if (c == null) return "nichts";
            return c.GetType().Name + " \"" + c.Text + "\" " + c.Bounds;
        }
        /// <summary>
        /// Example: basis "shots/launcher.png" with page "welten" gives "launcher-welten.png" in
        /// the full folder of basis.
        /// </summary>
        public static string BildName(string basis, string page)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(basis));
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(basis) + "-" + page + ".png");
        }
        private void Foto(string datei, string name)
        {
            // Pending messages are processed first, so layout and painting are done before the
            // window image is taken.
            Application.DoEvents();
            using (Bitmap bild = Blende.Bild(this))
            {
                ObenNachzeichnen(bild);
                bild.Save(BildName(datei, name), ImageFormat.Png);
            }
        }
        /// <summary>
        /// Returns the text after "name=" from the first matching argument, e.g. "--skalierung=1.5"
        /// gives "1.5"; a bare "--skalierung" does not match, and a missing switch gives null.
        /// </summary>
        private static string Wert(string[] argv, string name)
        {
            string prefix = name + "=";
            return argv.Where(a => a.StartsWith(prefix)).Select(a => a.Substring(prefix.Length)).FirstOrDefault();
        }
        [STAThread]
        private static int Main(string[] argv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Theme.LoadFonts();
            // An explicit scale is parsed with the invariant culture, so "1.25" works whatever the
            // system's decimal separator.
            string skRoh = Wert(argv, "--skalierung");
            float skWert;
            if (skRoh != null && float.TryParse(skRoh, NumberStyles.Float, CultureInfo.InvariantCulture, out skWert))
            {
                Theme.Scale = skWert;
            }
            else
            {
                // Otherwise the scale is the screen DPI over 96, capped so the logical window fits
                // the working area: DpiX 144 gives 1.5, but if the area is only 1.2 times the
                // logical width, 1.2 is used.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) skWert = g.DpiX / 96f;
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Theme.Scale = Math.Min(skWert, Math.Min(wa.Width / (float)BreiteLogisch, wa.Height / (float)HoeheLogisch));
            }
            // Standard output is rewrapped as UTF-8 without a byte-order mark and flushes after
            // every write, so console text is readable and appears at once.
            try { StreamWriter w = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)); w.AutoFlush = true; Console.SetOut(w); }
            catch (IOException) { }
            string[] known = SpielerSchalter;
            // Only the part before '=' is checked, so "--ziel=x" counts as "--ziel"; any other
            // argument, including an empty one, ends the program with exit code 2.
            string unknown = argv.FirstOrDefault(a => !known.Contains(a.Split('=')[0]));
            if (unknown != null)
            {
                Console.WriteLine("Unbekannter Schalter: " + unknown);
                return 2;
            }
            return SpielerEintritt(argv);
        }

        /// <summary>
        /// One snapshot of process and account state; the dictionaries are keyed per area.
        /// </summary>
        public class Zustand
        {
            public ProzessInfo ServerT = new ProzessInfo(), ChatT = new ProzessInfo(), ServerL = new ProzessInfo(), ChatL = new ProzessInfo();
            public bool Figuren, Karten, Konsole, ClientLaeuft;
            public bool KontoErreichbar;
            public readonly Dictionary<Bereich, KontoLage> KontoLagen = new Dictionary<Bereich, KontoLage>();
            public static Zustand Leer() { return new Zustand(); }
            public string Status = "";
            public readonly Dictionary<Bereich, string> StatusVon = new Dictionary<Bereich, string>();
        }

        /// <summary>
        /// Display data for one world row; text fields start empty rather than null.
        /// </summary>
        public class WeltLage
        {
            public Lampe Lampe;
            public bool Betretbar, BrauchtKonto, LaedtNoch;
            public string Status = "";
            public string Spieler = "", Beschreibung = "", Hinweis = "";
            public Color Farbe = Theme.LabelMatt;
        }

        /// <summary>
        /// Sees mouse messages before any control does and always returns false, so every message
        /// is still delivered normally.
        /// </summary>
        private sealed class MenueWaechter : IMessageFilter
        {
            private readonly Launcher l;
            public MenueWaechter(Launcher l) { this.l = l; }
            public bool PreFilterMessage(ref Message m)
            {
                // Ein Klick neben das Menü schließt es. Der Knopf selbst
                // behandelt sich in seinem eigenen Klick (sonst stünde das
                // Menü nach dem Abbau schon wieder offen).
                if ((m.Msg == 0x201 || m.Msg == 0x204 || m.Msg == 0xA1) && l.kontoMenue != null && l.kontoMenue.Offen)
                {
                    // The mouse position and both rectangles are in screen coordinates, so the
                    // menu closes only for clicks outside both the menu and the account button.
                    Point p = Control.MousePosition;
                    Rectangle mb = l.kontoMenue.RectangleToScreen(l.kontoMenue.ClientRectangle);
                    if (!mb.Contains(p) && !l.bKonto.RectangleToScreen(l.bKonto.ClientRectangle).Contains(p))
                        l.kontoMenue.Schliessen();
                }
                return false;
            }
        }

        /// <summary>
        /// An iterator whose view switches happen as the caller moves through it; each yielded list
        /// is a copy taken while that view is shown, and the earlier view and account fields are
        /// put back only when the enumeration runs to its end.
        /// </summary>
        private IEnumerable<KeyValuePair<string, List<Control>>> AnmeldeAnsichten()
        {
            Anzeige frueher = anzeige;
            var anzeigen = new[] { Anzeige.Anmelden, Anzeige.Registrieren, Anzeige.Angemeldet, Anzeige.Passwort };
            foreach (Anzeige a in anzeigen)
            {
                ZeigeAnzeige(a);
                yield return new KeyValuePair<string, List<Control>>(
                    "anmeldung-" + a, anzeigeElemente.ToList());
            }
            KontoLage frueherFelder = kontoLageFelder;
            Bereich frueherWelt = kontoLageWelt;
            // A made-up account state with registration and invitation turned on forces the
            // registration view's invite-code variant.
            kontoLageFelder = new KontoLage { Da = true, Registrierung = true, Einladung = true };
            kontoLageWelt = AnmeldeWelt();
            ZeigeAnzeige(Anzeige.Registrieren);
            yield return new KeyValuePair<string, List<Control>>(
                "anmeldung-RegistrierenMitCode", anzeigeElemente.ToList());
            kontoLageFelder = frueherFelder;
            kontoLageWelt = frueherWelt;
            foreach (var kv in EmailAnsichten()) yield return kv;
            foreach (var kv in WartelisteAnsichten()) yield return kv;
            ZeigeAnzeige(frueher);
        }
        public static readonly bool SpielerFassung = true;
        public static readonly int[] LivePorts = { 2290, 2292, 31000, 2299 };

        public static readonly string[] SpielenWorte = { "SPIELEN", "ANMELDEN", "INSTALLING",
                                                         "UPDATING", "CHECKING", "BITTE WARTEN" };

        /// <summary>
        /// Each timer tick refreshes the launcher state.
        /// </summary>
        private void ZeitgeberTick(object sender, EventArgs e) { ZustandHolen(); }
        /// <summary>
        /// Activation refreshes the state and, when the window is shown, puts focus in the first
        /// field if that field is visible.
        /// </summary>
        private void FensterAktiviert(object sender, EventArgs e) { ZustandHolen(); if (!Unsichtbar && eFeld1.Visible) eFeld1.Feld.Focus(); }
        /// <summary>
        /// The only switch names Main accepts; anything else stops start-up.
        /// </summary>
        public static readonly string[] SpielerSchalter = {
            "--skalierung", "--screenshot", "--layout", "--sprache",
            "--ziel", "--quelle", "--ablauf", "--ablauf-warten",
            "--ablauf-konto", "--ablauf-reparieren", "--nach-update", "--frei",
            "--voll-nach", "--dokumente", "--neuigkeiten-pruefen", "--bewegung" };
        /// <summary>
        /// Matches only a whole https invite link on one of two hosts, with a code of 2 to 40
        /// letters, digits or hyphens.
        /// </summary>
        private static readonly Regex DiscordForm = new Regex(
            @"^https://(discord\.gg|discord\.com/invite)/[A-Za-z0-9-]{2,40}$", RegexOptions.CultureInvariant);
    }
}

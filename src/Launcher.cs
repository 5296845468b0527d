/*
 * The Launcher is a borderless main window. It reads key=value settings from launcher.ini, builds
 * the three world descriptions Test, Live and Dev from them, picks the active world, then builds
 * its pages and controls and opens the start page. All settings live in one in-memory dictionary:
 * LadeIni fills it once, Ini and IniZahl read it with fallbacks, and IniSetze changes it and
 * rewrites the whole file. The constructor's order matters, because settings must be loaded before
 * the worlds are built, and the worlds must exist before BaueRahmen puts their titles into the
 * world picker. When Bildschirmlos or Unsichtbar is set, the window shows without activation and
 * settings are not written to disk, and Bildschirmlos also skips the periodic timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrataDex {
    internal partial class Launcher : Form {
        /// <summary>
        /// Logical window size. The constructor passes it through Theme.R to set ClientSize, and
        /// the footer and bar heights are later taken from that client size.
        /// </summary>
        public const int BreiteLogisch = 1100;
        public const int HoeheLogisch = 680;

        private const int SpielY = 48;

        // Streifen unten.
        private const int FussStartY = 644;

        private const int SpalteX = 748;
        private const int FussY = 520;

        // Leiste: dort liegt vom Spielstand bis zum Spielen die ganze Bedienung.
        private const int LeisteY = 550;

        /// <summary>
        /// Bounds that NeueSeite gives to every page, so all pages sit in the same rectangle and
        /// overlap; only visibility tells them apart.
        /// </summary>
        private const int SeiteX = 10;
        private const int SeiteY = 46;
        private const int SeiteB = 870;
        private const int SeiteH = 472;

        public const string DevVorgabe = "spielserver.example";

        public const string Hinweistext = "Privates Nostalgie-Projekt, nicht von Bigpoint";

        /// <summary>
        /// Page numbers as ZeigeSeite takes them, i.e. indices into seiten. The constructor opens
        /// SeiteStart.
        /// </summary>
        public const int SeiteStart = 0;

        public const int SeiteWelten = 1;
        public const int SeiteNeuigkeiten = 2;
        public const int SeiteOptionen = 3;

        public const int NeuigkeitenAnzahl = 3;

        public const int NeuigkeitenAnzahlSpieler = 5;

        private const int KarteX = 24;
        private const int KarteY = 300;
        private const int KarteB = 700;
        private const int KarteH = 328;

        public const string NeuigkeitenLeerText = "Changelogs and announcements appear here as soon as they are published.";
        public const string NeuigkeitenFehlenText = "The news could not be loaded yet. The launcher keeps trying by itself.";

        public const string StandardKonto = "107909468";
        private const string DokumenteWeg = "How to fix it: open Explorer, right-click Documents, choose Properties, then Location, then Restore Default.";
        private const string DokumenteOneDrive = "If Documents is kept in OneDrive: sign in to OneDrive, or turn off the backup of the Documents folder in the OneDrive settings.";

        public const int CodeStellen = 6;

        public const int SendePause = 60;
        private const string DatenschutzText = "Die Adresse wird nur für die Bestätigung und zum Zurücksetzen des Passworts verwendet.";

        private const string VergessenNeutral = "Falls es ein Konto mit bestätigter E-Mail-Adresse gibt, haben wir einen Code gesendet.";
        private const string EmailNoetigText = "Zum Spielen ist eine bestätigte E-Mail-Adresse nötig.";
        private const string EmailUngueltig = "Diese E-Mail-Adresse ist ungültig. Bitte prüfen.";
        private const string CodeFehlt = "Bitte den 6-stelligen Code eingeben.";
        private const string PasswortFuerAdresse = "Zum Ändern der Adresse bitte das aktuelle Passwort eingeben.";

        private const string WartelisteText = "Dein Konto steht auf der Warteliste. Sobald es freigegeben ist, bekommst du einen Zugangsschlüssel per E-Mail. Trage ihn hier ein.";
        private const string WartelisteKurz = "Dein Konto steht auf der Warteliste.";
        private const string WartelisteFertig = "Zugangsschlüssel eingelöst. Du kannst jetzt spielen.";

        private const string SpielerRootKey = "SPIELER_ROOT_KEY_PLACEHOLDER";

        // Fenstergröße und Abstände
        private const int UpdateB = 660;

        private const int UpdateH = 300;
        private const int TitelFrei = 236;
        private const int BandZeilenMax = 3;
        private const int Rand = 24;
        private const int SpInhaltX = 772;
        private const int SpB = 304;
        private const int SpHof = 8;
        private const int SpY = 128;
        private const int SpH = 504;
        private const int HeldB = 860;
        private const int HeldH = 348;
        private const int KopfD = 32;
        private const int KopfLuft = 8;
        private const int KopfRand = 16;
        private const int KopfY = 8;
        private const int MeldungMin = 36;

        private const string ReparierenSatz = "Checks every file of the game and downloads missing or damaged files again.";
        private const string AbsturzSatz = "If the game crashes, the last lines of its log are sent to the team, so the cause can be found.";

        private const float BlendeSekunden = 0.15f;

        public const string AbsturzGesendet = "A crash report was sent to the team.";

        /// <summary>
        /// Read by CreateParams, ShowWithoutActivation and IniSetze. CreateParams is only consulted
        /// when the window handle is created, so these flags must be set before that happens.
        /// </summary>
        public static bool Bildschirmlos;
        public static bool Unsichtbar;
        /// <summary>
        /// Basis and Laufzeit both get Orte.Wurzel in the constructor, so world roots, log folders,
        /// session files and launcher.ini all hang off one folder.
        /// </summary>
        public readonly string Basis;
        public readonly string Laufzeit;
        public readonly string IniPfad;
        /// <summary>
        /// Holds every setting from launcher.ini. Keys use the default case-sensitive comparer, and
        /// IniSetze writes the file back from this dictionary alone.
        /// </summary>
        private readonly Dictionary<string, string> ini = new Dictionary<string, string>();
        public Bereich Test;
        public Bereich Live;
        public Bereich Dev;
        /// <summary>
        /// Always refers to one of Test, Live or Dev, chosen in the constructor.
        /// </summary>
        public Bereich Aktiv;
        private readonly List<Seite> seiten = new List<Seite>();
        private readonly List<Verweis> verweise = new List<Verweis>();
        private Seite aktuelleSeite;
        private Seite letzteSpielseite;
        private WeltZeile zeileTest;
        private WeltZeile zeileLive;
        private WeltZeile zeileDev;
        private Verweis zurueck;
        private Schriftfeld kopfTitel;
        private Schriftfeld weltEtikett;
        private Schriftfeld zustandText;
        private Schriftfeld dienstText;
        private Schriftfeld fussText;
        private Balken fussBalken;
        private Wahl wWerkzeugWelt;
        private Flaeche pFuss;
        private Flaeche pLeiste;
        private Bitmap chromeStart;
        private Bitmap chromeWelten;
        private Bitmap chromeWerkzeug;
        private volatile bool weltenSichtbar;
        private volatile bool startSichtbar;
        private int beschaeftigt;
        private readonly Stopwatch sageUhr = new Stopwatch();
        private Zustand zustand = Zustand.Leer();
        private readonly Dictionary<Bereich, Stopwatch> statusUhren = new Dictionary<Bereich, Stopwatch>();

        private readonly Dictionary<Bereich, string> statusLetzte = new Dictionary<Bereich, string>();
        private readonly Dictionary<Bereich, Stopwatch> kontoUhren = new Dictionary<Bereich, Stopwatch>();
        private readonly Dictionary<Bereich, KontoLage> kontoLetzte = new Dictionary<Bereich, KontoLage>();
        private int holt;
        public static bool ClientAusblenden;
        private Knopf bSpielen;
        private Knopf bZweites;
        private Haken hAutostart;

        private NeuigkeitenAnsicht neuigkeiten;
        private Verweis vAlleNeuigkeiten;
        private Verweis vNeuigkeitenZurueck;
        private NeuigkeitenAnsicht neuigkeitenAlle;
        private Knopf bBetreten;
        private Verweis vWeltenZurueck;
        private Schriftfeld weltenWer;
        private Schriftfeld weltenHinweis;
        private Schriftfeld weltenText;
        private Balken weltenBalken;
        private string weltenNotiz = "";
        private Schriftfeld weltenTasten;
        private readonly Dictionary<int, Process> weitereFenster = new Dictionary<int, Process>();
        public string LetzteClientzeile;
        public string LetzteSperre;
        public static string SpracheVorgabe;
        private Flaeche pAnmeldung;
        private Ueberschrift kAnmeldung;
        private Schriftfeld lFeld1;
        private Schriftfeld lFeld2;
        private Schriftfeld lFeld3;
        private Schriftfeld lEinladung;
        private Schriftfeld kontoMeldung;
        private Schriftfeld kontoName;
        private Schriftfeld lOhneKonto;
        private Schriftfeld lRegistrierung;
        private Eingabe eFeld1;
        private Eingabe eFeld2;
        private Eingabe eFeld3;
        private Eingabe eEinladung;
        private Haken hBleiben;
        private Knopf bKontoAktion;
        private Verweis vWechsel;
        private Verweis vAbmelden;
        private Verweis vPasswort;
        private Anzeige anzeige;

        private readonly List<Control> anzeigeElemente = new List<Control>();
        private KontoLage kontoLageFelder;
        private Bereich kontoLageWelt;
        private Schriftfeld lEmail;
        private Schriftfeld lCode;
        private Schriftfeld lEmailText;

        private Schriftfeld lEmailAdresse;
        private Schriftfeld lEmailStand;
        private Schriftfeld lPflicht;
        private Schriftfeld lDatenschutz;
        private Eingabe eEmail;
        private Eingabe eCode;
        private Verweis vVergessen;
        private Verweis vEmail;
        private Verweis vNochmal;
        private Verweis vAdresse;
        private Bereich anzeigeWelt;
        private bool emailZeilen;
        private string vergessenKennung = "";
        private bool emailPasswortVerlangt;
        private DateTime sendeRuheBis = DateTime.MinValue;
        private Anzeige sendeRuheFuer;
        private System.Windows.Forms.Timer sendeTakt;
        public Aktualisierer update;
        private Flaeche pUpdate;
        private Schriftfeld uTitel;
        private Schriftfeld lNeuigkeitenTitel;
        private Licht uLicht;
        private int neuigkeitenGezeigt = -1;
        private bool neuigkeitenFehlenGezeigt;
        private Knopf bReparieren;
        private Knopf bBerichtKopieren;
        private Knopf bBerichtDatei;
        private Knopf bBerichtZu;
        private Schriftfeld uSumme;
        private LogAnsicht uListe;
        private Reparaturbericht berichtOffen;
        private int berichtGezeigt;
        private int berichtZu;
        private bool berichtGezeigtFertig;
        private Aktualisierer.Lage letzteLage;
        private KontoLage bildLage;
        private bool letzteErst;
        private readonly List<KopfKnopf> kopf = new List<KopfKnopf>();
        private KopfKnopf kDiscord;
        private KopfKnopf kEinstellungen;
        private KopfKnopf kKlein;
        private KopfKnopf kSchliessen;

        private ToolTip tipp;

        private static string discordEinladung;
        private Schriftfeld fVersion;
        private Kontokarte kontokarte;
        private Knopf bKonto;
        private Menue kontoMenue;
        private Lagefeld lagefeld;
        private Serverzeile serverzeile;
        private Hinweisband band;
        private bool blendeInnen;
        private int menueZuUm;
        private string spalteKnapp = "";

        private Sprachraster sprachraster;

        private Optionskarte kOptSprache;

        private Optionskarte kOptSpiel;
        private Optionskarte kOptKonto;
        private Haken hAbsturzOption;
        private Schriftfeld lOptVersion;
        private Schriftfeld lOptLauncher;
        private Schriftfeld lOptReparieren;
        private Schriftfeld lOptAbsturz;
        private Knopf bOptPasswort;
        private Knopf bOptEmail;
        private Knopf bOptMelden;
        private Knopf bOptAbmelden;
        private Verweis vOptionenZurueck;
        private int optionenVon;
        private volatile string launcherKennung = "";
        private Blende blende;
        private bool blendeWartet;
        private bool blendeLaeuft;
        private int blendeNr;
        private List<Neuigkeit> bildNeuigkeiten;
        private Empfaenger empfaenger;
        private Meldefenster offeneMeldung;
        private Bereich spielWelt;
        private int spielPid;
        public static int SpielPidVorgabe;
        public static bool KeinSpielfenster;

        private Verweis vMelden;
        private static bool AbsturzAusProbe;
        private readonly List<Haken> absturzHaken = new List<Haken>();
        public volatile AbsturzBefund LetzterAbsturz;

        public volatile string LetzterAbsturzVersand;

        /// <summary>
        /// ReleaseCapture and SendMessage below are used together by FensterZiehen to move the
        /// borderless window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr window, int message, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr fenster);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr fenster, int art);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr fenster);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
        private static extern bool SystemParametersInfo(int aktion, int wert, out bool antwort, int art);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// ORs a fixed class-style flag into every window of this form. The extended-style flags
        /// are added only when Bildschirmlos or Unsichtbar is set, the same condition under which
        /// ShowWithoutActivation returns true.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams parameter = base.CreateParams;
                parameter.ClassStyle = parameter.ClassStyle | 131072;
                if (Bildschirmlos || Unsichtbar) {
                    parameter.ExStyle = parameter.ExStyle | 134217856;
                }
                return parameter;
            }
        }

        /// <summary>
        /// True in the same two modes that change the extended style, so the launcher can appear
        /// without taking focus from the active window.
        /// </summary>
        protected override bool ShowWithoutActivation {
            get {
                return Bildschirmlos || Unsichtbar;
            }
        }

        public Launcher(string basis) {
            string spiel, liveWurzel, masterAdresse, welt;
            Stream symbol;
            System.Windows.Forms.Timer zeitgeber;
            // The basis parameter is not read; both roots come from Orte.Wurzel.
            this.Basis = Orte.Wurzel;
            this.Laufzeit = Orte.Wurzel;
            spiel = Orte.Spiel;
            // Creates the runtime folder before launcher.ini is read or written. CreateDirectory
            // does nothing if the folder already exists.
            Directory.CreateDirectory(this.Laufzeit);
            this.IniPfad = Path.Combine(this.Laufzeit, "launcher.ini");
            // Must run before any Ini or IniZahl call below, or every world would be built from
            // fallbacks only.
            this.LadeIni();
            // Ini treats an empty value like a missing key, so a blank test_spielstand entry still
            // yields the fallback path rather than an empty argument.
            this.Test = new Bereich() { Schluessel = "test", Titel = "Test-Alpha", Wurzel = this.Basis, KonfigDatei = Path.Combine(this.Basis, "dsor.toml"), ClientHeim = spiel, SpielstandArgument = this.Ini("test_spielstand", "local-runtime/characters.sqlite"), ChatPort = this.IniZahl("test_chat", 2191), LogOrdner = Path.Combine(this.Laufzeit, "test") };
            liveWurzel = Path.Combine(this.Basis, "live");
            // By default Live is a local world under Basis/live, with its own client folder.
            this.Live = new Bereich() { Schluessel = "live", Titel = "Live", Wurzel = liveWurzel, KonfigDatei = Path.Combine(liveWurzel, "dsor.toml"), ClientHeim = Path.Combine(liveWurzel, "DSOClient2018"), SpielstandArgument = "", ChatPort = this.IniZahl("live_chat", 2291), LogOrdner = Path.Combine(this.Laufzeit, "live"), Standard = LivePorts };
            masterAdresse = this.Ini("master_adresse", "");
            // Turns the Live slot into a remote world named master, but only outside
            // SpielerFassung and only when master_adresse is non-empty. The slot keeps Standard =
            // LivePorts and an empty SpielstandArgument from the initializer above.
            if (!SpielerFassung && masterAdresse.Length > 0) {
                this.Live.Schluessel = "master";
                this.Live.Titel = "Master";
                this.Live.Wurzel = Path.Combine(this.Basis, "master");
                this.Live.KonfigDatei = Path.Combine(this.Live.Wurzel, "dsor.toml");
                this.Live.ClientHeim = spiel;
                this.Live.Entfernt = true;
                this.Live.Adresse = masterAdresse;
                this.Live.KontoUrl = this.Ini("master_konto", "");
                this.Live.Login = this.IniZahl("master_login", 2390);
                this.Live.ChatPort = this.IniZahl("master_chat", 2391);
                this.Live.LogOrdner = Path.Combine(this.Laufzeit, "master");
            }

            // Runs before Dev is built, so Dev.Adresse and Dev.KontoUrl below read the values
            // after migration.
            this.DevAdresseUmstellen();
            // Dev is always remote. Its title depends on SpielerFassung, and its login and chat
            // ports fall back to the same defaults as master.
            this.Dev = new Bereich() { Schluessel = "dev", Titel = SpielerFassung ? "BrataDex" : "Dev", Wurzel = this.Basis, KonfigDatei = Path.Combine(this.Basis, "dev", "dsor.toml"), ClientHeim = spiel, SpielstandArgument = "", LogOrdner = Path.Combine(this.Laufzeit, "dev"), Entfernt = true, Adresse = this.Ini("dev_adresse", DevVorgabe), KontoUrl = this.Ini("dev_konto", ""), Login = this.IniZahl("dev_login", 2390), ChatPort = this.IniZahl("dev_chat", 2391), SitzungsDatei = Path.Combine(this.Laufzeit, "sitzung-dev.dat") };
            this.Test.SitzungsDatei = Path.Combine(this.Laufzeit, "sitzung-test.dat");
            // The session file name follows the master override. Example: with master_adresse set,
            // Entfernt is true and the file becomes sitzung-master.dat.
            this.Live.SitzungsDatei = Path.Combine(this.Laufzeit, this.Live.Entfernt ? "sitzung-master.dat" : "sitzung-live.dat");
            this.Test.LadePorts();
            this.Live.LadePorts();
            this.Dev.LadePorts();
            // Stored world key, defaulting to the Test key.
            welt = this.Ini("welt", Test.Schluessel);
            // SpielerFassung always picks Dev. Otherwise a stored key equal to Live's key picks
            // Live, but only if Live.Eingerichtet is true. A stored dev key, or any Live that is
            // remote, picks Dev, and everything else picks Test. Example: with the master override
            // the default "test" still lands on Dev, because Live.Entfernt is true, so Test is
            // never the starting world then.
            this.Aktiv = SpielerFassung ? Dev : welt == Live.Schluessel && Live.Eingerichtet ? Live : (welt == Dev.Schluessel || Live.Entfernt ? Dev : Test);
            // A SpracheVorgabe set before construction wins over the stored language; "de" is used
            // when neither is given.
            Sprache.Setze(SpracheVorgabe ?? this.Ini("sprache", "de"));
            this.Text = "BrataDex";
            // A missing resource returns null and leaves the default icon. An ArgumentException
            // from the Icon constructor is swallowed with the same result, and the stream is
            // disposed in both cases.
            try {
                symbol = typeof(Launcher).Assembly.GetManifestResourceStream("RtD.Icon");
                try {
                    if (symbol != null) {
                        this.Icon = new Icon(symbol);
                    }
                }
                finally {
                    if (symbol != null) {
                        symbol.Dispose();
                    }
                }
            }
            catch (ArgumentException) {
            }
            // Turns off WinForms' own rescaling; every size below comes from Theme.R and Theme.S
            // instead.
            this.AutoScaleMode = AutoScaleMode.None;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = Theme.R(0, 0, BreiteLogisch, HoeheLogisch).Size;
            this.DoubleBuffered = true;
            this.BackColor = Theme.Nacht;
            this.ForeColor = Theme.Pergament;
            this.Font = Theme.Text(13f, FontStyle.Regular);
            // BaueRahmen must come first: it creates pFuss and pLeiste, which the TabIndex lines
            // below use, and it reads the three worlds' titles.
            this.BaueRahmen();
            this.BaueStartseite();
            this.BaueWelten();
            if (SpielerFassung) {
                this.BaueNeuigkeitenSeite();
            }
            this.BaueOptionen();
            this.BewegungEinrichten();
            MeldenBauen();
            // High tab indices put the footer and the bar after the other top-level controls in
            // keyboard order.
            this.pFuss.TabIndex = 100;
            this.pLeiste.TabIndex = 101;
            // aktuelleSeite is still null here, so ZeigeSeite calls SeiteSetzen directly without
            // going through Ueberblenden.
            this.ZeigeSeite(SeiteStart);
            this.WeltGewaehlt();
            // Without Bildschirmlos, ZeitgeberTick runs every 1.5 seconds and FensterAktiviert
            // runs once the window is first shown.
            if (!Bildschirmlos) {
                zeitgeber = new System.Windows.Forms.Timer() { Interval = 1500 };
                zeitgeber.Tick += ZeitgeberTick;
                zeitgeber.Start();
                this.Shown += FensterAktiviert;
            }
        }

        /// <summary>
        /// One-time migration, marked done by dev_vorgabe = "2". A dev_adresse set to the loopback
        /// address is replaced by DevVorgabe, and a dev_konto on the loopback address is cleared.
        /// In Bildschirmlos or Unsichtbar mode IniSetze does not persist the marker, so the
        /// migration runs again on the next start.
        /// </summary>
        private void DevAdresseUmstellen() {
            // einmalig, danach hier ausgestiegen
            if (this.Ini("dev_vorgabe", "") == "2") {
                return;
            }
            if (this.Ini("dev_adresse", "") == "127.0.0.1") {
                this.IniSetze("dev_adresse", Launcher.DevVorgabe);
                if (this.Ini("dev_konto", "").StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase)) {
                    this.IniSetze("dev_konto", "");
                }
            }
            this.IniSetze("dev_vorgabe", "2");
        }

        /// <summary>
        /// A missing file leaves the dictionary empty, so every read falls back. Lines are split at
        /// the first '=', with key and value trimmed. Lines with no '=' or starting with '=' are
        /// skipped, and a later duplicate key overwrites an earlier one. Example: "a = b=c" gives
        /// key "a" and value "b=c".
        /// </summary>
        private void LadeIni() {
            if (!File.Exists(this.IniPfad)) {
                return;
            }
            int gleich;
            foreach (string zeile in File.ReadAllLines(this.IniPfad, new UTF8Encoding(false))) {
                gleich = zeile.IndexOf('=');
                if (gleich > 0) {
                    this.ini[zeile.Substring(0, gleich).Trim()] = zeile.Substring(gleich + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A missing key and an empty value both return the fallback, so a blank entry in the file
        /// cannot override a default.
        /// </summary>
        public string Ini(string key, string fallback) {
            string wert;
            if (!this.ini.TryGetValue(key, out wert) || wert.Length <= 0) {
                return fallback;
            }
            return wert;
        }

        /// <summary>
        /// Parses the Ini value as an int. Text that is not numeric or is out of Int32 range
        /// returns the fallback, and so do missing or empty keys, since Ini then gives "". Example:
        /// "2390x" yields the fallback.
        /// </summary>
        public int IniZahl(string key, int fallback) {
            int zahl;
            if (!Int32.TryParse(this.Ini(key, ""), out zahl)) {
                return fallback;
            }
            return zahl;
        }

        /// <summary>
        /// The dictionary is updated in every mode; only the file write is skipped when
        /// Bildschirmlos or Unsichtbar is set. The whole file is rebuilt from parsed pairs, so
        /// lines LadeIni skipped are not written back.
        /// </summary>
        public void IniSetze(string key, string value) {
            this.ini[key] = value;
            if (Bildschirmlos || Unsichtbar) {
                return;
            }
            try {
                File.WriteAllLines(this.IniPfad, this.ini.Select(delegate(KeyValuePair<string, string> kv) { return kv.Key + "=" + kv.Value; }).ToArray(), new UTF8Encoding(false));
            }
            catch (IOException) {
                // Nur ein Komfortwert, ein Schreibfehler wird uebergangen.
            }
        }

        // ---- Aufbau ----
        private void BaueRahmen() {
            this.BaueKopf();
            this.zurueck = new Verweis() { Text = "Zurück", Symbol = "sym_links", Bounds = Theme.R(14, 10, 90, 26), Visible = false };
            // Returns to the page stored in letzteSpielseite, looked up by its index in seiten.
            this.zurueck.Click += delegate { this.ZeigeSeite(this.seiten.IndexOf(this.letzteSpielseite)); };
            this.Controls.Add(this.zurueck);
            this.kopfTitel = new Schriftfeld() { Bounds = Theme.R(110, 8, 380, 30), Schrift = Theme.Titel(17f, true), Farbe = Theme.Gold, Umbruch = false, Waagerecht = StringAlignment.Center, Senkrecht = StringAlignment.Center, Visible = false };
            this.Controls.Add(this.kopfTitel);
            this.weltEtikett = new Schriftfeld() { Bounds = Theme.R(492, 8, 56, 30), Schrift = Theme.Text(13f, FontStyle.Bold), Farbe = Theme.LabelMatt, Umbruch = false, Waagerecht = StringAlignment.Far, Senkrecht = StringAlignment.Center, Text = "Welt", Visible = false };
            this.Controls.Add(this.weltEtikett);
            this.wWerkzeugWelt = new Wahl() { Bounds = Theme.R(556, 6, 266, 34), Visible = false };
            // The order Test, Live, Dev must match the index mapping in the handler below.
            this.wWerkzeugWelt.Werte.AddRange(new string[] { this.Test.Titel, this.Live.Titel, this.Dev.Titel });
            this.wWerkzeugWelt.Geaendert += delegate { this.WaehleWelt(this.wWerkzeugWelt.Index == 0 ? this.Test : (this.wWerkzeugWelt.Index == 1 ? this.Live : this.Dev)); };
            this.Controls.Add(this.wWerkzeugWelt);
            // Tool links are laid out left to right on one row. Each x advances by that link's own
            // width, so names and breiten must stay the same length and in the same order.
            string[] namen = new string[] { "Server", "Protokolle", "Figuren", "Konsole", "Regeln", "Einstellungen" };
            int[] breiten = new int[] { 62, 84, 68, 70, 62, 108 };
            int x = Theme.S(16d);
            int y = Theme.S(524d);
            int hoehe = Theme.S(22d);
            int i;
            Verweis verweis;
            for (i = 0; i < namen.Length; i++) {
                // The for-loop variable i is shared across iterations in C#, so each click handler
                // needs its own copy. Link i opens page i + 1, e.g. "Protokolle" at i = 1 opens
                // page 2.
                int nr = i + 1;
                verweis = new Verweis() { Text = namen[i], Bounds = new Rectangle(x, y, Theme.S(breiten[i]), hoehe), Visible = false };
                verweis.Click += delegate { this.ZeigeSeite(nr); };
                this.Controls.Add(verweis);
                this.verweise.Add(verweis);
                x += Theme.S(breiten[i]);
            }
            // Uses ClientSize, which the constructor sets before BaueRahmen; the panel spans the
            // full width from FussStartY to the bottom.
            this.pFuss = new Flaeche() { Bounds = new Rectangle(0, Theme.S(FussStartY), this.ClientSize.Width, this.ClientSize.Height - Theme.S(FussStartY)) };
            this.Controls.Add(this.pFuss);
            this.BaueFuss();
            this.pLeiste = new Flaeche() { Bounds = new Rectangle(0, Theme.S(LeisteY), this.ClientSize.Width, this.ClientSize.Height - Theme.S(LeisteY)), Visible = false };
            this.Controls.Add(this.pLeiste);
            this.zustandText = new Schriftfeld() { Bounds = Theme.R(22, 7, 400, 18), Schrift = Theme.Text(13f, FontStyle.Bold), Farbe = Theme.LabelHell, Umbruch = false, Senkrecht = StringAlignment.Center };
            this.pLeiste.Controls.Add(this.zustandText);
            this.dienstText = new Schriftfeld() { Bounds = Theme.R(424, 7, 130, 18), Schrift = Theme.Text(11f, FontStyle.Regular), Farbe = Theme.LabelMatt, Umbruch = false, Waagerecht = StringAlignment.Far, Senkrecht = StringAlignment.Center };
            this.pLeiste.Controls.Add(this.dienstText);
            this.fussBalken = new Balken() { Bounds = Theme.R(14, 28, 546, 32) };
            this.pLeiste.Controls.Add(this.fussBalken);
            this.fussText = new Schriftfeld() { Bounds = Theme.R(22, 63, 532, 18), Umbruch = false, Senkrecht = StringAlignment.Center, Schrift = Theme.Text(11f, FontStyle.Regular), Farbe = Theme.LabelMatt };
            this.pLeiste.Controls.Add(this.fussText);
            // A missing or empty autostart entry counts as on. Toggling it saves the new value and
            // redraws the current state.
            this.hAutostart = new Haken() { Text = "Server und Chat mitstarten", Bounds = Theme.R(584, 8, 290, 24), An = this.Ini("autostart", "1") == "1" };
            this.hAutostart.Geaendert += delegate {
                this.IniSetze("autostart", this.hAutostart.An ? "1" : "0");
                this.ZustandAnzeigen(this.zustand);
            };
            this.pLeiste.Controls.Add(this.hAutostart);
            this.bZweites = new Knopf() { Text = "Weiteres Fenster", Bounds = Theme.R(584, 38, 290, 42), Schriftgroesse = 13f, Visible = false };
            // The extra-window button calls SpielStarten with true.
            this.bZweites.Click += delegate { this.SpielStarten(true); };
            this.pLeiste.Controls.Add(this.bZweites);
        }

        /// <summary>
        /// Picks the background style from the current page's key. No page yet, or "spielen", gives
        /// Start; welten, neuigkeiten and optionen give Welten; any other key gives Werkzeug.
        /// </summary>
        private Grund AktuellerGrund {
            get {
                if (this.aktuelleSeite == null || this.aktuelleSeite.Schluessel == "spielen") {
                    return Grund.Start;
                }
                if (this.aktuelleSeite.Schluessel == "welten" || this.aktuelleSeite.Schluessel == "neuigkeiten" || this.aktuelleSeite.Schluessel == "optionen") {
                    return Grund.Welten;
                }
                return Grund.Werkzeug;
            }
        }

        private Bitmap BaueChrome(Grund art) {
            return this.SpielerChrome(art);
        }

        /// <summary>
        /// Keeps one cached bitmap per background style and rebuilds it only when it is missing or
        /// no longer matches the client size. base is not called, so the bitmap alone fills the
        /// background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            Grund grund = this.AktuellerGrund;
            Bitmap bitmap = grund == Grund.Start ? this.chromeStart : (grund == Grund.Welten ? this.chromeWelten : this.chromeWerkzeug);
            if (bitmap == null || bitmap.Width != this.ClientSize.Width || bitmap.Height != this.ClientSize.Height) {
                bitmap = this.BaueChrome(grund);
                if (grund == Grund.Start) {
                    this.chromeStart = bitmap;
                }
                else if (grund == Grund.Welten) {
                    this.chromeWelten = bitmap;
                }
                else {
                    this.chromeWerkzeug = bitmap;
                }
            }
            e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
        }

        // ---- Fenster ziehen ----
        private void FensterZiehen() {
            Launcher.ReleaseCapture();
            Launcher.SendMessage(this.Handle, 161, 2, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only a left press in the band above Theme.S(46), the same logical 46 as SeiteY above
            // the pages, starts a window drag.
            if (e.Button == MouseButtons.Left && e.Y < Theme.S(46d)) {
                this.FensterZiehen();
            }
        }

        /// <summary>
        /// A page's position in seiten is the number ZeigeSeite uses for it, so the order of
        /// NeueSeite calls fixes the page numbers.
        /// </summary>
        private Seite NeueSeite(string schluessel, string titel) {
            Seite seite = new Seite() { Titel = titel, Schluessel = schluessel, Bounds = Theme.R(SeiteX, SeiteY, SeiteB, SeiteH), Visible = false };
            this.Controls.Add(seite);
            this.seiten.Add(seite);
            return seite;
        }

        /// <summary>
        /// Goes through Ueberblenden only when a page is already shown and the target index
        /// differs. The first call, or a request for the page already shown, calls SeiteSetzen
        /// right away.
        /// </summary>
        public void ZeigeSeite(int nr) {
            if (this.aktuelleSeite != null && this.seiten.IndexOf(this.aktuelleSeite) != nr) {
                this.Ueberblenden(null, delegate { this.SeiteSetzen(nr); });
                return;
            }
            this.SeiteSetzen(nr);
        }
    }
}

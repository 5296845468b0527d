/*
 * Keeps a local game folder in step with a state published by an update server. A worker thread
 * runs Schleife, which calls Durchlauf again and again and backs off after failures. Each run
 * reads a header and a gzip file list, compares the local files by size, recorded write time and
 * checksum, deletes files the list does not name, and downloads missing or damaged content on
 * eight threads. It then writes its record files in a fixed order: dateien.txt, then liste.gz,
 * then stand.txt, so stand.txt only names a state whose files are already in place. A second
 * thread fetches signed news on its own schedule. The UI reads state only through Schnappschuss,
 * which copies the fields guarded by sperre into a Bild; the launcher can also swap its own
 * executable and exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrataDex
{
    /// <summary>
    /// Prüft, lädt und repariert. Läuft in einem eigenen Faden, die Oberfläche
    /// liest den Stand nur über den Schnappschuss.
    ///
    /// Jedes Byte ist geprüft, bevor es an seinem Ort steht. Die Übertragung
    /// großer Stücke geht in ein .teil, ersetzt wird per MoveFileEx. Eine Datei,
    /// die der Server nicht kennt, wird gelöscht.
    /// </summary>
    internal sealed class Aktualisierer
    {
        // Anzahl gleichzeitiger Ladefäden.
        private const int Faeden = 8;

        /// <summary>
        /// One MiB. Downloads whose transfer length is below this are held in memory; larger ones
        /// go through a .teil file. An existing log file larger than this is started afresh.
        /// </summary>
        private const long GrossAb = 1024 * 1024;
        /// <summary>
        /// Headroom of 100 MiB that Laden adds to the bytes it needs before it compares against
        /// free disk space.
        /// </summary>
        private const long Reserve = 100L * 1024 * 1024;
        /// <summary>
        /// Flag for MoveFileExW so that an existing destination is replaced instead of making the
        /// move fail.
        /// </summary>
        private const uint MOVEFILE_REPLACE_EXISTING = 1;
        /// <summary>
        /// Base interval for both loops: five minutes between successful checks, with Schleife
        /// adding up to a minute of jitter either way.
        /// </summary>
        private static readonly TimeSpan Abfrage = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Guards every field the UI can see through Schnappschuss, and ratenPunkte; the worker
        /// thread takes it for each multi-field update.
        /// </summary>
        private readonly object sperre = new object();
        /// <summary>
        /// Wakes Schleife early from its pause. AutoResetEvent releases a single wait per Set and
        /// then resets itself.
        /// </summary>
        private readonly AutoResetEvent anstoss = new AutoResetEvent(false);
        /// <summary>
        /// Pairs of (elapsed milliseconds on uhr, bytes loaded) for the speed estimate, touched
        /// only under sperre. Setze clears them on every state change.
        /// </summary>
        private readonly List<KeyValuePair<long, long>> ratenPunkte =
            new List<KeyValuePair<long, long>>();
        /// <summary>
        /// A monotonic clock for the rate samples, so the speed does not jump when the wall clock
        /// is adjusted.
        /// </summary>
        private readonly Stopwatch uhr = Stopwatch.StartNew();

        // ---- der Stand für die Oberfläche ---------------------------------

        public enum Lage
        {
            /// <summary>
            /// Beginn is the state before the first run; Bereit is reached only after a run
            /// completes or the offline path finds nothing missing.
            /// </summary>
            Beginn, Prueft, Anmeldung, Laedt, Wartet, Fehler, LauncherNeu, Bereit
        }

        /// <summary>
        /// A plain copy of the state for the UI. Schnappschuss fills it once, and nothing links it
        /// back to the live fields.
        /// </summary>
        public sealed class Bild
        {
            public Lage Lage;
            public UpdateArt Art;
            public bool Erstinstallation;
            /// <summary>
            /// Geladen and Gesamt count transfer bytes, which are compressed when an entry is
            /// packed; DateienFertig and DateienGesamt count files checked or placed.
            /// </summary>
            public long Geladen, Gesamt, DateienFertig, DateienGesamt;
            /// <summary>
            /// Whole MiB, truncated by the integer division in Schnappschuss; these are filled from
            /// an UpdateFehler carrying PlatteVoll numbers.
            /// </summary>
            public long NoetigMb, FreiMb;
            /// <summary>
            /// Filled only while Lage is Laedt and at least half a second of samples exists;
            /// otherwise they stay zero.
            /// </summary>
            public double MbProSekunde;
            public int SekundenRest;

            // Neuigkeiten: ein eigener Strang, kein Stillstand der
            // Aktualisierung.
            public int NeuigkeitenNummer;
            /// <summary>
            /// Raised on every fetch attempt, successful or not, so the UI can tell that an attempt
            /// finished even when NeuigkeitenNummer did not change.
            /// </summary>
            public int NeuigkeitenVersuche;
            public bool NeuigkeitenFehlen;

            // Nach einem Fehler: wann der nächste Anlauf geplant ist,
            // in Sekunden von jetzt an.
            public int NochmalIn;

            // Der Bericht dieses Durchlaufs, nur bei Reparatur oder wenn
            // bei gleichem Stand etwas fehlt. Im Schnappschuss, weil die
            // Oberfläche nirgends in den Faden hineingreifen darf.
            public Reparaturbericht Bericht;

            /// <summary>
            /// The progress fraction. While downloading it is computed from bytes, otherwise from
            /// files; it is clamped to 1 and is 0 when the total is 0. Example: 30 MiB of 120 MiB
            /// loaded gives 0.25.
            /// </summary>
            public double Anteil
            {
                get
                {
                    if (Lage == Lage.Laedt)
                        return Gesamt > 0
                            ? Math.Min(1.0, (double)Geladen / Gesamt) : 0;
                    return DateienGesamt > 0
                        ? Math.Min(1.0, (double)DateienFertig / DateienGesamt) : 0;
                }
            }
            /// <summary>
            /// Empty unless a repair finished less than ten seconds ago; see ergebnisBis.
            /// </summary>
            public string Ergebnis = "";
            public string Technik = "";

            // Die installierte Version.
            public string Version = "";
        }

        /// <summary>
        /// The detail text passed to the last Setze that changed lage or art.
        /// </summary>
        private string technik = "";
        private string ergebnis = "";
        private Lage lage = Lage.Beginn;
        private UpdateArt art = UpdateArt.KeineVerbindung;
        /// <summary>
        /// geladen and fertig are changed by loader and hashing threads through Interlocked;
        /// gesamt, alle, noetig and frei are written under sperre.
        /// </summary>
        private long geladen, gesamt, fertig, alle, noetig, frei;
        private bool erstinstallation;
        /// <summary>
        /// 1 when a repair is requested. It is swapped atomically so a request made during a run is
        /// kept for the next one rather than lost.
        /// </summary>
        private int reparaturWunsch;
        /// <summary>
        /// UTC time of the next planned attempt after a failure; MinValue means none. Setze resets
        /// it, so Schleife sets it after calling Setze.
        /// </summary>
        private DateTime nochmalUm = DateTime.MinValue;
        /// <summary>
        /// UTC time until which ergebnis is shown, ten seconds after a repair finishes.
        /// </summary>
        private DateTime ergebnisBis = DateTime.MinValue;
        /// <summary>
        /// True until a Durchlauf completes. While true, an unchanged header still leads to a full
        /// comparison instead of the early return.
        /// </summary>
        private bool ersterLauf = true;
        /// <summary>
        /// The raw stand.txt bytes as last read from or written to disk. They are read from disk
        /// only while this is null, and set to null again when the header in them is rejected.
        /// </summary>
        private byte[] gespeicherterStand;
        /// <summary>
        /// Written by the worker thread and read by Schnappschuss; volatile so the reader sees the
        /// latest reference.
        /// </summary>
        private volatile string installiert = "";

        // Der Bericht. Der Faden schreibt ein neues Objekt, die Oberfläche
        // holt es über den Schnappschuss, beides unter derselben Sperre,
        // also nie ein halb geschriebener Bericht.
        private int berichtNummer;
        /// <summary>
        /// The latest report copy for the UI. It is replaced as a whole under sperre and never
        /// edited in place.
        /// </summary>
        private Reparaturbericht bericht;
        /// <summary>
        /// Die Folge, an der der Selbstersatz gescheitert ist. Für dieselbe
        /// Folge gibt es erst nach einer Stunde einen neuen Versuch, ein
        /// anderer Launcher kommt auch vorher.
        /// </summary>
        private string launcherFehlSha;
        /// <summary>
        /// Time from which a failed launcher checksum may be tried again; a different checksum is
        /// tried at once regardless of this.
        /// </summary>
        private DateTime launcherNochmalUm = DateTime.MinValue;

        /// <summary>
        /// Path to a short English reason for each file whose download failed. Loader threads write
        /// it and BerichtAbschliessen reads it; Durchlauf clears it before each load.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> ladeFehler =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The worker thread running Schleife, created once by Start.
        /// </summary>
        private Thread faden;

        /// <summary>
        /// Read under sperre, like every other field the UI sees.
        /// </summary>
        public Lage Zustand
        {
            get { lock (sperre) return lage; }
        }

        /// <summary>
        /// A shortcut for Zustand == Lage.Bereit under the same lock.
        /// </summary>
        public bool IstBereit
        {
            get { lock (sperre) return lage == Lage.Bereit; }
        }

        /// <summary>
        /// Der Zustand des Standes als Bild, unter der Sperre kopiert, denn
        /// die Oberfläche darf nirgends in den Faden hineingreifen.
        /// </summary>
        public Bild Schnappschuss()
        {
            // Everything is copied under one lock, so the Bild never mixes two states. The
            // counters changed with Interlocked are read the same way to get whole 64-bit values.
            lock (sperre)
            {
                var b = new Bild
                {
                    Lage = lage,
                    Art = art,
                    Erstinstallation = erstinstallation,
                    Technik = technik,
                    Geladen = Interlocked.Read(ref geladen),
                    Gesamt = gesamt,
                    DateienFertig = Interlocked.Read(ref fertig),
                    DateienGesamt = alle,
                    NoetigMb = noetig / (1024 * 1024),
                    FreiMb = frei / (1024 * 1024),
                    Bericht = bericht,
                    NeuigkeitenNummer = Volatile.Read(ref neuigkeitenNummer),
                    NeuigkeitenVersuche = Volatile.Read(ref neuigkeitenVersuche),
                    NeuigkeitenFehlen = neuigkeitenFehlen
                };
                // installiert is volatile and set outside the lock, so this reads the latest
                // version string.
                b.Version = installiert;
                // The result text is only passed on within its ten-second window.
                if (DateTime.UtcNow < ergebnisBis)
                    b.Ergebnis = ergebnis;
                // Seconds until the retry, rounded up. Example: 4.2 s left shows as 5, so the
                // display reaches 0 only when the time is due.
                if (nochmalUm > DateTime.UtcNow)
                    b.NochmalIn = (int)Math.Ceiling(
                        (nochmalUm - DateTime.UtcNow).TotalSeconds);

                // Samples are added only when Schnappschuss is called during a download, so how
                // often the UI polls sets the sample density.
                if (lage == Lage.Laedt)
                {
                    // Die Rate wird über die letzten 8 Sekunden gemittelt.
                    var jetzt = uhr.ElapsedMilliseconds;
                    // A sample is added on every call while loading, so the list reflects the
                    // recent transfer pace.
                    ratenPunkte.Add(new KeyValuePair<long, long>(jetzt, b.Geladen));
                    while (ratenPunkte.Count > 2 && jetzt - ratenPunkte[0].Key > 8000) ratenPunkte.RemoveAt(0);
                    // The oldest sample left is the start of the averaging window.
                    var ab = ratenPunkte[0];
                    // Spans under half a second are skipped, because the first bursts would give
                    // wild rates.
                    if (jetzt - ab.Key > 500)
                    {
                        // Bytes per second over the window. Example: 20 MiB gained over 4000 ms
                        // gives 5 MiB/s.
                        double bps = (b.Geladen - ab.Value) * 1000.0 / (jetzt - ab.Key);
                        b.MbProSekunde = bps / (1024.0 * 1024.0);
                        // Remaining bytes divided by the rate, capped to int range. Example: 100
                        // MiB left at 5 MiB/s gives 20 s. Rates of one byte per second or less
                        // leave the estimate at 0.
                        if (bps > 1)
                            b.SekundenRest = (int)Math.Min(
                                int.MaxValue, Math.Max(0L, gesamt - b.Geladen) / bps);
                    }
                }
                return b;
            }
        }

        /// <summary>Die Schalter, mit denen der Launcher gestartet wurde.</summary>
        public string[] Startschalter = new string[0];
        /// <summary>
        /// Supplies the bearer token for downloads that need one; the default returns null, and
        /// then no Authorization header is sent.
        /// </summary>
        public Func<string> Token = () => null;
        /// <summary>
        /// Polled before files or the launcher are replaced; the default reports that no game is
        /// running.
        /// </summary>
        public Func<bool> SpielLaeuft = () => false;

        /// <summary>
        /// Der Strang der Neuigkeiten. Getrennt von Laden und Abgleich, weil
        /// er von beiden nichts braucht.
        /// </summary>
        private readonly AutoResetEvent neuigkeitenAnstoss = new AutoResetEvent(false);
        /// <summary>
        /// Set after every fetch attempt to whether it failed. Durchlauf reads it to wake the news
        /// thread after a successful run.
        /// </summary>
        private volatile bool neuigkeitenFehlen;
        /// <summary>
        /// Raised when new news bytes were stored, so the UI can tell it must reload the file.
        /// </summary>
        private int neuigkeitenNummer;
        private int neuigkeitenVersuche;
        /// <summary>
        /// Runs forever on its own background thread. A failure never reaches Schleife, and
        /// Schleife never waits on it.
        /// </summary>
        private void NeuigkeitenSchleife()
        {
            int versuch = 0;
            while (true)
            {
                bool ok = NeuigkeitenHolen();
                // Nach Fehlschlägen 20, 40, 80, 160 Sekunden, höchstens
                // fünf Minuten.
                versuch = ok ? 0 : Math.Min(versuch + 1, 5);
                // The failure count is capped at five, where 10 << 5 = 320 s is cut to 300. A
                // success resets it to zero, and the wait goes back to Abfrage.
                var zeit = ok ? Abfrage : TimeSpan.FromSeconds(Math.Min(300, 10 << versuch));
                // Anstossen or Durchlauf can end this wait early with neuigkeitenAnstoss.
                neuigkeitenAnstoss.WaitOne(zeit);
            }
        }

        /// <summary>Prüfung anstoßen: neu listen, vergleichen und nachladen.</summary>
        public void Anstossen()
        {
            // Wakes the update loop.
            anstoss.Set();
            // Also wakes the news loop, so one request refreshes both.
            neuigkeitenAnstoss.Set();
        }

        public void Start()
        {
            // A background thread, so it never keeps the process alive on exit.
            faden = new Thread(Schleife) { IsBackground = true, Name = "Aktualisierung" };
            faden.Start();
            // Die Neuigkeiten laufen in einem eigenen Strang, der so lebt wie
            // die Aktualisierung. Sie blockieren die Anlaufprüfung und die
            // Spielstarts nie, weil nichts von beidem hierauf wartet.
            new Thread(NeuigkeitenSchleife)
                { IsBackground = true, Name = "Neuigkeiten" }.Start();
        }
        public void Reparieren()
        {
            // The flag is set before the event, so the woken loop already sees the request when it
            // swaps the flag.
            Interlocked.Exchange(ref reparaturWunsch, 1);
            anstoss.Set();
        }

        // ---- Stand setzen ---------------------------------------------------

        private void Setze(Lage neu, UpdateArt welche = UpdateArt.KeineVerbindung, string text = "")
        {
            // Changes the visible state, updates the text, clears the retry countdown and restarts
            // the rate samples under one lock.
            lock (sperre)
            {
                // The same lage and art is a no-op: the text is not updated and no log line is
                // written, so repeated calls do not flood the log.
                if (lage == neu && art == welche) return;
                lage = neu;
                art = welche;
                technik = text;
                // Any new state drops a pending retry time; Schleife relies on this and sets
                // nochmalUm only after its own Setze.
                nochmalUm = DateTime.MinValue;
                // Rate samples from an earlier phase would distort the speed of the new one.
                ratenPunkte.Clear();
            }
            // The log is written outside sperre, so slow disk I/O never holds up Schnappschuss.
            Schreibe(neu + (text.Length > 0 ? " " + welche + ": " + text : ""));
        }

        // ---- Protokoll --------------------------------------------------------

        private static readonly object protokollSperre = new object();
        /// <summary>
        /// Opened lazily on the first write and kept open for the life of the object.
        /// </summary>
        private StreamWriter protokoll;

        /// <summary>
        /// Log failures from I/O or access rights are swallowed, so logging never interrupts an
        /// update.
        /// </summary>
        private void Schreibe(string zeile)
        {
            try
            {
                lock (protokollSperre)
                {
                    if (protokoll == null)
                    {
                        Directory.CreateDirectory(Orte.Protokolle);
                        var pfad = Path.Combine(Orte.Protokolle, "aktualisierung.log");
                        // An existing log larger than 1 MiB is opened with append set to false and
                        // so starts empty; a smaller one is appended to.
                        bool bestehtSchonGross = File.Exists(pfad) &&
                            new FileInfo(pfad).Length > GrossAb;
                        // AutoFlush puts each line on disk at once, so a crash or Environment.Exit
                        // keeps what was written.
                        protokoll = new StreamWriter(pfad, !bestehtSchonGross, new UTF8Encoding(false))
                        { AutoFlush = true };
                    }
                    // Local time with seconds, two spaces, then the text.
                    protokoll.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + zeile);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // ---- der Faden ---------------------------------------------------------

        private int vollZaehler;

        /// <summary>
        /// Native MoveFileExW with SetLastError, so Marshal.GetLastWin32Error can read the reason
        /// for a failed replace.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileExW(string von, string nach, uint flags);

        /// <summary>
        /// Never returns. Each turn runs one Durchlauf, sorts the outcome into a state and a pause,
        /// then waits on anstoss for at most that pause.
        /// </summary>
        private void Schleife()
        {
            int fehlschlaege = 0;
            while (true)
            {
                // Den Reparaturwunsch atomar abholen, vor der Prüfung.
                bool reparieren = Interlocked.Exchange(ref reparaturWunsch, 0) == 1;
                // The default wait is five minutes plus or minus up to a minute; Random.Next
                // excludes its upper bound, so the offset lies from -60 to 59 s.
                var pause = Abfrage + TimeSpan.FromSeconds(new Random().Next(-60, 60));
                try
                {
                    Durchlauf(reparieren);
                    // A successful run resets the backoff.
                    fehlschlaege = 0;
                }
                catch (UpdateFehler e)
                {
                    // A repair that failed is requested again, so the next turn retries it as a
                    // repair.
                    if (reparieren) Interlocked.Exchange(ref reparaturWunsch, 1);
                    // Login problems are not counted as failures and keep the normal pause; the
                    // user has to act, so rapid retries would not help.
                    if (e.Art == UpdateArt.Anmeldung || e.Art == UpdateArt.Abgelaufen)
                    {
                        Setze(Lage.Anmeldung, e.Art, e.Message);
                    }
                    else
                    {
                        fehlschlaege++;
                        // Backoff 5 << min(n-1, 5), capped at 120 s: failures 1 to 5 wait 5, 10,
                        // 20, 40 and 80 s, and later ones wait 160 s cut to 120 s.
                        pause = TimeSpan.FromSeconds(Math.Min(120, 5 << Math.Min(fehlschlaege - 1, 5)));
                        lock (sperre)
                        {
                            // Disk figures travel in the exception, so the UI can show needed and
                            // free space.
                            noetig = e.Noetig;
                            frei = e.Frei;
                        }
                        // When the exception has no message, the kind's name is shown instead.
                        Setze(Lage.Fehler, e.Art, e.Message.Length > 0 ? e.Message : e.Art.ToString());
                        // Set after Setze, because Setze resets nochmalUm.
                        lock (sperre) nochmalUm = DateTime.UtcNow + pause;
                    }
                }
                catch (Exception e)
                {
                    // Any other exception gets the same backoff. The full exception goes to the
                    // log, while the UI sees only its type name, under UpdateArt.Server.
                    fehlschlaege++;
                    pause = TimeSpan.FromSeconds(Math.Min(120, 5 << Math.Min(fehlschlaege - 1, 5)));
                    if (reparieren) Interlocked.Exchange(ref reparaturWunsch, 1);
                    Schreibe("Unerwartet: " + e);
                    Setze(Lage.Fehler, UpdateArt.Server, e.GetType().Name);
                    lock (sperre) nochmalUm = DateTime.UtcNow + pause;
                }

                // Anstossen or Reparieren ends the wait early.
                anstoss.WaitOne(pause);
            }
        }

        /// <summary>Ein Prüflauf: Kopf, Liste, Abgleich, Laden, Merker.</summary>
        private void Durchlauf(bool reparieren)
        {
            // One run: check the source, read the stored and remote headers, refuse going
            // backwards, maybe replace the launcher, then compare, remove, load and record. A
            // non-null answer from KontoDienst.PruefeUrl stops the run before any request is made.
            if (KontoDienst.PruefeUrl(Orte.Quelle) != null)
                throw new UpdateFehler(UpdateArt.Quelle, "Quelle nicht erlaubt: " + Orte.Quelle);

            Directory.CreateDirectory(Orte.Stand);
            // stand.txt is read from disk only while no copy is cached.
            if (gespeicherterStand == null)
                gespeicherterStand = LiesWennDa(Path.Combine(Orte.Stand, "stand.txt"));
            Kopf voriger = null;
            if (gespeicherterStand != null)
            {
                // If Kopf.Lies rejects the stored header with UpdateFehler, the cache is dropped
                // and the run continues as a first installation.
                try { voriger = Kopf.Lies(gespeicherterStand); installiert = voriger.Version; }
                catch (UpdateFehler) { /* beschädigt, wird ersetzt */ gespeicherterStand = null; }
            }

            // Beim ersten Lauf die Prüfung anzeigen, außer es ist schon alles bereit.
            if (ersterLauf && lage != Lage.Bereit) Setze(Lage.Prueft);
            Kopf k;
            try
            {
                // The header is fetched without a token and capped at Kopf.GroesseMax bytes.
                k = Kopf.Lies(HoleAlles("/spiel/stand.txt", Kopf.GroesseMax, false));
            }
            catch (UpdateFehler e)
            {
                // These three kinds count as being offline; login and checksum errors do not.
                bool offline = e.Art == UpdateArt.KeineVerbindung || e.Art == UpdateArt.Server || e.Art == UpdateArt.Zertifikat;
                // The error is rethrown when not offline, when nothing was installed yet, or when
                // a repair was asked for, since a repair needs the server.
                if (!offline || voriger == null || reparieren) throw;
                // Wer keine Verbindung hat und nichts braucht, wartet nicht
                // auf den Server. Fehlt etwas, muss man hin.
                if (lage == Lage.Bereit && !ersterLauf) return;
                // A later offline run after a ready state returns quietly. Otherwise the stored
                // list is checked; a missing list file parses as empty bytes.
                var vorigeListe = Dateiliste.Lies(LiesWennDa(ListenDatei()) ?? new byte[0], voriger);
                var vorigerVergleich = Vergleiche(vorigeListe, false);
                // Anything missing rethrows the offline error, since only the server can supply
                // it.
                if (vorigerVergleich.Fehlt.Count > 0) throw;
                Schreibe("Offline, die Installation ist vollständig: " + voriger.Version);
                ersterLauf = false;
                // Offline but complete: the game is marked ready from the stored state.
                Setze(Lage.Bereit);
                return;
            }
            // A lower Folge, or the same Folge with different bytes, is refused, so a stored state
            // is never replaced by an older or conflicting one.
            if (voriger != null && (k.Folge < voriger.Folge ||
                (k.Folge == voriger.Folge && !k.Roh.SequenceEqual(voriger.Roh))))
            {
                // Zurückdrehen lässt der Client nicht durch: eine andere Fassung
                // unter derselben Nummer ist ein Fehler oder Angriff.
                throw new UpdateFehler(UpdateArt.Veraltet, "Folge " + k.Folge + " nach " + voriger.Folge);
            }

            // The launcher is tried unless this exact checksum failed within the last hour.
            if (k.LauncherSha != launcherFehlSha || DateTime.UtcNow >= launcherNochmalUm)
            {
                // On success LauncherErsetzen ends the process through Environment.Exit, so the
                // lines below run only if it returned or threw.
                try { LauncherErsetzen(k); }
                catch (UpdateFehler e)
                {
                    // Damaged download, write error, full disk and server error are logged and
                    // tolerated; any other kind, such as login or no connection, aborts the run.
                    if (e.Art != UpdateArt.Beschaedigt && e.Art != UpdateArt.Schreiben &&
                        e.Art != UpdateArt.PlatteVoll && e.Art != UpdateArt.Server) throw;
                    Schreibe("Launcher bleibt, wie er ist: " + e.Art + " " + e.Message);
                    // Marks this checksum so it is skipped for an hour.
                    launcherFehlSha = k.LauncherSha;
                    launcherNochmalUm = DateTime.UtcNow.AddHours(1);
                    // Leaves the launcher screen if the replacement had got that far.
                    if (lage == Lage.LauncherNeu) Setze(Lage.Prueft);
                }
            }

            // Unchanged means the new header is byte-identical to the stored one.
            bool gleich = voriger != null && k.Roh.SequenceEqual(voriger.Roh);
            // The early return needs everything to hold: unchanged, no repair, not the first run,
            // and already ready.
            if (gleich && !reparieren && !ersterLauf && lage == Lage.Bereit)
            {
                // Nichts zu tun. Fehlende Neuigkeiten holt ihr eigener Strang.
                if (neuigkeitenFehlen) neuigkeitenAnstoss.Set();
                return;
            }

            // A first installation is one with no stored header.
            lock (sperre) erstinstallation = voriger == null;

            // Ein neuer Stand wird nie neben einem laufenden Spiel eingespielt.
            if (!gleich) WarteAufSpielende();

            // The list comes either from a local copy that matches the header or freshly from the
            // server, then is parsed against the header.
            var liste = Dateiliste.Lies(ListeHolen(k), k);
            // Shown again after WarteAufSpielende may have switched to Wartet.
            Setze(Lage.Prueft);

            // Times only the comparison, for the report.
            var pruefUhr = Stopwatch.StartNew();
            var v = Vergleiche(liste, reparieren);
            // In a repair every file to reload counts as repaired for the result message.
            int repariert = reparieren ? v.Fehlt.Count : 0;

            // Bericht sofort aufschreiben und zeigen: bei Reparatur oder wenn
            // bei gleichem Stand etwas fehlt.
            var wirdGeladen = reparieren || (gleich && v.Fehlt.Count > 0);
            // A report is started for a repair, or when an unchanged state still has files to
            // reload; a plain version update gets none.
            var laufBericht = wirdGeladen ? BerichtBeginnen(k, liste, v, pruefUhr.Elapsed.TotalSeconds, reparieren) : null;
            // Files are touched only when nothing is running; with nothing to change, no wait
            // happens.
            if (v.Fehlt.Count > 0 || v.Fremd.Count > 0) WarteAufSpielende();
            UpdateFehler abbruch = null;
            // Reasons from an earlier load must not show in this run's report.
            ladeFehler.Clear();
            // Foreign files are deleted before loading, so their space is already free when Laden
            // checks disk space. The finally completes the report even on an abort; abbruch is set
            // only for UpdateFehler, so other exceptions leave unloaded files as not attempted.
            try
            {
                Entferne(v);
                if (v.Fehlt.Count > 0) Laden(v);
            }
            catch (UpdateFehler e) { abbruch = e; throw; }
            finally { if (laufBericht != null && !laufBericht.Fertig) BerichtAbschliessen(laufBericht, v, abbruch); }
            // Reached only if removal and loading succeeded, so the stored state never claims
            // files that are missing.
            Merken(liste, v, k);
            ersterLauf = false;

            // The result text depends only on how many files were found bad.
            if (reparieren) lock (sperre)
            {
                ergebnis = repariert == 0 ? "Das Spiel ist in Ordnung."
                                          : repariert + " Dateien wurden repariert.";
                ergebnisBis = DateTime.UtcNow.AddSeconds(10);
            }
            // One summary line per completed run.
            Schreibe("Stand " + k.Version + ": " + liste.Count + " Dateien, " + v.Fehlt.Count +
                     " geladen, " + v.Fremd.Count + " entfernt");
            Setze(Lage.Bereit);
            // A successful run also nudges a news fetch that failed before.
            if (neuigkeitenFehlen) neuigkeitenAnstoss.Set();
        }

        // ---- Neuigkeiten ------------------------------------------------------

        private string neuigkeitenZuletzt = "";

        /// <summary>
        /// Returns true when the server copy was fetched and parsed, even if it is then rejected as
        /// not newer. A later Folge is written atomically and bumps NeuigkeitenNummer.
        /// </summary>
        private bool NeuigkeitenHolen()
        {
            string grund;
            bool ok = false;
            try
            {
                // A refused source counts as a failure; the finally still runs.
                if (KontoDienst.PruefeUrl(Orte.Quelle) != null) return false;
                var roh = HoleAlles(SignierteNeuigkeiten.Weg, SignierteNeuigkeiten.GroesseMax, false);
                // A server copy that SignierteNeuigkeiten.Lies rejects throws UpdateFehler, which
                // is caught below.
                var server = SignierteNeuigkeiten.Lies(roh);

                // The stored copy is compared against the server copy.
                var alte = LiesWennDa(SignierteNeuigkeiten.Datei);
                NeuigkeitenStand gespeicherte = null;
                if (alte != null)
                {
                    // A stored file that fails to parse is treated as absent, so any valid server
                    // copy replaces it.
                    try { gespeicherte = SignierteNeuigkeiten.Lies(alte); }
                    catch (UpdateFehler) { gespeicherte = null; }
                }

                // Identical bytes need no write, and the empty reason logs nothing. A parsed copy
                // whose Folge is not higher is rejected, but the fetch still counts as successful.
                if (gespeicherte != null && roh.SequenceEqual(alte)) grund = "";
                else if (gespeicherte != null && server.Folge <= gespeicherte.Folge)
                    grund = "Neuigkeiten abgelehnt: Folge " + server.Folge +
                            " nach " + gespeicherte.Folge;
                else
                {
                    // Only a higher Folge, or no usable stored copy, reaches the write.
                    Directory.CreateDirectory(Orte.Stand);
                    SchreibeAtomar(SignierteNeuigkeiten.Datei, roh);
                    // Raised after the file is in place, so the UI reloads only complete data.
                    Interlocked.Increment(ref neuigkeitenNummer);
                    grund = "Neuigkeiten: Folge " + server.Folge +
                            ", " + server.Liste.Count + " Einträge";
                }
                // ok stays false on every exception path below.
                ok = true;
            }
            catch (UpdateFehler e)
            {
                grund = "Neuigkeiten nicht geladen: " + e.Art + " " + e.Message;
            }
            catch (IOException e)
            {
                grund = "Neuigkeiten nicht geladen: " + e.GetType().Name;
            }
            catch (UnauthorizedAccessException e)
            {
                grund = "Neuigkeiten nicht geladen: " + e.GetType().Name;
            }
            catch (Exception e)
            {
                // Der versteckte Strang: ein unerwarteter Fehler muss sichtbar werden.
                grund = "Neuigkeiten nicht geladen: " + e.GetType().Name + " " + e.Message;
            }
            finally
            {
                // Auch bei einem frühen Ende gesetzt.
                neuigkeitenFehlen = !ok;
                // Counted on every path, including the early return.
                Interlocked.Increment(ref neuigkeitenVersuche);
            }
            // Nur neue Meldungen ins Protokoll.
            if (grund.Length > 0 && grund != neuigkeitenZuletzt) Schreibe(grund);
            // The last reason is remembered, so repeated identical failures are logged once; an
            // unchanged fetch sets it to empty, and a later failure is logged again.
            neuigkeitenZuletzt = grund;
            return ok;
        }

        // ---- Bericht ------------------------------------------------------------

        /// <summary>
        /// Die Datei neben dem Protokoll.
        /// </summary>
        public static string BerichtDatei
        { get { return Path.Combine(Orte.Protokolle, "repair-report.txt"); } }

        /// <summary>Die Ursache für die Zeile, in Worten von einem Satz.</summary>
        private static string Kurz(UpdateFehler f)
        {
            // Short English reasons for the report. The damaged text matches the three attempts of
            // LadeMitWiederholung; unlisted kinds fall back to the enum name.
            switch (f.Art)
            {
                case UpdateArt.KeineVerbindung: return "no connection to the update server";
                case UpdateArt.Zertifikat: return "no secure connection to the update server";
                case UpdateArt.Server: return "the update server reported an error";
                case UpdateArt.Anmeldung: case UpdateArt.Abgelaufen: return "login required";
                case UpdateArt.Beschaedigt: return "the download arrived damaged three times";
                case UpdateArt.PlatteVoll: return "not enough disk space";
                case UpdateArt.Schreiben: return "the file cannot be written, another program may be using it";
                default: return f.Art.ToString();
            }
        }

        /// <summary>
        /// Den Bericht anlegen, sofort schreiben und zeigen, was schon vor
        /// dem Laden feststeht.
        /// </summary>
        private Reparaturbericht BerichtBeginnen(Kopf k, List<Eintrag> liste, Vergleich v,
                                                 double sekunden, bool voll)
        {
            // Each report gets the next number. Entfernt counts foreign files and links together.
            var r = new Reparaturbericht
            {
                Voll = voll,
                Nummer = Interlocked.Increment(ref berichtNummer),
                Version = k.Version,
                Geprueft = liste.Count,
                Sekunden = sekunden,
                Entfernt = v.Fremd.Count + v.FremdeLinks.Count,
                Datei = BerichtDatei
            };
            // Findings are sorted by path, ignoring case, so the report order is stable from run
            // to run.
            foreach (var e in v.Fehlt.OrderBy(e => e.Pfad, StringComparer.OrdinalIgnoreCase))
            {
                string[] g;
                // A path without a recorded reason falls back to damaged with no detail.
                if (!v.Grund.TryGetValue(e.Pfad, out g)) g = new[] { "damaged", "" };
                r.Befunde.Add(new Befund
                {
                    Pfad = e.Pfad,
                    Groesse = e.Groesse,
                    Grund = g[0],
                    Einzelheit = g[1]
                });
            }
            // With nothing to reload and nothing removed, the report is complete at once, and
            // Durchlauf's finally does not close it a second time.
            r.Fertig = r.Befunde.Count == 0 && r.Entfernt == 0;
            BerichtZeigen(r);
            return r;
        }

        /// <summary>
        /// Das Ergebnis eintragen, wenn der Lauf zu Ende ist, auch
        /// wenn er mittendrin aufgibt.
        /// </summary>
        private void BerichtAbschliessen(Reparaturbericht r, Vergleich v, UpdateFehler abbruch)
        {
            // Sets each finding's outcome once loading has ended, whether normally or through an
            // abort.
            string f;
            foreach (var b in r.Befunde)
            {
                // A reloaded file is in Gut only because merke put it there after placing it, so
                // presence means it was repaired.
                if (v.Gut.ContainsKey(b.Pfad))
                {
                    b.Ergebnis = "repaired";
                    continue;
                }
                // Anything not placed failed.
                b.Ergebnis = "FAILED";
                // The file's own download error wins, then the run's abort reason, otherwise the
                // file was never reached.
                b.Fehler = ladeFehler.TryGetValue(b.Pfad, out f)
                    ? f : (abbruch != null ? Kurz(abbruch) : "not attempted");
            }
            if (abbruch != null) r.Abbruch = "stopped: " + Kurz(abbruch);
            // Marked complete before showing, so the finally in Durchlauf does not finish it
            // again.
            r.Fertig = true;
            BerichtZeigen(r);
        }

        /// <summary>
        /// Den Bericht bereitstellen: die Datei, der Schnappschuss für die
        /// Oberfläche und eine Zeile im Protokoll je Datei, gedeckelt, damit das
        /// Protokoll bei hundert Fehlern nicht zwei Seiten lang wird.
        /// </summary>
        private void BerichtZeigen(Reparaturbericht r)
        {
            // Für die Oberfläche eine Kopie, denn der Bericht wird weiter
            // eingetragen, während die Oberfläche noch zeichnet.
            var kopie = r.Kopie();
            // Published under sperre, so Schnappschuss sees either the old or the new copy as a
            // whole.
            lock (sperre) bericht = kopie;
            // The lines are built once and used for both the file and the log.
            var zeilen = kopie.Zeilen();
            try
            {
                Directory.CreateDirectory(Orte.Protokolle);
                // The file is overwritten on each call, so it always holds the latest stage of the
                // report.
                File.WriteAllLines(BerichtDatei, zeilen.ToArray(), new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // At most 60 lines go to the log; the remainder is referred to the report file.
            foreach (var z in zeilen.Take(60)) Schreibe("Repair: " + z);
            if (zeilen.Count > 60) Schreibe("Repair: ... " + (zeilen.Count - 60) +
                                            " more lines in " + Path.GetFileName(BerichtDatei));
        }

        /// <summary>
        /// Returns null both when the file is absent and when it cannot be read, so callers treat
        /// both alike.
        /// </summary>
        private static byte[] LiesWennDa(string pfad)
        {
            try { return File.Exists(pfad) ? File.ReadAllBytes(pfad) : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Wartet, bis kein Spiel mehr läuft.
        /// </summary>
        private void WarteAufSpielende()
        {
            // Returns at once when no game runs. Otherwise it switches to Wartet and polls every
            // three seconds with no time limit; the caller sets the next state.
            if (!SpielLaeuft()) return;
            Setze(Lage.Wartet);
            while (SpielLaeuft()) Thread.Sleep(3000);
        }

        private static string ListenDatei()
        {
            return Path.Combine(Orte.Stand, "liste.gz");
        }

        /// <summary>
        /// Tries liste.gz, then liste.gz.neu, and accepts the first whose length and checksum match
        /// the header.
        /// </summary>
        private byte[] ListeHolen(Kopf k)
        {
            foreach (var pfad in new[] { ListenDatei(), ListenDatei() + ".neu" })
            {
                var lokal = LiesWennDa(pfad);
                if (lokal != null && lokal.Length == k.ListeGroesse && Kopf.Sha(lokal) == k.ListeSha) return lokal;
            }
            // Otherwise the list is downloaded by its checksum with a token, capped at its
            // expected size.
            var neu = HoleAlles("/spiel/liste/" + k.ListeSha + ".gz", k.ListeGroesse, true);
            // It is kept as .neu; Merken promotes it only after all files are in place, so
            // liste.gz keeps matching the current stand.txt until then.
            SchreibeAtomar(ListenDatei() + ".neu", neu);
            return neu;
        }

        /// <summary>
        /// One line per file: checksum, size, last-write ticks and relative path.
        /// </summary>
        private static string MerkDatei { get { return Path.Combine(Orte.Stand, "dateien.txt"); } }

        /// <summary>
        /// What was known about a file when it was last confirmed; the write time is in UTC ticks.
        /// </summary>
        private sealed class Merkzeile
        {
            public string Sha;
            public long Groesse;
            public long Zeit;
        }

        /// <summary>
        /// dateien.txt is read first, then dateien.txt.neu, and later lines win for the same path,
        /// so records appended during an interrupted load override older ones.
        /// </summary>
        private static Dictionary<string, Merkzeile> LiesMerker()
        {
            var daten = new Dictionary<string, Merkzeile>(StringComparer.OrdinalIgnoreCase);
            foreach (var pfad in new[] { MerkDatei, MerkDatei + ".neu" })
            {
                if (!File.Exists(pfad)) continue;
                try
                {
                    // Only IOException is caught here; a file that fails for another reason stops
                    // the whole read.
                    using (var eingang = new StreamReader(pfad, new UTF8Encoding(false)))
                    {
                        string zeile;
                        while ((zeile = eingang.ReadLine()) != null)
                        {
                            // The first three spaces split the line, and everything after the
                            // third is the path, so paths may contain spaces.
                            int e1 = zeile.IndexOf(' ');
                            int e2 = e1 < 0 ? -1 : zeile.IndexOf(' ', e1 + 1);
                            int e3 = e2 < 0 ? -1 : zeile.IndexOf(' ', e2 + 1);
                            long groesse, zeit;
                            // The checksum field must be exactly 64 characters and both numbers
                            // must parse; other lines are skipped. Example: 64 characters, then
                            // 2048, then a tick count, then data/a b.pak gives size 2048 and path
                            // data/a b.pak.
                            if (e3 >= 0 && e1 == 64 &&
                                long.TryParse(zeile.Substring(e1 + 1, e2 - e1 - 1), out groesse) &&
                                long.TryParse(zeile.Substring(e2 + 1, e3 - e2 - 1), out zeit))
                            {
                                daten[zeile.Substring(e3 + 1)] = new Merkzeile
                                {
                                    Sha = zeile.Substring(0, e1), Groesse = groesse, Zeit = zeit
                                };
                            }
                        }
                    }
                }
                catch (IOException) { }
            }
            // Keys ignore case, as the paths in the game folder do.
            return daten;
        }

        // ---- Abgleich ----------------------------------------------------------

        private sealed class Vergleich
        {
            /// <summary>
            /// Entries of the list that must be (re)loaded.
            /// </summary>
            public readonly List<Eintrag> Fehlt = new List<Eintrag>();
            /// <summary>
            /// Fremd holds relative paths of files not in the list; FremdeLinks and Ordner hold
            /// full paths.
            /// </summary>
            public readonly List<string> Fremd = new List<string>();
            public readonly List<string> FremdeLinks = new List<string>();
            public readonly List<string> Ordner = new List<string>();

            /// <summary>Warum eine Datei geladen wird: Grund und Einzelheit.</summary>
            public readonly ConcurrentDictionary<string, string[]> Grund =
                new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Die Dateien, die geprüft oder geladen an ihrem Ort stehen, mit
            /// ihrer Merkzeile.
            /// </summary>
            public readonly ConcurrentDictionary<string, Merkzeile> Gut =
                new ConcurrentDictionary<string, Merkzeile>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One download per distinct checksum. Ziele lists every path with that content; Groesse is
        /// the unpacked size and Laenge the transfer size.
        /// </summary>
        private sealed class Auftrag
        {
            public string Sha;
            public long Groesse;
            public long Laenge;
            public readonly List<string> Ziele = new List<string>();
        }

        /// <summary>
        /// Walks the game folder, sorts out foreign entries, and decides per listed file whether it
        /// is fine, missing, wrongly sized or needs hashing; hashing runs in parallel.
        /// </summary>
        private Vergleich Vergleiche(List<Eintrag> liste, bool reparieren)
        {
            Directory.CreateDirectory(Orte.Spiel);
            var v = new Vergleich();

            var vorhanden = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
            // An explicit stack walk. Each item pairs a full folder path with its relative prefix,
            // which is empty for the root.
            var offen = new Stack<KeyValuePair<string, string>>();
            offen.Push(new KeyValuePair<string, string>(Orte.Spiel, ""));
            while (offen.Count > 0)
            {
                var stelle = offen.Pop();
                foreach (var eintrag in new DirectoryInfo(stelle.Key).EnumerateFileSystemInfos())
                {
                    var pfad = stelle.Value + eintrag.Name;
                    // Protected paths are neither counted as foreign nor descended into.
                    if (ListenPfad.Geschuetzt(pfad)) continue;
                    // Reparse points are recorded but never followed, so the walk stays inside the
                    // real folder.
                    if ((eintrag.Attributes & FileAttributes.ReparsePoint) != 0)
                        v.FremdeLinks.Add(eintrag.FullName);
                    else if (eintrag is DirectoryInfo)
                    {
                        v.Ordner.Add(eintrag.FullName);
                        // Relative paths use '/'. Example: folder data gives the prefix data/, and
                        // a file x.pak in it becomes data/x.pak.
                        offen.Push(new KeyValuePair<string, string>(eintrag.FullName, pfad + "/"));
                    }
                    else vorhanden[pfad] = (FileInfo)eintrag;
                }
            }

            // A case-insensitive set of the listed paths.
            var erwartet = new HashSet<string>(liste.Select(e => e.Pfad), StringComparer.OrdinalIgnoreCase);
            // Every file on disk that the list does not name is marked for deletion.
            foreach (var pfad in vorhanden.Keys) if (!erwartet.Contains(pfad)) v.Fremd.Add(pfad);

            var merker = LiesMerker();
            var zuPruefen = new List<Eintrag>();
            foreach (var e in liste)
            {
                FileInfo info;
                // Missing files need no hashing.
                if (!vorhanden.TryGetValue(e.Pfad, out info)) { v.Grund[e.Pfad] = new[] { "missing", "" }; v.Fehlt.Add(e); continue; }
                // A size mismatch is damage without hashing.
                if (info.Length != e.Groesse) { v.Grund[e.Pfad] = new[] { "damaged", "size is " + info.Length + " bytes, expected " + e.Groesse }; v.Fehlt.Add(e); continue; }
                Merkzeile m;
                // Fast path: a recorded checksum, size and exact write ticks that match are
                // trusted without reading the file; a repair always hashes.
                if (!reparieren && merker.TryGetValue(e.Pfad, out m) && m.Sha == e.Sha &&
                    m.Groesse == e.Groesse && m.Zeit == info.LastWriteTimeUtc.Ticks)
                {
                    v.Gut[e.Pfad] = m;
                    continue;
                }
                zuPruefen.Add(e);
            }

            // The file counter is reset, so progress shows how many of the hashed files are done.
            Interlocked.Exchange(ref fertig, 0);
            lock (sperre) alle = zuPruefen.Count;

            var schlecht = new ConcurrentBag<Eintrag>();
            // Hashing runs on at most four threads; the shared collections are concurrent for that
            // reason.
            Parallel.ForEach(zuPruefen, new ParallelOptions { MaxDegreeOfParallelism = 4 }, e =>
            {
                var pfad = ListenPfad.Voll(Orte.Spiel, e.Pfad);
                try
                {
                    var info = vorhanden[e.Pfad];
                    if (Kopf.ShaDatei(pfad) == e.Sha)
                        v.Gut[e.Pfad] = new Merkzeile { Sha = e.Sha, Groesse = e.Groesse, Zeit = info.LastWriteTimeUtc.Ticks };
                    else { v.Grund[e.Pfad] = new[] { "damaged", "checksum mismatch" }; schlecht.Add(e); }
                }
                catch (IOException) { v.Grund[e.Pfad] = new[] { "damaged", "not readable" }; schlecht.Add(e); }
                catch (UnauthorizedAccessException) { v.Grund[e.Pfad] = new[] { "damaged", "not readable, access denied" }; schlecht.Add(e); }
                // Counted for good and bad files alike, so progress reaches the total.
                Interlocked.Increment(ref fertig);
            });
            // Bad files are appended after the missing and wrongly sized ones.
            v.Fehlt.AddRange(schlecht);
            return v;
        }

        // ---- Entfernen ---------------------------------------------------------

        private void Entferne(Vergleich v)
        {
            // Read-only is cleared before deleting. Any failure aborts the run as a write error,
            // before loading starts.
            foreach (var pfad in v.Fremd)
            {
                var voll = ListenPfad.Voll(Orte.Spiel, pfad);
                try { File.SetAttributes(voll, FileAttributes.Normal); File.Delete(voll); }
                catch (IOException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
                catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
            }
            // Links are removed as links only, so nothing beyond them is touched.
            foreach (var link in v.FremdeLinks)
            {
                // Nur die Verknüpfung löschen, nie ihrem Ziel folgen.
                try { if (Directory.Exists(link)) Directory.Delete(link, false); else File.Delete(link); }
                catch (IOException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
                catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
            }
            // Longest paths first, so inner folders go before their parents. Only empty folders
            // are removed; a folder that still holds files stays.
            foreach (var ordner in v.Ordner.OrderByDescending(o => o.Length))
            {
                try { if (!Directory.EnumerateFileSystemEntries(ordner).Any()) Directory.Delete(ordner, false); }
                catch (IOException) { }          // Hat noch jemand etwas reingelegt, bleibt er.
                catch (UnauthorizedAccessException) { }
            }
        }

        // ---- Laden ---------------------------------------------------------------

        private void Laden(Vergleich v)
        {
            // Entries are grouped by checksum, so identical content is downloaded once.
            var arbeit = new Dictionary<string, Auftrag>();
            foreach (var e in v.Fehlt)
            {
                Auftrag a;
                if (!arbeit.TryGetValue(e.Sha, out a)) { a = new Auftrag { Sha = e.Sha, Groesse = e.Groesse, Laenge = e.Laenge }; arbeit[e.Sha] = a; }
                a.Ziele.Add(e.Pfad);
            }

            // Unpacked size times its number of targets, plus the reserve. Example: 10 MiB with
            // one target and 5 MiB with three gives 25 MiB, plus 100 MiB, so 125 MiB is needed.
            long benoetigt = arbeit.Values.Sum(a => a.Groesse * a.Ziele.Count) + Reserve;
            long frei = FreierPlatz();
            // Thrown before anything is written, carrying both numbers for the UI.
            if (frei < benoetigt)
            {
                var e = new UpdateFehler(UpdateArt.PlatteVoll, "nötig " + benoetigt + ", frei " + frei);
                e.Noetig = benoetigt; e.Frei = frei;
                throw e;
            }

            Interlocked.Exchange(ref geladen, 0);
            Interlocked.Exchange(ref fertig, 0);
            lock (sperre)
            {
                // The byte total counts each download once, while the file total counts every
                // target path.
                gesamt = arbeit.Values.Sum(a => a.Laenge);
                alle = v.Fehlt.Count;
            }
            // Entering Laedt also clears the rate samples through Setze.
            Setze(Lage.Laedt);

            Directory.CreateDirectory(Orte.Teile);
            // The folder check cache starts empty on each load, so link checks are redone.
            geprueft.Clear();

            var dienstPunkt = ServicePointManager.FindServicePoint(new Uri(Orte.Quelle));
            // Allows ten parallel connections to the source, above the eight loader threads.
            dienstPunkt.ConnectionLimit = 10;

            // Jobs are queued in checksum order, so the download order is the same on every run.
            var warteschlange = new ConcurrentQueue<Auftrag>(arbeit.Values.OrderBy(a => a.Sha, StringComparer.Ordinal));
            UpdateFehler ersterFehler = null;
            bool anhalten = false;

            // Der Merker wächst, sobald ein Paket an seinem Ort steht, also
            // noch mitten im Laden. Bricht der Lauf ab, ist alles Fertige in
            // dateien.txt.neu und beim nächsten Start billig wiedergefunden,
            // nur der Rest wird neu geladen.
            var merkNeu = new StreamWriter(MerkDatei + ".neu", true, new UTF8Encoding(false));
            // Guards merkNeu, since all eight loader threads write to it.
            var merkSperre = new object();
            int merkZaehler = 0;
            // Records each target with its write time as it is after placement, so the next
            // Vergleiche can take the fast path.
            Action<Auftrag> merke = (a) =>
            {
                foreach (var pfad in a.Ziele)
                {
                    var zeit = File.GetLastWriteTimeUtc(ListenPfad.Voll(Orte.Spiel, pfad)).Ticks;
                    var m = new Merkzeile { Sha = a.Sha, Groesse = a.Groesse, Zeit = zeit };
                    v.Gut[pfad] = m;
                    lock (merkSperre)
                    {
                        merkNeu.WriteLine(a.Sha + " " + a.Groesse + " " + zeit + " " + pfad);
                        // Flushed every 500 lines; the rest is flushed when the writer is
                        // disposed.
                        if (++merkZaehler % 500 == 0) merkNeu.Flush();
                    }
                }
                // The file counter grows by all targets of the job at once.
                Interlocked.Add(ref fertig, a.Ziele.Count);
            };

            // Each worker takes jobs until the queue is empty or a stop is signalled; one job is
            // always finished or failed before the flag is checked again.
            ThreadStart arbeite = () =>
            {
                Auftrag a;
                while (!Volatile.Read(ref anhalten) && warteschlange.TryDequeue(out a))
                {
                    try
                    {
                        LadeMitWiederholung(a);
                        merke(a);
                    }
                    catch (UpdateFehler e)
                    {
                        // Every target of the failed job gets the reason for the report.
                        foreach (var z in a.Ziele) ladeFehler[z] = Kurz(e);
                        // Only the first error is kept and later thrown.
                        Interlocked.CompareExchange(ref ersterFehler, e, null);
                        // A damaged download does not stop the other workers; any other kind stops
                        // them all after their current job.
                        if (e.Art != UpdateArt.Beschaedigt) Volatile.Write(ref anhalten, true);
                    }
                    catch (Exception e)
                    {
                        Schreibe("Unerwartet beim Laden: " + e);
                        // An unexpected exception is logged in full and reported as a write error.
                        Interlocked.CompareExchange(ref ersterFehler, new UpdateFehler(UpdateArt.Schreiben, e.GetType().Name), null);
                        Volatile.Write(ref anhalten, true);
                    }
                }
            };

            // Eight plain threads, not pool tasks, each running the worker loop.
            var faeden = new Thread[Faeden];
            for (int i = 0; i < Faeden; i++)
            {
                faeden[i] = new Thread(arbeite)
                { IsBackground = true, Name = "Laden " + i };
                faeden[i].Start();
            }
            // All workers must end before the writer is closed and any error is thrown.
            foreach (var t in faeden) t.Join();
            lock (merkSperre) merkNeu.Dispose();
            // Thrown after the records are closed, so files already placed are kept for the next
            // run.
            if (ersterFehler != null) throw ersterFehler;
        }

        /// <summary>Der unreservierte Platz, im Test mit einem gesetzten Wert.</summary>
        public long PruefFrei = -1;

        /// <summary>
        /// PruefFrei overrides the real value when it is zero or more. If the drive cannot be
        /// queried, long.MaxValue is returned, so the space check lets the run go on.
        /// </summary>
        private long FreierPlatz()
        {
            if (PruefFrei >= 0) return PruefFrei;
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Orte.Wurzel))).AvailableFreeSpace; }
            catch (ArgumentException) { return long.MaxValue; }
            catch (IOException) { return long.MaxValue; }
            catch (UnauthorizedAccessException) { return long.MaxValue; }
        }

        /// <summary>
        /// Up to three attempts for damaged data, lost connection or server errors, waiting 500 ms
        /// and then 1000 ms between them. Other kinds fail at once.
        /// </summary>
        private void LadeMitWiederholung(Auftrag a)
        {
            for (int versuch = 1; ; versuch++)
            {
                long schonDrin = 0;
                // schonDrin collects the bytes this attempt added to the progress.
                try { LadeEins(a, ref schonDrin); return; }
                catch (UpdateFehler e)
                {
                    // Bytes counted by a failed attempt are taken back out of the progress.
                    Interlocked.Add(ref geladen, -schonDrin); // nicht verkaufen, was nicht da ist
                    bool beschaedigt = e.Art == UpdateArt.Beschaedigt || e.Art == UpdateArt.KeineVerbindung || e.Art == UpdateArt.Server;
                    if (!beschaedigt || versuch >= 3) throw;
                    Thread.Sleep(500 * versuch);
                }
            }
        }

        /// <summary>
        /// Downloads, checks and places one job; zaehler is the caller's tally of bytes added to
        /// geladen.
        /// </summary>
        private void LadeEins(Auftrag a, ref long zaehler)
        {
            // Empty content is never downloaded; an empty file is written to every target.
            if (a.Groesse == 0)
            {
                Lege(a, null, new byte[0]);
                return;
            }

            // The server path uses the first two checksum characters as a subfolder.
            var weg = "/spiel/dateien/" + a.Sha.Substring(0, 2) + "/" + a.Sha;

            // Unter einem Megabyte im Speicher laden und prüfen.
            if (a.Laenge < GrossAb)
            {
                // Fetched with a token and capped at the expected transfer length.
                var gz = HoleAlles(weg, a.Laenge, true);
                if (gz.Length != a.Laenge) throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": Länge");
                // Counted only after the length has matched.
                Interlocked.Add(ref geladen, gz.Length);
                zaehler += gz.Length;
                // Equal transfer and unpacked sizes mean the bytes are stored unpacked; otherwise
                // they are gunzipped.
                var klar = a.Laenge == a.Groesse ? gz : Entpacke(gz, a);
                // The checksum is taken over the unpacked content.
                if (Kopf.Sha(klar) != a.Sha) throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": Prüfsumme");
                Lege(a, null, klar);
                return;
            }

            // Ab einem Megabyte über eine .teil-Datei auf der Platte, mit
            // Fortsetzung, und dort prüfen.
            var teil = Path.Combine(Orte.Teile, a.Sha + ".teil");
            // Resumes or downloads into the .teil file.
            LadeGross(weg, teil, a, ref zaehler);
            var quelle = teil;
            string klarDatei = null;
            // Packed content is unpacked into a .klar file next to the .teil.
            if (a.Laenge != a.Groesse)
            {
                klarDatei = Path.Combine(Orte.Teile, a.Sha + ".klar");
                EntpackeDatei(teil, klarDatei, a);
                quelle = klarDatei;
            }
            // On a mismatch both files are deleted and the progress is taken back, so the retry
            // starts from zero rather than resuming bad bytes.
            if (Kopf.ShaDatei(quelle) != a.Sha)
            {
                LoescheStill(teil); LoescheStill(klarDatei);
                Interlocked.Add(ref geladen, -zaehler);
                zaehler = 0;
                throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": Prüfsumme");
            }
            // Lege moves quelle to the last target, so the deletes below remove only what is left.
            Lege(a, quelle, null);
            LoescheStill(teil); LoescheStill(klarDatei);
        }

        /// <summary>
        /// Deletes quietly; null and failures are ignored.
        /// </summary>
        private static void LoescheStill(string pfad)
        {
            if (pfad == null) return;
            try { File.Delete(pfad); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The buffer is exactly Groesse bytes. Reading stops when it is full, and one more read
        /// detects extra data.
        /// </summary>
        private static byte[] Entpacke(byte[] gz, Auftrag a)
        {
            // Nur so viel, wie der Stand erwartet.
            var klar = new byte[a.Groesse];
            // A stream that is not valid gzip becomes a damaged download.
            try
            {
                using (var ein = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                {
                    int n = 0, m;
                    while (n < klar.Length && (m = ein.Read(klar, n, klar.Length - n)) > 0) n += m;
                    // Example: Groesse 1000 with a stream of 1001 bytes gives a byte from ReadByte
                    // and fails; a stream of 999 bytes leaves n short and fails as well.
                    if (n != klar.Length || ein.ReadByte() >= 0)
                        throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": entpackte Länge");
                }
            }
            catch (InvalidDataException)
            {
                throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": kein gzip");
            }
            return klar;
        }

        /// <summary>
        /// Entpackt aus der .teil in die Zieldatei. Mehr als die erwartete
        /// Länge wird nicht geschrieben.
        /// </summary>
        private void EntpackeDatei(string gz, string ziel, Auftrag a)
        {
            try
            {
                // Opened with FileShare.Read on the source and FileShare.None on the target.
                using (var ein = new GZipStream(new FileStream(gz, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress))
                using (var aus = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    var puffer = new byte[65536];
                    long geschrieben = 0;
                    int n;
                    // The running total is checked after every chunk, so at most 64 KiB beyond the
                    // expected size is read before stopping, and none of it is written.
                    while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        geschrieben += n;
                        if (geschrieben > a.Groesse) throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": entpackte Länge");
                        // The test hook can simulate a full disk here.
                        Plattenvoll();
                        aus.Write(puffer, 0, n);
                    }
                    if (geschrieben != a.Groesse) throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": entpackte Länge");
                }
            }
            catch (InvalidDataException)
            {
                // The .teil is deleted, so the next attempt downloads it anew instead of resuming
                // invalid data.
                LoescheStill(gz);
                throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": kein gzip");
            }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
        }

        /// <summary>
        /// Legt eine geprüfte Datei an alle ihre Ziele. Das letzte Ziel bekommt
        /// die Quelle selbst, die anderen eine Kopie.
        /// </summary>
        private void Lege(Auftrag a, string quelle, byte[] klar)
        {
            // In-memory content goes to a temp file named by checksum and thread id, so two
            // threads never share a temp file.
            try
            {
                string temp = null;
                if (klar != null)
                {
                    Plattenvoll();
                    temp = Path.Combine(Orte.Teile, a.Sha + "." + Thread.CurrentThread.ManagedThreadId + ".neu");
                    File.WriteAllBytes(temp, klar);
                }
                var von = temp ?? quelle;
                for (int i = 0; i < a.Ziele.Count; i++)
                {
                    var ziel = ListenPfad.Voll(Orte.Spiel, a.Ziele[i]);
                    OrdnerSicher(ziel);
                    // Every target but the last gets a copy; the last gets the source itself.
                    // Example: with three targets, i=0 and i=1 copy and i=2 moves.
                    if (i == a.Ziele.Count - 1)
                        Tausche(von, ziel);
                    else
                    {
                        var kopie = Path.Combine(Orte.Teile,
                            a.Sha + "." + Thread.CurrentThread.ManagedThreadId + "." + i + ".kopie");
                        // Copies are named with the checksum, thread id and index, so parallel
                        // jobs cannot collide.
                        File.Copy(von, kopie, true);
                        Tausche(kopie, ziel);
                    }
                }
            }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
        }

        /// <summary>
        /// Ersetzt das Ziel, auch eine Datei mit Schreibschutz.
        /// </summary>
        private static void Tausche(string von, string nach)
        {
            // On success the source is gone and the target has the new content.
            if (MoveFileExW(von, nach, MOVEFILE_REPLACE_EXISTING)) return;
            int fehler = Marshal.GetLastWin32Error();
            // Ein schreibgeschütztes Ziel freigeben und noch einmal versuchen.
            if (File.Exists(nach) && (File.GetAttributes(nach) & FileAttributes.ReadOnly) != 0)
            {
                // Read-only is cleared only after a first failed attempt, then the move is tried
                // once more.
                File.SetAttributes(nach, FileAttributes.Normal);
                if (MoveFileExW(von, nach, MOVEFILE_REPLACE_EXISTING)) return;
                fehler = Marshal.GetLastWin32Error();
            }
            // 112 und 39 sind eine volle Platte.
            if (fehler == 112 || fehler == 39) throw new IOException("Platte voll", unchecked((int)0x80070070));
            // Any other Windows error becomes an IOException, which callers turn into a write
            // error.
            throw new IOException("Ersetzen fehlgeschlagen, Windows-Fehler " + fehler + ": " + nach);
        }

        /// <summary>
        /// Folders whose path was already checked in this load.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> geprueft =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Einen Ordner für eine neue Datei anlegen, erst nachsehen, ob der
        /// Weg schon über eine Verknüpfung läuft.
        /// </summary>
        private void OrdnerSicher(string ziel)
        {
            // Checks the folder path for links before creating it; a cached folder skips the
            // check.
            string ordner = Path.GetDirectoryName(ziel);
            if (geprueft.ContainsKey(ordner)) return;
            // Von unten nach oben nachsehen, was schon da ist.
            string spielOrdner = Path.GetFullPath(Orte.Spiel).TrimEnd('\\');
            // Walks from the target folder up to the game folder, comparing lengths. Example: game
            // folder C:\g and target C:\g\a\b check C:\g\a\b and C:\g\a, then stop.
            for (string s = ordner; s != null && s.Length > spielOrdner.Length;
                 s = Path.GetDirectoryName(s))
            {
                // Any existing link on the way aborts with a write error, so no file is placed
                // outside through a link.
                if (Directory.Exists(s) &&
                    (File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0)
                    throw new UpdateFehler(UpdateArt.Schreiben,
                        "Verknüpfung im Spielordner: " + s);
            }
            Directory.CreateDirectory(ordner);
            // Cached only after the check passed and the folder was created.
            geprueft[ordner] = true;
        }

        /// <summary>
        /// Writes to a .schreibt file, then replaces the target with one move, so readers see
        /// either the old or the new file.
        /// </summary>
        private static void SchreibeAtomar(string pfad, byte[] daten)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                var temp = pfad + ".schreibt";
                File.WriteAllBytes(temp, daten);
                if (!MoveFileExW(temp, pfad, MOVEFILE_REPLACE_EXISTING))
                    throw new IOException("Ersetzen fehlgeschlagen: " + pfad);
            }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
        }

        /// <summary>
        /// Schreibfehler nach Art einordnen. Windows-Kodierung: 112 und 39 sind
        /// Platte voll. Alles andere bleibt ein Schreibfehler.
        /// </summary>
        private static UpdateFehler AlsSchreibfehler(IOException e)
        {
            // The low 16 bits of the HRESULT carry the Windows error code compared below.
            int code = Marshal.GetHRForException(e) & 0xFFFF;
            return new UpdateFehler(code == 112 || code == 39 ? UpdateArt.PlatteVoll : UpdateArt.Schreiben, e.Message);
        }

        // ---- Stand schreiben, nachdem alle Dateien stimmen ---------------------

        /// <summary>Die eine Ersetzung der Festhaltung, mit MoveFileExW.</summary>
        private void Merken(List<Eintrag> liste, Vergleich v, Kopf k)
        {
            // Rewrites dateien.txt from the list, keeping only paths in Gut. The checksum comes
            // from the list, size and ticks from the recorded line.
            try
            {
                var neu = MerkDatei + ".schreibt";
                using (var ausgang = new StreamWriter(neu, false, new UTF8Encoding(false)))
                {
                    foreach (var e in liste)
                    {
                        Merkzeile m;
                        if (v.Gut.TryGetValue(e.Pfad, out m))
                            ausgang.WriteLine(e.Sha + " " + m.Groesse + " " + m.Zeit + " " + e.Pfad);
                    }
                }
                // One replace swaps the new records in; the .neu file from loading is then merged
                // and deleted.
                if (!MoveFileExW(neu, MerkDatei, MOVEFILE_REPLACE_EXISTING)) throw new IOException("Ersetzen fehlgeschlagen: " + MerkDatei);
                LoescheStill(MerkDatei + ".neu");

                // Erst die Liste, dann der Stand, denn "stand.txt" ist der Schalter.
                var neueListe = LiesWennDa(ListenDatei() + ".neu");
                // The list is promoted only if the .neu copy still matches the header.
                if (neueListe != null && neueListe.Length == k.ListeGroesse && Kopf.Sha(neueListe) == k.ListeSha)
                {
                    SchreibeAtomar(ListenDatei(), neueListe);
                    LoescheStill(ListenDatei() + ".neu");
                }
                // stand.txt is written last; if anything before fails, the old header stays and
                // the next run compares again.
                SchreibeAtomar(Path.Combine(Orte.Stand, "stand.txt"), k.Roh);
                // Updates the cache and the shown version only after the header is on disk.
                gespeicherterStand = k.Roh; installiert = k.Version;

                // Leftover parts and temp files are removed once the state is recorded.
                if (Directory.Exists(Orte.Teile)) Directory.Delete(Orte.Teile, true);
            }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
        }

        // ---- Start ------------------------------------------------------------------

        /// <summary>
        /// Prüft vor dem Spielstart die Dateien der obersten Ebene gegen den
        /// gespeicherten Stand. Gibt null zurück, wenn alles stimmt, sonst
        /// die Meldung für den Spieler.
        /// </summary>
        public string StartPruefen()
        {
            // Only entries without '/' are hashed, so deeper files are not checked here. A missing
            // stand or list means incomplete; an UpdateFehler from parsing yields the signature
            // message.
            try
            {
                var stand = LiesWennDa(Path.Combine(Orte.Stand, "stand.txt"));
                var liste = LiesWennDa(ListenDatei());
                if (stand == null || liste == null) return "Das Spiel ist noch nicht vollständig geladen.";
                foreach (var e in Dateiliste.Lies(liste, Kopf.Lies(stand)))
                {
                    if (e.Pfad.IndexOf('/') >= 0) continue;
                    var pfad = ListenPfad.Voll(Orte.Spiel, e.Pfad);
                    if (!File.Exists(pfad) || Kopf.ShaDatei(pfad) != e.Sha)
                        return "Das Spiel ist noch nicht vollständig geladen.";
                }
                return null;
            }
            catch (UpdateFehler) { return "Die Signatur des Updates ist ungültig. Es wurde nichts geladen und nichts gestartet."; }
            catch (IOException) { return "Das Spiel ist noch nicht vollständig geladen."; }
            catch (UnauthorizedAccessException) { return "Das Spiel ist noch nicht vollständig geladen."; }
        }

        // ---- Selbstersatz --------------------------------------------------------

        /// <summary>
        /// Der Name des Ereignisses, mit dem sich ein neu gestarteter Launcher
        /// einer Folge meldet.
        /// </summary>
        public static string StartZeichen(string sha)
        {
            // A Local\ name lives in the session namespace; the first 16 checksum characters, or
            // fewer if shorter, identify the launcher.
            return "Local\\BrataDex-Neu-" +
                sha.Substring(0, Math.Min(16, sha.Length));
        }

        /// <summary>
        /// Lädt den neuen Launcher, tauscht ihn gegen den laufenden und startet
        /// ihn. Meldet er sich nicht binnen 30 Sekunden, kommt der alte zurück.
        /// </summary>
        private void LauncherErsetzen(Kopf k)
        {
            // Acts only when the running executable is Orte.Exe by Orte.Gleich; otherwise it
            // returns without doing anything.
            var eigen = Process.GetCurrentProcess().MainModule.FileName;
            if (!Orte.Gleich(eigen, Orte.Exe)) return;       // Vorschau, nicht der echte
            // Nothing to do when the installed launcher already matches.
            if (Kopf.ShaDatei(Orte.Exe) == k.LauncherSha) return;
            WarteAufSpielende();
            Setze(Lage.LauncherNeu);
            // Fetched without a token and capped at the expected size.
            var roh = HoleAlles("/spiel/launcher/" + k.LauncherSha + ".exe", k.LauncherGroesse, false);
            if (roh.Length != k.LauncherGroesse || Kopf.Sha(roh) != k.LauncherSha)
                throw new UpdateFehler(UpdateArt.Beschaedigt, "Launcher: Prüfsumme");
            var neu = Orte.Exe + ".neu";
            var alt = Orte.Exe + ".alt";
            // The download is kept as .neu until the swap.
            SchreibeAtomar(neu, roh);

            // Kurz warten, dann nachsehen, ob die frische Datei noch da und
            // unverändert ist.
            Thread.Sleep(2000);
            // After two seconds the file is read again and checked again, so a removed or changed
            // file stops the swap.
            roh = LiesWennDa(neu);
            if (roh == null || Kopf.Sha(roh) != k.LauncherSha)
            {
                LoescheStill(neu);
                throw new UpdateFehler(UpdateArt.Beschaedigt, "Launcher: nach dem Schreiben nicht mehr da");
            }
            try
            {
                // The old executable is moved to .alt; if moving the new one in fails, .alt is
                // moved back.
                if (File.Exists(alt)) File.Delete(alt);
                File.Move(Orte.Exe, alt);
                try { File.Move(neu, Orte.Exe); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { File.Move(alt, Orte.Exe); throw; }
                // The launcher's own switches are passed on, minus any earlier --nach-update, plus
                // one naming this checksum.
                var schalter = Startschalter.Where(s => !s.StartsWith("--nach-update")).ToList();
                schalter.Add("--nach-update=" + k.LauncherSha);
                var start = new ProcessStartInfo(Orte.Exe)
                {
                    UseShellExecute = false, WorkingDirectory = Orte.Wurzel,
                    Arguments = string.Join(" ", schalter.Select(s => Launcher.Zitat(s)).ToArray())
                };
                // The manual-reset event is created before the start, so a signal from the new
                // process stays set even if it comes early.
                using (var antwort = new EventWaitHandle(false, EventResetMode.ManualReset,
                    StartZeichen(k.LauncherSha)))
                {
                    Process neuerLauncher = null;
                    bool da = false;
                    // A start failure counts as no answer.
                    try { neuerLauncher = Process.Start(start); da = antwort.WaitOne(30000); }
                    catch (Win32Exception) { /* wird als Nichtgestartet behandelt */ }
                    // Without an answer within 30 s the new process is killed, the old executable
                    // is restored, and a write error is thrown, which Durchlauf tolerates for an
                    // hour.
                    if (!da)
                    {
                        if (neuerLauncher != null)
                        {
                            try { if (!neuerLauncher.HasExited) neuerLauncher.Kill(); neuerLauncher.WaitForExit(5000); }
                            catch (InvalidOperationException) { /* schon weg */ }
                            catch (Win32Exception) { }
                            neuerLauncher.Dispose();
                        }
                        File.Delete(Orte.Exe);
                        File.Move(alt, Orte.Exe);
                        throw new UpdateFehler(UpdateArt.Schreiben, "Neuer Launcher meldet sich nicht");
                    }
                    if (neuerLauncher != null) neuerLauncher.Dispose();
                }
            }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
            Schreibe("Launcher ersetzt: " + k.LauncherSha);
            // Reached only after the new launcher answered; this process ends and the new one
            // carries on.
            Environment.Exit(0);
        }

        // ---- HTTP ----------------------------------------------------------------

        static Aktualisierer()
        {
            // TLS 1.2 and 1.3 are allowed; where the 1.3 value is not supported, only 1.2 is used.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // Skips the 100-continue handshake and Nagle's delay, which only add waits for small
            // GET requests.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;
        }

        /// <summary>
        /// Builds a GET on the source. Redirects and proxies are off; a positive von asks for the
        /// bytes from that offset on.
        /// </summary>
        private static HttpWebRequest Anfrage(string weg, string token, long von, int zeit = 20000)
        {
            var a = (HttpWebRequest)WebRequest.Create(Orte.Quelle.TrimEnd('/') + weg);
            a.Method = "GET";
            a.Timeout = zeit;
            // Die Lesefrist begrenzt das Warten zwischen den Datenblöcken.
            a.ReadWriteTimeout = Math.Max(zeit, 30000);
            // Keep-alive lets the loader threads reuse connections.
            a.KeepAlive = true;
            a.AllowAutoRedirect = false;
            a.Proxy = null;
            a.UserAgent = "BrataDex-Launcher";
            if (!string.IsNullOrEmpty(token)) a.Headers["Authorization"] = "Bearer " + token;
            if (von > 0) a.AddRange(von);
            return a;
        }

        /// <summary>
        /// Fetches a whole response into memory. Only 200 is accepted, and both the announced
        /// length and the bytes actually read are capped at grenze.
        /// </summary>
        private byte[] HoleAlles(string weg, long grenze, bool mitToken, int zeit = 20000)
        {
            var token = mitToken ? Token() : null;
            try
            {
                using (var antwort = (HttpWebResponse)Anfrage(weg, token, 0, zeit).GetResponse())
                {
                    if (antwort.StatusCode != HttpStatusCode.OK)
                        throw new UpdateFehler(UpdateArt.Server, weg + ": " + (int)antwort.StatusCode);
                    // A declared length above the cap fails before any body is read.
                    if (antwort.ContentLength > grenze)
                        throw new UpdateFehler(UpdateArt.Beschaedigt, weg + ": zu groß");
                    using (var ein = antwort.GetResponseStream())
                    using (var speicher = new MemoryStream(antwort.ContentLength >= 0 ? (int)antwort.ContentLength : (int)Math.Min(grenze, 65536)))
                    {
                        // Example: an unknown length with grenze 2000 starts the stream at 2000
                        // bytes and uses a 4096-byte buffer, since the buffer is never smaller
                        // than 4 KiB.
                        var puffer = new byte[Math.Max(4096, Math.Min(65536, antwort.ContentLength >= 0 ? (int)antwort.ContentLength : (int)Math.Min(grenze, 65536)))];
                        int n;
                        while ((n = LeseNetz(ein, puffer)) > 0)
                        {
                            // A server that sends more than it announced is cut off at the cap.
                            if (speicher.Length + n > grenze)
                                throw new UpdateFehler(UpdateArt.Beschaedigt, weg + ": zu lang");
                            speicher.Write(puffer, 0, n);
                        }
                        return speicher.ToArray();
                    }
                }
            }
            catch (WebException e)
            {
                // WebException is mapped to an update error kind; the token tells expired from
                // missing.
                throw Deute(e, token);
            }
        }

        /// <summary>
        /// Maps a WebException: a 401 without a token means login, a 401 with one means expired;
        /// other HTTP codes mean server; TLS failures mean certificate; anything else means no
        /// connection.
        /// </summary>
        private static UpdateFehler Deute(WebException e, string token)
        {
            var antwort = e.Response as HttpWebResponse;
            if (antwort != null)
            {
                // The error response is disposed, so its connection is released.
                using (antwort)
                {
                    int code = (int)antwort.StatusCode;
                    if (code == 401) return new UpdateFehler(string.IsNullOrEmpty(token) ? UpdateArt.Anmeldung : UpdateArt.Abgelaufen, "401");
                    return new UpdateFehler(UpdateArt.Server, "Antwort " + code);
                }
            }
            if (e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure)
                return new UpdateFehler(UpdateArt.Zertifikat, e.Status.ToString());
            return new UpdateFehler(UpdateArt.KeineVerbindung, e.Status.ToString());
        }

        /// <summary>
        /// Read failures become no-connection errors, which LadeMitWiederholung retries.
        /// </summary>
        private static int LeseNetz(Stream ein, byte[] puffer)
        {
            try { return ein.Read(puffer, 0, puffer.Length); }
            catch (IOException e) { throw new UpdateFehler(UpdateArt.KeineVerbindung, e.GetType().Name); }
            catch (WebException e) { throw new UpdateFehler(UpdateArt.KeineVerbindung, e.Status.ToString()); }
        }

        /// <summary>
        /// Schreibt ein Stück in die Teile-Datei, Schreibfehler nach Art eingeordnet.
        /// </summary>
        private void SchreibeTeil(FileStream aus, byte[] puffer, int n)
        {
            // The test hook runs before each write, so a simulated full disk follows the same path
            // as a real one.
            try { Plattenvoll(); aus.Write(puffer, 0, n); }
            catch (IOException e) { throw AlsSchreibfehler(e); }
        }

        /// <summary>
        /// Für den Test: meldet nach PruefVollNach Schreibvorgängen eine volle
        /// Platte mit HRESULT 0x80070070, ohne dass eine echte volle Platte
        /// gebraucht wird.
        /// </summary>
        private void Plattenvoll()
        {
            // Off while PruefVollNach is negative. vollZaehler counts writes across all threads,
            // so write N+1 fails.
            if (PruefVollNach >= 0 && Interlocked.Increment(ref vollZaehler) > PruefVollNach)
                throw new IOException("Prüflauf: Platte voll", unchecked((int)0x80070070));
        }
        /// <summary>
        /// Test setting: the number of writes allowed before a simulated full disk; -1 turns it
        /// off.
        /// </summary>
        public int PruefVollNach = -1;

        /// <summary>
        /// Ein großes Stück über die Teile-Datei. Was schon in ihr steht, wird
        /// nicht neu geholt, der Rest wird per Bereichsanfrage angehängt.
        /// </summary>
        private void LadeGross(string weg, string teil, Auftrag a, ref long zaehler)
        {
            // Resumes from the length of the existing .teil. A file longer than expected is
            // discarded and started over.
            long schon = File.Exists(teil) ? new FileInfo(teil).Length : 0;
            if (schon > a.Laenge) { LoescheStill(teil); schon = 0; }
            // A complete .teil counts as loaded without any request.
            if (schon == a.Laenge)
            {
                // Schon vollständig geladen.
                Interlocked.Add(ref geladen, schon);
                zaehler += schon;
                return;
            }

            var token = Token();
            try
            {
                using (var antwort = (HttpWebResponse)Anfrage(weg, token, schon).GetResponse())
                {
                    int code = (int)antwort.StatusCode;
                    // A 200 means the range was ignored, so writing starts from zero; any status
                    // other than 200 or 206 is a server error.
                    if (code == 200) schon = 0;           // Server liefert das Ganze, von vorn schreiben.
                    else if (code != 206) throw new UpdateFehler(UpdateArt.Server, "Antwort " + code);
                    // Bytes already on disk count toward progress, so the percentage matches what
                    // is present.
                    Interlocked.Add(ref geladen, schon);
                    zaehler += schon;
                    using (var ein = antwort.GetResponseStream())
                    using (var aus = OeffneTeil(teil, schon))
                    {
                        var puffer = new byte[65536];
                        long belegt = schon;
                        while (true)
                        {
                            int n = LeseNetz(ein, puffer);
                            if (n == 0) break;
                            belegt += n;
                            // Data beyond the expected length deletes the .teil and is reported as
                            // damaged.
                            if (belegt > a.Laenge)
                            { LoescheStill(teil); throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": zu lang"); }
                            SchreibeTeil(aus, puffer, n);
                            Interlocked.Add(ref geladen, n);
                            zaehler += n;
                        }
                        // A short body is reported as a lost connection; the .teil stays, so the
                        // retry resumes from where it stopped.
                        if (belegt != a.Laenge)
                            throw new UpdateFehler(UpdateArt.KeineVerbindung, a.Sha + ": Verbindung abgerissen");
                    }
                }
            }
            catch (WebException e)
            {
                var antwort = e.Response as HttpWebResponse;
                // A 416 means the range did not fit the file, so the .teil is deleted and the
                // retry starts from zero.
                if (antwort != null && antwort.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                { antwort.Dispose(); LoescheStill(teil); throw new UpdateFehler(UpdateArt.Beschaedigt, a.Sha + ": Bereich"); }
                throw Deute(e, token);
            }
        }

        /// <summary>
        /// Öffnet die Teile-Datei: anhängen, wenn schon etwas darin steht,
        /// sonst neu anlegen.
        /// </summary>
        private static FileStream OeffneTeil(string teil, long von)
        {
            // Append when resuming; otherwise Create truncates any old content.
            try { return new FileStream(teil, von > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536); }
            catch (IOException e) { throw AlsSchreibfehler(e); }
            catch (UnauthorizedAccessException e) { throw new UpdateFehler(UpdateArt.Schreiben, e.Message); }
        }

    }
}

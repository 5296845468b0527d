/*
 * Runs the updater against a game tree that the test builds in a temporary folder and serves from
 * its own HttpListener, which logs every request path (with any Range header) in a queue so tests
 * can check what was downloaded. Each test publishes a state with Veroeffentliche, starts an
 * updater with Starte and polls its snapshots with Warte or Bereit until the expected Lage
 * appears. The constructor points the static Orte settings at a fresh root and a free address
 * before any updater starts, and Dispose closes the listener, which ends the accept thread. Tests
 * empty the request queue before Anstossen, so later assertions count only the requests of that
 * run.
 */
using System;
using System.Collections.Concurrent;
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
    // Die Aufträge des Aktualisierers gegen einen Baum, den der Test selbst baut und über einen
    // eigenen HttpListener (mit Byte-Bereichen) ausliefert. Jeder Test lässt seinen Aktualisierer
    // in "Bereit" zurück: dann schläft er Minuten und greift nicht in den nächsten Test ein.
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Served root: a request path maps straight onto this folder, so files laid under
        /// baum/spiel are reachable as /spiel/...
        /// </summary>
        readonly string baum = Hilfe.Ordner();
        readonly HttpListener hoerer = new HttpListener();
        /// <summary>
        /// Concurrent because Antworte fills it from thread-pool threads while the test thread
        /// reads and drains it.
        /// </summary>
        readonly ConcurrentQueue<string> anfragen = new ConcurrentQueue<string>();

        public UpdateTests()
        {
            // Orte is static, so each test instance overwrites these settings with its own root
            // folder and server address.
            Orte.Wurzel = Hilfe.Ordner();
            Orte.Umgelenkt = true;
            Orte.Quelle = Hilfe.FreieAdresse();
            // HttpListener accepts only prefixes that end in a slash.
            hoerer.Prefixes.Add(Orte.Quelle + "/");
            hoerer.Start();
            // Background thread, so it never keeps the process alive; once Dispose closes the
            // listener, GetContext throws and the loop returns.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext x;
                    try { x = hoerer.GetContext(); } catch (Exception) { return; }
                    // Each request runs on the pool, so a large download does not block accepting
                    // the next request.
                    ThreadPool.QueueUserWorkItem(_ => Antworte(x));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// ObjectDisposedException is ignored so that closing a listener that is already disposed
        /// does not fail the test.
        /// </summary>
        public void Dispose() { try { hoerer.Close(); } catch (ObjectDisposedException) { } }

        // Liefert eine Datei aus dem Baum, mit "Range: bytes=N-" als 206.
        void Antworte(HttpListenerContext x)
        {
            try
            {
                // The log entry is the path plus the Range value, e.g. "/spiel/dateien/xx/<sha>
                // bytes=500000-", which the first-install test searches for.
                string weg = x.Request.Url.AbsolutePath, bereich = x.Request.Headers["Range"];
                anfragen.Enqueue(weg + (bereich != null ? " " + bereich : ""));
                // The leading slash is trimmed because Path.Combine would otherwise treat the path
                // as rooted and ignore baum.
                string pfad = Path.Combine(baum, weg.TrimStart('/'));
                if (!File.Exists(pfad)) { x.Response.StatusCode = 404; x.Response.Close(); return; }
                byte[] alles = File.ReadAllBytes(pfad);
                int von = 0;
                // Only open-ended ranges "bytes=N-" are honoured; any other Range header gets the
                // whole file with the default status 200.
                if (bereich != null && bereich.StartsWith("bytes=") && bereich.EndsWith("-"))
                {
                    // Strips "bytes=" (6 characters) and the trailing "-": "bytes=500000-" has 13
                    // characters, so Substring(6, 6) yields "500000".
                    von = int.Parse(bereich.Substring(6, bereich.Length - 7));
                    x.Response.StatusCode = 206;
                    // For the 1228800-byte test file resumed at 500000 this gives "bytes
                    // 500000-1228799/1228800".
                    x.Response.Headers["Content-Range"] = "bytes " + von + "-" + (alles.Length - 1) + "/" + alles.Length;
                }
                // Without a range von is 0, so the whole file is sent.
                x.Response.ContentLength64 = alles.Length - von;
                x.Response.OutputStream.Write(alles, von, alles.Length - von);
                x.Response.Close();
            }
            catch (Exception) { }
        }

        // Der Baum, wie Aktualisierer ihn liest: stand.txt (signiert), liste/<sha>.gz,
        // dateien/<xx>/<sha> (gzip, wo kleiner) und launcher/neuigkeiten.txt (signiert).
        void Veroeffentliche(long folge, Dictionary<string, byte[]> dateien, long neuFolge = 1,
                             string[] titel = null, bool falschSigniert = false)
        {
            // Everything is laid under "spiel", so the updater finds it below Orte.Quelle +
            // "/spiel/".
            string oben = Path.Combine(baum, "spiel");
            Action<string, byte[]> lege = (rel, daten) =>
            {
                string p = Path.Combine(oben, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, daten);
            };
            // With falschSigniert, Hilfe.Signiert gets a second text that differs from the content
            // by one trailing newline; the rejection tests depend on the updater refusing the
            // result.
            Func<string, byte[]> signiert = text => Hilfe.Signiert(text, falschSigniert ? text + "\n" : null);
            var liste = new StringBuilder();
            long bytes = 0, laden = 0;
            // Ordinal order makes the list text, and with it the list's SHA and file name, the
            // same for the same files.
            foreach (var d in dateien.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                // Content-addressed storage: the path comes from the SHA of the raw content, with
                // its first two characters as the subfolder.
                string sha = Kopf.Sha(d.Value);
                // A file is stored gzipped only when that is smaller; random data and tiny texts
                // stay raw.
                byte[] gz = Hilfe.Gz(d.Value), ab = gz.Length < d.Value.Length ? gz : d.Value;
                lege("dateien/" + sha.Substring(0, 2) + "/" + sha, ab);
                // One line per file: SHA, raw size, stored size, path; e.g. the 10-byte "Lies
                // mich." is stored raw, giving "<sha> 10 10 daten/liesmich.txt".
                liste.Append(sha + " " + d.Value.Length + " " + ab.Length + " " + d.Key + "\n");
                bytes += d.Value.Length; laden += ab.Length;
            }
            byte[] listeGz = Hilfe.Gz(Hilfe.Utf8(liste.ToString()));
            // The list's name is the SHA of its gzip bytes, which stand.txt also carries as
            // liste_sha256 together with liste_groesse.
            lege("liste/" + Kopf.Sha(listeGz) + ".gz", listeGz);
            string json = "{\"neuigkeiten\":[" + string.Join(",", (titel ?? new[] { "Willkommen" })
                .Select((t, i) => "{\"titel\":\"" + t + "\",\"datum\":\"2026-01-" + (20 - i) + "\",\"text\":\"Text\"}")) + "]}";
            // The news sequence is separate from the state's sequence, so the news tests can
            // change it while the state stays at 10.
            lege("launcher/neuigkeiten.txt", signiert("art neuigkeiten\nformat 1\nfolge " + neuFolge + "\n" + json));
            // The version is "v" plus the sequence number, which is what Bereit waits for; counts
            // and byte totals are the ones summed above.
            lege("stand.txt", signiert("format 1\nfolge " + folge + "\nversion v" + folge
                + "\nlauncher_sha256 " + new string('0', 64) + "\nlauncher_groesse 1\nliste_sha256 " + Kopf.Sha(listeGz)
                + "\nliste_groesse " + listeGz.Length + "\ndateien " + dateien.Count + "\nbytes " + bytes
                + "\nladen_bytes " + laden + "\n"));
        }

        /// <summary>
        /// A small three-file game; the liesmich argument gives tests a changed version of one
        /// file.
        /// </summary>
        static Dictionary<string, byte[]> Spiel(string liesmich = "Lies mich.")
        {
            return new Dictionary<string, byte[]>
            {
                { "dro_client.exe", Hilfe.Utf8("client " + new string('c', 3000)) },
                { "config/client.cfg", Hilfe.Utf8("sprache=de\n") },
                { "daten/liesmich.txt", Hilfe.Utf8(liesmich) },
            };
        }

        /// <summary>
        /// frei goes to PruefFrei unchanged; the disk-space test passes 1000 and sets it back to -1
        /// before the retry that succeeds.
        /// </summary>
        static Aktualisierer Starte(Func<bool> spielLaeuft = null, long frei = -1)
        {
            var a = new Aktualisierer { PruefFrei = frei };
            // The updater's own SpielLaeuft is replaced only when a test supplies one.
            if (spielLaeuft != null) a.SpielLaeuft = spielLaeuft;
            a.Start();
            return a;
        }

        /// <summary>
        /// Polls a snapshot every 30 ms and fails after 20 seconds, naming what was awaited and the
        /// current Lage, Art and Technik.
        /// </summary>
        static Aktualisierer.Bild Warte(Aktualisierer a, Func<Aktualisierer.Bild, bool> bis, string was)
        {
            var uhr = Stopwatch.StartNew();
            while (true)
            {
                var b = a.Schnappschuss();
                if (bis(b)) return b;
                if (uhr.Elapsed.TotalSeconds > 20)
                    throw new Xunit.Sdk.XunitException("wartet auf " + was + ", ist " + b.Lage + " " + b.Art + " " + b.Technik);
                Thread.Sleep(30);
            }
        }

        static Aktualisierer.Bild Bereit(Aktualisierer a, string version)
        {
            // Requires the version as well, so a Bereit left over from the previous state does not
            // end the wait early.
            return Warte(a, b => b.Lage == Aktualisierer.Lage.Bereit && b.Version == version, "Bereit " + version);
        }

        /// <summary>
        /// Maps a path from the list to the full path under the game folder.
        /// </summary>
        static string Im(string pfad) { return ListenPfad.Voll(Orte.Spiel, pfad); }

        // ---------- Erstinstallation ----------

        [Fact]
        public void InstalliertAllesSetztGrosseDateiFortEntferntFremdesUndDasSpielIstStartbereit()
        {
            // Random bytes do not compress, so this file is stored raw at 1228800 bytes.
            var spiel = Spiel();
            var gross = new byte[1200 * 1024];
            new Random(7).NextBytes(gross);                        // ungepackt über 1 MB: der Weg über .teil
            spiel["daten/welt.pak"] = gross;
            Veroeffentliche(10, spiel);

            // Never started: it only checks whether the game may start before anything is
            // installed.
            var a0 = new Aktualisierer();
            Assert.NotNull(a0.StartPruefen());                     // vor der Installation startet nichts

            // Ein halb geladenes Stück von früher wird fortgesetzt, nicht neu geholt.
            Directory.CreateDirectory(Orte.Teile);
            // The partial file is named by the SHA of the whole file and holds its first 500000
            // bytes; the updater should ask only for the rest, checked below via the
            // "bytes=500000-" request.
            File.WriteAllBytes(Path.Combine(Orte.Teile, Kopf.Sha(gross) + ".teil"), gross.Take(500000).ToArray());
            // Fremdes fliegt, was dem Spieler gehört (logfiles/, *.log oben), bleibt.
            Directory.CreateDirectory(Path.Combine(Orte.Spiel, "logfiles"));
            File.WriteAllText(Path.Combine(Orte.Spiel, "logfiles", "DSOClient.log"), "log");
            File.WriteAllText(Path.Combine(Orte.Spiel, "alt.log"), "log");
            Directory.CreateDirectory(Path.Combine(Orte.Spiel, "fremd"));
            File.WriteAllText(Path.Combine(Orte.Spiel, "fremd", "weg.dll"), "x");

            var a = Starte();
            var b = Bereit(a, "v10");
            Assert.True(b.Erstinstallation);
            foreach (var d in spiel) Assert.Equal(d.Value, File.ReadAllBytes(Im(d.Key)));
            Assert.Contains(anfragen, z => z.StartsWith("/spiel/dateien/") && z.EndsWith(" bytes=500000-"));
            Assert.False(Directory.Exists(Path.Combine(Orte.Spiel, "fremd")));
            Assert.True(File.Exists(Path.Combine(Orte.Spiel, "logfiles", "DSOClient.log")));
            Assert.True(File.Exists(Path.Combine(Orte.Spiel, "alt.log")));
            // The folder for partial downloads is gone once the install is complete.
            Assert.False(Directory.Exists(Orte.Teile));
            Assert.Null(a.StartPruefen());                         // der Start des Spiels ist frei

            // Ein Spielstart nach beschädigter Hauptdatei wird angehalten.
            File.WriteAllText(Im("dro_client.exe"), "kaputt");
            Assert.Equal("Das Spiel ist noch nicht vollständig geladen.", a.StartPruefen());
        }

        // ---------- Update auf einen neueren Stand, wartet auf das Spiel ----------

        [Fact]
        public void AktualisiertNurGeaendertesErstWennDasSpielBeendetIst()
        {
            Veroeffentliche(10, Spiel());
            bool laeuft = false;
            // The flag is read with Volatile because the updater queries it from its own thread
            // while the test changes it.
            var a = Starte(() => Volatile.Read(ref laeuft));
            Bereit(a, "v10");

            // Against v10: liesmich changes, client.cfg is dropped, neu.txt is added and the
            // client stays the same.
            var neu = Spiel("Neue Fassung.");
            neu.Remove("config/client.cfg");
            neu["daten/neu.txt"] = Hilfe.Utf8("neu");
            Veroeffentliche(11, neu);
            // Drained so that only the downloads of the v11 run are counted.
            while (anfragen.TryDequeue(out _)) { }
            Volatile.Write(ref laeuft, true);
            a.Anstossen();
            // While the game runs, the updater waits and nothing is changed on disk, as the next
            // two asserts show.
            Warte(a, b => b.Lage == Aktualisierer.Lage.Wartet, "Wartet");
            Assert.Equal("Lies mich.", File.ReadAllText(Im("daten/liesmich.txt")));
            Assert.True(File.Exists(Im("config/client.cfg")));

            Volatile.Write(ref laeuft, false);
            var fertig = Bereit(a, "v11");
            Assert.False(fertig.Erstinstallation);
            foreach (var d in neu) Assert.Equal(d.Value, File.ReadAllBytes(Im(d.Key)));
            Assert.False(File.Exists(Im("config/client.cfg")));      // nicht mehr im Stand: entfernt
            var geladen = anfragen.Where(z => z.StartsWith("/spiel/dateien/")).ToList();
            // Two downloads: the changed liesmich.txt and the new neu.txt; the unchanged client is
            // not fetched again.
            Assert.Equal(2, geladen.Count);                          // nur die geänderte und die neue Datei
            Assert.Null(a.StartPruefen());
        }

        // ---------- Reparatur: Bericht, Wiederherstellung ----------

        [Fact]
        public void ReparaturFindetVeraendertesUndFehlendesUndSchreibtDenBericht()
        {
            var spiel = Spiel();
            Veroeffentliche(10, spiel);
            var a = Starte();
            Bereit(a, "v10");

            // Gleiche Größe, gleiche Zeit: nur die volle Prüfung (SHA-256) sieht das.
            string liesmich = Im("daten/liesmich.txt");
            // "Lies DICH." is as long as "Lies mich.", and restoring the time keeps both size and
            // timestamp as before.
            var zeit = File.GetLastWriteTimeUtc(liesmich);
            File.WriteAllText(liesmich, "Lies DICH.");
            File.SetLastWriteTimeUtc(liesmich, zeit);
            File.Delete(Im("config/client.cfg"));
            // An extra file at the top level, which the report lists and removes.
            File.WriteAllText(Im("fremd.dat"), "x");

            a.Reparieren();
            var b = Warte(a, x => x.Lage == Aktualisierer.Lage.Bereit && x.Bericht != null && x.Bericht.Fertig, "Bericht");
            var zeilen = b.Bericht.Zeilen();
            Assert.Contains(zeilen, z => z.StartsWith("Problems:      2 files") && z.Contains("(1 missing, 1 damaged)"));
            Assert.Contains(zeilen, z => z.StartsWith("Extra files:   1 ") && z.EndsWith("were removed"));
            Assert.Contains("Result:        2 repaired, 0 failed", zeilen);
            Assert.Contains(zeilen, z => z.StartsWith("repaired  missing") && z.EndsWith("config/client.cfg"));
            Assert.Contains(zeilen, z => z.StartsWith("repaired  damaged") && z.Contains("daten/liesmich.txt  (checksum mismatch)"));
            // The report on disk holds exactly the lines of the snapshot's report.
            Assert.Equal(zeilen, File.ReadAllLines(Aktualisierer.BerichtDatei));
            Assert.Equal("2 Dateien wurden repariert.", b.Ergebnis);
            foreach (var d in spiel) Assert.Equal(d.Value, File.ReadAllBytes(Im(d.Key)));
            Assert.False(File.Exists(Im("fremd.dat")));

            // Ein zweiter Lauf findet nichts mehr.
            int nummer = b.Bericht.Nummer;
            // Report numbers grow with each run, so waiting for a higher number skips the previous
            // report.
            a.Reparieren();
            b = Warte(a, x => x.Bericht != null && x.Bericht.Nummer > nummer && x.Bericht.Fertig, "zweiter Bericht");
            Assert.Contains("Result:        All files are OK.", b.Bericht.Zeilen());
        }

        // ---------- Abgelehnt: falsche Signatur, älterer Stand; danach geht es weiter ----------

        [Fact]
        public void LehntFalscheSignaturUndAelterenStandAbUndLaedtDabeiNichts()
        {
            Veroeffentliche(10, Spiel());
            var a = Starte();
            Bereit(a, "v10");
            // The stored state is kept so each rejected run can be shown to leave it byte for
            // byte.
            byte[] standVorher = File.ReadAllBytes(Path.Combine(Orte.Stand, "stand.txt"));

            // One newer state with a bad signature and one validly signed state older than the
            // installed 10.
            var abgelehnt = new[] { new { Folge = 11L, Falsch = true, Art = UpdateArt.Signatur, Band = "Die Signatur des Updates ist ungültig" },
                                    new { Folge = 9L, Falsch = false, Art = UpdateArt.Veraltet, Band = "Der Server bietet einen älteren Stand an" } };
            foreach (var fall in abgelehnt)
            {
                Veroeffentliche(fall.Folge, Spiel("anders " + fall.Folge), falschSigniert: fall.Falsch);
                while (anfragen.TryDequeue(out _)) { }
                a.Anstossen();
                var b = Warte(a, x => x.Lage == Aktualisierer.Lage.Fehler && x.Art == fall.Art, fall.Art.ToString());
                Assert.StartsWith(fall.Band, Launcher.Grundtext(b));
                Assert.True(b.NochmalIn > 0);                        // ein neuer Versuch ist geplant
                // Rejection happens on stand.txt alone: neither the list nor any file is
                // requested.
                Assert.DoesNotContain(anfragen, z => z.StartsWith("/spiel/liste/") || z.StartsWith("/spiel/dateien/"));
                Assert.Equal("Lies mich.", File.ReadAllText(Im("daten/liesmich.txt")));
                Assert.Equal(standVorher, File.ReadAllBytes(Path.Combine(Orte.Stand, "stand.txt")));
                Assert.Null(a.StartPruefen());
            }

            // After both rejections a valid newer state still installs.
            Veroeffentliche(12, Spiel("richtig"));
            a.Anstossen();
            Bereit(a, "v12");
            Assert.Equal("richtig", File.ReadAllText(Im("daten/liesmich.txt")));
        }

        // ---------- Volle Platte: vorher (zu wenig frei) und beim Schreiben ----------

        [Fact]
        public void VollePlatteHaeltAnNenntNoetigUndFreiUndGehtDanachWeiter()
        {
            Veroeffentliche(10, Spiel());
            var a = Starte(frei: 1000);
            var b = Warte(a, x => x.Lage == Aktualisierer.Lage.Fehler, "Fehler");
            Assert.Equal(UpdateArt.PlatteVoll, b.Art);
            Assert.True(b.NoetigMb >= 100 && b.FreiMb == 0);
            Assert.Equal("Nicht genug Platz auf der Festplatte: " + b.NoetigMb + " MB nötig, 0 MB frei.", Launcher.Grundtext(b));
            // The space check stops the run before anything is written.
            Assert.False(File.Exists(Im("dro_client.exe")));

            a.PruefFrei = -1;
            a.Anstossen();
            Bereit(a, "v10");

            // Beim Schreiben voll (HRESULT 0x80070070), nach dem ersten von drei Stücken.
            Veroeffentliche(11, new Dictionary<string, byte[]> { { "dro_client.exe", Hilfe.Utf8("2") }, { "a.txt", Hilfe.Utf8("a") }, { "b.txt", Hilfe.Utf8("b") } });
            a.PruefVollNach = 1;
            a.Anstossen();
            b = Warte(a, x => x.Lage == Aktualisierer.Lage.Fehler, "Fehler beim Schreiben");
            Assert.Equal(UpdateArt.PlatteVoll, b.Art);
            Assert.Equal("Die Festplatte ist voll. Bitte mache Platz frei.", Launcher.Grundtext(b));
            // The run stops partway, so the installed version stays v10.
            Assert.Equal("v10", b.Version);

            a.PruefVollNach = -1;
            a.Anstossen();
            Bereit(a, "v11");
            // b.txt is the last of the three files, so its content shows the retried update
            // completed.
            Assert.Equal("b", File.ReadAllText(Im("b.txt")));
        }

        // ---------- Neuigkeiten: nur eine höhere Folge ersetzt die gespeicherten ----------

        [Fact]
        public void NeuigkeitenNehmenNurEineHoehereFolgeUndErscheinenImFenster()
        {
            Veroeffentliche(10, Spiel(), neuFolge: 5, titel: new[] { "Fuenf A", "Fuenf B" });
            var a = Starte();
            // The first news load sets the counter to 1 before the game is ready.
            Warte(a, b => b.NeuigkeitenNummer == 1, "erste Neuigkeiten");
            Bereit(a, "v10");

            // A lower sequence (4) keeps the stored news and the counter at 1; a higher one (6)
            // replaces them and raises it to 2.
            var faelle = new[] { new { Folge = 4L, Titel = "Vier", Nummer = 1, Erwartet = "Fuenf A" },
                                 new { Folge = 6L, Titel = "Sechs", Nummer = 2, Erwartet = "Sechs" } };
            foreach (var fall in faelle)
            {
                Veroeffentliche(10, Spiel(), neuFolge: fall.Folge, titel: new[] { fall.Titel });
                // The attempt counter is used because a rejected lower sequence leaves
                // NeuigkeitenNummer unchanged.
                int versuche = a.Schnappschuss().NeuigkeitenVersuche;
                a.Anstossen();
                var b = Warte(a, x => x.NeuigkeitenVersuche > versuche, "Neuigkeiten " + fall.Folge);
                Assert.False(b.NeuigkeitenFehlen);
                Assert.Equal(fall.Nummer, b.NeuigkeitenNummer);
                Assert.Equal(fall.Erwartet, SignierteNeuigkeiten.LiesDatei(SignierteNeuigkeiten.Datei)[0].Titel);
            }

            // Falsch signiert: gilt als Fehlschlag, die gespeicherten bleiben.
            Veroeffentliche(10, Spiel(), neuFolge: 7, titel: new[] { "Sieben" }, falschSigniert: true);
            // Veroeffentliche also signed stand.txt wrongly; putting the installed, valid
            // stand.txt back leaves only the news wrongly signed, so the run fails on the news and
            // not on the state.
            File.WriteAllBytes(Path.Combine(baum, "spiel", "stand.txt"), File.ReadAllBytes(Path.Combine(Orte.Stand, "stand.txt")));
            int vorher = a.Schnappschuss().NeuigkeitenVersuche;
            a.Anstossen();
            Assert.True(Warte(a, x => x.NeuigkeitenVersuche > vorher, "falsche Neuigkeiten").NeuigkeitenFehlen);
            // A validly signed sequence 6 clears the failure flag again.
            Veroeffentliche(10, Spiel(), neuFolge: 6, titel: new[] { "Sechs" });
            vorher = a.Schnappschuss().NeuigkeitenVersuche;
            a.Anstossen();
            Assert.False(Warte(a, x => x.NeuigkeitenVersuche > vorher, "Neuigkeiten wieder da").NeuigkeitenFehlen);

            // Das Fenster zeigt die gespeicherten auf der Startseite und auf Seite 2.
            Launcher.Bildschirmlos = true;
            using (var l = new Launcher(Orte.Wurzel))
            {
                l.NeuigkeitenLaden();
                foreach (string feld in new[] { "neuigkeiten", "neuigkeitenAlle" })
                {
                    // The two news views are private fields and are read through reflection; both
                    // should show only the stored "Sechs" entry.
                    var ansicht = (NeuigkeitenAnsicht)typeof(Launcher).GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l);
                    Assert.Equal(1, ansicht.Anzahl);
                    Assert.Equal("Sechs", ansicht.TitelVon(0));
                }
            }
        }
    }
}

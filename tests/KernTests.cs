/*
 * Tests the core rules that updating, accounts and crash reports depend on. These are reading the
 * signed state header with Kopf.Lies and the gzipped file list with Dateiliste.Lies, and checking
 * list paths with ListenPfad. Further rules cover storing sessions per address, reading and
 * editing a dsor.toml, and interpreting KontoDienst answers. The answers come from Gegenstelle, a
 * local listener that serves one prepared response per call. The remaining tests detect crashes
 * from fresh dumps and logs, scrub game logs, judge the documents folder and format the repair
 * report. Every input is built in memory or in a new temp folder, and most failures are asserted
 * through the UpdateArt kind or a message substring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BrataDex.Tests
{
    // Die Regeln, auf denen Aktualisieren, Anmelden und Absturzbericht ruhen.
    public class KernTests
    {
        /// <summary>
        /// 64 lowercase hex characters, the length of a SHA-256 hex digest. Kopf wants lowercase,
        /// as the uppercase case in the format test shows.
        /// </summary>
        static readonly string ShaA = new string('a', 64), ShaB = new string('b', 64);

        // ---------- Kopf.Lies: der signierte Stand ----------

        static byte[] Stand(string daten, bool verfaelschen = false)
        {
            // When falsified, "folge 7" becomes "folge 8" only in the written body, while the
            // signature still covers the original text.
            return Hilfe.Signiert(daten, verfaelschen ? daten.Replace("folge 7", "folge 8") : null);
        }

        static string Felder(string ohne = null, string format = "1")
        {
            var f = new[] { "format " + format, "folge 7", "version 1.2.3", "launcher_sha256 " + ShaA,
                "launcher_groesse 100", "liste_sha256 " + ShaB, "liste_groesse 50", "dateien 2",
                "bytes 300", "laden_bytes 200" };
            // ohne drops the one line whose key is exactly that word; the added space keeps other
            // keys from matching. The text ends with a newline.
            return string.Join("\n", f.Where(z => ohne == null || !z.StartsWith(ohne + " "))) + "\n";
        }

        [Fact]
        public void KopfNimmtNurDenSigniertenStandImFormat1()
        {
            // A valid header has all ten keys. The five numbers are checked in the order
            // LauncherGroesse, ListeGroesse, Dateien, Bytes, LadenBytes.
            Kopf k = Kopf.Lies(Stand(Felder()));
            Assert.Equal(7, k.Folge);
            Assert.Equal("1.2.3", k.Version);
            Assert.Equal(ShaB, k.ListeSha);
            Assert.Equal(new long[] { 100, 50, 2, 300, 200 },
                new[] { k.LauncherGroesse, k.ListeGroesse, k.Dateien, k.Bytes, k.LadenBytes });

            var signatur = new[] {
                Stand(Felder(), verfaelschen: true),                // Inhalt nach dem Signieren geändert
                Hilfe.Utf8(Felder()),                               // ohne Signaturzeile
                Hilfe.Utf8("signatur %%%\n" + Felder()),            // Signatur kein Base64
                Stand(Felder() + new string('x', Kopf.GroesseMax)), // zu groß
            };
            // Each of these four inputs must fail with kind Signatur: a changed body, no signature
            // line, a signature that is not Base64, and oversize input.
            foreach (byte[] roh in signatur)
                Assert.Equal(UpdateArt.Signatur, Assert.Throws<UpdateFehler>(() => Kopf.Lies(roh)).Art);

            // These are correctly signed but break the format: a missing dateien line, format 2,
            // and an uppercase hash. Each gives kind Format.
            var format = new[] { Felder(ohne: "dateien"), Felder(format: "2"), Felder().Replace(ShaB, ShaB.ToUpperInvariant()) };
            foreach (string daten in format)
                Assert.Equal(UpdateArt.Format, Assert.Throws<UpdateFehler>(() => Kopf.Lies(Stand(daten))).Art);
        }

        // ---------- Dateiliste.Lies ----------

        // Jede Datei 10 Bytes groß; der Stand zählt die Pfade, außer er wird verstellt.
        static List<Eintrag> Liste(string[] pfade, int dateienPlus = 0, int bytesPlus = 0)
        {
            // Each line reads "<sha> 10 4 <path>", which Lies turns into Groesse 10 and Laenge 4.
            byte[] gz = Hilfe.Gz(Hilfe.Utf8(string.Join("\n", pfade.Select(p => ShaA + " 10 4 " + p)) + "\n"));
            // The header matches the gzip's real size and hash, so only the content checks can
            // fail. For example, one path with bytesPlus 1 declares 11 bytes against 10 listed and
            // fails on "Anzahl".
            var k = new Kopf { ListeGroesse = gz.Length, ListeSha = Kopf.Sha(gz),
                Dateien = pfade.Length + dateienPlus, Bytes = 10 * pfade.Length + bytesPlus };
            return Dateiliste.Lies(gz, k);
        }

        static void ListeFalsch(string grund, string[] pfade, int dateienPlus = 0, int bytesPlus = 0)
        {
            var f = Assert.Throws<UpdateFehler>(() => Liste(pfade, dateienPlus, bytesPlus));
            Assert.Equal(UpdateArt.Liste, f.Art);
            // The failure must be of kind Liste and name its reason in the message.
            Assert.Contains(grund, f.Message);
        }

        [Fact]
        public void DateilisteVerlangtSaubereEindeutigePfadeUndPasstZumStand()
        {
            var e = Liste(new[] { "dro_client.exe", "data/a.bin", "data/b/c.bin" });
            // Entries keep the order of the list lines.
            Assert.Equal(new[] { "dro_client.exe", "data/a.bin", "data/b/c.bin" }, e.Select(x => x.Pfad));
            Assert.Equal(10, e[0].Groesse);
            Assert.Equal(4, e[0].Laenge);

            ListeFalsch("Pfad ../x", new[] { "dro_client.exe", "../x" });
            // Paths that differ only in case count as duplicates.
            ListeFalsch("doppelt", new[] { "dro_client.exe", "Data/A.bin", "data/a.bin" });
            // "data" cannot be a file when "data/a.bin" needs it as a folder.
            ListeFalsch("zugleich Ordner", new[] { "dro_client.exe", "data", "data/a.bin" });
            // A list without dro_client.exe is refused.
            ListeFalsch("dro_client.exe fehlt", new[] { "data/a.bin" });
            ListeFalsch("Anzahl", new[] { "dro_client.exe" }, dateienPlus: 1);
            ListeFalsch("Anzahl", new[] { "dro_client.exe" }, bytesPlus: 1);

            byte[] gz = Hilfe.Gz(Hilfe.Utf8(ShaA + " 10 4 dro_client.exe\n"));
            var k = new Kopf { ListeGroesse = gz.Length, ListeSha = ShaB, Dateien = 1, Bytes = 10 };
            // A hash that does not match the list bytes gives Beschaedigt, not Liste.
            Assert.Equal(UpdateArt.Beschaedigt, Assert.Throws<UpdateFehler>(() => Dateiliste.Lies(gz, k)).Art);
        }

        // ---------- ListenPfad ----------

        [Fact]
        public void ListenPfadLaesstNurHarmloseSpielpfadeDurch()
        {
            foreach (string gut in new[] { "dro_client.exe", "data/a b.bin", "data/spiel.log", "data/x.dmp" })
                Assert.Null(ListenPfad.Fehler(gut));
            var falsch = new Dictionary<string, string>
            {
                { "", "leer" }, { new string('a', ListenPfad.LaengeMax + 1), "zu lang" },
                { "dätei", "Zeichen außerhalb von ASCII" }, { "a\tb", "Zeichen außerhalb von ASCII" },
                { "a\\b", "verbotenes Zeichen" }, { "a//b", "leerer Abschnitt" },
                { "a/../b", "Punkte im Pfad" }, { "a./b", "Leerzeichen oder Punkt am Ende" },
                { "a /b", "Leerzeichen oder Punkt am Ende" }, { "data/NUL.txt", "Gerätename" },
                { "PROGRA~1/x", "Kurzname" },
                { "logfiles/x.txt", "gehört dem Spieler" }, { "crash.DMP", "gehört dem Spieler" },
                { "fmodoutput.wav", "gehört dem Spieler" },
            };
            // Each entry maps a path to the exact message Fehler must return.
            foreach (var f in falsch) Assert.Equal(f.Value, ListenPfad.Fehler(f.Key));

            string w = Hilfe.Ordner();
            // Voll accepts a root with a trailing separator and converts the list's forward
            // slashes to the platform's separator.
            Assert.Equal(Path.Combine(w, "data", "a.bin"), ListenPfad.Voll(w + Path.DirectorySeparatorChar, "data/a.bin"));
            // A path that leaves the root fails with kind Liste.
            Assert.Equal(UpdateArt.Liste, Assert.Throws<UpdateFehler>(() => ListenPfad.Voll(w, "../x")).Art);
            // ein Nachbar, dessen Name mit dem Zielordner beginnt, liegt außerhalb
            Assert.Throws<UpdateFehler>(() => ListenPfad.Voll(w, "../" + Path.GetFileName(w) + "x/a"));
        }

        // ---------- SitzungSpeicher ----------

        [Fact]
        public void SitzungGiltNurFuerIhreAdresseUndEinLesbaresFile()
        {
            // The "neu" folder does not exist yet, so Schreibe has to create it.
            string datei = Path.Combine(Hilfe.Ordner(), "neu", "sitzung.bin");
            var s = new KontoSitzung { Token = "tok", Name = "Anna", Konto = 42, Url = "http://127.0.0.1:9000",
                Email = "a@b.de", EmailBestaetigt = true, EmailBekannt = true, EmailPflichtAb = 1700000000 };
            SitzungSpeicher.Schreibe(datei, s);
            // The token must not appear as UTF-8 text in the stored file.
            Assert.DoesNotContain("tok", Encoding.UTF8.GetString(File.ReadAllBytes(datei)));

            // The stored address and the asked one differ only in the case of the scheme, and they
            // still match. Every field returns, with Konto and EmailPflichtAb as long.
            KontoSitzung l = SitzungSpeicher.Lies(datei, "HTTP://127.0.0.1:9000");
            Assert.Equal(new object[] { "tok", "Anna", 42L, "a@b.de", true, true, 1700000000L },
                new object[] { l.Token, l.Name, l.Konto, l.Email, l.EmailBestaetigt, l.EmailBekannt, l.EmailPflichtAb });

            // Another port is another address, so nothing is returned.
            Assert.Null(SitzungSpeicher.Lies(datei, "http://127.0.0.1:9001"));
            SitzungSpeicher.Schreibe(datei, s);
            // Unreadable content yields null, and the file is removed.
            File.WriteAllBytes(datei, new byte[] { 1, 2, 3, 4, 5 });
            Assert.Null(SitzungSpeicher.Lies(datei, s.Url));
            Assert.False(File.Exists(datei));
        }

        // ---------- RegelDatei: die dsor.toml eines Bereichs ----------

        [Fact]
        public void BereichLiestTabelleMitKommentarUndTextMitMaskiertemAnfuehrungszeichen()
        {
            string w = Hilfe.Ordner(), pfad = Path.Combine(w, "dsor.toml");
            // The header has a trailing comment, and the string value contains an escaped quote
            // followed by a comment.
            File.WriteAllText(pfad, "[service] # Ports\nlogin_port = 2400\ncharacters = \"a\\\"b.sqlite\" # Spielstand\n");
            var b = new Bereich { KonfigDatei = pfad, Wurzel = w };
            b.LadePorts();
            Assert.Equal(2400, b.Login);
            // The path is the string as written, with the backslash before the quote kept, joined
            // to Wurzel. The trailing comment is not part of it.
            Assert.Equal(Path.Combine(w, "a\\\"b.sqlite"), b.SpielstandDatei);

            var k = new RegelDatei(pfad);
            k.Setze("service", "characters", "\"c.sqlite\"");
            k.Setze("service", "map_port", "30001");
            // Setze replaces a value and keeps its trailing comment. A new key goes right under
            // the table header, before the existing keys.
            Assert.Equal("[service] # Ports\nmap_port = 30001\nlogin_port = 2400\ncharacters = \"c.sqlite\" # Spielstand\n", k.Inhalt());
        }

        // ---------- KontoDienst ----------

        // Ein eigener Dienst auf 127.0.0.1, der genau eine Anfrage so beantwortet.
        sealed class Gegenstelle : IDisposable
        {
            readonly HttpListener h = new HttpListener();
            public readonly string Basis = Hilfe.FreieAdresse();
            /// <summary>
            /// The method, Authorization header and path of the last request served.
            /// </summary>
            public string Methode, Zeichen, Weg;
            public Gegenstelle() { h.Prefixes.Add(Basis + "/"); h.Start(); }

            // Beantwortet die nächste Anfrage so.
            public Task Antworte(int status, string rumpf, string retryAfter = null)
            {
                // GetContext blocks until a request arrives, so it runs on a task started before
                // the client call.
                return Task.Run(() =>
                {
                    var c = h.GetContext();
                    Methode = c.Request.HttpMethod; Zeichen = c.Request.Headers["Authorization"]; Weg = c.Request.Url.AbsolutePath;
                    c.Response.StatusCode = status;
                    if (retryAfter != null) c.Response.AddHeader("Retry-After", retryAfter);
                    byte[] b = Hilfe.Utf8(rumpf);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                });
            }

            public KontoAntwort Frage(int status, string rumpf, string retryAfter = null,
                Dictionary<string, object> inhalt = null, string token = null)
            {
                Task t = Antworte(status, rumpf, retryAfter);
                // The base ends in "/" and the path starts with one.
                KontoAntwort a = KontoDienst.Rufe(Basis + "/", "/anmelden", inhalt, token);
                // Waits up to 10 s for the answer task. Once it has finished, Methode, Zeichen and
                // Weg are filled in for the asserts.
                Assert.True(t.Wait(10000));
                return a;
            }

            public void Dispose() { h.Close(); }
        }

        [Fact]
        public void KontoDienstLiestOkCodeUndFehler()
        {
            using (var g = new Gegenstelle())
            {
                var a = g.Frage(200, "{\"ok\":true,\"token\":\"t1\",\"konto\":5}",
                    inhalt: new Dictionary<string, object> { { "name", "x" } }, token: "abc");
                Assert.True(a.Ok);
                // A request with a body goes out as POST, and a token travels as "Bearer abc".
                // Zahl returns a long, and on success Fehler is empty.
                Assert.Equal(new object[] { 200, "t1", 5L, "", "POST", "Bearer abc", "/anmelden" },
                    new object[] { a.Status, a.Text("token"), a.Zahl("konto"), a.Fehler, g.Methode, g.Zeichen, g.Weg });

                // code fehlt, fehler sieht aus wie ein Code: getauscht
                a = g.Frage(400, "{\"ok\":false,\"fehler\":\"name_vergeben\",\"text\":\"Der Name ist vergeben.\"}");
                Assert.Equal(new object[] { false, 400, "name_vergeben", "Der Name ist vergeben.", "GET", null },
                    new object[] { a.Ok, a.Status, a.Code, a.Fehler, g.Methode, g.Zeichen });
                // fehler ist ein Satz: nichts getauscht
                a = g.Frage(400, "{\"ok\":false,\"fehler\":\"Ein Satz.\",\"text\":\"anders\"}");
                Assert.Equal(new[] { "", "Ein Satz." }, new[] { a.Code, a.Fehler });
                // code steht da: nichts getauscht
                a = g.Frage(400, "{\"ok\":false,\"code\":\"c1\",\"fehler\":\"f_1\",\"text\":\"anders\"}");
                Assert.Equal(new[] { "c1", "f_1" }, new[] { a.Code, a.Fehler });

                // 401: eine Antwort, keine fehlende Verbindung
                a = g.Frage(401, "{\"ok\":false,\"code\":\"sitzung_ungueltig\",\"fehler\":\"Bitte neu anmelden.\"}");
                Assert.Equal(new object[] { false, false, 401, "sitzung_ungueltig" }, new object[] { a.Ok, a.KeineVerbindung, a.Status, a.Code });
                // ok:true bei einem Fehlerstatus zählt nicht; kein JSON ist unverständlich
                Assert.False(g.Frage(500, "{\"ok\":true}").Ok);
                a = g.Frage(200, "<html>");
                // An answer that is not JSON gives this fixed message and is not treated as a
                // missing connection.
                Assert.Equal(new object[] { false, false, "Der Kontodienst antwortet unverständlich." }, new object[] { a.Ok, a.KeineVerbindung, a.Fehler });
            }
        }

        [Fact]
        public void KontoDienstWarteAusFeldOderRetryAfter()
        {
            using (var g = new Gegenstelle())
            {
                // The warte field wins over Retry-After: 30 rather than 99.
                Assert.Equal(30, g.Frage(429, "{\"ok\":false,\"fehler\":\"langsam\",\"warte\":30}", retryAfter: "99").Warte);
                // With warte missing or not a number, the Retry-After seconds are used.
                Assert.Equal(12, g.Frage(429, "{\"ok\":false,\"fehler\":\"langsam\"}", retryAfter: "12").Warte);
                Assert.Equal(12, g.Frage(429, "{\"ok\":false,\"fehler\":\"langsam\",\"warte\":\"bald\"}", retryAfter: "12").Warte);
                // A negative warte gives 0, and a Retry-After in date form is not used.
                Assert.Equal(0, g.Frage(429, "{\"ok\":false,\"fehler\":\"langsam\",\"warte\":-5}", retryAfter: "Wed, 21 Oct 2015 07:28:00 GMT").Warte);
                // An oversized warte is capped at int.MaxValue.
                Assert.Equal(int.MaxValue, g.Frage(429, "{\"ok\":false,\"fehler\":\"x\",\"warte\":99999999999}").Warte);
            }
        }

        [Fact]
        public void KontoDienstOhneVerbindungOderMitFremderAdresse()
        {
            // Nothing listens on the free port, so the call fails to connect. The result has
            // KeineVerbindung set and this fixed message.
            var a = KontoDienst.Rufe(Hilfe.FreieAdresse(), "/status", null, null, 3000);
            Assert.Equal(new object[] { true, false, "Der Kontodienst ist nicht erreichbar." }, new object[] { a.KeineVerbindung, a.Ok, a.Fehler });
            Assert.False(KontoDienst.Lage(Hilfe.FreieAdresse()).Da);

            // unverschlüsselt nur zu diesem Rechner; nichts wird gesendet
            a = KontoDienst.Rufe("http://example.org", "/status", null, null);
            Assert.True(a.KeineVerbindung);
            Assert.Contains("https", a.Fehler);
            // Text that is not an address also counts as no connection.
            Assert.True(KontoDienst.Rufe("kein url", "/status", null, null).KeineVerbindung);
        }

        [Fact]
        public void KontoLageNurVomKontendienst()
        {
            using (var g = new Gegenstelle())
            {
                Func<string, KontoLage> lage = rumpf =>
                {
                    Task t = g.Antworte(200, rumpf);
                    KontoLage l = KontoDienst.Lage(g.Basis);
                    Assert.True(t.Wait(10000));
                    // Lage asks /status.
                    Assert.Equal("/status", g.Weg);
                    return l;
                };
                KontoLage k = lage("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true,\"einladung\":true,"
                    + "\"zugang\":\"schluessel\",\"email\":true,\"email_pflicht_ab\":17,\"warteliste\":true,\"spieler\":3}");
                // Every field is read, and zugang "schluessel" sets Schluessel.
                Assert.Equal(new object[] { true, true, true, true, true, 17L, true, 3 },
                    new object[] { k.Da, k.Registrierung, k.Einladung, k.Schluessel, k.Email, k.EmailPflichtAb, k.Warteliste, k.Spieler });
                k = lage("{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":\"ja\",\"einladung\":true,\"zugang\":\"code\"}");
                // Only a boolean true opens registration, so the string "ja" does not. zugang
                // "code" leaves Schluessel false, and a missing spieler becomes -1.
                Assert.Equal(new object[] { true, false, false, -1 }, new object[] { k.Da, k.Registrierung, k.Schluessel, k.Spieler });
                // ein anderer Dienst auf dem Port ist kein Kontodienst
                k = lage("{\"ok\":true,\"registrierung\":true,\"spieler\":3}");
                // Without dienst "konten" the answer is not accepted, and all fields keep their
                // defaults.
                Assert.Equal(new object[] { false, false, -1 }, new object[] { k.Da, k.Registrierung, k.Spieler });
            }
        }

        // ---------- Absturzwaechter ----------

        [Fact]
        public void AbsturzNurDurchFrischenDump()
        {
            string heim = Hilfe.Ordner();
            DateTime start = DateTime.Now;
            // No dump and exit code 0 means no crash.
            Assert.False(Absturzwaechter.Pruefen(heim, 0, start).Absturz);

            string alt = Path.Combine(heim, "dro_client_1.dmp");
            File.WriteAllText(alt, "MDMP");
            File.SetLastWriteTime(alt, start.AddMinutes(-5));
            File.WriteAllText(Path.Combine(heim, "anderer_2.dmp"), "MDMP");
            // A dump from before the start and a dump with another prefix are ignored, even with
            // exit code 3.
            Assert.False(Absturzwaechter.Pruefen(heim, 3, start).Dump);

            File.WriteAllText(Path.Combine(heim, "dro_client_2.dmp"), "MDMP");
            AbsturzBefund b = Absturzwaechter.Pruefen(heim, 3, start);
            // A dro_client_ dump written after start counts. The exit code is passed through.
            Assert.Equal(new object[] { 3, true, false, true }, new object[] { b.ExitCode, b.Dump, b.LogZeile, b.Absturz });
        }

        [Fact]
        public void AbsturzDurchFehlerzeileNachDemLetztenKopfEinesFrischenLogs()
        {
            string heim = Hilfe.Ordner();
            string log = Spiellog.Datei(heim);
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            DateTime start = DateTime.Now;
            Func<string, bool> fehler = text =>
            {
                File.WriteAllText(log, text);
                // Only LogZeile is checked here, with exit code 0 and no dump.
                return Absturzwaechter.Pruefen(heim, 0, start).LogZeile;
            };

            // The marker may sit inside a line, and CRLF endings work.
            Assert.True(fehler("Local Date/Time: 1\r\nApp Version: 1\r\nx Application Error y\r\n"));
            // A log with no header is checked as a whole.
            Assert.True(fehler("nebula assertion failed\n"));
            // Only lines after the last header count, and an indented header is still recognized.
            Assert.False(fehler("Local Date/Time: 1\nApplication Error\n  Local Date/Time: 2\nalles gut\n"));
            // The markers match in any case.
            Assert.True(fehler("Local Date/Time: 1\nalles gut\nLocal Date/Time: 2\nNEBULA ASSERTION\n"));
            // der Kopf liegt weiter zurück als LogZeilen: der Ausschnitt zählt
            Assert.True(fehler("Application Error\nLocal Date/Time: 1\n" + string.Concat(Enumerable.Repeat("z\n", Absturzwaechter.LogZeilen)) + "Application Error\n"));

            File.WriteAllText(log, "Local Date/Time: 1\nApplication Error\n");
            File.SetLastWriteTime(log, start.AddMinutes(-5));
            // A log last written before the start is ignored.
            Assert.False(Absturzwaechter.Pruefen(heim, 0, start).LogZeile);
        }

        // ---------- Spiellog, Dokumente, Reparaturbericht ----------

        [Fact]
        public void SpiellogSaeubertKennungenUndAnmeldedaten()
        {
            var faelle = new Dictionary<string, string>
            {
                { "Command Line Args: dro_client.exe -sid 123 -rootkey 999", "Command Line Args: [removed]" },
                { "start -sid 123 -AccId 77 -name Hans", "start -sid [removed] -AccId [removed] -name Hans" },
                { "Authorization: Bearer abc.def", "Authorization: Bearer [removed]" },
                { "id 0123abcd-0123-4567-89ab-0123456789AB.", "id [id]." },
                { "key " + new string('f', 40), "key [hex]" },
                { @"C:\Users\Hans Meier\Documents\x.txt", @"C:\Users\[user]\Documents\x.txt" },
                { "d:/Benutzer/eva/spiel", "d:/Benutzer/[user]/spiel" },
                { "Frame 12 took 33 ms, cafe 1234", "Frame 12 took 33 ms, cafe 1234" },
            };
            // Each case maps a raw line to its exact scrubbed form. Short numbers and short
            // hex-like words stay unchanged.
            foreach (var f in faelle) Assert.Equal(f.Value, Spiellog.Saeubern(f.Key));
        }

        [Fact]
        public void DokumenteOrdnerMussDaUndBeschreibbarSein()
        {
            string d = Hilfe.Ordner();
            // Code 0 and a writable folder give Gut, and the check leaves no entry behind.
            Assert.Equal(Dokumente.Lage.Gut, Dokumente.Bewerte(0, d));
            Assert.Empty(Directory.GetFileSystemEntries(d));
            // A nonzero code gives KeinOrdner whatever the path, and so does a blank path.
            Assert.Equal(Dokumente.Lage.KeinOrdner, Dokumente.Bewerte(unchecked((int)0x80070002), d));
            Assert.Equal(Dokumente.Lage.KeinOrdner, Dokumente.Bewerte(0, " "));
            // A missing path gives Fehlt, and so does a file where a folder is expected.
            Assert.Equal(Dokumente.Lage.Fehlt, Dokumente.Bewerte(0, Path.Combine(d, "fehlt")));
            string datei = Path.Combine(d, "datei");
            File.WriteAllText(datei, "");
            Assert.Equal(Dokumente.Lage.Fehlt, Dokumente.Bewerte(0, datei));
            // auch root kann in /proc keine Datei anlegen
            Assert.Equal(Dokumente.Lage.NichtSchreibbar, Dokumente.Bewerte(0, "/proc"));
        }

        [Fact]
        public void ReparaturberichtZeilen()
        {
            var r = new Reparaturbericht { Zeit = new DateTime(2024, 5, 6, 7, 8, 9), Version = "1.2", Geprueft = 12, Sekunden = 3.4, Voll = false };
            var z = r.Zeilen();
            // z[1] holds the time in the form yyyy-MM-dd HH:mm:ss.
            Assert.Equal("Time:          2024-05-06 07:08:09", z[1]);
            Assert.StartsWith("Files checked: 12 (at the start of the launcher", z[3]);
            // 3.4 seconds is printed as "3 s".
            Assert.EndsWith(", 3 s", z[3]);
            // With no findings, problems and result show "none" and "All files are OK."
            Assert.Equal(new[] { "Problems:      none", "Result:        All files are OK." }, z.Skip(4));

            r.Voll = true;
            r.Entfernt = 2;
            r.Befunde.Add(new Befund { Pfad = "data/a.bin", Grund = "missing", Groesse = 1024, Ergebnis = "repaired" });
            r.Befunde.Add(new Befund { Pfad = "b.bin", Grund = "damaged", Einzelheit = "sha", Groesse = 512, Ergebnis = "FAILED", Fehler = "timeout" });
            z = r.Zeilen();
            Assert.Contains("(SHA-256 of every file against the signed file list)", z[3]);
            // 1024 + 512 = 1536 bytes is printed as 1.5 KB, and the counts are grouped by reason.
            Assert.Equal("Problems:      2 files, 1.5 KB (1 missing, 1 damaged)", z[4]);
            Assert.Equal("Extra files:   2 files that do not belong to the game", z[5]);
            // Not yet Fertig, so the result reads as running.
            Assert.Equal("Result:        repair is running", z[6]);

            r.Fertig = true;
            // Fertig adds "were removed" to the extra-files line.
            Assert.Equal("Extra files:   2 files that do not belong to the game were removed", r.Zeilen()[5]);
            r.Abbruch = "disk full";
            z = r.Zeilen();
            // Abbruch drops "were removed" and gives counts plus the reason. A blank line and a
            // column header follow, and a failed row appends Einzelheit and the download error.
            Assert.Equal(new[] {
                "Extra files:   2 files that do not belong to the game",
                "Result:        1 repaired, 1 failed (disk full)",
                "",
                "RESULT    REASON   SIZE (bytes)  FILE",
                "repaired  missing          1024  data/a.bin",
                "FAILED    damaged           512  b.bin  (sha; download: timeout)" }, z.Skip(5));
        }
    }
}

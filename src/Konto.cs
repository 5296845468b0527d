/*
 * Describes a game-server area's ports, paths and login needs. It calls an account service over
 * HTTP or HTTPS and keeps the resulting session encrypted for the current Windows user. It also
 * holds the checks the update path relies on: relative list paths, a signed version header, and
 * SHA-256 hex of bytes and files. Bereich.KontoBasis yields the base address that KontoDienst.Rufe
 * sends to, and Lies fills a KontoAntwort whose fields KontoSitzung copies in. SitzungSpeicher
 * writes that session with DPAPI and discards a stored one whose address differs.
 * KontoDienst.NurLoopback, KontoDienst.PruefAnker and the Orte fields are static, so setting them
 * affects every later call in the process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
namespace BrataDex
{
    /// <summary>
    /// One server area's paths, target host, ports and cached account session, all held in public
    /// fields that callers set directly; the port fields are filled in by LadePorts.
    /// </summary>
    class Bereich
    {
        public string Schluessel;        // Bezeichnung
        public string Titel;             // angezeigter Name
        public string Wurzel;            // Ordner des Bereichs
        public string KonfigDatei;       // die gültige server.cfg des Bereichs
        // auf diesem Rechner
        public string ClientHeim;        // Benutzerordner zum Starten
        public string SpielstandArgument; // als Argument tatsächlich übergeben
        public string LogOrdner;         // die Meldungen des Bereichs
        // aus dem Bereich
        public string Adresse = "127.0.0.1"; // Rechner des Wirts
        public string KontoUrl = "";     // Adresse des Kontodienstes, falls erreichbar
        public int KontoPort = 2398;
        public int ChatPort;
        /// <summary>
        /// Fallback ports in the order login, character, map, console; LadePorts reads them by
        /// index 0 to 3 in exactly that order.
        /// </summary>
        public int[] Standard = new int[] { 2190, 2192, 30000, 2199 };
        // Vorgabe, falls die Konfiguration ohne Port steht
        public bool Entfernt = false;    // der angemeldete Bereich eines anderen Host
        public KontoSitzung Sitzung = null;
        public bool SitzungGeladen = false;
        // Prüfung des Clients im aktuellen Ordner ohne Server
        public int ProbeLogin = 0;
        public int ProbeFiguren = 0;
        public int ProbeKarten = 0;
        public int ProbeKonsole = 0;
        public int ProbeKonto = 0;
        public string ProbeSitzungen = null;
        // Ziele des Starters, von den Ports abgeleitet
        public int Login, Figuren, Karten, Konsole;
        /// <summary>
        /// True only for a remote area with a non-blank address; a local area never counts as set
        /// up, whatever its address.
        /// </summary>
        public bool Eingerichtet
        {
            get { return Entfernt && !String.IsNullOrWhiteSpace(Adresse); }
        }
        /// <summary>
        /// A remote area always requires login. A local one requires it only when the config file
        /// exists and its service/login_pflicht value equals the string "true" exactly, so "True"
        /// or "1" give false.
        /// </summary>
        public bool LoginPflicht
        {
            get
            {
                return Entfernt
                    || (File.Exists(KonfigDatei) && new RegelDatei(KonfigDatei)
                        .Wert("service", "login_pflicht") == "true");
            }
        }
        public string KontoBasis // Grundanschrift des Kontodienstes, ohne
        // Weg. Unverschlüsselt nur auf diesem Rechner.
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(KontoUrl))
                    return KontoUrl.Trim().TrimEnd('/');
                string a = (Adresse ?? "").Trim();
                IPAddress ip;
                bool aufDiesemRechner = String.Equals(a, "localhost",
                    StringComparison.OrdinalIgnoreCase) ||
                    (IPAddress.TryParse(a, out ip) && IPAddress.IsLoopback(ip));
                if (!aufDiesemRechner)
                    return "https://" + a;
                return "http://127.0.0.1:" + KontoPort;
            }
        }
        /// <summary>
        /// An IP literal (IPv4 or IPv6) is returned as it stands after trimming. A host name is
        /// resolved and its first IPv4 address returned. A name with no IPv4 result, a failed
        /// lookup or an invalid name all end in InvalidOperationException.
        /// </summary>
        public string ClientAdresse()
        {
            string adresse = (Adresse ?? "").Trim();
            IPAddress ip;
            if (IPAddress.TryParse(adresse, out ip))
                return adresse;
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(adresse))
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                        return a.ToString();
            }
            catch (SocketException) { }
            catch (ArgumentException) { }
            throw new InvalidOperationException(
                "Die Adresse " + adresse + " lässt sich nicht auflösen.");
        }
        /// <summary>
        /// KontoPort is read for local and remote areas alike, with ProbeKonto taking precedence.
        /// The remote branch ignores the other Probe values and returns before the local branch.
        /// </summary>
        public void LadePorts()
        {
            RegelDatei k = new RegelDatei(KonfigDatei);
            KontoPort = ProbeKonto > 0 ? ProbeKonto
                : k.Zahl("konten", "port", KontoPort);
            if (Entfernt)
            {
                // Nur, wenn der Host der eigene Rechner ist, steht ein Ziel im
                // Eintrag.
                bool eigenerRechner = Adresse == "127.0.0.1" || Adresse == "localhost";
                // The console port additionally needs the config file to exist; character and map
                // ports are read without that check.
                Konsole = (eigenerRechner && File.Exists(KonfigDatei))
                          ? k.Zahl("service", "console_port", Standard[3]) : 0;
                Figuren = eigenerRechner ? k.Zahl("service", "character_port", Standard[1]) : 0;
                Karten = eigenerRechner ? k.Zahl("service", "map_port", Standard[2]) : 0;
                return;
            }
            // Each port takes the probe value if above zero, else the config entry with the
            // matching Standard slot as default; with no probe and no login_port entry,
            // Standard[0], 2190, is passed as the default.
            Login = ProbeLogin > 0 ? ProbeLogin
                : k.Zahl("service", "login_port", Standard[0]);
            Figuren = ProbeFiguren > 0 ? ProbeFiguren
                : k.Zahl("service", "character_port", Standard[1]);
            Karten = ProbeKarten > 0 ? ProbeKarten
                : k.Zahl("service", "map_port", Standard[2]);
            Konsole = ProbeKonsole > 0 ? ProbeKonsole
                : k.Zahl("service", "console_port", Standard[3]);
        }
        /// <summary>
        /// Order of choice: the passed argument, then the config's service/characters value, then
        /// "characters.sqlite"; a relative result is joined to Wurzel, a rooted one is returned
        /// unchanged.
        /// </summary>
        public string SpielstandDatei
        {
            get
            {
                string arg = SpielstandArgument;
                if (string.IsNullOrEmpty(arg))
                {
                    arg = new RegelDatei(KonfigDatei).Wert("service", "characters")
                         ?? "characters.sqlite";
                }
                if (!Path.IsPathRooted(arg))
                    return Path.Combine(Wurzel, arg);
                return arg;
            }
        }


        /// <summary>
        /// All three log files sit directly in LogOrdner; a null LogOrdner makes Path.Combine throw
        /// ArgumentNullException.
        /// </summary>
        public string ServerLog { get { return Path.Combine(LogOrdner, "server.log"); } }
        public string KontoLog { get { return Path.Combine(LogOrdner, "konto.log"); } }
        public string ChatLog  { get { return Path.Combine(LogOrdner, "chat.log"); } }
        public string SitzungsDatei = "";
    }
    struct ProzessInfo
    {
        public int Pid;
        public bool Unser;
        public string Zeile;
    }
    /// <summary>
    /// Client-side state of a logged-in account. The Nimm methods overwrite a field only when the
    /// answer carries that key with a non-null value, so a partial answer keeps earlier values.
    /// </summary>
    class KontoSitzung
    {
        public string Token = "";
        public string Name = "";
        public string Url = "";      // Grundanschrift, zu der das Token gehört
        public long Konto;
        public string Email = "";
        public bool EmailBestaetigt = false;
        public bool EmailBekannt = false; // eine tragfähige Antwort vorhanden
        public long EmailPflichtAb = 0;   // Unixzeit, ab der verlangt wird
        public bool EmailNoetig = false;  // eine Frist vorbei, das Feld pflicht
        public bool Warteliste = false;
        /// <summary>
        /// A present but non-bool warteliste value sets Warteliste to false, since Wahr accepts
        /// only real booleans.
        /// </summary>
        public void NimmWarteliste(KontoAntwort a)
        {
            if (a == null) return;
            if (a.Hat("warteliste")) Warteliste = a.Wahr("warteliste");
        }
        /// <summary>
        /// EmailBekannt becomes true once either e-mail field is present and is never reset here.
        /// Example: an answer with email_bestaetigt true and email_noetig true ends with
        /// EmailNoetig false because of the last line.
        /// </summary>
        public void NimmEmail(KontoAntwort a)
        {
            if (a == null) return;
            if (a.Hat("email")) { Email = a.Text("email"); EmailBekannt = true; }
            if (a.Hat("email_bestaetigt"))
            { EmailBestaetigt = a.Wahr("email_bestaetigt"); EmailBekannt = true; }
            if (a.Hat("email_pflicht_ab")) EmailPflichtAb = a.Zahl("email_pflicht_ab");
            if (a.Hat("email_noetig")) EmailNoetig = a.Wahr("email_noetig");
            if (EmailBestaetigt) EmailNoetig = false; // Bestätigung vor Pflicht
        }
    }
    /// <summary>
    /// Result of one Rufe call: KeineVerbindung marks that no HTTP reply arrived, Status and Daten
    /// hold the reply otherwise, and Ok is only true for a reply whose JSON says ok true.
    /// </summary>
    class KontoAntwort
    {
        public bool Ok = false;
        public bool KeineVerbindung = false;
        public int Status = 0;
        public int Warte = 0;           // Wartezeit bei Drosselung, in Sekunden
        public string Fehler = "";
        public string Code = "";
        public Dictionary<string, object> Daten = new Dictionary<string, object>();
        /// <summary>
        /// Missing or null keys give "" rather than null, so callers can test Length directly;
        /// numbers are formatted with the invariant culture.
        /// </summary>
        public string Text(string name)
        {
            object wert;
            if (!Daten.TryGetValue(name, out wert) || wert == null) return "";
            return Convert.ToString(wert, CultureInfo.InvariantCulture);
        }
        public bool Hat(string name)
        {
            object wert;
            return Daten.TryGetValue(name, out wert) && wert != null;
        }
        /// <summary>
        /// Only a JSON boolean counts; the string "true" or the number 1 give false.
        /// </summary>
        public bool Wahr(string name)
        {
            object wert;
            return Daten.TryGetValue(name, out wert) && wert is bool && (bool)wert;
        }
        // Die Antwort ist nicht vertrauenswürdig: steht eine Zeichenkette
        // statt der Zahl da, kommt 0 heraus, kein Fehler.
        public long Zahl(string name)
        {
            object wert;
            if (!Daten.TryGetValue(name, out wert) || wert == null) return 0;
            try
            {
                // Numeric types go through Convert.ToInt64, which rounds fractions to the nearest
                // even integer (2.5 gives 2). Out-of-range values give 0. Anything else is parsed
                // as text, so "42" gives 42 while "4.2" or a boolean give 0.
                if (wert is int || wert is long || wert is decimal || wert is double)
                    return Convert.ToInt64(wert, CultureInfo.InvariantCulture);
            }
            catch (OverflowException) { return 0; }
            long zahl;
            string zeichen = Convert.ToString(wert, CultureInfo.InvariantCulture);
            if (!long.TryParse(zeichen, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out zahl))
                return 0;
            return zahl;
        }
    }
    /// <summary>
    /// All HTTP traffic to the account service passes through Rufe; Lage and Erreichbar are status
    /// probes built on it.
    /// </summary>
    static class KontoDienst
    {
        /// <summary>
        /// Bodies above 8 MiB are refused by the serializer with an exception that Lies catches and
        /// reports as an unreadable answer.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json
            = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = 8 * 1024 * 1024 };
        /// <summary>
        /// When set, Rufe refuses any non-loopback host before opening a connection.
        /// </summary>
        public static bool NurLoopback = false;  // jede Anschrift erreichbarer
        // Ort muss Loopback sein
        public static string PruefAnker = null;  // Fingerabdruck, gegen den
        // sich die Prüfung richtet, wenn die Kette des Zertifikats nicht stimmt
        static KontoDienst()
        {
            // ServicePointManager is process-wide, so this choice applies to every web request in
            // the launcher. A runtime that rejects TLS 1.3 with NotSupportedException is limited
            // to TLS 1.2.
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }
        /// <summary>
        /// Brackets are stripped because Uri.Host gives IPv6 literals as "[::1]". "localhost"
        /// matches in any case; other names are never resolved and count as not loopback.
        /// </summary>
        private static bool IstLoopback(string host)
        {
            if (String.Equals(host, "localhost",
                StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress ip;
            string roh = host.Trim('[', ']');
            return IPAddress.TryParse(roh, out ip) && IPAddress.IsLoopback(ip);
        }
        public static string PruefeUrl(string url)
        {
            Uri u;
            if (String.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out u))
                return "Die Adresse des Kontodienstes ist ungültig.";
            if (u.Scheme == Uri.UriSchemeHttps) return null;
            if (u.Scheme == Uri.UriSchemeHttp && IstLoopback(u.Host)) return null;
            return "Der Kontodienst muss über https erreichbar sein. "
                 + "Unverschlüsselt geht nur dieser Rechner.";
        }
        /// <summary>
        /// Validation callback, attached only while PruefAnker is set. A certificate without errors
        /// passes. Otherwise the sole error must be a chain error, and the leaf's thumbprint must
        /// equal PruefAnker ignoring case. Because the flags are compared for equality, a name
        /// mismatch, alone or with a chain error, is always rejected.
        /// </summary>
        private static bool Pruefe(object sender, System.Security.Cryptography.X509Certificates.X509Certificate zertifikat,
            System.Security.Cryptography.X509Certificates.X509Chain kette,
            System.Net.Security.SslPolicyErrors fehler)
        {
            if (fehler == System.Net.Security.SslPolicyErrors.None) return true;
            var leaf = zertifikat == null
                ? null : new System.Security.Cryptography.X509Certificates.X509Certificate2(zertifikat);
            return fehler == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors
                && leaf != null && PruefAnker != null
                && String.Equals(leaf.Thumbprint, PruefAnker, StringComparison.OrdinalIgnoreCase);
        }
        // Eine Anfrage. Ohne Inhalt ist es ein Lesen, mit Inhalt ein Schreiben;
        // ohne Zeit bleibt der Launcher bei gesperrtem Dienst hängen.
        public static KontoAntwort Rufe(string basis, string weg,
            Dictionary<string, object> inhalt, string token,
            int wartenMs = 8000)
        {
            KontoAntwort a = new KontoAntwort();
            string fehler = PruefeUrl(basis);
            // The loopback restriction runs only after the scheme check has passed, so both
            // messages cannot occur together.
            if (fehler == null && NurLoopback)
            {
                Uri u = new Uri(basis);
                if (!IstLoopback(u.Host))
                    fehler = "Der Kontodienst ist nicht erreichbar.";
            }
            // A refused address returns at once with KeineVerbindung set; no request is built.
            if (fehler != null)
            {
                a.KeineVerbindung = true;
                a.Fehler = fehler;
                return a;
            }
            try
            {
                // The path weg is appended to the base with its trailing slashes removed, so weg
                // is expected to begin with "/".
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(
                    basis.TrimEnd('/') + weg);
                r.Method = inhalt == null ? "GET" : "POST";
                // Timeout bounds getting the request stream and the response; ReadWriteTimeout
                // bounds the individual reads and writes. Both use the same limit, 8000 ms unless
                // given.
                r.Timeout = wartenMs;
                r.ReadWriteTimeout = wartenMs;
                r.KeepAlive = false;
                // A redirect status is handed to Lies like any other reply instead of being
                // followed, so the token is never re-sent to another address.
                r.AllowAutoRedirect = false;
                // Connects directly, bypassing any system proxy.
                r.Proxy = null;
                r.UserAgent = "BrataDex-Launcher";
                if (PruefAnker != null)
                    r.ServerCertificateValidationCallback = Pruefe;
                if (!String.IsNullOrEmpty(token))
                    r.Headers["Authorization"] = "Bearer " + token;

                if (inhalt != null)
                {
                    // JSON body in UTF-8 without a byte-order mark; ContentLength is set before
                    // the stream is opened.
                    byte[] daten = new UTF8Encoding(false).GetBytes(Json.Serialize(inhalt));
                    r.ContentType = "application/json";
                    r.ContentLength = daten.Length;
                    using (var strom = r.GetRequestStream())
                        strom.Write(daten, 0, daten.Length);
                }
                using (HttpWebResponse antwort = (HttpWebResponse)r.GetResponse())
                    Lies(antwort, a);
            }
            catch (WebException webFehler)
            {
                // Error statuses arrive as WebException with a Response. The body is still parsed
                // so the server's fehler and code reach the caller, but Ok is forced false even if
                // the body claims ok true.
                var antwort = webFehler.Response as HttpWebResponse;
                if (antwort != null)
                {
                    using (antwort)
                    {
                        Lies(antwort, a);
                        a.Ok = false;
                    }
                }
                else
                {
                    // No HTTP reply at all. Certificate and TLS failures get their own messages,
                    // stating that nothing was sent.
                    a.KeineVerbindung = true;
                    a.Fehler = webFehler.Status == WebExceptionStatus.TrustFailure
                        ? "Das Zertifikat des Kontodienstes ist nicht gültig. Nichts wurde gesendet."
                        : webFehler.Status == WebExceptionStatus.SecureChannelFailure
                            ? "Keine sichere Verbindung zum Kontodienst. Nichts wurde gesendet."
                            : "Der Kontodienst ist nicht erreichbar.";
                }
            }
            catch (IOException)
            {
                // Raised when writing the body or reading the reply fails mid-transfer.
                a.KeineVerbindung = true;
                a.Fehler = "Der Kontodienst ist nicht erreichbar.";
            }
            catch (UriFormatException)
            {
                a.KeineVerbindung = true;
                a.Fehler = "Die Adresse des Kontodienstes ist ungültig.";
            }
            return a;
        }
        /// <summary>
        /// True for 1 to 40 characters of lowercase ASCII letters, digits or underscore, e.g.
        /// "zu_viele_versuche"; "Zu viele Versuche" fails.
        /// </summary>
        private static bool WieCode(string text)
        {
            if (String.IsNullOrEmpty(text) || text.Length > 40) return false;
            foreach (char c in text)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                    return false;
            return true;
        }
        /// <summary>
        /// Fills Status, Daten, Ok, Fehler, Code and Warte from one reply. A body that deserializes
        /// to null keeps the previous Daten, and Ok stays false unless a real boolean ok is
        /// present.
        /// </summary>
        private static void Lies(HttpWebResponse antwort, KontoAntwort a)
        {
            a.Status = (int)antwort.StatusCode;
            using (var strom = new StreamReader(antwort.GetResponseStream(), new UTF8Encoding(false)))
            {
                string rumpf = strom.ReadToEnd();
                try
                {
                    a.Daten = Json.Deserialize<Dictionary<string, object>>(rumpf)
                              ?? a.Daten;
                    object ok;
                    a.Ok = a.Daten.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
                    a.Fehler = a.Text("fehler");
                    a.Code = a.Text("code");
                    // Fehlt das Feld code, steht aber ein Code im Feld fehler
                    // und der lesbare Satz im Feld text, werden beide getauscht.
                    if (a.Code.Length == 0 && a.Hat("text") && WieCode(a.Fehler))
                    {
                        // Example: {"fehler":"gesperrt","text":"Konto gesperrt."} yields Code
                        // "gesperrt" and Fehler "Konto gesperrt.".
                        a.Code = a.Fehler;
                        a.Fehler = a.Text("text");
                    }
                    // warte is clamped to 0..int.MaxValue, so a negative value becomes 0.
                    a.Warte = (int)Math.Max(0, Math.Min(int.MaxValue, a.Zahl("warte")));
                    int sekunden;
                    // Retry-After is used only when warte gave 0, and only in its integer-seconds
                    // form; an HTTP-date value fails to parse and leaves 0. Example: no warte and
                    // Retry-After "30" give Warte 30.
                    if (a.Warte == 0 && int.TryParse(antwort.Headers["Retry-After"],
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out sekunden)
                        && sekunden > 0)
                        a.Warte = sekunden;
                }
                catch (ArgumentException)
                {
                    a.Ok = false;
                    a.Fehler = "Der Kontodienst antwortet unverständlich.";
                }
                catch (InvalidOperationException)
                {
                    a.Ok = false;
                    a.Fehler = "Der Kontodienst antwortet unverständlich.";
                }
            }
            // Ensures that a non-Ok answer leaving Lies always carries a message.
            if (!a.Ok && a.Fehler.Length == 0)
                a.Fehler = "Der Kontodienst antwortet unverständlich.";
        }
        /// <summary>
        /// Status probe with a 4-second limit. The service counts as present only if ok is true and
        /// dienst equals "konten"; otherwise every other field keeps its empty default.
        /// </summary>
        public static KontoLage Lage(string basis)
        {
            KontoAntwort a = Rufe(basis, "/status", null, null, 4000);
            bool dienstDa = a.Ok && a.Text("dienst") == "konten";
            return new KontoLage
            {
                Da = dienstDa,
                Email = dienstDa && a.Wahr("email"),
                EmailPflichtAb = dienstDa ? a.Zahl("email_pflicht_ab") : 0,
                Registrierung = dienstDa && a.Daten.ContainsKey("registrierung")
                    && a.Daten["registrierung"] is bool && (bool)a.Daten["registrierung"],
                Einladung = dienstDa && a.Daten.ContainsKey("einladung")
                    && a.Daten["einladung"] is bool && (bool)a.Daten["einladung"],
                Zugang = dienstDa ? a.Text("zugang") : "",
                Warteliste = dienstDa && a.Wahr("warteliste"),
                Spieler = dienstDa && a.Daten.ContainsKey("spieler")
                    && a.Daten["spieler"] is int ? (int)a.Daten["spieler"] : -1
            };
        }
        /// <summary>
        /// Runs a full status call and keeps only whether the service was recognised.
        /// </summary>
        public static bool Erreichbar(string basis) { return Lage(basis).Da; }
    }
    class KontoLage
    {
        public bool Da;
        public bool Registrierung;
        public bool Einladung;
        public bool Email;
        public long EmailPflichtAb;
        public bool Warteliste;
        /// <summary>
        /// True only when an invitation is required and Zugang is exactly "schluessel".
        /// </summary>
        public bool Schluessel { get { return Einladung && Zugang == "schluessel"; } }
        public int Spieler = -1;
        public string Zugang = "";
    }
    /// <summary>
    /// Sessions are encrypted with DPAPI for the current Windows user, so another account cannot
    /// read the file. Zusatz is the extra entropy and must be identical for Unprotect; changing it
    /// makes every saved session fail and be deleted on the next Lies.
    /// </summary>
    static class SitzungSpeicher
    {
        private static readonly byte[] Zusatz
            = new UTF8Encoding(false).GetBytes("BrataDex-Launcher-Sitzung-1");
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json
            = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Creates the folder and overwrites any existing file. EmailNoetig and Warteliste are not
        /// stored and start at their defaults after reading.
        /// </summary>
        public static void Schreibe(string datei, KontoSitzung s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            string rumpf = Json.Serialize(new Dictionary<string, object>{
                {"token", s.Token}, {"name", s.Name}, {"konto", s.Konto},
                {"url", s.Url}, {"email", s.Email},
                {"email_bestaetigt", s.EmailBestaetigt},
                {"email_bekannt", s.EmailBekannt},
                {"email_pflicht_ab", s.EmailPflichtAb}
            });
            File.WriteAllBytes(datei, ProtectedData.Protect(
                new UTF8Encoding(false).GetBytes(rumpf), Zusatz,
                DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// A missing file or IOException gives null and leaves the file in place. Any listed
        /// decoding failure, or a stored address that differs from url, deletes the file and gives
        /// null.
        /// </summary>
        public static KontoSitzung Lies(string datei, string url)
        {
            if (!File.Exists(datei)) return null;
            try
            {
                string rumpf = new UTF8Encoding(false).GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(datei), Zusatz, DataProtectionScope.CurrentUser));
                var wert = Json.Deserialize<Dictionary<string, object>>(rumpf);
                var s = new KontoSitzung
                {
                    Token = Convert.ToString(wert["token"]),
                    Name = Convert.ToString(wert["name"]),
                    Konto = Convert.ToInt64(wert["konto"]),
                    Url = Convert.ToString(wert["url"])
                };
                object feld;
                // The e-mail fields are restored only when email_bekannt was saved as true;
                // otherwise they keep their defaults, matching a session that never heard about
                // e-mail.
                if (wert.TryGetValue("email_bekannt", out feld)
                    && feld is bool && (bool)feld)
                {
                    s.EmailBekannt = true;
                    s.Email = wert.TryGetValue("email", out feld) && feld != null
                        ? Convert.ToString(feld) : "";
                    s.EmailBestaetigt = wert.TryGetValue("email_bestaetigt", out feld)
                        && feld is bool && (bool)feld;
                    s.EmailPflichtAb = wert.TryGetValue("email_pflicht_ab", out feld)
                        && feld != null ? Convert.ToInt64(feld,
                        CultureInfo.InvariantCulture) : 0;
                }
                // Compared as whole strings ignoring case, so a trailing slash present on only one
                // side counts as a different service.
                if (String.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            catch (CryptographicException) { }
            catch (ArgumentException) { }           // Json.Deserialize zu tief
            catch (InvalidOperationException) { }
            catch (KeyNotFoundException) { }
            catch (FormatException) { }
            catch (IOException) { return null; }
            Loesche(datei);
            return null;
        }
        /// <summary>
        /// Best effort: I/O and permission errors are ignored, so the file may remain.
        /// </summary>
        public static void Loesche(string datei)
        {
            try { if (File.Exists(datei)) File.Delete(datei); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Every path property is computed from Wurzel on each read, so changing Wurzel moves Exe,
    /// Spiel, Stand and the rest with it. Umgelenkt moves Desktop into Wurzel.
    /// </summary>
    static class Orte
    {
        public static string Wurzel = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "BrataDex");
        public static bool Umgelenkt = false;
        public static string Exe { get { return Path.Combine(Wurzel, ExeName); } }
        public static string Spiel { get { return Path.Combine(Wurzel, "spiel"); } }
        public static string Stand { get { return Path.Combine(Wurzel, "stand"); } }
        public static string Teile { get { return Path.Combine(Stand, "teile"); } }
        public static string Protokolle { get { return Path.Combine(Wurzel, "protokolle"); } }
        public static string Desktop
        {
            get
            {
                return Umgelenkt
                    ? Path.Combine(Wurzel, "desktop-test")
                    : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
        }
        /// <summary>
        /// Compares full paths ignoring case and trailing backslashes, so "C:\Spiel\" equals
        /// "c:\spiel". A null or malformed path gives false instead of throwing;
        /// ArgumentNullException is an ArgumentException.
        /// </summary>
        public static bool Gleich(string a, string b)
        {
            try
            {
                string aa = Path.GetFullPath(a).TrimEnd('\\');
                string bb = Path.GetFullPath(b).TrimEnd('\\');
                return String.Equals(aa, bb, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
        }
        public const string ExeName = "BrataDex.exe";
        public static string Quelle = VorgabeQuelle;
        public const string VorgabeQuelle = "https://launcher-updates.example";
    }
    /// <summary>
    /// Checks relative, slash-separated paths from the update list before they are joined to a
    /// target folder.
    /// </summary>
    static class ListenPfad
    {
        public const int LaengeMax = 200;
        /// <summary>
        /// Returns the reason as a short text, or null when allowed; checks run in order and the
        /// first hit wins. Only printable ASCII from space to tilde passes. Examples:
        /// "spiel/karte.bin" gives null, "a//b" gives "leerer Abschnitt", "COM1.txt" gives
        /// "Gerätename", "PROGRA~1/x" gives "Kurzname", "fehler.log" gives "gehört dem Spieler".
        /// </summary>
        public static string Fehler(string p)
        {
            if (String.IsNullOrEmpty(p)) return "leer";
            if (p.Length > LaengeMax) return "zu lang";
            foreach (char z in p)
            {
                if (z < ' ' || z > '~') return "Zeichen außerhalb von ASCII";
                if (z == '\\' || z == ':' || z == '*' || z == '?'
                    || z == '"' || z == '<' || z == '>' || z == '|') return "verbotenes Zeichen";
            }
            foreach (string st in p.Split('/'))
            {
                if (st.Length == 0) return "leerer Abschnitt";
                if (st == "." || st == "..") return "Punkte im Pfad";
                if (st.EndsWith(" ") || st.EndsWith(".")) return "Leerzeichen oder Punkt am Ende";
                if (Geraet.IsMatch(st)) return "Gerätename";
                if (Kurzname.IsMatch(st)) return "Kurzname";
            }
            if (Geschuetzt(p)) return "gehört dem Spieler";
            return null;
        }
        /// <summary>
        /// The logfiles folder and anything under it is protected in any case. .dmp, .log and
        /// fmodoutput.wav are protected only at the top level, so "sub/fehler.log" is not.
        /// </summary>
        public static bool Geschuetzt(string p)
        {
            if (p.StartsWith("logfiles/", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(p, "logfiles", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.IndexOf('/') >= 0) return false;
            return p.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                || p.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                || String.Equals(p, "fmodoutput.wav", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The root gets exactly one trailing separator so that a sibling such as "spiel2" cannot
        /// pass the prefix test for "spiel". "../x" resolves outside and throws, and so does a
        /// rooted path, which Path.Combine keeps as it is.
        /// </summary>
        public static string Voll(string wurzel, string p)
        {
            string w = Path.GetFullPath(wurzel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string v = Path.GetFullPath(Path.Combine(w, p.Replace('/', Path.DirectorySeparatorChar)));
            if (!v.StartsWith(w, StringComparison.OrdinalIgnoreCase))
                throw new UpdateFehler(UpdateArt.Liste, "Pfad außerhalb des Zielordners: " + p);
            return v;
        }
        private static readonly System.Text.RegularExpressions.Regex Geraet =
            new System.Text.RegularExpressions.Regex(
            @"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex Kurzname =
            new System.Text.RegularExpressions.Regex("~[0-9]",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Art gives the failure category, and the message holds technical detail. Noetig and Frei
    /// carry byte counts only when the thrower sets them.
    /// </summary>
    class UpdateFehler : Exception
    {
        public readonly UpdateArt Art;
        public long Noetig;     // bei Platzmangel
        public long Frei;
        public UpdateFehler(UpdateArt art, string technik = "") : base(technik) { Art = art; }
    }
    static class Signatur
    {
        // Der öffentliche Schlüssel liegt als Ressource im Launcher. Fehlt er,
        // wird nichts bestätigt.
        public static string SchluesselXml()
        {
            // A missing resource gives null, which makes Stimmt return false for every input.
            using (Stream strom = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("RtD.SpielerSchluessel"))
            {
                if (strom == null) return null;
                using (var leser = new StreamReader(strom, new UTF8Encoding(false)))
                    return leser.ReadToEnd();
            }
        }
        /// <summary>
        /// Uses a throwaway key container that is never persisted. VerifyData hashes daten with
        /// SHA-256 and checks the RSA PKCS#1 v1.5 signature. Key or format errors give false
        /// instead of throwing.
        /// </summary>
        public static bool Stimmt(byte[] daten, byte[] unterschrift)
        {
            string xml = SchluesselXml();
            if (xml == null) return false;
            try
            {
                CspParameters par = new CspParameters(24); // RSA mit AES
                par.Flags = CspProviderFlags.CreateEphemeralKey;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(par))
                {
                    rsa.PersistKeyInCsp = false; // im Hauptspeicher, danach weg
                    rsa.FromXmlString(xml);
                    return rsa.VerifyData(daten, "SHA256", unterschrift);
                }
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }
    }
    /// <summary>
    /// Signed version header. The first line is "signatur " plus base64, and every byte after the
    /// first line feed is the signed body of "key value" lines.
    /// </summary>
    class Kopf
    {
        public const int GroesseMax = 8192;
        public byte[] Roh;
        public string Version = "";
        public string LauncherSha = "";
        public long LauncherGroesse;
        public string ListeSha = "";
        public long ListeGroesse;
        public long Folge;
        public long Dateien, Bytes, LadenBytes;
        public static Kopf Lies(byte[] roh)
        {
            // Die Größe wird begrenzt, bevor die Signatur geprüft ist.
            if (roh == null || roh.Length == 0 || roh.Length > GroesseMax)
                throw new UpdateFehler(UpdateArt.Signatur, "Stand fehlt oder ist zu groß");
            int zeile = Array.IndexOf(roh, (byte)10);
            if (zeile < 0) throw new UpdateFehler(UpdateArt.Signatur, "Stand ohne Zeilen");
            string erste = Encoding.ASCII.GetString(roh, 0, zeile);
            if (!erste.StartsWith("signatur "))
                throw new UpdateFehler(UpdateArt.Signatur, "Stand ohne Signatur");
            byte[] sig;
            try { sig = Convert.FromBase64String(erste.Substring(9)); }
            catch (FormatException) { throw new UpdateFehler(UpdateArt.Signatur, "Signatur nicht lesbar"); }
            // The signed body is exactly the bytes after the first LF, so any change there, even a
            // line ending, breaks the signature.
            byte[] daten = new byte[roh.Length - zeile - 1];
            Array.Copy(roh, zeile + 1, daten, 0, daten.Length);
            if (!Signatur.Stimmt(daten, sig))
                throw new UpdateFehler(UpdateArt.Signatur, "Signatur falsch");
            // Fields are parsed only after the signature matched. Each line splits at its first
            // space, and a later duplicate key overwrites an earlier one. Lines without a space or
            // starting with one are skipped; Trim drops a trailing CR from values.
            var felder = new Dictionary<string, string>();
            foreach (string z in new UTF8Encoding(false).GetString(daten).Split('\n'))
            {
                int i = z.IndexOf(' ');
                if (i > 0) felder[z.Substring(0, i)] = z.Substring(i + 1).Trim();
            }
            Func<string, string> text = n => { string v; return felder.TryGetValue(n, out v) ? v : ""; };
            // NumberStyles.None accepts plain digits only, so "-5" or "1,000" fail. A missing
            // field reads as "" and fails too, making every numeric field mandatory.
            Func<string, long> zahl = n =>
            {
                long v;
                if (!long.TryParse(text(n), NumberStyles.None, CultureInfo.InvariantCulture, out v))
                    throw new UpdateFehler(UpdateArt.Format, "Feld " + n);
                return v;
            };
            if (text("format") != "1") throw new UpdateFehler(UpdateArt.Format, "format " + text("format"));
            var k = new Kopf
            {
                Roh = roh,
                Folge = zahl("folge"),
                Version = text("version"),
                LauncherSha = text("launcher_sha256"),
                LauncherGroesse = zahl("launcher_groesse"),
                ListeSha = text("liste_sha256"),
                ListeGroesse = zahl("liste_groesse"),
                Dateien = zahl("dateien"),
                Bytes = zahl("bytes"),
                LadenBytes = zahl("laden_bytes")
            };
            // Hashes must be 64 lowercase hex digits, the same form Hex produces, so they can be
            // compared with Sha results by plain string equality. The version is 1 to 40 letters,
            // digits, dots, underscores or hyphens.
            if (!Hash.IsMatch(k.LauncherSha) || !Hash.IsMatch(k.ListeSha) || !VersionForm.IsMatch(k.Version))
                throw new UpdateFehler(UpdateArt.Format, "Feld unlesbar");
            return k;
        }
        public static string Sha(byte[] daten)
        {
            using (SHA256CryptoServiceProvider s = new SHA256CryptoServiceProvider())
                return Hex(s.ComputeHash(daten));
        }
        /// <summary>
        /// Streams the file rather than loading it. Sharing Read and Delete lets others read or
        /// delete it during hashing, but not write to it.
        /// </summary>
        public static string ShaDatei(string pfad)
        {
            using (SHA256CryptoServiceProvider s = new SHA256CryptoServiceProvider())
                using (FileStream f = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete, 65536, FileOptions.SequentialScan))
                    return Hex(s.ComputeHash(f));
        }
        /// <summary>
        /// Lowercase hex, two characters per byte, high nibble first; byte 0xAF gives h 10 and l
        /// 15, hence "af".
        /// </summary>
        public static string Hex(byte[] b)
        {
            char[] ch = new char[b.Length * 2];
            for (int i = 0; i < b.Length; i++)
            {
                int h = b[i] >> 4, l = b[i] & 15;
                ch[i*2] = (char)(h < 10 ? '0' + h : 'a' + h - 10);
                ch[i*2+1] = (char)(l < 10 ? '0' + l : 'a' + l - 10);
            }
            return new string(ch);
        }
        private static readonly System.Text.RegularExpressions.Regex Hash =
            new System.Text.RegularExpressions.Regex(@"^[0-9a-f]{64}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex VersionForm =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9._-]{1,40}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
    class Eintrag
    {
        public string Sha, Pfad;
        public long Groesse, Laenge;
    }
}

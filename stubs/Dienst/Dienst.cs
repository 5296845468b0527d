// Stand-in for BrataDex's account service and update source (README.md, section "Stand-ins").
// Not a real server: accounts, sessions and codes live in memory, e-mail codes go to the
// console, the update source is a folder of plain files. Two commands:
//   mono Dienst.exe [--port=N] [--baum=DIR] [switches]      serves both on 127.0.0.1
//   mono Dienst.exe veroeffentlichen --spiel=DIR --launcher=EXE --baum=OUT [...]
//                                                           builds and signs the update tree
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrataDex.Dienst
{
    class Konto
    {
        public long Nr;
        public string Name, Salz, Hash, Email = "";
        public bool Bestaetigt, Warteliste;
        public bool Neu;            // made while e-mail is on: must confirm before playing
        public Code EmailCode, ZurueckCode;
    }
    class Code { public string Wert; public DateTime Bis; public int Fehl; }
    class Antwort { public int Status = 200, Warte; public Dictionary<string, object> Daten; }
    class Abbruch : Exception { public Abbruch(string text) : base(text) { } }

    static class Programm
    {
        const string Hilfe =
@"Dienst.exe: stand-in for the BrataDex account service and update source.
  mono Dienst.exe [--port=N] [--baum=DIR] [--zu] [--einladung=C1,C2] [--schluessel=K1,K2]
      [--warteliste] [--email] [--email-ab=YYYY-MM-DD] [--konto=NAME:PASSWORT[:EMAIL]]...
      [--token-pflicht] [--sperre=S] [--spieler=N] [--drossel=KB] [--ablage=DIR]
  mono Dienst.exe veroeffentlichen --spiel=DIR --launcher=EXE --baum=OUT
      [--neuigkeiten=FILE] [--version=V] [--folge=N] [--privat=KEYFILE]";
        static readonly string[] DienstSchalter = { "port", "baum", "zu", "einladung", "schluessel",
            "warteliste", "email", "email-ab", "konto", "token-pflicht", "sperre", "spieler", "drossel", "ablage" };
        static readonly string[] VeroeffentlichenSchalter = { "spiel", "launcher", "baum", "neuigkeiten",
            "version", "folge", "privat" };
        static readonly string[] Wege = { "/registrieren", "/anmelden", "/abmelden", "/passwort", "/email",
            "/email_bestaetigen", "/email_code", "/passwort_vergessen", "/passwort_zuruecksetzen",
            "/schluessel_einloesen", "/spielsitzung", "/absturz", "/verwaltung/melden" };
        const int MaxFehl = 5;                               // wrong tries before a wait
        static readonly TimeSpan CodeDauer = TimeSpan.FromMinutes(15);

        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
        static readonly RandomNumberGenerator Zufall = RandomNumberGenerator.Create();
        static readonly object Sperre = new object();        // guards everything below

        static string baum, ablage;
        static bool zu, email, warteliste, tokenPflicht, mitEinladung, mitSchluessel;
        static long emailAb, naechstesKonto = 1000000001, nummer;
        static int sperrSekunden = 60, spieler = -1, drossel;
        static HashSet<string> einladungen, schluessel;
        static readonly Dictionary<string, Konto> konten = new Dictionary<string, Konto>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Konto> sitzungen = new Dictionary<string, Konto>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> fehl = new Dictionary<string, int>();
        static readonly Dictionary<string, DateTime> gesperrt = new Dictionary<string, DateTime>();

        static int Main(string[] args)
        {
            try
            {
                if (args.Length > 0 && args[0] == "veroeffentlichen") return Veroeffentlichen(args.Skip(1).ToArray());
                if (args.Any(a => a == "--hilfe" || a == "-h" || a == "--help" || !a.StartsWith("--")))
                { Console.Error.WriteLine(Hilfe); return 2; }
                return Dienen(args);
            }
            catch (Abbruch e) { Console.Error.WriteLine("Dienst: " + e.Message); return 2; }
            catch (Exception e) when (e is HttpListenerException || e is SocketException)
            { Console.Error.WriteLine("Dienst: Port nicht zu haben: " + e.Message); return 2; }
        }

        // ---- switches ----------------------------------------------------------------

        static List<string> Werte(string[] a, string name)
        {
            var w = new List<string>();
            foreach (string s in a)
                if (s == "--" + name) w.Add("");
                else if (s.StartsWith("--" + name + "=")) w.Add(s.Substring(name.Length + 3));
            return w;
        }
        static string Wert(string[] a, string name) { return Werte(a, name).LastOrDefault(); }
        static string Muss(string[] a, string name)
        {
            string w = Wert(a, name);
            if (string.IsNullOrEmpty(w)) throw new Abbruch("--" + name + "=... fehlt.\n" + Hilfe);
            return w;
        }
        static long Zahl(string[] a, string name, long vorgabe)
        {
            string w = Wert(a, name);
            long z;
            if (w == null) return vorgabe;
            if (!long.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out z)) throw new Abbruch("--" + name + ": keine Zahl: " + w);
            return z;
        }
        static void NurBekannte(string[] a, string[] bekannt)
        {
            foreach (string s in a)
            {
                string n = s.StartsWith("--") ? s.Substring(2).Split('=')[0] : s;
                if (Array.IndexOf(bekannt, n) < 0) throw new Abbruch("unbekannter Schalter: " + s + "\n" + Hilfe);
            }
        }
        static HashSet<string> Menge(string w)
        {
            return new HashSet<string>((w ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
        static long Jetzt() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // ---- serving -----------------------------------------------------------------

        static int Dienen(string[] a)
        {
            NurBekannte(a, DienstSchalter);
            int port = (int)Zahl(a, "port", 2398);
            baum = Wert(a, "baum");
            if (baum != null && !Directory.Exists(Path.Combine(baum, "spiel")))
                throw new Abbruch("--baum=" + baum + ": kein Ordner spiel darin (erst veroeffentlichen).");
            ablage = Wert(a, "ablage");
            if (ablage != null) Directory.CreateDirectory(ablage);
            zu = Wert(a, "zu") != null;
            email = Wert(a, "email") != null;
            warteliste = Wert(a, "warteliste") != null;
            tokenPflicht = Wert(a, "token-pflicht") != null;
            einladungen = Menge(Wert(a, "einladung"));
            schluessel = Menge(Wert(a, "schluessel"));
            mitEinladung = einladungen.Count > 0;
            mitSchluessel = schluessel.Count > 0;
            if (warteliste && !mitSchluessel) throw new Abbruch("--warteliste braucht --schluessel=...");
            sperrSekunden = (int)Zahl(a, "sperre", 60);
            spieler = (int)Zahl(a, "spieler", -1);
            drossel = (int)Zahl(a, "drossel", 0);
            string ab = Wert(a, "email-ab");
            DateTime tag;
            if (ab != null)
                emailAb = Regex.IsMatch(ab, @"^\d+$") ? long.Parse(ab, CultureInfo.InvariantCulture)
                    : DateTime.TryParseExact(ab, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out tag)
                        ? (long)(tag - new DateTime(1970, 1, 1)).TotalSeconds
                        : throw new Abbruch("--email-ab: Datum JJJJ-MM-TT oder Unixzeit: " + ab);
            foreach (string k in Werte(a, "konto"))
            {
                string[] t = k.Split(new[] { ':' }, 3);
                if (t.Length < 2 || t[0].Length == 0) throw new Abbruch("--konto=NAME:PASSWORT[:EMAIL]: " + k);
                var neu = new Konto { Nr = naechstesKonto++, Name = t[0] };
                SetzePasswort(neu, t[1]);
                if (t.Length > 2) { neu.Email = t[2]; neu.Bestaetigt = true; }
                konten[neu.Name] = neu;
            }

            if (port == 0)
            {
                var frei = new TcpListener(IPAddress.Loopback, 0);
                frei.Start();
                port = ((IPEndPoint)frei.LocalEndpoint).Port;
                frei.Stop();
            }
            var h = new HttpListener();
            h.Prefixes.Add("http://127.0.0.1:" + port + "/");
            h.Start();
            Console.WriteLine("Dienst: http://127.0.0.1:" + port + (baum != null ? "  Baum: " + Path.GetFullPath(baum) : "")
                + (konten.Count > 0 ? "  Konten: " + string.Join(", ", konten.Keys) : ""));
            while (true)
            {
                HttpListenerContext x = h.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Bearbeite(x));
            }
        }

        static void Bearbeite(HttpListenerContext x)
        {
            var q = x.Request;
            string weg = q.Url.AbsolutePath;
            int status = 0;
            try
            {
                string auth = q.Headers["Authorization"] ?? "";
                string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
                if (weg.StartsWith("/spiel/")) status = Datei(x, weg, token);
                else
                {
                    byte[] roh;
                    using (var m = new MemoryStream()) { q.InputStream.CopyTo(m); roh = m.ToArray(); }
                    Antwort a;
                    lock (Sperre) a = Konten(weg, q.HttpMethod, roh, q.ContentType ?? "", token);
                    status = Senden(x.Response, a);
                }
            }
            catch (Exception e) when (e is IOException || e is HttpListenerException || e is ObjectDisposedException)
            { status = -1; }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try { status = Senden(x.Response, Nein(500, "fehler", "Interner Fehler im Dienst.")); } catch (Exception) { }
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + q.HttpMethod + " " + weg + " "
                + (status < 0 ? "abgebrochen" : status.ToString(CultureInfo.InvariantCulture)));
        }

        static int Senden(HttpListenerResponse r, Antwort a)
        {
            byte[] b = Utf8.GetBytes(Json.Serialize(a.Daten));
            r.StatusCode = a.Status;
            r.ContentType = "application/json; charset=utf-8";
            if (a.Warte > 0) r.Headers["Retry-After"] = a.Warte.ToString(CultureInfo.InvariantCulture);
            r.ContentLength64 = b.Length;
            r.OutputStream.Write(b, 0, b.Length);
            r.Close();
            return a.Status;
        }

        // ---- update source: files under --baum, byte ranges -----------------------------

        static int Datei(HttpListenerContext x, string weg, string token)
        {
            HttpListenerResponse r = x.Response;
            if (tokenPflicht && (weg.StartsWith("/spiel/liste/") || weg.StartsWith("/spiel/dateien/")))
            {
                bool gut;
                lock (Sperre) gut = token != null && sitzungen.ContainsKey(token);
                if (!gut) return Senden(r, Ungueltig());
            }
            string rel = weg.Substring(1);
            string pfad = baum == null || rel.Split('/').Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains('\\'))
                ? null : Path.Combine(baum, rel.Replace('/', Path.DirectorySeparatorChar));
            if (x.Request.HttpMethod != "GET" || pfad == null || !File.Exists(pfad)) return Leer(r, pfad == null || x.Request.HttpMethod == "GET" ? 404 : 405);
            using (var f = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long n = f.Length, von = 0, bis = n - 1;
                int status = 200;
                Match m = Regex.Match(x.Request.Headers["Range"] ?? "", @"^\s*bytes=(\d*)-(\d*)\s*$");
                if (m.Success && m.Groups[1].Length + m.Groups[2].Length > 0)
                {
                    if (m.Groups[1].Length == 0) von = Math.Max(0, n - long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    else
                    {
                        von = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        if (m.Groups[2].Length > 0) bis = Math.Min(bis, long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                    }
                    if (von >= n || von > bis)
                    {
                        r.Headers["Content-Range"] = "bytes */" + n;
                        return Leer(r, 416);
                    }
                    status = 206;
                    r.Headers["Content-Range"] = "bytes " + von + "-" + bis + "/" + n;
                }
                r.StatusCode = status;
                r.ContentType = weg.EndsWith(".txt") ? "text/plain; charset=utf-8" : "application/octet-stream";
                r.Headers["Accept-Ranges"] = "bytes";
                r.ContentLength64 = bis - von + 1;
                f.Position = von;
                var puffer = new byte[drossel > 0 ? Math.Max(1024, drossel * 1024 / 10) : 65536];
                for (long rest = bis - von + 1; rest > 0;)
                {
                    int k = f.Read(puffer, 0, (int)Math.Min(puffer.Length, rest));
                    if (k <= 0) break;
                    r.OutputStream.Write(puffer, 0, k);
                    rest -= k;
                    if (drossel > 0) Thread.Sleep(100);          // about drossel KB per second
                }
                r.Close();
                return status;
            }
        }

        static int Leer(HttpListenerResponse r, int status)
        {
            r.StatusCode = status;
            r.ContentLength64 = 0;
            r.Close();
            return status;
        }

        // ---- account service ---------------------------------------------------------------

        static Antwort Ja(params object[] paare)
        {
            var d = new Dictionary<string, object> { { "ok", true } };
            for (int i = 0; i + 1 < paare.Length; i += 2) d[(string)paare[i]] = paare[i + 1];
            return new Antwort { Daten = d };
        }
        static Antwort Nein(int status, string code, string text)
        {
            return new Antwort { Status = status, Daten = new Dictionary<string, object>
                { { "ok", false }, { "code", code }, { "fehler", text } } };
        }
        static Antwort Ungueltig() { return Nein(401, "sitzung_ungueltig", "Die Anmeldung ist abgelaufen. Bitte neu anmelden."); }
        static Antwort Kurz() { return Nein(400, "passwort_kurz", "Das Passwort braucht mindestens 8 Zeichen."); }
        static Antwort Warten(int sekunden)
        {
            var a = Nein(429, "zu_viele_versuche", "Zu viele Versuche. Bitte in " + sekunden + " Sekunden noch einmal versuchen.");
            a.Warte = sekunden;
            a.Daten["warte"] = sekunden;
            return a;
        }
        // Seconds the key still has to wait; 0 when it may try.
        static int Wartezeit(string schl)
        {
            DateTime bis;
            return gesperrt.TryGetValue(schl, out bis) && bis > DateTime.UtcNow
                ? (int)Math.Ceiling((bis - DateTime.UtcNow).TotalSeconds) : 0;
        }
        static void Sperren(string schl) { gesperrt[schl] = DateTime.UtcNow.AddSeconds(sperrSekunden); }
        // A wrong try under the key: the answer, or after MaxFehl of them the wait.
        static Antwort Fehlversuch(string schl, Antwort a)
        {
            int n;
            fehl.TryGetValue(schl, out n);
            if (++n < MaxFehl) { fehl[schl] = n; return a; }
            fehl.Remove(schl);
            Sperren(schl);
            return Warten(sperrSekunden);
        }
        // null when the code is right; the MaxFehl-th wrong one uses the code up.
        static Antwort CodeFalsch(Code c, string eingabe, string schl)
        {
            int w = Wartezeit(schl);
            if (w > 0) return Warten(w);
            if (c == null || c.Bis < DateTime.UtcNow)
                return Nein(400, "code_abgelaufen", "Der Code ist abgelaufen oder verbraucht. Bitte einen neuen anfordern.");
            if (c.Wert == (eingabe ?? "").Trim()) return null;
            if (++c.Fehl < MaxFehl) return Nein(400, "code_falsch", "Der Code stimmt nicht.");
            c.Bis = DateTime.MinValue;
            Sperren(schl);
            return Warten(sperrSekunden);
        }

        static string Text(Dictionary<string, object> d, string name)
        {
            object v;
            return d.TryGetValue(name, out v) && v is string ? (string)v : "";
        }
        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        static byte[] Bytes(int n) { var b = new byte[n]; Zufall.GetBytes(b); return b; }
        static string PasswortHash(string salz, string pw)
        {
            using (var s = SHA256.Create()) return Hex(s.ComputeHash(Utf8.GetBytes(salz + "\n" + pw)));
        }
        static void SetzePasswort(Konto k, string pw) { k.Salz = Hex(Bytes(16)); k.Hash = PasswortHash(k.Salz, pw); }
        static bool PasswortStimmt(Konto k, string pw) { return PasswortHash(k.Salz, pw ?? "") == k.Hash; }
        static string NeuesToken(Konto k) { string t = Hex(Bytes(32)); sitzungen[t] = k; return t; }
        static void AlleAbmelden(Konto k)
        {
            foreach (string t in sitzungen.Where(p => p.Value == k).Select(p => p.Key).ToList()) sitzungen.Remove(t);
        }
        static Code NeuerCode()
        {
            uint z = BitConverter.ToUInt32(Bytes(4), 0) % 1000000;
            return new Code { Wert = z.ToString("D6", CultureInfo.InvariantCulture), Bis = DateTime.UtcNow + CodeDauer };
        }
        static void EmailSenden(Konto k)
        {
            k.EmailCode = NeuerCode();
            Sperren("senden:" + k.Nr);
            Console.WriteLine("E-Mail an " + k.Email + " (" + k.Name + "): Bestätigungscode " + k.EmailCode.Wert);
        }
        static string Maske(string a)
        {
            int at = (a ?? "").IndexOf('@');
            return at <= 0 ? "" : a.Substring(0, 1) + "***" + a.Substring(at);
        }
        static bool WieEmail(string t)
        {
            int at = t.IndexOf('@');
            return t.Length <= 254 && at > 0 && at == t.LastIndexOf('@') && at < t.Length - 1
                && !t.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));
        }
        static Antwort EmailFehler(string adr, Konto selbst)
        {
            if (!WieEmail(adr)) return Nein(400, "email_ungueltig", "Die E-Mail-Adresse ist ungültig.");
            if (konten.Values.Any(k => k != selbst && string.Equals(k.Email, adr, StringComparison.OrdinalIgnoreCase)))
                return Nein(409, "email_vergeben", "Diese E-Mail-Adresse gehört schon zu einem anderen Konto.");
            return null;
        }
        static bool EmailAn { get { return email || emailAb > 0; } }
        static bool EmailNoetig(Konto k)
        {
            return EmailAn && !k.Bestaetigt && (k.Neu || (emailAb > 0 && Jetzt() >= emailAb));
        }
        // The account's e-mail and waitlist fields, as KontoSitzung.NimmEmail/NimmWarteliste read them.
        static Antwort MitKonto(Antwort a, Konto k)
        {
            if (EmailAn)
            {
                a.Daten["email"] = Maske(k.Email);
                a.Daten["email_bestaetigt"] = k.Bestaetigt;
                a.Daten["email_noetig"] = EmailNoetig(k);
                if (emailAb > 0) a.Daten["email_pflicht_ab"] = emailAb;
            }
            a.Daten["warteliste"] = k.Warteliste;
            return a;
        }
        static Konto Finde(string kennung)
        {
            Konto k;
            if (konten.TryGetValue(kennung, out k)) return k;
            return konten.Values.FirstOrDefault(x => x.Bestaetigt && string.Equals(x.Email, kennung, StringComparison.OrdinalIgnoreCase));
        }

        static Antwort Konten(string weg, string methode, byte[] roh, string typ, string token)
        {
            if (weg == "/status") return Status();
            if (Array.IndexOf(Wege, weg) < 0) return Nein(404, "unbekannt", "Das gibt es hier nicht: " + weg);
            if (methode != "POST") return Nein(405, "methode", "Nur POST.");
            Dictionary<string, object> ein = null;
            if (weg != "/verwaltung/melden")
            {
                try { ein = roh.Length == 0 ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(Utf8.GetString(roh)); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                if (ein == null) return Nein(400, "anfrage_ungueltig", "Die Anfrage ist kein JSON-Objekt.");
            }
            switch (weg)
            {
                case "/registrieren": return Registrieren(ein);
                case "/anmelden": return Anmelden(ein);
                case "/passwort_vergessen": return Vergessen(ein);
                case "/passwort_zuruecksetzen": return Zuruecksetzen(ein);
            }
            Konto k = null;
            if (token == null || !sitzungen.TryGetValue(token, out k)) return Ungueltig();
            switch (weg)
            {
                case "/abmelden": sitzungen.Remove(token); return Ja();
                case "/passwort": return PasswortAendern(k, ein);
                case "/email": return EmailSetzen(k, ein);
                case "/email_code":
                    {
                        if (k.Email.Length == 0) return Nein(400, "email_noetig", "Es ist keine E-Mail-Adresse hinterlegt.");
                        if (k.Bestaetigt) return Nein(409, "email_schon_bestaetigt", "Die E-Mail-Adresse ist schon bestätigt.");
                        int w = Wartezeit("senden:" + k.Nr);
                        if (w > 0) return Warten(w);
                        EmailSenden(k);
                        return Ja();
                    }
                case "/email_bestaetigen":
                    {
                        Antwort f = CodeFalsch(k.EmailCode, Text(ein, "code"), "code:" + k.Nr);
                        if (f != null) return f;
                        k.Bestaetigt = true;
                        k.EmailCode = null;
                        Console.WriteLine("E-Mail bestätigt: " + k.Name + " " + k.Email);
                        return MitKonto(Ja(), k);
                    }
                case "/schluessel_einloesen": return Einloesen(k, ein);
                case "/spielsitzung":
                    {
                        if (k.Warteliste) return Nein(403, "warteliste", "Das Konto steht auf der Warteliste.");
                        if (EmailNoetig(k))
                            return MitKonto(Nein(403, "email_noetig", "Zum Spielen braucht das Konto eine bestätigte E-Mail-Adresse."), k);
                        string sid = Guid.NewGuid().ToString();
                        Console.WriteLine("Spielsitzung: " + k.Name + " konto " + k.Nr + " sid " + sid);
                        return MitKonto(Ja("konto", k.Nr, "sid", sid), k);
                    }
                default: return Bericht(k, weg, ein, roh, typ);     // /absturz, /verwaltung/melden
            }
        }

        static Antwort Status()
        {
            var a = Ja("dienst", "konten", "registrierung", !zu, "einladung", mitEinladung || mitSchluessel,
                "zugang", mitSchluessel ? "schluessel" : mitEinladung ? "einladung" : "",
                "email", EmailAn, "warteliste", warteliste,
                "spieler", spieler >= 0 ? spieler : sitzungen.Values.Distinct().Count());
            if (emailAb > 0) a.Daten["email_pflicht_ab"] = emailAb;
            return a;
        }

        static Antwort Registrieren(Dictionary<string, object> ein)
        {
            if (zu) return Nein(403, "registrierung_zu", "Neue Konten sind gerade nicht möglich.");
            string name = Text(ein, "name").Trim(), pw = Text(ein, "passwort"), adr = Text(ein, "email").Trim();
            string code = (Text(ein, "schluessel").Length > 0 ? Text(ein, "schluessel") : Text(ein, "einladung")).Trim();
            if (!Regex.IsMatch(name, @"^[\p{L}\p{N}_.-]{3,24}$"))
                return Nein(400, "name_ungueltig", "Der Name braucht 3 bis 24 Buchstaben, Ziffern oder . _ -.");
            if (konten.ContainsKey(name)) return Nein(409, "name_vergeben", "Diesen Namen gibt es schon.");
            if (pw.Length < 8) return Kurz();
            if (adr.Length == 0 && email) return Nein(400, "email_noetig", "Neue Konten brauchen eine E-Mail-Adresse.");
            Antwort f = adr.Length > 0 ? EmailFehler(adr, null) : null;
            if (f != null) return f;
            bool warte = false;
            if (mitSchluessel)
            {
                if (code.Length == 0 && warteliste) warte = true;
                else if (!schluessel.Remove(code))
                    return Nein(403, "einladung_falsch", "Der Zugangsschlüssel ist ungültig oder schon benutzt.");
            }
            else if (mitEinladung && !einladungen.Contains(code))
                return Nein(403, "einladung_falsch", "Der Einladungscode stimmt nicht.");
            var k = new Konto { Nr = naechstesKonto++, Name = name, Email = adr, Neu = EmailAn, Warteliste = warte };
            SetzePasswort(k, pw);
            konten[name] = k;
            Console.WriteLine("Konto angelegt: " + name + " konto " + k.Nr + (warte ? ", auf der Warteliste" : "")
                + (mitSchluessel && !warte ? ", Schlüssel " + code : ""));
            if (adr.Length > 0) EmailSenden(k);
            return MitKonto(Ja("konto", k.Nr, "name", k.Name), k);
        }

        static Antwort Anmelden(Dictionary<string, object> ein)
        {
            string name = Text(ein, "name").Trim(), schl = "anmelden:" + name.ToLowerInvariant();
            int w = Wartezeit(schl);
            if (w > 0) return Warten(w);
            Konto k;
            if (!konten.TryGetValue(name, out k) || !PasswortStimmt(k, Text(ein, "passwort")))
                return Fehlversuch(schl, Nein(403, "anmeldung_falsch", "Name oder Passwort ist falsch."));
            fehl.Remove(schl);
            return MitKonto(Ja("token", NeuesToken(k), "name", k.Name, "konto", k.Nr), k);
        }

        static Antwort PasswortAendern(Konto k, Dictionary<string, object> ein)
        {
            string schl = "passwort:" + k.Nr, neues = Text(ein, "neues");
            int w = Wartezeit(schl);
            if (w > 0) return Warten(w);
            if (!PasswortStimmt(k, Text(ein, "altes")))
                return Fehlversuch(schl, Nein(403, "passwort_falsch", "Das Passwort ist falsch."));
            fehl.Remove(schl);
            if (neues.Length < 8) return Kurz();
            SetzePasswort(k, neues);
            AlleAbmelden(k);
            return Ja("token", NeuesToken(k));
        }

        static Antwort EmailSetzen(Konto k, Dictionary<string, object> ein)
        {
            string adr = Text(ein, "email").Trim(), schl = "passwort:" + k.Nr;
            if (k.Bestaetigt && k.Email.Length > 0)
            {
                // A confirmed address changes only with the password.
                int w = Wartezeit(schl);
                if (w > 0) return Warten(w);
                if (!PasswortStimmt(k, Text(ein, "passwort")))
                    return Fehlversuch(schl, Nein(403, "passwort_falsch", "Zum Ändern der bestätigten Adresse braucht es das Passwort."));
                fehl.Remove(schl);
            }
            Antwort f = EmailFehler(adr, k);
            if (f != null) return f;
            k.Email = adr;
            k.Bestaetigt = false;
            EmailSenden(k);
            return Ja("email", Maske(adr), "email_bestaetigt", false);
        }

        static Antwort Vergessen(Dictionary<string, object> ein)
        {
            string kennung = Text(ein, "kennung").Trim(), schl = "vergessen:" + kennung.ToLowerInvariant();
            if (kennung.Length == 0) return Nein(400, "kennung_fehlt", "Bitte Kontoname oder E-Mail-Adresse angeben.");
            int w = Wartezeit(schl);
            if (w > 0) return Warten(w);
            Sperren(schl);
            Konto k = Finde(kennung);
            if (k != null && k.Bestaetigt)
            {
                k.ZurueckCode = NeuerCode();
                Console.WriteLine("E-Mail an " + k.Email + " (" + k.Name + "): Code zum Zurücksetzen " + k.ZurueckCode.Wert);
            }
            else Console.WriteLine("Passwort vergessen: \"" + kennung + "\" hat keine bestätigte Adresse, kein Code gesendet");
            return Ja();   // the same answer either way
        }

        static Antwort Zuruecksetzen(Dictionary<string, object> ein)
        {
            Konto k = Finde(Text(ein, "kennung").Trim());
            string neues = Text(ein, "neues");
            if (k == null || k.ZurueckCode == null)
                return Nein(400, "code_abgelaufen", "Der Code ist abgelaufen oder verbraucht. Bitte einen neuen anfordern.");
            if (neues.Length < 8) return Kurz();
            Antwort f = CodeFalsch(k.ZurueckCode, Text(ein, "code"), "zurueck:" + k.Nr);
            if (f != null) return f;
            k.ZurueckCode = null;
            SetzePasswort(k, neues);
            AlleAbmelden(k);
            Console.WriteLine("Passwort zurückgesetzt: " + k.Name);
            return Ja();
        }

        static Antwort Einloesen(Konto k, Dictionary<string, object> ein)
        {
            if (!k.Warteliste) return Nein(409, "warteliste_nicht", "Das Konto steht nicht auf der Warteliste.");
            string schl = "schluessel:" + k.Nr;
            int w = Wartezeit(schl);
            if (w > 0) return Warten(w);
            string code = Text(ein, "schluessel").Trim();
            if (!schluessel.Remove(code))
                return Fehlversuch(schl, Nein(403, "einladung_falsch", "Der Zugangsschlüssel ist ungültig oder schon benutzt."));
            fehl.Remove(schl);
            k.Warteliste = false;
            Console.WriteLine("Schlüssel eingelöst: " + k.Name + " " + code);
            return Ja("warteliste", false);
        }

        // /absturz (JSON from Absturzwaechter.Inhalt) and /verwaltung/melden (any body): a number back.
        static Antwort Bericht(Konto k, string weg, Dictionary<string, object> ein, byte[] roh, string typ)
        {
            long n = ++nummer;
            string art = weg == "/absturz" ? "absturz" : "meldung";
            if (ein != null)
            {
                object log;
                ein.TryGetValue("log", out log);
                Console.WriteLine("Absturz " + n + " von " + k.Name + ": exit_code " + Text0(ein, "exit_code")
                    + ", dump " + Text0(ein, "dump") + ", laufzeit_s " + Text0(ein, "laufzeit_s")
                    + ", client " + Text0(ein, "client_version") + ", launcher " + Text0(ein, "launcher_version")
                    + ", log " + (log as string ?? "").Split('\n').Length + " Zeilen");
            }
            else Console.WriteLine("Meldung " + n + " von " + k.Name + ": " + typ + ", " + roh.Length + " Bytes");
            if (ablage != null)
                File.WriteAllBytes(Path.Combine(ablage, art + "-" + n + (typ.Contains("json") || ein != null ? ".json" : ".bin")), roh);
            return Ja("nummer", n);
        }
        static string Text0(Dictionary<string, object> d, string name)
        {
            object v;
            return d.TryGetValue(name, out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "-";
        }

        // ---- publish: the signed tree from a game folder ----------------------------------

        static int Veroeffentlichen(string[] a)
        {
            NurBekannte(a, VeroeffentlichenSchalter);
            string spiel = Muss(a, "spiel"), launcher = Muss(a, "launcher"), ziel = Muss(a, "baum");
            long folge = Zahl(a, "folge", Jetzt());
            string version = Wert(a, "version") ?? DateTime.UtcNow.ToString("yyyy.MM.dd.HHmmss", CultureInfo.InvariantCulture);
            if (!Regex.IsMatch(version, "^[A-Za-z0-9._-]{1,40}$"))
                throw new Abbruch("--version: 1 bis 40 Zeichen aus A-Z a-z 0-9 . _ -: " + version);
            if (folge < 0) throw new Abbruch("--folge: nicht negativ");
            if (!Directory.Exists(spiel)) throw new Abbruch("--spiel: kein Ordner: " + spiel);
            if (!File.Exists(launcher)) throw new Abbruch("--launcher: keine Datei: " + launcher);
            string nachrichten = Wert(a, "neuigkeiten") ?? Path.Combine(spiel, "neuigkeiten", "neuigkeiten.txt");
            string privat = Wert(a, "privat") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpielerSchluessel.privat.xml");
            if (!File.Exists(privat)) throw new Abbruch("privater Schlüssel fehlt: " + privat + " (--privat=DATEI)");
            string xml = File.ReadAllText(privat);
            int beginn = xml.IndexOf("<RSAKeyValue", StringComparison.Ordinal);
            if (beginn < 0) throw new Abbruch("kein <RSAKeyValue> in " + privat);
            xml = xml.Substring(beginn);
            string oben = Path.Combine(ziel, "spiel");

            // The file list: "<sha256> <size> <stored length> <path>", stored gzipped where smaller.
            var liste = new StringBuilder();
            var pfade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long dateien = 0, bytes = 0, laden = 0;
            string wurzel = Path.GetFullPath(spiel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var alle = Directory.GetFiles(wurzel, "*", SearchOption.AllDirectories)
                .Select(v => v.Substring(wurzel.Length).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(p => p, StringComparer.Ordinal);
            foreach (string pfad in alle)
            {
                if (Geschuetzt(pfad)) { Console.WriteLine("übergangen, gehört dem Spieler: " + pfad); continue; }
                string fehler = PfadFehler(pfad);
                if (fehler == null && !pfade.Add(pfad)) fehler = "doppelt (Groß-/Kleinschreibung)";
                if (fehler != null) throw new Abbruch("Pfad " + pfad + ": " + fehler);
                byte[] roh = File.ReadAllBytes(Path.Combine(wurzel, pfad.Replace('/', Path.DirectorySeparatorChar)));
                string sha = Sha(roh);
                byte[] gz = Gzip(roh);
                byte[] abgelegt = gz.Length < roh.Length ? gz : roh;
                string ort = Path.Combine(oben, "dateien", sha.Substring(0, 2), sha);
                if (!File.Exists(ort) || new FileInfo(ort).Length != abgelegt.Length) Schreibe(ort, abgelegt);
                liste.Append(sha).Append(' ').Append(roh.Length).Append(' ').Append(abgelegt.Length).Append(' ').Append(pfad).Append('\n');
                dateien++; bytes += roh.Length; laden += abgelegt.Length;
            }
            foreach (string p in pfade)
                for (int i = p.IndexOf('/'); i >= 0; i = p.IndexOf('/', i + 1))
                    if (pfade.Contains(p.Substring(0, i))) throw new Abbruch("Pfad ist zugleich Ordner: " + p);
            if (!pfade.Contains("dro_client.exe")) throw new Abbruch("dro_client.exe fehlt oben in " + spiel);

            byte[] listeGz = Gzip(Utf8.GetBytes(liste.ToString()));
            string listeSha = Sha(listeGz);
            Schreibe(Path.Combine(oben, "liste", listeSha + ".gz"), listeGz);
            byte[] exe = File.ReadAllBytes(launcher);
            string exeSha = Sha(exe);
            Schreibe(Path.Combine(oben, "launcher", exeSha + ".exe"), exe);

            byte[] neu = Utf8.GetBytes("art neuigkeiten\nformat 1\nfolge " + folge + "\n" + NeuigkeitenJson(nachrichten, out int anzahl));
            Schreibe(Path.Combine(oben, "launcher", "neuigkeiten.txt"), Signiert(xml, neu));

            // The state last: it is what switches clients over.
            string stand = "format 1\nfolge " + folge + "\nversion " + version
                + "\nlauncher_sha256 " + exeSha + "\nlauncher_groesse " + exe.Length
                + "\nliste_sha256 " + listeSha + "\nliste_groesse " + listeGz.Length
                + "\ndateien " + dateien + "\nbytes " + bytes + "\nladen_bytes " + laden + "\n";
            Schreibe(Path.Combine(oben, "stand.txt"), Signiert(xml, Utf8.GetBytes(stand)));
            Console.WriteLine("Veröffentlicht nach " + Path.GetFullPath(oben) + ": version " + version + ", folge " + folge
                + ", " + dateien + " Dateien, " + bytes + " Bytes (" + laden + " zu laden), liste " + listeSha
                + ", launcher " + exeSha + ", " + anzahl + " Neuigkeiten" + (File.Exists(nachrichten) ? " aus " + nachrichten : ""));
            return 0;
        }

        // "signatur <base64>\n" + the signed bytes: RSA, SHA-256, as Signatur.Stimmt verifies.
        static byte[] Signiert(string xml, byte[] daten)
        {
            var par = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
            using (var rsa = new RSACryptoServiceProvider(par))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(xml);
                byte[] kopf = Encoding.ASCII.GetBytes("signatur " + Convert.ToBase64String(rsa.SignData(daten, "SHA256")) + "\n");
                return kopf.Concat(daten).ToArray();
            }
        }

        // The news file that Neuigkeiten.Lies reads ("D.M.YYYY | Title", text lines, blank line
        // between entries) as the JSON of SignierteNeuigkeiten. Comment lines, which the local
        // reader skips, may add: "#art: update", "#abschnitt: Name | #RRGGBB", "#- a section line".
        static string NeuigkeitenJson(string datei, out int anzahl)
        {
            var liste = new List<Dictionary<string, object>>();
            Dictionary<string, object> n = null, ab = null;
            foreach (string roh in File.Exists(datei) ? File.ReadAllLines(datei, Utf8) : new string[0])
            {
                string z = roh.Trim();
                if (z.StartsWith("#"))
                {
                    if (n == null) continue;
                    if (z.StartsWith("#art:")) n["art"] = z.Substring(5).Trim();
                    else if (z.StartsWith("#abschnitt:"))
                    {
                        string[] t = z.Substring(11).Split('|');
                        ab = new Dictionary<string, object> { { "name", t[0].Trim() }, { "zeilen", new List<string>() } };
                        if (t.Length > 1) ab["farbe"] = t[1].Trim();
                        ((List<object>)n["abschnitte"]).Add(ab);
                    }
                    else if (z.StartsWith("#-") && ab != null) ((List<string>)ab["zeilen"]).Add(z.Substring(2).Trim());
                    continue;
                }
                if (z.Length == 0) { n = null; ab = null; continue; }
                if (n != null) { n["text"] = ((string)n["text"]).Length > 0 ? n["text"] + " " + z : z; continue; }
                n = new Dictionary<string, object> { { "titel", z }, { "text", "" }, { "abschnitte", new List<object>() } };
                Match m = Regex.Match(z, @"^(\d{1,2})\.(\d{1,2})\.(\d{4})\s*\|\s*(.*)$");
                if (m.Success)
                {
                    n["datum"] = m.Groups[3].Value + "-" + m.Groups[2].Value.PadLeft(2, '0') + "-" + m.Groups[1].Value.PadLeft(2, '0');
                    n["titel"] = m.Groups[4].Value.Trim();
                }
                liste.Add(n);
            }
            anzahl = liste.Count;
            return Json.Serialize(new Dictionary<string, object> { { "neuigkeiten", liste } });
        }

        static string Sha(byte[] b) { using (var s = SHA256.Create()) return Hex(s.ComputeHash(b)); }
        static byte[] Gzip(byte[] roh)
        {
            using (var m = new MemoryStream())
            {
                using (var g = new GZipStream(m, CompressionLevel.Optimal, true)) g.Write(roh, 0, roh.Length);
                return m.ToArray();
            }
        }
        // Written beside and renamed over, so that a running Dienst never serves half a file.
        static void Schreibe(string ziel, byte[] daten)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ziel));
            string neu = ziel + ".neu";
            File.WriteAllBytes(neu, daten);
            if (File.Exists(ziel)) File.Replace(neu, ziel, null); else File.Move(neu, ziel);
        }

        // The rules of ListenPfad.Fehler/Geschuetzt, so that the launcher accepts every path.
        static bool Geschuetzt(string p)
        {
            if (p.StartsWith("logfiles/", StringComparison.OrdinalIgnoreCase)) return true;
            return p.IndexOf('/') < 0 && (p.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)
                || p.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "fmodoutput.wav", StringComparison.OrdinalIgnoreCase));
        }
        static string PfadFehler(string p)
        {
            if (p.Length > 200) return "zu lang";
            if (p.Any(z => z < ' ' || z > '~' || "\\:*?\"<>|".IndexOf(z) >= 0)) return "Zeichen außerhalb von ASCII oder verboten";
            foreach (string st in p.Split('/'))
            {
                if (st.EndsWith(" ") || st.EndsWith(".")) return "Leerzeichen oder Punkt am Ende";
                if (Regex.IsMatch(st, @"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\..*)?$", RegexOptions.IgnoreCase)) return "Gerätename";
                if (Regex.IsMatch(st, "~[0-9]")) return "Kurzname";
            }
            return null;
        }
    }
}

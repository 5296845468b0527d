/*
 * Holds helpers shared by the test classes and a small local HTTP service. Hilfe makes unique temp
 * folders and signs bytes with the RSA private key file placed next to the test assembly. It
 * builds signed files in the form "signatur <base64>\n" plus content, gzips data, and builds a
 * headless Launcher in a fresh root by setting static Orte and Launcher switches. Dienst listens
 * on a free loopback port chosen through FreieAdresse. A background thread records each request
 * and answers from a per-path table. Tests change that table with Setze and inspect the requests
 * with Letzte, Wege and Vergiss, all under a lock on the Dienst instance that the thread shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Der Launcher hat statische Lagen (Orte, Takt, Bildschirmlos): die Tests laufen nacheinander.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrataDex.Tests
{
    // Was mehrere Tests brauchen: ein frischer Ordner und die Unterschrift mit dem Schlüssel aus stubs/.
    static class Hilfe
    {
        /// <summary>
        /// The name is "bratadex-test-" plus 32 hex digits from a new Guid, so each call gets its
        /// own folder. The folders are not removed here.
        /// </summary>
        public static string Ordner()
        {
            string d = Path.Combine(Path.GetTempPath(), "bratadex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static byte[] Unterschreibe(byte[] daten)
        {
            // The key file is looked up in the test output folder.
            string xml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpielerSchluessel.privat.xml"));
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Everything before "<RSAKeyValue" is cut off so FromXmlString sees only the key
                // element. If the marker is missing, IndexOf returns -1 and Substring throws.
                rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue", StringComparison.Ordinal)));
                // RSACryptoServiceProvider.SignData with the name "SHA256" hashes with SHA-256 and
                // signs with PKCS#1 v1.5 padding.
                return rsa.SignData(daten, "SHA256");
            }
        }

        // Eine signierte Datei wie Stand und Neuigkeiten: "signatur <base64>\n" + Inhalt.
        // geschrieben: was statt des unterschriebenen Inhalts in der Datei steht (verfälscht).
        public static byte[] Signiert(string unterschrieben, string geschrieben = null)
        {
            // The signature always covers unterschrieben. When geschrieben is given, only the body
            // after the signature line changes, which gives a file whose signature no longer
            // matches its content.
            return Utf8("signatur " + Convert.ToBase64String(Unterschreibe(Utf8(unterschrieben))) + "\n"
                        + (geschrieben ?? unterschrieben));
        }

        public static byte[] Gz(byte[] roh)
        {
            using (var m = new MemoryStream())
            {
                // The inner using disposes the GZipStream, which writes the final block and
                // trailer before m.ToArray reads the buffer. leaveOpen keeps m open for that read.
                using (var g = new GZipStream(m, CompressionMode.Compress, true)) g.Write(roh, 0, roh.Length);
                return m.ToArray();
            }
        }

        // Das Fenster, wie --screenshot und --layout es bauen: ohne Bildschirm, in einem frischen Ordner.
        public static Launcher Fenster(string ini = null)
        {
            // Orte.Wurzel, Orte.Umgelenkt and Launcher.Bildschirmlos are static, so each call
            // changes them for every later Launcher in the process.
            Orte.Wurzel = Ordner();
            Orte.Umgelenkt = true;
            // Written before the constructor so the new Launcher reads the ini on start.
            if (ini != null) File.WriteAllText(Path.Combine(Orte.Wurzel, "launcher.ini"), ini);
            Launcher.Bildschirmlos = true;
            return new Launcher(Orte.Wurzel);
        }

        public static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }

        // Eine Adresse auf 127.0.0.1 mit einem freien Port.
        public static string FreieAdresse()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped right away
            // so the port is open again for whoever binds it next.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return "http://127.0.0.1:" + p;
        }
    }

    /// <summary>
    /// One recorded request. Token holds the Authorization value with any "Bearer " prefix removed,
    /// and Daten holds the parsed JSON body or null if the body was empty.
    /// </summary>
    sealed class Anfrage { public string Methode, Weg, Token; public Dictionary<string, object> Daten; }

    // Ein eigener Dienst auf 127.0.0.1: merkt sich jede Anfrage und antwortet je Weg wie eingestellt.
    sealed class Dienst : IDisposable
    {
        readonly HttpListener h = new HttpListener();
        /// <summary>
        /// Maps a URL path to the status code and JSON body to send back.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<int, string>> antworten = new Dictionary<string, KeyValuePair<int, string>>();
        public readonly List<Anfrage> Anfragen = new List<Anfrage>();
        /// <summary>
        /// Field initializers run before the constructor body, so Basis is set when the prefix is
        /// added.
        /// </summary>
        public readonly string Basis = Hilfe.FreieAdresse();

        public Dienst(string status = "{\"ok\":true,\"dienst\":\"konten\",\"registrierung\":true}")
        {
            // /status gets its answer before the listener starts, so even the first status request
            // sees the configured body.
            Setze("/status", 200, status);
            h.Prefixes.Add(Basis + "/");
            h.Start();
            // A background thread does not keep the test process alive. It ends when GetContext
            // throws after Dispose stops the listener.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext k;
                    try { k = h.GetContext(); } catch (Exception) { return; }
                    // The whole body is read first. The path excludes the query string.
                    string rumpf; using (var r = new StreamReader(k.Request.InputStream, Encoding.UTF8)) rumpf = r.ReadToEnd();
                    string weg = k.Request.Url.AbsolutePath, auth = k.Request.Headers["Authorization"];
                    KeyValuePair<int, string> a;
                    lock (this)
                    {
                        // Only "Bearer " followed by a token is stripped (7 characters). Any other
                        // Authorization value is kept as it stands, and a missing header gives
                        // null.
                        Anfragen.Add(new Anfrage { Methode = k.Request.HttpMethod, Weg = weg,
                            Token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : auth,
                            Daten = rumpf.Length == 0 ? null : new JavaScriptSerializer { MaxJsonLength = 1 << 26 }.Deserialize<Dictionary<string, object>>(rumpf) });
                        // A path with no configured answer gets 200 with {"ok":true}.
                        if (!antworten.TryGetValue(weg, out a)) a = new KeyValuePair<int, string>(200, "{\"ok\":true}");
                    }
                    byte[] b = Hilfe.Utf8(a.Value);
                    // The length is set before writing, so the response goes out with a
                    // Content-Length header rather than chunked.
                    k.Response.StatusCode = a.Key; k.Response.ContentLength64 = b.Length;
                    k.Response.OutputStream.Write(b, 0, b.Length);
                    k.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Takes the same lock as the listener thread, so a change made during a request applies
        /// cleanly to the next one.
        /// </summary>
        public void Setze(string weg, int status, string json) { lock (this) antworten[weg] = new KeyValuePair<int, string>(status, json); }
        public Anfrage Letzte(string weg) { lock (this) return Anfragen.LastOrDefault(a => a.Weg == weg); }
        /// <summary>
        /// Status requests are left out, so tests see only the order of the other calls.
        /// </summary>
        public string[] Wege() { lock (this) return Anfragen.Where(a => a.Weg != "/status").Select(a => a.Weg).ToArray(); }
        public void Vergiss() { lock (this) Anfragen.Clear(); }

        /// <summary>
        /// Stop and Close errors are swallowed, so disposing twice or after a failure does not
        /// throw.
        /// </summary>
        public void Dispose() { try { h.Stop(); h.Close(); } catch (Exception) { } }
    }
}

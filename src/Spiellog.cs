using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrataDex {
    // ==============================================================
    // DIE LOGDATEIEN
    // Der Spielclient schreibt ein Protokoll (`logfiles/DSOClient.log`) und legt
    // bei einem Absturz Speicherabbilder (`dro_client_*.dmp`) in seinen Ordner.
    // Von hier kommen die Fassung des Spiels, die letzten Zeilen des Protokolls
    // (von Zugangsnummern, Kennungen und Benutzernamen gesäubert) und das
    // jüngste Abbild.
    // ==============================================================
    static class Spiellog {
        // Größte Abbilddatei, die genommen wird (2 MiB).
        public const long DumpMax = 2097152;
        // Ein Abbild muss frisch sein: höchstens so viele Stunden alt.
        public const int DumpStunden = 48;

        // Kennungen (GUIDs, mit oder ohne Bindestriche).
        static readonly Regex Kennung = new Regex(@"\b[0-9a-fA-F]{8}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{4}-?[0-9a-fA-F]{12}\b");
        // Lange Hex‑Ketten (Schlüssel, Prüfsummen, Sitzungen).
        static readonly Regex Hex = new Regex(@"\b[0-9a-fA-F]{32,}\b");
        // Zugangsnummern als Startschalter.
        static readonly Regex Schalter = new Regex(@"(?i)(-(?:sid|rootkey|accid|uid)\s+)\S+");
        // Der Benutzerkontenordner in Pfaden.
        static readonly Regex Benutzer = new Regex(@"(?i)\b([A-Z]:[\\/]+(?:Users|Benutzer|Documents and Settings)[\\/]+)[^\\/\r\n]+");
        // Träger‑Zeichen einer Anmeldung.
        static readonly Regex Traeger = new Regex(@"(?i)\b(bearer\s+)\S+");

        // Der Ordner, in dem das Spiel liegt: aus dem Prozess des Fensters, sonst
        // der des Bereichs.
        public static string Ordner(IntPtr fenster, Bereich b) {
            if (fenster != IntPtr.Zero) {
                try {
                    using (var p = Process.GetProcessById(Spielfenster.ProzessVon(fenster))) {
                        return Path.GetDirectoryName(p.MainModule.FileName);
                    }
                }
                catch (ArgumentException) { }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
            return b == null ? null : b.ClientHeim;
        }

        // Die Logdatei. Das Spiel hält sie offen; darum wird sie geteilt gelesen.
        public static string Datei(string ordner) {
            return Path.Combine(ordner, "logfiles", "DSOClient.log");
        }
        static string Lies(string datei, bool vonHinten, int bytes) {
            using (var fs = new FileStream(datei, FileMode.Open, FileAccess.Read,
                                               FileShare.ReadWrite | FileShare.Delete)) {
                if (vonHinten && fs.Length > bytes) fs.Seek(-bytes, SeekOrigin.End);
                byte[] roh = new byte[Math.Min(bytes, (int)Math.Max(0, fs.Length - fs.Position))];
                int n = 0, k;
                while (n < roh.Length && (k = fs.Read(roh, n, roh.Length - n)) > 0) n += k;
                return Encoding.UTF8.GetString(roh, 0, n);
            }
        }

        // Die Fassung des Spiels aus dem Kopf des Protokolls, dazu der Anfang der
        // Prüfsumme der Spieldatei; höchstens 80 Zeichen.
        public static string Version(string ordner) {
            if (ordner == null) return "";
            string v = "";
            try {
                string kopf = Lies(Datei(ordner), false, 4096);
                Match m = Regex.Match(kopf, @"App Version:[ \t]*([^\r\n]+)");
                if (m.Success) v = m.Groups[1].Value.Trim() + (Regex.Match(kopf, @"App Timestamp:\s*([^\r\n]+)").Success? " ("+Regex.Match(kopf,@"App Timestamp:\s*([^\r\n]+)").Groups[1].Value.Trim()+")" : "");
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try {
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(Path.Combine(ordner, "dro_client.exe"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    v += (v.Length > 0 ? ", " : "") + "exe " +
                        BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").Substring(0, 12).ToLowerInvariant();
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return v.Length > 80 ? v.Substring(0, 80) : v;
        }

        // Eine Zeile ohne Startaufruf, Zugangsnummern, Kennungen und Benutzernamen.
        public static string Saeubern(string zeile) {
            int befehl = zeile.IndexOf("Command Line", StringComparison.OrdinalIgnoreCase);
            if (befehl >= 0) zeile = zeile.Substring(0, befehl) + "Command Line Args: [removed]";
            zeile = Schalter.Replace(zeile, "$1[removed]");
            zeile = Traeger.Replace(zeile, "$1[removed]");
            zeile = Kennung.Replace(zeile, "[id]");
            zeile = Hex.Replace(zeile, "[hex]");
            return Benutzer.Replace(zeile, "$1[user]");
        }

        // Das jüngste Abbild dieses Spieles; null, wenn keines da ist.
        public static string Dump(string ordner) {
            if (ordner == null) return null;
            try {
                DateTime grenze = DateTime.Now.AddHours(-DumpStunden);
                    var letzt = new DirectoryInfo(ordner).GetFiles("dro_client_*.dmp")
                    .Where(f => f.LastWriteTime >= grenze && f.Length > 0 && f.Length <= DumpMax)
                    .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                return letzt == null ? null : letzt.FullName;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }

        // Das Abbild im Ganzen — nur, wenn es ein MiniDump ist.
        public static byte[] DumpLesen(string datei) {
            if (datei == null) return null;
            try {
                byte[] b = File.ReadAllBytes(datei);
                return b.Length >= 32 && b.Length <= DumpMax && b[0] == 'M' && b[1] == 'D' && b[2] == 'M' && b[3] == 'P' ? b : null;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }

        // Die letzten Zeilen der Logdatei, gesäubert; null, wenn nichts da ist.
        public static string Zeilen(string ordner, int anzahl = 200) {
            if (ordner == null) return null;
            try {
                // Von hinten angeschnitten: die erste, halbe Zeile fällt weg.
                bool kuerzen = new FileInfo(Datei(ordner)).Length > 65536;
                string[] z = Lies(Datei(ordner), true, 65536).Replace("\r\n", "\n").Split(new[] { '\n' });
                string text = string.Join("\n", z.Skip(Math.Max(kuerzen ? 1 : 0, z.Length-anzahl)).Select(Saeubern).ToArray()).Trim('\n');
                return text.Length > 0 ? text : null;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }
    }
}

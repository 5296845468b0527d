using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrataDex
{
    // Waechter nach einem Spielstart: ist ein frischer Absturzbericht da (ein
    // dro_client_*.dmp seit dem Start, oder ein Fehlereintrag im Spiellog seit
    // dem Start)?
    internal static class Absturzwaechter
    {
        /// <summary>
        /// This is both the search window in FehlerImLog and the number of log lines handed to
        /// Inhalt.
        /// </summary>
        public const int LogZeilen = 200;

        // Ein bisschen Spielraum fuer die Uhren und das Einschreiben der Datei:
        // Dateien, die bis zu diesem Wert vor dem Start geschrieben wurden, zaehlen
        // noch als frisch.
        private static readonly TimeSpan Spielraum = TimeSpan.FromSeconds(3);

        // Die Muster, an denen ein Fehlereintrag im Spiellog erkannt wird.
        private static readonly string[] Muster = { "NEBULA ASSERTION", "Application Error" };

        // Gelesen werden nur die letzten 64 KB des Spiellogs.
        private const int Fenster = 64 * 1024;

        public static AbsturzBefund Pruefen(string heim, int exitCode, DateTime start)
        {
            return new AbsturzBefund
            {
                ExitCode = exitCode,
                Dump = NeuerDump(heim, start),
                LogZeile = FehlerImLog(heim, start)
            };
        }

        public static bool NeuerDump(string heim, DateTime start)
        {
            if (string.IsNullOrEmpty(heim)) return false;
            // An IO, access or argument error counts as no dump and is never thrown.
            try
            {
                return new DirectoryInfo(heim).GetFiles("dro_client_*.dmp")
                    .Any(f => f.LastWriteTime >= start - Spielraum);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }

        public static bool FehlerImLog(string heim, DateTime start)
        {
            if (string.IsNullOrEmpty(heim)) return false;
            try
            {
                var datei = new FileInfo(Spiellog.Datei(heim));
                // A log not written since the start belongs to an earlier run, so it is not
                // searched.
                if (!datei.Exists || datei.LastWriteTime < start - Spielraum) return false;
                string text;
                using (var s = new FileStream(datei.FullName, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the tail is read. The seek can land inside a line or a UTF-8 sequence,
                    // so the first decoded line may be cut short or hold a replacement character.
                    if (s.Length > Fenster) s.Seek(-Fenster, SeekOrigin.End);
                    var roh = new byte[Math.Max(0, s.Length - s.Position)];
                    int gelesen = 0, stueck;
                    while (gelesen < roh.Length && (stueck = s.Read(roh, gelesen, roh.Length - gelesen)) > 0) gelesen += stueck;
                    text = Encoding.UTF8.GetString(roh, 0, gelesen);
                }
                var zeilen = text.Replace("\r\n", "\n").Split('\n');
                int von = Math.Max(0, zeilen.Length - LogZeilen);

                // Nur der Lauf nach dem letzten Kopf "Local Date/Time:"; fehlt er in
                // den letzten LogZeilen, bleibt dieser Ausschnitt.
                for (int n = zeilen.Length - 1; n >= von; n--)
                {
                    if (zeilen[n].TrimStart().StartsWith("Local Date/Time:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The header line itself is skipped. A header on the very last line leaves
                        // nothing to search, so the result is false.
                        von = n + 1;
                        break;
                    }
                }

                return zeilen.Skip(von).Any(z => Muster.Any(m => z.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
        }

        public static long Unix(DateTime zeit)
        {
            // Whole seconds, truncated toward zero. A local time is converted to UTC first.
            return (long)(zeit.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static Dictionary<string, object> Inhalt(string heim, AbsturzBefund f, DateTime start, DateTime ende, string launcherFassung)
        {
            return new Dictionary<string, object>
            {
                {"log", Spiellog.Zeilen(heim, LogZeilen) ?? ""},
                {"exit_code", f.ExitCode},
                {"dump", f.Dump},
                {"client_ende", Unix(ende)},
                {"laufzeit_s", (int)Math.Max(0, Math.Min(int.MaxValue, (ende - start).TotalSeconds))},
                {"launcher_version", launcherFassung},
                {"client_version", Spiellog.Version(heim)}
            };
        }
    }

    // Was der Waechter nach dem Ende des Spiels fand.
    internal sealed class AbsturzBefund
    {
        public int ExitCode;
        public bool Dump, LogZeile;
        /// <summary>
        /// Only a dump or a log hit counts as a crash. A nonzero exit code alone does not.
        /// </summary>
        public bool Absturz { get { return Dump || LogZeile; } }
    }
}

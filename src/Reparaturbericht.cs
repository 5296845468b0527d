/*
 * Records the outcome of a file check and repair and renders it as a plain-text English report.
 * Befund holds one problem file with its reason and repair result. Reparaturbericht collects
 * findings together with run data and derives its totals from that list on every read. Zeilen
 * turns everything into header lines plus a fixed-width table, and Kopie gives a snapshot
 * independent of later changes to the findings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Windows.Forms;

namespace BrataDex
{
    internal sealed class Befund
    {
        /// <summary>
        /// A Grund of "missing" is counted as missing in Zeilen; any other value is reported as
        /// damaged.
        /// </summary>
        public string Pfad, Grund, Einzelheit = "";
        /// <summary>
        /// Ergebnis starts as "pending". The totals count only the exact strings "repaired" and
        /// "FAILED".
        /// </summary>
        public string Ergebnis = "pending", Fehler = "";
        public long Groesse;
    }

    internal sealed class Reparaturbericht
    {
        public int Nummer;
        /// <summary>
        /// Voll selects which check description Zeilen prints. Fertig stays false until it is set,
        /// and until then a report with findings shows "repair is running".
        /// </summary>
        public bool Voll = true, Fertig;
        public DateTime Zeit = DateTime.Now;
        public string Version = "", Datei = "", Abbruch = "";
        public long Geprueft;
        public double Sekunden;
        public int Entfernt;
        public List<Befund> Befunde = new List<Befund>();

        /// <summary>
        /// Computed from Befunde on every access, so each read of these totals costs one pass over
        /// the list.
        /// </summary>
        public long Bytes { get { return Befunde.Sum(b => b.Groesse); } }
        public int Repariert { get { return Befunde.Count(b => b.Ergebnis == "repaired"); } }
        public int Fehlgeschlagen { get { return Befunde.Count(b => b.Ergebnis == "FAILED"); } }

        /// <summary>
        /// Formats a byte count with invariant culture and 1024-based units. Examples: 1536 gives
        /// "1.5 KB", while 1048575 stays in the KB branch and rounds to "1024.0 KB".
        /// </summary>
        public static string Menge(long bytes)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("0.0", ci) + " KB";
            }
            if (bytes < 1024L * 1024 * 1024)
            {
                return (bytes / (1024.0 * 1024)).ToString("0.0", ci) + " MB";
            }
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00", ci) + " GB";
        }

        public Reparaturbericht Kopie()
        {
            // MemberwiseClone alone would share the Befunde list, so each finding is copied into a
            // new list; the strings are shared, which is harmless because strings are immutable.
            Reparaturbericht k = (Reparaturbericht)MemberwiseClone();
            k.Befunde = Befunde.Select(b => new Befund { Pfad = b.Pfad, Grund = b.Grund, Einzelheit = b.Einzelheit, Ergebnis = b.Ergebnis, Fehler = b.Fehler, Groesse = b.Groesse }).ToList();
            return k;
        }

        public List<string> Zeilen()
        {
            List<string> z = new List<string>();
            int fehlend = Befunde.Count(b => b.Grund == "missing");
            z.Add("BrataDex repair report");
            z.Add("Time:          " + Zeit.ToString("yyyy-MM-dd HH:mm:ss"));
            z.Add("Game version:  " + Version);
            // Sekunden is rounded to whole seconds.
            z.Add("Files checked: " + Geprueft + (Voll ? " (SHA-256 of every file against the signed file list), " : " (at the start of the launcher: size and date of every file, SHA-256 where they changed), ") + Sekunden.ToString("0", CultureInfo.InvariantCulture) + " s");
            if (Befunde.Count == 0)
            {
                z.Add("Problems:      none");
            }
            else
            {
                z.Add("Problems:      " + Befunde.Count + " files, " + Menge(Bytes) + " (" + fehlend + " missing, " + (Befunde.Count - fehlend) + " damaged)");
            }
            if (Entfernt > 0)
            {
                // "were removed" is added only when the run finished without an Abbruch reason.
                z.Add("Extra files:   " + Entfernt + " files that do not belong to the game" + (Fertig && Abbruch.Length == 0 ? " were removed" : ""));
            }
            // With no findings the result reads OK even while Fertig is false.
            if (Befunde.Count == 0)
            {
                z.Add("Result:        All files are OK.");
            }
            else if (!Fertig)
            {
                z.Add("Result:        repair is running");
            }
            else
            {
                z.Add("Result:        " + Repariert + " repaired, " + Fehlgeschlagen + " failed" + (Abbruch.Length > 0 ? " (" + Abbruch + ")" : ""));
            }
            if (Befunde.Count == 0)
            {
                return z;
            }
            z.Add("");
            z.Add("RESULT    REASON   SIZE (bytes)  FILE");
            foreach (Befund b in Befunde)
            {
                string e = b.Einzelheit;
                if (b.Fehler.Length > 0)
                {
                    e += (e.Length > 0 ? "; " : "") + "download: " + b.Fehler;
                }
                // Columns are padded but never cut, so a Grund longer than nine characters or a
                // size wider than twelve digits shifts the rest of its row.
                z.Add(b.Ergebnis.PadRight(10) + b.Grund.PadRight(9) + b.Groesse.ToString().PadLeft(12) + "  " + b.Pfad + (e.Length > 0 ? "  (" + e + ")" : ""));
            }
            return z;
        }
    }
}

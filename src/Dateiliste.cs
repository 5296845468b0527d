/*
 * Checks a gzip-compressed file list against the header Kopf and parses it into Eintrag records.
 * The raw bytes must match the header's list size and ListeSha before anything is decompressed.
 * Each line is then split, validated and checked for duplicate paths. After the last line the
 * whole set is checked for paths that also act as folders, for count and total size against the
 * header, and for dro_client.exe. Any failure throws an UpdateFehler: Beschaedigt for damage at
 * the byte level, Liste for problems with the content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace BrataDex
{
    // File list (files.txt.gz), text in UTF-8, gzip-compressed:
    //   <SHA-256 in hex (64 characters)><space><size>
    //   <space><length><space><path with />.
    internal static class Dateiliste
    {
        /// <summary>
        /// Returns the entries in file order, or throws; no partial list is ever returned.
        /// </summary>
        public static List<Eintrag> Lies(byte[] gz, Kopf k)
        {
            // The size is compared first, so a buffer of the wrong length is rejected without
            // Kopf.Sha being called on it.
            if (gz.Length != k.ListeGroesse || Kopf.Sha(gz) != k.ListeSha)
            {
                throw new UpdateFehler(UpdateArt.Beschaedigt, "Liste passt nicht zum Stand");
            }
            // The capacity is clamped to one million so that a large Dateien value in the header
            // cannot force a huge allocation up front; the list still grows past that if needed.
            List<Eintrag> eintraege = new List<Eintrag>((int)Math.Min(k.Dateien, 1000000));
            // Case-insensitive, so two paths that differ only in letter case count as duplicates.
            HashSet<string> pfade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long gesamt = 0;
            bool haupt = false;
            try
            {
                // The UTF8Encoding with throwOnInvalidBytes set makes invalid UTF-8 throw
                // DecoderFallbackException instead of being replaced, and that exception is caught
                // below.
                using (GZipStream g = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(g, new UTF8Encoding(false, true)))
                {
                    string zeile;
                    while ((zeile = r.ReadLine()) != null)
                    {
                        // a, b and c are the first three spaces, and the path is everything after
                        // c, so it may contain spaces itself. Example: 64 hex digits followed by "
                        // 1200 1000 data/a b.bin" gives a = 64, size 1200, length 1000 and path
                        // "data/a b.bin".
                        int a = zeile.IndexOf(' ');
                        int b = a < 0 ? -1 : zeile.IndexOf(' ', a + 1);
                        int c = b < 0 ? -1 : zeile.IndexOf(' ', b + 1);
                        // Requiring a == 64 rejects hashes of any other length, and a line with
                        // fewer than three spaces leaves c at -1.
                        if (c < 0 || a != 64)
                        {
                            throw new UpdateFehler(UpdateArt.Liste, "Zeile unlesbar");
                        }
                        Eintrag eintrag = new Eintrag();
                        eintrag.Sha = zeile.Substring(0, a);
                        eintrag.Pfad = zeile.Substring(c + 1);
                        // NumberStyles.None accepts only digits, so signs, blanks and empty fields
                        // fail; the length also may not exceed the size.
                        if (!long.TryParse(zeile.Substring(a + 1, b - a - 1), NumberStyles.None, CultureInfo.InvariantCulture, out eintrag.Groesse)
                                || !long.TryParse(zeile.Substring(b + 1, c - b - 1), NumberStyles.None, CultureInfo.InvariantCulture, out eintrag.Laenge)
                                || eintrag.Laenge > eintrag.Groesse)
                        {
                            throw new UpdateFehler(UpdateArt.Liste, "Zahl unlesbar");
                        }
                        foreach (char ch in eintrag.Sha)
                        {
                            // Only lowercase hex digits pass, so an uppercase hash is rejected.
                            if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
                            {
                                throw new UpdateFehler(UpdateArt.Liste, "Prüfsumme unlesbar");
                            }
                        }
                        // ListenPfad.Fehler returns null for an acceptable path and a reason
                        // otherwise.
                        string fehler = ListenPfad.Fehler(eintrag.Pfad);
                        if (fehler != null)
                        {
                            throw new UpdateFehler(UpdateArt.Liste, "Pfad " + eintrag.Pfad + ": " + fehler);
                        }
                        ListenPfad.Voll(Orte.Spiel, eintrag.Pfad);
                        if (!pfade.Add(eintrag.Pfad))
                        {
                            throw new UpdateFehler(UpdateArt.Liste, "Pfad doppelt: " + eintrag.Pfad);
                        }
                        if (string.Equals(eintrag.Pfad, "dro_client.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            haupt = true;
                        }
                        gesamt += eintrag.Groesse;
                        eintraege.Add(eintrag);
                    }
                }
            }
            catch (InvalidDataException)
            {
                // GZipStream throws this for bytes that are not valid gzip. An UpdateFehler raised
                // inside the loop is not caught here and passes through unchanged.
                throw new UpdateFehler(UpdateArt.Beschaedigt, "Liste kein gzip");
            }
            catch (DecoderFallbackException)
            {
                throw new UpdateFehler(UpdateArt.Liste, "Liste nicht UTF-8");
            }
            // For "data/a/b.txt" the loop tests "data" and then "data/a"; if either is itself an
            // entry, one name would have to be both a file and a folder.
            foreach (string p in pfade)
            {
                int i = p.IndexOf('/');
                while (i >= 0)
                {
                    if (pfade.Contains(p.Substring(0, i)))
                    {
                        throw new UpdateFehler(UpdateArt.Liste, "Pfad ist zugleich Ordner: " + p);
                    }
                    i = p.IndexOf('/', i + 1);
                }
            }
            // These totals are compared only after parsing, so a list whose lines are all valid is
            // still rejected if its count or byte sum differs from the header.
            if (eintraege.Count != k.Dateien || gesamt != k.Bytes)
            {
                throw new UpdateFehler(UpdateArt.Liste, "Anzahl oder Größe passt nicht zum Stand");
            }
            if (!haupt)
            {
                throw new UpdateFehler(UpdateArt.Liste, "dro_client.exe fehlt");
            }
            return eintraege;
        }
    }
}

/*
 * Finds the user's Documents folder through SHGetFolderPathW, or takes PruefPfad when a test has
 * set it, and sorts the result into four outcomes by actually writing a throwaway file there.
 * Pruefe supplies the path and result code, and Bewerte does the sorting and can also be called on
 * its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace BrataDex
{
    // Prüft, ob der Dokumente-Ordner da und beschreibbar ist.
    internal static class Dokumente
    {
        const int DokumenteOrdner = 0x8005;
        const int Aktuell = 0;

        // Nur für den Test, der den Pfad selbst angibt.
        public static string PruefPfad;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetFolderPathW(IntPtr fenster, int csidl, IntPtr token,
            uint art, StringBuilder pfad);

        public enum Lage { Gut, KeinOrdner, Fehlt, NichtSchreibbar }

        /// <summary>
        /// When PruefPfad is set, hr stays 0, so only the given path is judged.
        /// </summary>
        public static Lage Pruefe(out string pfad) {
            int hr = 0;
            if (PruefPfad != null) pfad = PruefPfad;
            else {
                var sb = new StringBuilder(1024);
                hr = SHGetFolderPathW(IntPtr.Zero, DokumenteOrdner, IntPtr.Zero, Aktuell, sb);
                pfad = sb.ToString();
            }
            return Bewerte(hr, pfad);
        }

        public static Lage Bewerte(int hr, string pfad) {
            // A negative HRESULT means the shell call failed, and a blank path gives nothing to
            // test.
            if (hr < 0 || string.IsNullOrWhiteSpace(pfad)) return Lage.KeinOrdner;
            try {
                if (!Directory.Exists(pfad)) return Lage.Fehlt;
                // The random GUID name together with CreateNew never overwrites an existing file,
                // and DeleteOnClose removes it when the using block ends. Access and IO errors map
                // to NichtSchreibbar, and a malformed path maps to Fehlt.
                string p = Path.Combine(pfad, "bratadex-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    1, FileOptions.DeleteOnClose)) { }
                return Lage.Gut;
            } catch (IOException) { return Lage.NichtSchreibbar; }
            catch (UnauthorizedAccessException) { return Lage.NichtSchreibbar; }
            catch (ArgumentException) { return Lage.Fehlt; }
            catch (NotSupportedException) { return Lage.Fehlt; }
            catch (System.Security.SecurityException) { return Lage.NichtSchreibbar; }
        }
    }
}

/*
 * Translates German and some English interface strings into the active language from a text table
 * embedded as a resource, and picks substitute fonts for scripts the built-in font lacks. The
 * table is read once, on first use, into exact entries and into regex patterns for keys with {n}
 * placeholders. T tries exact entries, then patterns, then a sentence-by-sentence split, and
 * caches results per text until Setze changes the language. Fehlende walks the same table and
 * reports missing translations and mismatched placeholders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace BrataDex
{
    static class Sprache
    {
        // Eine Übersetzung mit Platzhaltern {0}, {1} … im Schlüssel.
        sealed class Muster
        {
            /// <summary>
            /// Regel matches the whole source text with one lazy group per placeholder, in the
            /// order the placeholders appear in the key.
            /// </summary>
            public Regex Regel;
            public string[] Reihenfolge;       // die Platzhalter in der Reihenfolge des Musters
            public Dictionary<string, string> Texte;  // Übersetzungen je Sprachkürzel
        }

        /// <summary>
        /// Maps each source key to its translations by language code; it stays null until Laden has
        /// run, and that null is what Laden tests.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> tafel;
        static List<Muster> muster;

        // Die Namen der Sprachen, in denen sie sich selbst geben
        public static readonly string[][] Namen =
        {
            new[] { "de", "Deutsch" }, new[] { "en", "English" }, new[] { "fr", "Français" }, new[] { "es", "Español" },
            new[] { "it", "Italiano" }, new[] { "pl", "Polski" }, new[] { "ru", "Русский" }, new[] { "tr", "Türkçe" },
            new[] { "pt", "Português" }, new[] { "cs", "Čeština" }, new[] { "hu", "Magyar" }, new[] { "ro", "Română" },
            new[] { "bg", "Български" }, new[] { "el", "Ελληνικά" }, new[] { "sk", "Slovenčina" }, new[] { "ko", "한국어" },
            new[] { "zh", "简体中文" }, new[] { "tw", "繁體中文" }, new[] { "ar", "العربية" }, new[] { "fa", "فارسی" },
        };

        // Der Name der Sprache zum Kurzzeichen
        public static string NameVon(string code)
        {
            // Unknown codes come back unchanged as their own name.
            foreach (string[] n in Namen) if (n[0] == code) return n[1];
            return code;
        }

        static string code = "de";
        public static string Code { get { return code; } }

        public static bool Rechtslaeufig { get { return code == "ar" || code == "fa"; } }

        // Nur bei Arabisch und Persisch: von rechts nach links, sobald der Text einen arabischen Buchstaben trägt.
        public static bool VonRechtsZuSchreiben(string text)
        {
            // Other languages always read left to right; for Arabic and Persian, the text needs a
            // character from the Arabic block or one of the two Arabic presentation-form ranges.
            if (code != "ar" && code != "fa") return false;
            foreach (char c in text)
                if ((c >= 0x600 && c <= 0x6FF) || (c >= 0xFB50 && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF)) return true;
            return false;
        }
        /// <summary>
        /// Keys introduced by an "=en " header, whose source language is English rather than
        /// German.
        /// </summary>
        static readonly HashSet<string> englisch = new HashSet<string>();

        // Was einmal übersetzt ist, wird gemerkt - keine Nachschlage pro Bild
        static readonly Dictionary<string, string> gemerkt = new Dictionary<string, string>();

        public static void Setze(string neu)
        {
            if (string.IsNullOrEmpty(neu) || neu == code) return;
            code = neu;
            // The cache holds results for the old language, so it is emptied on every real change;
            // empty input and the current code are ignored.
            gemerkt.Clear();
        }

        static void Laden()
        {
            if (tafel != null) return;  // nur einmal laden
            Dictionary<string, Dictionary<string, string>> neueTafel = new Dictionary<string, Dictionary<string, string>>();
            List<Muster> neueMuster = new List<Muster>();
            // Without the resource the table stays empty and every text comes back unchanged.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RtD.Sprachen"))
            {
                if (s != null)
                    using (StreamReader sr = new StreamReader(s, new UTF8Encoding(false)))
                    {
                        Dictionary<string, string> aktuell = null;
                        string zeile;
                        while ((zeile = sr.ReadLine()) != null)
                        {
                            // Blank lines and # lines are skipped; "= key" opens a German-keyed
                            // entry and "=en key" an English-keyed one. Every other line is "code
                            // text", split at the first space. Lines before the first header,
                            // lines without a space and lines starting with one are dropped, and a
                            // repeated header replaces the earlier entry.
                            if (zeile.Length == 0 || zeile[0] == '#') continue;
                            if (zeile.StartsWith("= "))
                            {
                                aktuell = new Dictionary<string, string>();
                                neueTafel[zeile.Substring(2)] = aktuell;
                                continue;
                            }
                            if (zeile.StartsWith("=en "))
                            {
                                aktuell = new Dictionary<string, string>();
                                neueTafel[zeile.Substring(4)] = aktuell;
                                englisch.Add(zeile.Substring(4));
                                continue;
                            }
                            int trenner = zeile.IndexOf(' ');
                            if (aktuell != null && trenner > 0) aktuell[zeile.Substring(0, trenner)] = zeile.Substring(trenner + 1);
                        }
                    }
            }
            // Muster mit Platzhaltern, die längsten Schlüssel zuerst
            foreach (KeyValuePair<string, Dictionary<string, string>> eintrag in neueTafel.OrderByDescending(kv => kv.Key.Length))
            {
                if (eintrag.Key.IndexOf('{') < 0) continue;  // {0} {1} steht fuer ein Teilstueck
                // Placeholders in key order, so group i + 1 of a match belongs to Reihenfolge[i];
                // only the single digits 0 to 9 count.
                string[] reihenfolge = Regex.Matches(eintrag.Key, @"\{(\d)\}").Cast<Match>().Select(m => m.Value).ToArray();
                // Example: "Stufe {0} von {1}" becomes ^Stufe\ (.+?)\ von\ (.+?)$. Regex.Escape
                // escapes the opening brace, and that brace is unescaped again so that \{\d} can
                // find each placeholder.
                string ausdruck = "^" + Regex.Replace(Regex.Escape(eintrag.Key).Replace(@"\{", "{"), @"\{\d}", "(.+?)") + "$";
                neueMuster.Add(new Muster { Regel = new Regex(ausdruck, RegexOptions.Compiled), Reihenfolge = reihenfolge, Texte = eintrag.Value });
            }
            // tafel is assigned last because its null check guards the load, so muster is ready
            // before tafel becomes non-null.
            muster = neueMuster; tafel = neueTafel;
        }

        public static string T(string deutsch)
        {
            if (string.IsNullOrEmpty(deutsch)) return deutsch;
            string gefunden;
            if (gemerkt.TryGetValue(deutsch, out gefunden)) return gefunden;
            Laden();
            // German needs no lookup only while there are no English-keyed entries; once such
            // entries exist, German texts still have to be looked up.
            if (code == "de" && englisch.Count == 0) return deutsch;   // nichts zu übersetzen
            // An exact or pattern match comes first, then the sentence split, and otherwise the
            // input itself; the fallback is cached too, so a miss is not looked up again.
            gefunden = Genau(deutsch) ?? Saetze(deutsch) ?? deutsch;
            // Past 4000 entries the cache is emptied entirely rather than trimmed.
            if (gemerkt.Count > 4000) gemerkt.Clear();
            gemerkt[deutsch] = gefunden;
            return gefunden;
        }

        // Sprachen, deren Zeichen die eingebaute Schrift nicht trägt, bekommen eine Ersatzschrift.
        // Sonst bleibt die eingebaute Schrift.
        public static Font Schrift(Font f)
        {
            string stamm = null;
            switch (code)
            {
                // Cyrillic and Greek replace only Cinzel, and other fonts are kept for those
                // languages.
                case "ru": case "bg": case "el": if (f.Name == "Cinzel") stamm = "Georgia"; break;
                case "ko": stamm = "Malgun Gothic"; break;  // Hangul
                case "zh": stamm = "Microsoft YaHei"; break;   // vereinfachte Hanzi
                case "tw": stamm = "Microsoft JhengHei"; break;   // traditionelle Hanzi
                case "ar": case "fa": stamm = "Segoe UI"; break;  // Arabisch/Persisch
            }
            if (stamm == null) return f;
            // Size, style and unit are part of the key, so each variant gets its own instance; the
            // returned font is shared from the cache, and a caller that disposes it breaks it for
            // every other caller.
            string schluessel = stamm + "|" + f.Size + "|" + f.Style + "|" + f.Unit;
            Font gefunden;
            if (schriften.TryGetValue(schluessel, out gefunden)) return gefunden;   // jede Ersatzschrift wird nur einmal angelegt
            gefunden = new Font(stamm, f.Size, f.Style, f.Unit);
            schriften[schluessel] = gefunden;
            return gefunden;
        }

        static readonly Dictionary<string, Font> schriften = new Dictionary<string, Font>();

        // Mehrere Sätze: jeder Satz für sich übersetzt, dann wieder zusammengefügt.
        static string Saetze(string deutsch)
        {
            // The split comes after a ., ! or ? followed by a space; the lookbehind keeps the
            // punctuation with its sentence and drops only the space, so "Gespeichert. Weiter?"
            // gives two parts.
            string[] saetze = Regex.Split(deutsch, @"(?<=[.!?]) ");
            // A single sentence has already been tried by Genau in T.
            if (saetze.Length < 2) return null;
            List<string> uebersetzt = new List<string>();
            foreach (string satz in saetze)
            {
                string gefunden = Genau(satz);
                if (gefunden == null) return null;  // ein Satz ohne Übersetzung: der ganze Text bleibt
                uebersetzt.Add(gefunden);
            }
            return string.Join(code == "zh" || code == "tw" ? "" : " ", uebersetzt.ToArray());  // Chinesisch ohne Wortabstände
        }

        static string Genau(string deutsch)
        {
            Dictionary<string, string> texte;
            string gefunden;
            // A known key with no text for the current language returns null at once and does not
            // try the patterns.
            if (tafel.TryGetValue(deutsch, out texte))
                return texte.TryGetValue(code, out gefunden) ? gefunden : null;
            foreach (Muster m in muster)
            {
                Match treffer = m.Regel.Match(deutsch);
                // Patterns run longest key first, and the first one that has a translation for the
                // current language wins.
                if (treffer.Success && m.Texte.TryGetValue(code, out gefunden))
                {
                    for (int i = 0; i < m.Reihenfolge.Length; i++)
                        gefunden = gefunden.Replace(m.Reihenfolge[i], treffer.Groups[i + 1].Value);
                    return gefunden;
                }
            }
            return null;
        }

        // Die Lücken der Tafel: fehlende Übersetzungen und abweichende Platzhalter.
        public static List<string> Fehlende()
        {
            Laden();
            List<string> fehlt = new List<string>();
            if (tafel.Count == 0) fehlt.Add("Die Tabelle ist leer");
            foreach (KeyValuePair<string, Dictionary<string, string>> eintrag in tafel)
            {
                // Sorting means only the placeholders themselves count, not their order: "{1} von
                // {0}" may become "{0} of {1}", but a translation with {0} twice and no {1} is
                // listed.
                string[] platzhalter = Regex.Matches(eintrag.Key, @"\{\d\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                string leit = englisch.Contains(eintrag.Key) ? "en" : "de";  // die Ausgangssprache selbst wird nicht geprüft
                foreach (string[] spr in Namen)
                {
                    if (spr[0] == leit) continue;
                    string text;
                    // A missing or whitespace-only text counts as absent, and every language in
                    // Namen except the source language is checked.
                    if (!eintrag.Value.TryGetValue(spr[0], out text) || text.Trim().Length == 0) { fehlt.Add(spr[0] + " fehlt: " + eintrag.Key); continue; }
                    string[] p = Regex.Matches(text, @"\{\d\}").Cast<Match>().Select(m => m.Value).OrderBy(v => v).ToArray();
                    if (!platzhalter.SequenceEqual(p)) fehlt.Add(spr[0] + " Platzhalter: " + eintrag.Key);
                }
            }
            return fehlt;
        }
    }
}

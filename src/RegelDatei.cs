/*
 * Reads a simple TOML-style settings file into Regel entries, each holding its table, key, raw
 * value, line index and the comment lines directly above it as help text. Edits change only an
 * entry's raw value. Inhalt then rewrites just the value part of each entry's line, keeping
 * indentation, spacing around '=', trailing comments and the file's line break style. Setze adds
 * missing keys under their section header and creates the header at the end if needed. Regel
 * infers a value kind from the original text, which Pruefe uses to validate input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrataDex {
    /// <summary>Einstellungsdatei (TOML, abgespeckt) mit erhaltenden Änderungen.</summary>
    internal class RegelDatei {
        public readonly string Pfad;
        /// <summary>
        /// Groups: indentation, key, the '=' with its spacing, and everything after it.
        /// </summary>
        static readonly Regex Paar = new Regex(@"^(\s*)([A-Za-z0-9_-]+)(\s*=\s*)(.*)$");
        internal const string ZahlForm = @"^[+-]?[0-9_]+(\.[0-9_]+)?([eE][+-]?[0-9]+)?$";
        const string Zeichenkette = @"""(\\.|[^""\\])*""";   // in Anfuehrungszeichen, auch mit \" darin
        /// <summary>
        /// Line break style of the file as read: CRLF if it appears anywhere, and it is reused when
        /// writing.
        /// </summary>
        readonly string umbruch;
        /// <summary>
        /// All lines as read; only Setze inserts into this list, and Regel.Zeile indexes into it.
        /// </summary>
        readonly List<string> zeilen = new List<string>();
        public readonly List<Regel> Regeln = new List<Regel>();

        public RegelDatei(string pfad) {
            Pfad = pfad;
            // A missing file is treated as empty, which yields a single empty line.
            string text = System.IO.File.Exists(pfad) ? System.IO.File.ReadAllText(pfad, new UTF8Encoding(false)) : "";
            umbruch = text.Contains("\r\n") ? "\r\n" : "\n";
            zeilen.AddRange(text.Replace("\r\n", "\n").Split('\n'));
            string tabelle = "";
            var hilfe = new List<string>();
            for (int z = 0; z < zeilen.Count; z++) {
                string roh = zeilen[z], k = roh.Trim();
                // Help text is the run of comment lines directly above a key; a blank line, a
                // header or an unrecognized line discards it.
                if (k.Length == 0) { hilfe.Clear(); continue; }
                if (k.StartsWith("#")) { hilfe.Add(k.TrimStart('#').Trim()); continue; }
                // The header name drops any trailing comment and all surrounding brackets, so
                // [[x]] gives the same table name as [x].
                if (k.StartsWith("[")) { tabelle = k.Split('#')[0].Trim().Trim('[', ']', ' '); hilfe.Clear(); continue; }
                Match m = Paar.Match(roh);
                if (!m.Success) { hilfe.Clear(); continue; }
                string wert, rest;
                Teile(m.Groups[4].Value, out wert, out rest);
                Regeln.Add(new Regel { Tabelle = tabelle, Name = m.Groups[2].Value, Roh = wert, Vorher = wert, Zeile = z, Hilfe = string.Join(" ", hilfe.ToArray()) });
                hilfe.Clear();
            }
        }

        // Trennt den Wert vom Rest der Zeile. Kommentare zaehlen nur bei Werten
        // ohne Anfuehrungszeichen oder Klammer; sonst beginnt der Rest erst hinter
        // dem schliessenden Zeichen.
        static void Teile(string text, out string wert, out string rest) {
            int pos = text.Length;
            string getrimmt = text.TrimStart();
            int rand = text.Length - getrimmt.Length;
            // Double-quoted values end at the first unescaped quote and single-quoted ones at the
            // next quote; an unterminated string leaves the whole text as the value.
            if (getrimmt.StartsWith("\"") || getrimmt.StartsWith("'")) { Match s = Regex.Match(getrimmt, getrimmt[0] == '"' ? "^" + Zeichenkette : "^'[^']*'"); pos = s.Success ? rand + s.Length : text.Length; }
            else if (getrimmt.StartsWith("[")) {
                // Die Klammer, die die erste schliesst; Klammern in Zeichenketten zaehlen nicht.
                string ohne = Regex.Replace(getrimmt, Zeichenkette + "|'[^']*'", s => new string('x', s.Length));
                // Strings were masked with x characters of equal length, so positions still match
                // getrimmt; ende stays -1 if the brackets never balance, and then the whole text
                // is the value.
                int ende = -1, tiefe = 0;
                for (int j = 0; j < ohne.Length && ende < 0; j++) if (ohne[j] == '[') tiefe++; else if (ohne[j] == ']' && --tiefe == 0) ende = j;
                pos = ende > 0 ? rand + ende + 1 : text.Length;
            }
            else { int raute = text.IndexOf('#'); if (raute >= 0) pos = raute; while (pos > 0 && char.IsWhiteSpace(text[pos - 1])) pos--; }
            // For bare values the cut is at the first '#', moved back over whitespace, so "5   #
            // max" yields the value "5" and the rest "   # max".
            wert = text.Substring(0, pos);
            rest = text.Substring(pos);
        }

        /// <summary>
        /// Returns the first matching entry's value, trimmed and stripped of quote characters, or
        /// null when the key is absent.
        /// </summary>
        public string Wert(string tabelle, string name) {
            Regel r = Regeln.FirstOrDefault(x => x.Tabelle == tabelle && x.Name == name);
            return r == null ? null : r.Roh.Trim().Trim('"', '\'');
        }
        /// <summary>
        /// Underscores are removed before parsing, so 1_000 gives 1000; a missing or non-integer
        /// value returns fallback.
        /// </summary>
        public int Zahl(string tabelle, string name, int fallback) { int z; string v = Wert(tabelle, name); return v != null && int.TryParse(v.Replace("_", ""), out z) ? z : fallback; }

        /// <summary>Setzt den Wert; fehlt der Eintrag, wird er unter dem Abschnitt angelegt.</summary>
        public void Setze(string tabelle, string name, string roh) {
            Regel r = Regeln.FirstOrDefault(x => x.Tabelle == tabelle && x.Name == name);
            // An existing entry only gets its Roh changed; Inhalt rewrites the line itself later.
            if (r != null) { r.Roh = roh; return; }
            // The header is matched while ignoring a trailing comment; a missing section is
            // appended at the end after a blank line.
            int kopf = zeilen.FindIndex(z => z.Split('#')[0].Trim() == "[" + tabelle + "]");
            if (kopf < 0) { zeilen.Add(""); zeilen.Add("[" + tabelle + "]"); kopf = zeilen.Count - 1; }
            zeilen.Insert(kopf + 1, name + " = " + roh);
            // Entries below the insertion point move down one line so their indices still point at
            // their own lines.
            foreach (Regel andere in Regeln) if (andere.Zeile > kopf) andere.Zeile++;
            // Vorher equals the new value, so the added entry does not count as changed.
            Regeln.Add(new Regel { Tabelle = tabelle, Name = name, Roh = roh, Vorher = roh, Zeile = kopf + 1 });
        }

        public string Inhalt() {
            // Works on a copy and leaves the stored lines untouched; each entry's line is split
            // again to recover the text after its value.
            var aus = new List<string>(zeilen);
            foreach (Regel r in Regeln) {
                Match m = Paar.Match(aus[r.Zeile]);
                if (!m.Success) continue;
                string wert, rest;
                Teile(m.Groups[4].Value, out wert, out rest);
                aus[r.Zeile] = m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + r.Roh + rest;
            }
            return string.Join(umbruch, aus.ToArray());
        }

        /// <summary>null, wenn der Wert passt, sonst ein Hinweistext.</summary>
        public static string Pruefe(Regel r, string roh) {
            // Validation uses the kind inferred from the original value; Text falls through to the
            // final check, which rejects double quotes.
            string t = roh.Trim();
            switch (r.Art) {
                case "Ja/Nein": return t == "true" || t == "false" ? null : "Bitte true oder false.";
                case "Ganzzahl": return Regex.IsMatch(t, @"^[+-]?[0-9_]+$") ? null : "Bitte eine ganze Zahl.";
                case "Zahl": return Regex.IsMatch(t, ZahlForm) ? null : "Bitte eine Zahl (Punkt als Komma).";
                case "Liste": return t.StartsWith("[") && t.EndsWith("]") ? null : "Bitte eine Liste in eckigen Klammern.";
                case "Wert": return null;
            }
            return t.IndexOf('"') >= 0 ? "Text ohne Anführungszeichen." : null;
        }
    }

    internal class Regel {
        public string Tabelle, Name, Roh, Hilfe = "";
        public int Zeile;
        public string Vorher;
        /// <summary>
        /// True once Roh differs from the value that was read or inserted.
        /// </summary>
        public bool Geaendert { get { return Vorher != Roh; } }
        public string Art {
            get {
                // Checks run in order: the boolean words first, then quotes, brackets, plain
                // integers and finally the general number form, so 42 is Ganzzahl while 4.2 or 1e3
                // is Zahl.
                string t = Vorher.Trim();
                if (t == "true" || t == "false") return "Ja/Nein";
                if (t.StartsWith("\"") || t.StartsWith("'")) return "Text";
                if (t.StartsWith("[")) return "Liste";
                if (Regex.IsMatch(t, @"^[+-]?[0-9_]+$")) return "Ganzzahl";
                return Regex.IsMatch(t, RegelDatei.ZahlForm) ? "Zahl" : "Wert";   // Datum, Tabelle, inf, nan
            }
        }
        // Nur die Anzeige; die Datei behaelt ihre Schreibweise.
        public string Anzeige { get { return Art == "Text" ? Roh.Trim().Trim('"', '\'') : Roh.Trim(); } }
    }
}

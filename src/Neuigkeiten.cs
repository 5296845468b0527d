/*
 * Provides owner-painted controls: a language picker grid, a titled option card and a coloured
 * notice band, plus two readers for news entries. Sprachraster lays language codes out in four
 * columns, tracks a hovered cell, a keyboard mark and the chosen value, and raises Geaendert only
 * through Nimm. Neuigkeiten.Lies turns a blank-line-separated text file into entries.
 * SignierteNeuigkeiten.Lies first verifies a signature over the raw bytes after the first line,
 * and only then decodes UTF-8, checks three header lines and parses JSON. It cleans every field
 * with Rein and Lesbar and sorts the entries by date; LiesDatei feeds a stored copy through the
 * same path.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;

namespace BrataDex {
/// <summary>Sprachen als kleines Raster.</summary>
internal class Sprachraster : Flaeche {
	/// <summary>
	/// These are unscaled units: Ort passes row height and gap through Theme.S, while HoeheFuer
	/// returns raw values.
	/// </summary>
	public const int Spalten = 4;
	public const int ZeileHoch = 36;
	public const int Luft = 8;

	public readonly List<string> Werte = new List<string>();
	public string Wert { get { return wert; } }
	private string wert = "";
	/// <summary>
	/// warm is the hovered cell and marke the keyboard mark; -1 means none for both.
	/// </summary>
	private int warm = -1;
	private int marke = -1;
	public int Marke {
		get { return marke; }
		set { marke = value; Invalidate(); }
	}
	public event EventHandler Geaendert;
	/// <summary>
	/// The cache is static, so every grid shares one font per family, size and style key.
	/// </summary>
	private static readonly Dictionary<string, Font> schriften = new Dictionary<string, Font>();

	public Sprachraster() { Cursor = Cursors.Hand; Tastatur(true); }

	/// <summary>
	/// Setze changes the selection silently; unlike Nimm, it never raises Geaendert.
	/// </summary>
	public void Setze(string code) { if (wert != code) { wert = code; Invalidate(); } }

	/// <summary>
	/// Rounds up to whole rows: 9 codes give (9+3)/4 = 3 rows, so 3*36 + 2*8 = 124; 0 codes give 0.
	/// </summary>
	public static int HoeheFuer(int anzahl) {
		int zeilen = (anzahl + Spalten - 1) / Spalten;
		return zeilen * ZeileHoch + Math.Max(0, zeilen - 1) * Luft;
	}

	private Rectangle Ort(int i) {
		// The width is split into four cells with three gaps, and the last cell is pinned to the
		// right edge. With a width of 402 and a gap of 8, each cell is 94 wide and the last starts
		// at 308, not 306, so leftover pixels widen the final gap.
		int luft = Theme.S(Luft), breit = (Width - (Spalten - 1) * luft) / Spalten, hoch = Theme.S(ZeileHoch);
		int zeile = i / Spalten, spalte = i % Spalten;
		return new Rectangle(spalte == Spalten - 1 ? Width - breit : spalte * (breit + luft), zeile * (hoch + luft), breit, hoch);
	}
	/// <summary>
	/// A linear hit test that returns -1 outside every cell, which Nimm then ignores.
	/// </summary>
	private int Bei(Point p) {
		for (int i = 0; i < Werte.Count; i++) if (Ort(i).Contains(p)) return i;
		return -1;
	}
	private static Font SchriftFuer(string code, bool fett) {
		// Korean and the two Chinese codes get CJK-capable families; every other code uses Segoe
		// UI.
		string fam = code == "ko" ? "Malgun Gothic" : code == "zh" ? "Microsoft YaHei" : code == "tw" ? "Microsoft JhengHei" : "Segoe UI";
		Font grund = Theme.Text(13.5f, fett ? FontStyle.Bold : FontStyle.Regular);
		// If the theme font already uses the wanted family, it is returned without creating or
		// caching anything.
		if (fam == grund.Name) return grund;
		string schluessel = fam + "|" + grund.Size + "|" + grund.Style;
		Font ersatz;
		// The substitute keeps the base font's size and style and is measured in pixels.
		if (!schriften.TryGetValue(schluessel, out ersatz)) { ersatz = new Font(fam, grund.Size, grund.Style, GraphicsUnit.Pixel); schriften[schluessel] = ersatz; }
		return ersatz;
	}

	/// <summary>
	/// Out-of-range indices and the current value are ignored, so Geaendert fires only on a real
	/// change.
	/// </summary>
	public void Nimm(int i) { if (i >= 0 && i < Werte.Count && Werte[i] != wert) { wert = Werte[i]; Invalidate(); if (Geaendert != null) Geaendert(this, EventArgs.Empty); } }

	protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int w = Bei(e.Location); if (w != warm) { warm = w; Invalidate(); } }
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); warm = -1; Invalidate(); }
	protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); if (e.Button == MouseButtons.Left) Nimm(Bei(e.Location)); }
	/// <summary>
	/// The first focus puts the mark on the selected value, or on cell 0 when the value is not in
	/// Werte (IndexOf gives -1).
	/// </summary>
	protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); if (marke < 0) marke = Math.Max(0, Werte.IndexOf(wert)); Invalidate(); }
	/// <summary>
	/// Arrow keys are declared input keys so they reach OnKeyDown instead of moving focus away.
	/// </summary>
	protected override bool IsInputKey(Keys k) { return k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || base.IsInputKey(k); }
	protected override void OnKeyDown(KeyEventArgs e) {
		int n = Werte.Count; if (n == 0) return;
		int m = marke < 0 ? Math.Max(0, Werte.IndexOf(wert)) : marke;
		switch (e.KeyCode) {
			case Keys.Left: m = Math.Max(0, m - 1); break;
			case Keys.Right: m = Math.Min(n - 1, m + 1); break;
			// Up and Down move a whole row only if that cell exists; with 6 codes and the mark on
			// 3, Down stays on 3. Left and Right step across row ends.
			case Keys.Up: if (m - Spalten >= 0) m -= Spalten; break;
			case Keys.Down: if (m + Spalten < n) m += Spalten; break;
			// Enter and Space commit the marked cell through Nimm and return before the shared
			// handling below.
			case Keys.Enter: case Keys.Space: e.Handled = true; e.SuppressKeyPress = true; Nimm(m); return;
			// All other keys stay unhandled, so the base control can use them.
			case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown: return;
			default: return;
		}
		// Only the four arrow keys reach this point.
		marke = m; Invalidate(); e.Handled = true;
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; Theme.Quality(g);
		for (int i = 0; i < Werte.Count; i++) {
			// The selected cell is drawn both active and highlighted; a merely hovered cell is
			// only highlighted.
			Rectangle r = Ort(i); bool ist = Werte[i] == wert;
			Theme.RandFlaeche(g, r, ist || i == warm, ist, true);
			string name = Sprache.NameVon(Werte[i]);
			Font f = SchriftFuer(Werte[i], ist);
			using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
			using (Brush tb = new SolidBrush(ist ? Theme.Gold : (i == warm ? Theme.LabelHell : Color.FromArgb(232, 218, 186))))
				g.DrawString(name, f, tb, new RectangleF(r.X + Theme.S(6), r.Y, r.Width - Theme.S(12), r.Height), sf);
			// The focus ring surrounds only the marked cell, and only when FokusSichtbar is set.
			if (FokusSichtbar && i == marke) Theme.Fokus(g, Rectangle.Inflate(r, -Theme.S(2), -Theme.S(2)));
		}
	}
	public override int WunschBreite(Graphics g) {
		int breit = 0;
		// Names are measured in the bold selected font, so selecting a cell never needs more room
		// than this reports.
		foreach (string w in Werte) using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)) breit = Math.Max(breit, (int)Math.Ceiling(g.MeasureString(Sprache.NameVon(w), SchriftFuer(w, true), 100000, sf).Width));
		// Each cell adds 14 scaled pixels to the widest name, covering the 6-pixel insets OnPaint
		// leaves on each side.
		return (breit + Theme.S(14)) * Spalten + (Spalten - 1) * Theme.S(Luft);
	}
}

/// <summary>Karte mit Titel, optionaler Notiz und Trennlinien.</summary>
internal class Optionskarte : Flaeche {
	/// <summary>Schrift der Überschrift.</summary>
	public static Font TitelSchrift { get { return Theme.Titel(15f, true); } }
	/// <summary>
	/// When non-empty, the note is drawn right-aligned on the title row.
	/// </summary>
	public string Notiz = "";
	/// <summary>
	/// Unscaled y offsets; each one is scaled and drawn as a one-pixel hairline across the inner
	/// width.
	/// </summary>
	public readonly List<int> Linien = new List<int>();

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; Theme.Quality(g);
		Theme.Karte(g, ClientRectangle);
		int rand = Theme.S(20), titelH = Theme.S(26), titelB = (int)Math.Ceiling(Theme.Mass(g, Text ?? "", TitelSchrift).Width) + Theme.S(4);
		Theme.Schrift(g, Text, TitelSchrift, Theme.Gold, new Rectangle(rand, Theme.S(16), Math.Min(titelB, Width - rand * 2), titelH), StringAlignment.Near, StringAlignment.Center);
		// The note appears only if more than 40 scaled pixels remain after the title and a
		// 16-pixel gap; otherwise it is left out.
		if (Notiz.Length > 0 && Width - rand * 2 - titelB - Theme.S(16) > Theme.S(40))
			Theme.Schrift(g, Notiz, Theme.Text(12.5f), Theme.LabelRuhig, new Rectangle(rand + titelB + Theme.S(16), Theme.S(16), Width - rand * 2 - titelB - Theme.S(16), titelH), StringAlignment.Far, StringAlignment.Center, false, false, true);
		foreach (int j in Linien) Theme.Haarlinie(g, new Rectangle(rand, Theme.S(j), Width - rand * 2, Math.Max(1, Theme.S(1))));
	}
	/// <summary>
	/// The title width plus 20 pixels of margin on each side and the 4 added to titelB.
	/// </summary>
	public override int WunschBreite(Graphics g) { return (int)Math.Ceiling(Theme.Mass(g, Text ?? "", TitelSchrift).Width) + Theme.S(44); }
}

/// <summary>Hinweis mit Titel, Satz und optionalem Stichwort; die Inhalte werden
/// über Spiegel.R platziert.</summary>
internal class Hinweisband : Flaeche {
	/// <summary>Titelschrift.</summary>
	public static Font TitelSchrift { get { return Theme.Text(13f, FontStyle.Bold); } }
	/// <summary>Satzschrift.</summary>
	public static Font SatzSchrift { get { return Theme.Text(13.5f); } }
	private static Font ZusatzSchrift { get { return Theme.Text(12f); } }

	public Color Farbe = Theme.ZustandArbeit;
	public string Satz = "";
	/// <summary>Rechts angeheftetes Stichwort, z.B. „15 GB frei". Leer lässt den Platz
	/// dem Titel.</summary>
	public string Zusatz = "";
	/// <summary>
	/// The left margin leaves room for the accent strip and the status dot drawn at x 15.
	/// </summary>
	private int Links { get { return Theme.S(40); } }
	private int Rechts { get { return Theme.S(16); } }
	/// <summary>Verfügbare Satzbreite.</summary>
	public int SatzBreite { get { return Width - Links - Rechts; } }

	/// <summary>Übernimmt die Werte und zeichnet nur bei einer Änderung neu.</summary>
	public void Setze(string titel, string satz, string zusatz, Color farbe) {
		// Null sentence and tag count as empty, so repeated calls with null do not repaint.
		if (Text == titel && Satz == (satz ?? "") && Zusatz == (zusatz ?? "") && Farbe == farbe) return;
		Satz = satz ?? ""; Zusatz = zusatz ?? ""; Farbe = farbe;
		// Invalidate is called here only when the title is unchanged; a new title goes through the
		// Text setter instead.
		if (Text != titel) Text = titel; else Invalidate();
	}

	/// <summary>Höhe, die der Satz bei breite braucht.</summary>
	public int HoeheFuer(Graphics g, int breite) {
		// If the sentence measures 37.2 pixels high it takes 38 + 2 = 40, giving 10 + 20 + 40 + 10
		// = 80 at scale 1; an empty sentence gives 40.
		int satzH = Satz.Length == 0 ? 0 : (int)Math.Ceiling(Theme.Mass(g, Satz, SatzSchrift, breite - Links - Rechts).Height) + Theme.S(2);
		return Theme.S(10) + Theme.S(20) + satzH + Theme.S(10);
	}
	public int TitelBreite(Graphics g) { return (int)Math.Ceiling(Theme.Mass(g, Text ?? "", TitelSchrift).Width) + 1; }
	/// <summary>Breite des rechts angehefteten Stichworts; 0, wenn es keines gibt.</summary>
	public int ZusatzBreite(Graphics g) { return Zusatz.Length == 0 ? 0 : (int)Math.Ceiling(Theme.Mass(g, Zusatz, ZusatzSchrift).Width) + Theme.S(12); }

	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; Theme.Quality(g);
		// Without a title nothing is painted at all, not even the background.
		if (string.IsNullOrEmpty(Text)) return;
		SmoothingMode alt = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
		// The half-pixel offset puts the one-pixel outline on pixel centres.
		RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
		using (GraphicsPath p = Theme.Rund(r, Theme.S(8)))
		using (LinearGradientBrush fl = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(240, 30, 24, 17), Color.FromArgb(246, 18, 15, 11), LinearGradientMode.Vertical))
		using (Brush zun = new SolidBrush(Color.FromArgb(22, Farbe))) {
			// A dark vertical gradient is laid down first, then a faint tint of Farbe at alpha 22.
			g.FillPath(fl, p); g.FillPath(zun, p);
			// Clipping to the rounded path makes the 4-pixel accent strip follow the corners; the
			// previous clip is restored afterwards.
			Region alte = g.Clip; g.SetClip(p, CombineMode.Intersect);
			using (Brush akz = new SolidBrush(Farbe)) g.FillRectangle(akz, 0, 0, Theme.S(4), Height);
			g.Clip = alte; alte.Dispose();
			using (Pen pen = new Pen(Color.FromArgb(150, Farbe), 1f)) g.DrawPath(pen, p);
		}
		g.SmoothingMode = alt;
		// Punkt und Titel tragen die Akzentfarbe, Zusatz und Satz bleiben in ruhigen Tönen.
		int punkt = Theme.S(16), titelOben = Theme.S(10), zeile = Theme.S(20);
		Theme.Punkt(g, Spiegel.R(this, new Rectangle(Theme.S(15), titelOben + (zeile - punkt) / 2, punkt, punkt)), Farbe);
		int zusatzB = ZusatzBreite(g);
		// The title area shrinks by the tag width, so a long title cannot run under the tag.
		Theme.Schrift(g, Text, TitelSchrift, Farbe, Spiegel.R(this, new Rectangle(Links, titelOben, Width - Links - Rechts - zusatzB, zeile)), StringAlignment.Near, StringAlignment.Center);
		if (zusatzB > 0)
			Theme.Schrift(g, Zusatz, ZusatzSchrift, Theme.LabelMatt, Spiegel.R(this, new Rectangle(Width - Rechts - zusatzB, titelOben, zusatzB, zeile)), StringAlignment.Far, StringAlignment.Center, false, false, false);
		// The sentence fills the space below the title row, down to 6 pixels above the bottom
		// edge.
		if (Satz.Length > 0) Theme.Schrift(g, Satz, SatzSchrift, Theme.LabelHell, Spiegel.R(this, new Rectangle(Links, titelOben + zeile, SatzBreite, Height - titelOben - zeile - Theme.S(6))), StringAlignment.Near, StringAlignment.Near, false, true, false);
	}
}

/// <summary>
/// A named, coloured group of text lines inside one news entry; the colour defaults to Gold.
/// </summary>
internal class Abschnitt {
	public string Name = "";
	public Color Farbe = Theme.Gold;
	public List<string> Zeilen = new List<string>();
}

internal class Neuigkeit {
	public string Datum = "";
	public string Titel = "";
	public string Text = "";
	public List<Abschnitt> Abschnitte = new List<Abschnitt>();

	// Sorte der Neuigkeit. Ein gültiger Art-Wert siegt; sonst entscheiden Titel und Abschnitte.
	public string Art = "";
	/// <summary>
	/// "Maintenance" in Art yields "wartung". With no valid Art, "Event-Update" yields "event"
	/// because the event check runs before the update check.
	/// </summary>
	public string Sorte {
		get {
			string a = Kennung(Art);
			if (a.Length > 0) return a;
			string t = (Titel ?? "").ToLowerInvariant();
			if (t.Contains("wartung") || t.Contains("maintenance") || t.Contains("downtime")) return "wartung";
			if (t.Contains("event")) return "event";
			// Any entry with sections counts as an update, whatever its title says.
			if (t.Contains("update") || t.Contains("patch") || t.Contains("hotfix") || t.Contains("changelog") || Abschnitte.Count > 0) return "update";
			return "news";
		}
	}

	// "maintenance" gilt als "wartung"; unbekannte Werte ergeben einen leeren Text.
	public static string Kennung(string art) {
		// Matching is case-insensitive and ignores surrounding whitespace.
		string a = (art ?? "").Trim().ToLowerInvariant();
		if (a == "maintenance") a = "wartung";
		return a == "update" || a == "event" || a == "wartung" || a == "news" ? a : "";
	}
}

internal static class Neuigkeiten {
	/// <summary>
	/// Captures a d.m.yyyy date and the rest of the line; the pattern checks digit counts only, not
	/// whether the date exists.
	/// </summary>
	private static readonly Regex Kopf = new Regex(@"^(\d{1,2}\.\d{1,2}\.\d{4})\s*\|\s*(.*)$");

	/// <summary>Liest die Neuigkeiten-Datei. Blöcke werden durch Leerzeilen getrennt;
	/// die erste Zeile eines Blocks ist der Kopf („Datum | Titel" oder nur der Titel),
	/// die übrigen Zeilen bilden den Text.</summary>
	public static List<Neuigkeit> Lies(string pfad) {
		List<Neuigkeit> liste = new List<Neuigkeit>();
		string[] zeilen;
		// Read failures yield an empty list instead of an exception.
		try { zeilen = File.ReadAllLines(pfad, new UTF8Encoding(false)); }
		catch (IOException) { return liste; }
		catch (UnauthorizedAccessException) { return liste; }
		catch (ArgumentException) { return liste; }
		Neuigkeit aktuelle = null;
		foreach (string roh in zeilen) {
			string zeile = roh.Trim();
			// The check runs after Trim, so indented # lines are skipped too; a comment line never
			// ends a block.
			if (zeile.StartsWith("#")) continue;                        // Kommentar
			// A blank line closes the block, and runs of blank lines are harmless.
			if (zeile.Length == 0) { aktuelle = null; continue; }       // Blocktrenner
			Match m = Kopf.Match(zeile);
			if (aktuelle == null) {
				aktuelle = new Neuigkeit();
				liste.Add(aktuelle);
				// Without a matching date prefix, the whole header line becomes the title.
				if (m.Success) { aktuelle.Datum = m.Groups[1].Value; aktuelle.Titel = m.Groups[2].Value.Trim(); }
				else aktuelle.Titel = zeile;
			} else {
				// Continuation lines are joined with one space, so "a" and "b" become "a b".
				aktuelle.Text += (aktuelle.Text.Length > 0 ? " " : "") + zeile;
			}
		}
		return liste;
	}
}

/// <summary>Neuigkeiten mit Folgenummer.</summary>
internal sealed class NeuigkeitenStand {
	/// <summary>
	/// Taken from the "folge N" header line of a signed file.
	/// </summary>
	public long Folge;
	public List<Neuigkeit> Liste = new List<Neuigkeit>();
}

/// <summary>Signierte Neuigkeiten aus /spiel/launcher/neuigkeiten.txt.
/// Die Datei wird als Bytes geprüft und erst danach gelesen.</summary>
internal static class SignierteNeuigkeiten {
	/// <summary>Größenobergrenze; größere Antworten werden gar nicht erst angeschaut.</summary>
	public const int GroesseMax = 524288;
	/// <summary>Datei unter dem Abrufstamm.</summary>
	public const string Weg = "/spiel/launcher/neuigkeiten.txt";
	/// <summary>Obergrenzen je Beitrag.</summary>
	public const int EintraegeMax = 100, AbschnitteMax = 30, ZeilenMax = 200;
	public const int TitelMax = 200, TextMax = 4000, NameMax = 100, ZeileMax = 1000;
	/// <summary>
	/// The yyyy-mm-dd form makes the ordinal sort below chronological.
	/// </summary>
	private static readonly Regex Datum = new Regex(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);
	private static readonly Regex Farbe = new Regex(@"^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
	/// <summary>Gespeicherte Kopie unter Orte.Stand.</summary>
	public static string Datei { get { return Path.Combine(Orte.Stand, "neuigkeiten.txt"); } }

	/// <summary>
	/// Expected layout: "signatur &lt;base64&gt;", then the signed part made of "art neuigkeiten",
	/// "format 1", "folge N" and the JSON.
	/// </summary>
	public static NeuigkeitenStand Lies(byte[] roh) {
		if (roh == null || roh.Length == 0 || roh.Length > GroesseMax) throw new UpdateFehler(UpdateArt.Format, "Neuigkeiten fehlen oder sind zu groß");
		int getrennt = Array.IndexOf(roh, (byte)'\n');
		if (getrennt < 0) throw new UpdateFehler(UpdateArt.Signatur, "Neuigkeiten ohne Zeilen");
		string kopf = Encoding.ASCII.GetString(roh, 0, getrennt);
		if (!kopf.StartsWith("signatur ")) throw new UpdateFehler(UpdateArt.Signatur, "Neuigkeiten ohne Signatur");
		byte[] sig;
		// 9 is the length of "signatur ".
		try { sig = Convert.FromBase64String(kopf.Substring(9)); }
		catch (FormatException) { throw new UpdateFehler(UpdateArt.Signatur, "Signatur nicht lesbar"); }
		// The signature covers exactly the bytes after the first newline, so they are copied
		// unchanged, header lines included.
		byte[] inhalt = new byte[roh.Length - getrennt - 1];
		Array.Copy(roh, getrennt + 1, inhalt, 0, inhalt.Length);
		// Erst nach der Signaturprüfung wird der Inhalt gelesen.
		if (!Signatur.Stimmt(inhalt, sig)) throw new UpdateFehler(UpdateArt.Signatur, "Signatur der Neuigkeiten falsch");
		string text;
		// Invalid UTF-8 throws here instead of being replaced, so it becomes a format error.
		try { text = new UTF8Encoding(false, true).GetString(inhalt); }
		catch (DecoderFallbackException) { throw new UpdateFehler(UpdateArt.Format, "Neuigkeiten nicht UTF-8"); }
		// The split is capped at four parts, so the JSON may itself contain newlines.
		string[] zeilen = text.Split(new char[] { '\n' }, 4);
		long folge;
		// NumberStyles.None accepts digits only: "folge -1" and "folge 12 " are rejected.
		if (zeilen.Length < 4 || zeilen[0] != "art neuigkeiten" || zeilen[1] != "format 1" || !zeilen[2].StartsWith("folge ") || !long.TryParse(zeilen[2].Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out folge))
			throw new UpdateFehler(UpdateArt.Format, "Kopf der Neuigkeiten");
		// The JSON length is capped at the byte limit, and nesting depth at 12.
		JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = GroesseMax, RecursionLimit = 12 };
		object json;
		try { json = ser.DeserializeObject(zeilen[3]); }
		catch (ArgumentException) { throw new UpdateFehler(UpdateArt.Format, "JSON der Neuigkeiten"); }
		catch (InvalidOperationException) { throw new UpdateFehler(UpdateArt.Format, "JSON der Neuigkeiten"); }
		Dictionary<string, object> wurzel = json as Dictionary<string, object>;
		// The root must be an object whose "neuigkeiten" value deserialises to an array.
		object[] liste = wurzel != null && wurzel.ContainsKey("neuigkeiten") ? wurzel["neuigkeiten"] as object[] : null;
		if (liste == null) throw new UpdateFehler(UpdateArt.Format, "Neuigkeiten ohne Liste");
		NeuigkeitenStand stand = new NeuigkeitenStand() { Folge = folge };
		// Take runs before the type check, so array items that are not objects still count toward
		// the 100.
		foreach (object r in liste.Take(EintraegeMax)) {
			Dictionary<string, object> d = r as Dictionary<string, object>;
			if (d == null) continue;
			// Missing or non-string fields become empty strings through Feld.
			Neuigkeit neuigkeit = new Neuigkeit() { Titel = Rein(Feld(d, "titel"), TitelMax), Text = Rein(Feld(d, "text"), TextMax), Art = Neuigkeit.Kennung(Feld(d, "art")) };
			string dat = Feld(d, "datum");
			// A date that is not exactly yyyy-mm-dd is dropped, and the entry then counts as
			// undated.
			neuigkeit.Datum = Datum.IsMatch(dat) ? dat : "";
			object[] abs = d.ContainsKey("abschnitte") ? d["abschnitte"] as object[] : null;
			foreach (object s in (abs ?? new object[0]).Take(AbschnitteMax)) {
				Dictionary<string, object> sd = s as Dictionary<string, object>;
				if (sd == null) continue;
				Abschnitt abschnitt = new Abschnitt() { Name = Rein(Feld(sd, "name"), NameMax), Farbe = Lesbar(Feld(sd, "farbe")) };
				object[] zeilenListe = sd.ContainsKey("zeilen") ? sd["zeilen"] as object[] : null;
				foreach (object z in (zeilenListe ?? new object[0]).Take(ZeilenMax)) { string zeile = Rein(z as string, ZeileMax); if (zeile.Length > 0) abschnitt.Zeilen.Add(zeile); }
				// Sections with neither a name nor any line are discarded.
				if (abschnitt.Name.Length > 0 || abschnitt.Zeilen.Count > 0) neuigkeit.Abschnitte.Add(abschnitt);
			}
			// An entry is kept only if it has a title, text or a section; a valid Art alone is not
			// enough.
			if (neuigkeit.Titel.Length > 0 || neuigkeit.Text.Length > 0 || neuigkeit.Abschnitte.Count > 0) stand.Liste.Add(neuigkeit);
		}
		// Neueste zuerst; ohne Datum hinten.
		stand.Liste = stand.Liste.OrderByDescending(n => n.Datum, StringComparer.Ordinal).ToList();
		// OrderByDescending is stable, so entries with the same date, and all undated ones, keep
		// their JSON order.
		return stand;
	}

	/// <summary>Gespeicherte Neuigkeiten; fehlt die Datei oder ist sie falsch signiert,
	/// ist die Liste leer.</summary>
	public static List<Neuigkeit> LiesDatei(string pfad) {
		try {
			if (!File.Exists(pfad)) return new List<Neuigkeit>();
			byte[] roh;
			// The sharing flags let other processes write or delete the file while it is being
			// read.
			using (FileStream fs = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
				// The size is checked before the buffer is allocated, using the same cap as Lies.
				if (fs.Length > GroesseMax) return new List<Neuigkeit>();
				roh = new byte[fs.Length];
				int gelesen = 0, ein;
				while (gelesen < roh.Length && (ein = fs.Read(roh, gelesen, roh.Length - gelesen)) > 0) gelesen += ein;
			}
			// Every signature, format and IO failure ends in an empty list.
			return SignierteNeuigkeiten.Lies(roh).Liste;
		} catch (UpdateFehler) { return new List<Neuigkeit>(); }
		catch (IOException) { return new List<Neuigkeit>(); }
		catch (UnauthorizedAccessException) { return new List<Neuigkeit>(); }
	}

	private static string Feld(Dictionary<string, object> d, string name) {
		// Only string values count; numbers, booleans, null and nested values give "".
		object v; return d.TryGetValue(name, out v) && v is string ? (string)v : "";
	}

	/// <summary>Ersetzt Zeilenumbrüche und Tabs durch Leerzeichen, entfernt nicht druckbare
	/// Steuerzeichen und begrenzt die Länge.</summary>
	public static string Rein(string s, int max) {
		if (string.IsNullOrEmpty(s)) return "";
		StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
		foreach (char c in s) {
			if (c == '\r' || c == '\n' || c == '\t') sb.Append(' ');
			else if (c < 32 || c == 127 || (c >= 128 && c < 160) || (c >= 0x200B && c <= 0x200F) || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069) || c == 0xFEFF || char.IsSurrogate(c) || (c >= 0xFE00 && c <= 0xFE0F)) { }
			else sb.Append(c);
		}
		string t = Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
		// The ellipsis is added after cutting, so the result can reach max + 3 characters:
		// "abcdefg" with max 5 gives "abcde...".
		if (t.Length > max) t = t.Substring(0, max).TrimEnd() + "...";
		return t;
	}

	/// <summary>#RRGGBB; andere Werte ergeben Gold. Zu Dunkles wird schrittweise
	/// aufgehellt, bis die BT.709-Luminanz 120 erreicht (höchstens 12 Schritte).</summary>
	public static Color Lesbar(string farbe) {
		// A null or non-matching value falls back to Gold.
		if (!Farbe.IsMatch(farbe ?? "")) return Theme.Gold;
		int w = Convert.ToInt32(farbe.Substring(1), 16);
		int r = (w >> 16) & 255, g = (w >> 8) & 255, b = w & 255;
		// The weights sum to 1, so a grey's luminance equals its channel value. #000000 steps 0 →
		// 63 → 111 → 147 and stops at (147,147,147).
		for (int i = 0; i < 12 && 0.2126 * r + 0.7152 * g + 0.0722 * b < 120; i++) {
			r += (255 - r) / 4; g += (255 - g) / 4; b += (255 - b) / 4;
		}
		return Color.FromArgb(r, g, b);
	}
}
} // namespace BrataDex

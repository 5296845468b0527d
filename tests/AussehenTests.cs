/*
 * Tests cover two kinds of news input: a signed news payload and a local plain-text news file.
 * They also check how a news item's kind is picked, how colours are adjusted for readability,
 * right-to-left mirroring, text measuring under a scale factor, and the running light that stops
 * when hidden and restarts when woken. Tests that change the static language, scale or tick
 * permission restore the old value in a finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrataDex.Tests
{
    // Neuigkeiten lesen und das Aussehen: Spiegel, Maße, das laufende Licht.
    // Sprache, Maßstab und Takt sind statisch: diese Tests laufen nacheinander in einer Sammlung.
    [Collection("Oberflaeche")]
    public class AussehenTests
    {
        // "signatur <base64>\n" + Inhalt, unterschrieben mit dem Schlüssel aus stubs/; verfaelscht kippt danach ein Bit.
        static byte[] Signiert(string inhalt, bool verfaelscht = false)
        {
            // The input must not be empty, or indexing the last character throws; the tampered
            // variant flips the lowest bit of that character and passes the altered text on.
            char letztes = inhalt[inhalt.Length - 1];
            return Hilfe.Signiert(inhalt, verfaelscht ? inhalt.Substring(0, inhalt.Length - 1) + (char)(letztes ^ 1) : null);
        }

        /// <summary>
        /// The header carries kind, format 1 and sequence 7; the first test checks that Folge comes
        /// back as 7.
        /// </summary>
        static string MitKopf(string json) { return "art neuigkeiten\nformat 1\nfolge 7\n" + json; }

        /// <summary>
        /// Returns the kind carried by the UpdateFehler; the test fails if reading succeeds or
        /// throws another exception type.
        /// </summary>
        static UpdateArt Art(byte[] roh) { return Assert.Throws<UpdateFehler>(() => SignierteNeuigkeiten.Lies(roh)).Art; }

        [Fact]
        public void SignierteNeuigkeitenNeuesteZuerstGesaeubertUndGekappt()
        {
            // Fifty characters over the limit, so the title must be cut.
            string lang = new string('x', SignierteNeuigkeiten.TitelMax + 50);
            // There are four entries: an old one with art "maintenance", one with an unreadable
            // date and control characters in its title, a long-titled one with a section
            // containing an empty line, and one with an empty title.
            string json = "{\"neuigkeiten\":["
                + "{\"datum\":\"2023-05-01\",\"titel\":\"Alt\",\"art\":\"maintenance\"},"
                + "{\"datum\":\"gestern\",\"titel\":\"Ohne\\nDatum\\t \\u0007 hier\"},"
                + "{\"datum\":\"2024-01-02\",\"titel\":\"" + lang + "\",\"abschnitte\":[{\"name\":\"Neu\",\"farbe\":\"#000000\",\"zeilen\":[\"eins\",\"\",\"zwei\"]}]},"
                + "{\"titel\":\"\"}]}";
            NeuigkeitenStand s = SignierteNeuigkeiten.Lies(Signiert(MitKopf(json)));

            Assert.Equal(7, s.Folge);
            Assert.Equal(new[] { "2024-01-02", "2023-05-01", "" }, s.Liste.Select(n => n.Datum).ToArray());   // leerer Beitrag fällt weg, ohne Datum hinten
            // A cut title is TitelMax characters followed by "...".
            Assert.Equal(lang.Substring(0, SignierteNeuigkeiten.TitelMax) + "...", s.Liste[0].Titel);
            // The newline, the tab and the bell character with its surrounding spaces each
            // collapse into a single space.
            Assert.Equal("Ohne Datum hier", s.Liste[2].Titel);
            // The English kind "maintenance" is mapped to "wartung".
            Assert.Equal("wartung", s.Liste[1].Art);
            // Empty lines inside a section are dropped.
            Assert.Equal(new[] { "eins", "zwei" }, s.Liste[0].Abschnitte[0].Zeilen.ToArray());
        }

        [Fact]
        public void FalscheNeuigkeitenScheiternMitDerRichtigenArt()
        {
            string gut = MitKopf("{\"neuigkeiten\":[]}");
            Assert.Empty(SignierteNeuigkeiten.Lies(Signiert(gut)).Liste);
            // A changed last character breaks the signature, even though the header and JSON stay
            // well formed.
            Assert.Equal(UpdateArt.Signatur, Art(Signiert(gut, verfaelscht: true)));
            Assert.Equal(UpdateArt.Signatur, Art(Hilfe.Utf8(gut)));                                   // ohne Signaturzeile
            // Signature problems and header or JSON problems are reported as different kinds,
            // Signatur and Format.
            Assert.Equal(UpdateArt.Format, Art(Signiert("art stand\nformat 1\nfolge 7\n{}")));       // falscher Kopf
            Assert.Equal(UpdateArt.Format, Art(Signiert("art neuigkeiten\nformat 2\nfolge 7\n{}")));
            Assert.Equal(UpdateArt.Format, Art(Signiert(MitKopf("{\"neuigkeiten\":["))));            // kaputtes JSON
            Assert.Equal(UpdateArt.Format, Art(Signiert(MitKopf("{\"andere\":[]}"))));
        }

        [Fact]
        public void LokaleNeuigkeitenInBloeckenMitDatumskopfOhneKommentare()
        {
            string datei = Path.Combine(Hilfe.Ordner(), "neuigkeiten.txt");
            // Lines starting with # are skipped, blank lines separate blocks, and a first line of
            // "date | title" is split into its two parts. Further lines are trimmed and joined
            // with one space. A block whose first line has no "|" gets an empty date.
            File.WriteAllText(datei, "# Kommentar\n12.3.2024 | Erster Titel\nZeile eins\n  Zeile zwei\n\n\nNur ein Titel\n# noch einer\nText dazu\n");
            var liste = Neuigkeiten.Lies(datei);

            Assert.Equal(2, liste.Count);
            Assert.Equal(new[] { "12.3.2024", "Erster Titel", "Zeile eins Zeile zwei" }, new[] { liste[0].Datum, liste[0].Titel, liste[0].Text });
            Assert.Equal(new[] { "", "Nur ein Titel", "Text dazu" }, new[] { liste[1].Datum, liste[1].Titel, liste[1].Text });
            // A missing file yields an empty list rather than an exception.
            Assert.Empty(Neuigkeiten.Lies(Path.Combine(Hilfe.Ordner(), "fehlt.txt")));
        }

        [Fact]
        public void SorteErstAusDerArtDannAusTitelUndAbschnitten()
        {
            // A known Art wins over the title. An unknown Art falls back to the title, and then to
            // whether sections exist; the fallback is "news".
            Assert.Equal("event", new Neuigkeit { Art = "event", Titel = "Wartung" }.Sorte);
            Assert.Equal("wartung", new Neuigkeit { Art = "unsinn", Titel = "Geplante Downtime" }.Sorte);
            Assert.Equal("event", new Neuigkeit { Titel = "Sommer-Event" }.Sorte);
            Assert.Equal("update", new Neuigkeit { Titel = "Hotfix 2" }.Sorte);
            var mitAbschnitt = new Neuigkeit { Titel = "Hallo" };
            mitAbschnitt.Abschnitte.Add(new Abschnitt());
            Assert.Equal("update", mitAbschnitt.Sorte);
            Assert.Equal("news", new Neuigkeit { Titel = "Hallo" }.Sorte);
        }

        [Fact]
        public void LesbarGoldFuerUnsinnUndHellerFuerDunkles()
        {
            // Five hex digits are not a valid colour, so like null it falls back to Gold.
            Assert.Equal(Theme.Gold, SignierteNeuigkeiten.Lesbar("#12345"));
            Assert.Equal(Theme.Gold, SignierteNeuigkeiten.Lesbar(null));
            Assert.Equal(Color.FromArgb(255, 255, 255), SignierteNeuigkeiten.Lesbar("#FFFFFF"));
            Color c = SignierteNeuigkeiten.Lesbar("#000000");
            // Weighted luminance with the 0.2126/0.7152/0.0722 factors; black must be lifted to at
            // least 120.
            Assert.True(0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B >= 120, c.ToString());
        }

        [Fact]
        public void SpiegelKehrtNurRechtslaeufigUm()
        {
            var flaeche = new Control { Size = new Size(200, 50) };
            var r = new Rectangle(10, 5, 40, 10);
            Assert.Equal(r, Spiegel.R(flaeche, r));
            Sprache.Setze("ar");
            // Mirrored x is width minus x minus rectangle width: 200 − 10 − 40 = 150; y and size
            // stay.
            try { Assert.Equal(new Rectangle(150, 5, 40, 10), Spiegel.R(flaeche, r)); }
            finally { Sprache.Setze("de"); }
        }

        [Fact]
        public void MassWaechstMitTextUndMassstab()
        {
            // Scale is static and shared, so it is saved here and restored at the end.
            float alt = Theme.Scale;
            try
            {
                Graphics g = Theme.Messer;
                Theme.Scale = 1f;
                Font klein = Theme.Text(13f);
                SizeF kurz = Theme.Mass(g, "Spielen", klein, 100000, true);
                SizeF lang = Theme.Mass(g, "Spielen und Welten", klein, 100000, true);
                Assert.True(lang.Width > kurz.Width);
                // Half the unwrapped width forces the text onto more lines, so the height grows.
                Assert.True(Theme.Mass(g, "Spielen und Welten", klein, (int)(lang.Width / 2), true).Height > lang.Height);   // schmal: mehr Zeilen
                Theme.Scale = 2f;
                SizeF doppelt = Theme.Mass(g, "Spielen", Theme.Text(13f), 100000, true);
                // Doubling the scale should roughly double the width; the wide range allows for
                // font rounding.
                Assert.InRange(doppelt.Width / kurz.Width, 1.6f, 2.4f);
                Assert.True(doppelt.Height > kurz.Height);
            }
            finally { Theme.Scale = alt; }
        }

        /// <summary>
        /// Polls for up to three seconds, pumping window messages so timer ticks can run, then
        /// checks one last time.
        /// </summary>
        static bool Warte(Func<bool> bis)
        {
            Stopwatch uhr = Stopwatch.StartNew();
            while (!bis() && uhr.ElapsedMilliseconds < 3000) { Application.DoEvents(); Thread.Sleep(5); }
            return bis();
        }

        [Fact]
        public void FlussStehtVerstecktUndLaeuftNachDemWeckenWieder()
        {
            bool erlaubt = Takt.Erlaubt;
            Takt.Erlaubt = true;
            try
            {
                using (var fenster = new Form { ShowInTaskbar = false, Size = new Size(200, 80) })
                {
                    var schiene = new Control { Bounds = new Rectangle(10, 10, 150, 10) };
                    fenster.Controls.Add(schiene);
                    fenster.Show();
                    var fluss = new Fluss(schiene, () => true);
                    fluss.Anstossen();
                    // Nudging starts the light at once: Phase is non-negative and the shared clock
                    // is ticking.
                    Assert.True(fluss.Phase >= 0 && Takt.Tickt);
                    Assert.True(Warte(() => fluss.Phase > 0.01f), "das Licht wandert");

                    schiene.Visible = false;
                    // A negative Phase means the light has stopped.
                    Assert.True(Warte(() => fluss.Phase < 0), "versteckt: das Licht steht");
                    schiene.Visible = true;
                    // Waking restarts synchronously, so the next check needs no waiting.
                    Takt.Wecken();
                    Assert.True(fluss.Phase >= 0 && Takt.Tickt, "geweckt: es läuft wieder");

                    fenster.Hide();
                    // Hiding the whole window stops the light just as hiding the rail does.
                    Assert.True(Warte(() => fluss.Phase < 0), "Fenster weg: das Licht steht");
                }
            }
            finally { Takt.Erlaubt = erlaubt; }
        }
    }
}

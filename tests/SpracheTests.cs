using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace BrataDex.Tests
{
    // Die Übersetzungstafel RtD.Sprachen, wie Sprache.T sie liest.
    [Collection("Oberflaeche")]
    public class SpracheTests
    {
        // Hat die Tafel den Text (ganz, als Muster oder Satz für Satz) in der gesetzten Sprache? Die Suche ist privat.
        static bool Eintrag(string text)
        {
            // The table is only read by T, so it must run once before the private lookups.
            Sprache.T(text);   // lädt die Tafel
            // The lookup methods "Genau" and "Saetze" are private and static and are found by
            // name; if either is renamed, GetMethod returns null and the test throws.
            Func<string, object> suche = n => typeof(Sprache).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { text });
            // A text counts as present if it matches whole or as a pattern, or if every sentence
            // matches.
            return suche("Genau") != null || suche("Saetze") != null;
        }

        [Fact]
        public void TUebersetztSchluesselMusterUndSaetzeUndLaesstUnbekanntesStehen()
        {
            // The language is global static state, so finally always restores "de"; otherwise
            // later tests would run in English.
            try
            {
                Sprache.Setze("en");
                Assert.Equal("Checking for updates", Sprache.T("Suche nach Updates"));
                // The numbers are carried over from the pattern unchanged.
                Assert.Equal("12 of 34 files", Sprache.T("12 von 34 Dateien"));
                Assert.Equal("Not enough disk space: 5 MB needed, 2 MB free.",
                    Sprache.T("Nicht genug Platz auf der Festplatte: 5 MB nötig, 2 MB frei."));
                Assert.Equal("The game is OK. Retrying in 5 seconds.", Sprache.T("Das Spiel ist in Ordnung. Neuer Versuch in 5 Sekunden."));
                // If one sentence is unknown the whole text stays as it is, never half translated.
                Assert.Equal("Das Spiel ist in Ordnung. Gibt es nicht.", Sprache.T("Das Spiel ist in Ordnung. Gibt es nicht."));   // ein Satz fehlt: alles bleibt
                Assert.Equal("Gibt es nicht", Sprache.T("Gibt es nicht"));
                Assert.Equal("Ready to play", Sprache.T("Ready to play"));                // englischer Schlüssel bleibt englisch

                Sprache.Setze("de");
                Assert.Equal("Bereit zum Spielen", Sprache.T("Ready to play"));
                Assert.Equal("12 Dateien geprüft, 3 repariert, 4 fehlgeschlagen.", Sprache.T("12 files checked, 3 repaired, 4 failed."));
                Assert.Equal("Suche nach Updates", Sprache.T("Suche nach Updates"));
            }
            finally { Sprache.Setze("de"); }
        }

        [Fact]
        public void JederTextDerListenHatSeineUebersetzung()
        {
            // Jeder Eintrag hat alle Sprachen des Rasters, mit denselben Platzhaltern.
            Assert.Empty(Sprache.Fehlende());

            // Distinct checks a text shared by several lists only once.
            string[] texte = Launcher.UpdateTexte().Concat(Launcher.DesignTexte()).Concat(Launcher.DokumenteTexte()).Distinct().ToArray();
            try
            {
                // Ein deutscher Text hat sein Englisch, ein englischer sein Deutsch ("Online" ist in beiden gleich,
                // darum zählt der Eintrag der Tafel, nicht ob T den Text ändert).
                Sprache.Setze("en");
                // Texts without an English entry must be English keys, and those must then have a
                // German entry.
                string[] ohneEnglisch = texte.Where(t => !Eintrag(t)).ToArray();
                Sprache.Setze("de");
                Assert.Empty(ohneEnglisch.Where(t => !Eintrag(t)));
            }
            finally { Sprache.Setze("de"); }
        }
    }
}

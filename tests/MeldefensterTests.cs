/*
 * Exercises the problem-report window against a local Dienst that answers /verwaltung/melden with
 * a report number. Each test builds a Bereich with a game folder holding a log and a dump file,
 * with or without a session, and opens a Meldefenster. It sets text, image and ticks, presses
 * send, waits until Sendet turns false, then checks the recorded form fields and the output line.
 * Cases cover a full report, unticked options, no game window, empty text or no session, and an
 * address nobody answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrataDex.Tests
{
    // Die Meldung eines Problems, wie das Programm sie sendet: Fenster bauen,
    // Beschreibung eintragen, Haken setzen, Senden drücken, auf die Antwort warten.
    // Gegenstelle ist ein eigener HttpListener auf 127.0.0.1.
    public class MeldefensterTests
    {
        // Die Gegenstelle: merkt sich jede Anfrage und antwortet mit einer Nummer.
        static Dienst Stelle()
        {
            var d = new Dienst();
            d.Setze("/verwaltung/melden", 200, "{\"ok\":true,\"nummer\":\"M-4711\"}");
            return d;
        }

        /// <summary>
        /// This identifier is written into the log; the sent log must not contain it and shows
        /// "[id]" in its place.
        /// </summary>
        const string Kennung = "0f8fad5b-d9cb-469f-a165-70867728950e";
        /// <summary>
        /// Fixed bytes the test compares back verbatim after base64 decoding.
        /// </summary>
        static readonly byte[] Abbild = Encoding.ASCII.GetBytes("MDMP" + new string('x', 60));

        // Ein Spielordner mit Protokoll (Fassung, eine Kennung, die gesäubert wird) und Abbild.
        static string Spielordner()
        {
            string heim = Hilfe.Ordner();
            Directory.CreateDirectory(Path.Combine(heim, "logfiles"));
            // Lines end in CRLF; "App Version: 1.2.3" is why client_version must start with
            // "1.2.3".
            File.WriteAllText(Path.Combine(heim, "logfiles", "DSOClient.log"),
                "Local Date/Time: 2024-05-01 12:00\r\nApp Version: 1.2.3\r\nSpieler " + Kennung + " betritt die Welt\r\nFehler beim Laden\r\n");
            File.WriteAllBytes(Path.Combine(heim, "dro_client_1.dmp"), Abbild);
            return heim;
        }

        static Bereich Welt(string basis, bool angemeldet)
        {
            // KontoUrl points at the local stelle; the session token "zeichen-123" is what the
            // request must carry, and a null session is used for the no-session case.
            return new Bereich
            {
                Schluessel = "dev", Titel = "BrataDex", Entfernt = true, KontoUrl = basis,
                ClientHeim = Spielordner(),
                Sitzung = angemeldet ? new KontoSitzung { Name = "Tester", Konto = 7, Token = "zeichen-123", Url = basis } : null
            };
        }

        static Bitmap Foto()
        {
            // A plain single-colour image serves as the screenshot.
            var bild = new Bitmap(320, 180);
            using (Graphics g = Graphics.FromImage(bild)) g.Clear(Color.FromArgb(200, 120, 40));
            return bild;
        }

        // Drückt Senden und wartet, bis die Antwort im Fenster steht.
        static void SendenUndWarten(Meldefenster f)
        {
            f.bSenden.Druecke();
            var uhr = Stopwatch.StartNew();
            // Pumps messages so callbacks from the send arrive on this thread; the loop stops
            // after 20 s at most, and one last DoEvents takes in any late callback.
            while (f.Sendet && uhr.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
            Application.DoEvents();
            Assert.False(f.Sendet, "keine Antwort");
        }

        static Meldefenster Fenster(Bereich b)
        {
            // Built with way "launcher", no game window handle, and "Player 1.0.5", which comes
            // back as launcher_version.
            var f = new Meldefenster(b, "launcher", IntPtr.Zero, "Player 1.0.5");
            IntPtr h = f.Handle;   // BeginInvoke braucht das Fenster
            return f;
        }

        [Fact]
        public void MitAllemGewaehlt_TraegtTextProtokollBildUndAbbild()
        {
            using (var stelle = Stelle())
            {
                Bereich b = Welt(stelle.Basis, true);
                using (Meldefenster f = Fenster(b))
                {
                    f.BildSetzen(Foto());
                    f.eText.Wert = "Das Spiel friert ein,\nwenn ich die Karte öffne.";
                    // The log tick may start off, so it is pressed only when needed to end up on.
                    if (!f.hLog.An) f.hLog.Druecke();
                    Assert.True(f.hBild.An);
                    SendenUndWarten(f);

                    Assert.Equal(1, stelle.Anfragen.Count);
                    Assert.Equal("POST /verwaltung/melden", stelle.Anfragen[0].Methode + " " + stelle.Anfragen[0].Weg);
                    Assert.Equal("zeichen-123", stelle.Anfragen[0].Token);
                    Dictionary<string, object> d = stelle.Anfragen[0].Daten;
                    Assert.Equal("launcher", d["weg"]);
                    // The typed \n is sent as \r\n.
                    Assert.Equal("Das Spiel friert ein,\r\nwenn ich die Karte öffne.", d["text"]);
                    Assert.Equal("Player 1.0.5", d["launcher_version"]);
                    Assert.StartsWith("1.2.3", (string)d["client_version"]);
                    string log = (string)d["log"];
                    Assert.Contains("Fehler beim Laden", log);
                    Assert.Contains("[id]", log);
                    Assert.DoesNotContain(Kennung, log);
                    byte[] jpeg = Convert.FromBase64String((string)d["bild"]);
                    // The first two bytes FF D8 are the JPEG start marker.
                    Assert.True(jpeg.Length > 4 && jpeg[0] == 0xFF && jpeg[1] == 0xD8, "kein JPEG");
                    Assert.Equal(Abbild, Convert.FromBase64String((string)d["dump"]));
                    Assert.Contains("M-4711", f.Ausgang);
                }
            }
        }

        [Fact]
        public void OhneHaken_NurTextUndFassungen()
        {
            using (var stelle = Stelle())
            {
                Bereich b = Welt(stelle.Basis, true);
                using (Meldefenster f = Fenster(b))
                {
                    f.BildSetzen(Foto());
                    f.eText.Wert = "Nur ein Satz.";
                    f.hBild.Druecke();   // abgewählt, wie ein Klick
                    f.hLog.Druecke();
                    Assert.False(f.hBild.An);
                    Assert.False(f.hLog.An);
                    SendenUndWarten(f);

                    Assert.Equal(1, stelle.Anfragen.Count);
                    Dictionary<string, object> d = stelle.Anfragen[0].Daten;
                    Assert.Equal("Nur ein Satz.", d["text"]);
                    Assert.Equal("Player 1.0.5", d["launcher_version"]);
                    Assert.True(d.ContainsKey("client_version"));
                    // Unticked parts are left out of the request entirely, not sent empty.
                    Assert.False(d.ContainsKey("bild"));
                    Assert.False(d.ContainsKey("log"));
                    Assert.False(d.ContainsKey("dump"));
                    Assert.Contains("M-4711", f.Ausgang);
                }
            }
        }

        [Fact]
        public void OhneSpielfenster_KeinBildUndLeertext()
        {
            using (var stelle = Stelle())
            using (Meldefenster f = Fenster(Welt(stelle.Basis, true)))
            {
                // Built with IntPtr.Zero and no BildSetzen: no preview image, the image tick is
                // disabled and off, and a placeholder text is shown.
                Assert.Null(f.vorschau.Bild);
                Assert.False(f.hBild.Enabled);
                Assert.False(f.hBild.An);
                Assert.NotEqual("", f.vorschau.LeerText);
            }
        }

        [Fact]
        public void OhneTextOderOhneSitzung_SendetNichts()
        {
            foreach (bool mitSitzung in new[] { true, false })
                using (var stelle = Stelle())
                using (Meldefenster f = Fenster(Welt(stelle.Basis, mitSitzung)))
                {
                    // Each run breaks one precondition: with a session the text is blank, without
                    // one the text is real.
                    f.eText.Wert = mitSitzung ? "   \n  " : "Etwas ist kaputt.";
                    f.bSenden.Druecke();
                    // Waits and pumps messages to show that no send was started.
                    Thread.Sleep(300);
                    Application.DoEvents();
                    Assert.False(f.Sendet);
                    Assert.Equal(0, stelle.Anfragen.Count);
                    // The output names what is missing: a description or a login.
                    Assert.Contains(mitSitzung ? "beschreibe" : "angemeldet", f.Ausgang);
                }
        }

        [Fact]
        public void FehlerDesDienstes_StehtImFenster()
        {
            // Eine Gegenstelle, die es nicht gibt: der Fehler steht in der Zeile.
            using (Meldefenster f = Fenster(Welt(Hilfe.FreieAdresse(), true)))
            {
                f.eText.Wert = "Etwas ist kaputt.";
                SendenUndWarten(f);
                Assert.StartsWith("Nicht gesendet", f.Ausgang);
                // After a failed send the button is enabled again, so the report can be retried.
                Assert.True(f.bSenden.Enabled);
            }
        }
    }
}

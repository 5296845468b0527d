/*
 * Paints the launcher's background and footer, and lays out the login and account column for each
 * Anzeige view. SpielerChrome draws the base colour, the hero image in one of two treatments, the
 * footer band, a gold hairline and a border into a new bitmap. SpalteNeuLegen hides every child of
 * pAnmeldung and clears anzeigeElemente. It then calls SpielerSpalte, which places only the
 * controls the current view needs, top to bottom with a running y, and finally restores the saved
 * account message. LegeBis, Absatz and Fuss size wrapped text through TextHoch, and LegeBis
 * records in spalteKnapp when a control gets less height than its minimum.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrataDex
{
    internal partial class Launcher : Form
    {
        private void BaueFuss()
        {
            // One muted colour is shared by both footer labels, so the hint and the version read
            // in the same tone.
            Color leise = Color.FromArgb(150, 136, 106);
            pFuss.Controls.Add(new Schriftfeld { Bounds = Theme.R(24, 8, 600, 20), Schrift = Theme.Text(11.5f, FontStyle.Regular), Farbe = leise, Umbruch = false, Senkrecht = StringAlignment.Center, Text = Hinweistext, Einpassen = true, Fest = true });
            // Unlike the hint label, the version label is kept in a field so VersionSetzen can
            // change its text later; it starts empty and is right-aligned in the right part of the
            // footer.
            fVersion = new Schriftfeld { Bounds = Theme.R(656, 8, 420, 20), Schrift = Theme.Text(11.5f, FontStyle.Regular), Farbe = leise, Umbruch = false, Waagerecht = StringAlignment.Far, Senkrecht = StringAlignment.Center, Einpassen = true, Fest = true };
            pFuss.Controls.Add(fVersion);
        }

        /// <summary>
        /// Builds "Game version: …", or an empty string when the version is null or empty, and
        /// writes it to both the footer label and lOptVersion. Either label that has not been
        /// created yet is skipped.
        /// </summary>
        private void VersionSetzen(Aktualisierer.Bild b)
        {
            // U+202A (left-to-right embedding) and U+202C (pop directional formatting) wrap the
            // version in right-to-left languages, so a value like "1.2.3" keeps its digit order.
            string wert = Sprache.Rechtslaeufig ? "\u202A" + b.Version + "\u202C" : b.Version;
            string text = string.IsNullOrEmpty(b.Version) ? "" : "Game version: " + wert;
            // Comparing before assigning means repeated calls with the same version do not set
            // Text again.
            if (fVersion != null && fVersion.Text != text) fVersion.Text = text;
            if (lOptVersion != null && lOptVersion.Text != text) lOptVersion.Text = text;
        }

        /// <summary>
        /// Each call returns a new client-sized bitmap that this method keeps no reference to.
        /// Grund.Start gets the full hero with fades, logo glow, card and divider; any other value
        /// gets a dimmed image under a translucent overlay.
        /// </summary>
        private Bitmap SpielerChrome(Grund art)
        {
            int w = ClientSize.Width, h = ClientSize.Height;
            Color grund = Theme.Grund;
            Bitmap doppel = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(doppel))
            {
                Theme.Quality(g);
                // The solid base fill shows wherever the later layers leave gaps or stay
                // transparent.
                using (Brush f = new SolidBrush(grund)) g.FillRectangle(f, 0, 0, w, h);

                Bitmap bild = Theme.Bild("heldenbild");
                if (art == Grund.Start)
                {
                    Rectangle held = Theme.R(0, 0, HeldB, HeldH);
                    Theme.Deckend(g, bild, held, 0.82f, 0.0f);
                    // A darkening strip over the top 84 units of the hero fades from alpha 150 to
                    // fully transparent.
                    Verlauf(g, new Rectangle(0, 0, held.Width, Theme.S(84)), Color.FromArgb(150, 8, 6, 4), Color.FromArgb(0, 8, 6, 4), true);
                    // The hero's right part from x 620 and its lower part from y 198 are faded
                    // into the base colour. This lets the picture dissolve into the background
                    // instead of ending at a hard edge.
                    Rectangle rechts = new Rectangle(Theme.S(620), 0, held.Width - Theme.S(620), held.Height);
                    Weich(g, rechts, grund, false);
                    Rectangle unten = new Rectangle(0, Theme.S(198), held.Width, held.Height - Theme.S(198));
                    Weich(g, unten, grund, true);
                    // Solid fill starts one pixel left of the hero's right edge and runs to the
                    // client width, covering the seam and everything to the right.
                    using (Brush f = new SolidBrush(grund)) g.FillRectangle(f, held.Right - 1, 0, w - held.Right + 1, held.Height);

                    Rectangle zeichen = Theme.R(800, 50, 248, 62);
                    using (GraphicsPath t = new GraphicsPath())
                    {
                        // The glow ellipse reaches 70 units past the logo box on the left and
                        // right and 44 units above and below. It is filled amber at alpha 46 in
                        // the centre, fading to transparent at the edge, and drawn before the logo
                        // so the logo sits on top.
                        Rectangle ring = Rectangle.Inflate(zeichen, Theme.S(70), Theme.S(44));
                        t.AddEllipse(ring);
                        using (PathGradientBrush b = new PathGradientBrush(t)
                        {
                            CenterColor = Color.FromArgb(46, 214, 150, 60),
                            SurroundColors = new[] { Color.FromArgb(0, 214, 150, 60) }
                        })
                            g.FillPath(b, t);
                    }
                    Theme.Eingepasst(g, "logo", zeichen, 1.0f, false);

                    Theme.Karte(g, Theme.R(KarteX, KarteY, KarteB, KarteH));

                    // Vertical divider at SpalteX from y 120 to 636. It stays at least one pixel
                    // wide even when the scaled width rounds to zero.
                    Rectangle linie = new Rectangle(Theme.S(SpalteX), Theme.S(120), Math.Max(1, Theme.S(1)), Theme.S(636) - Theme.S(120));
                    // The brush rectangle is one pixel taller at each end than the filled area. A
                    // tiling GDI+ gradient brush can show its wrapped colour on the edge row, and
                    // this keeps that row outside the fill.
                    using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(linie.X, linie.Y - 1, linie.Width, linie.Height + 2),
                                                                          Color.Transparent, Color.Transparent, LinearGradientMode.Vertical))
                    {
                        // Transparent at both ends and alpha 150 between 20% and 80%, so the line
                        // fades in and out rather than ending abruptly.
                        b.InterpolationColors = new ColorBlend
                        {
                            Colors = new[] { Color.FromArgb(0, Theme.Haar), Color.FromArgb(150, Theme.Haar), Color.FromArgb(150, Theme.Haar), Color.FromArgb(0, Theme.Haar) },
                            Positions = new[] { 0f, 0.2f, 0.8f, 1f }
                        };
                        g.FillRectangle(b, linie);
                    }
                }
                else
                {
                    // In the non-Start view the image covers 460 logical units at low opacity. An
                    // alpha-188 overlay of the base colour darkens it further, and from y 200 it
                    // fades into solid base, which then fills the rest.
                    Rectangle ganz = Theme.R(0, 0, BreiteLogisch, 460);
                    Theme.Deckend(g, bild, ganz, 0.40f, 0.5f);
                    using (Brush f = new SolidBrush(Color.FromArgb(188, grund))) g.FillRectangle(f, ganz);
                    Rectangle unten = new Rectangle(0, Theme.S(200), w, ganz.Height - Theme.S(200));
                    Weich(g, unten, grund, true);
                    using (Brush f = new SolidBrush(grund)) g.FillRectangle(f, 0, ganz.Bottom - 1, w, h - ganz.Bottom + 1);
                }

                // The footer band runs from FussStartY to the bottom, with a dark vertical
                // gradient from (22,18,13) to (9,7,5).
                Rectangle band = new Rectangle(0, Theme.S(FussStartY), w, h - Theme.S(FussStartY));
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(band.X, band.Y - 1, band.Width, band.Height + 2),
                                                                      Color.FromArgb(22, 18, 13), Color.FromArgb(9, 7, 5), LinearGradientMode.Vertical))
                    g.FillRectangle(b, band);
                // Gold hairline along the top of the band, at least one pixel high, at alpha 130
                // between 20% and 80% of the width and transparent at both ends.
                Rectangle goldlinie = new Rectangle(band.X, band.Y, band.Width, Math.Max(1, Theme.S(1)));
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(goldlinie.X - 1, goldlinie.Y, goldlinie.Width + 2, goldlinie.Height),
                                                                      Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal))
                {
                    b.InterpolationColors = new ColorBlend
                    {
                        Colors = new[] { Color.FromArgb(0, Theme.Gold), Color.FromArgb(130, Theme.Gold), Color.FromArgb(130, Theme.Gold), Color.FromArgb(0, Theme.Gold) },
                        Positions = new[] { 0f, 0.2f, 0.8f, 1f }
                    };
                    g.FillRectangle(b, goldlinie);
                }

                // Antialiasing is switched off so the one-pixel border lands on whole pixels. The
                // width and height are reduced by one because DrawRectangle covers both the right
                // and the bottom coordinate.
                g.SmoothingMode = SmoothingMode.None;
                using (Pen rand = new Pen(Color.FromArgb(74, 58, 36))) g.DrawRectangle(rand, 0, 0, w - 1, h - 1);
            }
            return doppel;
        }

        /// <summary>
        /// Fills r with a two-colour gradient, vertical when abwaerts is true and horizontal
        /// otherwise. The brush is widened by one pixel on each side along the gradient direction,
        /// for the same edge-row reason as elsewhere.
        /// </summary>
        private static void Verlauf(Graphics g, Rectangle r, Color von, Color nach, bool abwaerts)
        {
            // LinearGradientBrush throws on a zero-sized rectangle, and callers can pass computed
            // sizes that reach zero or below, such as held.Width minus 620 on a narrow hero. Such
            // calls draw nothing.
            if (r.Width <= 0 || r.Height <= 0) return;
            Rectangle ziel = abwaerts ? new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2)
                                      : new Rectangle(r.X - 1, r.Y, r.Width + 2, r.Height);
            using (LinearGradientBrush b = new LinearGradientBrush(ziel, von, nach, abwaerts ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal))
                g.FillRectangle(b, r);
        }

        /// <summary>
        /// Fades from transparent to the base colour along one direction. The eased alpha ramp 0,
        /// 34, 120, 214, 255 at 0, 25%, 55%, 82% and 100% keeps the start barely visible and makes
        /// the far edge fully opaque, so it meets the solid fill without a seam.
        /// </summary>
        private static void Weich(Graphics g, Rectangle r, Color grund, bool abwaerts)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            Rectangle ziel = abwaerts ? new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2)
                                      : new Rectangle(r.X - 1, r.Y, r.Width + 2, r.Height);
            using (LinearGradientBrush b = new LinearGradientBrush(ziel, Color.Transparent, grund,
                                                                  abwaerts ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal))
            {
                b.InterpolationColors = new ColorBlend
                {
                    Colors = new[] { Color.FromArgb(0, grund), Color.FromArgb(34, grund), Color.FromArgb(120, grund), Color.FromArgb(214, grund), Color.FromArgb(255, grund) },
                    Positions = new[] { 0f, 0.25f, 0.55f, 0.82f, 1f }
                };
                g.FillRectangle(b, r);
            }
        }

        /// <summary>
        /// Creates the column's custom widgets and the account menu, wires their events and sets
        /// shared fonts. The Click handler reads kontoMenue only when it fires, so creating the
        /// menu after attaching the handler is fine.
        /// </summary>
        private void BaueSpalteSpieler()
        {
            bSpielen.Hof = 8;
            bSpielen.Einpassen = true;
            bKontoAktion.Einpassen = true;
            lagefeld = new Lagefeld();
            serverzeile = new Serverzeile();
            kontokarte = new Kontokarte();
            bKonto = new Knopf { Text = "Account", Pfeil = true, Schriftgroesse = 12.5f, Einpassen = true };
            bKonto.Click += (s, e) =>
            {
                // Ein Klick beim geöffneten Menü schließt es; das Schließen
                // hat aber unmittelbar davor am anderen Knopf gelegen, der das
                // Menü still geschlossen und gleichzeitig das Öffnen erledigt
                // hat. Dann blieb für einen Klick nichts: er öffnete es neu.
                if (kontoMenue.Offen) { KontoMenueZeigen(false); return; }
                // When not Bildschirmlos, a click within 250 ms of the menu's last close
                // (menueZuUm, set by Geschlossen below) is swallowed. Any later click opens the
                // menu.
                if (Bildschirmlos || Environment.TickCount - menueZuUm > 250)
                    KontoMenueZeigen(true);
            };
            kontokarte.Controls.Add(bKonto);
            kontoMenue = new Menue();
            // Each close, however it happens, records the time for the click guard and takes the
            // button out of its open look.
            kontoMenue.Geschlossen += (s, e) => { menueZuUm = Environment.TickCount; bKonto.Offen = false; bKonto.Invalidate(); };
            // The four links share one font and one resting colour.
            foreach (Verweis v in new[] { vWechsel, vVergessen, vNochmal, vAdresse })
            {
                v.Schrift = Theme.Text(13.5f, FontStyle.Regular);
                v.Ruhig = Theme.Verweisfarbe;
            }
            lRegistrierung.Schrift = Theme.Text(12.5f, FontStyle.Regular);
            lRegistrierung.Farbe = Theme.LabelRuhig;
            // Bildschirmlos stops here: the widgets above still exist for layout, but no message
            // filter or Deactivate handler is installed.
            if (Bildschirmlos) return;
            Application.AddMessageFilter(new MenueWaechter(this));
            // When the window loses activation, any open menu closes.
            Deactivate += (s, e) => { if (kontoMenue.Offen) kontoMenue.Schliessen(); };
        }

        /// <summary>
        /// The entries are rebuilt on every opening, so the e-mail entry follows the current
        /// EmailAn() result: four entries with it, three without. Abmelden always comes last, with
        /// a separator and a reddish colour.
        /// </summary>
        private void KontoMenueZeigen(bool an)
        {
            if (!an) { kontoMenue.Schliessen(); return; }
            kontoMenue.Eintraege.Clear();
            kontoMenue.Eintraege.Add(new Menue.Eintrag { Text = "Passwort ändern", Tun = () => vPasswort.Druecke() });
            if (EmailAn())
                kontoMenue.Eintraege.Add(new Menue.Eintrag { Text = "E-Mail-Adresse", Tun = () => vEmail.Druecke() });
            kontoMenue.Eintraege.Add(new Menue.Eintrag { Text = "Report a problem", Tun = () => vMelden.Druecke() });
            kontoMenue.Eintraege.Add(new Menue.Eintrag
            {
                Text = "Abmelden",
                Tun = () => vAbmelden.Druecke(),
                Trenner = true,
                Farbe = Color.FromArgb(244, 158, 126)
            });
            // The menu is placed 4 units below the account card and given the card's width. Its
            // height is read from Hoehe after the entries are filled.
            Rectangle k = kontokarte.Bounds;
            kontoMenue.SetBounds(k.X, k.Bottom + Theme.S(4), k.Width, kontoMenue.Hoehe);
            bKonto.Offen = true;
            bKonto.Invalidate();
            kontoMenue.Oeffnen(bKonto.FokusSichtbar);
        }

        /// <summary>
        /// Returns without change when the card is not built yet or there is no session. With
        /// e-mail off, the card gets empty address and status and the Theme.Warnung colour.
        /// </summary>
        private void KontokarteSetzen()
        {
            if (kontokarte == null) return;
            KontoSitzung s = AnmeldeWelt().Sitzung;
            if (s == null) return;
            bool email = EmailAn();
            // EmailZeilenSetzen fills lEmailAdresse and lEmailStand, which are read right after
            // for the card.
            if (email) EmailZeilenSetzen(s);
            kontokarte.Setze(s.Name,
                             email ? lEmailAdresse.Text : "",
                             email ? lEmailStand.Text : "",
                             email ? lEmailStand.Farbe : Theme.Warnung);
        }

        /// <summary>
        /// Without an entry for the current AnmeldeWelt in z.KontoLagen, the row keeps what it
        /// showed before. Otherwise Da selects Online or Fort, and Spieler is passed along.
        /// </summary>
        private void ServerzeileSetzen(Zustand z)
        {
            if (serverzeile == null) return;
            KontoLage lage;
            if (!z.KontoLagen.TryGetValue(AnmeldeWelt(), out lage)) return;
            serverzeile.Setze(lage.Da ? Serverzeile.Stand.Online : Serverzeile.Stand.Fort,
                              lage.Spieler);
        }

        /// <summary>
        /// Repositions the message and the links below it for the login view. Links start at y 336,
        /// or lower when a message needs more room. For example, a 60-unit message at 286 pushes
        /// them to 286+60+10 = 356. Lagefeld and the message are never visible together.
        /// </summary>
        private void LinksLegen(bool offen, bool vergessen)
        {
            bool mit = kontoMeldung.Text.Length > 0;
            int y = 336;
            if (mit)
            {
                int hoch = TextHoch(kontoMeldung, SpB);
                kontoMeldung.Bounds = Theme.R(8, 286, SpB, hoch);
                y = Math.Max(y, 286 + hoch + 10);
            }
            else kontoMeldung.Bounds = Theme.R(8, 286, SpB, 20);
            lagefeld.Visible = !mit;
            kontoMeldung.Visible = mit;

            // The registration note takes vWechsel's row. When the note is shown, the next row
            // moves down by its measured height plus 4; otherwise it moves by 24.
            bool mitReg = !offen && lRegistrierung.Text.Length > 0;
            int hochReg = mitReg ? TextHoch(lRegistrierung, SpB) : 22;
            vWechsel.Bounds = Theme.R(8, y, SpB, 22);
            lRegistrierung.Bounds = Theme.R(8, y, SpB, hochReg);
            y += mitReg ? hochReg + 4 : 24;
            vVergessen.Bounds = Theme.R(8, y, SpB, 22);
            if (vVergessen.Visible != vergessen) vVergessen.Visible = vergessen;
            // Removing first means repeated calls never add vVergessen twice. It stays in
            // anzeigeElemente only while it is visible.
            anzeigeElemente.Remove(vVergessen);
            if (vergessen) anzeigeElemente.Add(vVergessen);
        }

        /// <summary>
        /// Stretches c from y down to unten, limited by the panel's actual height, and never gives
        /// it a negative height. For example, with a 500-pixel panel and unten scaling to 520, the
        /// bottom is 500. Any shortfall below the scaled minimum is written to spalteKnapp as a
        /// text naming the control and the sizes.
        /// </summary>
        private void LegeBis(Control c, int y, int unten, int mindest)
        {
            int oben = Theme.S(y), bis = Math.Min(pAnmeldung.Height, Theme.S(unten));
            c.Bounds = new Rectangle(Theme.S(SpHof), oben, Theme.S(SpB), Math.Max(0, bis - oben));
            c.Visible = true;
            anzeigeElemente.Add(c);
            if (bis - oben < Theme.S(mindest))
                spalteKnapp = c.GetType().Name + " ab " + y + " hat " + (bis - oben) + " von " + Theme.S(mindest);
        }

        // Höhe eines Feldes, das umbricht, in DIP.
        private static int TextHoch(Schriftfeld f, int breite)
        {
            // Empty text measures as 0, so Absatz callers advance only by their fixed gaps, and
            // Fuss anchors the footer at SpH.
            if (string.IsNullOrEmpty(f.Text)) return 0;
            float hoch = Theme.Mass(Theme.Messer, f.Text, f.Schrift, Theme.S(breite), false).Height;
            // The measured height is divided by the scale (floored at 0.01 to avoid dividing by
            // zero), rounded up, and 2 is added. For example, 41.3 pixels at scale 1.25 gives
            // 33.04, then 34, then 36.
            return (int)Math.Ceiling(hoch / Math.Max(0.01f, Theme.Scale)) + 2;
        }

        /// <summary>
        /// Does nothing until both the panel and the menu exist. The message text and colour are
        /// saved first and reapplied through KontoSage after the rebuild, so relaying the column
        /// keeps the current message.
        /// </summary>
        private void SpalteNeuLegen()
        {
            if (pAnmeldung == null || kontoMenue == null) return;
            string kMeldung = kontoMeldung.Text;
            Color kFarbe = kontoMeldung.Farbe;
            anzeigeElemente.Clear();
            // Every child is hidden, so whatever the chosen view does not lay out stays hidden.
            foreach (Control c in pAnmeldung.Controls) c.Visible = false;
            SpielerSpalte(anzeige);
            KontoSage(kMeldung, kFarbe);
        }

        private void SpielerSpalte(Anzeige neu)
        {
            KontoSitzung sitzung = AnmeldeWelt().Sitzung;
            // An open menu is closed first, because its position depends on the card being relaid.
            if (kontoMenue.Offen) kontoMenue.Schliessen();
            spalteKnapp = null;
            // lege adds 8 to x, so views pass x values relative to the column. bSpielen is placed
            // with Lege directly, at x 0 and width 320.
            Action<Control, int, int, int, int> lege = (c, x, y0, w0, h0) => Lege(c, 8 + x, y0, w0, h0);
            if (neu == Anzeige.Angemeldet)
            {
                KontokarteSetzen();
                bool mitEmail = kontokarte.Email.Length > 0, mitStand = kontokarte.Stand.Length > 0;
                // Card height and the account button's spot both depend on whether e-mail and
                // status lines are present.
                int karteHoch = Kontokarte.HoeheFuer(mitEmail, mitStand);
                lege(kontokarte, 0, 0, SpB, karteHoch);
                Rectangle kn = Kontokarte.KnopfOrt(SpB, mitEmail, mitStand);
                bKonto.Bounds = Theme.R(kn.X, kn.Y, kn.Width, kn.Height);
                // For example, a 120-unit card gives y 136. The play button then sits at 128,
                // lagefeld at 220, the message from 300 down to 464, and the server row from 472
                // to SpH.
                int y = karteHoch + 16;
                Lege(bSpielen, 0, y - 8, 320, 88);
                lagefeld.Knapp = false;
                lege(lagefeld, 0, y + 76 + 8, SpB, 72);
                LegeBis(kontoMeldung, y + 156 + 8, 464, MeldungMin);
                LegeBis(serverzeile, 472, SpH, 24);
                return;
            }
            // Every signed-out view begins with the same 28-unit heading.
            lege(kAnmeldung, 0, 0, SpB, 28);
            if (neu == Anzeige.Anmelden)
            {
                kAnmeldung.Text = "Anmeldung";
                lFeld1.Text = "Kontoname";
                lFeld2.Text = "Passwort";
                lege(lFeld1, 0, 36, SpB, 18);
                lege(eFeld1, 0, 56, SpB, 40);
                lege(lFeld2, 0, 104, SpB, 18);
                lege(eFeld2, 0, 124, SpB, 40);
                lege(hBleiben, 0, 174, SpB, 24);
                Lege(bSpielen, 0, 194 + 8, 320, 80);
                lagefeld.Knapp = true;
                lege(lagefeld, 0, 272 + 16, SpB, 36);
                vWechsel.Text = "Neues Konto anlegen";
                // The link, the registration note and the message get the same spots that
                // LinksLegen uses for an empty message and no note.
                lege(vWechsel, 0, 336, SpB, 22);
                lege(lRegistrierung, 0, 336, SpB, 22);
                lege(kontoMeldung, 0, 286, SpB, 20);
                LegeBis(serverzeile, 472, SpH, 24);
                RegistrierungZeigen();
            }
            else if (neu == Anzeige.EmailCode)
            {
                kAnmeldung.Text = "E-Mail bestätigen";
                lEmailText.Text = sitzung != null && sitzung.Email.Length > 0
                    ? "Gib den 6-stelligen Code ein, den wir an " + sitzung.Email + " gesendet haben."
                    : "Gib den 6-stelligen Code aus unserer E-Mail ein.";
                // The intro paragraph sets where the fields start: 36, plus its measured height,
                // plus 8.
                int y = 36 + Absatz(lEmailText, 36, SpB) + 8;
                lCode.Text = "Code aus der E-Mail";
                lege(lCode, 0, y, SpB, 18);
                lege(eCode, 0, y + 20, SpB, 40);
                bKontoAktion.Text = "BESTÄTIGEN";
                lege(bKontoAktion, 0, y + 72, SpB, 46);
                lege(vNochmal, 0, y + 130, SpB, 22);
                vAdresse.Text = "Adresse ändern";
                lege(vAdresse, 0, y + 154, SpB, 22);
                // Zurück when e-mail is required now, otherwise Später.
                vWechsel.Text = EmailJetztNoetig(sitzung) ? "Zurück" : "Später";
                lege(vWechsel, 0, y + 178, SpB, 22);
                y += 210;
                lPflicht.Text = PflichtSatz(sitzung);
                // The obligation sentence adds height only when it has text; Fuss then anchors the
                // privacy text and fits the message above it.
                if (lPflicht.Text.Length > 0) y += Absatz(lPflicht, y, SpB) + 6;
                Fuss(y, SpB);
                NochmalSetzen();
            }
            else if (neu == Anzeige.Warteliste)
            {
                kAnmeldung.Text = "Warteliste";
                lEmailText.Text = WartelisteText;
                int y = 36 + Absatz(lEmailText, 36, SpB) + 8;
                lEinladung.Text = "Zugangsschlüssel";
                lege(lEinladung, 0, y, SpB, 18);
                lege(eEinladung, 0, y + 20, SpB, 40);
                bKontoAktion.Text = "EINLÖSEN";
                lege(bKontoAktion, 0, y + 72, SpB, 46);
                vWechsel.Text = "Zurück";
                lege(vWechsel, 0, y + 130, SpB, 22);
                LegeBis(kontoMeldung, y + 162, SpH, MeldungMin);
            }
            else if (neu == Anzeige.Email)
            {
                // mitAdresse needs a known, non-empty address. The password field is required when
                // the flag is set or when a confirmed address is being replaced.
                bool mitAdresse = sitzung != null && sitzung.EmailBekannt && sitzung.Email.Length > 0,
                     pw = emailPasswortVerlangt || (mitAdresse && sitzung.EmailBestaetigt);
                kAnmeldung.Text = "E-Mail-Adresse";
                EmailZeilenSetzen(sitzung);
                int y = 36;
                if (lEmailAdresse.Text.Length > 0) { lege(lEmailAdresse, 0, y, SpB, 18); y += 20; }
                if (lEmailStand.Text.Length > 0) { lege(lEmailStand, 0, y, SpB, 18); y += 26; }
                lEmail.Text = mitAdresse ? "Neue E-Mail-Adresse" : "E-Mail-Adresse";
                lege(lEmail, 0, y, SpB, 18);
                lege(eEmail, 0, y + 20, SpB, 40);
                y += 68;
                if (pw)
                {
                    lFeld2.Text = "Aktuelles Passwort";
                    lege(lFeld2, 0, y, SpB, 18);
                    lege(eFeld2, 0, y + 20, SpB, 40);
                    y += 68;
                }
                bKontoAktion.Text = "CODE SENDEN";
                lege(bKontoAktion, 0, y + 4, SpB, 46);
                y += 62;
                // The code-entry link appears only for a known address that is not yet confirmed.
                if (mitAdresse && !sitzung.EmailBestaetigt)
                {
                    vAdresse.Text = "Code eingeben";
                    lege(vAdresse, 0, y, SpB, 22);
                    y += 24;
                }
                vWechsel.Text = (sitzung != null && sitzung.EmailBekannt && sitzung.EmailBestaetigt)
                    ? "Zurück" : (EmailJetztNoetig(sitzung) ? "Zurück" : "Später");
                lege(vWechsel, 0, y, SpB, 22);
                y += 30;
                lPflicht.Text = PflichtSatz(sitzung);
                if (lPflicht.Text.Length > 0) y += Absatz(lPflicht, y, SpB) + 6;
                Fuss(y, SpB);
            }
            else if (neu == Anzeige.Vergessen)
            {
                kAnmeldung.Text = "Passwort vergessen";
                lEmailText.Text = "Gib deinen Kontonamen oder deine E-Mail-Adresse ein. Wir senden einen Code an die bestätigte Adresse des Kontos.";
                int y = 36 + Absatz(lEmailText, 36, SpB) + 8;
                lFeld1.Text = "Kontoname oder E-Mail-Adresse";
                lege(lFeld1, 0, y, SpB, 18);
                lege(eFeld1, 0, y + 20, SpB, 40);
                bKontoAktion.Text = "CODE ANFORDERN";
                lege(bKontoAktion, 0, y + 72, SpB, 46);
                vWechsel.Text = "Zurück";
                lege(vWechsel, 0, y + 130, SpB, 22);
                LegeBis(kontoMeldung, y + 162, SpH, MeldungMin);
            }
            else if (neu == Anzeige.Zuruecksetzen)
            {
                kAnmeldung.Text = "Neues Passwort";
                lEmailText.Text = VergessenNeutral;
                int y = 36 + Absatz(lEmailText, 36, SpB) + 8;
                lCode.Text = "Code aus der E-Mail";
                lFeld2.Text = "Passwort, mindestens 8 Zeichen";
                lFeld3.Text = "Noch einmal";
                // Code, password and repeat rows are each 68 units apart.
                foreach (KeyValuePair<Schriftfeld, Eingabe> e in new[] { new KeyValuePair<Schriftfeld, Eingabe>(lCode, eCode), new KeyValuePair<Schriftfeld, Eingabe>(lFeld2, eFeld2), new KeyValuePair<Schriftfeld, Eingabe>(lFeld3, eFeld3) })
                {
                    lege(e.Key, 0, y, SpB, 18);
                    lege(e.Value, 0, y + 20, SpB, 40);
                    y += 68;
                }
                bKontoAktion.Text = "PASSWORT SETZEN";
                lege(bKontoAktion, 0, y + 4, SpB, 46);
                lege(vNochmal, 0, y + 62, SpB, 22);
                vWechsel.Text = "Zurück";
                lege(vWechsel, 0, y + 86, SpB, 22);
                // For example, a 40-unit intro gives y 84. After the three rows y is 288, so the
                // button sits at 292 and the message starts at 404.
                LegeBis(kontoMeldung, y + 116, SpH, MeldungMin);
                NochmalSetzen();
            }
            else
            {
                // Handles Registrieren and every other remaining view as the password change form.
                bool reg = neu == Anzeige.Registrieren, mitEmail = reg && EmailAn(),
                     ein = reg && EinladungNoetig();
                kAnmeldung.Text = reg ? "Neues Konto" : "Passwort ändern";
                lFeld1.Text = reg ? "Kontoname" : "Bisheriges Passwort";
                lFeld2.Text = reg ? "Passwort, mindestens 8 Zeichen" : "Neues Passwort";
                lFeld3.Text = "Noch einmal";
                int y = 36;
                // eng holds when both the invitation and e-mail fields are shown. For example,
                // five fields end at 36+5×68 = 376, the 44-unit button sits at 378, the link at
                // 430, and the footer at 458. Without eng, four fields end at 308, with the button
                // at 312 and the footer at 400.
                bool eng = mitEmail && ein;
                Action<Schriftfeld, Eingabe> feld = (l, e) =>
                {
                    lege(l, 0, y, SpB, 18);
                    lege(e, 0, y + 20, SpB, 40);
                    y += 68;
                };
                lEinladung.Text = SchluesselNoetig() ? "Zugangsschlüssel" : "Einladungscode";
                // With the waitlist on, this label replaces the one chosen just above.
                if (WartelisteAn()) lEinladung.Text = "Zugangsschlüssel (ohne: Warteliste)";
                if (ein) feld(lEinladung, eEinladung);
                feld(lFeld1, eFeld1);
                if (mitEmail) { lEmail.Text = "E-Mail-Adresse"; feld(lEmail, eEmail); }
                feld(lFeld2, eFeld2);
                feld(lFeld3, eFeld3);
                bKontoAktion.Text = reg ? "KONTO ANLEGEN" : "ÄNDERN";
                lege(bKontoAktion, 0, y + (eng ? 2 : 4), SpB, eng ? 44 : 46);
                vWechsel.Text = "Zurück";
                lege(vWechsel, 0, y + (eng ? 54 : 62), SpB, 22);
                int fuss = y + (eng ? 82 : 92);
                LegeBis(kontoMeldung, fuss, SpH, MeldungMin);
                if (mitEmail)
                {
                    // The privacy text starts at the same top as the message and is shown only
                    // while there is no message, so the two share the space.
                    LegeBis(lDatenschutz, fuss, SpH, TextHoch(lDatenschutz, SpB) - 2);
                    lDatenschutz.Visible = kontoMeldung.Text.Length == 0;
                }
            }
        }

        // Ein gefüllter Text aufgeschlagen, und der Abschnitt nach ihm rückt auf.
        private int Absatz(Schriftfeld f, int y, int breite)
        {
            int hoch = TextHoch(f, breite);
            Lege(f, 8, y, breite, hoch);
            return hoch;
        }

        // Der Datenschutz-Fuß hängt unten an der Spalte, die Meldung darüber
        // schrumpft sich zurück statt sich über ihm zu stapeln.
        private void Fuss(int y, int breite)
        {
            int hoch = TextHoch(lDatenschutz, breite);
            LegeBis(lDatenschutz, SpH - hoch, SpH, hoch - 2);
            LegeBis(kontoMeldung, y, SpH - hoch - 8, MeldungMin);
        }
    }
}

/*
 * Turns snapshots of the updater's state (Aktualisierer.Bild) into what the launcher window shows:
 * the status column, the notice band, the repair report panel, the enabled state of the repair
 * button and the word on the play button. SpielerStarten configures and starts the updater, then a
 * 250 ms timer polls update.Schnappschuss and hands each snapshot to UpdateTakt. UpdateTakt
 * redraws through UpdateZeigen on every tick, but runs the heavier reactions (dropping an expired
 * session, leaving the worlds page, reloading news, resetting buttons) only when the Lage or the
 * first-install flag changes, as tracked in letzteLage and letzteErst. Grundtext, Lagetitel and
 * Lichtfarbe supply the texts and lamp colours. UpdateLayoutFehler and SpielerBilder feed made-up
 * snapshots through the same display code, one to report texts that do not fit and one to take
 * screenshots.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrataDex
{
    partial class Launcher : Form
    {
    /// <summary>
    /// Maps the failure kind to a sentence for the user. PlatteVoll uses its numbers only when
    /// NoetigMb is above zero, e.g. NoetigMb 3920 and FreiMb 812 give "… 3920 MB nötig, 812 MB
    /// frei." Any kind not listed, such as Anmeldung or Abgelaufen, falls through to the generic
    /// server message below.
    /// </summary>
    public static string Grundtext(Aktualisierer.Bild b)
    {
        switch (b.Art)
        {
            case UpdateArt.KeineVerbindung:
                return "Keine Verbindung zum Update-Server.";
            case UpdateArt.Zertifikat:
                return "Keine sichere Verbindung zum Update-Server.";
            case UpdateArt.Server:
                return "Der Update-Server hat einen Fehler gemeldet.";
            case UpdateArt.Signatur:
                return "Die Signatur des Updates ist ungültig. Es wurde nichts geladen und nichts gestartet.";
            case UpdateArt.Veraltet:
                return "Der Server bietet einen älteren Stand an. Es wurde nichts geladen und nichts gestartet.";
            case UpdateArt.Format:
                return "Dieser Launcher ist zu alt. Bitte lade ihn neu von der Download-Seite.";
            case UpdateArt.Liste:
                return "Die Dateiliste des Updates ist ungültig. Es wurde nichts geladen und nichts gestartet.";
            case UpdateArt.Beschaedigt:
                return "Eine Datei ist beschädigt angekommen. Sie wird neu geladen.";
            case UpdateArt.PlatteVoll:
                return b.NoetigMb > 0
                    ? "Nicht genug Platz auf der Festplatte: " + b.NoetigMb + " MB nötig, " + b.FreiMb + " MB frei."
                    : "Die Festplatte ist voll. Bitte mache Platz frei.";
            case UpdateArt.Schreiben:
                return "Eine Spieldatei lässt sich nicht schreiben. Bitte schließe andere Programme, die sie benutzen.";
            case UpdateArt.Quelle:
                return "Die Update-Adresse ist nicht erlaubt.";
        }
        return "Der Update-Server hat einen Fehler gemeldet.";
    }

    /// <summary>
    /// Bereit and any state not listed end in "Ready to play". During Laedt the title depends on
    /// whether this is a first install.
    /// </summary>
    private static string Lagetitel(Aktualisierer.Bild b)
    {
        switch (b.Lage)
        {
            case Aktualisierer.Lage.Beginn: return "Suche nach Updates";
            case Aktualisierer.Lage.Prueft: return "Spiel wird geprüft";
            case Aktualisierer.Lage.Anmeldung: return "Anmeldung nötig";
            case Aktualisierer.Lage.Laedt: return b.Erstinstallation ? "Spiel wird geladen" : "Update wird geladen";
            case Aktualisierer.Lage.Wartet: return "Update wartet";
            case Aktualisierer.Lage.LauncherNeu: return "Launcher wird aktualisiert";
            case Aktualisierer.Lage.Fehler: return "Update angehalten";
        }
        return "Ready to play";
    }

    /// <summary>
    /// The report panel and the news area take the same space, so exactly one of them is visible.
    /// Each visibility setter is guarded by a comparison, so an unchanged control is not touched on
    /// every timer tick.
    /// </summary>
    private void UpdateZeigen(Aktualisierer.Bild b)
    {
        Reparaturbericht bericht = b.Bericht;
        // A report is hidden once berichtZu holds its Nummer, so a report the user has closed does
        // not reappear while the updater keeps delivering it.
        bool mitBericht = bericht != null && bericht.Nummer != berichtZu;
        if (pUpdate.Visible != mitBericht) { pUpdate.Visible = mitBericht; }
        if (neuigkeiten.Visible == mitBericht) { neuigkeiten.Visible = !mitBericht; }
        if (lNeuigkeitenTitel.Visible == mitBericht) { lNeuigkeitenTitel.Visible = !mitBericht; }
        if (vAlleNeuigkeiten != null && vAlleNeuigkeiten.Visible == mitBericht) { vAlleNeuigkeiten.Visible = !mitBericht; }
        SpalteZustand(b);
        BandSetzen(b, mitBericht);
        VersionSetzen(b);
        // The repair button is disabled while the updater checks, loads, waits or replaces the
        // launcher. It is enabled in every other state.
        bool arbeitet = b.Lage == Aktualisierer.Lage.Prueft || b.Lage == Aktualisierer.Lage.Laedt || b.Lage == Aktualisierer.Lage.Wartet || b.Lage == Aktualisierer.Lage.LauncherNeu;
        if (bReparieren != null && bReparieren.Enabled == arbeitet) { bReparieren.Enabled = !arbeitet; bReparieren.Invalidate(); }
        // The findings list needs a report with at least one finding. The && short-circuits, so
        // Befunde is never read when no report is shown.
        if (uListe.Visible != (mitBericht && bericht.Befunde.Count > 0)) { uListe.Visible = mitBericht && bericht.Befunde.Count > 0; }
        // Without a report, berichtOffen is cleared.
        if (mitBericht) { BerichtZeigen(b, bericht); } else { berichtOffen = null; }
    }

    /// <summary>
    /// Fills the notice band above the status column. The band appears only when a sentence was
    /// chosen and no report is shown. Beginn, Prueft and Laedt choose none, so they always hide it.
    /// </summary>
    private void BandSetzen(Aktualisierer.Bild b, bool mitBericht)
    {
        string satz = "";
        string zusatz = "";
        Color licht = Lichtfarbe(b);
        string titel = Lagetitel(b);
        switch (b.Lage)
        {
            case Aktualisierer.Lage.Anmeldung:
                // An expired sign-in has its own sentence. Otherwise the prompt appears only when
                // AnmeldeWelt() already holds a session, and the empty sentence hides the band.
                satz = b.Art == UpdateArt.Abgelaufen ? "Die Anmeldung ist abgelaufen. Bitte neu anmelden." : (AnmeldeWelt().Sitzung != null ? "Bitte anmelden, dann lädt das Spiel." : "");
                break;
            case Aktualisierer.Lage.Wartet:
                satz = "Ein Update ist bereit. Es wird installiert, sobald das Spiel beendet ist.";
                break;
            case Aktualisierer.Lage.LauncherNeu:
                satz = "Der Launcher startet gleich neu.";
                break;
            case Aktualisierer.Lage.Fehler:
                satz = Grundtext(b);
                // Signature, outdated-version and file-list failures keep the error colour. Every
                // other failure kind is shown in the warning colour instead of the error colour
                // Lichtfarbe gives.
                licht = b.Art == UpdateArt.Signatur || b.Art == UpdateArt.Veraltet || b.Art == UpdateArt.Liste ? Theme.ZustandFehler : Theme.Warnung;
                // The retry countdown is added only when a retry is scheduled.
                if (b.NochmalIn > 0) { zusatz = "Neuer Versuch in " + b.NochmalIn + " Sekunden."; }
                break;
            case Aktualisierer.Lage.Bereit:
                // A plain Bereit snapshot shows no band. Only a check result in Ergebnis produces
                // one.
                if (b.Ergebnis.Length > 0) { titel = "Spiel geprüft"; satz = b.Ergebnis; licht = Theme.ZustandBereit; }
                break;
        }
        bool zeig = satz.Length > 0 && !mitBericht;
        if (!zeig)
        {
            if (band.Visible) { band.Visible = false; }
            return;
        }
        band.Setze(titel, satz, zusatz, licht);
        // The height is measured for the band's current width. The bottom edge is pinned at
        // Theme.S(244), so extra text lines grow the band upward. SetBounds is called only when
        // the height or bottom edge differs.
        int hoehe = band.HoeheFuer(Theme.Messer, band.Width);
        int unten = Theme.S(244);
        if (band.Height != hoehe || band.Bottom != unten) { band.SetBounds(band.Left, unten - hoehe, band.Width, hoehe); }
        if (!band.Visible) { band.Visible = true; }
    }

    /// <summary>
    /// Beginn, Prueft, Laedt and LauncherNeu all fall through to the working colour.
    /// </summary>
    private static Color Lichtfarbe(Aktualisierer.Bild b)
    {
        switch (b.Lage)
        {
            case Aktualisierer.Lage.Bereit: return Theme.ZustandBereit;
            case Aktualisierer.Lage.Fehler: return Theme.ZustandFehler;
            case Aktualisierer.Lage.Anmeldung:
            case Aktualisierer.Lage.Wartet: return Theme.ZustandWarten;
        }
        return Theme.ZustandArbeit;
    }

    /// <summary>
    /// Does nothing until lagefeld exists. The bar is shown while files are checked (bronze, only
    /// if the total is known) and while data is loaded. Every other state shows the title and lamp
    /// only, with the fraction forced to 0.
    /// </summary>
    private void SpalteZustand(Aktualisierer.Bild b)
    {
        if (lagefeld == null) { return; }
        string zahlen = "";
        string tempo = "";
        string prozent = "";
        bool balken = false;
        Color fuellung = Theme.ZustandArbeit;
        if (b.Lage == Aktualisierer.Lage.Prueft && b.DateienGesamt > 0)
        {
            balken = true; fuellung = Theme.Bronze;
            zahlen = b.DateienFertig + " von " + b.DateienGesamt + " Dateien";
            // The percentage is truncated, so 0.999 shows as 99 %.
            prozent = (int)(b.Anteil * 100) + " %";
        }
        else if (b.Lage == Aktualisierer.Lage.Laedt)
        {
            balken = true;
            // Bytes are divided by 1048576 with integer division, so whole MiB are shown. For
            // example, 1084227584 of 2422210560 bytes shows as "1034 von 2310 MB".
            zahlen = (b.Geladen / 1048576) + " von " + (b.Gesamt / 1048576) + " MB";
            // Below 0.05 MB/s no speed is shown, because "0.0 MB/s" would be the result.
            if (b.MbProSekunde >= 0.05)
            {
                // The invariant culture always gives a decimal point, as in "11.4", whatever the
                // system language.
                string mb = b.MbProSekunde.ToString("0.0", CultureInfo.InvariantCulture);
                // The remaining time is rounded up to whole minutes: 112 s gives (112+59)/60 = 2
                // Min., and 30 s gives 1 Min. With no estimate (SekundenRest 0), only the speed is
                // shown.
                tempo = b.SekundenRest > 0 ? mb + " MB/s, noch " + Math.Max(1, (b.SekundenRest+59)/60) + " Min." : mb + " MB/s";
            }
            prozent = (int)(b.Anteil * 100) + " %";
        }
        lagefeld.Setze(Lagetitel(b), Lichtfarbe(b), balken, balken ? b.Anteil : 0.0, fuellung, prozent, zahlen, tempo);
    }

    // Das Wort auf dem großen Knopf. Solange das Spiel nicht fertig ist, sagt es, wie weit es ist.
    public static string SpielenWort(bool angemeldet, Aktualisierer.Bild b)
    {
        // Readiness is checked first, so a ready game shows SPIELEN even when no one is signed in.
        // Otherwise a signed-out user sees ANMELDEN, and a signed-in user with no snapshot yet
        // sees SPIELEN.
        bool bereit = b != null && b.Lage == Aktualisierer.Lage.Bereit;
        if (bereit) { return "SPIELEN"; }
        if (!angemeldet) { return "ANMELDEN"; }
        if (b == null) { return "SPIELEN"; }
        // Fehler, Anmeldung and Bereit fall through to SPIELEN.
        switch (b.Lage)
        {
            case Aktualisierer.Lage.Laedt: return b.Erstinstallation ? "INSTALLING" : "UPDATING";
            case Aktualisierer.Lage.Beginn:
            case Aktualisierer.Lage.Prueft: return "CHECKING";
            case Aktualisierer.Lage.Wartet:
            case Aktualisierer.Lage.LauncherNeu: return "BITTE WARTEN";
        }
        return "SPIELEN";
    }

    /// <summary>
    /// Runs on every timer tick. The display is refreshed each time, and the news are reloaded
    /// whenever the updater's news number or its missing-news flag changes.
    /// </summary>
    private void UpdateTakt()
    {
        Aktualisierer.Bild b = update.Schnappschuss();
        UpdateZeigen(b);
        if (b.NeuigkeitenNummer != neuigkeitenGezeigt || b.NeuigkeitenFehlen != neuigkeitenFehlenGezeigt)
        {
            neuigkeitenGezeigt = b.NeuigkeitenNummer;
            neuigkeitenFehlenGezeigt = b.NeuigkeitenFehlen;
            NeuigkeitenLaden();
        }
        // erst can only be true during Laedt. Tracking it lets a switch between first install and
        // update, within the same Lage, relabel the buttons without running the reactions to a new
        // state.
        bool erst = b.Lage == Aktualisierer.Lage.Laedt && b.Erstinstallation;
        if (b.Lage == letzteLage && erst == letzteErst) { return; }
        bool lageAnders = b.Lage != letzteLage;
        letzteLage = b.Lage; letzteErst = erst;
        if (!lageAnders) { KnoepfeSetzen(); return; }
        // Die Anmeldung ist abgelaufen: die gespeicherte Sitzung wird verworfen.
        if (b.Lage == Aktualisierer.Lage.Anmeldung && b.Art == UpdateArt.Abgelaufen && Dev.Sitzung != null)
        {
            // The saved session file is deleted as well, the side column is rebuilt, and the
            // signed-in view falls back to the sign-in view.
            Dev.Sitzung = null;
            SitzungSpeicher.Loesche(Dev.SitzungsDatei);
            SpalteSetzen();
            if (anzeige == Anzeige.Angemeldet) { ZeigeAnzeige(Anzeige.Anmelden); }
        }
        // The worlds page is left for the start page as soon as loading begins.
        if (b.Lage == Aktualisierer.Lage.Laedt && aktuelleSeite != null && aktuelleSeite.Schluessel == "welten")
        {
            ZeigeSeite(SeiteStart);
        }
        // Entering Bereit reloads the news once. After that, reloads are driven by the news number
        // check above.
        if (b.Lage == Aktualisierer.Lage.Bereit) { NeuigkeitenLaden(); }
        KnoepfeSetzen();
        if (aktuelleSeite != null && aktuelleSeite.Schluessel == "welten") { WeltenHinweisSetzen(); }
    }

    /// <summary>
    /// Hands the session token to the updater only when the account base and the game source share
    /// a host (compared without regard to case). A different host, a missing session or a malformed
    /// address gives null, so no token is sent.
    /// </summary>
    private string UpdateToken()
    {
        KontoSitzung s = Dev.Sitzung;
        if (s == null) { return null; }
        try
        {
            Uri konto = new Uri(Dev.KontoBasis);
            Uri spiel = new Uri(Orte.Quelle);
            return string.Equals(konto.Host, spiel.Host, StringComparison.OrdinalIgnoreCase) ? s.Token : null;
        }
        catch (UriFormatException) { return null; }
    }

    /// <summary>
    /// All settings are assigned before Start. Token and SpielLaeuft are given methods as
    /// delegates, so the updater gets the current session and game state each time it calls them.
    /// </summary>
    private void SpielerStarten(string[] schalter, long frei, int vollNach)
    {
        update = new Aktualisierer();
        update.Token = UpdateToken;
        update.SpielLaeuft = ClientLaeuft;
        update.Startschalter = schalter;
        update.PruefFrei = frei;
        update.PruefVollNach = vollNach;
        update.Start();
        // System.Windows.Forms.Timer raises Tick on the UI thread, so UpdateTakt can change
        // controls directly.
        Timer t = new Timer();
        t.Interval = 250;
        t.Tick += delegate { UpdateTakt(); };
        t.Start();
        // The first call shows the initial state without waiting for the first 250 ms tick.
        UpdateTakt();
    }

    /// <summary>
    /// Runs the display code with extreme sample snapshots, first signed out and then signed in,
    /// and adds one line to fehler for each text that does not fit its control. The previous view
    /// and session are saved first and restored at the end.
    /// </summary>
    private void UpdateLayoutFehler(Graphics g, List<string> fehler)
    {
        Anzeige vor = anzeige;
        KontoSitzung vorher = Dev.Sitzung;
        // The tallest band allowed is 40 scaled pixels plus BandZeilenMax lines of the sentence
        // font plus 2 scaled pixels.
        int bandMax = Theme.S(40) + Theme.Zeile(g, Hinweisband.SatzSchrift) * BandZeilenMax + Theme.S(2);
        Action<Aktualisierer.Bild, string> pruefe = delegate(Aktualisierer.Bild b, string ort)
        {
            UpdateZeigen(b);
            int breit = lagefeld.TitelBreite(g);
            // A title is reported only when 80 % of its width still exceeds the space, so it may
            // be up to 25 % wider than the space before this counts as an error.
            if (breit * 0.8f > lagefeld.TitelPlatz(g)) { fehler.Add("spalte-" + ort + ": \"" + lagefeld.Text + "\" zu schmal, braucht " + breit + ", hat " + lagefeld.TitelPlatz(g)); }
            if (lagefeld.Braucht(g) > lagefeld.Height) { fehler.Add("spalte-" + ort + ": \"" + lagefeld.Text + "\" zu hoch, braucht " + lagefeld.Braucht(g) + ", hat " + lagefeld.Height); }
            if (band.Visible)
            {
                int noetig = band.HoeheFuer(g, band.Width);
                if (noetig > bandMax) { fehler.Add("band-" + ort + ": \"" + band.Satz + "\" zu hoch, braucht " + noetig + ", darf " + bandMax); }
                if (band.Top < 0) { fehler.Add("band-" + ort + ": ragt aus der Seite"); }
                // The title and the retry text together must fit within the band width minus 56
                // scaled pixels.
                int ziel = band.Width - Theme.S(56);
                if (band.TitelBreite(g) + band.ZusatzBreite(g) > ziel) { fehler.Add("band-" + ort + ": \"" + band.Text + "\" und \"" + band.Zusatz + "\" zu schmal, brauchen " + (band.TitelBreite(g) + band.ZusatzBreite(g)) + ", haben " + ziel); }
            }
        };
        Action<string> alle = delegate(string ansicht)
        {
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Beginn }, ansicht + "beginn");
            // Six-digit file counts test the widest "von … Dateien" text.
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Prueft, DateienFertig = 150123, DateienGesamt = 150456 }, ansicht + "prueft");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Anmeldung, Art = UpdateArt.Anmeldung }, ansicht + "anmeldung");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Anmeldung, Art = UpdateArt.Abgelaufen }, ansicht + "abgelaufen");
            // These are the widest loading texts: 102400 of 204800 MB, 999.9 MB/s and
            // (86000+59)/60 = 1434 Min.
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Erstinstallation = true, Geladen = 100L << 30, Gesamt = 200L << 30, MbProSekunde = 999.9, SekundenRest = 86000 }, ansicht + "laedt-erst");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Geladen = 1024L << 20, Gesamt = 4096L << 20, MbProSekunde = 12.3, SekundenRest = 30 }, ansicht + "laedt");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Wartet }, ansicht + "wartet");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.LauncherNeu }, ansicht + "launcher");
            // Every failure kind is tried with five-digit MB values and a retry countdown, so
            // PlatteVoll takes its numbered sentence here.
            foreach (UpdateArt art in Enum.GetValues(typeof(UpdateArt))) { pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = art, NochmalIn = 120, NoetigMb = 99999, FreiMb = 99999 }, ansicht + "fehler-" + art); }
            // With no NoetigMb, PlatteVoll takes its generic sentence.
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.PlatteVoll, NochmalIn = 120 }, ansicht + "fehler-voll");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Ergebnis = "Das Spiel ist in Ordnung." }, ansicht + "repariert");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Ergebnis = "12345 Dateien wurden repariert." }, ansicht + "repariert-zahl");
            pruefe(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit }, ansicht + "bereit");
        };
        // The same set runs once in the signed-out sign-in view and once in the signed-in view,
        // because the column layout differs between them.
        Dev.Sitzung = null; ZeigeAnzeige(Anzeige.Anmelden); alle("anmelden-");
        Dev.Sitzung = new KontoSitzung { Name = "Beispielname", Konto = 1000000001L, Token = "x" }; ZeigeAnzeige(Anzeige.Angemeldet); alle("konto-");
        // Adds checks of the report panel: the title width, the summary height, and that every
        // visible panel control lies inside the panel.
        Action<Aktualisierer.Bild, string> pruefeBericht = delegate(Aktualisierer.Bild b, string ort)
        {
            pruefe(b, ort);
            if (uTitel.WunschBreite(g) > uTitel.Width) { fehler.Add("update-" + ort + ": \"" + uTitel.Text + "\" zu schmal, braucht " + uTitel.WunschBreite(g) + ", hat " + uTitel.Width); }
            int mehr = (int)Math.Ceiling(Theme.Mass(g, uSumme.Text ?? "", uSumme.Schrift, uSumme.Width, false).Height);
            if (mehr > uSumme.Height) { fehler.Add("update-" + ort + ": \"" + uSumme.Text + "\" zu hoch, braucht " + mehr + ", hat " + uSumme.Height); }
            foreach (Control c in new Control[] { uTitel, uSumme, uListe, bBerichtKopieren, bBerichtDatei, bBerichtZu }) { if (c.Visible && !pUpdate.ClientRectangle.Contains(c.Bounds)) { fehler.Add("update-" + ort + ": " + c.GetType().Name + " ragt aus der Fläche"); } }
        };
        Reparaturbericht voll = BeispielBericht(901, 1);
        // 99996 extra findings of 1 MiB each make a full report with large totals.
        voll.Befunde.AddRange(Enumerable.Range(0, 99996).Select(i => new Befund { Pfad = "a/" + i, Grund = "missing", Groesse = 1L << 20 }));
        pruefeBericht(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Bericht = BeispielBericht(902, 0) }, "bericht-gut");
        pruefeBericht(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Bericht = voll }, "bericht-laedt");
        pruefeBericht(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Wartet, Bericht = voll }, "bericht-wartet");
        pruefeBericht(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Bericht = BeispielBericht(903, 2) }, "bericht-fertig");
        foreach (UpdateArt art in Enum.GetValues(typeof(UpdateArt))) { pruefeBericht(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = art, NoetigMb = 99999, FreiMb = 99999, Bericht = BeispielBericht(904, 3) }, "bericht-fehler-" + art); }
        // Each button is measured with every text it can carry. The copy button switches between
        // two texts, and its current text is put back after each measurement.
        foreach (Knopf knopf in new Knopf[] { bReparieren, bBerichtKopieren, bBerichtDatei, bBerichtZu })
        {
            foreach (string wort in knopf == bBerichtKopieren ? new[] { "Copy list", "Copied" } : new[] { knopf.Text })
            {
                string alt = knopf.Text; knopf.Text = wort;
                if (knopf.WunschBreite(g) > knopf.Width) { fehler.Add("bericht: Knopf \"" + wort + "\" zu schmal, braucht " + knopf.WunschBreite(g) + ", hat " + knopf.Width); }
                knopf.Text = alt;
            }
        }
        // Resets berichtZu, so no report stays marked as closed after the check.
        berichtZu = 0;
        // SpielenSchrift must run before each measurement, because the font size depends on the
        // word.
        foreach (string wort in SpielenWorte) { bSpielen.Text = wort; SpielenSchrift(); if (bSpielen.WunschBreite(g) > bSpielen.Width) { fehler.Add("spielen: \"" + wort + "\" zu schmal, braucht " + bSpielen.WunschBreite(g) + ", hat " + bSpielen.Width); } }
        bSpielen.Text = "SPIELEN"; SpielenSchrift();
        // Leaves the display in the plain ready state before the player layout is checked and the
        // saved state is restored.
        UpdateZeigen(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit });
        SpielerLayoutFehler(g, fehler);
        Dev.Sitzung = vorher; ZeigeAnzeige(vor); SpalteSetzen();
    }

    /// <summary>
    /// SPIELEN uses 26 pt and every other word 20 pt. The triangle appears only on SPIELEN, and
    /// only when SpielerFassung is set.
    /// </summary>
    private void SpielenSchrift() { bSpielen.Schriftgroesse = bSpielen.Text == "SPIELEN" ? 26f : 20f; bSpielen.Dreieck = SpielerFassung && bSpielen.Text == "SPIELEN"; }

    // Alle Texte des Update-Laufs, die am Bildschirm stehen.
    public static string[] UpdateTexte()
    {
        // Literal texts cover the fixed strings and sample numbers from the code above. The design
        // texts and one Grundtext for each failure kind are added to them.
        List<string> satz = new List<string>
        {
            "Suche nach Updates", "Spiel wird geprüft", "Anmeldung nötig", "Spiel wird geladen",
            "Update wird geladen", "Update wartet", "Launcher wird aktualisiert", "Update angehalten",
            "Spiel geprüft",
            "Die Anmeldung ist abgelaufen. Bitte neu anmelden.", "Bitte anmelden, dann lädt das Spiel.",
            "Ein Update ist bereit. Es wird installiert, sobald das Spiel beendet ist.",
            "Der Launcher startet gleich neu.",
            "12 von 34 Dateien", "12 von 34 MB", "1.5 MB/s, noch 3 Min.", "1.5 MB/s",
            "Neuer Versuch in 5 Sekunden.", "Das Spiel ist in Ordnung.", "12 Dateien wurden repariert.",
            "Die Festplatte ist voll. Bitte mache Platz frei.",
            "Repair game", "Copy list", "Copied", "Open file", "Close",
            "All files are OK", "Repairing files", "Repair finished", "Repair incomplete",
            "12 files checked. Nothing to repair.", "12 files checked, 3 repaired, 4 failed.",
            "12 files are missing or damaged (3.4 MB).", "They are being downloaded again.", "Close the game, then they are downloaded again.",
            "Die Welt von BrataDex.", "Das Spiel wird noch geladen.", "BITTE WARTEN", "Das Spiel ist noch nicht vollständig geladen.", "Noch keine Neuigkeiten.", "Spiel gestartet: BrataDex.", "Starte BrataDex ...", "Neuigkeiten", "All news", "Ready to play",
            "Zurück", NeuigkeitenLeerText, NeuigkeitenFehlenText
        };
        satz.AddRange(DesignTexte());
        // NoetigMb 12 makes PlatteVoll produce its numbered sentence. Its generic sentence is
        // already in the literal list.
        foreach (UpdateArt a in Enum.GetValues(typeof(UpdateArt))) { satz.Add(Grundtext(new Aktualisierer.Bild { Art = a, NoetigMb = 12, FreiMb = 34 })); }
        // Several failure kinds share the generic server message, so duplicates are removed.
        return satz.Distinct().ToArray();
    }

    // Fotos von allem, was der Spieler sieht.
    private void SpielerBilder(string datei)
    {
        // Sets up sample account data for the dev world and selects that world before any
        // screenshot is taken.
        bildLage = new KontoLage { Da = true, Registrierung = true, Einladung = true, Email = true, Spieler = 37 }; Aktiv = Dev; WeltGewaehlt(); kontoLageFelder = bildLage; kontoLageWelt = Dev;
        Aktualisierer.Bild beginn = new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Anmeldung, Art = UpdateArt.Anmeldung };
        Aktualisierer.Bild bereit = new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Version = "2026-11-15.3" };
        // Mirrors what the real play button does for a snapshot: a signed-out user can always
        // click to sign in, while a signed-in user can click only when the game is ready.
        Action<Aktualisierer.Bild> setze = delegate(Aktualisierer.Bild b)
        {
            UpdateZeigen(b);
            bool angemeldet = Dev.Sitzung != null;
            bSpielen.Text = SpielenWort(angemeldet, b); SpielenSchrift();
            bSpielen.Enabled = !angemeldet || b.Lage == Aktualisierer.Lage.Bereit;
        };
        ZeigeSeite(SeiteStart); ZustandHolen(); RegistrierungZeigen();
        setze(beginn);
        Foto(datei, "01_anmeldung");
        // The sign-in form is filled with sample values, and focus is forced on the password field
        // for this one shot.
        eFeld1.Wert = "Testspieler"; eFeld2.Wert = "geheim123"; eFeld2.FokusErzwungen = true; hBleiben.An = true;
        Foto(datei, "02_anmeldung_ausgefuellt");
        eFeld2.FokusErzwungen = false; hBleiben.An = false;
        KontoSage(Sprache.T("Name oder Passwort ist falsch."), Theme.Rot);
        Foto(datei, "03_anmeldung_abgelehnt");
        KontoSage("", Theme.Matt);
        // An account state with Da = false gives the shot of a server that does not answer. The
        // sample state is restored right after.
        KontoLage aus = new KontoLage { Da = false }; bildLage = aus; kontoLageFelder = aus; ZustandHolen();
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.KeineVerbindung, NochmalIn = 20 });
        Foto(datei, "04_anmeldung_server_antwortet_nicht");
        bildLage = new KontoLage { Da = true, Registrierung = true, Einladung = true, Email = true, Spieler = 37 }; kontoLageFelder = bildLage; ZustandHolen(); setze(beginn);
        ZeigeAnzeige(Anzeige.Registrieren); Foto(datei, "05_neues_konto");
        ZeigeAnzeige(Anzeige.Anmelden);
        // From here on a sample session is signed in, so loading and checking show their progress
        // words instead of ANMELDEN.
        Dev.Sitzung = new KontoSitzung { Name = "Beispielname", Konto = 1000000001L, Token = "x", Email = "b***@post.example", EmailBestaetigt = true, EmailBekannt = true }; SpalteSetzen();
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Erstinstallation = true, Geladen = 1084227584L, Gesamt = 2422210560L, MbProSekunde = 11.4, SekundenRest = 112 });
        Foto(datei, "06_laedt_erstmals");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Geladen = 12582912L, Gesamt = 50331648L, MbProSekunde = 9.8, SekundenRest = 4 });
        Foto(datei, "07_laedt_update");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Prueft, DateienFertig = 61204, DateienGesamt = 150123 });
        Foto(datei, "08_prueft");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Beginn });
        Foto(datei, "09_sucht_updates");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Wartet });
        Foto(datei, "10_wartet_auf_spielende");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.KeineVerbindung, NochmalIn = 20 });
        Foto(datei, "11_keine_verbindung");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.Signatur, NochmalIn = 40 });
        Foto(datei, "12_signatur_falsch");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.PlatteVoll, NoetigMb = 3920, FreiMb = 812, NochmalIn = 60 });
        Foto(datei, "13_platte_voll");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.LauncherNeu });
        Foto(datei, "14_launcher_neu");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Ergebnis = "Das Spiel ist in Ordnung." });
        Foto(datei, "15_geprueft");
        setze(bereit); NeuigkeitenLaden(); Foto(datei, "16_bereit");
        bSpielen.ZeigeHover(true); Foto(datei, "17_bereit_maus_auf_spielen"); bSpielen.ZeigeHover(false);
        bSpielen.ZeigeFokus(true); Foto(datei, "18_bereit_tastatur_auf_spielen"); bSpielen.ZeigeFokus(false);
        // The two news shots are taken only when news are present. The second Klappe(0) closes the
        // entry the first one opened.
        if (neuigkeiten.Anzahl > 0)
        {
            neuigkeiten.ZeigeWarm(0); Foto(datei, "19_neuigkeit_maus");
            neuigkeiten.ZeigeWarm(-1); neuigkeiten.Klappe(0); Foto(datei, "20_neuigkeit_offen"); neuigkeiten.Klappe(0);
        }
        // The sample list and then an empty list are shown. bildNeuigkeiten is then set back to
        // null before the last reload.
        bildNeuigkeiten = BeispielNeuigkeiten(); NeuigkeitenLaden(); Foto(datei, "21_neuigkeiten_vier_arten_beispiel");
        bildNeuigkeiten = new List<Neuigkeit>(); NeuigkeitenLaden(); Foto(datei, "22_neuigkeiten_leer");
        bildNeuigkeiten = null; NeuigkeitenLaden();
        KontoMenueZeigen(true); kontoMenue.Gewaehlt = 1; Foto(datei, "23_konto_menue"); KontoMenueZeigen(false);
        KontoSage(AbsturzGesendet, Theme.Gold); Foto(datei, "24_absturzbericht_gesendet"); KontoSage("", Theme.Matt);
        KopfBild(datei, "25_kopf_einstellungen_tipp", "26_kopf_mit_discord");
        ZeigeSeite(SeiteOptionen); Foto(datei, "27_einstellungen");
        sprachraster.Marke = 5; sprachraster.ZeigeFokus(true); Foto(datei, "28_einstellungen_tastatur");
        sprachraster.ZeigeFokus(false); sprachraster.Marke = -1;
        // The session is removed for one settings shot and then put back, with the side column and
        // settings rebuilt both times.
        KontoSitzung einst = Dev.Sitzung; Dev.Sitzung = null; SpalteSetzen(); OptionenSetzen();
        Foto(datei, "29_einstellungen_abgemeldet");
        Dev.Sitzung = einst; SpalteSetzen(); OptionenSetzen();
        ZeigeSeite(SeiteNeuigkeiten); Foto(datei, "30_alle_neuigkeiten");
        ZeigeSeite(SeiteStart);
        // Four report shots follow: a report with no findings, a repair during loading, a finished
        // repair and a failed repair.
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Bericht = BeispielBericht(911, 0) });
        Foto(datei, "31_bericht_alles_gut");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Laedt, Geladen = 2L << 20, Gesamt = 8L << 20, MbProSekunde = 3.1, SekundenRest = 2, Bericht = BeispielBericht(912, 1) });
        Foto(datei, "32_bericht_wird_repariert");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Bereit, Bericht = BeispielBericht(913, 2) });
        Foto(datei, "33_bericht_repariert");
        setze(new Aktualisierer.Bild { Lage = Aktualisierer.Lage.Fehler, Art = UpdateArt.KeineVerbindung, NochmalIn = 20, Bericht = BeispielBericht(914, 3) });
        Foto(datei, "34_bericht_fehlgeschlagen");
        // Marks report 914 as closed before the ready state is set, so the shots that follow show
        // the news area instead of the report panel.
        berichtZu = 914;
        setze(bereit);
        DokumenteBild(datei);
        WeltenZeigen(""); ZeileSetzen(zeileDev, Dev, zustand); bBetreten.Enabled = true; bBetreten.Text = "BETRETEN"; weltenHinweis.Text = "";
        Foto(datei, "35_weltenliste");
        ZeigeSeite(SeiteStart); setze(bereit);
        EmailBilder(datei);
        setze(bereit);
        WartelisteBilder(datei);
        // The account data that the email and waiting-list shots may change is reset to the sample
        // values, and the display ends in the ready state.
        kontoLageFelder = bildLage; kontoLageWelt = Dev;
        setze(bereit);
    }
    }
}

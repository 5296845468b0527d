/*
 * Switches the launcher between its pages, runs work in the background with a busy counter, and
 * keeps the world list, footer, progress bars and buttons in step with a periodically gathered
 * Zustand. SeiteSetzen decides which chrome belongs to a page and may start NeuigkeitenLaden and
 * ZustandHolen. Arbeit and ZustandHolen do their work on the thread pool, or inline when
 * Bildschirmlos is set, and marshal results back with BeginInvoke. ZustandAnzeigen then feeds each
 * world through LageVon into the rows, LeisteSetzen and KnoepfeSetzen. The builders create the
 * start, news and world pages, and WeltPerTaste moves the selection among the world rows still
 * attached to the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BrataDex
{
	internal partial class Launcher : Form
	{
		/// <summary>
		/// Shows page nr and hides every other page. Link j highlights page j + 1, so page 0 never
		/// highlights a link. Tool pages are every page except start, worlds, news and options;
		/// they show the back link, header and world label, and the footer gives way to the side
		/// bar.
		/// </summary>
		private void SeiteSetzen(int nr)
		{
			for (int i = 0; i < this.seiten.Count; i++)
			{
				this.seiten[i].Visible = (i == nr);
			}

			for (int j = 0; j < this.verweise.Count; j++)
			{
				this.verweise[j].Gewaehlt = (j + 1 == nr);
				this.verweise[j].Invalidate();
			}

			// nr must be a valid index into seiten: the loops above accept any value, but this
			// indexer does not.
			this.aktuelleSeite = this.seiten[nr];
			bool istStart = nr == SeiteStart;
			bool istWelten = nr == SeiteWelten;
			bool istWerkzeug = !istStart && !istWelten && nr != SeiteNeuigkeiten && nr != SeiteOptionen;
			if (!istWerkzeug)
			{
				// Only non-tool pages are remembered here, so returning from a tool page can lead
				// back to the last game page.
				this.letzteSpielseite = this.aktuelleSeite;
			}

			this.zurueck.Visible = istWerkzeug;
			this.kopfTitel.Visible = istWerkzeug;
			this.weltEtikett.Visible = istWerkzeug;
			this.wWerkzeugWelt.Visible = istWerkzeug;
			foreach (Verweis verweis in this.verweise)
			{
				verweis.Visible = istWerkzeug;
			}

			this.pFuss.Visible = !istWerkzeug;
			this.pLeiste.Visible = istWerkzeug;
			this.kopfTitel.Text = this.aktuelleSeite.Titel;
			this.weltenSichtbar = istWelten;
			this.startSichtbar = istStart;
			this.SeiteGewechselt(nr);
			base.Invalidate(true);
			if (istStart || nr == SeiteNeuigkeiten)
			{
				this.NeuigkeitenLaden();
			}

			if (nr == SeiteNeuigkeiten && this.neuigkeitenAlle != null && !Launcher.Bildschirmlos && !Launcher.Unsichtbar)
			{
				this.neuigkeitenAlle.Focus();
			}

			// The start page refreshes only when the footer exists and the window handle is
			// created; the worlds page refreshes on every visit.
			if (istWelten || (istStart && this.fussText != null && base.IsHandleCreated))
			{
				this.ZustandHolen();
			}
		}

		public int SeitenAnzahl
		{
			get
			{
				return this.seiten.Count;
			}
		}

		public string SeitenName(int i)
		{
			return this.seiten[i].Schluessel;
		}

		/// <summary>
		/// Runs tun while beschaeftigt is raised, which shows the world bar and disables buttons
		/// through KnoepfeSetzen. Overlapping calls stack: two running calls give beschaeftigt 2,
		/// and the bar stays up until both have finished. An exception is shown as "Fehler: …", and
		/// danach still runs afterwards.
		/// </summary>
		public void Arbeit(string text, Action tun, Action danach = null)
		{
			// Headless path: everything runs inline on the calling thread. The state is refreshed
			// before the buttons here, the reverse of the windowed path.
			if (Launcher.Bildschirmlos)
			{
				Interlocked.Increment(ref this.beschaeftigt);
				this.Sage(text);
				this.BalkenSetzen(0.08);
				this.ArbeitZeigen();
				try
				{
					tun();
				}
				catch (Exception ex)
				{
					this.Sage("Fehler: " + ex.Message);
				}

				Interlocked.Decrement(ref this.beschaeftigt);
				this.ArbeitZeigen();
				if (danach != null)
				{
					danach();
				}

				this.ZustandHolen();
				this.KnoepfeSetzen();
				return;
			}

			Interlocked.Increment(ref this.beschaeftigt);
			this.Sage(text);
			this.BalkenSetzen(0.08);
			this.ArbeitZeigen();
			this.KnoepfeSetzen();
			// tun runs on a pool thread. Its error is only captured there, because Sage and the
			// controls are updated in the completion on the UI thread.
			ThreadPool.QueueUserWorkItem(delegate (object _)
			{
				string error = null;
				try
				{
					tun();
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}

				try
				{
					Action fertig = delegate ()
					{
						Interlocked.Decrement(ref this.beschaeftigt);
						this.ArbeitZeigen();
						if (error != null)
						{
							this.Sage("Fehler: " + error);
						}

						if (danach != null)
						{
							danach();
						}

						this.KnoepfeSetzen();
						this.ZustandHolen();
					};

					// If the form can no longer accept BeginInvoke, the exception is swallowed and
					// the completion never runs.
					this.BeginInvoke(fertig);
				}
				catch (InvalidOperationException)
				{
				}
			});
		}

		/// <summary>
		/// Only the bar on the worlds page follows the busy counter; the footer bar stays visible
		/// regardless.
		/// </summary>
		private void ArbeitZeigen()
		{
			if (this.weltenBalken != null)
			{
				this.weltenBalken.Visible = (this.beschaeftigt != 0);
			}
		}

		/// <summary>
		/// Writes the same line to the footer and the worlds page and restarts sageUhr.
		/// LeisteSetzen leaves this message in place for 8 seconds before replacing it with the
		/// address line.
		/// </summary>
		private void ZeileSetzen(string text)
		{
			this.fussText.Text = text;
			if (this.weltenText != null)
			{
				this.weltenText.Text = text;
			}

			this.sageUhr.Restart();
		}

		private void BalkenSetzen(double wert)
		{
			this.fussBalken.Wert = wert;
			if (this.weltenBalken != null)
			{
				this.weltenBalken.Wert = wert;
			}
		}

		/// <summary>
		/// Callable from any thread. Before the handle exists the text is written directly, because
		/// marshalling is not yet possible. Without a footer the text is dropped. From a worker
		/// thread it is posted to the UI thread, and it is lost if the form is already disposed.
		/// </summary>
		public void Sage(string text)
		{
			if (this.fussText == null || !base.IsHandleCreated)
			{
				if (this.fussText != null)
				{
					this.ZeileSetzen(text);
				}

				return;
			}

			if (base.InvokeRequired)
			{
				try
				{
					Action zeigen = delegate ()
					{
						this.ZeileSetzen(text);
					};

					this.BeginInvoke(zeigen);
				}
				catch (ObjectDisposedException)
				{
				}

				return;
			}

			this.ZeileSetzen(text);
		}

		/// <summary>
		/// Sets bar and text together. Unlike Sage, it writes directly whenever the handle is
		/// missing and does not check fussText.
		/// </summary>
		private void Fortschritt(double wert, string text)
		{
			if (base.IsHandleCreated && base.InvokeRequired)
			{
				try
				{
					Action zeigen = delegate ()
					{
						this.BalkenSetzen(wert);
						this.ZeileSetzen(text);
					};

					this.BeginInvoke(zeigen);
				}
				catch (ObjectDisposedException)
				{
				}

				return;
			}

			this.BalkenSetzen(wert);
			this.ZeileSetzen(text);
		}

		/// <summary>
		/// Headless or invisible runs answer yes without asking. Otherwise only the first button
		/// (answer 0) counts as confirmation.
		/// </summary>
		private bool Bestaetige(string titel, string text, params string[] knoepfe)
		{
			return Launcher.Bildschirmlos || Launcher.Unsichtbar || this.Waehle(titel, text, knoepfe) == 0;
		}

		private int Waehle(string titel, string text, params string[] knoepfe)
		{
			int antwort;
			// The answer is read before the dialog is disposed at the end of the using block.
			using (Frage frage = new Frage(titel, text, knoepfe))
			{
				frage.ShowDialog(this);
				antwort = frage.Antwort;
			}

			return antwort;
		}

		/// <summary>
		/// Selecting the world that is already active does nothing. The login world is compared
		/// before and after the switch. When Live is remote and the login world changes, the three
		/// input fields and the invitation are cleared so values typed for one world do not carry
		/// over.
		/// </summary>
		private void WaehleWelt(Bereich b)
		{
			if (this.Aktiv == b)
			{
				return;
			}

			Bereich vorherAnmeldung = this.AnmeldeWelt();
			this.Aktiv = b;
			if (this.Live.Entfernt && this.AnmeldeWelt() != vorherAnmeldung)
			{
				this.eFeld1.Wert = "";
				this.eFeld2.Wert = "";
				this.eFeld3.Wert = "";
				this.eEinladung.Wert = "";
			}

			this.IniSetze("welt", b.Schluessel);
			this.WeltGewaehlt();
			// Picks one of three messages: the world's title when it is set up, a missing-address
			// hint for remote worlds, and a setup hint otherwise.
			this.Sage(b.Eingerichtet ? (b.Titel + " gewählt.") : (b.Entfernt ? "Dev hat keine Adresse: Werkzeuge, Einstellungen." : "Live ist noch nicht eingerichtet: Werkzeuge, Server, \"Test nach Live übernehmen\"."));
			this.ZustandHolen();
		}

		/// <summary>
		/// Updates row highlights and the tool world label. It then redraws from a copy of the
		/// current state that holds only the server, chat, client, account and status entries.
		/// Other fields keep whatever Zustand.Leer() gives them until the next refresh.
		/// this.zustand itself is not replaced.
		/// </summary>
		private void WeltGewaehlt()
		{
			this.Aktiv.LadePorts();
			this.zeileTest.Gewaehlt = (this.Aktiv == this.Test);
			this.zeileLive.Gewaehlt = (this.Aktiv == this.Live);
			this.zeileDev.Gewaehlt = (this.Aktiv == this.Dev);
			this.zeileTest.Invalidate();
			this.zeileLive.Invalidate();
			this.zeileDev.Invalidate();
			this.wWerkzeugWelt.Setze((this.Aktiv == this.Test) ? this.Test.Titel : ((this.Aktiv == this.Live) ? this.Live.Titel : this.Dev.Titel));
			this.SpalteSetzen();
			Launcher.Zustand zustand = Launcher.Zustand.Leer();
			zustand.ServerT = this.zustand.ServerT;
			zustand.ChatT = this.zustand.ChatT;
			zustand.ServerL = this.zustand.ServerL;
			zustand.ChatL = this.zustand.ChatL;
			zustand.ClientLaeuft = this.zustand.ClientLaeuft;
			foreach (KeyValuePair<Bereich, KontoLage> kontoEintrag in this.zustand.KontoLagen)
			{
				zustand.KontoLagen[kontoEintrag.Key] = kontoEintrag.Value;
			}

			foreach (KeyValuePair<Bereich, string> statusEintrag in this.zustand.StatusVon)
			{
				zustand.StatusVon[statusEintrag.Key] = statusEintrag.Value;
			}

			this.ZustandAnzeigen(zustand);
		}

		/// <summary>
		/// A non-null bildLage overrides every query. Otherwise each world's account state is
		/// cached and re-queried after 30 s in the player build or 5 s otherwise. In a non-player
		/// build, a query at t = 0 is reused at t = 4 s and repeated at t = 6 s.
		/// </summary>
		private KontoLage KontoLageVon(Bereich w)
		{
			if (this.bildLage != null)
			{
				return this.bildLage;
			}

			if (!this.kontoUhren.TryGetValue(w, out var uhr))
			{
				uhr = new Stopwatch();
				this.kontoUhren[w] = uhr;
			}

			KontoLage kontoLage;
			// A newly created stopwatch has not started, but a world without an entry in
			// kontoLetzte is queried anyway, and Restart then starts the timer.
			if (!this.kontoLetzte.TryGetValue(w, out kontoLage) || uhr.ElapsedMilliseconds > (Launcher.SpielerFassung ? 30000 : 5000))
			{
				kontoLage = KontoDienst.Lage(w.KontoBasis);
				this.kontoLetzte[w] = kontoLage;
				uhr.Restart();
			}

			return kontoLage;
		}

		/// <summary>
		/// Runs on the pool thread from ZustandHolen. The account service is asked only about
		/// worlds that need a login and are set up, and among those only the active world, every
		/// world while the worlds page is shown, or the login world while the start page is shown.
		/// KontoErreichbar comes only from the active world.
		/// </summary>
		public Launcher.Zustand ZustandErmitteln()
		{
			Launcher.Zustand zustand = new Launcher.Zustand();
			Bereich aktiv = this.Aktiv;
			bool weltenOffen = this.weltenSichtbar;
			Bereich anmeldeWelt = this.startSichtbar ? this.AnmeldeWelt() : null;
			foreach (Bereich welt in new Bereich[] { this.Test, this.Live, this.Dev })
			{
				if (welt == aktiv || weltenOffen || welt == anmeldeWelt)
				{
					if (welt.LoginPflicht && welt.Eingerichtet)
					{
						KontoLage kontoLage = this.KontoLageVon(welt);
						zustand.KontoLagen[welt] = kontoLage;
						if (welt == aktiv)
						{
							zustand.KontoErreichbar = kontoLage.Da;
						}
					}
				}
			}

			zustand.ClientLaeuft = this.ClientLaeuft();
			return zustand;
		}

		/// <summary>
		/// Builds the text and lamp for one world. The checks run in this order, and the first
		/// match returns: not set up, account state not yet known, account service down, local port
		/// held by a foreign process. A local server without a process is "Bereit". When no branch
		/// above has set a status, the world counts as online.
		/// </summary>
		public Launcher.WeltLage LageVon(Bereich b, Launcher.Zustand z)
		{
			Launcher.WeltLage weltLage = new Launcher.WeltLage
			{
				Spieler = "–"
			};
			bool loginPflicht = b.LoginPflicht;
			string beschreibung;
			if (!Launcher.SpielerFassung)
			{
				if (b == this.Live && b.Entfernt)
				{
					beschreibung = "Die Welt von BrataDex.";
				}
				else if (b == this.Live)
				{
					beschreibung = "Der eingefrorene Stand, auf diesem PC.";
				}
				else if (b.Entfernt)
				{
					beschreibung = "Der Entwicklungsserver.";
				}
				else
				{
					beschreibung = "Der aktuelle Testserver, auf diesem PC.";
				}
			}
			else
			{
				beschreibung = "Die Welt von BrataDex.";
			}

			weltLage.Beschreibung = beschreibung;
			if (loginPflicht)
			{
				weltLage.Beschreibung += " Nur mit Konto.";
			}
			else if (b == this.Test)
			{
				weltLage.Beschreibung += " Ohne Anmeldung.";
			}

			if (!b.Eingerichtet)
			{
				weltLage.Status = "Nicht erreichbar";
				weltLage.Farbe = Theme.Matt;
				weltLage.Hinweis = (b.Entfernt ? (b.Titel + " hat keine Adresse: Werkzeuge, Einstellungen.") : (b.Titel + " ist noch nicht eingerichtet: Werkzeuge, Server, \"Test nach Live übernehmen\"."));
				return weltLage;
			}

			string spielerZahl = "";
			string status;
			if (z.StatusVon.TryGetValue(b, out status))
			{
				// Reads the second number of the server status line: "players 12 known, 3 in the
				// world" gives "3 Spieler".
				Match match = Regex.Match(status ?? "", "players\\s+(\\d+) known, (\\d+) in the world");
				if (match.Success)
				{
					spielerZahl = match.Groups[2].Value;
				}
			}

			if (spielerZahl.Length > 0)
			{
				weltLage.Spieler = spielerZahl + " Spieler";
			}

			if (loginPflicht)
			{
				KontoLage kontoLage;
				if (!z.KontoLagen.TryGetValue(b, out kontoLage))
				{
					weltLage.Status = "Wird geprüft";
					weltLage.Lampe = Lampe.Warten;
					weltLage.Farbe = Theme.LabelHell;
					return weltLage;
				}

				// The account service's player count is used only when the status line gave none
				// and the count is not negative.
				if (spielerZahl.Length == 0 && kontoLage.Da && kontoLage.Spieler >= 0)
				{
					weltLage.Spieler = kontoLage.Spieler + " Spieler";
				}

				if (!kontoLage.Da)
				{
					weltLage.Status = "Nicht erreichbar";
					weltLage.Lampe = Lampe.Fehler;
					weltLage.Farbe = Theme.Rot;
					weltLage.Hinweis = b.Titel + " antwortet nicht.";
					return weltLage;
				}
			}

			ProzessInfo prozessInfo;
			// Remote worlds skip the process checks, so a reachable remote world ends up online.
			if (!b.Entfernt)
			{
				prozessInfo = this.ServerVon(z, b);
				if (prozessInfo.Pid > 0 && !prozessInfo.Unser)
				{
					weltLage.Status = "Port belegt";
					weltLage.Lampe = Lampe.Fehler;
					weltLage.Farbe = Theme.Rot;
					weltLage.Hinweis = "Ein anderes Programm hält den Platz dieser Welt: Werkzeuge, Server.";
					return weltLage;
				}

				if (prozessInfo.Pid <= 0)
				{
					weltLage.Status = "Bereit";
					weltLage.Lampe = Lampe.Warten;
					weltLage.Farbe = Theme.LabelHell;
					weltLage.Hinweis = (this.hAutostart.An ? "" : "Mitstarten ist aus. Den Server startest du in den Werkzeugen.");
				}
			}

			if (weltLage.Status.Length == 0)
			{
				weltLage.Status = "Online";
				weltLage.Lampe = Lampe.An;
				weltLage.Farbe = Theme.Gruen;
			}

			// A world can be entered when it needs no login or already has a session. Otherwise
			// the big button offers login instead.
			bool darfBetreten = !loginPflicht || b.Sitzung != null;
			weltLage.BrauchtKonto = !darfBetreten;
			weltLage.Betretbar = darfBetreten;
			if (weltLage.BrauchtKonto)
			{
				weltLage.Hinweis = b.Titel + " verlangt ein Konto. Der große Knopf führt zur Anmeldung.";
			}

			// While the game is not ready, this overrides every result above: the world can be
			// neither entered nor logged into.
			if (!this.SpielBereit)
			{
				weltLage.Betretbar = false;
				weltLage.BrauchtKonto = false;
				weltLage.LaedtNoch = true;
				weltLage.Hinweis = "Das Spiel wird noch geladen.";
			}

			return weltLage;
		}

		private void ZeileSetzen(WeltZeile zeile, Bereich b, Launcher.Zustand z)
		{
			Launcher.WeltLage weltLage = this.LageVon(b, z);
			zeile.Zustand = weltLage.Lampe;
			zeile.Unter = weltLage.Beschreibung;
			zeile.Status = weltLage.Status;
			zeile.StatusFarbe = weltLage.Farbe;
			zeile.Spieler = weltLage.Spieler;
			zeile.Invalidate();
		}

		/// <summary>
		/// Worlds other than Test and Live get default(ProzessInfo), which LageVon and LeisteSetzen
		/// read as no process.
		/// </summary>
		private ProzessInfo ServerVon(Launcher.Zustand z, Bereich b)
		{
			if (b == this.Test)
			{
				return z.ServerT;
			}

			if (b == this.Live)
			{
				return z.ServerL;
			}

			return default(ProzessInfo);
		}

		private ProzessInfo ChatVon(Launcher.Zustand z, Bereich b)
		{
			if (b == this.Test)
			{
				return z.ChatT;
			}

			if (b == this.Live)
			{
				return z.ChatL;
			}

			return default(ProzessInfo);
		}

		/// <summary>
		/// Headless runs gather and show the state inline. Otherwise the holt flag allows only one
		/// gathering at a time, and a call made while one is running is dropped rather than queued.
		/// The flag is cleared in finally, so an exception cannot leave it set.
		/// </summary>
		private void ZustandHolen()
		{
			if (Launcher.Bildschirmlos)
			{
				this.zustand = this.ZustandErmitteln();
				this.ZustandAnzeigen(this.zustand);
				return;
			}

			if (Interlocked.Exchange(ref this.holt, 1) == 1)
			{
				return;
			}

			ThreadPool.QueueUserWorkItem(delegate (object _)
			{
				Launcher.Zustand zustand;
				try
				{
					zustand = this.ZustandErmitteln();
				}
				finally
				{
					Interlocked.Exchange(ref this.holt, 0);
				}

				try
				{
					Action anzeigen = delegate ()
					{
						// this.zustand is replaced on the UI thread before drawing, because
						// KnoepfeSetzen reads this.zustand rather than its argument.
						this.zustand = zustand;
						this.ZustandAnzeigen(zustand);
					};

					this.BeginInvoke(anzeigen);
				}
				catch (InvalidOperationException)
				{
				}
			});
		}

		/// <summary>
		/// Looks for dro_client processes whose executable is the client under Dev in the player
		/// build, or under Test otherwise. A process whose module cannot be read (Win32Exception)
		/// counts as running. A process that has already exited (InvalidOperationException) is
		/// skipped. Every Process object is disposed.
		/// </summary>
		private bool ClientLaeuft()
		{
			if (Launcher.ClientAusblenden)
			{
				return false;
			}

			string pfad = Path.Combine((Launcher.SpielerFassung ? this.Dev : this.Test).ClientHeim, "dro_client.exe");
			foreach (Process process in Process.GetProcessesByName("dro_client"))
			{
				using (process)
				{
					try
					{
						if (string.Equals(process.MainModule.FileName, pfad, StringComparison.OrdinalIgnoreCase))
						{
							return true;
						}
					}
					catch (Win32Exception)
					{
						return true;
					}
					catch (InvalidOperationException)
					{
					}
				}
			}

			return false;
		}

		/// <summary>
		/// "creatures 5 alive of 20" gives "5 von 20 Kreaturen leben". Text that does not match
		/// gives an empty string.
		/// </summary>
		private static string Kreaturenzeile(string status)
		{
			Match match = Regex.Match(status ?? "", "creatures\\s+(\\d+) alive of (\\d+)");
			if (!match.Success)
			{
				return "";
			}

			return match.Groups[1].Value + " von " + match.Groups[2].Value + " Kreaturen leben";
		}

		/// <summary>
		/// Updates all three rows, the worlds header, registration and server line, then the bar
		/// and texts for the active world, and finally the buttons.
		/// </summary>
		private void ZustandAnzeigen(Launcher.Zustand z)
		{
			ProzessInfo server = this.ServerVon(z, this.Aktiv);
			ProzessInfo chat = this.ChatVon(z, this.Aktiv);
			this.ZeileSetzen(this.zeileTest, this.Test, z);
			this.ZeileSetzen(this.zeileLive, this.Live, z);
			this.ZeileSetzen(this.zeileDev, this.Dev, z);
			this.WeltenKopfSetzen(z);
			this.RegistrierungSetzen(z);
			this.ServerzeileSetzen(z);
			this.LeisteSetzen(z, server, chat);
			this.KnoepfeSetzen();
		}

		/// <summary>
		/// Counts up to four services: our own server, Figuren, Karten and our own chat. With our
		/// server, Figuren and our chat running, dienste is 3, so the bar shows 0.75 and the text
		/// reads "3 von 4 Diensten". While work is running, the bar takes the larger of its current
		/// value and the new one, so it never moves backwards.
		/// </summary>
		private void LeisteSetzen(Launcher.Zustand z, ProzessInfo server, ProzessInfo chat)
		{
			int ohneChat = ((server.Pid > 0 && server.Unser) ? 1 : 0) + (z.Figuren ? 1 : 0) + (z.Karten ? 1 : 0);
			int dienste = ohneChat + ((chat.Pid > 0 && chat.Unser) ? 1 : 0);
			// Remote worlds show only whether the account service is reachable: the bar is full or
			// empty.
			if (this.Aktiv.Entfernt)
			{
				this.BalkenSetzen((this.beschaeftigt == 0) ? (z.KontoErreichbar ? 1.0 : 0.0) : Math.Max(this.fussBalken.Wert, z.KontoErreichbar ? 1 : 0));
				this.dienstText.Text = (z.KontoErreichbar ? "Kontodienst da" : "Kontodienst fehlt");
				this.zustandText.Text = ((this.Aktiv.Eingerichtet == false) ? "Dev hat noch keine Adresse." : (z.ClientLaeuft ? "Das Spiel läuft." : ((this.Aktiv.Sitzung == null) ? "Erst anmelden, dann starten." : "Du kannst das Spiel jederzeit starten.")));
				// A message from Sage stays visible for 8 seconds before the world's address line
				// replaces it.
				if (!this.sageUhr.IsRunning || this.sageUhr.ElapsedMilliseconds > 8000L)
				{
					this.fussText.Text = this.Aktiv.Titel + ", Adresse " + this.Aktiv.Adresse + ":" + this.Aktiv.Login;
					this.weltenText.Text = "";
				}

				return;
			}

			this.BalkenSetzen((this.beschaeftigt == 0) ? (dienste / 4.0) : Math.Max(this.fussBalken.Wert, dienste / 4.0));
			this.dienstText.Text = dienste + " von 4 Diensten";
			this.zustandText.Text = ((this.Aktiv.Eingerichtet == false) ? (this.Aktiv.Titel + " ist noch nicht eingerichtet.") : (z.ClientLaeuft ? "Das Spiel läuft." : ((dienste == 4 || this.hAutostart.An) ? "Du kannst das Spiel jederzeit starten." : "Erst den Server starten, oder ihn mitstarten lassen.")));
			if (!this.sageUhr.IsRunning || this.sageUhr.ElapsedMilliseconds > 8000L)
			{
				this.fussText.Text = this.Aktiv.Titel + ", Adresse 127.0.0.1:" + this.Aktiv.Login;
				this.weltenText.Text = "";
			}
		}

		/// <summary>
		/// Every button waits for beschaeftigt to reach zero. In the player build the play button
		/// is also disabled for a logged-in user until the game is ready.
		/// </summary>
		private void KnoepfeSetzen()
		{
			bool frei = this.beschaeftigt == 0;
			bool eingerichtet = this.Aktiv.Eingerichtet;
			Launcher.WeltLage weltLage = this.LageVon(this.Aktiv, this.zustand);
			this.bSpielen.Enabled = frei;
			if (Launcher.SpielerFassung)
			{
				bool angemeldet = this.AnmeldeWelt().Sitzung != null;
				this.bSpielen.Text = Launcher.SpielenWort(angemeldet, (this.update != null) ? this.update.Schnappschuss() : null);
				this.SpielenSchrift();
				this.bSpielen.Enabled = (frei && (!angemeldet || this.SpielBereit));
				this.bSpielen.Invalidate();
			}

			// The label follows this priority: client running, still loading, login needed,
			// enterable, unreachable. The button stays enabled for login as well as for entering.
			this.bBetreten.Text = (this.zustand.ClientLaeuft ? "SPIEL LÄUFT" : (weltLage.LaedtNoch ? "BITTE WARTEN" : (weltLage.BrauchtKonto ? "ANMELDEN" : (weltLage.Betretbar ? "BETRETEN" : "NICHT ERREICHBAR"))));
			this.bBetreten.Enabled = (frei && !this.zustand.ClientLaeuft && (weltLage.Betretbar || weltLage.BrauchtKonto));
			this.bZweites.Enabled = (frei && eingerichtet && this.zustand.ClientLaeuft);
			this.bZweites.Visible = (eingerichtet && this.zustand.ClientLaeuft);
			this.bKontoAktion.Enabled = frei;
		}

		/// <summary>
		/// A game page fills the space between SpielY and FussStartY, scaled by Theme.S. A left
		/// mouse press on its empty area calls FensterZiehen.
		/// </summary>
		private Seite Spielseite(string schluessel, string titel)
		{
			Seite seite = this.NeueSeite(schluessel, titel);
			seite.Bounds = new Rectangle(0, Theme.S(SpielY), base.ClientSize.Width, Theme.S(FussStartY) - Theme.S(SpielY));
			seite.MouseDown += delegate (object o, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					this.FensterZiehen();
				}
			};
			return seite;
		}

		private void BaueStartseite()
		{
			Seite seite = this.Spielseite("spielen", "BRATADEX");
			// Layout numbers are in window coordinates, so f moves y up by SpielY into page
			// coordinates: f(44, 314, 340, 28) becomes Theme.R(44, 314 - SpielY, 340, 28).
			Func<int, int, int, int, Rectangle> f = (int x, int y, int w, int h) => Theme.R(x, y - SpielY, w, h);
			this.lNeuigkeitenTitel = new Schriftfeld
			{
				Bounds = f(44, 314, 340, 28),
				Schrift = Theme.Titel(18f, true),
				Farbe = Theme.Gold,
				Umbruch = false,
				Senkrecht = StringAlignment.Center,
				Text = "Neuigkeiten",
				Fest = true
			};
			this.vAlleNeuigkeiten = new Verweis
			{
				Text = "All news",
				Rechts = true,
				Ruhig = Theme.Gold,
				Schrift = Theme.Text(13f, FontStyle.Bold),
				Bounds = f(484, 316, 220, 24)
			};
			this.vAlleNeuigkeiten.Click += delegate (object sender, EventArgs e)
			{
				this.ZeigeSeite(SeiteNeuigkeiten);
			};
			seite.Controls.Add(this.vAlleNeuigkeiten);
			seite.Controls.Add(this.lNeuigkeitenTitel);
			this.neuigkeiten = new NeuigkeitenAnsicht
			{
				Bounds = f(44, 352, 672, 262)
			};
			seite.Controls.Add(this.neuigkeiten);
			this.BaueUpdateFlaeche(seite, f);
			this.BaueAnmeldung(seite, f);
		}

		/// <summary>
		/// Non-player builds read news from the launcher folder under Basis, and the player build
		/// reads it from the neuigkeiten folder under Orte.Spiel.
		/// </summary>
		private string NeuigkeitenOrdner
		{
			get
			{
				if (!Launcher.SpielerFassung)
				{
					return Path.Combine(this.Basis, "launcher");
				}

				return Path.Combine(Orte.Spiel, "neuigkeiten");
			}
		}

		public string NeuigkeitenPfad
		{
			get
			{
				return Path.Combine(this.NeuigkeitenOrdner, "neuigkeiten.txt");
			}
		}

		/// <summary>
		/// A language file such as neuigkeiten.en.txt is preferred, and neuigkeiten.txt is used
		/// when it is absent.
		/// </summary>
		private string NeuigkeitenInSprache()
		{
			string path = Path.Combine(this.NeuigkeitenOrdner, "neuigkeiten." + Sprache.Code + ".txt");
			if (!File.Exists(path))
			{
				return this.NeuigkeitenPfad;
			}

			return path;
		}

		/// <summary>
		/// The player build tries the signed news file first, and the plain text file is read only
		/// when that gives no entries. A non-null bildNeuigkeiten replaces either result. The start
		/// page shows the first NeuigkeitenAnzahlSpieler or NeuigkeitenAnzahl entries, and the full
		/// news page gets all of them.
		/// </summary>
		public void NeuigkeitenLaden()
		{
			this.neuigkeiten.LeerText = (Launcher.SpielerFassung ? "Noch keine Neuigkeiten." : "Noch keine Neuigkeiten. Sie kommen aus der Textdatei launcher\\neuigkeiten.txt.");
			var fehlen = this.update != null && this.update.Schnappschuss().NeuigkeitenFehlen;
			string hinweis = Launcher.SpielerFassung ? (fehlen ? Launcher.NeuigkeitenFehlenText : Launcher.NeuigkeitenLeerText) : "";
			this.neuigkeiten.LeerHinweis = hinweis;
			if (this.neuigkeitenAlle != null)
			{
				this.neuigkeitenAlle.LeerHinweis = hinweis;
			}

			List<Neuigkeit> liste = Launcher.SpielerFassung ? SignierteNeuigkeiten.LiesDatei(SignierteNeuigkeiten.Datei) : new List<Neuigkeit>();
			if (liste.Count == 0)
			{
				liste = Neuigkeiten.Lies(this.NeuigkeitenInSprache());
			}

			if (this.bildNeuigkeiten != null)
			{
				liste = this.bildNeuigkeiten;
			}

			this.neuigkeiten.Setze(liste.Take(Launcher.SpielerFassung ? NeuigkeitenAnzahlSpieler : NeuigkeitenAnzahl).ToList<Neuigkeit>());
			if (this.neuigkeitenAlle != null)
			{
				this.neuigkeitenAlle.Setze(liste);
			}
		}

		private void BaueNeuigkeitenSeite()
		{
			Seite seite = this.Spielseite("neuigkeiten", "NEUIGKEITEN");
			Func<int, int, int, int, Rectangle> f = (int x, int y, int w, int h) => Theme.R(x, y - SpielY, w, h);
			this.vNeuigkeitenZurueck = this.ZurueckVerweis(seite, delegate (object sender, EventArgs e)
			{
				this.ZeigeSeite(SeiteStart);
			});
			seite.Controls.Add(new Schriftfeld
			{
				Bounds = f(240, 56, 620, 40),
				Schrift = Theme.Titel(28f, true),
				Farbe = Theme.Gold,
				Umbruch = false,
				Waagerecht = StringAlignment.Center,
				Senkrecht = StringAlignment.Center,
				Text = "Neuigkeiten",
				Einpassen = true
			});
			this.neuigkeitenAlle = new NeuigkeitenAnsicht
			{
				Karte = true,
				Gross = true,
				ErsteOffen = true,
				LeerText = "Noch keine Neuigkeiten.",
				Bounds = f(40, 112, 1020, 516)
			};
			seite.Controls.Add(this.neuigkeitenAlle);
		}

		/// <summary>
		/// Builds the world choice page. The Dev row is placed at the same height as Test, and the
		/// Test and Live rows are detached again right after creation. Their fields still point to
		/// them, so status updates keep working, but keyboard navigation skips them.
		/// </summary>
		private void BaueWelten()
		{
			Seite seite = this.Spielseite("welten", "WELT WÄHLEN");
			Func<int, int, int, int, Rectangle> ort = (int x, int y, int w, int h) => Theme.R(x, y - SpielY, w, h);
			this.vWeltenZurueck = this.ZurueckVerweis(seite, delegate (object sender, EventArgs e)
			{
				this.ZeigeSeite(SeiteStart);
			});
			seite.Controls.Add(new Schriftfeld
			{
				Bounds = ort(240, 56, 620, 40),
				Schrift = Theme.Titel(28f, true),
				Farbe = Theme.Gold,
				Umbruch = false,
				Waagerecht = StringAlignment.Center,
				Senkrecht = StringAlignment.Center,
				Text = "Welt wählen",
				Einpassen = true
			});
			this.weltenWer = new Schriftfeld
			{
				Bounds = ort(40, 100, 1020, 24),
				Schrift = Theme.Text(14f, FontStyle.Regular),
				Farbe = Theme.LabelRuhig,
				Umbruch = false,
				Waagerecht = StringAlignment.Center,
				Senkrecht = StringAlignment.Center
			};
			seite.Controls.Add(this.weltenWer);
			Func<string, int, int, Schriftfeld> f = (string text, int x, int w) => new Schriftfeld
			{
				Bounds = ort(x, 144, w, 20),
				Schrift = Theme.Text(12.5f, FontStyle.Bold),
				Farbe = Theme.LabelMatt,
				Umbruch = false,
				Senkrecht = StringAlignment.Center,
				Text = text,
				Fest = true
			};
			seite.Controls.Add(f("Welt", 98, 300));
			seite.Controls.Add(f("Status", 640, 170));
			seite.Controls.Add(f("Spieler", 840, 200));
			this.zeileTest = this.Weltzeile(seite, ort, "Test-Alpha", 168, () => this.Test);
			this.zeileLive = this.Weltzeile(seite, ort, this.Live.Titel, 264, () => this.Live);
			this.zeileDev = this.Weltzeile(seite, ort, this.Dev.Titel, 168, () => this.Dev);
			seite.Controls.Remove(this.zeileTest);
			seite.Controls.Remove(this.zeileLive);
			this.weltenHinweis = new Schriftfeld
			{
				Bounds = ort(40, 272, 1020, 44),
				Schrift = Theme.Text(14f, FontStyle.Regular),
				Farbe = Theme.Warnung
			};
			seite.Controls.Add(this.weltenHinweis);
			this.weltenText = new Schriftfeld
			{
				Bounds = ort(40, 528, 620, 44),
				Schrift = Theme.Text(14f, FontStyle.Regular),
				Farbe = Theme.LabelHell,
				Senkrecht = StringAlignment.Far
			};
			seite.Controls.Add(this.weltenText);
			this.weltenBalken = new Balken
			{
				Bounds = ort(40, 584, 620, 10),
				Modern = true,
				Visible = false
			};
			seite.Controls.Add(this.weltenBalken);
			this.weltenTasten = new Schriftfeld
			{
				Bounds = ort(40, 604, 620, 24),
				Schrift = Theme.Text(12f, FontStyle.Regular),
				Farbe = Theme.LabelMatt,
				Umbruch = false,
				Senkrecht = StringAlignment.Center,
				Text = "Arrow keys: choose a world.  Enter: play.  Esc: back.",
				Einpassen = true
			};
			seite.Controls.Add(this.weltenTasten);
			this.bBetreten = new Knopf
			{
				Art = KnopfArt.Gold,
				Text = "BETRETEN",
				Schriftgroesse = 24f,
				Hof = 8,
				Einpassen = true,
				Bounds = ort(732, 532, 336, 104)
			};
			this.bBetreten.Click += delegate (object sender, EventArgs e)
			{
				this.Betreten();
			};
			seite.Controls.Add(this.bBetreten);
			// The enter button comes first in tab order and the back link second.
			this.bBetreten.TabIndex = 0;
			this.vWeltenZurueck.TabIndex = 1;
		}

		/// <summary>
		/// Returns only the rows attached to a page, top to bottom, which is the order arrow keys
		/// move through.
		/// </summary>
		private List<WeltZeile> WeltZeilenSichtbar()
		{
			WeltZeile[] zeilen = new WeltZeile[]
			{
				this.zeileTest,
				this.zeileLive,
				this.zeileDev
			};
			return (from z in zeilen
					where z.Parent != null
					orderby z.Top
					select z).ToList<WeltZeile>();
		}

		/// <summary>
		/// int.MinValue jumps to the first row and int.MaxValue to the last, while other steps are
		/// clamped. With three rows and the second selected, +5 lands on index 2. When no row is
		/// selected, counting starts at row 0. The target row is pressed unless it is both
		/// unchanged and already selected.
		/// </summary>
		public void WeltPerTaste(int schritt)
		{
			List<WeltZeile> list = this.WeltZeilenSichtbar();
			if (list.Count == 0)
			{
				return;
			}

			int jetzt = Math.Max(0, list.FindIndex((WeltZeile z) => z.Gewaehlt));
			int ziel = (schritt == int.MinValue) ? 0 : ((schritt == int.MaxValue) ? (list.Count - 1) : Math.Max(0, Math.Min(list.Count - 1, jetzt + schritt)));
			if (ziel != jetzt || !list[ziel].Gewaehlt)
			{
				list[ziel].Druecke();
			}
		}
	}
}

/*
 * Declares four enums with no logic of their own; each enum's values are numbered from zero in the
 * order listed.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BrataDex
{
    internal enum Lampe { Aus, An, Warten, Fehler }

    internal enum KnopfArt { Kupfer, Gold, Schliessen, Ring, Held }

    /// <summary>
    /// Adding a name in the middle renumbers every name after it.
    /// </summary>
    internal enum UpdateArt { KeineVerbindung, Zertifikat, Server, Anmeldung, Abgelaufen,
                            Signatur, Veraltet, Format, Liste, Beschaedigt, PlatteVoll, Schreiben, Quelle }

    internal enum KopfZeichen { Chat, Zahnrad, Minimieren, Schliessen }
}

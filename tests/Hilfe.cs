using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Der Launcher hat statische Lagen (Orte, Takt, Bildschirmlos): die Tests laufen nacheinander.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrataDex.Tests
{
    // Was mehrere Tests brauchen: ein frischer Ordner und die Unterschrift mit dem Schlüssel aus stubs/.
    static class Hilfe
    {
        public static string Ordner()
        {
            string d = Path.Combine(Path.GetTempPath(), "bratadex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static byte[] Unterschreibe(byte[] daten)
        {
            string xml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpielerSchluessel.privat.xml"));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue", StringComparison.Ordinal)));
                return rsa.SignData(daten, "SHA256");
            }
        }

        // Das Fenster, wie --screenshot und --layout es bauen: ohne Bildschirm, in einem frischen Ordner.
        public static Launcher Fenster(string ini = null)
        {
            Orte.Wurzel = Ordner();
            Orte.Umgelenkt = true;
            if (ini != null) File.WriteAllText(Path.Combine(Orte.Wurzel, "launcher.ini"), ini);
            Launcher.Bildschirmlos = true;
            return new Launcher(Orte.Wurzel);
        }

        public static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }
    }
}

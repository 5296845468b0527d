using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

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

        public static byte[] Utf8(string s) { return new UTF8Encoding(false).GetBytes(s); }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace PelviMex.Installer.Tests
{
    public class EinrichtungTests
    {
        private static readonly string Exe = typeof(Wahl).Assembly.Location;

        [Fact]
        public void StillInstallierenUndWiederEntfernen()
        {
            string home = Aufruf.NeuerOrdner();
            string python = Path.Combine(home, ".local", "share", "Programs", "Python", "Python312");
            Directory.CreateDirectory(python);
            File.Copy(Path.Combine(Aufruf.Stubs(), "python.exe"), Path.Combine(python, "python.exe"));
            string ziel = Path.Combine(home, "T");
            string modell = Path.Combine(home, ".cache", "huggingface", "hub", "models--Systran--faster-whisper-large-v3");

            Assert.Equal(0, Aufruf.Starten(home, Exe, "/still /ziel \"" + ziel + "\""));
            Assert.True(File.Exists(Path.Combine(ziel, "pelvimex_si", "__main__.py")));
            Assert.True(File.Exists(Path.Combine(ziel, "venv", "Scripts", "python.exe")));
            Assert.True(File.Exists(Path.Combine(ziel, "Deinstallieren.exe")));
            Assert.True(Directory.Exists(modell));

            Directory.CreateDirectory(Path.Combine(ziel, "daten"));
            File.WriteAllText(Path.Combine(ziel, "daten", "woerter.txt"), "Beckenboden");
            Assert.Equal(0, Aufruf.Starten(home, Path.Combine(ziel, "Deinstallieren.exe"), "/still /modelle-loeschen"));
            Assert.Equal(new[] { Path.Combine(ziel, "daten") }, Directory.GetFileSystemEntries(ziel));
            Assert.True(File.Exists(Path.Combine(ziel, "daten", "woerter.txt")));
            Assert.False(Directory.Exists(modell));

            // Der Eintrag unter „Installierte Apps“ ist fort, also gilt das Programm als nicht installiert.
            Assert.Equal(2, Aufruf.Starten(home, Exe, "/deinstallieren /still"));
        }

        [Fact]
        public void LadenPrueftGroesseUndPruefsumme()
        {
            string ordner = Aufruf.NeuerOrdner();
            string quelle = Path.Combine(ordner, "quelle.exe");
            File.WriteAllText(quelle, "Python-Installer");
            string adresse = new Uri(quelle).AbsoluteUri;
            long groesse = new FileInfo(quelle).Length;
            string summe;
            using (SHA256 sha = SHA256.Create())
            {
                summe = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(quelle))).Replace("-", "").ToLowerInvariant();
            }
            Einrichtung einrichtung = new Einrichtung(new Wahl(), CancellationToken.None);

            string datei = Path.Combine(ordner, "geladen.exe");
            Assert.Equal(datei, einrichtung.Laden(adresse, datei, groesse, summe));
            Assert.Equal("Python-Installer", File.ReadAllText(datei));
            // Eine geprüfte Datei wird nicht noch einmal geladen.
            Assert.Equal(datei, einrichtung.Laden(adresse + ".fehlt", datei, groesse, summe));

            string falsch = Path.Combine(ordner, "falsch.exe");
            Assert.Throws<InvalidDataException>(() => einrichtung.Laden(adresse, falsch, groesse, new string('0', 64)));
            Assert.False(File.Exists(falsch));
            Assert.Throws<InvalidDataException>(() => einrichtung.Laden(adresse, falsch, groesse + 1, summe));
            Assert.False(File.Exists(falsch));
        }
    }
}

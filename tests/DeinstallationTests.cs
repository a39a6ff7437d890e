using System;
using System.IO;
using Xunit;

namespace PelviMex.Installer.Tests
{
    public class DeinstallationTests
    {
        [Fact]
        public void FremderOrdnerWirdNichtAngeruehrt()
        {
            string ordner = Aufruf.NeuerOrdner();
            Directory.CreateDirectory(Path.Combine(ordner, "daten"));
            File.WriteAllText(Path.Combine(ordner, "brief.txt"), "bleibt");

            Assert.Throws<InvalidOperationException>(() => Deinstallation.Ausfuehren(ordner, true, true));
            Assert.True(Directory.Exists(Path.Combine(ordner, "daten")));
            Assert.True(File.Exists(Path.Combine(ordner, "brief.txt")));
        }

        [Fact]
        public void DatenLoeschenNimmtDenDatenordnerMit()
        {
            string home = Aufruf.NeuerOrdner();
            string ziel = Path.Combine(home, "T");
            Directory.CreateDirectory(Path.Combine(ziel, "pelvimex_si"));
            Directory.CreateDirectory(Path.Combine(ziel, "daten"));
            File.WriteAllText(Path.Combine(ziel, "daten", "woerter.txt"), "Beckenboden");

            Assert.Equal(0, Aufruf.Starten(home, typeof(Wahl).Assembly.Location,
                "/deinstallieren /still /aus \"" + ziel + "\" /daten-loeschen"));
            Assert.False(Directory.Exists(Path.Combine(ziel, "pelvimex_si")));
            Assert.False(Directory.Exists(Path.Combine(ziel, "daten")));
        }
    }
}

using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace PelviMex.Installer.Tests
{
    // Startet die gebaute Installationsdatei unter Mono, mit eigenem HOME (Registrierung, LocalAppData,
    // Modell-Cache, Desktop) und den Platzhaltern aus stubs/.
    internal static class Aufruf
    {
        public static string Stubs([CallerFilePath] string datei = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(datei)), "stubs");
        }

        public static string NeuerOrdner()
        {
            string ordner = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        public static int Starten(string home, string exe, string argumente)
        {
            ProcessStartInfo anlauf = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumente);
            anlauf.UseShellExecute = false;
            anlauf.WorkingDirectory = home;
            anlauf.EnvironmentVariables["HOME"] = home;
            anlauf.EnvironmentVariables["PYTHONPATH"] = Stubs();
            anlauf.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process p = Process.Start(anlauf))
            {
                Assert.True(p.WaitForExit(180000), "läuft noch: " + argumente);
                return p.ExitCode;
            }
        }
    }
}

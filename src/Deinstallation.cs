using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PelviMex.Installer
{
    // Das Entfernen des Programms
    internal static class Deinstallation
    {
        /// <summary>Der Ordner, den die Registrierung unter „Installierte Apps“ als Programmordner führt.</summary>
        public static string InstallierterOrdner()
        {
            try
            {
                using (RegistryKey schluessel = Registry.CurrentUser.OpenSubKey(Konstanten.DeinstallSchluessel))
                {
                    if (schluessel != null)
                    {
                        string ordner = schluessel.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrEmpty(ordner)) return ordner;
                    }
                }
            }
            catch { }
            return null;
        }

        public static void Ausfuehren(string ziel, bool datenLoeschen, bool modelleLoeschen)
        {
            Protokoll.Schreiben("Deinstallation aus: " + ziel);

            // Sicherung: nur im Programmordner löschen
            if (!Directory.Exists(Path.Combine(ziel, "pelvimex_si")) && !File.Exists(Path.Combine(ziel, "Deinstallieren.exe")))
                throw new InvalidOperationException("In diesem Ordner liegt das Programm nicht: " + ziel);

            // Verknüpfungen – aber nur, wenn sie auch nach hier zeigen
            string[] verknuepfungen =
            {
                Path.Combine(Konstanten.Startmenue(), Konstanten.Verknuepfung),
                Path.Combine(Konstanten.Desktop(), Konstanten.Verknuepfung),
            };
            foreach (string v in verknuepfungen)
            {
                // Shortcuts pointing at another installation are left alone, so a second copy
                // keeps its entries.
                if (File.Exists(v) && Dateien.VerknuepfungZeigtIn(v, ziel))
                {
                    File.Delete(v);
                    Protokoll.Schreiben("Verknüpfung entfernt: " + v);
                }
            }
            try
            {
                // The Start menu folder is removed only when empty, so foreign entries in it
                // survive.
                if (Directory.Exists(Konstanten.Startmenue()) && Directory.GetFileSystemEntries(Konstanten.Startmenue()).Length == 0)
                    Directory.Delete(Konstanten.Startmenue());
            }
            catch { }

            // Der Eintrag unter „Installierte Apps“ – nur, wenn er dieses Programm betrifft
            string eingetragen = InstallierterOrdner();
            if (eingetragen != null)
            {
                // The registry entry is removed only if it names this very folder; paths are
                // compared normalized and case-insensitively, since Windows paths ignore case.
                if (string.Equals(Path.GetFullPath(eingetragen).TrimEnd('\\'), Path.GetFullPath(ziel).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    Registry.CurrentUser.DeleteSubKeyTree(Konstanten.DeinstallSchluessel, false);
                    Protokoll.Schreiben("Eintrag unter „Installierte Apps“ entfernt.");
                }
            }

            // Der Datenordner im Programmordner
            string datenOrdner = Path.Combine(ziel, "daten");
            // Data is kept only when requested and actually present; otherwise the "daten" folder
            // is deleted like every other subfolder.
            bool dieDatenBleiben = !datenLoeschen && Directory.Exists(datenOrdner); // Wörterbuch und Einstellungen auf Wunsch behalten

            // Alles im Programmordner, außer dem Datenordner, wenn er bleibt
            foreach (string ordner in Directory.GetDirectories(ziel))
            {
                if (dieDatenBleiben && string.Equals(Path.GetFileName(ordner), "daten", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A failure here throws out of Ausfuehren, so later steps such as removing the
                // models do not run.
                Dateien.OrdnerLoeschen(ordner);
            }
            foreach (string datei in Directory.GetFiles(ziel))
            {
                // Nur-lesbare Dateien erst freigeben, dann löschen.
                try { File.SetAttributes(datei, FileAttributes.Normal); File.Delete(datei); }
                catch { } // die laufende Deinstallationsdatei entfernt Nachraeumen
            }
            Protokoll.Schreiben(dieDatenBleiben
                ? "Programm gelöscht. Wörterbuch und Einstellungen bleiben in: " + datenOrdner
                : "Programm samt Wörterbuch und Einstellungen gelöscht.");

            // Die leeren Ordner und die Deinstallationsdatei selbst
            Nachraeumen(ziel);

            // Die heruntergeladenen Erkennungsmodelle – nur auf Wunsch
            if (modelleLoeschen)
            {
                // Models are removed only on request, since they are large downloads shared
                // outside the program folder.
                foreach (string modell in new[] { "large-v3", "large-v3-turbo", "small" })
                {
                    string ordner = Konstanten.ModellOrdner(modell);
                    if (Directory.Exists(ordner))
                    {
                        Dateien.OrdnerLoeschen(ordner);
                        Protokoll.Schreiben("Erkennungsmodell gelöscht: " + modell);
                    }
                }
            }

            Protokoll.Schreiben("Deinstallation abgeschlossen. Python 3.12 wurde nicht entfernt.");
        }

        /// <summary>Löscht über cmd die Deinstallationsdatei und die leeren Ordner, sobald dieses Programm beendet ist.</summary>
        private static void Nachraeumen(string ziel)
        {
            try
            {
                string deinstallDatei = Path.Combine(ziel, "Deinstallieren.exe");
                // Pinging four times waits about three seconds so the running uninstaller can exit
                // and release its own file before del runs.
                var befehl = new System.Text.StringBuilder("/c ping -n 4 127.0.0.1 >nul");
                befehl.Append(" & del /f /q \"" + deinstallDatei + "\"");
                // rd without /s removes the folder only if it is empty, so a kept data folder
                // survives.
                befehl.Append(" & rd \"" + ziel + "\"");
                // Der Herstellerordner unter AppData – falls er danach leer ist
                string eltern = Path.GetDirectoryName(ziel);
                // The parent is removed only when it is named "PelviMex", and rd again fails
                // harmlessly if other programs' files remain.
                if (eltern != null && string.Equals(Path.GetFileName(eltern), "PelviMex", StringComparison.OrdinalIgnoreCase))
                    befehl.Append(" & rd \"" + eltern + "\"");
                var start = new ProcessStartInfo("cmd.exe", befehl.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath(),
                };
                // The process is not awaited; this program must exit so its executable can be
                // deleted.
                Process.Start(start);
            }
            catch { }
        }
    }
}

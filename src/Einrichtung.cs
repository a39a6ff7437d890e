using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelviMex.Installer
{
    // Das Einrichten des Programms: Python, Programmdateien, venv, Modell,
    // Deinstallationsdatei, Verknüpfungen und der Eintrag unter „Installierte Apps“
    internal class Einrichtung
    {
        private readonly Wahl wahl;
        private readonly CancellationToken abbruch;

        public Einrichtung(Wahl wahl, CancellationToken abbruch)
        {
            this.wahl = wahl;
            this.abbruch = abbruch;
        }

        /// <summary>Lädt den Python-Installer in den Temp-Ordner und gibt den Pfad der geprüften Datei zurück.</summary>
        public string PythonLaden()
        {
            return Laden(Konstanten.PyUrl, Path.Combine(Path.GetTempPath(), Konstanten.PyDatei), Konstanten.PyGroesse, Konstanten.PySha256);
        }

        /// <summary>
        /// Lädt eine Datei und prüft Größe und SHA-256. Eine schon vorhandene Datei, die beide
        /// Prüfungen besteht, wird nicht noch einmal geladen; eine falsche wird gelöscht.
        /// </summary>
        public string Laden(string adresse, string datei, long groesse, string sha256)
        {
            if (File.Exists(datei) && Pruefen(datei, groesse, sha256) == null)
            {
                Protokoll.Schreiben("Schon vorhanden und geprüft: " + datei);
                return datei;
            }
            Protokoll.Schreiben("Lade " + adresse);
            WebRequest anfrage = WebRequest.Create(adresse);
            using (WebResponse antwort = anfrage.GetResponse())
            using (Stream quelle = antwort.GetResponseStream())
            using (FileStream ziel = File.Create(datei))
            {
                byte[] puffer = new byte[81920];
                int gelesen;
                while ((gelesen = quelle.Read(puffer, 0, puffer.Length)) > 0)
                {
                    abbruch.ThrowIfCancellationRequested();
                    ziel.Write(puffer, 0, gelesen);
                }
            }
            string fehler = Pruefen(datei, groesse, sha256);
            if (fehler != null)
            {
                File.Delete(datei);
                throw new InvalidDataException(fehler + ": " + adresse);
            }
            Protokoll.Schreiben("Geladen und geprüft: " + datei);
            return datei;
        }

        // Sagt, welche Prüfung scheitert, oder null, wenn beide bestehen.
        private static string Pruefen(string datei, long groesse, string sha256)
        {
            if (new FileInfo(datei).Length != groesse)
            {
                return "Die Größe der geladenen Datei stimmt nicht";
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream s = File.OpenRead(datei))
            {
                string summe = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
                if (!string.Equals(summe, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return "Die Prüfsumme (SHA-256) der geladenen Datei stimmt nicht";
                }
            }
            return null;
        }

        public void Ausfuehren()
        {
            string ziel = wahl.Ziel;
            Protokoll.Schreiben("Ziel: " + ziel);

            // 1. Python 3.12 für diesen Benutzer
            string python = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "Programs", "Python", "Python312", "python.exe");
            if (File.Exists(python))
            {
                Protokoll.Schreiben("Python 3.12 ist vorhanden: " + python);
            }
            else
            {
                string installer = PythonLaden();
                abbruch.ThrowIfCancellationRequested();
                Protokoll.Schreiben("Python 3.12 wird eingerichtet ...");
                Ergebnis e = Prozess.Starten(installer, "/quiet InstallAllUsers=0 PrependPath=0 Include_launcher=0 Include_test=0",
                                             null, true, abbruch, null);
                if (e.Code != 0 || !File.Exists(python))
                {
                    throw new InvalidOperationException("Python 3.12 ließ sich nicht einrichten (Code " + e.Code + ").");
                }
            }
            abbruch.ThrowIfCancellationRequested();

            // 2. Die Programmdateien
            Protokoll.Schreiben("Programmdateien auspacken ...");
            Directory.CreateDirectory(ziel);
            string programm = Path.Combine(ziel, "pelvimex_si");
            Dateien.OrdnerLoeschen(programm);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pelvimex_si.zip"))
            using (ZipArchive zip = new ZipArchive(s))
            {
                zip.ExtractToDirectory(programm);
            }
            abbruch.ThrowIfCancellationRequested();

            // 3. Die virtuelle Umgebung und ihre Pakete
            Protokoll.Schreiben("Virtuelle Umgebung anlegen ...");
            MussGelingen(Prozess.Starten(python, "-m venv \"" + Path.Combine(ziel, "venv") + "\"", ziel, true, abbruch, null),
                         "Die virtuelle Umgebung ließ sich nicht anlegen");
            string scripts = Path.Combine(ziel, "venv", "Scripts");
            string venvPython = Path.Combine(scripts, "python.exe");
            abbruch.ThrowIfCancellationRequested();
            Protokoll.Schreiben("Pakete installieren ...");
            MussGelingen(Prozess.Starten(venvPython, "-m pip install -r \"" + Path.Combine(programm, "requirements.txt") + "\"",
                                         ziel, true, abbruch, null),
                         "Die Pakete ließen sich nicht installieren");
            abbruch.ThrowIfCancellationRequested();

            // 4. Das Erkennungsmodell
            if (wahl.ModellLaden)
            {
                Protokoll.Schreiben("Erkennungsmodell laden: " + Konstanten.ModellOrdner("large-v3"));
                MussGelingen(Prozess.Starten(venvPython, "-c \"import faster_whisper; faster_whisper.download_model('large-v3')\"",
                                             ziel, true, abbruch, null),
                             "Das Erkennungsmodell ließ sich nicht laden");
                abbruch.ThrowIfCancellationRequested();
            }

            // 5. Die Deinstallationsdatei
            string deinstallieren = Path.Combine(ziel, "Deinstallieren.exe");
            File.Copy(Application.ExecutablePath, deinstallieren, true);
            Protokoll.Schreiben("Deinstallationsdatei: " + deinstallieren);
            abbruch.ThrowIfCancellationRequested();

            // 6. Die Verknüpfungen; eine, die nicht geht, hält die Einrichtung nicht auf
            string[] orte = wahl.Desktop ? new[] { Konstanten.Startmenue(), Konstanten.Desktop() } : new[] { Konstanten.Startmenue() };
            foreach (string ort in orte)
            {
                string datei = Path.Combine(ort, Konstanten.Verknuepfung);
                try
                {
                    Directory.CreateDirectory(ort);
                    Dateien.Verknuepfung(datei, Path.Combine(scripts, "pythonw.exe"), "-m pelvimex_si", ziel, deinstallieren, Konstanten.Titel);
                    Protokoll.Schreiben("Verknüpfung angelegt: " + datei);
                }
                catch (Exception fehler)
                {
                    Protokoll.Schreiben("Verknüpfung nicht angelegt: " + datei + " (" + fehler.Message + ")");
                }
            }
            abbruch.ThrowIfCancellationRequested();

            // 7. Der Eintrag unter „Installierte Apps“
            using (RegistryKey schluessel = Registry.CurrentUser.CreateSubKey(Konstanten.DeinstallSchluessel))
            {
                schluessel.SetValue("DisplayName", Konstanten.Titel);
                schluessel.SetValue("DisplayVersion", Konstanten.Version);
                schluessel.SetValue("Publisher", Konstanten.Firma);
                schluessel.SetValue("URLInfoAbout", Konstanten.Webseite);
                schluessel.SetValue("InstallLocation", ziel);
                schluessel.SetValue("DisplayIcon", deinstallieren);
                schluessel.SetValue("UninstallString", "\"" + deinstallieren + "\"");
                schluessel.SetValue("QuietUninstallString", "\"" + deinstallieren + "\" /still");
                schluessel.SetValue("EstimatedSize", (int)(Dateien.OrdnerGroesse(ziel) / 1024), RegistryValueKind.DWord);
            }
            Protokoll.Schreiben("Eintrag unter „Installierte Apps“ angelegt.");

            Protokoll.Schreiben("Installation abgeschlossen.");
        }

        // Ein Schritt, der nicht mit 0 endet, bricht die Einrichtung ab.
        private static void MussGelingen(Ergebnis ergebnis, string text)
        {
            if (ergebnis.Code != 0)
            {
                throw new InvalidOperationException(text + " (Code " + ergebnis.Code + ").");
            }
        }
    }
}

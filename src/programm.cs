/*
 * Parses the command-line switches and sends the process down one of four paths: a probe that only
 * fetches and checks the Python installer, uninstallation, a windowless installation, or the
 * installer window. Installation builds a Wahl from the switches, and reuses an earlier
 * installation folder when no target is given. Uninstallation started from inside the folder it
 * removes copies the executable to the temp folder, restarts that copy with an explicit /aus
 * folder, and lets the copy do the removal. Exit codes used here are 0 for success, 1 for failure,
 * 2 when nothing is installed and 3 when the user cancels.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PelviMex.Installer
{
    /// <summary>
    /// Einstiegspunkt. Ohne Schalter öffnet sich das Fenster; mit /still
    /// läuft die Einrichtung ohne Fenster. Im Aus-Modus verhält sich die Datei
    /// als Deinstallations-Programm: liegt sie im Programmordner, kopiert sie
    /// sich in einen Ausweichort und entfernt von dort aus den eingerichteten
    /// Programmordner.
    /// </summary>
    internal static class Programm
    {
        /// <summary>
        /// Returns true if any argument equals the switch, ignoring case and position; an empty
        /// argument list gives false.
        /// </summary>
        private static bool Hat(string[] args, string schalter)
        {
            foreach (var a in args)
            {
                if (String.Equals(a, schalter, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string Wert(string[] args, string schalter)
        {
            // The loop stops one short of the end so args[i + 1] always exists; a switch given as
            // the last argument yields null, as if absent. For example, ["/ziel", "D:\\X"] gives
            // "D:\\X", while ["/ziel"] alone gives null. The first match wins.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (String.Equals(args[i], schalter,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var still = Hat(args, "/still");
            // The file name without extension lets a copy renamed to start with "Deinstallieren"
            // act as the uninstaller without any switch.
            var eigenerName = Path.GetFileNameWithoutExtension(
                Application.ExecutablePath);

            // Testaufruf: lädt lediglich den Python-Installer und prüft ihn,
            // ohne sonst etwas zu verändern.
            if (Hat(args, "/test-python-download"))
            {
                Protokoll.Beginnen("Test: Python-Installer laden und prüfen");
                try
                {
                    // The probe uses a default Wahl and no cancellation, and returns before any
                    // other switch is read.
                    var probe = new Einrichtung(new Wahl(),
                        CancellationToken.None);
                    Protokoll.Schreiben("Datei: " + probe.PythonLaden());
                    return 0;
                }
                catch (Exception fehler)
                {
                    Protokoll.Schreiben("FEHLER: " + fehler.Message);
                    return 1;
                }
            }

            // Deinstallation: ausdrücklicher Schalter oder die Datei lautet
            // selbst "Deinstallieren".
            if (Hat(args, "/deinstallieren") ||
                eigenerName.StartsWith("Deinstallieren",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Uninstallation is checked before the installation switches, so /ziel,
                // /ohne-modell and /ohne-desktop have no effect on it.
                return Deinstallieren(args, still);
            }

            var wahl = new Wahl();
            var ziel = Wert(args, "/ziel");
            if (ziel != null)
            {
                // GetFullPath resolves a relative target against the current working directory.
                wahl.Ziel = Path.GetFullPath(ziel);
            }
            else
            {
                // Without /ziel, the earlier installation folder is reused only if it still
                // exists; otherwise the Ziel that Wahl starts with stays.
                var frueher = Deinstallation.InstallierterOrdner();
                if (frueher != null && Directory.Exists(frueher))
                {
                    wahl.Ziel = frueher;
                }
            }
            if (Hat(args, "/ohne-modell")) wahl.ModellLaden = false;
            if (Hat(args, "/ohne-desktop")) wahl.Desktop = false;

            if (still)
            {
                Protokoll.Beginnen("Installation PelviMex Spracherkennung SI 2026 (ohne Fenster)");
                try
                {
                    // Aborts before any file is touched if a process is still running from the
                    // target folder.
                    if (Prozess.LaufendeAus(wahl.Ziel).Count > 0)
                    {
                        throw new InvalidOperationException(
                            "Die Spracherkennung läuft gerade aus diesem " +
                            "Ordner. Bitte zuerst beenden.");
                    }
                    var einrichtung = new Einrichtung(wahl, CancellationToken.None);
                    einrichtung.Ausfuehren();
                    return 0;
                }
                catch (Exception fehler)
                {
                    // The whole exception, not just its message, goes to the log, since no window
                    // can show it.
                    Protokoll.Schreiben("FEHLER: " + fehler);
                    return 1;
                }
            }

            // The window's outcome is not reflected in the exit code; this path always returns 0.
            Application.Run(new Hauptfenster(wahl));
            return 0;
        }

        private static int Deinstallieren(string[] args, bool still)
        {
            var aus = Wert(args, "/aus");
            var eigenePfad = Path.GetFullPath(Application.ExecutablePath);
            if (aus == null)
            {
                // Without /aus, the own folder counts as the installation if it holds a
                // pelvimex_si subfolder or the file is named Deinstallieren; otherwise the
                // recorded installation folder is used.
                var ordner = Path.GetDirectoryName(eigenePfad);
                var installiert =
                    Directory.Exists(Path.Combine(ordner, "pelvimex_si")) ||
                    Path.GetFileNameWithoutExtension(eigenePfad).StartsWith(
                        "Deinstallieren", StringComparison.OrdinalIgnoreCase);
                aus = installiert ? ordner : Deinstallation.InstallierterOrdner();
            }

            if (aus == null || !Directory.Exists(aus))
            {
                if (!still)
                {
                    MessageBox.Show(
                        "Die PelviMex Spracherkennung SI 2026 ist auf diesem Rechner nicht installiert.",
                        Konstanten.Titel, MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return 2;
            }
            // For example, "C:\\Prog\\PelviMex\\" becomes "C:\\Prog\\PelviMex", so the check below
            // compares against "C:\\Prog\\PelviMex\\" with exactly one separator.
            aus = Path.GetFullPath(aus).TrimEnd('\\');

            // The trailing backslash keeps a sibling folder sharing the same prefix from counting
            // as inside; the trim above is what makes this prefix exact.
            if (eigenePfad.StartsWith(aus + "\\",
                StringComparison.OrdinalIgnoreCase))
            {
                // Von innen löschen geht nicht. Also erst die Datei woanders
                // hinlegen, sich dort neu starten und den Inhalt von dort aus
                // entfernen.
                var ausweich = Path.Combine(Path.GetTempPath(),
                    "pelvimex-si-deinstallieren.exe");
                // Overwrites a copy left behind by an earlier run.
                File.Copy(eigenePfad, ausweich, true);

                // Passing the resolved folder as /aus lets the copy skip detection; running from
                // the temp folder, it fails the inside check and performs the removal itself. Only
                // these three switches are forwarded.
                var weitergabe = "/deinstallieren /aus \"" + aus + "\"";
                foreach (var schalter in new[] { "/still", "/daten-loeschen",
                    "/modelle-loeschen" })
                {
                    if (Hat(args, schalter)) weitergabe += " " + schalter;
                }

                var neu = Process.Start(new ProcessStartInfo(ausweich, weitergabe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                });

                using (neu)
                {
                    // With a window, this process returns at once so its own file is released and
                    // the copy shows its own dialogs; silently, it waits and passes the copy's
                    // exit code on.
                    if (!still)
                    {
                        return 0;
                    }

                    neu.WaitForExit();
                    return neu.ExitCode;
                }
            }

            var daten = Hat(args, "/daten-loeschen");
            var modelle = Hat(args, "/modelle-loeschen");
            Protokoll.Beginnen("Deinstallation PelviMex Spracherkennung SI 2026");

            if (!still)
            {
                using (var frage = new DeinstallFenster(aus))
                {
                    if (frage.ShowDialog() != DialogResult.OK)
                    {
                        return 3;
                    }
                    // In window mode the dialog's check boxes replace whatever /daten-loeschen and
                    // /modelle-loeschen said.
                    daten = frage.DatenHaken.Checked;
                    modelle = frage.ModelleHaken.Checked;
                }

                // Repeats until no process runs from the folder or the user cancels; silent mode
                // below fails instead of waiting.
                while (Prozess.LaufendeAus(aus).Count > 0)
                {
                    var antwort = MessageBox.Show(
                        "Die Spracherkennung läuft gerade. Bitte ihr Fenster " +
                        "schließen und dann auf OK klicken.",
                        Konstanten.Titel,
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (antwort != DialogResult.OK)
                    {
                        return 3;
                    }
                }
            }
            else if (Prozess.LaufendeAus(aus).Count > 0)
            {
                Protokoll.Schreiben(
                    "FEHLER: Die Spracherkennung läuft gerade aus diesem Ordner.");
                return 1;
            }

            try
            {
                // Dem aufrufenden Prozess etwas Zeit geben, die Datei wieder
                // loszulassen.
                Thread.Sleep(700);
                // Removes the folder, including the data and models only when their flags are set.
                Deinstallation.Ausfuehren(aus, daten, modelle);
                if (!still)
                {
                    MessageBox.Show(
                        "Die PelviMex Spracherkennung SI 2026 wurde entfernt." +
                        (daten ? "" : "\r\n\r\nIhr Wörterbuch und Ihre " +
                            "Einstellungen liegen weiterhin in:\r\n" +
                            Path.Combine(aus, "daten")),
                        Konstanten.Titel, MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception fehler)
            {
                // The log gets the full exception; the message box shows only its message.
                Protokoll.Schreiben("FEHLER: " + fehler);
                if (!still)
                {
                    MessageBox.Show(
                        "Die Deinstallation ist nicht vollständig gelungen:" +
                        "\r\n\r\n" + fehler.Message, Konstanten.Titel,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return 1;
            }
        }
    }
}

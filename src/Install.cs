/*
 * Shared support code for the installer. Konstanten supplies fixed names, download data and
 * per-user folder paths. Protokoll writes timestamped lines to a log file in the temp folder and
 * passes each line to subscribers. Prozess runs a hidden child process, collects its stdout and
 * stderr into one text, and can pass each line through Protokoll; cancelling kills the process
 * tree. Prozess can also find python processes started from a given folder. Wahl holds the user's
 * choices, and Protokoll.Beginnen is meant to run before logging so each run starts a fresh log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PelviMex.Installer
{
    // ---------------------------------------------------------------------
    // Konstanten
    // ---------------------------------------------------------------------
    internal static class Konstanten
    {
        public const string Name = "pelvimex-spracherkennung-SI-2026";
        public const string Titel = "PelviMex Spracherkennung SI 2026";
        public const string Firma = "PelviMex GmbH";
        public const string Webseite = "https://pelvimex.example/spracherkennung";

        public const string PyUrl = "https://www.python.org/ftp/python/3.12.10/python-3.12.10-amd64.exe";
        public const string PyDatei = "python-3.12.10-amd64.exe";
        public const long PyGroesse = 26964224L;
        public const string PySha256 = "67b5635e80ea51072b87941312d00ec8927c4db9ba18938f7ad2d27b328b95fb";

        public const string DeinstallSchluessel = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\pelvimex-spracherkennung-SI-2026";
        public const string Verknuepfung = "PelviMex Spracherkennung SI 2026.lnk";
        public const string Version = "1.2.9";

        /// <summary>
        /// Per-user install folder: LocalApplicationData\Programs\PelviMex\ plus Name.
        /// </summary>
        public static string StandardZiel()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Programs", "PelviMex", Name);
        }

        public static string Startmenue()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelviMex");
        }

        public static string Desktop()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Maps a model name to its folder in the Hugging Face hub cache under the user profile.
        /// Only "small" and "large-v3-turbo" get their own folders; any other value, null included,
        /// falls back to the large-v3 folder.
        /// </summary>
        public static string ModellOrdner(string modell)
        {
            string ordner = modell == "small" ? "models--Systran--faster-whisper-small"
                          : modell == "large-v3-turbo" ? "models--mobiuslabsgmbh--faster-whisper-large-v3-turbo"
                          : "models--Systran--faster-whisper-large-v3";
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                ".cache", "huggingface", "hub", ordner);
        }
    }

    // ---------------------------------------------------------------------
    // Protokoll. Alles wird mitgeschrieben, damit ein Fehler am Bildschirm
    // zusätzlich im Protokoll steht.
    // ---------------------------------------------------------------------
    internal static class Protokoll
    {
        /// <summary>
        /// Fixed name in the temp folder, so each run writes to the same file.
        /// </summary>
        public static readonly string Datei = Path.Combine(Path.GetTempPath(), "Install-pelvimex-spracherkennung.log");
        private static readonly object sperre = new object();
        /// <summary>
        /// Raised on whichever thread called Schreiben, which can be a process output thread in
        /// Prozess.Starten, so Windows Forms handlers must marshal to the UI thread themselves.
        /// </summary>
        public static event Action<string> Zeile;

        /// <summary>
        /// Keeps the previous log as "Install-pelvimex-spracherkennung.vorher.log" (ChangeExtension
        /// swaps ".log"), empties the log and writes the header. File errors are swallowed so
        /// logging can never stop the install.
        /// </summary>
        public static void Beginnen(string titel)
        {
            try
            {
                if (File.Exists(Datei))
                {
                    File.Copy(Datei, Path.ChangeExtension(Datei, ".vorher.log"), true);
                }
            }
            catch
            {
            }
            try
            {
                File.WriteAllText(Datei, "", Encoding.UTF8);
            }
            catch
            {
            }
            Schreiben(titel + " - Version " + Konstanten.Version + " - " + DateTime.Now.ToString("dd.MM.yyyy"));
        }

        public static void Schreiben(string text)
        {
            // Serializes appends, because the stdout and stderr handlers of a child process can
            // call this at the same time.
            lock (sperre)
            {
                try
                {
                    File.AppendAllText(Datei, DateTime.Now.ToString("HH:mm:ss") + " " + text + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                }
            }
            // The handler list is copied to a local first, so a handler removed on another thread
            // between the null check and the call cannot cause a null call. Subscribers get the
            // text without the timestamp.
            Action<string> sende = Zeile;
            if (sende != null)
            {
                sende(text);
            }
        }
    }

    /// <summary>
    /// Exit code and the combined stdout and stderr text of one process run.
    /// </summary>
    internal class Ergebnis
    {
        public int Code;
        public string Ausgabe;
    }

    // ---------------------------------------------------------------------
    // Hilfsroutinen
    // ---------------------------------------------------------------------
    internal static class Prozess
    {
        /// <summary>
        /// Blocks until the process exits and returns its exit code and output. Throws
        /// OperationCanceledException after killing the process tree if the token is cancelled.
        /// Cancellation is checked every 200 ms.
        /// </summary>
        public static Ergebnis Starten(string datei, string argumente, string ordner,
                                       bool protokollieren, CancellationToken abbruch,
                                       IDictionary<string, string> umgebung)
        {
            ProcessStartInfo anlauf = new ProcessStartInfo(datei, argumente);
            anlauf.UseShellExecute = false;
            anlauf.CreateNoWindow = true;
            anlauf.RedirectStandardOutput = true;
            anlauf.RedirectStandardError = true;
            anlauf.StandardOutputEncoding = Encoding.UTF8;
            anlauf.StandardErrorEncoding = Encoding.UTF8;
            if (ordner != null)
            {
                anlauf.WorkingDirectory = ordner;
            }
            // Makes Python use UTF-8 for its streams, matching the UTF-8 decoding set above.
            // Entries in umgebung are applied afterwards and can override these.
            anlauf.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            anlauf.EnvironmentVariables["PYTHONUTF8"] = "1";
            anlauf.EnvironmentVariables["PIP_DISABLE_PIP_VERSION_CHECK"] = "1";
            if (umgebung != null)
            {
                foreach (KeyValuePair<string, string> eintrag in umgebung)
                {
                    anlauf.EnvironmentVariables[eintrag.Key] = eintrag.Value;
                }
            }
            StringBuilder sb = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = anlauf;
                // One handler serves both streams, so stdout and stderr lines are interleaved in
                // arrival order. A null Data marks the end of a stream.
                DataReceivedEventHandler annahme = delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null)
                    {
                        return;
                    }
                    lock (sb)
                    {
                        sb.AppendLine(e.Data);
                    }
                    // Blank lines are kept in the output but are not logged.
                    if (protokollieren && e.Data.Trim().Length > 0)
                    {
                        Protokoll.Schreiben("    " + e.Data.TrimEnd());
                    }
                };
                p.OutputDataReceived += annahme;
                p.ErrorDataReceived += annahme;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                while (!p.WaitForExit(200))
                {
                    if (abbruch.IsCancellationRequested)
                    {
                        BaumBeenden(p.Id);
                        throw new OperationCanceledException();
                    }
                }
                // After the timed wait succeeds, this untimed wait lets the asynchronous output
                // handlers finish, so sb holds all lines before it is read.
                p.WaitForExit();
                Ergebnis ergebnis = new Ergebnis();
                ergebnis.Code = p.ExitCode;
                lock (sb)
                {
                    ergebnis.Ausgabe = sb.ToString();
                }
                return ergebnis;
            }
        }

        // Beendet den Prozess und alles, was er gestartet hat.
        public static void BaumBeenden(int pid)
        {
            try
            {
                // /T also ends child processes and /F forces them. Any failure is ignored, and the
                // wait is capped at five seconds.
                ProcessStartInfo anlauf = new ProcessStartInfo("taskkill", "/PID " + pid + " /T /F");
                anlauf.UseShellExecute = false;
                anlauf.CreateNoWindow = true;
                using (Process t = Process.Start(anlauf))
                {
                    t.WaitForExit(5000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns python and pythonw processes whose executable lies inside ziel.
        /// </summary>
        public static List<Process> LaufendeAus(string ziel)
        {
            List<Process> laufende = new List<Process>();
            // The trailing backslash keeps "C:\App" from matching an executable under "C:\App2".
            string praefix = Path.GetFullPath(ziel).TrimEnd('\\') + "\\";
            foreach (string name in new string[] { "pythonw", "python" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // MainModule can throw for processes the installer cannot inspect; those
                        // are skipped.
                        if (p.MainModule.FileName.StartsWith(praefix, StringComparison.OrdinalIgnoreCase))
                        {
                            laufende.Add(p);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                    // Only the returned processes are the caller's to dispose.
                    p.Dispose();
                }
            }
            return laufende;
        }
    }

    /// <summary>
    /// Defaults: the standard install folder, with model download and desktop shortcut both on.
    /// </summary>
    internal class Wahl
    {
        public string Ziel = Konstanten.StandardZiel();
        public bool ModellLaden = true;
        public bool Desktop = true;
    }
}

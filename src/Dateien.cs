using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PelviMex.Installer
{
    // Schreiben, Lesen, Verknüpfungen
    internal static class Dateien
    {
        /// <summary>Das Symbol der Installationsdatei (vom Compiler eingebettet) in der gewünschten Größe.</summary>
        public static System.Drawing.Icon Symbol(int groesse)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("symbol.ico"))
                {
                    // Returns null when the resource is missing or the size cannot be read, never
                    // throwing to the caller.
                    return s == null ? null : new System.Drawing.Icon(s, groesse, groesse);
                }
            }
            catch { return null; }
        }


        /// <summary>Die Größe eines Ordners (Dateien, einschließlich der versteckten).</summary>
        public static long OrdnerGroesse(string ordner)
        {
            long summe = 0;
            try
            {
                // A missing folder counts as zero; unreadable files are skipped, so the sum can be
                // smaller than the real size.
                if (!Directory.Exists(ordner)) return 0;
                foreach (string datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories))
                {
                    try { summe += new FileInfo(datei).Length; } catch { }
                }
            }
            catch { }
            return summe;
        }

        /// <summary>
        /// Entfernt einen Ordner – auch, wenn eine Datei nur-lesbar oder kurz gesperrt ist.
        /// Falls das nicht geht, hilft ein Umweg über rd mit \\?\ (der die 260-Zeichen-Grenze von Windows umgeht).
        /// Scheitert auch der Umweg, erfahren wir es hiermit.
        /// </summary>
        public static void OrdnerLoeschen(string ordner)
        {
            if (!Directory.Exists(ordner)) return;
            for (int versuch = 0; versuch < 5; versuch++)
            {
                try
                {
                    // nur-lesbare Dateien erst freigeben, sonst lassen sie sich nicht löschen
                    foreach (string datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(datei, FileAttributes.Normal); } catch { }
                    }
                    // Attributes are reset on every attempt, because files may have been recreated
                    // or still locked during the previous pass; the 600 ms pause gives a briefly
                    // held handle time to close, five attempts at most.
                    Directory.Delete(ordner, true);
                    return;
                }
                catch (IOException) { System.Threading.Thread.Sleep(600); }
                catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(600); }
            }
            if (Directory.Exists(ordner))
            {
                try
                {
                    // The \\?\ prefix requires a full path without a trailing backslash, so the
                    // path is resolved and trimmed first; rd then removes the tree even beyond the
                    // 260-character limit.
                    var psi = new ProcessStartInfo("cmd.exe", "/c rd /s /q \"\\\\?\\" + Path.GetFullPath(ordner).TrimEnd('\\') + "\"")
                        { UseShellExecute = false, CreateNoWindow = true };
                    // The wait is capped at two minutes; whether the fallback worked is judged
                    // only by the existence check afterwards, not by the exit code.
                    using (var p = Process.Start(psi)) { p.WaitForExit(120000); }
                }
                catch { }
            }
            // Only a folder that still exists after all attempts throws, so callers learn of
            // failure but never of an already missing folder.
            if (Directory.Exists(ordner))
                throw new IOException("Der Ordner ließ sich nicht löschen (Dateien noch in Benutzung?): " + ordner);
        }

        /// <summary>Erstellt eine Verknüpfung (.lnk) – über WScript.</summary>
        public static void Verknuepfung(string datei, string ziel, string argumente, string ordner, string symbol, string text)
        {
            Type art = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(art);
            try
            {
                dynamic v = shell.CreateShortcut(datei);
                v.TargetPath = ziel;
                v.Arguments = argumente;
                v.WorkingDirectory = ordner;
                // ",0" selects the first icon inside the given file.
                v.IconLocation = symbol + ",0";
                v.Description = text;
                v.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(v);
            }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>Sagt, ob eine Verknüpfung auf Programme in diesem Ordner zeigt – hilft beim Aufräumen.</summary>
        public static bool VerknuepfungZeigtIn(string datei, string ordner)
        {
            try
            {
                Type art = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(art);
                try
                {
                    dynamic v = shell.CreateShortcut(datei);
                    string ziel = v.TargetPath;
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(v);
                    // The trailing backslash in the prefix stops a sibling folder such as "App2"
                    // from matching "App".
                    string praefix = Path.GetFullPath(ordner).TrimEnd('\\') + "\\";
                    // Any failure, including a missing WScript.Shell, answers false, so the
                    // shortcut is then left in place.
                    return ziel != null && ziel.StartsWith(praefix, StringComparison.OrdinalIgnoreCase);
                }
                finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
            }
            catch { return false; }
        }
    }
}

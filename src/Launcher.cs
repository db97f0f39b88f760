using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace LandeLia
{
    /// <summary>
    /// Startet die Desktop-Anwendung (QUADATO PDF) mit der Datei und einer Aktion. Gibt null
    /// zurueck oder den Hinweis, den die Vorschau anzeigt.
    /// </summary>
    internal static class Launcher
    {
        public static string Start(string action, string path)
        {
            return Start(action, path, null);
        }

        public static string Start(string action, string path, string extraArgs)
        {
            string name = ExecutableName();
            string exe = FindExecutable(name);
            if (exe == null)
            {
                Log.Write("Launcher: " + name + " nicht gefunden (" + Pdfium.AssemblyDirectory() + ")");
                return "QUADATO PDF wurde nicht gefunden - bitte die Anwendung installieren oder reparieren.";
            }
            string args = "";
            if (action != null) args = "--action " + action + " ";
            if (!string.IsNullOrEmpty(extraArgs)) args += extraArgs + " ";
            args += "\"" + path + "\"";
            try
            {
                Log.Write("Launcher: starte " + exe + " " + args);
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                using (Process.Start(psi)) { }
                return null;
            }
            catch (Exception ex)
            {
                Log.Write("Launcher: Start fehlgeschlagen: " + ex.Message);
                return "QUADATO PDF konnte nicht gestartet werden: " + ex.Message;
            }
        }

        // The product id of the ProgId ("QuadatoPDF.PreviewHandler") names the executable.
        private static string ExecutableName()
        {
            object[] attrs = typeof(PdfPreviewHandler).GetCustomAttributes(typeof(ProgIdAttribute), false);
            string progId = ((ProgIdAttribute)attrs[0]).Value;
            int dot = progId.IndexOf(".PreviewHandler", StringComparison.Ordinal);
            return (dot > 0 ? progId.Substring(0, dot) : progId) + ".exe";
        }

        // Beside the handler assembly, or in the folder above, where the pdfium search also
        // expects the application's _internal folder.
        private static string FindExecutable(string name)
        {
            string dir = Pdfium.AssemblyDirectory();
            foreach (string candidate in new[] { Path.Combine(dir, name), Path.Combine(dir, "..", name) })
            {
                string full = Path.GetFullPath(candidate);
                if (File.Exists(full)) return full;
            }
            return null;
        }
    }
}

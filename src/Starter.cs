/*
 * Opens an HTML 3D viewer in the default browser and, when a model file is passed as the first
 * argument, preloads it. Main finds the viewer page next to the executable and checks the file. It
 * writes the file's bytes as Base64 into a script with a unique name in a temp subfolder. It then
 * writes a copy of the viewer page into that folder with script tags inserted before </head>, and
 * opens that copy. Any exception ends in an error dialog and exit code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

// Windows-Starter für den 3D Viewer (WinForms: Fehler werden als Dialog angezeigt).
// Öffnet den Viewer; per Übergabeparameter wird die Datei darin direkt geladen:
//   3D-Viewer-Starter.exe  "Anlage.step"
// "Öffnen mit" funktioniert genauso (Datei auf die EXE ziehen geht auch).
static class Starter {
    const string Caption = "3D Viewer V2.3 – Max Beispiel · viewer-projekt.example";
    /// <summary>
    /// The threshold is 300 MiB. The dialog shows the size in whole MiB by integer division, so
    /// 400,000,000 bytes reads as 381 MB.
    /// </summary>
    const long WarnBytes = 300L * 1024 * 1024;

    /// <summary>
    /// The first existing name wins, so the offline page is preferred when both are present.
    /// </summary>
    static readonly string[] ViewerNames = { "3D-Viewer-offline.html", "3D-Viewer.html" };

    [STAThread]
    static int Main(string[] args) {
        try {
            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string viewer = FindViewer(exeDir);
            if (viewer == null) {
                MessageBox.Show("Die Viewer-Datei wurde nicht gefunden.\n\nLege \"3D-Viewer-offline.html\" in denselben Ordner wie den Starter:\n" + exeDir,
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // keine Datei: einfach das Startmenü öffnen
            if (args.Length == 0 || string.IsNullOrEmpty(args[0])) {
                Open(viewer);
                return 0;
            }

            string file = args[0];
            if (!File.Exists(file)) {
                MessageBox.Show("Datei nicht gefunden:\n" + file, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            long size = new FileInfo(file).Length;
            if (size > WarnBytes &&
                MessageBox.Show("Die Datei ist " + (size / 1048576) + " MB groß. Das Öffnen kann lange dauern und viel Arbeitsspeicher brauchen.\n\nTrotzdem öffnen?",
                    Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                return 0;
            }

            string tmp = Path.Combine(Path.GetTempPath(), "Syberix3DViewer");
            Directory.CreateDirectory(tmp);
            // This runs before any new files are written, so leftovers older than a day from
            // earlier launches are removed first.
            CleanUp(tmp);
            // The time is only accurate to the second, so six hex characters of a GUID are added
            // to keep two launches in the same second from sharing names.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string dataJs = "autoload-" + stamp + ".js";
            WriteAutoload(Path.Combine(tmp, dataJs), file);

            string html = File.ReadAllText(viewer, Encoding.UTF8);
            int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (head < 0) throw new Exception("Viewer-Datei ist ungültig (kein </head>).");
            // The src is relative, so it resolves against the folder of the temp copy. That is why
            // the data script is written into the same folder.
            html = html.Insert(head, "<script src=\"" + dataJs + "\"></script>\n");

            // optionaler Ordner "occt" neben dem Starter: seine Adresse wird dem Viewer mitgegeben
            string occtDir = Path.Combine(exeDir, "occt");
            if (Directory.Exists(occtDir)) {
                // This is inserted at the same index, so it lands before the data script tag. The
                // trailing separator makes the URI end in '/' so it works as a folder base.
                html = html.Insert(head, "<script>window.__OCCT_BASE=\"" + JsEscape(new Uri(occtDir + Path.DirectorySeparatorChar).AbsoluteUri) + "\";</script>\n");
            }

            string outFile = Path.Combine(tmp, "viewer-" + stamp + ".html");
            File.WriteAllText(outFile, html, new UTF8Encoding(false));
            Open(outFile);
            return 0;
        } catch (Exception e) {
            MessageBox.Show("Fehler beim Öffnen:\n" + e.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static string FindViewer(string dir) {
        foreach (string n in ViewerNames) {
            string p = Path.Combine(dir, n);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // schreibt das Datei-Wrapperskript (Base64) — genug, damit die Datei beim Start automatisch lädt
    static void WriteAutoload(string path, string file) {
        using (FileStream fs = File.OpenRead(file))
        using (StreamWriter sw = new StreamWriter(path, false, new UTF8Encoding(false))) {
            sw.Write("window.__AUTOLOAD={name:\"" + JsEscape(Path.GetFileName(file)) + "\",data:\"");
            byte[] buf = new byte[3 * 1024 * 1024]; // Vielfaches von 3 → keine Base64-Lücken
            int n;
            // ReadFull fills the whole buffer except at end of file, so every chunk but the last
            // is a multiple of 3 bytes. This keeps Base64 padding out of the middle of the string.
            while ((n = ReadFull(fs, buf)) > 0) {
                sw.Write(Convert.ToBase64String(buf, 0, n));
            }
            sw.Write("\"};");
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full or
    /// Read returns 0.
    /// </summary>
    static int ReadFull(Stream s, byte[] buf) {
        int total = 0, n;
        while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
        return total;
    }

    // JavaScript-sicher kodieren: Steuerzeichen, < > und alles Nicht-ASCII (z.B. Umlaute) als \uXXXX
    static string JsEscape(string s) {
        StringBuilder sb = new StringBuilder();
        foreach (char c in s) {
            if (c == '\\' || c == '"') sb.Append('\\').Append(c);
            else if (c < 32 || c > 126 || c == '<' || c == '>') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static void CleanUp(string dir) {
        foreach (string f in Directory.GetFiles(dir)) {
            // Any file that can't be read or deleted, for example one still in use, is skipped
            // without error.
            try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) File.Delete(f); } catch { }
        }
    }

    static void Open(string path) {
        ProcessStartInfo psi = new ProcessStartInfo(path);
        // Mono's shell start tries to run the page itself and fails ("Access denied"), so Unix hands it to xdg-open.
        if (Environment.OSVersion.Platform == PlatformID.Unix) psi = new ProcessStartInfo("xdg-open", "\"" + path + "\"");
        psi.UseShellExecute = true;
        Process.Start(psi);
    }
}

/*
 * Installs, updates, launches and uninstalls a per-user copy of a browser-based training app. On a
 * normal run, Main calls Install to copy the running executable into BaseDir and create shortcuts.
 * It then calls Extract to unpack embedded "app/" resources next to it, and Launch to open the
 * extracted index.html. With the uninstall argument, Main instead removes the shortcuts and
 * schedules deletion of BaseDir. All of these steps share the same fixed paths built from BaseDir
 * and AppName.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Lanceur Windows "PC -> Ordinateur" de la formation ECU.
/// - Au premier lancement : extrait l'application depuis ses ressources embarquees vers
///   %LOCALAPPDATA%\FormationECU, et cree les raccourcis Bureau + Menu Demarrer
///   (plus une entree de desinstallation). Desinstallateur complet.
/// - Ensuite : ouvre la formation en fenetre applicative (Edge --app, sans barre
///   d'adresse), avec un profil dedie -> progression et mode avion conserves.
/// </summary>
internal static class Launcher
{
    /// <summary>
    /// Version is written to and compared with the app\.version marker, so changing it forces a
    /// full re-extraction; FileVer is compared with the file version of the installed executable to
    /// decide whether to overwrite it.
    /// </summary>
    private const string Version = "1.0.0";
    private const string FileVer = "1.0.0.0";
    private const string AppName = "R\u00e9paration de calculateurs";

    /// <summary>
    /// Everything the launcher creates lives under this per-user folder: the installed executable,
    /// the extracted content, the marker files and the browser profile.
    /// </summary>
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FormationECU");
    private static readonly string InstalledExe = Path.Combine(BaseDir, "FormationECU.exe");
    private static readonly string DesktopLnk = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
    private static readonly string StartDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);

    /// <summary>
    /// Windows Forms dialogs and the WScript.Shell COM object expect a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Only an exact first argument matches, as passed by the uninstall shortcut that
            // Install creates.
            if (args.Length > 0 && args[0] == "--desinstaller") { Uninstall(); return; }

            // Install runs before Extract so that the executable and shortcuts exist even if
            // extraction later fails.
            var firstInstall = Install();
            var index = Extract();
            // The browser is started before the welcome box, so the modal box does not hold up the
            // window.
            Launch(index);
            if (firstInstall)
            {
                MessageBox.Show("R\u00e9paration de calculateurs est install\u00e9.\n\n" +
                    "Un raccourci a \u00e9t\u00e9 cr\u00e9\u00e9 sur le Bureau et dans le menu D\u00e9marrer.\n" +
                    "Les vid\u00e9os n\u00e9cessitent une connexion Internet ; le reste fonctionne hors ligne.\n" +
                    "Pour d\u00e9sinstaller : menu D\u00e9marrer > " + AppName + " > D\u00e9sinstaller.\n\n" +
                    "atelier-formation.example", AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception e)
        {
            // Any exception from install, extraction or launch lands here and is shown by its
            // message; nothing already done is rolled back.
            MessageBox.Show("Impossible de d\u00e9marrer l'application :\n" + e.Message, AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Premier lancement : extrait l'app + raccourcis. Retourne true si premier lancement.</summary>
    private static bool Install()
    {
        Directory.CreateDirectory(BaseDir);
        var self = Assembly.GetExecutingAssembly().Location;
        // This is measured before any copy, so it is true only when the installed executable was
        // absent at the start of this run.
        bool firstInstall = !File.Exists(InstalledExe);
        // Premiere installation, ou mise a jour du lanceur.
        if (!string.Equals(Path.GetFullPath(self), InstalledExe, StringComparison.OrdinalIgnoreCase))
        {
            string instVer = File.Exists(InstalledExe)
                ? FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion : null;
            if (instVer != FileVer)
                File.Copy(self, InstalledExe, true);
        }
        // Raccourci Bureau : cree une seule fois, puis respecte la suppression.
        var fiBureau = Path.Combine(BaseDir, ".raccourci-bureau");
        // Only the marker's existence is checked; the Version text written into it is never read
        // back.
        if (!File.Exists(fiBureau))
        {
            CreateShortcut(DesktopLnk, InstalledExe, "", AppName + " \u2013 formation (atelier-formation.example)");
            File.WriteAllText(fiBureau, Version);
        }
        // The Start menu shortcuts are rewritten on every run, so they reappear if deleted and
        // always point at InstalledExe.
        Directory.CreateDirectory(StartDir);
        CreateShortcut(Path.Combine(StartDir, AppName + ".lnk"), InstalledExe, "", AppName);
        CreateShortcut(Path.Combine(StartDir, "D\u00e9sinstaller " + AppName + ".lnk"),
            InstalledExe, "--desinstaller", "D\u00e9sinstaller " + AppName);
        return firstInstall;
    }

    /// <summary>Extrait les fichiers embarques vers BaseDir\app (cle par version).</summary>
    private static string Extract()
    {
        var appDir = Path.Combine(BaseDir, "app");
        var fiVer = Path.Combine(appDir, ".version");
        // The whole folder is wiped before unpacking, so files dropped from a newer build do not
        // linger.
        if (!File.Exists(fiVer) || File.ReadAllText(fiVer) != Version)
        {
            if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
            Directory.CreateDirectory(appDir);
            var asm = Assembly.GetExecutingAssembly();
            var root = Path.GetFullPath(appDir) + Path.DirectorySeparatorChar;
            foreach (var res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith("app/")) continue;
                // Strips the "app/" prefix, so "app/css/site.css" becomes css\site.css under
                // appDir.
                var rel = res.Substring(4).Replace('/', Path.DirectorySeparatorChar);
                var target = Path.GetFullPath(Path.Combine(appDir, rel));
                // Resources whose resolved path falls outside appDir, such as "app/../x", are
                // skipped.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var s = asm.GetManifestResourceStream(res))
                using (var f = File.Create(target))
                    s.CopyTo(f);
            }
            // The marker is written only after every file is copied, so an interrupted extraction
            // is redone on the next launch.
            File.WriteAllText(fiVer, Version);
        }
        // This path is returned whether or not an index.html resource was actually embedded.
        return Path.Combine(appDir, "index.html");
    }

    /// <summary>Ouvre la formation : fenetre application Edge, avec profil dedie.</summary>
    private static void Launch(string index)
    {
        var uri = new Uri(index).AbsoluteUri;
        var edge = FindEdge();
        if (edge != null)
        {
            // The dedicated user-data-dir under BaseDir keeps the app's browser storage apart from
            // the user's normal profile. It is deleted along with BaseDir on uninstall.
            var psi = new ProcessStartInfo(edge,
                "--app=\"" + uri + "\" --user-data-dir=\"" + Path.Combine(BaseDir, "profile") +
                "\" --no-first-run --no-default-browser-check --disable-sync --disable-extensions --disable-features=Translate --window-size=1280,860");
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        else
        {
            // Fallback when Edge is not found: the shell opens the file with its default handler,
            // without the dedicated profile.
            var psi = new ProcessStartInfo(index);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
    }

    /// <summary>Desinstallation complete : raccourcis, menu Demarrer, application.</summary>
    private static void Uninstall()
    {
        var rep = MessageBox.Show(
            "D\u00e9sinstaller " + AppName + " ?\n\nLes raccourcis, l'application et votre progression seront supprim\u00e9s.",
            AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (rep != DialogResult.Yes) return;
        // Failures here are swallowed so that uninstall continues with the remaining steps.
        try { if (File.Exists(DesktopLnk)) File.Delete(DesktopLnk); } catch { }
        try { if (Directory.Exists(StartDir)) Directory.Delete(StartDir, true); } catch { }
        MessageBox.Show(AppName + " a \u00e9t\u00e9 d\u00e9sinstall\u00e9.", AppName,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Suppression du dossier applicatif apres la sortie du processus : on
        // detache un cmd qui attend la fin de celui-ci, puis supprime.
        var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + BaseDir + "\"");
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>Cree un raccourci .lnk via WScript.Shell.</summary>
    private static void CreateShortcut(string lnkPath, string target, string arguments, string description)
    {
        // The shell object is created from its ProgID and driven through reflection; any COM
        // failure throws back to the caller.
        var t = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(t);
        var sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
        var st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { arguments });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
        // ",0" selects the first icon resource of the target executable.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
        // Save writes the .lnk file and replaces any existing file at lnkPath.
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    /// <summary>
    /// Returns the first existing path of the two fixed Edge locations, or null so that Launch
    /// falls back to the shell.
    /// </summary>
    private static string FindEdge()
    {
        var paths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
        };
        foreach (var p in paths)
            if (File.Exists(p)) return p;
        return null;
    }
}

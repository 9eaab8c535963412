// Stand-in for the parts of Windows that Mono lacks: COM's WScript.Shell, the Start-menu and
// Program Files folders, the Desktop folder and PATH. Starts the given launcher inside its process:
//   Windows.exe <launcher.exe> [arguments]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

public static class Program
{
    private static string stubs;

    private static void Main(string[] args)
    {
        var exeDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        Prepare(Path.Combine(exeDir, "..", "..", "..", ".."));
        Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, new object[] { args.Skip(1).ToArray() });
    }

    /// <summary>Patches Mono, creates the Desktop folder and puts stubsDir first on PATH.</summary>
    public static void Prepare(string stubsDir)
    {
        stubs = Path.GetFullPath(stubsDir);
        var harmony = new Harmony("stubs.windows");
        harmony.Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string) }),
            prefix: new HarmonyMethod(typeof(Program), nameof(GetTypeFromProgID)));
        harmony.Patch(typeof(Environment).GetMethod("GetFolderPath", new[] { typeof(Environment.SpecialFolder) }),
            postfix: new HarmonyMethod(typeof(Program), nameof(GetFolderPath)));
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static bool GetTypeFromProgID(string progID, ref Type __result)
    {
        if (progID != "WScript.Shell") return true;
        __result = typeof(WshShell);
        return false;
    }

    private static void GetFolderPath(Environment.SpecialFolder folder, ref string __result)
    {
        if (__result != "") return;
        if (folder == Environment.SpecialFolder.Programs)
            __result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs");
        else if (folder == Environment.SpecialFolder.ProgramFiles || folder == Environment.SpecialFolder.ProgramFilesX86)
            __result = Path.Combine(stubs, "Program Files");
    }
}

/// <summary>WScript.Shell: makes shortcuts.</summary>
public class WshShell
{
    public WshShortcut CreateShortcut(string path)
    {
        return new WshShortcut { Path = path };
    }
}

/// <summary>A shortcut: Save writes its properties, one a line, into the file at Path.</summary>
public class WshShortcut
{
    internal string Path;
    public string TargetPath { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }

    public void Save()
    {
        File.WriteAllLines(Path, new[]
        {
            "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory,
            "IconLocation=" + IconLocation, "Description=" + Description,
        });
    }
}

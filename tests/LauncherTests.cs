using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the launcher in this process, through the Windows stand-in, in a temporary home.</summary>
public class LauncherTests
{
    /// <summary>
    /// Four levels above the test output directory; src, stubs and tests are looked up under it.
    /// </summary>
    private static readonly string Source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "FormationECU.Tests");
    private static readonly string Data = Path.Combine(Root, "data");
    private static readonly string Config = Path.Combine(Root, "config");
    private static readonly string BaseDir = Path.Combine(Data, "FormationECU");
    private static readonly string InstalledExe = Path.Combine(BaseDir, "FormationECU.exe");
    private static readonly string Index = Path.Combine(BaseDir, "app", "index.html");
    /// <summary>
    /// Lies in Root/Bureau, the Desktop folder declared in user-dirs.dirs by the static
    /// constructor.
    /// </summary>
    private static readonly string DesktopLnk = Path.Combine(Root, "Bureau", "R\u00e9paration de calculateurs.lnk");
    private static readonly string StartDir = Path.Combine(Config, "Microsoft", "Windows", "Start Menu", "Programs", "R\u00e9paration de calculateurs");
    private static readonly string EdgeArgs = Path.Combine(Config, "chromium.args");
    private static readonly MethodInfo EntryPoint;

    static LauncherTests()
    {
        // Starts each test run from an empty root.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Config);
        // Must exist, with XDG_CONFIG_HOME set, before Prepare, because Prepare creates the
        // Desktop folder it resolves to.
        File.WriteAllText(Path.Combine(Config, "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"" + Path.Combine(Root, "Bureau") + "\"\n");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        // Prepare later prepends stubs as well, so PATH ends up as stubs, then tests, then the old
        // PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Source, "tests") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Program.Prepare(Path.Combine(Source, "stubs"));
        // Loaded once by name; each test invokes this entry point afresh.
        EntryPoint = Assembly.Load("FormationECU").EntryPoint;
    }

    /// <summary>
    /// Config is kept because it holds user-dirs.dirs, and only its Microsoft subtree is removed.
    /// File.Delete does nothing on a missing file, since Bureau and Config already exist.
    /// </summary>
    public LauncherTests()
    {
        foreach (var dir in new[] { Data, Path.Combine(Config, "Microsoft") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.Delete(DesktopLnk);
        File.Delete(EdgeArgs);
    }

    /// <summary>Runs the launcher, answers each message box and returns their texts.</summary>
    private static List<string> Run(DialogResult answer, params string[] args)
    {
        var boxes = new List<string>();
        // The box text is read by reflection from the private msgbox_text field of the nested
        // MessageBoxForm type.
        var text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // The timer only ticks while a message loop runs, that is, while a box is shown.
            // Setting DialogResult closes the modal box, and ToList snapshots OpenForms before it
            // changes.
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.DialogResult == DialogResult.None).ToList())
                {
                    boxes.Add((string)text.GetValue(box));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            // Runs synchronously, so every box has been answered by the time this returns.
            EntryPoint.Invoke(null, new object[] { args });
        }
        return boxes;
    }

    private static string[] EdgeArguments()
    {
        // Waits at most 100 × 100 ms = 10 s; if the file never appears, ReadAllLines throws and
        // the test fails.
        for (var i = 0; i < 100 && !File.Exists(EdgeArgs); i++) Thread.Sleep(100);
        return File.ReadAllLines(EdgeArgs);
    }

    [Fact]
    public void FirstLaunchInstallsExtractsAndOpens()
    {
        var boxes = Run(DialogResult.OK);

        Assert.True(File.Exists(InstalledExe));
        Assert.True(File.Exists(DesktopLnk));
        Assert.True(File.Exists(Path.Combine(BaseDir, ".raccourci-bureau")));
        Assert.True(File.Exists(Path.Combine(StartDir, "R\u00e9paration de calculateurs.lnk")));
        Assert.Contains("Arguments=--desinstaller",
            File.ReadAllLines(Path.Combine(StartDir, "D\u00e9sinstaller R\u00e9paration de calculateurs.lnk")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Source, "src", "app", "index.html")), File.ReadAllBytes(Index));
        var edge = EdgeArguments();
        Assert.Contains("--app=" + new Uri(Index).AbsoluteUri, edge);
        Assert.Contains("--user-data-dir=" + Path.Combine(BaseDir, "profile"), edge);
        // Exactly one box is expected on a first install.
        Assert.StartsWith("R\u00e9paration de calculateurs est install\u00e9.", Assert.Single(boxes));
    }

    [Fact]
    public void NextLaunchOpensAgainWithoutRemakingTheDeletedDesktopShortcut()
    {
        Run(DialogResult.OK);
        EdgeArguments();
        File.Delete(EdgeArgs);
        File.Delete(DesktopLnk);
        Directory.Delete(StartDir, true);

        // The mixed-case argument must not trigger uninstalling: the launcher shows no box and
        // opens normally.
        Assert.Empty(Run(DialogResult.OK, "--Desinstaller"));

        Assert.False(File.Exists(DesktopLnk));
        Assert.True(File.Exists(Path.Combine(StartDir, "R\u00e9paration de calculateurs.lnk")));
        Assert.Contains("--app=" + new Uri(Index).AbsoluteUri, EdgeArguments());
    }

    [Fact]
    public void UninstallAsksThenRemovesEverything()
    {
        Run(DialogResult.OK);

        // Answering No to the question must leave the installation as it was.
        Assert.StartsWith("D\u00e9sinstaller R\u00e9paration de calculateurs ?", Assert.Single(Run(DialogResult.No, "--desinstaller")));
        Assert.True(File.Exists(DesktopLnk));
        Assert.True(Directory.Exists(StartDir));
        Assert.True(File.Exists(InstalledExe));

        // Answering Yes gives two boxes: the question, then the confirmation.
        var boxes = Run(DialogResult.Yes, "--desinstaller");
        Assert.Equal(2, boxes.Count);
        Assert.Equal("R\u00e9paration de calculateurs a \u00e9t\u00e9 d\u00e9sinstall\u00e9.", boxes[1]);
        Assert.False(File.Exists(DesktopLnk));
        Assert.False(Directory.Exists(StartDir));
        // BaseDir may still exist after Run returns, so the test polls for up to 10 s.
        for (var i = 0; i < 100 && Directory.Exists(BaseDir); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(BaseDir));
    }

    [Fact]
    public void FailureShowsTheReason()
    {
        Directory.CreateDirectory(Data);
        // A file named like BaseDir blocks creation of the folder, which forces a failure.
        File.WriteAllText(BaseDir, "");

        Assert.StartsWith("Impossible de d\u00e9marrer l'application :\n", Assert.Single(Run(DialogResult.OK)));
    }

    [Fact]
    public void ExtractionHappensOnlyWhenTheVersionChanges()
    {
        Run(DialogResult.OK);
        var extra = Path.Combine(BaseDir, "app", "ancien.html");
        File.WriteAllText(extra, "");
        File.Delete(Index);

        Run(DialogResult.OK);
        Assert.True(File.Exists(extra));
        Assert.False(File.Exists(Index));

        // A different version string forces a fresh extraction, which removes the extra file and
        // restores index.html.
        File.WriteAllText(Path.Combine(BaseDir, "app", ".version"), "0.9");
        Run(DialogResult.OK);
        Assert.False(File.Exists(extra));
        Assert.True(File.Exists(Index));
    }

    [Fact]
    public void InstalledLauncherOfAnotherVersionIsReplaced()
    {
        Directory.CreateDirectory(BaseDir);
        // The stale copy's bytes differ from the running launcher, so it must be overwritten.
        File.WriteAllText(InstalledExe, "ancien");

        Run(DialogResult.OK);

        Assert.Equal(File.ReadAllBytes(EntryPoint.Module.Assembly.Location), File.ReadAllBytes(InstalledExe));
    }
}

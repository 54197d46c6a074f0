/*
 * Runs the Smart Ticker setup program from xUnit against a throwaway temp folder and a test-only
 * uninstall registry key, then checks the files, shortcuts, registry values and log it leaves
 * behind. Each test gets a fresh instance: the constructor clears StSetup's shared static fields
 * and points ProgramFiles at the stubs folder, and Dispose deletes the key and the temp root.
 * Silent runs go through StSetup.Main via Setup, which always adds /TESTROOT and /LOG. Wizard
 * tests instead set TestRoot and LogPath directly and drive SetupForm through its controls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share StSetup's static fields and the one test Apps entry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Edge is the stand-in under stubs/, found through FindEdge's Program Files fallback; the test
// command sets MONO_IOMAP=all for its backslashes and gives a display for the wizard.
public class SetupTests : IDisposable {
    private const string TestKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SmartTickerDesktop_Test";
    private readonly string root = Path.Combine(Path.GetTempPath(), "st-test-" + Guid.NewGuid().ToString("N"));
    private string LogFile { get { return Path.Combine(root, "logs", "setup.log"); } }
    private string Profile { get { return Path.Combine(StSetup.Dir, "profile"); } }

    public SetupTests() {
        // Clears the statics left by earlier tests, so each run works them out again from its own
        // arguments.
        StSetup.TestRoot = StSetup.LogPath = StSetup.SelfPath = StSetup.Edge = null;
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(dir, "stubs"));
        // Unsets the x86 variable, so these variables only lead to the stubs folder.
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
    }

    public void Dispose() {
        // Passing false means no exception when a test never created the key.
        Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private int Setup(params string[] args) {
        // Adds the sandbox arguments after the caller's, so every run installs under root and logs
        // to LogFile.
        return StSetup.Main(args.Concat(new[] { "/TESTROOT=" + root, "/LOG=" + LogFile }).ToArray());
    }

    private static T Find<T>(Form f, string text) where T : Control {
        // Single throws when zero or several controls match, so a bare Find call also asserts that
        // exactly one such control exists.
        return f.Controls.OfType<T>().Single(c => c.Text == text);
    }

    // Clicks the wizard's Install or Update button and returns the shown form. The opened stand-in
    // Edge writes into the profile on its own, so only a test that waits for it opens the app.
    private static SetupForm RunWizard(string heading, string button, bool open) {
        SetupForm f = new SetupForm();
        f.Show();
        // The result is discarded; the lookup only confirms the wizard opened in the expected
        // install or update mode.
        Find<Label>(f, heading);
        Find<CheckBox>(f, "Shortcut on the Desktop").Checked = false;
        Find<CheckBox>(f, "Open when setup finishes").Checked = open;
        Find<Button>(f, button).PerformClick();
        return f;
    }

    [Fact]
    public void SilentInstallWithoutEdgeFailsAndLogsIt() {
        string none = Directory.CreateDirectory(Path.Combine(root, "no-programs")).FullName;
        // With ProgramFiles on an empty folder, FindEdge has nothing to fall back on, and Main is
        // expected to return 1.
        Environment.SetEnvironmentVariable("ProgramFiles", none);
        Assert.Equal(1, Setup("/S"));
        Assert.Contains("Microsoft Edge was not found", File.ReadAllText(LogFile));
        Assert.False(StSetup.IsInstalled());
    }

    [Fact]
    public void TestRootThatCannotBeMadeFullGives87() {
        // The NUL character makes the root unusable as a path, and Main is expected to return 87.
        Assert.Equal(87, StSetup.Main(new[] { "/S", "/TESTROOT=bad\0root", "/LOG=" + LogFile }));
    }

    [Fact]
    public void SilentInstallWritesFilesShortcutsAndAppsEntry() {
        Assert.Equal(0, Setup("/S"));
        string dir = StSetup.Dir, un = Path.Combine(dir, "Smart Ticker Setup.exe");
        // The file name is passed as the failure message, so a failure shows which file is
        // missing.
        foreach (string f in new[] { "icon.ico", "Smart Ticker Setup.exe", "install.ps1" }) Assert.True(File.Exists(Path.Combine(dir, f)), f);
        Assert.Contains("--user-data-dir=\"" + Profile + "\"", StSetup.EdgeArgs);
        foreach (string lnk in new[] { StSetup.StartLnk, StSetup.DeskLnk }) {
            string[] lines = File.ReadAllLines(lnk);
            Assert.Contains("TargetPath=" + StSetup.Edge, lines);
            Assert.Contains("Arguments=" + StSetup.EdgeArgs, lines);
        }
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(TestKey)) {
            // The quoted TESTROOT is part of the stored command, so an uninstall started from
            // Settings works on the same sandbox.
            Assert.Equal("\"" + un + "\" /UNINSTALL \"/TESTROOT=" + root + "\"", k.GetValue("UninstallString"));
            Assert.EndsWith(" /S", (string)k.GetValue("QuietUninstallString"));
            // Counts top-level files only and uses integer KB; for example, 3000 + 2000 bytes
            // gives 4.
            Assert.Equal((int)(Directory.GetFiles(dir).Sum(f => new FileInfo(f).Length) / 1024), k.GetValue("EstimatedSize"));
        }
        string log = File.ReadAllText(LogFile);
        foreach (string step in new[] { "Copying files...", "Creating shortcuts...", "Registering in Settings > Apps...", "is installed." }) Assert.Contains(step, log);
    }

    [Fact]
    public void SilentUninstallRemovesEverything() {
        Assert.Equal(0, Setup("/S"));
        // Creates the profile so the test shows that uninstall removes user data together with
        // Dir.
        Directory.CreateDirectory(Profile);
        Assert.Equal(0, Setup("/UNINSTALL", "/S"));
        Assert.False(File.Exists(StSetup.StartLnk));
        Assert.False(File.Exists(StSetup.DeskLnk));
        Assert.False(StSetup.IsInstalled());
        Assert.False(Directory.Exists(StSetup.Dir));
    }

    [Fact]
    public void WizardInstallsAndOpensTheApp() {
        // The wizard never goes through Main, so the sandbox paths are set on the statics
        // directly.
        StSetup.TestRoot = root;
        StSetup.LogPath = LogFile;
        using (SetupForm f = RunWizard("Install Smart Ticker", "Install", true)) {
            Assert.True(f.Installed);
            Assert.True(File.Exists(StSetup.StartLnk));
            Assert.False(File.Exists(StSetup.DeskLnk));
            Find<Button>(f, "Close");
            // The stand-in Edge runs on its own and makes the profile when it starts.
            string opened = Path.Combine(Profile, "opened.txt");
            // Polls for up to 100 × 100 ms and requires a non-empty file, since the file can
            // appear before its text is written.
            for (int i = 0; i < 100 && !(File.Exists(opened) && new FileInfo(opened).Length > 0); i++) Thread.Sleep(100);
            Assert.Equal(StSetup.Url, File.ReadAllText(opened).Trim());
        }
    }

    [Fact]
    public void UpdateKeepsTheProfileAndRemovesAnUntickedDesktopShortcut() {
        Assert.Equal(0, Setup("/S"));
        Assert.True(File.Exists(StSetup.DeskLnk));
        // Stands for sign-in data that an update must leave untouched.
        string signIn = Path.Combine(Directory.CreateDirectory(Profile).FullName, "Cookies");
        File.WriteAllText(signIn, "signed in");
        using (SetupForm f = RunWizard("Update Smart Ticker", "Update", false)) {
            Assert.True(f.Installed);
            // The desktop box was unticked in RunWizard, so the update must delete the shortcut
            // the silent install created.
            Assert.False(File.Exists(StSetup.DeskLnk));
            Assert.Equal("signed in", File.ReadAllText(signIn));
        }
    }

    [Fact]
    public void FindEdgeTakesAppPathsBeforeProgramFiles() {
        const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
        string edge = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Edge Dir")).FullName, "msedge.exe");
        File.WriteAllText(edge, "");
        Environment.SetEnvironmentVariable("ST_TEST_ROOT", root);
        try {
            // The default value holds a quoted path with an environment variable and forward
            // slashes, and FindEdge must resolve it to the same file.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(appPaths)) k.SetValue("", "\"%ST_TEST_ROOT%/Edge Dir/msedge.exe\"");
            Assert.Equal(edge, StSetup.FindEdge());
        } finally { Registry.CurrentUser.DeleteSubKeyTree(appPaths, false); }
    }

    [Fact]
    public void AppImageIsTheLargestPngEntryOfTheIcon() {
        // The image is expected to be 256 × 256.
        using (System.Drawing.Image im = StSetup.AppImage()) Assert.Equal(new System.Drawing.Size(256, 256), im.Size);
    }
}

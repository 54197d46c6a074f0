using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share StSetup's static fields and the one test Apps entry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests : IDisposable {
    private readonly string root = Path.Combine(Path.GetTempPath(), "st-test-" + Guid.NewGuid().ToString("N"));
    private string LogFile { get { return Path.Combine(root, "logs", "setup.log"); } }

    public SetupTests() {
        StSetup.TestRoot = StSetup.LogPath = StSetup.SelfPath = StSetup.Edge = null;
    }

    public void Dispose() {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SmartTickerDesktop_Test", false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void SilentInstallWithoutEdgeFailsAndLogsIt() {
        string none = Directory.CreateDirectory(Path.Combine(root, "no-programs")).FullName;
        Environment.SetEnvironmentVariable("ProgramFiles", none);
        Environment.SetEnvironmentVariable("ProgramFiles(x86)", none);
        Assert.Equal(1, StSetup.Main(new[] { "/S", "/TESTROOT=" + root, "/LOG=" + LogFile }));
        Assert.Contains("Microsoft Edge was not found", File.ReadAllText(LogFile));
        Assert.False(StSetup.IsInstalled());
    }

    [Fact]
    public void TestRootThatCannotBeMadeFullGives87() {
        Assert.Equal(87, StSetup.Main(new[] { "/S", "/TESTROOT=bad\0root", "/LOG=" + LogFile }));
    }
}

/*
 * Installs a web app for the current Windows user as a Microsoft Edge app window, or removes it
 * again, either through a small wizard or silently from the command line. Main parses the switches
 * into the shared static fields TestRoot and LogPath. Every path, registry and log helper reads
 * those fields afterwards, so they must be set before any other call. Install finds Edge, fills
 * the install folder, creates shortcuts that start Edge with EdgeArgs, and registers an uninstall
 * entry under HKCU whose command runs this same program with /UNINSTALL. Uninstall reverses these
 * steps, and when it runs from inside the install folder it leaves deleting that folder to a
 * delayed hidden cmd.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

public static class StSetup {
    public const string Version     = "2.2.0";
    public const string AppName     = "Smart Ticker";                // folder name and shortcut name
    public const string KeyBase     = "SmartTickerDesktop";
    /// <summary>
    /// Edge opens this address in app mode through EdgeArgs.
    /// </summary>
    public const string Url         = "https://trading.example/web/?view=desktop";
    /// <summary>
    /// Passed as the value of Edge's --window-size switch, width first and height second.
    /// </summary>
    public const string WindowSize  = "1440,900";
    public const string ShortcutDescription = "Smart Ticker trading terminal";
    public const string UninstallerName     = "Smart Ticker Setup.exe";
    /// <summary>
    /// Prefix of the default silent log name; Main appends the version, an optional _uninstall and
    /// .log.
    /// </summary>
    public const string LogName     = "SmartTicker_Setup_";
    public const string Blurb       = "The Smart Ticker trading terminal in its own window.";

    /// <summary>
    /// When set, the install folder and both shortcut folders move under it and the registry key
    /// name gains _Test, so a test run does not touch the real installation.
    /// </summary>
    public static string TestRoot;                                   // set in main from /TESTROOT=
    /// <summary>
    /// Null means logging is off; Log checks this on every call.
    /// </summary>
    public static string LogPath;
    /// <summary>
    /// When non-empty, Self returns it instead of the assembly location.
    /// </summary>
    public static string SelfPath;
    /// <summary>
    /// OpenApp fills it on demand when it is still null.
    /// </summary>
    public static string Edge;                                       // resolved browser path (setup only)

    /// <summary>
    /// Serializes appends to the log file across threads.
    /// </summary>
    private static readonly object LogLock = new object();

    // ------------------------------------------------------------ paths
    private static string LocalBase { get { return TestRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
    /// <summary>
    /// The install folder, which CheckDir validates before Install writes to it or Uninstall
    /// deletes it.
    /// </summary>
    public static string Dir      { get { return Path.Combine(LocalBase, AppName); } }
    public static string ProgramsDir { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Programs) : Path.Combine(TestRoot, "Programs"); } }
    public static string DesktopDir  { get { return TestRoot == null ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : Path.Combine(TestRoot, "Desktop"); } }
    public static string StartLnk { get { return Path.Combine(ProgramsDir, AppName + ".lnk"); } }
    public static string DeskLnk  { get { return Path.Combine(DesktopDir, AppName + ".lnk"); } }
    /// <summary>
    /// With a test root the key becomes KeyBase_Test, so test and real entries stay apart in
    /// Settings &gt; Apps.
    /// </summary>
    public static string KeyName  { get { return KeyBase + (TestRoot == null ? "" : "_Test"); } }
    public static string RegKey   { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyName; } }
    public static string EdgeArgs {
        // --app opens the address in a window without browser controls. --user-data-dir gives the
        // app its own profile inside the install folder, so deleting that folder also deletes the
        // saved sign-in.
        get { return "--app=\"" + Url + "\" --user-data-dir=\"" + Path.Combine(Dir, "profile") + "\" --no-first-run --window-size=" + WindowSize; }
    }
    // The file of this very process.
    private static string Self {
        get {
            // Otherwise falls back to the assembly location. If that throws, the result is null,
            // which Install reports as a missing own file and which SamePath and IsInside treat as
            // no match.
            if (!string.IsNullOrEmpty(SelfPath)) return SelfPath;
            try { return typeof(StSetup).Assembly.Location; } catch { return null; }
        }
    }

    // ------------------------------------------------------------ entry point
    [STAThread]
    public static int Main(string[] args) {
        // Switches are matched without case and unknown ones are ignored. A later /LOG= or
        // /TESTROOT= replaces an earlier one.
        bool silent = false, uninstall = false;
        foreach (string a in args) {
            // arg keeps the original case for path values, and lower is used only to match switches.
            // Substring 5 and 10 are the lengths of "/log=" and "/testroot=".
            string arg = a.Trim(), lower = arg.ToLowerInvariant();
            if (lower == "/s" || lower == "-s" || lower == "/silent" || lower == "/quiet")      silent = true;
            else if (lower == "/uninstall" || lower == "-uninstall")                            uninstall = true;
            else if (lower.StartsWith("/log="))                                                 LogPath = arg.Substring(5).Trim('"');
            else if (lower.StartsWith("/testroot="))                                            TestRoot = arg.Substring(10).Trim('"');
        }
        // An empty /TESTROOT= counts as absent. Otherwise variables such as %TEMP% are expanded
        // and the trailing backslash is stripped, so joined paths and the registry values stay
        // uniform.
        if (string.IsNullOrEmpty(TestRoot)) TestRoot = null;
        else {
            try { TestRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(TestRoot)).TrimEnd('\\'); }
            catch (Exception e) {
                if (!silent) MessageBox.Show("Bad /TESTROOT: " + e.Message, AppName + " Setup");
                return 87; // ERROR_INVALID_PARAMETER
            }
        }
        // Silent runs always log. Without /LOG= the file goes to the temp folder, named LogName +
        // "2.2.0_uninstall.log" for a silent uninstall.
        if (string.IsNullOrEmpty(LogPath) && silent) LogPath = Path.Combine(Path.GetTempPath(), LogName + Version + (uninstall ? "_uninstall" : "") + ".log");
        // If the path cannot be resolved or its folder cannot be created, logging is switched off
        // instead of the setup failing.
        if (!string.IsNullOrEmpty(LogPath)) {
            try {
                LogPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(LogPath));
                string logDir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(logDir)) Directory.CreateDirectory(logDir);
            } catch { LogPath = null; }
        }
        Log("==== " + AppName + " " + Version + " Setup" + (uninstall ? " (uninstall)" : "") + (silent ? " (silent)" : "") + (TestRoot == null ? "" : " (test root " + TestRoot + ")"));
        Log("Command line: " + Environment.CommandLine);
        Log("User: " + Environment.UserName + "  OS: " + Environment.OSVersion + "  64-bit process: " + Environment.Is64BitProcess);
        Log("Install folder: " + Dir);
        // Visual styles are only prepared when a window may be shown.
        if (!silent) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
        int code;
        try {
            // Uninstall takes precedence over silent, and a silent install always asks for the
            // Desktop shortcut.
            if (uninstall)   code = Uninstall(silent);
            else if (silent) { Install(true, null); code = 0; }
            else {
                SetupForm f = new SetupForm();
                Application.Run(f);
                // The wizard reports success through Installed; closing it without a finished
                // install gives 1602.
                code = f.Installed ? 0 : 1602; // ERROR_INSTALL_USEREXIT
            }
        } catch (Exception e) {
            // Any exception from the chosen path becomes exit code 1, after being logged and, in
            // GUI runs, shown in a message box.
            Log("ERROR: " + e.GetType().Name + ": " + e.Message);
            if (!silent) MessageBox.Show(e.Message, AppName + " " + Version + " Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            code = 1;
        }
        Log("Exit code: " + code);
        return code;
    }

    public static void Log(string msg) {
        if (LogPath == null) return;
        // Each line carries a millisecond timestamp. Write failures are swallowed so that logging
        // never stops the setup.
        try { lock (LogLock) { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine); } } catch { }
    }

    public static byte[] Res(string name) {
        // Resources are looked up by their plain manifest name, such as icon.ico. A missing one
        // throws a message asking the user to download the setup again.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (s == null) throw new Exception("The setup is damaged (missing " + name + "). Download it again.");
            using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
    }

    // ------------------------------------------------------------ paths helpers
    private static string Norm(string p) { return Path.GetFullPath(p.Trim().Trim('"')).TrimEnd('\\'); }
    /// <summary>
    /// Both paths are trimmed, unquoted, made absolute and stripped of a trailing backslash, then
    /// compared without case. Empty or unparsable paths count as different.
    /// </summary>
    private static bool SamePath(string a, string b) {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try { return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }
    private static bool IsInside(string file, string dir) {
        if (string.IsNullOrEmpty(file) || string.IsNullOrEmpty(dir)) return false;
        // The added backslash keeps a sibling folder from matching: with dir C:\A\App,
        // C:\A\App\x.exe is inside but C:\A\AppX\x.exe is not.
        try { return Norm(file).StartsWith(Norm(dir) + "\\", StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }
    private static void RegSet(RegistryKey k, string name, object value, RegistryValueKind kind) {
        k.SetValue(name, value, kind);
        Log("  registry " + name + " = " + value);
    }
    private static void WriteRetry(string path, byte[] data) {
        // Makes up to 11 attempts, 400 ms apart. Only IO and access errors are retried, and the
        // attempt with i = 10 throws, so a locked file delays the failure by about 4 seconds.
        for (int i = 0; ; i++) {
            try { File.WriteAllBytes(path, data); Log("  wrote " + path + " (" + data.Length + " bytes)"); return; }
            catch (Exception e) {
                if ((!(e is IOException) && !(e is UnauthorizedAccessException)) || i >= 10) throw new IOException("Cannot write " + path + " (" + e.Message + ")");
                Thread.Sleep(400);
            }
        }
    }
    private static void CopyRetry(string from, string to) {
        // Follows the same retry rule as WriteRetry; the target is overwritten and its size is
        // read back for the log.
        for (int i = 0; ; i++) {
            try { File.Copy(from, to, true); Log("  wrote " + to + " (" + new FileInfo(to).Length + " bytes, copy of this setup)"); return; }
            catch (Exception e) {
                if ((!(e is IOException) && !(e is UnauthorizedAccessException)) || i >= 10) throw new IOException("Cannot write " + to + " (" + e.Message + ")");
                Thread.Sleep(400);
            }
        }
    }

    // ------------------------------------------------------------ shortcuts (late COM binding - no reference assemblies)
    private static void Shortcut(string lnk, string target, string args, string workDir, string icon) {
        // Late binding through the ProgID, so no interop assembly is needed. Where the runtime has
        // no COM (Mono), the class WScript.Shell of an assembly WScript stands in; on Windows
        // nothing changes.
        Type t;
        // Only NotImplementedException leads to the fallback lookup. A null type from either
        // lookup stops with an error.
        try { t = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { t = Type.GetType("WScript.Shell, WScript"); }
        if (t == null) throw new Exception("WScript.Shell is not available.");
        // Both COM objects are released in finally even when setting a property or Save fails, and
        // the log line is written only after Save has succeeded.
        object shell = Activator.CreateInstance(t), sc = null;
        try {
            sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("Arguments",        BindingFlags.SetProperty, null, sc, new object[] { args });
            st.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, sc, new object[] { icon });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            st.InvokeMember("Description",      BindingFlags.SetProperty, null, sc, new object[] { ShortcutDescription });
            // Nothing reaches the disk before Save; CreateShortcut only prepares the object for
            // lnk.
            st.InvokeMember("Save",             BindingFlags.InvokeMethod, null, sc, null);
        } finally {
            if (sc != null && Marshal.IsComObject(sc)) Marshal.ReleaseComObject(sc);
            if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
        Log("  shortcut " + lnk + " -> " + target + " " + args);
    }

    // ------------------------------------------------------------ Edge
    public static string FindEdge() {
        // Reads the App Paths default value from HKLM first, then HKCU. Quotes are stripped and
        // variables expanded, and a value whose file does not exist is skipped rather than
        // returned.
        foreach (RegistryKey hive in new RegistryKey[] { Registry.LocalMachine, Registry.CurrentUser }) {
            try {
                using (RegistryKey k = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe")) {
                    string p = k == null ? null : k.GetValue("") as string;
                    if (!string.IsNullOrEmpty(p)) {
                        p = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
                        if (File.Exists(p)) return p;
                    }
                }
            } catch { }
        }
        // Falls back to the standard install locations, 32-bit Program Files first. Null means
        // Edge was not found.
        foreach (string root in new string[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") }) {
            if (string.IsNullOrEmpty(root)) continue;
            string p = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // ------------------------------------------------------------ is installed
    // HKCU only (no admin rights needed).
    public static bool IsInstalled() {
        // Only the presence of the key counts; the wizard uses it to choose between Install and
        // Update wording.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) return k != null; }
        catch { return false; }
    }

    // ------------------------------------------------------------ the app icon
    public static Icon AppIcon(int size) {
        // The Icon constructor picks the image in icon.ico that is closest to the requested square
        // size.
        return new Icon(new MemoryStream(Res("icon.ico")), size, size);
    }
    // The largest image in the icon file if it is a PNG entry, else the 48x48 icon.
    public static Image AppImage() {
        byte[] data = Res("icon.ico");
        // Reads the ICO header: the entry count sits at offset 4, and the 16-byte directory
        // entries start at offset 6, each beginning with a width byte in which 0 means 256.
        int count = BitConverter.ToUInt16(data, 4), pick = -1, score = 0;
        for (int i = 0; i < count && 6 + i * 16 + 16 <= data.Length; i++) {
            int w = data[6 + i * 16] == 0 ? 256 : data[6 + i * 16];
            // Only a strictly larger width replaces the pick, so with widths 32, 48 and 0 the
            // third entry (256) wins, and ties keep the first.
            if (w > score) { score = w; pick = i; }
        }
        if (pick >= 0) {
            int entry = 6 + pick * 16;
            // Within an entry, offset 8 holds the image's byte length and offset 12 its start in
            // the file.
            int size = BitConverter.ToInt32(data, entry + 8), at = BitConverter.ToInt32(data, entry + 12);
            // The image is used only if it lies wholly inside the data and starts with the PNG
            // signature bytes. The Bitmap copy allows the stream to be disposed.
            if (at > 0 && size > 8 && at + size <= data.Length && data[at] == 137 && data[at + 1] == 80)
                using (MemoryStream ms = new MemoryStream(data, at, size))
                using (Image im = Image.FromStream(ms)) return new Bitmap(im);
        }
        // When the pick is not PNG or the bounds fail, the 48-pixel icon is used.
        return AppIcon(48).ToBitmap();
    }

    // ------------------------------------------------------------ install (setup process, silent or GUI)
    private static void CheckDir(string dir) {
        // everything that is removed lives in a folder named exactly like the app
        if (!string.Equals(Path.GetFileName(dir.TrimEnd('\\')), AppName, StringComparison.OrdinalIgnoreCase) || dir.Length < 8)
            throw new Exception("Unexpected install folder: " + dir);
    }
    public static void Install(bool desktopShortcut, Action<string> status) {
        // Every step is logged and, in the wizard, also shown as status text.
        Action<string> st = delegate (string m) { Log(m); if (status != null) status(m); };
        st("Looking for Microsoft Edge...");
        Edge = FindEdge();
        // Edge is looked up before anything is written, so a missing browser leaves the disk
        // untouched.
        if (Edge == null) throw new Exception("Microsoft Edge was not found. Install Edge, then run this again.");
        Log("  Edge: " + Edge);

        string dir = Dir;
        // CheckDir throws unless the folder's last segment equals AppName, ignoring case, and the
        // path has at least 8 characters; Uninstall relies on the same check before its recursive
        // deletes.
        CheckDir(dir);
        st("Copying files...");
        Directory.CreateDirectory(dir);
        string ico = Path.Combine(dir, "icon.ico");
        WriteRetry(ico, Res("icon.ico"));
        string uninstaller = Path.Combine(dir, UninstallerName);
        // The installed uninstaller is a byte copy of this setup.
        string self = Self;
        if (string.IsNullOrEmpty(self) || !File.Exists(self))
            throw new Exception("The setup cannot find its own file (" + self + ").");
        // When setup runs as the installed uninstaller, copying would put the file onto itself, so
        // it is kept as is.
        if (SamePath(self, uninstaller)) {
            Log("  " + uninstaller + ": this setup itself (kept)");
        } else {
            CopyRetry(self, uninstaller);
        }
        WriteRetry(Path.Combine(dir, "install.ps1"), Res("install.ps1"));

        st("Creating shortcuts...");
        string args = EdgeArgs;
        // The Start menu shortcut is required, so its failure aborts the install. The Desktop
        // shortcut below is optional, and its failure is only logged.
        Directory.CreateDirectory(ProgramsDir);
        Shortcut(StartLnk, Edge, args, dir, ico);
        if (desktopShortcut) {
            try { Directory.CreateDirectory(DesktopDir); Shortcut(DeskLnk, Edge, args, dir, ico); }
            catch (Exception e) { Log("  Note: Windows did not allow a Desktop shortcut (" + e.Message + "). Use the Start menu: " + AppName + "."); }
        } else if (File.Exists(DeskLnk)) {
            try { File.Delete(DeskLnk); Log("  removed " + DeskLnk + " (no Desktop shortcut chosen)"); }
            catch (Exception e) { Log("  could not remove " + DeskLnk + " (" + e.Message + ")"); }
        }

        st("Registering in Settings > Apps...");
        Log("  HKCU\\" + RegKey);
        long size = 0;
        // Only top-level files are counted, so the profile subfolder is not part of the size.
        foreach (string f in Directory.GetFiles(dir)) { try { size += new FileInfo(f).Length; } catch { } }
        // The uninstall command carries the test root, so an uninstall started from Settings
        // resolves the same folder and key.
        string uninstallString = "\"" + uninstaller + "\" /UNINSTALL" + (TestRoot == null ? "" : " \"/TESTROOT=" + TestRoot + "\"");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)) {
            RegSet(k, "DisplayName",     AppName + (TestRoot == null ? "" : " (test)"), RegistryValueKind.String);
            RegSet(k, "DisplayVersion",  Version,   RegistryValueKind.String);
            RegSet(k, "Publisher",       AppName,   RegistryValueKind.String);
            RegSet(k, "DisplayIcon",     ico,       RegistryValueKind.String);
            RegSet(k, "InstallLocation", dir,       RegistryValueKind.String);
            RegSet(k, "UninstallString",      uninstallString,               RegistryValueKind.String);
            // The quiet variant appends /S, which Main reads as silent.
            RegSet(k, "QuietUninstallString", uninstallString + " /S",       RegistryValueKind.String);
            RegSet(k, "NoModify",    1, RegistryValueKind.DWord);
            RegSet(k, "NoRepair",    1, RegistryValueKind.DWord);
            // The size is given in kilobytes and is at least 1; for example, 3000 bytes gives 3000
            // / 1024 = 2.
            RegSet(k, "EstimatedSize", (int)Math.Max(1L, size / 1024), RegistryValueKind.DWord);
            RegSet(k, "InstallDate",   DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
        }
        st(AppName + " " + Version + " is installed.");
    }

    // ------------------------------------------------------------ open the app (app window, its own profile)
    public static void OpenApp() {
        // Looks for Edge again when this process did not run Install. Without Edge the call does
        // nothing.
        if (Edge == null) Edge = FindEdge();
        if (Edge == null) return;
        // Starts Edge directly with the same arguments as the shortcuts, so the app opens with the
        // same profile.
        Process.Start(new ProcessStartInfo(Edge, EdgeArgs) { UseShellExecute = false, WorkingDirectory = Dir });
        Log("Opened " + AppName + ": " + Edge + " " + EdgeArgs);
    }

    // ------------------------------------------------------------ uninstall
    public static int Uninstall(bool silent) {
        string dir = Dir;
        // The folder is checked before the confirmation, so a bad path fails before anything is
        // removed.
        CheckDir(dir);
        if (!silent) {
            // Declining returns 1602, the same code Main uses for a cancelled wizard.
            if (MessageBox.Show("Remove " + AppName + " from this computer?\n\nThe saved sign-in of this app on this computer is removed too. Your " + AppName + " account is not changed.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { Log("Uninstall cancelled by the user."); return 1602; }
        }
        // Out of our own folder before touching it.
        try { Environment.CurrentDirectory = Path.GetTempPath(); } catch { }

        // Removing the shortcuts and the registry key never throws; each failure is only logged,
        // so the remaining steps still run.
        foreach (string lnk in new string[] { StartLnk, DeskLnk }) {
            try { if (File.Exists(lnk)) { File.Delete(lnk); Log("  removed " + lnk); } }
            catch (Exception e) { Log("  could not remove " + lnk + " (" + e.Message + ")"); }
        }
        // Passing false makes a missing key no error.
        try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); Log("  removed HKCU\\" + RegKey); }
        catch (Exception e) { Log("  could not remove HKCU\\" + RegKey + " (" + e.Message + ")"); }

        // If this process does not run from the install folder, the folder is
        // deleted at once. Otherwise everything but this exe is deleted now and
        // a hidden cmd removes the folder a few seconds after this process ends.
        string self = Self;
        // Chooses how to delete: a running exe cannot delete its own file, so the folder is
        // removed at once only when this process runs from elsewhere.
        bool insideOurFolder = IsInside(self, dir);
        if (Directory.Exists(dir)) {
            if (!insideOurFolder) {
                // Makes up to 10 attempts, 500 ms apart, in case files are still held open; only
                // the last failure is logged.
                for (int i = 0; i < 10 && Directory.Exists(dir); i++) {
                    try { Directory.Delete(dir, true); }
                    catch (Exception e) { if (i == 9) Log("  could not remove " + dir + " (" + e.Message + ")"); Thread.Sleep(500); }
                }
                Log("  removed " + dir + ": " + !Directory.Exists(dir));
            } else {
                // Each subfolder, such as the Edge profile, gets 6 attempts 400 ms apart. Files
                // are then deleted one by one, skipping this exe.
                foreach (string sub in Directory.GetDirectories(dir)) {       // profile folders
                    for (int i = 0; i < 6 && Directory.Exists(sub); i++) {
                        try { Directory.Delete(sub, true); }
                        catch (Exception e) { if (i == 5) Log("  could not remove " + sub + " (" + e.Message + ")"); Thread.Sleep(400); }
                    }
                }
                foreach (string f in Directory.GetFiles(dir)) {               // all files except this process's own file
                    if (SamePath(f, self)) continue;
                    try { File.Delete(f); } catch (Exception e) { Log("  could not remove " + f + " (" + e.Message + ")"); }
                }
                // Normalized so the quoted path passed to cmd is absolute and has no trailing
                // backslash.
                string d = Norm(dir);
                string systemRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";
                // /d skips AutoRun commands. A ping with n echoes waits about n-1 seconds, so
                // rmdir runs about 2 seconds after start and, if the folder survives, once more
                // about 4 seconds later.
                string cmdArgs = "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + d + "\" 2>nul & if exist \"" + d + "\" (ping -n 5 127.0.0.1 >nul & rmdir /s /q \"" + d + "\" 2>nul)";
                try {
                    // The child starts in the temp folder so that it does not hold the install
                    // folder as its current directory.
                    Process.Start(new ProcessStartInfo(Path.Combine(systemRoot, @"System32\cmd.exe"), cmdArgs)
                        { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() });
                    Log("  " + dir + " is removed a few seconds after this uninstaller ends");
                } catch (Exception e) { Log("  could not start the folder clean-up (" + e.Message + ")"); }
            }
        } else Log("  " + dir + ": not present");
        Log(AppName + " was removed.");
        if (!silent) MessageBox.Show(AppName + " was removed.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}

// ---------------------------------------------------------------- the wizard
internal class SetupForm : Form {
    private readonly Label head, info, status;
    private readonly CheckBox chkDesk, chkOpen;
    private readonly Button btnGo, btnCancel;
    /// <summary>
    /// Fixed at construction from IsInstalled; it switches every text between install and update
    /// wording.
    /// </summary>
    private readonly bool update;
    /// <summary>
    /// Set only after Install returns; Main reads it through Installed to pick the exit code.
    /// </summary>
    private bool done;
    public bool Installed { get { return done; } }

    public SetupForm() {
        update = StSetup.IsInstalled();
        Color dark  = Color.FromArgb(20, 28, 40), grey = Color.FromArgb(84, 94, 110);
        SuspendLayout();
        // The coordinates below are in 96-DPI units and are scaled to the screen's DPI.
        AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        Text = StSetup.AppName + " " + StSetup.Version + " Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 320); BackColor = Color.White; ForeColor = dark; Font = new Font("Segoe UI", 9F);
        // A failure to load the icon leaves the default window icon instead of stopping the
        // wizard.
        try { Icon = StSetup.AppIcon(32); } catch { }

        Panel banner = new Panel { Location = new Point(0, 0), Size = new Size(520, 74), BackColor = Color.FromArgb(10, 22, 40) };
        PictureBox logo = new PictureBox { Location = new Point(20, 15), Size = new Size(44, 44), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = StSetup.AppImage(); } catch { }
        Label title = new Label { Text = StSetup.AppName, ForeColor = Color.White, Font = new Font("Segoe UI", 14F, FontStyle.Bold), AutoSize = true, Location = new Point(76, 12) };
        // Test mode is shown when /TESTROOT= was given.
        Label sub   = new Label { Text = "Version " + StSetup.Version + (StSetup.TestRoot == null ? "" : "   (test mode)"),
                                  ForeColor = Color.FromArgb(150, 172, 200), AutoSize = true, Location = new Point(78, 44) };
        banner.Controls.AddRange(new Control[] { logo, title, sub });

        head = new Label { Text = (update ? "Update " : "Install ") + StSetup.AppName, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 90) };
        info = new Label { Text = StSetup.Blurb + "\nInstalls for this Windows user only - no administrator rights needed.",
                           AutoSize = true, MaximumSize = new Size(480, 0), Location = new Point(24, 120), ForeColor = grey };
        chkDesk = new CheckBox { Text = "Shortcut on the Desktop", Checked = true, AutoSize = true, Location = new Point(26, 172) };
        chkOpen = new CheckBox { Text = "Open when setup finishes", Checked = true, AutoSize = true, Location = new Point(26, 198) };
        status  = new Label { Text = update ? (StSetup.AppName + " is already on this computer: it is updated and your sign-in is kept.") : "",
                              AutoSize = true, MaximumSize = new Size(480, 0), Location = new Point(24, 234), ForeColor = grey };
        btnGo = new Button { Text = update ? "Update" : "Install", Location = new Point(314, 274), Size = new Size(94, 30),
                             BackColor = Color.FromArgb(18, 102, 241), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        btnGo.FlatAppearance.BorderSize = 0;
        btnCancel = new Button { Text = "Cancel", Location = new Point(414, 274), Size = new Size(86, 30) };
        btnGo.Click     += delegate { Go(); };
        btnCancel.Click += delegate { Close(); };
        // Enter runs Go and Esc closes the form, matching the two buttons.
        AcceptButton = btnGo; CancelButton = btnCancel;

        Controls.AddRange(new Control[] { banner, head, info, chkDesk, chkOpen, status, btnGo, btnCancel });
        ResumeLayout(false); PerformLayout();
    }

    private void Go() {
        // After a successful install the same button reads Close and only closes the form.
        if (done) { Close(); return; }
        // All inputs stay locked while the install runs.
        btnGo.Enabled = btnCancel.Enabled = chkDesk.Enabled = chkOpen.Enabled = false;
        // Resets the red left by a previous failed attempt.
        status.ForeColor = Color.FromArgb(84, 94, 110);
        UseWaitCursor = true;
        // Read before installing so that the closing text matches the choice actually used.
        bool desk = chkDesk.Checked;
        try {
            // Install runs synchronously on the UI thread, so the form does not repaint by itself;
            // Refresh in the callback makes each message appear.
            StSetup.Install(desk, delegate (string m) { status.Text = m; status.Refresh(); });
            done = true;
            // Failing to open the app is only logged and does not mark the install as failed.
            if (chkOpen.Checked) { try { StSetup.OpenApp(); } catch (Exception e) { StSetup.Log("Could not open the app: " + e.Message); } }
            head.Text = StSetup.AppName + " " + StSetup.Version + (update ? " is updated" : " is installed");
            info.Text   = "Open it from the Start menu" + (desk ? " or the Desktop" : "") + ": " + StSetup.AppName + ".\n" +
                          "To remove it: Settings > Apps > Installed apps > " + StSetup.AppName + ".";
            chkDesk.Visible = chkOpen.Visible = false;
            status.Text    = "Installed in " + StSetup.Dir;
            // Cancel is hidden and Go moves to its right edge, now labelled Close.
            btnCancel.Visible = false; btnGo.Left = btnCancel.Right - btnGo.Width; btnGo.Text = "Close"; btnGo.Enabled = true;
            btnGo.Focus();
        } catch (Exception e) {
            StSetup.Log("ERROR: " + e.GetType().Name + ": " + e.Message);
            status.ForeColor = Color.FromArgb(200, 30, 40);
            status.Text = e.Message;
            // On failure the controls are enabled again so the user can retry or cancel; done
            // stays false.
            btnGo.Enabled = btnCancel.Enabled = chkDesk.Enabled = chkOpen.Enabled = true;
        } finally { UseWaitCursor = false; }
    }
}

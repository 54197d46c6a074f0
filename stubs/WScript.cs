// Stand-in for Windows Script Host's WScript.Shell (COM), which Mono cannot activate. StSetup's
// Shortcut takes it through Type.GetType("WScript.Shell, WScript") and binds it late, as it does
// the real one. A shortcut is saved as plain Name=value lines, not in the .lnk format.
using System.IO;

namespace WScript {
    public class Shell {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut {
        private readonly string path;
        public Shortcut(string path) { this.path = path; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        public void Save() {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "IconLocation=" + IconLocation,
                                             "WorkingDirectory=" + WorkingDirectory, "Description=" + Description });
        }
    }
}

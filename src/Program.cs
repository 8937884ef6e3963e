/*
 * Starts the WinForms launcher and keeps its settings in a key=value file beside the executable.
 * The main form is created before the command line is checked, so the "--build-mod" path can call
 * BuildModAndExit on it before the message loop starts. LauncherSettings.Load parses launcher.ini
 * and, when the stored version is below CurrentVersion, migrates: it forces the regpu renderer,
 * rewrites a top-level gpu_plugin entry in tormetro10.toml, and saves. AppDir gives the executable
 * directory that the settings file and folder lookups rely on.
 */
using System;
using System.IO;
using System.Text;

namespace RalmeVex {
    static class Program {
        [STAThread]
        static void Main() {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var main = new LauncherForm();
            // The argument must match "--build-mod" exactly; whether Application.Run is reached
            // afterwards depends on BuildModAndExit.
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "--build-mod"))
                main.BuildModAndExit();
            System.Windows.Forms.Application.Run(main);
        }
    }

    // Persistent settings for the launcher and the game config template.
    internal class LauncherSettings {
        public const int CurrentVersion = 2;
        public const string BuiltInDiscordAppId = "YOUR_DISCORD_APP_ID";
        /// <summary>
        /// These defaults stay in place for any key absent from the file.
        /// </summary>
        public string DataRoot = "", Ps3Root = "", Username = "", Mode = "offline";
        public string ServerAddress = "", PublicIp = "", Renderer = "regpu";
        public string DiscordAppId = BuiltInDiscordAppId;
        public bool FirewallDone;
        public int Version;

        static string FilePath {
            get { return Path.Combine(AppDir.Path, "launcher.ini"); }
        }

        public static LauncherSettings Load() {
            var s = new LauncherSettings();
            try {
                // Returning here skips the migration below, so a first run keeps these defaults
                // with Version 0.
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key; only the first '=' splits, so
                    // "server_address=a=b" gives the value "a=b".
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();
                    if (key == "data_root") s.DataRoot = val;
                    else if (key == "ps3_root") s.Ps3Root = val;
                    else if (key == "username") s.Username = val;
                    else if (key == "mode") s.Mode = val;
                    else if (key == "server_address") s.ServerAddress = val;
                    else if (key == "public_ip") s.PublicIp = val;
                    else if (key == "firewall") s.FirewallDone = (val == "1");
                    else if (key == "discord_app_id" && val.Length > 0) s.DiscordAppId = val;
                    else if (key == "renderer" && val.Length > 0) s.Renderer = val;
                    else if (key == "settings_version") int.TryParse(val, out s.Version);
                }
            } catch { }
            // A read error still lands here with whatever was parsed; for example
            // settings_version=1 migrates.
            if (s.Version < CurrentVersion) s.MigrateToRegpu();
            return s;
        }

        void MigrateToRegpu() {
            Renderer = "regpu";
            string tomlPath = Path.Combine(AppDir.Path, "tormetro10.toml");
            try {
                if (File.Exists(tomlPath)) {
                    string[] tomlLines = File.ReadAllLines(tomlPath);
                    bool changed = false;
                    for (int i = 0; i < tomlLines.Length; i++) {
                        string t = tomlLines[i].Trim();
                        // Only keys before the first table header are checked.
                        if (t.StartsWith("[")) break;
                        int eq = t.IndexOf('=');
                        if (eq <= 0) continue;
                        if (t.Substring(0, eq).Trim() != "gpu_plugin") continue;
                        // Quotes are trimmed, so both xenos and "xenos" match; the whole line is
                        // replaced, losing indentation and any trailing comment.
                        if (t.Substring(eq + 1).Trim().Trim('"') == "xenos") {
                            tomlLines[i] = "gpu_plugin = \"regpu\"";
                            changed = true;
                        }
                    }
                    // Written only when something changed, with \n line endings and UTF-8 without
                    // BOM.
                    if (changed)
                        File.WriteAllText(tomlPath, string.Join("\n", tomlLines) + "\n",
                                          new UTF8Encoding(false));
                }
            } catch { }
            // The version is bumped even if the toml step failed.
            Version = CurrentVersion;
            // Saving only when launcher.ini exists keeps migration from creating the file.
            if (File.Exists(FilePath)) Save();
        }

        public void Save() {
            try {
                // Every key is rewritten on each save; write errors are ignored.
                File.WriteAllLines(FilePath, new[] {
                    "data_root=" + DataRoot,
                    "ps3_root=" + Ps3Root,
                    "username=" + Username,
                    "mode=" + Mode,
                    "server_address=" + ServerAddress,
                    "public_ip=" + PublicIp,
                    "firewall=" + (FirewallDone ? "1" : "0"),
                    "discord_app_id=" + (DiscordAppId != BuiltInDiscordAppId ? DiscordAppId : ""),
                    "renderer=" + Renderer,
                    "settings_version=" + CurrentVersion
                }, Encoding.UTF8);
            } catch { }
        }
    }

    static class AppDir {
        public static string Path {
            get { return System.IO.Path.GetDirectoryName(
                System.Windows.Forms.Application.ExecutablePath); }
        }
        // Resolve a bundled folder; fall back to a development layout
        // four levels above the exe.
        public static string Find(string name, string alt) {
            // Returns null when neither folder exists, so callers must check; Find("mods",
            // "mods\\out") tries exe\mods, then exe\..\..\..\..\mods\out.
            string p = System.IO.Path.Combine(Path, name);
            if (System.IO.Directory.Exists(p)) return p;
            string dev = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(Path, "..\\..\\..\\..", alt));
            if (System.IO.Directory.Exists(dev)) return dev;
            return null;
        }
    }
}

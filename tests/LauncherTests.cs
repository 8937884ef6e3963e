/*
 * Tests the launcher's --build-mod mode, run as a separate mono process in a fresh folder, and
 * tests offline play through FormDriver. The build tests check the exit code, stderr, the copied
 * mod files and the exact tormetro10.toml. The play test checks that PLAY stays disabled while the
 * game runs and comes back once it exits.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RalmeVex.Tests {
    [Collection("AppDir")]
    public class LauncherTests {
        // RalmeVex.exe --build-mod, run from a folder with launcher.ini and mods/ beside it.
        static int BuildMod(string app, string launcherIni, out string stderr) {
            Directory.CreateDirectory(Path.Combine(app, "mods", "maps"));
            File.WriteAllText(Path.Combine(app, "mods", "patch.bin"), "patch");
            File.WriteAllText(Path.Combine(app, "mods", "maps", "city.map"), "city");
            File.Copy(Path.Combine(AppDir.Path, "RalmeVex.exe"), Path.Combine(app, "RalmeVex.exe"));
            File.WriteAllText(Path.Combine(app, "launcher.ini"), launcherIni);
            var run = Process.Start(new ProcessStartInfo("mono", "RalmeVex.exe --build-mod") {
                WorkingDirectory = app, UseShellExecute = false, RedirectStandardError = true });
            // Standard error is read to the end before waiting, so a child that fills the pipe
            // cannot block on it.
            stderr = run.StandardError.ReadToEnd();
            Assert.True(run.WaitForExit(60000));
            return run.ExitCode;
        }

        [Fact]
        public void BuildModCopiesTheModAndWritesTheConfig() {
            string app = FormDriver.TempDir(), data = Path.Combine(app, "data");
            string stderr;
            int code = BuildMod(app, "data_root=" + data + "\nps3_root=C:\\PS3\nusername=A \"B\"\n" +
                                     "mode=join\nserver_address=10.0.0.5\n", out stderr);
            Assert.Equal(0, code);
            Assert.Equal("patch", File.ReadAllText(Path.Combine(data, "patch.bin")));
            Assert.Equal("city", File.ReadAllText(Path.Combine(data, "maps", "city.map")));
            // Values are written as quoted TOML strings, with backslashes doubled and quotes
            // escaped. gpu_plugin comes first even though launcher.ini sets no renderer. The data
            // path needs no escaping only while the temp path holds no backslash or quote.
            Assert.Equal("gpu_plugin = \"regpu\"\ndata_root = \"" + data + "\"\nps3_root = \"C:\\\\PS3\"\n" +
                         "username = \"A \\\"B\\\"\"\nmode = \"join\"\nserver_address = \"10.0.0.5\"\n",
                         File.ReadAllText(Path.Combine(app, "tormetro10.toml")));
        }

        [Fact]
        public void BuildModWithoutDataFolderFailsAndWritesNothing() {
            string app = FormDriver.TempDir();
            string stderr;
            Assert.Equal(1, BuildMod(app, "username=Ann\n", out stderr));
            Assert.Contains("data folder", stderr);
            Assert.False(File.Exists(Path.Combine(app, "tormetro10.toml")));
            // A failed build must not even create the data folder.
            Assert.False(Directory.Exists(Path.Combine(app, "data")));
        }

        [Fact]
        public void PlayOfflineStartsTheGameAndTakesPlayBackWhenItExits() {
            string data = FormDriver.TempDir();
            using (var form = new FormDriver("data_root=" + data + "\nusername=Ann\nmode=offline\n")) {
                form.Click("play");
                FormDriver.WaitFor(() => form.Get<Process>("game") != null, "the game to start");
                Process game = form.Get<Process>("game");
                // PLAY is already disabled once the game field is set.
                Assert.False(form.On(() => form.Get<Button>("play").Enabled));
                Assert.Contains("username = \"Ann\"",
                                File.ReadAllText(Path.Combine(AppDir.Path, "tormetro10.toml")));
                // Play must leave placeholder.txt in the data folder.
                Assert.True(File.Exists(Path.Combine(data, "placeholder.txt")));
                // The stand-in stops at once when it cannot read its config.
                Assert.False(game.WaitForExit(1500));
                game.Kill();
                FormDriver.WaitFor(() => form.On(() => form.Get<Button>("play").Enabled), "PLAY back");
                // The form clears its game field once the process exits.
                Assert.Null(form.Get<Process>("game"));
            }
        }
    }
}

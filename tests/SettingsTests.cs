/*
 * Tests how LauncherSettings loads and saves launcher.ini and migrates old settings, including the
 * rewrite it makes in tormetro10.toml. Both files live in AppDir.Path and are overwritten by each
 * test.
 */
using System.IO;
using Xunit;

namespace RalmeVex.Tests {
    [Collection("AppDir")]
    public class SettingsTests {
        static readonly string Ini = Path.Combine(AppDir.Path, "launcher.ini");
        static readonly string Toml = Path.Combine(AppDir.Path, "tormetro10.toml");

        [Fact]
        public void LoadReadsKeysSplitsOnFirstEqualsAndSkipsOtherLines() {
            // Keys and values are trimmed around the first equals sign, and any later equals signs
            // stay in the value. An empty discord_app_id falls back to the built-in id.
            File.WriteAllLines(Ini, new[] {
                "data_root = D:\\TORMETRO", "username=Ann", "mode=join", "server_address=a=b",
                "no equals here", "=host", "colour=red", "firewall=1", "discord_app_id=",
                "settings_version=2" });
            var s = LauncherSettings.Load();
            Assert.Equal("D:\\TORMETRO", s.DataRoot);
            Assert.Equal("Ann", s.Username);
            Assert.Equal("join", s.Mode);
            Assert.Equal("a=b", s.ServerAddress);
            Assert.True(s.FirewallDone);
            Assert.Equal(LauncherSettings.BuiltInDiscordAppId, s.DiscordAppId);
        }

        [Fact]
        public void SaveWritesTheBuiltInDiscordIdAsEmpty() {
            File.Delete(Ini);
            var s = LauncherSettings.Load();
            s.Username = "Ann";
            s.Save();
            string[] lines = File.ReadAllLines(Ini);
            // The built-in id is saved as an empty value, and the current version is stamped.
            Assert.Contains("discord_app_id=", lines);
            Assert.Contains("settings_version=" + LauncherSettings.CurrentVersion, lines);
            Assert.Equal("Ann", LauncherSettings.Load().Username);
        }

        [Fact]
        public void MigrationRewritesXenosOnlyBeforeTheFirstTable() {
            File.WriteAllLines(Ini, new[] { "renderer=xenos", "settings_version=1" });
            File.WriteAllText(Toml, "gpu_plugin = xenos\r\n[video]\ngpu_plugin = \"xenos\"\n");
            var s = LauncherSettings.Load();
            Assert.Equal("regpu", s.Renderer);
            // Only the line before [video] is rewritten: it becomes quoted and ends in a plain
            // newline instead of CRLF. The same key under the table keeps xenos.
            Assert.Equal("gpu_plugin = \"regpu\"\n[video]\ngpu_plugin = \"xenos\"\n",
                         File.ReadAllText(Toml));
            Assert.Contains("settings_version=2", File.ReadAllLines(Ini));

            // Removed so the old-style toml does not reach later tests.
            File.Delete(Toml);
        }
    }
}

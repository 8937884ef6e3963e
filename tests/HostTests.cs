/*
 * Tests that host mode asks the router program to open the game's ports and later close them, in a
 * network where this process is 10.77.0.2. Each test starts Router.exe through StandIn and checks
 * the AddPortMapping and DeletePortMapping lines it prints, with their results. The AppDir
 * collection keeps these tests from running in parallel with the other classes that share that
 * folder.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RalmeVex.Tests {
    // Inside the test namespace (tests/run.sh): this process is 10.77.0.2, its gateway 10.77.0.1.
    [Collection("AppDir")]
    public class HostTests {
        static StandIn Router(string args) {
            // The first two arguments are the router's own address and the external address it
            // reports. Any further arguments are passed through as given.
            var router = new StandIn(Path.Combine(AppDir.Path, "Router.exe"), "10.77.0.1 203.0.113.7 " + args);
            // Returns only after the router has printed its "router at" line.
            router.WaitFor("router at");
            return router;
        }

        [Fact]
        public void PlayInHostModeOpensTheRouterPortsUntilTheGameExits() {
            using (var router = Router(""))
            using (var form = new FormDriver("data_root=" + FormDriver.TempDir() + "\nusername=Ann\nmode=host\n")) {
                form.Click("play");
                FormDriver.WaitFor(() => form.Get<System.Diagnostics.Process>("game") != null, "the game");
                // Each port must already be mapped to this host with lease 0 once the game field
                // is set.
                foreach (string port in new[] { "TCP 42100", "TCP 10041", "UDP 3658" })
                    Assert.True(router.Saw("AddPortMapping " + port + " 10.77.0.2 lease 0 -> OK"), port);
                Assert.Equal("203.0.113.7", form.On(() => form.Get<TextBox>("publicIp").Text));
                string[] ini = File.ReadAllLines(Path.Combine(AppDir.Path, "launcher.ini"));
                Assert.Contains("public_ip=203.0.113.7", ini);
                Assert.Contains("firewall=1", ini);

                form.Get<System.Diagnostics.Process>("game").Kill();
                FormDriver.WaitFor(() => form.On(() => form.Get<Button>("play").Enabled), "PLAY back");
                // These are checked with no wait, so the deletions must be logged by the time PLAY
                // is enabled again.
                foreach (string port in new[] { "TCP 42100", "TCP 10041", "UDP 3658" })
                    Assert.True(router.Saw("DeletePortMapping " + port + " -> OK"), port);
            }
        }

        [Fact]
        public void ARouterThatRefusesAPermanentLeaseGetsTheWeekLongOne() {
            using (var router = Router("weekly")) {
                string externalIp, why;
                Assert.True(Upnp.OpenPorts("10.77.0.2", out externalIp, out why), why);
                Upnp.ClosePorts();
                // The router refuses lease 0 with 402, and the same port is then requested for
                // 604800 seconds, which is seven days.
                Assert.True(router.Saw("AddPortMapping TCP 42100 10.77.0.2 lease 0 -> 402 Invalid Args"));
                Assert.True(router.Saw("AddPortMapping TCP 42100 10.77.0.2 lease 604800 -> OK"));
            }
        }

        [Fact]
        public void APortForwardedElsewhereIsReportedAndLeftInPlace() {
            using (var router = Router("TCP:42100:10.77.0.9")) {
                string externalIp, why;
                Assert.False(Upnp.OpenPorts("10.77.0.2", out externalIp, out why));
                Assert.Equal("203.0.113.7", externalIp);
                Assert.Contains("TCP 42100", why);
                Upnp.ClosePorts();
                FormDriver.WaitFor(() => router.Saw("DeletePortMapping UDP 3658 -> OK"), "the UDP port closed");
                Assert.False(router.Saw("DeletePortMapping TCP 42100"));
            }
        }

        [Fact]
        public void ARouterThatRestartsAtAnotherAddressIsFoundAgain() {
            string externalIp, why;
            using (Router("")) {
                Assert.True(Upnp.OpenPorts("10.77.0.2", out externalIp, out why), why);
                Upnp.ClosePorts();
            }
            // This second router has a different address and a different external IP. The test
            // passes only if OpenPorts finds it instead of keeping the first router's address.
            using (var router = new StandIn(Path.Combine(AppDir.Path, "Router.exe"), "10.77.0.3 203.0.113.8")) {
                router.WaitFor("router at");
                Assert.True(Upnp.OpenPorts("10.77.0.2", out externalIp, out why), why);
                Assert.Equal("203.0.113.8", externalIp);
                Upnp.ClosePorts();
            }
        }
    }
}

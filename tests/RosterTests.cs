/*
 * Tests ServerStatus.Query against a local UDP socket that sends one scripted reply or none. Also
 * tests the form's roster list against two running game copies, one hosting and one joined to it.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalmeVex.Tests {
    [Collection("AppDir")]
    public class RosterTests {
        // Query against a server that answers `reply`, or stays silent when it is null.
        static ServerStatus Query(string reply) {
            // Port 0 lets the system pick a free loopback port, which is read back and passed to
            // Query.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                var answer = new Thread(() => {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Answers the first datagram, sending the reply back to the address it came
                    // from.
                    server.Receive(ref from);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    server.Send(bytes, bytes.Length, from);
                });
                // With a null reply nothing answers, so Query must give up on its own.
                if (reply != null) answer.Start();
                ServerStatus status = ServerStatus.Query("127.0.0.1", ((IPEndPoint)server.Client.LocalEndPoint).Port);
                // The thread is joined before the socket is disposed, so the reply has been sent.
                if (reply != null) answer.Join();
                return status;
            }
        }

        [Fact]
        public void QueryReadsPlayersWithTheirDefaults() {
            ServerStatus status = Query("RLQS{\"players\":[{\"state\":\"racing\",\"vs\":[\"Bo\",\"Cy\"]},{\"name\":\"Ann\"}]}");
            // A player with no name reads as empty, one with no state reads as menus, and one with
            // no vs reads as an empty list. Find matches names ignoring case and returns the same
            // object.
            Assert.Equal("", status.Players[0].Name);
            Assert.Equal("racing", status.Players[0].State);
            Assert.Equal(new[] { "Bo", "Cy" }, status.Players[0].Vs);
            Assert.Equal("menus", status.Players[1].State);
            Assert.Empty(status.Players[1].Vs);
            Assert.Same(status.Players[1], status.Find("ANN"));
        }

        [Fact]
        public void QueryGivesNullForAnotherAnswerOrNone() {
            // A reply with a different leading tag is rejected the same way as silence.
            Assert.Null(Query("RLQX{\"players\":[]}"));
            Assert.Null(Query(null));
        }

        [Fact]
        public void TheWindowListsThePlayersOfTheServerItJoins() {
            using (var host = StandIn.Game("username = \"Hana\"\nmode = \"host\"\n")) {
                host.WaitFor("hosting");
                using (var guest = StandIn.Game("username = \"Gus\"\nmode = \"join\"\nserver_address = \"127.0.0.1\"\n")) {
                    host.WaitFor("Gus joined");
                    using (var form = new FormDriver("username=Gus\nmode=join\nserver_address=127.0.0.1\n")) {
                        ListBox roster = form.Get<ListBox>("roster");
                        FormDriver.WaitFor(() => form.On(() => roster.Items.Count) == 2, "two players");
                        // Each entry is the name, then two spaces, then the state.
                        Assert.Equal(new[] { "Hana  menus", "Gus  menus" },
                                     form.On(() => roster.Items.Cast<string>().ToArray()));

                        host.Dispose();
                        // Runs the roster query now instead of waiting for the timer.
                        form.QueryRoster();
                        FormDriver.WaitFor(() => form.On(() => roster.Items.Count == 1 &&
                            (string)roster.Items[0] == "Server not answering"), "no answer");
                    }
                }
            }
        }
    }
}

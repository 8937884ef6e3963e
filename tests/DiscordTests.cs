/*
 * xUnit tests drive the launcher window against a local pipe server that imitates the Discord
 * client, checking the frames the launcher sends and how it reacts to Discord events. DiscordPipe
 * records each incoming frame under a lock and replies to each handshake. Tests wait for recorded
 * frames by opcode and body text, often counting from a frame index taken before an action so that
 * only later frames match. The class sits in the AppDir collection, so xUnit does not run it in
 * parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace RalmeVex.Tests {
    // A pipe server on discord-ipc-0 speaking Discord's framing: it keeps every frame it gets and
    // answers each handshake with a READY for Ann.
    sealed class DiscordPipe : IDisposable {
        /// <summary>
        /// Pairs of opcode and body in arrival order. Send takes the same lock, so the three writes
        /// of one outgoing frame are not interleaved with another Send.
        /// </summary>
        public readonly List<Tuple<int, string>> Frames = new List<Tuple<int, string>>();
        NamedPipeServerStream pipe;
        volatile bool stopping;

        public DiscordPipe() {
            new Thread(() => {
                // One server instance at a time; after a client leaves, the loop makes a new one
                // unless Dispose has set stopping.
                while (!stopping) using (var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1)) {
                    server.WaitForConnection();
                    // Send writes to the most recent connection.
                    pipe = server;
                    var head = new byte[8];
                    try {
                        while (Read(server, head)) {
                            var body = new byte[BitConverter.ToInt32(head, 4)];
                            Read(server, body);
                            lock (Frames) Frames.Add(Tuple.Create(BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body)));
                            // Opcode 0 is the handshake. The READY carries the display name Ann,
                            // which ReadyForm waits to see in the Discord label.
                            if (BitConverter.ToInt32(head, 0) == 0)
                                Dispatch("READY", "{\"v\":1,\"user\":{\"id\":\"7\",\"username\":\"ann_d\",\"global_name\":\"Ann\"}}");
                        }
                    } catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Loops because a pipe read may return fewer bytes than asked; false at the end of the
        /// stream ends the frame loop.
        /// </summary>
        static bool Read(Stream stream, byte[] buffer) {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = stream.Read(buffer, got, buffer.Length - got)) <= 0) return false;
            return true;
        }

        /// <summary>
        /// length changes only the declared body length, not the bytes written, so a test can
        /// announce a frame larger than it sends.
        /// </summary>
        public void Send(int op, string body, int length = -1) {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            lock (Frames) {
                pipe.Write(BitConverter.GetBytes(op), 0, 4);
                pipe.Write(BitConverter.GetBytes(length < 0 ? bytes.Length : length), 0, 4);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
        }

        public void Dispatch(string evt, string data) {
            Send(1, "{\"cmd\":\"DISPATCH\",\"evt\":\"" + evt + "\",\"data\":" + data + "}");
        }

        public int Count {
            get { lock (Frames) return Frames.Count; }
        }

        // The first frame from the `from`th on with this opcode, whose body holds `text`.
        public string WaitFor(int op, string text, int from = 0) {
            string found = null;
            FormDriver.WaitFor(() => {
                lock (Frames) found = Frames.Skip(from).Where(f => f.Item1 == op && f.Item2.Contains(text))
                                            .Select(f => f.Item2).FirstOrDefault();
                return found != null;
            }, "op " + op + " " + text);
            return found;
        }

        public void Dispose() {
            stopping = true;
            try { pipe.Dispose(); } catch { }
            // Wakes a server that still waits for a connection.
            try { using (var client = new NamedPipeClientStream(".", "discord-ipc-0")) client.Connect(500); } catch { }
        }
    }

    [Collection("AppDir")]
    public class DiscordTests {
        static Dictionary<string, object> Json(string text) {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>
        /// Returns only once the label shows the READY user, so the dispatches that follow reach a
        /// connected client.
        /// </summary>
        static FormDriver ReadyForm(DiscordPipe discord, string launcherIni) {
            var form = new FormDriver(launcherIni);
            Label label = form.Get<Label>("discordLabel");
            FormDriver.WaitFor(() => form.On(() => label.Text) == "Discord: Ann", "the Discord user");
            return form;
        }

        [Fact]
        public void PresenceFollowsTheGameInJoinMode() {
            using (var host = StandIn.Game("username = \"Hana\"\nmode = \"host\"\n"))
            using (var discord = new DiscordPipe())
            using (var form = ReadyForm(discord, "data_root=" + FormDriver.TempDir() +
                                                 "\nusername=Ann\nmode=join\nserver_address=127.0.0.1\n")) {
                form.Click("play");
                // The first activity with a join secret shows that presence went out at game
                // start, with the join-mode details and the prefixed server address.
                var args = (Dictionary<string, object>)Json(discord.WaitFor(1, "secrets"))["args"];
                var activity = (Dictionary<string, object>)args["activity"];
                Assert.Equal("Online", activity["details"]);
                Assert.Equal("tormetro10:127.0.0.1", ((Dictionary<string, object>)activity["secrets"])["join"]);
                host.WaitFor("Ann joined");
                // A direct query skips the ten-second timer; once the host lists Ann in menus,
                // that state appears in the activity.
                form.QueryRoster();
                discord.WaitFor(1, "\"state\":\"menus\"");

                // Frames are counted before the kill, so only later frames can match; a
                // SET_ACTIVITY whose args lack activity is the cleared one.
                int sent = discord.Count;
                form.Get<Process>("game").Kill();
                string cleared = discord.WaitFor(1, "SET_ACTIVITY", sent);
                Assert.False(((Dictionary<string, object>)Json(cleared)["args"]).ContainsKey("activity"));
            }
        }

        [Fact]
        public void JoinRequestsAreAnsweredAndInvitesJoinTheirServer() {
            using (var discord = new DiscordPipe())
            using (var form = ReadyForm(discord, "data_root=" + FormDriver.TempDir() + "\nmode=offline\n")) {
                // Each round must hide the controls again; accept leads to
                // SEND_ACTIVITY_JOIN_INVITE and decline to CLOSE_ACTIVITY_REQUEST, both for user
                // 42.
                foreach (string answer in new[] { "accept", "decline" }) {
                    discord.Dispatch("ACTIVITY_JOIN_REQUEST", "{\"user\":{\"id\":\"42\",\"username\":\"bo\"}}");
                    FormDriver.WaitFor(() => form.On(() => form.Get<Button>(answer).Visible), "the join request");
                    Assert.Equal("bo wants to join", form.On(() => form.Get<Label>("requestLabel").Text));
                    form.Click(answer);
                    Assert.False(form.On(() => form.Get<Button>(answer).Visible));
                }
                Assert.Contains("\"user_id\":\"42\"", discord.WaitFor(1, "SEND_ACTIVITY_JOIN_INVITE"));
                Assert.Contains("\"user_id\":\"42\"", discord.WaitFor(1, "CLOSE_ACTIVITY_REQUEST"));

                // The invite with a foreign prefix must be ignored. The second request is
                // dispatched after it and awaited, so once that request shows, the invite has been
                // handled and the mode and game can be checked as unchanged.
                discord.Dispatch("ACTIVITY_JOIN", "{\"secret\":\"other:10.0.0.9\"}");
                discord.Dispatch("ACTIVITY_JOIN_REQUEST", "{\"user\":{\"id\":\"43\",\"username\":\"cy\"}}");
                FormDriver.WaitFor(() => form.On(() => form.Get<Button>("accept").Visible), "the second request");
                Assert.Equal("offline", form.On(() => form.Get<ComboBox>("mode").SelectedItem));
                Assert.Null(form.Get<Process>("game"));

                // A matching invite switches to join mode, saves the address to launcher.ini and
                // starts the game.
                discord.Dispatch("ACTIVITY_JOIN", "{\"secret\":\"tormetro10:127.0.0.1\"}");
                FormDriver.WaitFor(() => form.Get<Process>("game") != null, "the game");
                Assert.Equal("join", form.On(() => form.Get<ComboBox>("mode").SelectedItem));
                Assert.Equal("127.0.0.1", form.On(() => form.Get<TextBox>("serverAddress").Text));
                Assert.Contains("server_address=127.0.0.1", File.ReadAllLines(Path.Combine(AppDir.Path, "launcher.ini")));
            }
        }

        [Fact]
        public void IpcAnswersPingAndConnectsAgainAfterCloseOrAnOversizedFrame() {
            using (var discord = new DiscordPipe())
            using (var ipc = new DiscordIpc("123", new Control())) {
                discord.WaitFor(0, "\"client_id\":\"123\"");
                discord.Send(3, "{\"n\":5}");
                // PING, opcode 3, must come back as PONG, opcode 4, with the same body.
                Assert.Equal("{\"n\":5}", discord.WaitFor(4, ""));
                int sent = discord.Count;
                discord.Send(2, "{\"code\":1000}");
                // After a close frame the client handshakes again; counting from sent skips the
                // first handshake.
                discord.WaitFor(0, "\"client_id\":\"123\"", sent);
                sent = discord.Count;
                // An empty body declared as 2 MiB also leads to a new handshake.
                discord.Send(1, "", 2 * 1024 * 1024);
                discord.WaitFor(0, "\"client_id\":\"123\"", sent);
            }
        }
    }
}

/*
 * Lays out a fixed-size window of settings fields, a server roster, a progress strip, a status
 * line and Discord controls, and runs the play sequence from them. Play saves the fields to the
 * settings. A pool thread then copies the mod files into the data folder, writes tormetro10.toml
 * and, when hosting, opens ports; back on the UI thread it starts tormetro10.exe and publishes a
 * Discord activity. The roster is polled every ten seconds on a pool thread, and while the game
 * runs the player's own roster row feeds the activity state. Worker threads reach controls only
 * through Ui, and the play button's Enabled flag keeps one build or game going at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RalmeVex {
    // The main window: the settings, the mod build, the game, router ports, the server roster and
    // Discord.
    internal class LauncherForm : Form {
        readonly LauncherSettings settings;
        readonly TextBox dataRoot, ps3Root, username, serverAddress, publicIp;
        readonly ComboBox mode = new ComboBox();
        readonly ListBox roster = new ListBox();
        /// <summary>
        /// A WinForms timer, so its ticks run on the UI thread, where QueryRoster reads the mode
        /// and address controls directly.
        /// </summary>
        readonly System.Windows.Forms.Timer rosterTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        readonly ProgressStrip progress = new ProgressStrip();
        readonly Label status = new Label();
        readonly Label discordLabel = new Label(), requestLabel = new Label();
        readonly FlatButton accept = new FlatButton("Accept", true), decline = new FlatButton("Decline", false);
        readonly FlatButton play = new FlatButton("PLAY", true);
        readonly DiscordIpc discord;
        /// <summary>
        /// requestUserId is the user of the join request on show, read when it is answered.
        /// presenceState is the roster text sent as the activity state; it is null until ShowRoster
        /// finds this user while the game runs.
        /// </summary>
        string requestUserId, presenceState;
        /// <summary>
        /// Unix seconds at game start, sent as the activity's start timestamp.
        /// </summary>
        long gameStart;
        /// <summary>
        /// The running game process, or null; ShowRoster sends presence only while it is set, and
        /// GameExited clears it.
        /// </summary>
        Process game;

        static string GameExe {
            get { return Path.Combine(AppDir.Path, "tormetro10.exe"); }
        }

        public LauncherForm() {
            Theme.LoadFonts();
            settings = LauncherSettings.Load();
            Text = "RalmeVex";
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            Font = Theme.Medium(10);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            // Each section sits 12 pixels under the previous one's bottom, so the window height
            // follows from the row counts.
            var gameSection = AddSection("GAME", 12, 2);
            dataRoot = AddField(gameSection, 0, "Data folder", settings.DataRoot, true);
            ps3Root = AddField(gameSection, 1, "PS3 folder", settings.Ps3Root, true);
            var online = AddSection("ONLINE", gameSection.Bottom + 12, 4);
            username = AddField(online, 0, "Username", settings.Username, false);
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.FlatStyle = FlatStyle.Flat;
            mode.BackColor = Theme.Field;
            mode.ForeColor = Theme.Text;
            mode.Items.AddRange(new object[] { "offline", "host", "join" });
            mode.SelectedItem = settings.Mode;
            // A saved mode that is none of the three items leaves SelectedIndex at -1, so it falls
            // back to offline.
            if (mode.SelectedIndex < 0) mode.SelectedIndex = 0;
            Place(online, 1, "Mode", mode, 140);
            serverAddress = AddField(online, 2, "Server address", settings.ServerAddress, false);
            publicIp = AddField(online, 3, "Public IP", settings.PublicIp, false);

            var server = AddSection("SERVER", online.Bottom + 12, 4);
            roster.SetBounds(server.Padding.Left, server.Padding.Top, server.Width - server.Padding.Horizontal, 128);
            roster.BackColor = Theme.Field;
            roster.ForeColor = Theme.Text;
            roster.BorderStyle = BorderStyle.None;
            server.Controls.Add(roster);
            rosterTimer.Tick += (s, e) => QueryRoster();
            rosterTimer.Start();
            // Shown fires once the handle exists, so the first answer reaches the roster through
            // BeginInvoke; the timer's first tick comes ten seconds later.
            Shown += (s, e) => QueryRoster();

            progress.SetBounds(12, server.Bottom + 12, 536, 6);
            status.SetBounds(12, progress.Bottom + 8, 536, 22);
            status.ForeColor = Theme.Dim;
            discordLabel.SetBounds(12, status.Bottom + 4, 360, 22);
            requestLabel.SetBounds(12, discordLabel.Bottom + 8, 200, 22);
            accept.SetBounds(216, discordLabel.Bottom + 4, 76, 28);
            decline.SetBounds(298, discordLabel.Bottom + 4, 76, 28);
            accept.Click += (s, e) => AnswerJoinRequest(true);
            decline.Click += (s, e) => AnswerJoinRequest(false);
            // The request controls stay hidden until Discord reports a join request.
            ShowJoinRequest(false);
            play.SetBounds(388, status.Bottom + 8, 160, 44);
            play.Font = Theme.Heavy(14);
            play.Click += (s, e) => Play();
            Controls.AddRange(new Control[] { progress, status, discordLabel, requestLabel, accept, decline, play });
            ClientSize = new Size(560, accept.Bottom + 12);

            DiscordIpc.Register(settings.DiscordAppId);
            discord = new DiscordIpc(settings.DiscordAppId, this);
            discord.ConnectionChanged += ShowDiscord;
            // A newer request overwrites requestUserId, so Accept or Decline answers only the
            // latest one shown.
            discord.JoinRequest += (userId, name) => {
                requestUserId = userId;
                requestLabel.Text = name + " wants to join";
                ShowJoinRequest(true);
            };
            discord.Join += JoinServer;
            ShowDiscord(false);
        }

        Section AddSection(string title, int top, int rows) {
            var section = new Section(title);
            // The height is 44 for the title area, 34 per row and 6 below. For example, SERVER's 4
            // rows give 186 pixels, which leaves room for the 128-pixel roster.
            section.SetBounds(12, top, 536, 44 + rows * 34 + 6);
            Controls.Add(section);
            return section;
        }

        // A label and its control on row `row` of a section.
        void Place(Section section, int row, string label, Control field, int width) {
            // Rows are 34 pixels apart. The 120-pixel caption sits 3 pixels lower than its
            // 26-pixel field, which starts 124 pixels in.
            int top = section.Padding.Top + row * 34;
            var caption = new Label { Text = label, ForeColor = Theme.Dim, AutoSize = false };
            caption.SetBounds(section.Padding.Left, top + 3, 120, 22);
            field.SetBounds(section.Padding.Left + 124, top, width, 26);
            section.Controls.Add(caption);
            section.Controls.Add(field);
        }

        TextBox AddField(Section section, int row, string label, string value, bool browse) {
            var box = new TextBox { Text = value, BackColor = Theme.Field, ForeColor = Theme.Text,
                                    BorderStyle = BorderStyle.FixedSingle };
            int width = section.Width - section.Padding.Horizontal - 124;
            // With browse the box is 92 pixels narrower: an 8-pixel gap plus the 84-pixel Browse
            // button to its right.
            Place(section, row, label, box, browse ? width - 92 : width);
            if (browse) {
                var button = new FlatButton("Browse", false);
                button.SetBounds(box.Right + 8, box.Top, 84, 26);
                button.Click += (s, e) => {
                    // The dialog opens at the folder typed in the box and writes back only on OK.
                    using (var dialog = new FolderBrowserDialog { SelectedPath = box.Text })
                        if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
                };
                section.Controls.Add(button);
            }
            return box;
        }

        // Fields into the settings, then to launcher.ini.
        void SaveFields() {
            // Text fields are trimmed before saving, so BuildMod's empty check treats a data
            // folder of only spaces as unset.
            settings.DataRoot = dataRoot.Text.Trim();
            settings.Ps3Root = ps3Root.Text.Trim();
            settings.Username = username.Text.Trim();
            settings.Mode = (string)mode.SelectedItem;
            settings.ServerAddress = serverAddress.Text.Trim();
            settings.PublicIp = publicIp.Text.Trim();
            settings.Save();
        }

        void SetStatus(string text) {
            status.Text = text;
        }

        // On the UI thread once the window exists; before that (--build-mod) right here.
        void Ui(Action action) {
            // After the handle exists, BeginInvoke queues the action on the UI thread and returns
            // at once, and the catch drops it while the window closes. Before that, the action
            // runs on the calling thread; after disposal it is dropped.
            if (IsHandleCreated) {
                try { BeginInvoke(action); } catch (InvalidOperationException) { }   // closing
            } else if (!IsDisposed) {
                action();
            }
        }

        /// <summary>
        /// Copies the mod into the data folder and writes the game config; null when done, else
        /// why it stopped.
        /// </summary>
        string BuildMod() {
            // Checked before any copying, so an unset data folder writes nothing.
            if (settings.DataRoot == "") return "Choose the data folder first";
            string mods = AppDir.Find("mods", "mods\\out");
            if (mods == null) return "The mods folder is missing";
            try {
                string[] files = Directory.GetFiles(mods, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++) {
                    string target = Path.Combine(settings.DataRoot,
                                                 files[i].Substring(mods.Length).TrimStart('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(files[i], target, true);
                    // done is a fresh local in each iteration, so each queued update keeps its own
                    // value: with 4 files the strip steps 0.25, 0.5, 0.75, 1.
                    double done = (i + 1.0) / files.Length;
                    Ui(() => progress.Fraction = done);
                }
                // The config is written to AppDir.Path, the working directory the game is started
                // in, as UTF-8 without a byte-order mark. Any exception in copying or writing
                // becomes the returned message.
                File.WriteAllText(Path.Combine(AppDir.Path, "tormetro10.toml"), GameConfig(),
                                  new UTF8Encoding(false));
            } catch (Exception e) {
                return "Mod build failed: " + e.Message;
            }
            return null;
        }

        // The game config template: top-level keys as TOML basic strings, LF endings.
        string GameConfig() {
            var toml = new StringBuilder();
            // The settings' Renderer goes out under the key gpu_plugin. Backslashes are escaped
            // before quotes, so the backslash added before a quote is not doubled again: C:\games
            // becomes "C:\\games".
            foreach (var kv in new[] {
                new[] { "gpu_plugin", settings.Renderer }, new[] { "data_root", settings.DataRoot },
                new[] { "ps3_root", settings.Ps3Root }, new[] { "username", settings.Username },
                new[] { "mode", settings.Mode }, new[] { "server_address", settings.ServerAddress } })
                toml.Append(kv[0]).Append(" = \"")
                    .Append(kv[1].Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"\n");
            return toml.ToString();
        }

        public void BuildModAndExit() {
            // Runs before any handle exists, so BuildMod's progress updates run inline through Ui.
            // The process exits with 0 on success, or with 1 after writing the reason to standard
            // error.
            SaveFields();
            string error = BuildMod();
            if (error != null) {
                SetStatus(error);
                Console.Error.WriteLine(status.Text);
            }
            Environment.Exit(error == null ? 0 : 1);
        }

        void ShowDiscord(bool connected) {
            // Any LastError is appended whether or not the client is connected.
            discordLabel.Text = (connected ? "Discord: " + discord.UserName : "Discord is not running") +
                                (discord.LastError != null ? " (" + discord.LastError + ")" : "");
            discordLabel.ForeColor = connected ? Theme.Green : Theme.Dim;
        }

        void ShowJoinRequest(bool visible) {
            requestLabel.Visible = accept.Visible = decline.Visible = visible;
        }

        void AnswerJoinRequest(bool yes) {
            discord.AnswerJoinRequest(requestUserId, yes);
            ShowJoinRequest(false);
        }

        // An accepted Discord invite: join the server that its secret names.
        void JoinServer(string secret) {
            // Secrets without the prefix are ignored, leaving mode and address as they were.
            // Otherwise the mode and address are saved even when Play then returns because a build
            // or the game is running.
            if (!secret.StartsWith(DiscordIpc.SecretPrefix)) return;
            mode.SelectedItem = "join";
            serverAddress.Text = secret.Substring(DiscordIpc.SecretPrefix.Length);
            SaveFields();
            Play();
        }

        void SendPresence() {
            // Rebuilt in full on each call: details follow the saved mode, and start is the game's
            // start time.
            var activity = new Dictionary<string, object> {
                { "details", settings.Mode == "host" ? "Hosting" : settings.Mode == "join" ? "Online" : "Offline" },
                { "timestamps", new Dictionary<string, object> { { "start", gameStart } } }
            };
            if (presenceState != null) activity["state"] = presenceState;
            // Online modes add a party and a join secret carrying the address others connect to:
            // the public IP when hosting, the server address when joining. JoinServer strips the
            // prefix back off.
            if (settings.Mode != "offline") {
                string address = settings.Mode == "host" ? settings.PublicIp : settings.ServerAddress;
                activity["party"] = new Dictionary<string, object> { { "id", address } };
                activity["secrets"] = new Dictionary<string, object> { { "join", DiscordIpc.SecretPrefix + address } };
            }
            discord.SetActivity(activity);
        }

        void Play() {
            if (!play.Enabled) return;   // building or the game is running
            SaveFields();
            play.Enabled = false;
            SetStatus("Building the mod...");
            // Building and port opening run on a pool thread. Their results come back to the UI
            // thread, where success starts the game and failure shows the error and enables play
            // again.
            ThreadPool.QueueUserWorkItem(_ => {
                string error = BuildMod(), note = null;
                // Ports are opened only after a successful build, and only when the saved mode is
                // host.
                if (error == null && settings.Mode == "host") note = OpenHostPorts();
                Ui(() => {
                    if (error == null) StartGame(note);
                    else { SetStatus(error); play.Enabled = true; }
                });
            });
        }

        // Off the UI thread: the firewall rule once, then the router ports; why the router did not
        // open them, or null.
        string OpenHostPorts() {
            // FirewallDone is set only when netsh exits with 0, so a failed rule is tried again on
            // the next Play. The runas verb needs UseShellExecute, and WaitForExit holds this pool
            // thread until netsh ends.
            if (!settings.FirewallDone) {
                try {
                    using (var netsh = Process.Start(new ProcessStartInfo("netsh",
                        "advfirewall firewall add rule name=\"TORMETRO 10 Server\" dir=in action=allow " +
                        "program=\"" + GameExe + "\" enable=yes") { Verb = "runas", UseShellExecute = true })) {
                        netsh.WaitForExit();
                        if (netsh.ExitCode == 0) {
                            settings.FirewallDone = true;
                            settings.Save();
                        }
                    }
                } catch (Exception) { }   // elevation declined: asked again on the next Play
            }
            string externalIp, why;
            // LanIp may be null when no adapter qualifies. A returned external IP is saved and
            // shown in the field, and why becomes the status note in StartGame.
            Upnp.OpenPorts(LanIp(), out externalIp, out why);
            if (externalIp != null) {
                settings.PublicIp = externalIp;
                settings.Save();
                Ui(() => publicIp.Text = externalIp);
            }
            return why;
        }

        // The IPv4 address of the first adapter that is up, not loopback, and has an IPv4 gateway.
        static string LanIp() {
            // Adapters are tried in the order GetAllNetworkInterfaces gives them. An up adapter
            // with only IPv6 gateways, or with an IPv4 gateway but no IPv4 address, is passed over
            // and the search goes on.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties props = nic.GetIPProperties();
                if (!props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                    continue;
                foreach (UnicastIPAddressInformation address in props.UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        return address.Address.ToString();
            }
            return null;
        }

        // This machine in host mode, the server address in join mode, none offline.
        void QueryRoster() {
            // Reads the controls rather than the saved settings, so the roster follows unsaved
            // edits; this is why it must run on the UI thread.
            string address = (string)mode.SelectedItem == "host" ? "127.0.0.1"
                           : (string)mode.SelectedItem == "join" ? serverAddress.Text.Trim() : "";
            if (address == "") {
                roster.Items.Clear();
                return;
            }
            // The status query runs on a pool thread, and its answer, null or not, is shown
            // through Ui.
            ThreadPool.QueueUserWorkItem(_ => {
                ServerStatus answer = ServerStatus.Query(address);
                Ui(() => ShowRoster(answer));
            });
        }

        void ShowRoster(ServerStatus answer) {
            roster.Items.Clear();
            if (answer == null) {
                roster.Items.Add("Server not answering");
                return;
            }
            // Each row is the name and state, plus opponents when there are any, separated by two
            // spaces, for example "Ann  menus  vs bo, cy".
            foreach (ServerStatus.Player player in answer.Players)
                roster.Items.Add(player.Name + "  " + player.State + (player.Vs.Length > 0 ? "  " + Versus(player) : ""));
            ServerStatus.Player me = answer.Find(settings.Username);
            // Presence is updated only while the game runs in an online mode and the roster lists
            // the saved username. The state shows the opponents when there are any, otherwise the
            // state text.
            if (game != null && settings.Mode != "offline" && me != null) {
                presenceState = me.Vs.Length > 0 ? Versus(me) : me.State;
                SendPresence();
            }
        }

        static string Versus(ServerStatus.Player player) {
            return "vs " + string.Join(", ", player.Vs);
        }

        void StartGame(string note) {
            // Every failure here enables play again, since Play left it disabled.
            if (!File.Exists(GameExe)) {
                SetStatus("tormetro10.exe is missing from " + AppDir.Path);
                play.Enabled = true;
                return;
            }
            // EnableRaisingEvents is needed for Exited to fire.
            game = new Process { EnableRaisingEvents = true, StartInfo = new ProcessStartInfo(GameExe) {
                WorkingDirectory = AppDir.Path, UseShellExecute = false } };
            game.Exited += (s, e) => GameExited();
            try {
                game.Start();
            } catch (Exception e) {
                game = null;
                SetStatus("The game did not start: " + e.Message);
                play.Enabled = true;
                return;
            }
            // A note from OpenHostPorts replaces the plain running message.
            SetStatus(note ?? "Game running");
            gameStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // presenceState is reset, so this run's first activity carries no roster state until
            // ShowRoster finds the user.
            presenceState = null;
            SendPresence();
        }

        // On the process's worker thread.
        void GameExited() {
            // Ports are closed and the activity cleared right on the exit thread; only the field
            // and control updates go through Ui.
            Upnp.ClosePorts();
            discord.SetActivity(null);
            Ui(() => {
                game = null;
                play.Enabled = true;
                SetStatus("Game closed");
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // The fields are saved even when the window closes without playing.
            SaveFields();
            rosterTimer.Stop();
            Upnp.ClosePorts();
            discord.Dispose();
            base.OnFormClosing(e);
        }
    }
}

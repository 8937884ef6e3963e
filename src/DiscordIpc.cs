/*
 * Keeps a Discord local RPC session alive on a background thread. It tries the pipes discord-ipc-0
 * through discord-ipc-9, sends a handshake, then reads length-prefixed JSON frames and reacts to
 * READY, join and join-request dispatches. The presence the game asks for is stored under sendLock
 * and is pushed only after READY, and again after every reconnect. Events raised on the worker
 * thread are handed to the UI control with BeginInvoke, and are dropped while its handle does not
 * exist. Dispose stops the retry loop and clears the presence before closing the pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RalmeVex
{
    /// <summary>
    /// Sets the "Playing &lt;game&gt;" status through Discord's local RPC pipe and handles
    /// Ask to Join.
    ///
    /// Plain named pipe + JSON framing, no SDK.
    /// </summary>
    internal sealed class DiscordIpc : IDisposable
    {
        public const string SecretPrefix = "tormetro10:";

        /// <summary>
        /// Raised on the UI thread, and only when the connected state actually flips.
        /// </summary>
        public event Action<bool> ConnectionChanged;
        public event Action<string> Join;                      // we accepted an invite
        public event Action<string, string> JoinRequest;       // userId, display name

        public bool Connected { get; private set; }
        public string UserName { get; private set; }
        public string LastError { get; private set; }

        private readonly string appId;
        private readonly Control ui;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly Thread thread;
        private readonly object sendLock = new object();
        /// <summary>
        /// Volatile so the worker thread sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Replaced by the worker on each connection. WriteRaw copies it to a local before using
        /// it.
        /// </summary>
        private NamedPipeClientStream pipe;
        private Dictionary<string, object> activity;   // last presence asked for by the game
        private bool activitySent;                      // nothing reaches Discord until READY

        public DiscordIpc(string appId, Control ui)
        {
            this.appId = appId;
            this.ui = ui;
            // The thread starts from the constructor. IsBackground lets the process exit while the
            // thread is still waiting on the pipe.
            thread = new Thread(Run) { IsBackground = true, Name = "Discord IPC" };
            thread.Start();
        }

        public void SetActivity(Dictionary<string, object> a)
        {
            // Clearing activitySent marks the new value as pending. While not connected it simply
            // waits until READY calls TrySendActivity.
            lock (sendLock) { activity = a; activitySent = false; }
            TrySendActivity();
        }

        public void AnswerJoinRequest(string userId, bool accept)
        {
            // Accepting sends SEND_ACTIVITY_JOIN_INVITE and declining sends
            // CLOSE_ACTIVITY_REQUEST. Both go through Send, so write errors are ignored and
            // nothing is sent while there is no pipe.
            Send(new Dictionary<string, object>
            {
                { "cmd", accept ? "SEND_ACTIVITY_JOIN_INVITE" : "CLOSE_ACTIVITY_REQUEST" },
                { "args", new Dictionary<string, object> { { "user_id", userId } } },
                { "nonce", Guid.NewGuid().ToString() },
            });
        }

        public void Dispose()
        {
            stopping = true;
            // A SET_ACTIVITY carrying only the pid and no activity asks Discord to clear the
            // status.
            try { if (Connected) Send(ActivityCommand(null)); } catch { }
            try { if (pipe != null) pipe.Dispose(); } catch { }
        }

        public static void Register(string appId)
        {
            try
            {
                string exe = Application.ExecutablePath;
                // Registers a per-user discord-<appId> URL scheme whose open command runs this
                // executable with --discord. Registry errors are ignored.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\discord-" + appId))
                {
                    k.SetValue("", "URL:Run game " + appId + " protocol");
                    k.SetValue("URL Protocol", "");
                    using (RegistryKey icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\"");
                    using (RegistryKey cmd = k.CreateSubKey("shell\\open\\command")) cmd.SetValue("", "\"" + exe + "\" --discord");
                }
            }
            catch { }
        }

        // -------------------------------------------------------------------- worker thread

        private void Run()
        {
            while (!stopping)
            {
                // Any exception from connecting or reading ends the session, and the state below
                // is reset before retrying.
                try { if (Connect()) ReadLoop(); } catch { }
                SetConnected(false);
                try { if (pipe != null) pipe.Dispose(); } catch { }
                pipe = null;
                // 50 sleeps of 100 ms give about 5 s between tries. The short steps let Dispose
                // end the wait within about 100 ms.
                for (int i = 0; i < 50 && !stopping; i++) Thread.Sleep(100);   // ~5 s between tries
            }
        }

        private bool Connect()
        {
            // Each pipe gets 300 ms to accept, so a full miss of all ten takes about 3 s.
            for (int i = 0; i < 10; i++)
            {
                NamedPipeClientStream p = new NamedPipeClientStream(".", "discord-ipc-" + i,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    p.Connect(300);
                    pipe = p;
                    // Handshake frame (opcode 0) with protocol version 1 and the client id. Handle
                    // waits for the READY dispatch that follows it.
                    Write(0, new Dictionary<string, object> { { "v", 1 }, { "client_id", appId } });
                    return true;
                }
                catch { p.Dispose(); continue; }
            }
            return false;
        }

        private void ReadLoop()
        {
            // Every frame starts with 8 bytes: an Int32 opcode, then an Int32 body length, both in
            // BitConverter's machine byte order.
            byte[] head = new byte[8];
            while (!stopping)
            {
                ReadExactly(head, 8);
                int op = BitConverter.ToInt32(head, 0);
                int len = BitConverter.ToInt32(head, 4);
                // A negative length or one over 1 MiB is treated as a corrupt stream. Throwing
                // ends the session so Run reconnects.
                if (len < 0 || len > 1024 * 1024) throw new IOException("bad frame");
                byte[] body = new byte[len];
                ReadExactly(body, len);
                string text = Encoding.UTF8.GetString(body);

                // Opcode 2 closes the session, opcode 3 is echoed back as opcode 4, and only
                // opcode 1 frames reach Handle. Frames whose JSON fails to parse are skipped.
                if (op == 2) throw new IOException("closed by Discord: " + text);
                if (op == 3) { WriteRaw(4, body); continue; }       // PING -> PONG
                if (op != 1) continue;

                Dictionary<string, object> msg;
                try { msg = json.Deserialize<Dictionary<string, object>>(text); } catch { continue; }
                Handle(msg);
            }
        }

        private void Handle(Dictionary<string, object> msg)
        {
            string cmd = Str(msg, "cmd"), evt = Str(msg, "evt");
            // Null when "data" is absent or is not a JSON object, so each branch below checks for
            // it.
            Dictionary<string, object> data = msg.ContainsKey("data") ? msg["data"] as Dictionary<string, object> : null;

            // Error replies are only recorded, for example "SET_ACTIVITY: <message>".
            if (evt == "ERROR") { LastError = cmd + ": " + (data != null ? Str(data, "message") : "?"); return; }

            if (cmd == "DISPATCH" && evt == "READY")
            {
                var user = data != null && data.ContainsKey("user") ? data["user"] as Dictionary<string, object> : null;
                UserName = user == null ? null : (Str(user, "global_name") ?? Str(user, "username"));
                // Both subscriptions are sent after every READY, so each new connection gets them
                // again.
                foreach (string e in new[] { "ACTIVITY_JOIN", "ACTIVITY_JOIN_REQUEST" })
                    Send(new Dictionary<string, object> { { "cmd", "SUBSCRIBE" }, { "evt", e }, { "nonce", Guid.NewGuid().ToString() } });
                // Must come before TrySendActivity, which returns early while Connected is false.
                SetConnected(true);
                lock (sendLock) activitySent = false;
                TrySendActivity();
            }
            else if (cmd == "DISPATCH" && evt == "ACTIVITY_JOIN" && data != null)
            {
                string secret = Str(data, "secret");
                if (secret != null && Join != null) Post(() => Join(secret));
            }
            else if (cmd == "DISPATCH" && evt == "ACTIVITY_JOIN_REQUEST" && data != null)
            {
                var user = data.ContainsKey("user") ? data["user"] as Dictionary<string, object> : null;
                if (user != null && JoinRequest != null)
                {
                    // Falls back from global_name to username to "Someone". A request without a
                    // user id raises nothing.
                    string id = Str(user, "id"), name = Str(user, "global_name") ?? Str(user, "username") ?? "Someone";
                    if (id != null) Post(() => JoinRequest(id, name));
                }
            }
        }

        private void SetConnected(bool c)
        {
            if (Connected == c) return;
            Connected = c;
            if (ConnectionChanged != null) Post(() => ConnectionChanged(c));
        }

        /// <summary>
        /// BeginInvoke queues the call without blocking the worker. Nothing runs if the control has
        /// no handle yet.
        /// </summary>
        private void Post(Action a) { try { if (ui.IsHandleCreated) ui.BeginInvoke(a); } catch { } }

        private void TrySendActivity()
        {
            Dictionary<string, object> a;
            lock (sendLock)
            {
                // The check and the claim happen under one lock, so a pending value is sent by
                // only one of the caller thread and the worker.
                if (!Connected || activitySent) return;
                a = activity;
                activitySent = true;
            }
            Send(ActivityCommand(a));
        }

        private static Dictionary<string, object> ActivityCommand(Dictionary<string, object> a)
        {
            // The pid tells Discord which process the presence belongs to.
            var args = new Dictionary<string, object> { { "pid", Process.GetCurrentProcess().Id } };
            if (a != null) args["activity"] = a;
            return new Dictionary<string, object> { { "cmd", "SET_ACTIVITY" }, { "args", args }, { "nonce", Guid.NewGuid().ToString() } };
        }

        private void Send(Dictionary<string, object> msg)
        {
            // Write failures are dropped here. A broken pipe surfaces when ReadLoop's next read
            // fails.
            try { Write(1, msg); } catch { }
        }

        private void Write(int op, Dictionary<string, object> msg)
        {
            WriteRaw(op, Encoding.UTF8.GetBytes(json.Serialize(msg)));
        }

        private void WriteRaw(int op, byte[] body)
        {
            NamedPipeClientStream p = pipe;
            if (p == null) return;
            // For a 20-byte body the buffer is 28 bytes: the opcode at 0–3, 20 at 4–7, and the
            // body from offset 8.
            byte[] head = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(head, 0);
            BitConverter.GetBytes(body.Length).CopyTo(head, 4);
            body.CopyTo(head, 8);
            // The lock keeps whole frames from the worker (PONG, subscriptions) and from other
            // threads from interleaving on the pipe.
            lock (sendLock) { p.Write(head, 0, head.Length); p.Flush(); }
        }

        private void ReadExactly(byte[] buf, int len)
        {
            int got = 0;
            while (got < len)
            {
                // Read may return fewer bytes than asked for, so this loops until len bytes
                // arrive. A return of 0 means the pipe ended.
                int n = pipe.Read(buf, got, len - got);
                if (n <= 0) throw new IOException("pipe closed");
                got += n;
            }
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns null for a null dictionary, a missing key or a null value. Any other value
            // goes through ToString, so numbers come back as text.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null;
        }
    }
}

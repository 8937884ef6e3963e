// Stand-in for the Discord client, which is not ours: a pipe server on discord-ipc-0 with Discord's
// framing (int32 opcode, int32 length, UTF-8 JSON). It answers the handshake with a READY for the
// user named on its command line, prints every frame it gets, and sends what standard input asks:
// "request <userId> <name>" an ACTIVITY_JOIN_REQUEST, "join <secret>" an ACTIVITY_JOIN.
// Usage: Discord.exe <username>
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Discord {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static NamedPipeServerStream pipe;   // the connected launcher, or null

    static void Main(string[] args) {
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) {
                string[] words = line.Split(new[] { ' ' }, 3);
                if (words[0] == "request" && words.Length == 3)
                    Send(1, Dispatch("ACTIVITY_JOIN_REQUEST", new { user = new { id = words[1], username = words[2] } }));
                else if (words[0] == "join" && words.Length > 1)
                    Send(1, Dispatch("ACTIVITY_JOIN", new { secret = line.Substring(5) }));
                else
                    Console.WriteLine("commands: request <userId> <name> | join <secret>");
            }
        }) { IsBackground = true }.Start();
        while (true) {
            using (var server = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1)) {
                server.WaitForConnection();
                Console.WriteLine("connected");
                try { Serve(server, args[0]); } catch (IOException) { }
                pipe = null;
                Console.WriteLine("disconnected");
            }
        }
    }

    static void Serve(NamedPipeServerStream server, string username) {
        var head = new byte[8];
        while (Read(server, head)) {
            int op = BitConverter.ToInt32(head, 0);
            var body = new byte[BitConverter.ToInt32(head, 4)];
            if (!Read(server, body)) return;
            Console.WriteLine("op " + op + ": " + Encoding.UTF8.GetString(body));
            if (op == 0) {
                pipe = server;
                Send(1, Dispatch("READY", new { v = 1, user = new { id = "1", username = username } }));
            } else if (op == 3) {
                Send(4, Encoding.UTF8.GetString(body));   // PING -> PONG
            } else if (op == 2) {
                return;
            }
        }
    }

    static string Dispatch(string evt, object data) {
        return json.Serialize(new { cmd = "DISPATCH", evt = evt, data = data });
    }

    static bool Read(Stream stream, byte[] buffer) {
        for (int got = 0, n; got < buffer.Length; got += n)
            if ((n = stream.Read(buffer, got, buffer.Length - got)) <= 0) return false;
        return true;
    }

    static void Send(int op, string text) {
        NamedPipeServerStream server = pipe;
        if (server == null) { Console.WriteLine("no launcher connected"); return; }
        byte[] body = Encoding.UTF8.GetBytes(text), frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        lock (json) {
            server.Write(frame, 0, frame.Length);
            server.Flush();
        }
    }
}

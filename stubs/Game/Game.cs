// Stand-in for the game TORMETRO 10 and its server, which are not ours: it reads tormetro10.toml
// from its own folder and prints each key it read. In host mode it answers the roster query
// ("RLQ?" on UDP 3658) with itself and each game that joined it over TCP 42100; in join mode it
// joins server_address:42100 with its username. It runs until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Game {
    static readonly List<string> joined = new List<string>();
    static TcpClient server;

    static int Main() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        var config = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(Path.Combine(folder, "tormetro10.toml"))) {
            int eq = line.IndexOf('=');
            if (eq <= 0 || line.TrimStart().StartsWith("[")) continue;
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) {
                var text = new StringBuilder();   // a TOML basic string: \\ and \" escaped
                for (int i = 1; i < value.Length - 1; i++)
                    text.Append(value[i] == '\\' ? value[++i] : value[i]);
                value = text.ToString();
            }
            config[key] = value;
            Console.WriteLine(key + " = " + value);
        }
        string name, mode, address;
        config.TryGetValue("username", out name);
        config.TryGetValue("mode", out mode);
        config.TryGetValue("server_address", out address);
        if (mode == "host") Host(name ?? "");
        if (mode == "join") {
            try {
                server = new TcpClient(address, 42100);
                var writer = new StreamWriter(server.GetStream());
                writer.WriteLine(name);
                writer.Flush();
                Console.WriteLine("joined " + address);
            } catch (Exception e) {
                Console.WriteLine("could not join " + address + ": " + e.Message);
            }
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static void Host(string name) {
        var games = new TcpListener(IPAddress.Any, 42100);
        games.Start();
        new Thread(() => {
            while (true) {
                TcpClient game = games.AcceptTcpClient();
                new Thread(() => Joined(game)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        var status = new UdpClient(new IPEndPoint(IPAddress.Any, 3658));
        new Thread(() => {
            while (true) {
                var from = new IPEndPoint(IPAddress.Any, 0);
                if (Encoding.ASCII.GetString(status.Receive(ref from)) != "RLQ?") continue;
                List<string> names;
                lock (joined) names = new[] { name }.Concat(joined).ToList();
                var players = names.Select(n => new Dictionary<string, object> {
                    { "name", n }, { "state", "menus" }, { "vs", new string[0] } });
                byte[] reply = Encoding.UTF8.GetBytes("RLQS" + new JavaScriptSerializer().Serialize(
                    new Dictionary<string, object> { { "players", players.ToList() } }));
                status.Send(reply, reply.Length, from);
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("hosting");
    }

    // A joined game stays on the roster while its connection is open.
    static void Joined(TcpClient game) {
        using (var reader = new StreamReader(game.GetStream())) {
            string name = reader.ReadLine();
            if (name == null) return;
            lock (joined) joined.Add(name);
            Console.WriteLine(name + " joined");
            try { while (reader.ReadLine() != null) { } } catch (IOException) { }
            lock (joined) joined.Remove(name);
            Console.WriteLine(name + " left");
        }
    }
}

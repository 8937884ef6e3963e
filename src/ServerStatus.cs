/*
 * Asks a game server over UDP for its player roster and turns the JSON reply into Player entries
 * that can be looked up by name. Query sends "RLQ?" to the port (3658 by default) and waits for
 * one datagram. It checks for the "RLQS" prefix and deserializes the rest. Any exception, a
 * timeout included, yields null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace RalmeVex
{
    /// <summary>
    /// Pulls the roster off the server's status address, so the window can show who is where
    /// before anyone has connected.
    /// </summary>
    internal sealed class ServerStatus
    {
        public sealed class Player
        {
            public string Name;
            public string State;      // "menus" when the server gives none
            /// <summary>
            /// String forms of the non-null entries of "vs". Empty when the key is missing or is
            /// not an array.
            /// </summary>
            public string[] Vs;
        }

        public List<Player> Players = new List<Player>();

        /// <summary>
        /// Returns the first player whose name matches ignoring case, or null when none does.
        /// </summary>
        public Player Find(string name)
        {
            foreach (Player p in Players)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        /// <summary>Sends the status query and parses the JSON roster that follows the "RLQS"
        /// header; null when the server does not answer in time or answers something else.</summary>
        public static ServerStatus Query(string serverIp, int port = 3658)
        {
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    // After 2000 ms Receive throws, and the outer catch turns that into null.
                    udp.Client.ReceiveTimeout = 2000;
                    byte[] req = Encoding.ASCII.GetBytes("RLQ?");
                    udp.Send(req, req.Length, serverIp, port);
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    // Only the first datagram is read, so the whole roster must fit in one reply.
                    byte[] data = udp.Receive(ref from);

                    if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "RLQS")
                        return null;

                    var ser = new JavaScriptSerializer();
                    // The bytes after the 4-byte header are UTF-8 JSON. For example,
                    // "RLQS{\"players\":[]}" gives an empty roster.
                    var body = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data, 4, data.Length - 4));
                    var result = new ServerStatus();

                    // JavaScriptSerializer returns JSON arrays as ArrayList and objects as
                    // Dictionary<string, object>. Entries of any other shape are skipped.
                    var players = body.ContainsKey("players") ? body["players"] as ArrayList : null;
                    if (players != null)
                    {
                        foreach (object pObj in players)
                        {
                            var p = pObj as Dictionary<string, object>;
                            if (p == null) continue;
                            var vs = new List<string>();
                            var vsArr = p.ContainsKey("vs") ? p["vs"] as ArrayList : null;
                            if (vsArr != null)
                                foreach (object v in vsArr) if (v != null) vs.Add(v.ToString());
                            // A missing name becomes "" and a missing state becomes "menus".
                            result.Players.Add(new Player {
                                Name  = p.ContainsKey("name")  ? Convert.ToString(p["name"])  : "",
                                State = p.ContainsKey("state") ? Convert.ToString(p["state"]) : "menus",
                                Vs    = vs.ToArray()
                            });
                        }
                    }
                    return result;
                }
            }
            catch { return null; }
        }
    }
}

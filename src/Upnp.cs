using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalmeVex
{
    /// <summary>
    /// Opens the game ports on the router through UPnP IGD port mappings.
    ///
    /// The router's control endpoint is cached after the first successful discovery, and
    /// refusals are reported back to the caller instead of being swallowed.
    /// </summary>
    internal static class Upnp
    {
        /// <summary>
        /// TCP ports are mapped before UDP ones, and each external port is mapped to the same
        /// internal port.
        /// </summary>
        private static readonly int[] TcpPorts = { 42100, 10041 };
        private static readonly int[] UdpPorts = { 3658 };

        /// <summary>
        /// Only the mappings added by this process are recorded here, so ClosePorts never deletes a
        /// forwarding someone else made. A tuple of port and protocol compares by value, so
        /// Contains catches a repeat from a second OpenPorts call.
        /// </summary>
        private static readonly List<Tuple<int, string>> opened = new List<Tuple<int, string>>();
        private static string controlUrl;      // endpoint we found last time, reused to save a discovery
        private static string serviceType;

        /// <summary>IPv4 gateways of every adapter that is up, those of the adapter holding the LAN
        /// address first.</summary>
        private static List<IPAddress> Gateways(string lanIp)
        {
            var preferred = new List<IPAddress>();
            var others = new List<IPAddress>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); } catch { continue; }
                // Comparing text forms matches the LAN address exactly as the caller passed it; an
                // adapter holding another address only feeds the second list.
                bool hasLanIp = props.UnicastAddresses.Any(a => a.Address.ToString() == lanIp);
                foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                {
                    if (gw.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (gw.Address.Equals(IPAddress.Any)) continue;
                    (hasLanIp ? preferred : others).Add(gw.Address);
                }
            }
            // Distinct keeps the first occurrence, so a gateway shared by both lists stays at the
            // front.
            return preferred.Concat(others).Distinct().ToList();
        }

        /// <summary>The LOCATION of every UPnP gateway that answers. The search is sent to each
        /// gateway directly and to the SSDP multicast address.</summary>
        private static List<string> Discover(string lanIp)
        {
            var locations = new List<string>();
            // Every probe goes to UDP 1900 on each gateway. Some routers answer a direct M-SEARCH
            // even when multicast is filtered.
            var gateways = Gateways(lanIp).Select(g => new IPEndPoint(g, 1900)).ToList();
            gateways.Add(new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));

            // Port 0 lets the OS pick a free local port; replies come back to this same socket.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Receive throws once 2.5 s pass with nothing; the loop below treats that as the
                // end of the search.
                udp.Client.ReceiveTimeout = 2500;
                // Both IGD versions are asked for, because a router may answer only to the version
                // it implements.
                foreach (string st in new[]
                {
                    "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
                    "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
                })
                {
                    byte[] probe = Encoding.ASCII.GetBytes(
                        "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                    foreach (IPEndPoint gw in gateways)
                    {
                        try { udp.Send(probe, probe.Length, gw); } catch { }
                    }
                }

                // Wait up to 3 s; once an answer is in, give the others only a short grace period.
                DateTime end = DateTime.UtcNow.AddSeconds(3);
                while (DateTime.UtcNow < end)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    // A timeout or socket error ends the search with whatever locations are
                    // already in.
                    try { data = udp.Receive(ref from); } catch { break; }
                    foreach (string line in Encoding.ASCII.GetString(data).Split('\n'))
                    {
                        int colon = line.IndexOf(':');
                        // Header names are case-insensitive in SSDP, and colon <= 0 skips the
                        // status line and blank lines.
                        if (colon <= 0 || !line.Substring(0, colon).Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string loc = line.Substring(colon + 1).Trim();
                        if (!locations.Contains(loc)) locations.Add(loc);
                    }
                    // Example: the first reply at 0.5 s moves the end to 0.9 s, so later routers
                    // get 400 ms more, never past the 3 s limit.
                    if (locations.Count > 0)
                    {
                        DateTime settle = DateTime.UtcNow.AddMilliseconds(400);
                        if (settle < end) end = settle;
                    }
                }
            }
            return locations;
        }

        private static string Http(string url, string soapAction, string body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Timeout covers the connection and the response; ReadWriteTimeout covers the stream
            // reads and writes; both are 5 s.
            req.Timeout = req.ReadWriteTimeout = 5000;
            req.Proxy = null;   // never let a system proxy intercept the LAN request

            // With no SOAP action this is a plain GET, used to fetch the device description.
            if (soapAction != null)
            {
                req.Method = "POST";
                req.ContentType = "text/xml; charset=\"utf-8\"";
                req.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                // A length set in advance makes the request go out in one piece instead of in
                // chunks.
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (WebResponse resp = req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd();
            }
            catch (WebException e)
            {
                // With no response (timeout, refused connection), the original WebException goes
                // up unchanged.
                if (e.Response == null) throw;
                // A SOAP fault comes back as an HTTP error. Its errorDescription becomes an
                // InvalidOperationException, which is the only type Add catches to try the
                // fallback lease.
                using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
                    throw new InvalidOperationException(Tag(sr.ReadToEnd(), "errorDescription") ?? e.Message);
            }
        }

        private static string Tag(string xml, string name)
        {
            // The optional "prefix:" matches namespaced tags such as <u:NewExternalIPAddress>. The
            // value stops at the first '<', so nested elements return "" or nothing. The name goes
            // into the pattern as it is.
            Match m = Regex.Match(xml, "<(?:\\w+:)?" + name + ">([^<]*)<");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private static bool FindService(string location)
        {
            string rootDesc = Http(location, null, null);
            // Lazy matching takes one service at a time. The first WANIP or WANPPP service found
            // wins, whatever the device tree order.
            foreach (Match svc in Regex.Matches(rootDesc, "<service>([\\s\\S]*?)</service>"))
            {
                string type = Tag(svc.Groups[1].Value, "serviceType");
                string ctrl = Tag(svc.Groups[1].Value, "controlURL");
                if (type == null || ctrl == null)
                    continue;
                if (type.Contains(":WANIPConnection:") || type.Contains(":WANPPPConnection:"))
                {
                    string urlBase = Tag(rootDesc, "URLBase");
                    // URLBase, when present, overrides the description location as the base for
                    // resolving the control path.
                    Uri baseUri = new Uri(string.IsNullOrEmpty(urlBase) ? location : urlBase);
                    controlUrl = new Uri(baseUri, ctrl).ToString();  // ctrl can be relative or absolute
                    serviceType = type;
                    return true;
                }
            }
            return false;
        }

        private static string Soap(string action, string args)
        {
            // The action element must be in the service's own namespace, and the SOAPAction header
            // repeats "type#action". Routers reject a call when the two disagree.
            string env =
                "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                "<u:" + action + " xmlns:u=\"" + serviceType + "\">" + args + "</u:" + action + ">" +
                "</s:Body></s:Envelope>";
            // Needs FindService to have set controlUrl and serviceType first.
            return Http(controlUrl, serviceType + "#" + action, env);
        }

        private static void Add(int port, string proto, string lanIp)
        {
            // An empty NewRemoteHost means the mapping accepts traffic from any remote address.
            string core =
                "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + port + "</NewExternalPort>" +
                "<NewProtocol>" + proto + "</NewProtocol><NewInternalPort>" + port + "</NewInternalPort>" +
                "<NewInternalClient>" + lanIp + "</NewInternalClient><NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>TORMETRO 10 Server</NewPortMappingDescription>";

            // Prefer a permanent lease; for a router that refuses it, fall back to a week-long one.
            try
            {
                // Some IGDv1 routers only accept a lease of 0; IGDv2 ones may refuse it. 604800 s
                // is 7 days.
                Soap("AddPortMapping", core + "<NewLeaseDuration>0</NewLeaseDuration>");
            }
            catch (InvalidOperationException)
            {
                // If this second attempt also fails, its exception goes to OpenPorts, which
                // records the port as refused.
                Soap("AddPortMapping", core + "<NewLeaseDuration>604800</NewLeaseDuration>");
            }

            string resp;
            try
            {
                // Reading the entry back catches routers that acknowledge the add but store
                // nothing.
                resp = Soap("GetSpecificPortMappingEntry",
                    "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + port + "</NewExternalPort>" +
                    "<NewProtocol>" + proto + "</NewProtocol>");
            }
            catch (InvalidOperationException)
            {
                throw new InvalidOperationException("router said OK but did not open it");
            }
            string target = Tag(resp, "NewInternalClient");
            // A mapping pointing at another LAN client means the add did not take over the port.
            // That port counts as refused and is not recorded, so ClosePorts leaves it alone.
            if (target != null && target != lanIp)
                throw new InvalidOperationException("already forwarded to " + target);
        }

        private static void Remove(int port, string proto)
        {
            Soap("DeletePortMapping",
                "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + port + "</NewExternalPort>" +
                "<NewProtocol>" + proto + "</NewProtocol>");
        }

        /// <summary>
        /// Maps every game port to this LAN address. `externalIp` is the router's public address
        /// when it reports one. A later call reuses the router found by the first one, while it
        /// still answers there, instead of running a fresh discovery.
        /// </summary>
        public static bool OpenPorts(string lanIp, out string externalIp, out string why)
        {
            externalIp = null;
            why = null;
            if (string.IsNullOrEmpty(lanIp)) { why = "No network connection"; return false; }

            try
            {
                // Discovery runs while no control URL is cached, or when the cached one no longer
                // answers as it did (the router restarted elsewhere, or this machine changed
                // network). A router that stays silent is asked again on the next call.
                if (controlUrl != null)
                    try { Soap("GetExternalIPAddress", ""); } catch { controlUrl = null; }
                if (controlUrl == null)
                {
                    foreach (string location in Discover(lanIp))
                        try { if (FindService(location)) break; } catch { }
                    if (controlUrl == null) { why = "Router did not answer UPnP"; return false; }
                }

                try
                {
                    // The external address only adds information. Failing to get it never fails
                    // the port mapping.
                    externalIp = Tag(Soap("GetExternalIPAddress", ""), "NewExternalIPAddress");
                }
                catch { /* optional */ }
                // Some routers report "" when they have no WAN address; that is shown as null too.
                if (externalIp == "") externalIp = null;

                // Keep going through the list on failure instead of stopping at the first one, so
                // every port that can be opened still is.
                bool all = true;
                string firstRefusal = null;
                foreach (Tuple<int, string> m in TcpPorts.Select(p => Tuple.Create(p, "TCP"))
                                                         .Concat(UdpPorts.Select(p => Tuple.Create(p, "UDP"))))
                {
                    try
                    {
                        Add(m.Item1, m.Item2, lanIp);
                        // Locked because ClosePorts may run on another thread and clear the list.
                        lock (opened) { if (!opened.Contains(m)) opened.Add(m); }
                    }
                    catch (Exception e)
                    {
                        all = false;
                        // Only the first failure is reported, since later ones usually share its
                        // cause.
                        if (firstRefusal == null) firstRefusal = m.Item2 + " " + m.Item1 + ": " + e.Message;
                    }
                }
                if (!all) why = "Router refused " + firstRefusal;
                return all;
            }
            catch (Exception e)
            {
                why = "UPnP failed (" + e.Message + ")";
                return false;
            }
        }

        /// <summary>
        /// Takes away only what OpenPorts added; a router that already forwarded these ports is
        /// only reported on and left alone.
        /// </summary>
        public static void ClosePorts()
        {
            lock (opened)
            {
                // Without a cached control URL nothing can have been added, so there is nothing to
                // delete.
                if (controlUrl != null)
                    foreach (Tuple<int, string> m in opened)
                    {
                        // A failed delete is ignored; the entry is still cleared, so it will not
                        // be tried again.
                        try { Remove(m.Item1, m.Item2); } catch { }
                    }
                // Keep the gateway we found: asking again after relaunching the game
                // (which closes first) should not have to rediscover the router.
                opened.Clear();
            }
        }
    }
}

// Stand-in for the home router, which is not ours: a UPnP Internet Gateway Device (IGD:1) with one
// WANIPConnection:1 service. It answers M-SEARCH on UDP 1900, serves its description and the SOAP
// actions on a real mapping table over HTTP, and prints each action.
// Usage: Router.exe <address> <external address> [weekly] [PROTO:PORT:CLIENT ...]
//   weekly: a permanent lease (0) is refused, as some routers do;
//   PROTO:PORT:CLIENT: a mapping that the router holds from the start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class Router {
    const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    // "TCP 42100" -> { internal client, lease }
    static readonly Dictionary<string, string[]> table = new Dictionary<string, string[]>();
    static string external;
    static bool weekly;

    static void Main(string[] args) {
        string location = "http://" + args[0] + ":49152/";
        external = args[1];
        foreach (string arg in args.Skip(2)) {
            string[] m = arg.Split(':');
            if (arg == "weekly") weekly = true;
            else table[m[0] + " " + m[1]] = new[] { m[2], "0" };
        }
        var http = new HttpListener();
        http.Prefixes.Add(location);
        http.Start();
        var ssdp = new UdpClient(new IPEndPoint(IPAddress.Any, 1900));
        new Thread(() => {
            while (true) {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string probe = Encoding.ASCII.GetString(ssdp.Receive(ref from));
                if (!probe.StartsWith("M-SEARCH") || !probe.Contains("device:InternetGatewayDevice:1"))
                    continue;
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\n" +
                    "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nEXT:\r\n" +
                    "LOCATION: " + location + "desc.xml\r\n\r\n");
                ssdp.Send(reply, reply.Length, from);
            }
        }) { IsBackground = true }.Start();
        Console.WriteLine("router at " + location);
        while (true) Serve(http.GetContext());
    }

    static string Arg(string body, string name) {
        Match m = Regex.Match(body, "<" + name + ">([^<]*)<");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    static void Serve(HttpListenerContext context) {
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        string soapAction = context.Request.Headers["SOAPAction"];
        string reply, fault = null;
        if (soapAction == null) {
            // A real IGD:1 description nests WANIPConnection inside WANDevice and
            // WANConnectionDevice under deviceList and carries specVersion; this stub lists the
            // service directly on the root device.
            reply = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><serviceList>" +
                "<service><serviceType>" + Service + "</serviceType><controlURL>/ctl</controlURL></service>" +
                "</serviceList></device></root>";
        } else {
            string action = soapAction.Trim('"').Split('#').Last();
            string key = Arg(body, "NewProtocol") + " " + Arg(body, "NewExternalPort");
            string shown = key, result = "";
            string[] entry;
            lock (table) {
                bool held = table.TryGetValue(key, out entry);
                if (action == "AddPortMapping") {
                    string client = Arg(body, "NewInternalClient"), lease = Arg(body, "NewLeaseDuration");
                    shown += " " + client + " lease " + lease;
                    if (weekly && lease == "0") fault = "402 Invalid Args";
                    else if (held && entry[0] != client) fault = "718 ConflictInMappingEntry";
                    else table[key] = new[] { client, lease };
                } else if (action == "GetSpecificPortMappingEntry" && held) {
                    // A real router returns the internal port and the remaining lease; this stub
                    // echoes the external port and the stored lease.
                    result = "<NewInternalPort>" + Arg(body, "NewExternalPort") + "</NewInternalPort>" +
                        "<NewInternalClient>" + entry[0] + "</NewInternalClient><NewEnabled>1</NewEnabled>" +
                        "<NewLeaseDuration>" + entry[1] + "</NewLeaseDuration>";
                } else if (action == "DeletePortMapping" && held) {
                    table.Remove(key);
                } else if (action == "GetExternalIPAddress") {
                    shown = external;
                    result = "<NewExternalIPAddress>" + external + "</NewExternalIPAddress>";
                } else {
                    fault = action.EndsWith("PortMappingEntry") || action == "DeletePortMapping"
                        ? "714 NoSuchEntryInArray" : "401 Invalid Action";
                }
            }
            Console.WriteLine(action + " " + shown + " -> " + (fault ?? "OK"));
            reply = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                (fault == null
                    ? "<u:" + action + "Response xmlns:u=\"" + Service + "\">" + result + "</u:" + action + "Response>"
                    : "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
                      "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + fault.Substring(0, 3) +
                      "</errorCode><errorDescription>" + fault.Substring(4) + "</errorDescription></UPnPError>" +
                      "</detail></s:Fault>") + "</s:Body></s:Envelope>";
        }
        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = fault == null ? 200 : 500;
        context.Response.ContentType = "text/xml; charset=\"utf-8\"";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}

// Stand-in for the sing-box proxy core, which the browser downloads and no registry serves. Written
// from ProxyCore's use of it: `sing-box run -c <config>` reads the config ProxyCore writes, listens
// on the http inbound's address and port as an HTTP proxy (CONNECT tunnels and plain absolute-URI
// requests) and sends each connection through the first outbound: `direct` connects to the target,
// `http` goes through that upstream proxy (server, server_port); any other type is answered 502.
// It runs until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SingBoxStandIn
{
    internal static class Program
    {
        private static Dictionary<string, object> _outbound;

        private static int Main(string[] args)
        {
            int c = Array.IndexOf(args, "-c");
            if (args.Length < 3 || args[0] != "run" || c < 0 || c + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: sing-box run -c <config.json>");
                return 2;
            }
            Dictionary<string, object> config;
            // Unknown fields pass unnoticed here, unlike sing-box, which rejects a config that
            // holds fields it does not know.
            try { config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(args[c + 1])); }
            catch (Exception ex) { Console.Error.WriteLine("FATAL read config: " + ex.Message); return 1; }
            // Only the first inbound is opened, unlike sing-box, which starts every inbound in the
            // list.
            Dictionary<string, object> inbound = First(config, "inbounds");
            // Only the first outbound is ever used and no route section is read, unlike sing-box,
            // which picks an outbound for each connection by its route rules.
            _outbound = First(config, "outbounds") ?? new Dictionary<string, object> { { "type", "direct" } };
            if (inbound == null || Text(inbound, "type") != "http")
            {
                Console.Error.WriteLine("FATAL: no http inbound");
                return 1;
            }
            TcpListener listener = new TcpListener(IPAddress.Parse(Text(inbound, "listen") ?? "127.0.0.1"), Convert.ToInt32(inbound["listen_port"]));
            listener.Start();
            Console.WriteLine("sing-box stand-in: http inbound " + listener.LocalEndpoint + " -> " + Text(_outbound, "type"));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate () { Serve(client); }) { IsBackground = true }.Start();
            }
        }

        private static Dictionary<string, object> First(Dictionary<string, object> config, string key)
        {
            object list;
            System.Collections.IList items = config.TryGetValue(key, out list) ? list as System.Collections.IList : null;
            return items == null || items.Count == 0 ? null : items[0] as Dictionary<string, object>;
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream cs = client.GetStream();
                    List<string> head = ReadHead(cs);
                    if (head == null || head.Count == 0) return;
                    string[] line = head[0].Split(' ');
                    if (line.Length < 3) { Answer(cs, "400 Bad Request", "bad request line"); return; }
                    string type = Text(_outbound, "type");
                    if (type != "direct" && type != "http") { Answer(cs, "502 Bad Gateway", "outbound type not supported: " + type); return; }
                    bool connect = line[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase);
                    string host;
                    int port;
                    if (connect) { SplitHostPort(line[1], 443, out host, out port); }
                    else
                    {
                        Uri u;
                        if (!Uri.TryCreate(line[1], UriKind.Absolute, out u)) { Answer(cs, "400 Bad Request", "not an absolute URI"); return; }
                        host = u.Host; port = u.Port;
                        if (type == "direct") head[0] = line[0] + " " + u.PathAndQuery + " " + line[2];
                    }
                    // 每个连接只走一次请求，避免复用到别的目标
                    head.RemoveAll(h => h.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)
                        || h.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase));
                    if (!connect) head.Add("Connection: close");
                    TcpClient up = new TcpClient();
                    try
                    {
                        if (type == "direct") up.Connect(host, port);
                        else up.Connect(Text(_outbound, "server"), Convert.ToInt32(_outbound["server_port"]));
                    }
                    catch (Exception ex) { Answer(cs, "502 Bad Gateway", "cannot reach " + host + ":" + port + ": " + ex.Message); up.Close(); return; }
                    using (up)
                    {
                        NetworkStream us = up.GetStream();
                        if (connect && type == "direct") Write(cs, "HTTP/1.1 200 Connection established\r\n\r\n");
                        else if (connect)
                        {
                            // No username or password from the outbound goes with this CONNECT,
                            // unlike the sing-box http outbound, which can authenticate to its
                            // upstream proxy.
                            Write(us, "CONNECT " + host + ":" + port + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\n\r\n");
                            List<string> reply = ReadHead(us);
                            Write(cs, string.Join("\r\n", reply ?? new List<string> { "HTTP/1.1 502 Bad Gateway" }) + "\r\n\r\n");
                            if (reply == null || reply[0].Split(' ').Length < 2 || reply[0].Split(' ')[1] != "200") return;
                        }
                        else Write(us, string.Join("\r\n", head) + "\r\n\r\n");
                        Thread back = new Thread(delegate () { Pump(us, cs); }) { IsBackground = true };
                        back.Start();
                        Pump(cs, us);
                        back.Join();
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        private static void SplitHostPort(string s, int dflt, out string host, out int port)
        {
            int colon = s.LastIndexOf(':');
            host = colon > 0 ? s.Substring(0, colon) : s;
            if (colon <= 0 || !int.TryParse(s.Substring(colon + 1), out port)) port = dflt;
            host = host.Trim('[', ']');
        }

        // Reads the header lines up to the blank line, byte by byte so no body is taken.
        private static List<string> ReadHead(Stream s)
        {
            List<string> lines = new List<string>();
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return lines.Count == 0 ? null : lines;
                if (b == '\n')
                {
                    string l = sb.ToString().TrimEnd('\r');
                    sb.Length = 0;
                    if (l.Length == 0) return lines;
                    lines.Add(l);
                }
                else sb.Append((char)b);
            }
        }

        private static void Pump(Stream from, Stream to)
        {
            byte[] buf = new byte[16384];
            try
            {
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) to.Write(buf, 0, n);
            }
            catch { }
            try { to.Close(); } catch { }
        }

        private static void Answer(Stream s, string status, string reason)
        {
            byte[] body = Encoding.UTF8.GetBytes(reason + "\n");
            Write(s, "HTTP/1.1 " + status + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(body, 0, body.Length);
        }

        private static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }
    }
}

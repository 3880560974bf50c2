/*
 * Stand-in for a Roku player: a device this machine lacks, so it gets this plain replacement that
 * answers on one loopback address (127.0.0.x) the way the installer expects a player to. It is no
 * copy of a player's firmware. TCP 8060 answers GET /query/device-info with device-info XML built
 * from the options and records POST /launch/dev. TCP 80 answers /plugin_install: without a valid
 * Digest Authorization (user rokudev, MD5, qop auth) it sends a 401 challenge with a fresh nonce;
 * with one it reads the multipart "archive" part and installs a zip that holds a manifest file at
 * its root. With --ssdp it also answers an SSDP M-SEARCH for roku:ecp; that option joins the
 * multicast group, so use it only inside a network namespace of your own. Every event is printed
 * on its own line, which is how a test sees it.
 *
 * mono RokuPlayer.exe --ip 127.0.0.5 --password secret [--name N] [--model M] [--number X]
 *                     [--software V] [--developer true|false] [--ssdp]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class RokuPlayer
{
    private static readonly object Sync = new object();
    private static readonly HashSet<string> IssuedNonces = new HashSet<string>();
    private static string _ip;
    private static string _password;
    private static string _deviceInfoXml;
    private static string _lastInstalledHash;

    private static int Main(string[] args)
    {
        _ip = GetArgValue(args, "ip", null);
        _password = GetArgValue(args, "password", null);
        if (string.IsNullOrEmpty(_ip) || string.IsNullOrEmpty(_password))
        {
            Console.Error.WriteLine("usage: RokuPlayer.exe --ip 127.0.0.x --password PASSWORD [--name N] [--model M] [--number X] [--software V] [--developer true|false] [--ssdp]");
            return 2;
        }

        _deviceInfoXml = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n<device-info>\n" +
            "<user-device-name>" + SecurityElement.Escape(GetArgValue(args, "name", "Stand-in " + _ip)) + "</user-device-name>\n" +
            "<model-name>" + SecurityElement.Escape(GetArgValue(args, "model", "Roku Stand-in")) + "</model-name>\n" +
            "<model-number>" + SecurityElement.Escape(GetArgValue(args, "number", "0000X")) + "</model-number>\n" +
            "<software-version>" + SecurityElement.Escape(GetArgValue(args, "software", "12.0.0")) + "</software-version>\n" +
            "<developer-enabled>" + SecurityElement.Escape(GetArgValue(args, "developer", "true")) + "</developer-enabled>\n" +
            "</device-info>\n";

        IPAddress address = IPAddress.Parse(_ip);
        StartListener(new TcpListener(address, 8060), HandleEcp);
        StartListener(new TcpListener(address, 80), HandleInstaller);
        if (args.Any(a => a.TrimStart('-') == "ssdp"))
        {
            StartSsdpResponder(address);
        }

        Log("listening on " + _ip);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Returns the argument after "--name", or the fallback when the switch is absent.
    /// </summary>
    private static string GetArgValue(string[] args, string name, string fallback)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].TrimStart('-') == name) return args[i + 1];
        }
        return fallback;
    }

    private static void Log(string line)
    {
        lock (Sync)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Accepts on a background thread and answers each connection on the pool; the handler's reply
    /// is written and the connection closed, one request per connection.
    /// </summary>
    private static void StartListener(TcpListener listener, Func<string, string, Dictionary<string, string>, byte[], byte[]> handler)
    {
        listener.Start();
        Thread t = new Thread(delegate()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    using (client)
                    {
                        try
                        {
                            NetworkStream stream = client.GetStream();
                            stream.ReadTimeout = 30000;
                            string method;
                            string path;
                            Dictionary<string, string> headers;
                            byte[] body;
                            if (!ReadRequest(stream, out method, out path, out headers, out body)) return;
                            byte[] reply = handler(method, path, headers, body);
                            stream.Write(reply, 0, reply.Length);
                            stream.Flush();
                        }
                        catch (Exception ex)
                        {
                            Log("error: " + ex.Message);
                        }
                    }
                });
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    private static bool ReadRequest(NetworkStream stream, out string method, out string path, out Dictionary<string, string> headers, out byte[] body)
    {
        method = null;
        path = null;
        headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        body = new byte[0];

        MemoryStream buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        int headerEnd = -1;
        while (headerEnd < 0)
        {
            int n = stream.Read(chunk, 0, chunk.Length);
            if (n <= 0) return false;
            buffer.Write(chunk, 0, n);
            headerEnd = Encoding.ASCII.GetString(buffer.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal);
        }

        byte[] data = buffer.ToArray();
        string[] lines = Encoding.ASCII.GetString(data, 0, headerEnd).Split(new string[] { "\r\n" }, StringSplitOptions.None);
        string[] requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2) return false;
        method = requestLine[0];
        path = requestLine[1];
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon > 0) headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
        }

        string lengthText;
        int length = 0;
        if (headers.TryGetValue("Content-Length", out lengthText)) int.TryParse(lengthText, out length);
        body = new byte[length];
        int have = Math.Min(length, data.Length - headerEnd - 4);
        Buffer.BlockCopy(data, headerEnd + 4, body, 0, have);
        while (have < length)
        {
            int n = stream.Read(body, have, length - have);
            if (n <= 0) return false;
            have += n;
        }
        return true;
    }

    private static byte[] Reply(string status, string contentType, string extraHeaders, string text)
    {
        byte[] content = Encoding.UTF8.GetBytes(text);
        string head = "HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "\r\n" + extraHeaders +
            "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
        return Encoding.ASCII.GetBytes(head).Concat(content).ToArray();
    }

    // ===================== PORT 8060: EXTERNAL CONTROL =====================

    private static byte[] HandleEcp(string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        if (method == "GET" && path == "/query/device-info")
        {
            Log("device-info");
            return Reply("200 OK", "text/xml; charset=utf-8", "", _deviceInfoXml);
        }
        if (method == "POST" && path == "/launch/dev")
        {
            Log("launch dev");
            return Reply("200 OK", "text/plain", "", "");
        }
        return Reply("404 Not Found", "text/plain", "", "");
    }

    // ===================== PORT 80: DEVELOPMENT INSTALLER =====================

    private static byte[] HandleInstaller(string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        if (path != "/plugin_install") return Reply("404 Not Found", "text/plain", "", "");

        string authorization;
        if (!headers.TryGetValue("Authorization", out authorization) || !IsValidDigest(method, authorization))
        {
            string nonce = Guid.NewGuid().ToString("N");
            lock (Sync) IssuedNonces.Add(nonce);
            Log("challenge " + method);
            return Reply("401 Unauthorized", "text/html",
                "WWW-Authenticate: Digest realm=\"rokudev\", nonce=\"" + nonce + "\", qop=\"auth\"\r\n",
                "<html><body>401 Unauthorized</body></html>");
        }

        string result = Install(headers, body);
        Log("install: " + result);
        return Reply("200 OK", "text/html", "",
            "<html><head><title>Development Application Installer</title></head><body>" +
            "<font color=\"red\">" + SecurityElement.Escape(result) + "</font></body></html>");
    }

    /// <summary>
    /// Checks an RFC 2617 Digest answer with MD5 and qop auth against a nonce this player issued:
    /// MD5(MD5(user:realm:password):nonce:nc:cnonce:qop:MD5(method:uri)).
    /// </summary>
    private static bool IsValidDigest(string method, string authorization)
    {
        if (!authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
        Dictionary<string, string> p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(authorization, "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^\\s,]+))"))
        {
            p[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        }

        string[] needed = { "username", "realm", "nonce", "uri", "response", "qop", "nc", "cnonce" };
        if (needed.Any(k => !p.ContainsKey(k))) return false;
        if (p["username"] != "rokudev" || p["realm"] != "rokudev" || p["qop"] != "auth") return false;
        lock (Sync)
        {
            if (!IssuedNonces.Contains(p["nonce"])) return false;
        }

        string ha1 = Md5Hex("rokudev:rokudev:" + _password);
        string ha2 = Md5Hex(method + ":" + p["uri"]);
        string expected = Md5Hex(ha1 + ":" + p["nonce"] + ":" + p["nc"] + ":" + p["cnonce"] + ":auth:" + ha2);
        return string.Equals(expected, p["response"], StringComparison.OrdinalIgnoreCase);
    }

    private static string Md5Hex(string text)
    {
        using (MD5 md5 = MD5.Create())
        {
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// Takes the "archive" part of the multipart body and installs it when it is a zip with a
    /// manifest at its root. The same bytes as the last installed zip are reported as identical.
    /// </summary>
    private static string Install(Dictionary<string, string> headers, byte[] body)
    {
        string contentType;
        headers.TryGetValue("Content-Type", out contentType);
        Match boundaryMatch = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
        byte[] archive = boundaryMatch.Success ? FindPart(body, boundaryMatch.Groups[1].Value, "archive") : null;
        if (archive == null || archive.Length == 0) return "Install Failure: No archive in the upload.";

        try
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read))
            {
                if (zip.GetEntry("manifest") == null) return "Install Failure: No manifest. Invalid package.";
            }
        }
        catch (InvalidDataException)
        {
            return "Install Failure: The upload is not a zip archive.";
        }

        string hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = Convert.ToBase64String(sha.ComputeHash(archive));
        }
        lock (Sync)
        {
            if (hash == _lastInstalledHash) return "Identical to previous version -- not replacing.";
            _lastInstalledHash = hash;
        }
        return "Install Success.";
    }

    /// <summary>
    /// Returns the content of the multipart part whose Content-Disposition names the given field,
    /// or null. The bytes are searched as Latin-1 text, which maps every byte to one character.
    /// </summary>
    private static byte[] FindPart(byte[] body, string boundary, string field)
    {
        Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        string text = latin1.GetString(body);
        string delimiter = "--" + boundary;
        foreach (string part in text.Split(new string[] { delimiter }, StringSplitOptions.None))
        {
            int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headEnd < 0) continue;
            if (part.Substring(0, headEnd).IndexOf("name=\"" + field + "\"", StringComparison.Ordinal) < 0) continue;
            string content = part.Substring(headEnd + 4);
            if (content.EndsWith("\r\n")) content = content.Substring(0, content.Length - 2);
            return latin1.GetBytes(content);
        }
        return null;
    }

    // ===================== SSDP =====================

    /// <summary>
    /// Joins 239.255.255.250 on the interface that holds the player's address and answers each
    /// M-SEARCH for roku:ecp with the player's LOCATION.
    /// </summary>
    private static void StartSsdpResponder(IPAddress address)
    {
        UdpClient udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), address);
        Thread t = new Thread(delegate()
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string text = Encoding.ASCII.GetString(udp.Receive(ref sender));
                if (!text.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase) ||
                    !Regex.IsMatch(text, "^ST:\\s*roku:ecp\\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)) continue;
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCache-Control: max-age=3600\r\nST: roku:ecp\r\n" +
                    "LOCATION: http://" + _ip + ":8060/\r\nUSN: uuid:roku:ecp:" + _ip + "\r\n\r\n");
                udp.Send(reply, reply.Length, sender);
                Log("ssdp answer to " + sender);
            }
        });
        t.IsBackground = true;
        t.Start();
    }
}

/*
 * Finds streaming players on the local network and installs zipped channel packages on them
 * through a small HTTP server on the loopback interface that serves a browser wizard. Main either
 * shows a WinForms launcher or, in headless mode, writes the wizard URL to a file, and both keep
 * one GuiServer alive until the page asks to close or the window closes. The server checks a
 * per-run token on each request and routes API calls to the static helpers. Those helpers scan
 * subnets over TCP port 8060 and SSDP, read device-info XML, list remote packages, and upload a
 * zip with HTTP Digest authentication. RokuStore keeps the device list and the selection in a JSON
 * file under a lock, so concurrent request threads can use it. Each run stages zips in its own
 * directory, and that directory is deleted when the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

internal static class Program
{
    /// <summary>
    /// One client is shared by every remote fetch and upload handshake. Its static initializer runs
    /// before Main, so CreateSharedHttpClient sets the TLS flags itself instead of relying on
    /// Main's ConfigureTls call.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateSharedHttpClient();

    private const string DefaultRemoteBaseUrl = "https://packages.example";

    [STAThread]
    private static int Main(string[] args)
    {
        // Raises the thread-pool minimum to at least 64 worker and 64 I/O threads. Each wizard
        // request runs on a pool thread and blocks on sync-over-async HTTP or socket waits, so
        // this keeps concurrent requests from queuing behind the pool's slow thread injection.
        int minIo;
        int minWorker;
        ThreadPool.GetMinThreads(out minWorker, out minIo);
        ThreadPool.SetMinThreads(Math.Max(minWorker, 64), Math.Max(minIo, 64));

        ConfigureTls();

        string exePath = Assembly.GetExecutingAssembly().Location;
        string exeDir = Path.GetDirectoryName(Path.GetFullPath(exePath));

        // Both switches take the next argument as their value. Without "headless" the GUI launcher
        // runs, and without "remoteurl" the server uses DefaultRemoteBaseUrl.
        string headlessPath = GetArgValue(args, "headless");
        string remoteOverride = GetArgValue(args, "remoteurl");

        if (!string.IsNullOrEmpty(headlessPath))
        {
            return RunHeadless(exeDir, headlessPath, remoteOverride);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Application.Run blocks until the launcher closes. The form's OnFormClosed stops the
        // server and removes the staging folder before Main returns 0.
        using (LauncherForm form = new LauncherForm(exeDir, remoteOverride))
        {
            Application.Run(form);
        }
        return 0;
    }

    private static HttpClient CreateSharedHttpClient()
    {
        ConfigureTls();

        // Redirects are followed here, which differs from the upload client in
        // UploadWithManagedDigest, where redirects are turned off.
        HttpClientHandler handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        HttpClient client = new HttpClient(handler);
        client.Timeout = TimeSpan.FromSeconds(180);
        // Sends POST bodies at once instead of waiting for a 100-continue reply that some small
        // embedded servers never send.
        client.DefaultRequestHeaders.ExpectContinue = false;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ElridorRokuInstaller/1.3");
        return client;
    }

    private static void ConfigureTls()
    {
        try
        {
            ServicePointManager.Expect100Continue = false;
            // OR-ing keeps any protocols already enabled and adds TLS 1.2. TLS 1.3 is tried
            // separately so that a runtime or OS that rejects it still keeps TLS 1.2, and any
            // failure is ignored.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Finds a switch written as "-name", "--name" or "/name" in any letter case and returns the
    /// argument after it. For example, "--Headless out.txt" gives "out.txt". A switch in the last
    /// position has no value and is ignored, and null means the switch is absent.
    /// </summary>
    private static string GetArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            string arg = args[i].TrimStart('-', '/').ToLowerInvariant();
            if (arg == name)
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// Headless mode runs the same wizard server without a window and reports its URL through a
    /// file, so another process can open the page. It returns 0 even when the page never asks to
    /// close.
    /// </summary>
    private static int RunHeadless(string exeDir, string headlessUrlFile, string remoteOverride)
    {
        int pid = Process.GetCurrentProcess().Id;
        // Adding the process id keeps staging folders of concurrent runs apart. Headless runs
        // stage under the temp folder, while the form stages under local app data.
        string stagingDir = Path.Combine(Path.GetTempPath(), "roku-installer-stage-" + pid);

        bool closeRequested = false;
        // The close callback only sets a flag. The polling loop below reads it, so no message loop
        // is needed.
        GuiServer server = new GuiServer(exeDir, stagingDir, remoteOverride, delegate { closeRequested = true; });
        try
        {
            server.StartAcceptLoop();
            // The URL is written only after the accept loop is running, so a reader of the file
            // can connect right away. It includes the session token, and requests without that
            // token get 403.
            File.WriteAllText(headlessUrlFile, server.Url, Encoding.ASCII);

            // Idle until the page closes itself, with a safety cap.
            DateTime started = DateTime.UtcNow;
            // The loop waits at most 30 minutes from start, checking every 100 ms whether the page
            // asked to close.
            while (!closeRequested && (DateTime.UtcNow - started).TotalMinutes < 30.0)
            {
                Thread.Sleep(100);
            }
        }
        finally
        {
            server.Stop();
            SafeDeleteDirectory(stagingDir);
        }
        return 0;
    }

    // Fetch <remote>/packages.json, or scrape .zip links from the remote root page.
    private static Dictionary<string, object> FetchRemotePackageList(string baseUrl)
    {
        // Returns a dictionary that is serialized straight to the page: "ok", "packages" and
        // either "source" or "message", plus "needsManifest" when nothing was found. A trailing
        // slash is forced onto the base so that relative names resolve inside that folder rather
        // than replacing its last segment.
        Uri baseUri;
        if (!Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out baseUri))
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "message", "Invalid server URL: " + baseUrl },
                { "packages", new List<object>() }
            };
        }

        string manifestUrl = new Uri(baseUri, "packages.json").ToString();
        int manifestStatus;
        string manifestError;
        // The 12-second timeout applies to each of the two fetches. A reachable server can
        // therefore take up to about 24 seconds before this method gives up.
        byte[] manifestBytes = FetchRemoteBytes(manifestUrl, 12, out manifestStatus, out manifestError);

        // Only a non-empty 200 reply counts as a manifest. A manifest that exists but fails to
        // parse is reported as invalid JSON and never falls through to scraping.
        if (manifestStatus == 200 && manifestBytes != null && manifestBytes.Length > 0)
        {
            try
            {
                string json = Encoding.UTF8.GetString(manifestBytes).Trim('\uFEFF', ' ', '\t', '\r', '\n');
                List<Dictionary<string, object>> pkgs = ParseManifestPackages(json, baseUri);
                return new Dictionary<string, object> { { "ok", true }, { "source", manifestUrl }, { "packages", pkgs } };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "message", "Invalid JSON in " + manifestUrl + ": " + ex.Message },
                    { "packages", new List<object>() }
                };
            }
        }

        int rootStatus;
        string rootError;
        byte[] rootBytes = FetchRemoteBytes(baseUri.ToString(), 12, out rootStatus, out rootError);
        // FetchRemoteBytes leaves the status at 0 only when no HTTP response arrived at all (DNS,
        // connect, TLS or timeout failure). That case is reported as unreachable, together with
        // the inner error text when there is one.
        if (rootStatus == 0)
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "message", "Could not reach " + baseUrl + (string.IsNullOrEmpty(rootError) ? "." : " (" + rootError + ").") },
                { "packages", new List<object>() }
            };
        }

        if (rootStatus == 200 && rootBytes != null && rootBytes.Length > 0)
        {
            string html = Encoding.UTF8.GetString(rootBytes).Trim('\uFEFF', ' ', '\t', '\r', '\n');
            // Some servers answer the root with JSON instead of an index page. That JSON is tried
            // as a manifest, and a parse failure or an empty result falls back to scraping links.
            if (html.StartsWith("{") || html.StartsWith("["))
            {
                try
                {
                    List<Dictionary<string, object>> pkgs = ParseManifestPackages(html, baseUri);
                    if (pkgs.Count > 0)
                    {
                        return new Dictionary<string, object> { { "ok", true }, { "source", baseUri.ToString() }, { "packages", pkgs } };
                    }
                }
                catch { }
            }

            List<Dictionary<string, object>> scraped = ScrapeHtmlZipLinks(html, baseUri);
            if (scraped.Count > 0)
            {
                return new Dictionary<string, object> { { "ok", true }, { "source", baseUri.ToString() }, { "packages", scraped } };
            }
        }

        // Reached for any non-200 root reply, or for a 200 reply with no usable JSON and no zip
        // links. needsManifest tells the page that the server answered but offered nothing to
        // install.
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "needsManifest", true },
            { "message", "No packages.json or .zip links found at " + baseUrl + ". Upload packages.json alongside your .zip files on " + baseUrl + "." },
            { "packages", new List<object>() }
        };
    }

    /// <summary>
    /// Accepts an object with a "packages" or "files" array, or a bare array. Items may be plain
    /// URL strings or objects. Every result has the same seven keys, so the page can treat manifest
    /// and scraped entries alike. Malformed JSON or an href that cannot form a URI throws, and the
    /// caller handles that.
    /// </summary>
    private static List<Dictionary<string, object>> ParseManifestPackages(string jsonText, Uri baseUri)
    {
        JavaScriptSerializer js = new JavaScriptSerializer();
        // JavaScriptSerializer otherwise rejects input above its default length limit, so large
        // manifests would fail to parse.
        js.MaxJsonLength = int.MaxValue;
        object root = js.DeserializeObject(jsonText);

        IEnumerable items = null;
        Dictionary<string, object> rootDict = root as Dictionary<string, object>;
        if (rootDict != null)
        {
            if (rootDict.ContainsKey("packages") && rootDict["packages"] is IEnumerable)
            {
                items = (IEnumerable)rootDict["packages"];
            }
            else if (rootDict.ContainsKey("files") && rootDict["files"] is IEnumerable)
            {
                items = (IEnumerable)rootDict["files"];
            }
        }
        else if (root is IEnumerable && !(root is string))
        {
            items = (IEnumerable)root;
        }

        List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
        // A root that is a string, a number, or an object without either key gives an empty list
        // rather than an error.
        if (items == null) return results;

        foreach (object item in items)
        {
            if (item is string)
            {
                string href = ((string)item).Trim();
                if (string.IsNullOrEmpty(href)) continue;
                // A relative href resolves under baseUri, and an absolute one replaces it. When
                // the path has no file name, for example a bare folder URL, the href is shown as
                // the name and the download name falls back to "channel.zip".
                Uri uri = new Uri(baseUri, href);
                string fileName = Path.GetFileName(uri.LocalPath);
                results.Add(new Dictionary<string, object>
                {
                    { "name", string.IsNullOrEmpty(fileName) ? href : fileName },
                    { "fileName", string.IsNullOrEmpty(fileName) ? "channel.zip" : fileName },
                    { "url", uri.ToString() },
                    { "description", "" },
                    { "version", "" },
                    { "updated", "" },
                    { "sizeBytes", null }
                });
                continue;
            }

            Dictionary<string, object> d = item as Dictionary<string, object>;
            if (d == null) continue;

            // The link may be given as "url", "file" or "path", tried in that order. GetObjStr
            // turns blank values into null, so an empty "url" falls through to "file".
            string rawUrl = GetObjStr(d, "url") ?? GetObjStr(d, "file") ?? GetObjStr(d, "path");
            if (string.IsNullOrWhiteSpace(rawUrl)) continue;

            Uri fileUri = new Uri(baseUri, rawUrl.Trim());
            // An explicit fileName wins over the last segment of the resolved URL.
            string fname = GetObjStr(d, "fileName") ?? Path.GetFileName(fileUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fname)) fname = "channel.zip";

            string name = GetObjStr(d, "name") ?? GetObjStr(d, "title") ?? fname;
            string desc = GetObjStr(d, "description") ?? GetObjStr(d, "notes") ?? "";
            string ver = GetObjStr(d, "version") ?? "";
            string upd = GetObjStr(d, "updated") ?? GetObjStr(d, "date") ?? "";

            object sizeObj = null;
            if (d.ContainsKey("sizeBytes")) sizeObj = d["sizeBytes"];
            else if (d.ContainsKey("size")) sizeObj = d["size"];
            long? sizeBytes = null;
            long parsed;
            // Size may be given as "sizeBytes" or "size". Values are stringified and parsed as a
            // whole number, so 2048 or "2048" give 2048, while "2 MB", 12.5, 0 or negatives give
            // null.
            if (sizeObj != null && long.TryParse(Convert.ToString(sizeObj), out parsed) && parsed > 0)
            {
                sizeBytes = parsed;
            }

            results.Add(new Dictionary<string, object>
            {
                { "name", name },
                { "fileName", fname },
                { "url", fileUri.ToString() },
                { "description", desc },
                { "version", ver },
                { "updated", upd },
                { "sizeBytes", sizeBytes }
            });
        }

        return results;
    }

    /// <summary>
    /// Stringifies any JSON value and trims it. It returns null for a missing key, a null value or
    /// whitespace, which is what lets the ?? fallback chains above move on to the next key.
    /// </summary>
    private static string GetObjStr(Dictionary<string, object> d, string key)
    {
        object value;
        if (d.TryGetValue(key, out value) && value != null)
        {
            string s = Convert.ToString(value);
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        return null;
    }

    /// <summary>
    /// Fallback used when the server only offers an index page. Links are deduplicated by resolved
    /// URL, ignoring case, and non-HTTP(S) targets are dropped. The result has the same shape as
    /// manifest entries, with blank metadata.
    /// </summary>
    private static List<Dictionary<string, object>> ScrapeHtmlZipLinks(string html, Uri baseUri)
    {
        List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Captures the value of a quoted href that ends in ".zip" and contains no quote, '#' or
        // '?'. Links with a query string or fragment are therefore never matched.
        Regex re = new Regex("href\\s*=\\s*[\"']([^\"'#?]+\\.zip)[\"']", RegexOptions.IgnoreCase);
        foreach (Match m in re.Matches(html))
        {
            string href = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
            Uri resolved;
            if (!Uri.TryCreate(baseUri, href, out resolved)) continue;
            if (resolved.Scheme != Uri.UriSchemeHttp && resolved.Scheme != Uri.UriSchemeHttps) continue;

            string key = resolved.ToString();
            // HashSet.Add returns false for a URL that has already been seen, so each file is
            // listed once even when the page links it several times.
            if (!seen.Add(key)) continue;

            string fileName = Uri.UnescapeDataString(Path.GetFileName(resolved.LocalPath));
            // Files whose names start with "install-roku", and anything under a "/dl/" path, are
            // left out of the package list.
            if (fileName.StartsWith("install-roku", StringComparison.OrdinalIgnoreCase)) continue;
            if (resolved.LocalPath.IndexOf("/dl/", StringComparison.OrdinalIgnoreCase) >= 0) continue;

            results.Add(new Dictionary<string, object>
            {
                { "name", fileName },
                { "fileName", fileName },
                { "url", key },
                { "description", "" },
                { "version", "" },
                { "updated", "" },
                { "sizeBytes", null }
            });
        }

        return results;
    }

    /// <summary>
    /// Blocking GET through the shared client. Whenever a response arrives, it returns the body for
    /// any status, so callers must check statusCode themselves. On any exception the status stays
    /// 0, the result is null, and errorDetail holds the inner exception's message, which is usually
    /// more specific than the wrapper's.
    /// </summary>
    private static byte[] FetchRemoteBytes(string url, int timeoutSec, out int statusCode, out string errorDetail)
    {
        statusCode = 0;
        errorDetail = null;

        try
        {
            // The token enforces the per-call timeout, and the shared client's own 180-second
            // timeout also applies. The shorter of the two wins.
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
            using (HttpResponseMessage response = SharedHttpClient.SendAsync(req, cts.Token).GetAwaiter().GetResult())
            {
                statusCode = (int)response.StatusCode;
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            Exception inner = ex.InnerException != null ? ex.InnerException : ex;
            errorDetail = inner.Message;
            return null;
        }
    }

    /// <summary>
    /// Best effort: up to three tries, 100 ms apart, in case files in the folder are still locked.
    /// After the third failure the folder is left in place without an error.
    /// </summary>
    private static void SafeDeleteDirectory(string path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
        for (int i = 0; i < 3; i++)
        {
            try { Directory.Delete(path, true); return; }
            catch { Thread.Sleep(100); }
        }
    }

    // ===================== SHARED HELPERS =====================

    private static List<RokuDevice> SortRokus(IEnumerable<RokuDevice> list)
    {
        return list.OrderBy(r => { Version ver; return Version.TryParse(r.Ip, out ver) ? ver : new Version(255, 255, 255, 255); })
                   .ThenBy(r => r.Ip, StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    private static string NormalizeSubnet(string subnet)
    {
        string s = subnet.Trim().TrimEnd('.');
        string[] parts = s.Split('.');
        if (parts.Length == 4) return string.Join(".", parts[0], parts[1], parts[2]);
        if (parts.Length != 3) throw new ArgumentException("Subnet must be the first three octets, e.g. 192.168.12");
        return s;
    }

    // Active private IPv4 subnets on this machine (skips loopback/APIPA/public).
    // On dual-homed laptops, subnets whose interface has a default gateway
    // (the active Wi-Fi/Ethernet LAN) are returned instead of those of a dormant NIC.
    private static List<string> DetectLocalSubnets()
    {
        // The two lists keep their prefixes in discovery order without duplicates. Prefixes from
        // interfaces that have an IPv4 default gateway are preferred as a group.
        List<string> gatewaySubnets = new List<string>();
        List<string> otherSubnets = new List<string>();

        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                IPInterfaceProperties props = nic.GetIPProperties();
                // An interface counts as having a gateway only if it has a non-zero IPv4 gateway
                // address. IPv6-only gateways do not count.
                bool hasGateway = props.GatewayAddresses.Any(g => g.Address != null &&
                    g.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !g.Address.Equals(IPAddress.Any));

                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    if (ua.Address == null) continue;
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                    byte[] b = ua.Address.GetAddressBytes();
                    if (!IsPrivateIpv4(b)) continue; // public/CGNAT/etc. rarely hosts local ECP; skip
                    string prefix = string.Format("{0}.{1}.{2}", b[0], b[1], b[2]);

                    if (hasGateway)
                    {
                        if (!gatewaySubnets.Contains(prefix)) gatewaySubnets.Add(prefix);
                    }
                    else
                    {
                        if (!otherSubnets.Contains(prefix)) otherSubnets.Add(prefix);
                    }
                }
            }
        }
        catch { }

        // If enumeration throws part-way, the prefixes collected so far are still used. If no
        // private prefix was found at all, a fixed default prefix is returned, so a scan always
        // has at least one subnet.
        if (gatewaySubnets.Count > 0) return gatewaySubnets;
        if (otherSubnets.Count > 0) return otherSubnets;

        return new List<string> { "192.168.12" };
    }

    private static bool IsPrivateIpv4(byte[] b)
    {
        if (b == null || b.Length != 4) return false;
        if (b[0] == 10) return true;                                // 10.0.0.0/8
        if (b[0] == 192 && b[1] == 168) return true;                // 192.168.0.0/16
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;   // 172.16.0.0/12
        return false;
    }

    /// <summary>
    /// Fetches /query/device-info over a raw socket and returns the XML part of the reply, or null
    /// on timeout, refusal, any error, or a reply without XML.
    /// </summary>
    private static string ReadDeviceInfo(string address, int timeoutMs)
    {
        TcpClient tcp = new TcpClient();
        try
        {
            // The connect wait is capped at timeoutMs. Reads get twice that, because the device
            // may take longer to build the XML than to accept the connection.
            if (!tcp.ConnectAsync(address, 8060).Wait(timeoutMs)) return null;
            NetworkStream stream = tcp.GetStream();
            stream.ReadTimeout = timeoutMs * 2;
            stream.WriteTimeout = timeoutMs;
            // HTTP/1.0 makes the server close the connection after replying. That close is what
            // lets ReadToEnd below finish instead of waiting for the read timeout.
            byte[] req = Encoding.ASCII.GetBytes("GET /query/device-info HTTP/1.0\r\nHost: " + address + ":8060\r\n\r\n");
            stream.Write(req, 0, req.Length);
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string resp = reader.ReadToEnd();
                // The HTTP status line and headers are skipped by cutting at the XML declaration,
                // or at the root element when there is no declaration.
                int start = resp.IndexOf("<?xml", StringComparison.Ordinal);
                if (start < 0) start = resp.IndexOf("<device-info", StringComparison.Ordinal);
                if (start < 0) return null;
                return resp.Substring(start);
            }
        }
        catch { return null; }
        finally { try { tcp.Close(); } catch { } }
    }

    /// <summary>
    /// Builds a device record from device-info XML, or returns null when the XML does not parse or
    /// has no device-info root. The display name uses the first non-empty of the user, friendly and
    /// default name elements, or the address when all three are empty.
    /// </summary>
    private static RokuDevice ConvertToRoku(string address, string xml)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            // With the resolver cleared, LoadXml does not fetch external DTDs or entities
            // referenced by the device's reply.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNode root = doc.SelectSingleNode("/device-info");
            if (root == null) return null;

            string name = GetNodeText(root, "user-device-name");
            if (string.IsNullOrEmpty(name)) name = GetNodeText(root, "friendly-device-name");
            if (string.IsNullOrEmpty(name)) name = GetNodeText(root, "default-device-name");

            return new RokuDevice
            {
                Ip = address,
                Name = string.IsNullOrEmpty(name) ? address : name,
                Model = string.Format("{0} ({1})", GetNodeText(root, "model-name"), GetNodeText(root, "model-number")),
                Software = GetNodeText(root, "software-version"),
                Developer = string.Equals(GetNodeText(root, "developer-enabled"), "true", StringComparison.OrdinalIgnoreCase)
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing elements give "" rather than null, so the callers' IsNullOrEmpty checks and
    /// string.Format never see null.
    /// </summary>
    private static string GetNodeText(XmlNode parent, string childName)
    {
        XmlNode node = parent.SelectSingleNode(childName);
        return node != null ? node.InnerText : "";
    }

    // Roku SSDP discovery (multicast) fallback for subnets TCP scan can't cover.
    private static List<string> DiscoverViaSsdp(int timeoutMs)
    {
        // Sends one multicast M-SEARCH for the roku:ecp search target and collects distinct
        // responder IPs until timeoutMs runs out. Any socket error, including the receive timeout,
        // ends collection, and the IPs gathered so far are returned.
        List<string> found = new List<string>();
        try
        {
            using (UdpClient udp = new UdpClient(AddressFamily.InterNetwork))
            {
                // The first receive timeout is capped at one second. Inside the loop it is reset
                // to the time left, so the total wait never goes past timeoutMs.
                udp.Client.ReceiveTimeout = Math.Min(timeoutMs, 1000);
                IPEndPoint group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                byte[] msg = Encoding.ASCII.GetBytes(
                    "M-SEARCH * HTTP/1.1\r\nHost: 239.255.255.250:1900\r\n" +
                    "Man: \"ssdp:discover\"\r\nST: roku:ecp\r\nMX: 1\r\n\r\n");
                udp.Send(msg, msg.Length, group);

                Stopwatch sw = Stopwatch.StartNew();
                // Receive blocks until a reply arrives or the remaining time runs out. A timeout
                // throws SocketException, and the outer catch returns the list, which is the
                // normal way this loop ends when replies stop.
                while (sw.ElapsedMilliseconds < timeoutMs)
                {
                    int remaining = timeoutMs - (int)sw.ElapsedMilliseconds;
                    if (remaining <= 0) break;
                    udp.Client.ReceiveTimeout = remaining;
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = udp.Receive(ref sender);
                    string text = Encoding.ASCII.GetString(reply);
                    Match loc = new Regex("LOCATION:\\s*http://([0-9]+\\.[0-9]+\\.[0-9]+\\.[0-9]+):", RegexOptions.IgnoreCase).Match(text);
                    // The IP in the LOCATION header is preferred over the UDP sender address,
                    // because a host with several addresses may reply from a different one.
                    string ip = loc.Success ? loc.Groups[1].Value : sender.Address.ToString();
                    if (!string.IsNullOrEmpty(ip) && !found.Contains(ip)) found.Add(ip);
                }
            }
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Scans every given prefix plus, optionally, SSDP responders, and returns devices that
    /// answered device-info, sorted by IP. Results are keyed by IP, ignoring case, so an address
    /// found both ways is read only once. With one subnet and a 1500 ms timeout, the TCP phase
    /// takes about 1.5 seconds plus one device-info read per open host.
    /// </summary>
    private static List<RokuDevice> FindRokus(List<string> subnets, int timeoutMs, bool useSsdp)
    {
        Dictionary<string, RokuDevice> found = new Dictionary<string, RokuDevice>(StringComparer.OrdinalIgnoreCase);

        // SSDP runs on the pool while the subnet scans go on, so its wait overlaps with theirs
        // instead of adding to the total.
        Task<List<string>> ssdpTask = useSsdp
            ? Task.Run(() => DiscoverViaSsdp(timeoutMs))
            : Task.FromResult(new List<string>());

        foreach (string subnet in subnets)
        {
            var probes = new List<ProbeEntry>(254);
            // Starts all 254 connects for the subnet at once. A TcpClient that fails to construct
            // or start connecting is closed and skipped, so one bad address does not stop the
            // sweep.
            for (int i = 1; i <= 254; i++)
            {
                string ip = subnet + "." + i;
                TcpClient t = null;
                try
                {
                    t = new TcpClient();
                    probes.Add(new ProbeEntry { Ip = ip, Tcp = t, ConnectTask = t.ConnectAsync(ip, 8060) });
                }
                catch
                {
                    if (t != null) { try { t.Close(); } catch { } }
                }
            }

            // One shared wait of timeoutMs covers the whole subnet rather than each host. Faulted
            // connects (refused, unreachable) surface as an AggregateException, which is ignored
            // here because each probe's status is checked below.
            try { Task.WaitAll(probes.Select(p => p.ConnectTask).ToArray(), timeoutMs); }
            catch { }

            List<string> openIps = new List<string>();
            foreach (var probe in probes)
            {
                // Only connects that finished in time and left the socket connected count as open.
                // Every probe's client is closed here whatever the result, which also ends
                // connects that are still pending.
                if (probe.ConnectTask.Status == TaskStatus.RanToCompletion && probe.Tcp.Connected)
                {
                    openIps.Add(probe.Ip);
                }
                try { probe.Tcp.Close(); } catch { }
            }

            // Open ports are confirmed one after another with a device-info read. A host that has
            // port 8060 open but does not return device-info XML is dropped.
            foreach (string ip in openIps)
            {
                if (found.ContainsKey(ip)) continue;
                string xml = ReadDeviceInfo(ip, timeoutMs);
                if (xml == null) continue;
                RokuDevice dev = ConvertToRoku(ip, xml);
                if (dev != null) found[ip] = dev;
            }
        }

        // Result blocks until SSDP finishes, which is usually already the case by now. If the task
        // faulted, the device-info reads for SSDP hits are skipped, and the subnet results are
        // still returned.
        try
        {
            foreach (string ip in ssdpTask.Result)
            {
                if (found.ContainsKey(ip)) continue;
                string xml = ReadDeviceInfo(ip, timeoutMs);
                if (xml == null) continue;
                RokuDevice dev = ConvertToRoku(ip, xml);
                if (dev != null) found[ip] = dev;
            }
        }
        catch { }

        return SortRokus(found.Values);
    }

    /// <summary>
    /// Sends a bodiless POST /launch/dev to port 8060 to start the sideloaded channel. It waits at
    /// most 2 seconds each for the connect, write and read. All failures are ignored, so a failed
    /// launch never fails an install.
    /// </summary>
    private static void LaunchDevChannel(string address)
    {
        TcpClient tcp = new TcpClient();
        try
        {
            if (!tcp.ConnectAsync(address, 8060).Wait(2000)) return;
            NetworkStream stream = tcp.GetStream();
            stream.WriteTimeout = 2000;
            stream.ReadTimeout = 2000;
            byte[] req = Encoding.ASCII.GetBytes("POST /launch/dev HTTP/1.0\r\nHost: " + address + ":8060\r\nContent-Length: 0\r\n\r\n");
            stream.Write(req, 0, req.Length);
            byte[] respBuf = new byte[256];
            // One read of up to 256 bytes waits briefly for the device to answer before the socket
            // is closed. The content of the reply is not used.
            try { stream.Read(respBuf, 0, respBuf.Length); } catch { }
        }
        catch { }
        finally { try { tcp.Close(); } catch { } }
    }

    /// <summary>
    /// Uploads the zip and turns the device's HTML reply into an outcome, or throws
    /// InvalidOperationException with a message for the user. DispatchApi sends that message to the
    /// page as ok=false. The success strings are checked in order, so an "identical" reply also
    /// triggers a relaunch.
    /// </summary>
    private static InstallOutcome InstallPackageCore(string address, string zipPath, string password)
    {
        string status;
        string html;
        UploadWithManagedDigest(address, zipPath, password, out status, out html);

        // 401 means the Digest exchange ran but the password was wrong. Any other non-200 status
        // is reported with its number.
        if (status == "401")
        {
            throw new InvalidOperationException("The Roku at " + address + " rejected the developer password.");
        }

        if (status != "200")
        {
            throw new InvalidOperationException("The Roku at " + address + " answered HTTP " + status + ".");
        }

        // When the uploaded zip matches the one already installed, the device does not restart the
        // channel by itself, so it is launched explicitly here.
        if (Regex.IsMatch(html, "Identical to previous version", RegexOptions.IgnoreCase))
        {
            LaunchDevChannel(address);
            return new InstallOutcome { Status = "identical", Message = "Already installed: the Roku has this exact zip. Relaunching channel." };
        }

        if (Regex.IsMatch(html, "Install Success|Received new Application", RegexOptions.IgnoreCase))
        {
            return new InstallOutcome { Status = "installed", Message = "Installed! The channel is launching on the Roku." };
        }

        // For an unrecognized page, scripts, styles and tags are stripped and whitespace
        // collapsed. The first sentence mentioning a failure becomes the message, or else the
        // first 300 characters of the text. For example, "...Install Failure: Compilation Failed.
        // ..." gives "Install Failure: Compilation Failed.".
        string plain = Regex.Replace(html, "<script[\\s\\S]*?</script>|<style[\\s\\S]*?</style>|<[^>]+>", " ");
        plain = Regex.Replace(plain, "\\s+", " ").Trim();
        Match reason = Regex.Match(plain, "(Install Failure|Compilation Failed|Failed)[^.]*\\.?", RegexOptions.IgnoreCase);
        string detail = reason.Success ? reason.Value : plain.Substring(0, Math.Min(300, plain.Length));
        throw new InvalidOperationException("The Roku at " + address + " did not install the zip: " + detail);
    }

    /// <summary>
    /// Posts the zip as multipart form data to /plugin_install with the fixed developer user name.
    /// It first tries to answer a Digest challenge itself from a GET handshake, and falls back to
    /// the handler's own Digest credentials if it can't. Connection errors in either step become
    /// InvalidOperationException. Any HTTP status is returned to the caller without throwing.
    /// </summary>
    private static void UploadWithManagedDigest(string address, string zipPath, string password, out string statusCode, out string html)
    {
        const string path = "/plugin_install";
        Uri target = new Uri("http://" + address + path);

        // Stays null when the handshake brings no Digest challenge, or when BuildDigestAuthHeader
        // finds no realm or nonce. The upload then relies on CredentialCache instead.
        string authHeaderValue = null;

        try
        {
            // This GET only collects the WWW-Authenticate challenge, and its status is ignored. A
            // fresh handshake on each upload gives a fresh nonce, which is why a nonce count of 1
            // is always used.
            using (CancellationTokenSource handshakeCts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            using (HttpRequestMessage handshakeRequest = new HttpRequestMessage(HttpMethod.Get, target))
            using (HttpResponseMessage handshakeResponse = SharedHttpClient.SendAsync(handshakeRequest, handshakeCts.Token).GetAwaiter().GetResult())
            {
                IEnumerable<string> wwwAuthValues;
                if (handshakeResponse.Headers.TryGetValues("WWW-Authenticate", out wwwAuthValues))
                {
                    string wwwAuth = string.Join(", ", wwwAuthValues.ToArray());
                    if (wwwAuth.IndexOf("Digest", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The header is built for the POST that follows, so its method and uri
                        // must match that request exactly or the device rejects the response hash.
                        authHeaderValue = BuildDigestAuthHeader("rokudev", password, "POST", path, wwwAuth);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Exception inner = ex.InnerException != null ? ex.InnerException : ex;
            throw new InvalidOperationException("Connection failed (" + inner.Message + "); is " + address + " reachable and in developer mode?");
        }

        // The whole zip is read into memory and copied again into the multipart body. Peak memory
        // is about twice the file size.
        byte[] zipData = File.ReadAllBytes(zipPath);
        string fileName = Path.GetFileName(zipPath);

        // A separate handler is needed because credentials are set per handler. Redirects are off
        // so that an auth failure comes back as a status instead of being followed.
        HttpClientHandler handler = new HttpClientHandler();
        handler.AllowAutoRedirect = false;
        if (authHeaderValue == null)
        {
            CredentialCache credentials = new CredentialCache();
            credentials.Add(target, "Digest", new NetworkCredential("rokudev", password));
            handler.Credentials = credentials;
        }

        using (HttpClient uploadClient = new HttpClient(handler))
        using (MemoryStream bodyStream = new MemoryStream())
        {
            uploadClient.Timeout = TimeSpan.FromSeconds(300);
            uploadClient.DefaultRequestHeaders.ExpectContinue = false;

            // A random boundary makes it very unlikely that the byte sequence also appears inside
            // the zip data.
            string boundary = "------------------------" + Guid.NewGuid().ToString("N").Substring(0, 16);

            // Two parts: a "mysubmit" field with the value "Install", then the "archive" file
            // part. Its raw bytes follow the headers directly, and the epilogue closes the
            // multipart body.
            byte[] preamble = Encoding.ASCII.GetBytes(
                "--" + boundary + "\r\n" +
                "Content-Disposition: form-data; name=\"mysubmit\"\r\n\r\n" +
                "Install\r\n" +
                "--" + boundary + "\r\n" +
                "Content-Disposition: form-data; name=\"archive\"; filename=\"" + fileName + "\"\r\n" +
                "Content-Type: application/zip\r\n\r\n");

            byte[] epilogue = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            bodyStream.Write(preamble, 0, preamble.Length);
            bodyStream.Write(zipData, 0, zipData.Length);
            bodyStream.Write(epilogue, 0, epilogue.Length);

            ByteArrayContent content = new ByteArrayContent(bodyStream.ToArray());
            // The default Content-Type is replaced without validation so the boundary goes out
            // exactly as written in the body. Without the boundary parameter the server could not
            // split the parts.
            content.Headers.Remove("Content-Type");
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, target))
            {
                request.Content = content;
                if (authHeaderValue != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authHeaderValue);
                }

                try
                {
                    // No cancellation token is passed, so uploadClient's 300-second Timeout is the
                    // only limit on a slow upload.
                    using (HttpResponseMessage response = uploadClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        statusCode = ((int)response.StatusCode).ToString();
                        html = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    Exception inner = ex.InnerException != null ? ex.InnerException : ex;
                    throw new InvalidOperationException("Upload failed (" + inner.Message + "); is " + address + " reachable and in developer mode?");
                }
            }
        }
    }

    /// <summary>
    /// Builds an Authorization header value from a Digest challenge, for MD5 or SHA-256 with or
    /// without the "-sess" variant. It returns null when the challenge has no realm or no nonce.
    /// Only qop "auth" is used. When qop is absent, the older form without nc and cnonce is sent.
    /// </summary>
    private static string BuildDigestAuthHeader(string user, string password, string method, string uriPath, string challenge)
    {
        Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Matches name=value pairs where the value is either quoted, which may contain commas, or
        // a bare token that ends at a space or comma. For example, realm="dev",
        // qop="auth,auth-int" gives realm → dev and qop → auth,auth-int.
        Regex pairPattern = new Regex(@"(\w+)\s*=\s*(?:""([^""]*)""|([^\s,]+))");

        foreach (Match match in pairPattern.Matches(challenge))
        {
            string name = match.Groups[1].Value;
            string value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            parameters[name] = value;
        }

        string realm;
        string nonce;
        if (!parameters.TryGetValue("realm", out realm) || !parameters.TryGetValue("nonce", out nonce))
        {
            return null;
        }

        string algorithm;
        if (!parameters.TryGetValue("algorithm", out algorithm) || string.IsNullOrEmpty(algorithm))
        {
            algorithm = "MD5";
        }

        // "SHA-256" and "SHA-256-sess" both select SHA-256, and "MD5-sess" keeps MD5 in session
        // mode. Any other algorithm name is hashed as MD5.
        bool useSha256 = algorithm.StartsWith("SHA-256", StringComparison.OrdinalIgnoreCase);
        bool useSession = algorithm.EndsWith("-sess", StringComparison.OrdinalIgnoreCase);

        string qopValue = null;
        string qopList;
        // From a list such as "auth,auth-int", only "auth" is chosen. A list without "auth" leaves
        // qopValue null, and the response is then built in the form without qop.
        if (parameters.TryGetValue("qop", out qopList) && !string.IsNullOrEmpty(qopList))
        {
            foreach (string candidate in qopList.Split(','))
            {
                if (string.Equals(candidate.Trim(), "auth", StringComparison.OrdinalIgnoreCase))
                {
                    qopValue = "auth";
                    break;
                }
            }
        }

        // 8 random bytes become a 16-character lowercase hex client nonce. It is needed for qop or
        // session mode and is otherwise unused.
        byte[] cnonceBytes = new byte[8];
        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
        {
            rng.GetBytes(cnonceBytes);
        }
        StringBuilder cnonceBuilder = new StringBuilder(16);
        for (int i = 0; i < cnonceBytes.Length; i++)
        {
            cnonceBuilder.Append(cnonceBytes[i].ToString("x2"));
        }
        string cnonce = cnonceBuilder.ToString();
        string nc = "00000001";

        // HA1 hashes "user:realm:password". In session mode it is hashed again with the server and
        // client nonces, which ties it to this exchange.
        string ha1 = ComputeDigestHash(user + ":" + realm + ":" + password, useSha256);
        if (useSession)
        {
            ha1 = ComputeDigestHash(ha1 + ":" + nonce + ":" + cnonce, useSha256);
        }

        string ha2 = ComputeDigestHash(method + ":" + uriPath, useSha256);

        // With qop the response is H(HA1:nonce:nc:cnonce:qop:HA2), and without qop it is
        // H(HA1:nonce:HA2). HA2 is H(method:uri).
        string response = qopValue != null
            ? ComputeDigestHash(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qopValue + ":" + ha2, useSha256)
            : ComputeDigestHash(ha1 + ":" + nonce + ":" + ha2, useSha256);

        StringBuilder header = new StringBuilder();
        header.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"", user, realm, nonce, uriPath, response);

        string opaque;
        if (parameters.TryGetValue("opaque", out opaque) && !string.IsNullOrEmpty(opaque))
        {
            header.AppendFormat(", opaque=\"{0}\"", opaque);
        }

        // algorithm is echoed only when the server named one, so a server that sent none does not
        // get the assumed MD5 back.
        if (parameters.ContainsKey("algorithm"))
        {
            header.AppendFormat(", algorithm={0}", algorithm);
        }

        if (qopValue != null)
        {
            header.AppendFormat(", qop={0}, nc={1}, cnonce=\"{2}\"", qopValue, nc, cnonce);
        }

        return header.ToString();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of input and returns lowercase hex: 32 characters for MD5, 64 for
    /// SHA-256. Lowercase is needed because the hex strings are fed into further hashes and must
    /// match what the server computes.
    /// </summary>
    private static string ComputeDigestHash(string input, bool sha256)
    {
        byte[] dataBytes = Encoding.UTF8.GetBytes(input);
        byte[] hashBytes;

        if (sha256)
        {
            using (SHA256 sha = SHA256.Create())
            {
                hashBytes = sha.ComputeHash(dataBytes);
            }
        }
        else
        {
            using (MD5 md5 = MD5.Create())
            {
                hashBytes = md5.ComputeHash(dataBytes);
            }
        }

        StringBuilder hex = new StringBuilder(hashBytes.Length * 2);
        for (int i = 0; i < hashBytes.Length; i++)
        {
            hex.Append(hashBytes[i].ToString("x2"));
        }
        return hex.ToString();
    }

    // ===================== GUI WIZARD: STATE + WEB SERVER =====================

    private sealed class LauncherForm : Form
    {
        private readonly string _stagingDir;
        private readonly GuiServer _server;
        private readonly Label _statusLabel;

        /// <summary>
        /// The server is created and listening before the window exists, so the URL is valid as
        /// soon as the Shown handler opens the browser. The staging folder is only named here, and
        /// it is created when a zip is first staged.
        /// </summary>
        public LauncherForm(string exeDir, string remoteOverride)
        {
            int pid = Process.GetCurrentProcess().Id;

            string appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to the temp folder when no local app data path is available.
            _stagingDir = Path.Combine(
                string.IsNullOrEmpty(appDataBase) ? Path.GetTempPath() : appDataBase,
                "ElridorRokuInstaller",
                "staging-" + pid);

            _server = new GuiServer(exeDir, _stagingDir, remoteOverride, OnWizardRequestedClose);
            _server.StartAcceptLoop();

            Text = "Roku App Installer";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(420, 175);
            BackColor = Color.FromArgb(38, 29, 42);
            ForeColor = Color.FromArgb(245, 240, 248);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            Label titleLabel = new Label
            {
                Text = "Roku App Installer",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(22, 20)
            };

            _statusLabel = new Label
            {
                Text = "The graphical installer wizard is open in your web browser.\r\nClose this window when you are finished.",
                ForeColor = Color.FromArgb(181, 166, 191),
                AutoSize = false,
                Size = new Size(376, 48),
                Location = new Point(22, 52)
            };

            Button openBtn = new Button
            {
                Text = "Open Wizard in Browser",
                Size = new Size(195, 36),
                Location = new Point(22, 115),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(124, 58, 237),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            openBtn.FlatAppearance.BorderSize = 0;
            openBtn.Click += delegate { OpenInDefaultBrowser(_server.Url); };

            Button exitBtn = new Button
            {
                Text = "Exit",
                Size = new Size(95, 36),
                Location = new Point(303, 115),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(59, 46, 66),
                ForeColor = Color.FromArgb(245, 240, 248),
                Cursor = Cursors.Hand
            };
            exitBtn.FlatAppearance.BorderColor = Color.FromArgb(90, 75, 102);
            exitBtn.Click += delegate { Close(); };

            Controls.Add(titleLabel);
            Controls.Add(_statusLabel);
            Controls.Add(openBtn);
            Controls.Add(exitBtn);

            // Open the system's default browser when the launcher appears.
            Shown += delegate { OpenInDefaultBrowser(_server.Url); };
        }

        /// <summary>
        /// Runs on a thread-pool thread from GuiServer when the page asks to close. Close must run
        /// on the UI thread, so it is posted with BeginInvoke. Before the handle exists, or after
        /// disposal, the request is dropped.
        /// </summary>
        private void OnWizardRequestedClose()
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    // IsDisposed is checked again inside the posted call because the user may
                    // close the window before the call runs.
                    BeginInvoke(new Action(delegate
                    {
                        if (!IsDisposed) Close();
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// With shell execute, Windows opens the URL in the default browser. On failure the reason
        /// is shown in the status label, and the user can still press the button to retry.
        /// </summary>
        private void OpenInDefaultBrowser(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Could not launch browser automatically: " + ex.Message;
            }
        }

        /// <summary>
        /// Stops the listener before deleting the staging folder. Deletion is best effort, and
        /// files still in use may leave the folder behind.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _server.Stop();
            SafeDeleteDirectory(_stagingDir);
            base.OnFormClosed(e);
        }
    }

    /// <summary>
    /// Keeps the device list and the selected IPs as JSON. The store uses the executable's folder
    /// first and the local app data folder as a fallback. Every public method reads the file again,
    /// changes the state and writes it back inside one lock, so concurrent wizard requests cannot
    /// lose each other's updates.
    /// </summary>
    private static class RokuStore
    {
        /// <summary>
        /// Monitor locks can be taken again by the same thread, so methods that call Load while
        /// holding this lock do not deadlock.
        /// </summary>
        private static readonly object Sync = new object();

        private static string GetPrimaryPath(string exeDir)
        {
            return Path.Combine(exeDir, "rokus.json");
        }

        private static string GetFallbackPath()
        {
            string appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appDataBase, "ElridorRokuInstaller", "rokus.json");
        }

        /// <summary>
        /// The first candidate file that exists and parses wins. An unreadable or corrupt primary
        /// file falls through to the fallback path, and if neither works an empty state is
        /// returned. IPs that are blank after trimming and devices without an "ip" are skipped.
        /// </summary>
        public static SavedRokuState Load(string exeDir)
        {
            lock (Sync)
            {
                string[] candidates = new string[] { GetPrimaryPath(exeDir), GetFallbackPath() };
                foreach (string path in candidates)
                {
                    try
                    {
                        if (!File.Exists(path)) continue;
                        string json = File.ReadAllText(path, Encoding.UTF8);
                        JavaScriptSerializer ser = new JavaScriptSerializer();
                        Dictionary<string, object> dict = ser.Deserialize<Dictionary<string, object>>(json);
                        if (dict == null) continue;

                        SavedRokuState state = new SavedRokuState();
                        if (dict.ContainsKey("savedAt") && dict["savedAt"] != null) state.SavedAt = Convert.ToString(dict["savedAt"]);
                        if (dict.ContainsKey("selectedIps") && dict["selectedIps"] is IEnumerable)
                        {
                            foreach (object o in (IEnumerable)dict["selectedIps"])
                            {
                                string ip = Convert.ToString(o);
                                if (!string.IsNullOrWhiteSpace(ip)) state.SelectedIps.Add(ip.Trim());
                            }
                        }
                        if (dict.ContainsKey("devices") && dict["devices"] is IEnumerable)
                        {
                            foreach (object o in (IEnumerable)dict["devices"])
                            {
                                Dictionary<string, object> d = o as Dictionary<string, object>;
                                if (d == null) continue;
                                string ip = GetDictString(d, "ip");
                                if (string.IsNullOrWhiteSpace(ip)) continue;
                                // Missing text fields become the IP or "", and a missing or
                                // unparseable "developer" flag counts as true.
                                state.Devices.Add(new RokuDevice
                                {
                                    Ip = ip,
                                    Name = GetDictString(d, "name") ?? ip,
                                    Model = GetDictString(d, "model") ?? "",
                                    Software = GetDictString(d, "software") ?? "",
                                    Developer = GetDictBool(d, "developer", true)
                                });
                            }
                        }
                        return state;
                    }
                    catch { }
                }
                return new SavedRokuState();
            }
        }

        /// <summary>
        /// Replaces the whole device list with a scan result and keeps only selected IPs that are
        /// still present, without duplicates. For example, selected [A, B] with devices [B, C]
        /// keeps [B]. A null override keeps the previous selection, which is then filtered the same
        /// way.
        /// </summary>
        public static SavedRokuState SaveDevices(string exeDir, List<RokuDevice> devices, List<string> selectedIpsOverride)
        {
            lock (Sync)
            {
                SavedRokuState existing = Load(exeDir);
                List<string> selected = selectedIpsOverride ?? existing.SelectedIps;
                HashSet<string> validIps = new HashSet<string>(devices.Select(d => d.Ip), StringComparer.OrdinalIgnoreCase);
                List<string> cleanedSelected = selected.Where(ip => validIps.Contains(ip)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                SavedRokuState state = new SavedRokuState
                {
                    SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    SelectedIps = cleanedSelected,
                    Devices = SortRokus(devices)
                };
                WriteState(exeDir, state);
                return state;
            }
        }

        /// <summary>
        /// Adds the device or replaces the one with the same IP, ignoring case. Only
        /// developer-enabled devices are added to the selection, and an IP already selected is not
        /// added twice.
        /// </summary>
        public static SavedRokuState UpsertDevice(string exeDir, RokuDevice dev, bool selectIt)
        {
            lock (Sync)
            {
                SavedRokuState state = Load(exeDir);
                int idx = state.Devices.FindIndex(d => string.Equals(d.Ip, dev.Ip, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) state.Devices[idx] = dev;
                else state.Devices.Add(dev);

                if (selectIt && dev.Developer)
                {
                    if (!state.SelectedIps.Any(x => string.Equals(x, dev.Ip, StringComparison.OrdinalIgnoreCase)))
                    {
                        state.SelectedIps.Add(dev.Ip);
                    }
                }

                state.Devices = SortRokus(state.Devices);
                state.SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                WriteState(exeDir, state);
                return state;
            }
        }

        /// <summary>
        /// Removes the device and its selection entry. The timestamp is cleared once the list
        /// becomes empty. An unknown IP leaves the state unchanged but still rewrites the file.
        /// </summary>
        public static SavedRokuState RemoveDevice(string exeDir, string ip)
        {
            lock (Sync)
            {
                SavedRokuState state = Load(exeDir);
                state.Devices.RemoveAll(d => string.Equals(d.Ip, ip, StringComparison.OrdinalIgnoreCase));
                state.SelectedIps.RemoveAll(s => string.Equals(s, ip, StringComparison.OrdinalIgnoreCase));
                state.SavedAt = state.Devices.Count > 0 ? DateTime.Now.ToString("yyyy-MM-dd HH:mm") : null;
                WriteState(exeDir, state);
                return state;
            }
        }

        /// <summary>
        /// Does nothing when no devices are saved. Otherwise the page's selection replaces the
        /// stored one after blanks and duplicates are removed. It is not checked against the device
        /// list here.
        /// </summary>
        public static void SaveSelection(string exeDir, List<string> selectedIps)
        {
            lock (Sync)
            {
                SavedRokuState state = Load(exeDir);
                if (state.Devices.Count == 0) return;
                state.SelectedIps = (selectedIps ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                WriteState(exeDir, state);
            }
        }

        /// <summary>
        /// Tries the primary path first and stops at the first write that works. If the
        /// executable's folder cannot be written, the fallback folder is created and used. If both
        /// fail, the state is kept only in memory.
        /// </summary>
        private static void WriteState(string exeDir, SavedRokuState state)
        {
            Dictionary<string, object> dict = SerializeState(state);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            string json = ser.Serialize(dict);

            try
            {
                File.WriteAllText(GetPrimaryPath(exeDir), json, Encoding.UTF8);
                return;
            }
            catch { }

            try
            {
                string fallback = GetFallbackPath();
                Directory.CreateDirectory(Path.GetDirectoryName(fallback));
                File.WriteAllText(fallback, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Builds plain dictionaries and lists, which JavaScriptSerializer writes as JSON objects
        /// and arrays. The same shape is used for the file and for the "savedRokus" value in API
        /// replies.
        /// </summary>
        public static Dictionary<string, object> SerializeState(SavedRokuState state)
        {
            return new Dictionary<string, object>
            {
                { "savedAt", state.SavedAt },
                { "selectedIps", state.SelectedIps },
                { "devices", state.Devices.Select(d => new Dictionary<string, object>
                    {
                        { "ip", d.Ip },
                        { "name", d.Name },
                        { "model", d.Model },
                        { "software", d.Software },
                        { "developer", d.Developer }
                    }).ToList() }
            };
        }

        private static string GetDictString(Dictionary<string, object> d, string key)
        {
            object v;
            if (d.TryGetValue(key, out v) && v != null) return Convert.ToString(v);
            return null;
        }

        /// <summary>
        /// Accepts a real boolean or a string such as "true"/"False". Anything else returns the
        /// given fallback.
        /// </summary>
        private static bool GetDictBool(Dictionary<string, object> d, string key, bool fallback)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return fallback;
            if (v is bool) return (bool)v;
            bool parsed;
            return bool.TryParse(Convert.ToString(v), out parsed) ? parsed : fallback;
        }
    }

    /// <summary>
    /// Minimal HTTP/1.1 server on a loopback port, handling one request per connection. It serves
    /// the embedded wizard page and the JSON API. Each connection runs on the thread pool, and Stop
    /// ends the accept loop by closing the listener.
    /// </summary>
    private sealed class GuiServer
    {
        private readonly string _exeDir;
        private readonly string _stagingDir;
        private readonly string _defaultRemoteUrl;
        private readonly Action _onCloseRequested;
        /// <summary>
        /// 32 hex characters from 16 random bytes. Every request except favicon must carry it,
        /// either as the x-session-token header or as the token query parameter.
        /// </summary>
        private readonly string _token;
        private readonly string _htmlTemplate;
        private readonly TcpListener _listener;
        private readonly ManualResetEventSlim _shutdownEvent = new ManualResetEventSlim(false);

        public int Port { get; private set; }
        public string Url { get; private set; }

        public GuiServer(string exeDir, string stagingDir, string remoteOverride, Action onCloseRequested)
        {
            _exeDir = exeDir;
            _stagingDir = stagingDir;
            // The remote override is trimmed and loses its trailing slashes, so "url/" and "url"
            // give the same base.
            _defaultRemoteUrl = string.IsNullOrWhiteSpace(remoteOverride) ? DefaultRemoteBaseUrl : remoteOverride.Trim().TrimEnd('/');
            _onCloseRequested = onCloseRequested;
            _token = GenerateToken();
            _htmlTemplate = LoadEmbeddedHtml();

            // Port 0 lets the OS choose a free port, and the actual port is then read back from
            // LocalEndpoint. Listening only on loopback keeps other machines from connecting.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Url = string.Format("http://127.0.0.1:{0}/?token={1}", Port, _token);
        }

        /// <summary>
        /// Accepts connections on a background thread, so the process can exit without joining it.
        /// Each client is handed to the thread pool, which lets a slow scan or upload run without
        /// blocking new requests.
        /// </summary>
        public void StartAcceptLoop()
        {
            Thread t = new Thread(new ThreadStart(delegate
            {
                while (!_shutdownEvent.IsSet)
                {
                    TcpClient client = null;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(delegate(object _) { HandleClient(client); });
                    }
                    catch
                    {
                        if (client != null) { try { client.Close(); } catch { } }
                        // After Stop, AcceptTcpClient throws because the listener is closed. The
                        // loop exits only when shutdown was signalled, and other accept errors are
                        // skipped.
                        if (_shutdownEvent.IsSet) break;
                    }
                }
            }));
            t.IsBackground = true;
            t.Name = "RokuWizardHttpAccept";
            t.Start();
        }

        public void Stop()
        {
            _shutdownEvent.Set();
            try { _listener.Stop(); } catch { }
        }

        /// <summary>
        /// Fills 16 bytes from the cryptographic RNG and writes them as lowercase hex.
        /// </summary>
        private static string GenerateToken()
        {
            byte[] bytes = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The page is read once per server from the resource named "installer-ui.html". If the
        /// resource is missing, the constructor throws and no server starts.
        /// </summary>
        private static string LoadEmbeddedHtml()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string resourceName = "installer-ui.html";
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new InvalidOperationException("Embedded resource " + resourceName + " is missing.");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reads one request, answers it and closes the connection. Any exception, including a body
        /// over the size limit, ends the connection silently without a reply.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // A short receive timeout covers reading the headers. It is raised to 60
                    // seconds afterwards, and TryReadHttpRequest also extends the stream's own
                    // timeout for large bodies.
                    client.ReceiveTimeout = 5000;
                    client.SendTimeout = 60000;
                    NetworkStream stream = client.GetStream();

                    string method;
                    string path;
                    Dictionary<string, string> query;
                    Dictionary<string, string> headers;
                    byte[] body;
                    if (!TryReadHttpRequest(stream, out method, out path, out query, out headers, out body))
                    {
                        return;
                    }

                    client.ReceiveTimeout = 60000;

                    // The favicon request is answered before the token check because browsers ask
                    // for it without the page's token.
                    if (path == "/favicon.ico")
                    {
                        WriteResponse(stream, 204, "No Content", "text/plain", new byte[0]);
                        return;
                    }

                    // The header is preferred, and the query string is used when the header is
                    // missing or empty. The first page load can only carry the token in the URL.
                    string providedToken = null;
                    if (!headers.TryGetValue("x-session-token", out providedToken) || string.IsNullOrEmpty(providedToken))
                    {
                        query.TryGetValue("token", out providedToken);
                    }
                    if (!string.Equals(providedToken, _token, StringComparison.Ordinal))
                    {
                        WriteJson(stream, 403, new Dictionary<string, object> { { "error", "Invalid session token." } });
                        return;
                    }

                    if (method == "GET" && path == "/")
                    {
                        byte[] html = Encoding.UTF8.GetBytes(_htmlTemplate);
                        WriteResponse(stream, 200, "OK", "text/html; charset=utf-8", html);
                        return;
                    }

                    if (path == "/api/heartbeat")
                    {
                        WriteJson(stream, 200, new Dictionary<string, object> { { "ok", true } });
                        return;
                    }

                    // The reply is written before the close callback runs, so the page gets its
                    // answer before the server shuts down. A request with beacon=1 is only
                    // acknowledged and never closes the app.
                    if (path == "/api/close")
                    {
                        WriteJson(stream, 200, new Dictionary<string, object> { { "ok", true } });
                        string beacon = null;
                        if (!query.TryGetValue("beacon", out beacon) || beacon != "1")
                        {
                            if (_onCloseRequested != null) _onCloseRequested();
                        }
                        return;
                    }

                    DispatchApi(stream, method, path, query, body);
                }
                catch { }
            }
        }

        /// <summary>
        /// Routes API calls by method and path. Validation errors and other exceptions become a 400
        /// JSON reply with the exception message. Install failures are different: they are sent as
        /// 200 with ok=false so the page can show the device's reason.
        /// </summary>
        private void DispatchApi(NetworkStream stream, string method, string path, Dictionary<string, string> query, byte[] body)
        {
            JavaScriptSerializer serializer = CreateSerializer();
            try
            {
                if (method == "GET" && path == "/api/init")
                {
                    // Only whether the variable is set is reported. The password value itself is
                    // never sent to the page.
                    string envPw = Environment.GetEnvironmentVariable("ROKU_DEV_PASSWORD");
                    SavedRokuState savedRokus = RokuStore.Load(_exeDir);
                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "exeDir", _exeDir },
                        { "hasEnvPassword", !string.IsNullOrEmpty(envPw) },
                        { "detectedSubnets", DetectLocalSubnets() },
                        { "remoteBaseUrl", _defaultRemoteUrl },
                        { "savedRokus", RokuStore.SerializeState(savedRokus) }
                    });
                    return;
                }

                if (method == "GET" && path == "/api/scan")
                {
                    string sub;
                    List<string> subnets = new List<string>();
                    bool useSsdp = false;
                    // A typed subnet is scanned alone without SSDP. Otherwise all detected subnets
                    // are scanned and SSDP is added. Each step waits 1500 ms.
                    if (query.TryGetValue("subnet", out sub) && !string.IsNullOrWhiteSpace(sub))
                    {
                        subnets.Add(NormalizeSubnet(sub));
                    }
                    else
                    {
                        subnets.AddRange(DetectLocalSubnets());
                        useSsdp = true;
                    }

                    List<RokuDevice> devices = FindRokus(subnets, 1500, useSsdp);
                    // Saves only when something was found, so an empty scan never wipes the saved
                    // device list.
                    SavedRokuState savedRokus = devices.Count > 0 ? RokuStore.SaveDevices(_exeDir, devices, null) : RokuStore.Load(_exeDir);

                    List<Dictionary<string, object>> payload = (from d in devices
                                                                select new Dictionary<string, object>
                                                                {
                                                                    { "ip", d.Ip },
                                                                    { "name", d.Name },
                                                                    { "model", d.Model },
                                                                    { "software", d.Software },
                                                                    { "developer", d.Developer }
                                                                }).ToList();

                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "subnets", subnets },
                        { "devices", payload },
                        { "savedNew", devices.Count > 0 },
                        { "savedRokus", RokuStore.SerializeState(savedRokus) }
                    });
                    return;
                }

                if (method == "GET" && path == "/api/probe")
                {
                    string ip;
                    if (!query.TryGetValue("ip", out ip) || string.IsNullOrWhiteSpace(ip))
                    {
                        throw new ArgumentException("Enter a Roku IP address.");
                    }
                    ip = ip.Trim();

                    string xml = ReadDeviceInfo(ip, 1500);
                    RokuDevice dev = xml != null ? ConvertToRoku(ip, xml) : null;
                    // When the address does not answer device-info, the typed address is still
                    // saved and selected as a developer-enabled target.
                    if (dev == null)
                    {
                        dev = new RokuDevice { Ip = ip, Name = ip, Model = "Manual Roku IP", Software = "", Developer = true };
                    }

                    SavedRokuState savedRokus = RokuStore.UpsertDevice(_exeDir, dev, true);

                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "device", new Dictionary<string, object>
                            {
                                { "ip", dev.Ip },
                                { "name", dev.Name },
                                { "model", dev.Model },
                                { "software", dev.Software },
                                { "developer", dev.Developer }
                            } },
                        { "savedRokus", RokuStore.SerializeState(savedRokus) }
                    });
                    return;
                }

                // A missing or empty body deserializes to null, which gives ip "", so RemoveDevice
                // removes nothing but still saves.
                if (method == "POST" && path == "/api/rokus/remove")
                {
                    Dictionary<string, object> opts = serializer.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(body ?? new byte[0]));
                    string ip = opts != null && opts.ContainsKey("ip") ? Convert.ToString(opts["ip"]) : "";
                    SavedRokuState state = RokuStore.RemoveDevice(_exeDir, ip);
                    WriteJson(stream, 200, new Dictionary<string, object> { { "savedRokus", RokuStore.SerializeState(state) } });
                    return;
                }

                if (method == "POST" && path == "/api/rokus/select")
                {
                    Dictionary<string, object> opts = serializer.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(body ?? new byte[0]));
                    List<string> selected = new List<string>();
                    if (opts != null && opts.ContainsKey("selectedIps") && opts["selectedIps"] is IEnumerable)
                    {
                        foreach (object o in (IEnumerable)opts["selectedIps"])
                        {
                            string ip = Convert.ToString(o);
                            if (!string.IsNullOrWhiteSpace(ip)) selected.Add(ip.Trim());
                        }
                    }
                    // Entries are trimmed and blanks dropped before the store removes duplicates.
                    RokuStore.SaveSelection(_exeDir, selected);
                    WriteJson(stream, 200, new Dictionary<string, object> { { "ok", true } });
                    return;
                }

                // An empty baseUrl uses the server's default remote, and trailing slashes are
                // removed before FetchRemotePackageList adds its own.
                if (method == "GET" && path == "/api/remote-packages")
                {
                    string baseUrl;
                    if (!query.TryGetValue("baseUrl", out baseUrl) || string.IsNullOrWhiteSpace(baseUrl))
                    {
                        baseUrl = _defaultRemoteUrl;
                    }
                    baseUrl = baseUrl.Trim().TrimEnd('/');

                    Dictionary<string, object> payload = FetchRemotePackageList(baseUrl);
                    WriteJson(stream, 200, payload);
                    return;
                }

                // Downloads a chosen package into the staging folder and returns its local path,
                // which is later passed to /api/install as zipPath. Only absolute http or https
                // URLs are accepted.
                if (method == "POST" && path == "/api/download-remote")
                {
                    Dictionary<string, object> opts = serializer.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(body ?? new byte[0]));
                    string url = opts != null && opts.ContainsKey("url") ? Convert.ToString(opts["url"]) : "";
                    string suggestedName = opts != null && opts.ContainsKey("name") ? Convert.ToString(opts["name"]) : "";

                    if (string.IsNullOrWhiteSpace(url))
                    {
                        throw new ArgumentException("Missing remote package URL.");
                    }

                    Uri parsedUri;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out parsedUri) ||
                        (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
                    {
                        throw new ArgumentException("Invalid remote package URL: " + url);
                    }

                    // Path.GetFileName drops any folder part of the suggested name, so the file
                    // always lands directly in the staging folder. A name without ".zip" gets it
                    // appended, for example "tool" becomes "tool.zip".
                    string safeName = !string.IsNullOrWhiteSpace(suggestedName)
                        ? Path.GetFileName(suggestedName)
                        : Path.GetFileName(parsedUri.LocalPath);
                    if (string.IsNullOrWhiteSpace(safeName)) safeName = "remote-channel.zip";
                    if (!safeName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        safeName = safeName + ".zip";
                    }

                    int httpStatus;
                    string fetchError;
                    // Any status other than 200, a transport error shown as status 0, or an empty
                    // body fails the request with the status and error text.
                    byte[] data = FetchRemoteBytes(parsedUri.ToString(), 180, out httpStatus, out fetchError);
                    if (httpStatus != 200 || data == null || data.Length == 0)
                    {
                        throw new InvalidOperationException("Failed to download " + parsedUri + " (HTTP " + httpStatus + (string.IsNullOrEmpty(fetchError) ? "" : ": " + fetchError) + ").");
                    }

                    // The first two bytes are compared with the zip signature so that an HTML
                    // error page served with status 200 is not staged as a package.
                    if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B)
                    {
                        throw new InvalidOperationException("Downloaded file from " + parsedUri + " is not a valid .zip archive.");
                    }

                    // Created on first use. A package with the same name overwrites the earlier
                    // staged copy.
                    Directory.CreateDirectory(_stagingDir);
                    string dest = Path.Combine(_stagingDir, safeName);
                    File.WriteAllBytes(dest, data);

                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "name", safeName },
                        { "path", dest },
                        { "sizeBytes", data.Length }
                    });
                    return;
                }

                // Powers the page's file picker. A missing "dir" lists the executable's folder, an
                // empty "dir" lists the ready drives, and any other value lists that folder's
                // subfolders and top-level .zip files.
                if (method == "GET" && path == "/api/files")
                {
                    string dir;
                    bool dirProvided = query.TryGetValue("dir", out dir);
                    string effectiveDir = dirProvided ? dir : _exeDir;

                    // At the drive list, parentDir is null and currentDir is "", which tells the
                    // page there is no level above.
                    if (dirProvided && string.IsNullOrEmpty(effectiveDir))
                    {
                        List<Dictionary<string, object>> drives = new List<Dictionary<string, object>>();
                        foreach (DriveInfo drive in DriveInfo.GetDrives())
                        {
                            if (!drive.IsReady) continue;
                            drives.Add(new Dictionary<string, object>
                            {
                                { "name", drive.Name },
                                { "path", drive.RootDirectory.FullName }
                            });
                        }
                        WriteJson(stream, 200, new Dictionary<string, object>
                        {
                            { "currentDir", "" },
                            { "parentDir", null },
                            { "directories", drives },
                            { "files", new List<object>() }
                        });
                        return;
                    }

                    string current = Path.GetFullPath(string.IsNullOrEmpty(effectiveDir) ? _exeDir : effectiveDir);
                    if (!Directory.Exists(current))
                    {
                        throw new DirectoryNotFoundException("Directory not found: " + current);
                    }

                    // At a drive root GetParent returns null, and parent becomes "". Sent back as
                    // dir, "" leads to the drive list.
                    DirectoryInfo parentInfo = Directory.GetParent(current);
                    string parent = parentInfo != null ? parentInfo.FullName : "";

                    List<Dictionary<string, object>> dirs = new List<Dictionary<string, object>>();
                    try
                    {
                        foreach (string subDir in Directory.GetDirectories(current))
                        {
                            DirectoryInfo info = new DirectoryInfo(subDir);
                            // Hidden folders are left out. If enumeration fails, for example with
                            // access denied, the lists stay empty instead of failing the request.
                            if ((info.Attributes & FileAttributes.Hidden) != 0) continue;
                            dirs.Add(new Dictionary<string, object>
                            {
                                { "name", info.Name },
                                { "path", info.FullName }
                            });
                        }
                        dirs.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
                        {
                            return string.Compare((string)a["name"], (string)b["name"], StringComparison.OrdinalIgnoreCase);
                        });
                    }
                    catch { }

                    List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
                    try
                    {
                        foreach (string fileName in Directory.GetFiles(current, "*.zip", SearchOption.TopDirectoryOnly))
                        {
                            FileInfo info = new FileInfo(fileName);
                            files.Add(new Dictionary<string, object>
                            {
                                { "name", info.Name },
                                { "path", info.FullName },
                                { "sizeBytes", info.Length },
                                { "modified", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") }
                            });
                        }
                        files.Sort(delegate(Dictionary<string, object> a, Dictionary<string, object> b)
                        {
                            return string.Compare((string)a["name"], (string)b["name"], StringComparison.OrdinalIgnoreCase);
                        });
                    }
                    catch { }

                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "currentDir", current },
                        { "parentDir", parent },
                        { "directories", dirs },
                        { "files", files }
                    });
                    return;
                }

                // The request body is the raw zip file and the file name comes from the query. The
                // name gets the same cleaning as remote downloads, and the result gives the staged
                // path used for installing.
                if (method == "POST" && path == "/api/stage-zip")
                {
                    string name;
                    if (!query.TryGetValue("name", out name) || string.IsNullOrWhiteSpace(name))
                    {
                        name = "channel.zip";
                    }
                    string safeName = Path.GetFileName(name);
                    if (!safeName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) safeName += ".zip";

                    // A missing body, a body under 4 bytes, or one without the zip signature is
                    // rejected before anything is written.
                    if (body == null || body.Length < 4 || body[0] != 0x50 || body[1] != 0x4B)
                    {
                        throw new InvalidOperationException("The selected file is not a valid .zip package.");
                    }

                    Directory.CreateDirectory(_stagingDir);
                    string dest = Path.Combine(_stagingDir, safeName);
                    File.WriteAllBytes(dest, body);

                    WriteJson(stream, 200, new Dictionary<string, object>
                    {
                        { "name", safeName },
                        { "path", dest },
                        { "sizeBytes", body.Length }
                    });
                    return;
                }

                // Needs an IP, an existing zip path and a password. An empty password falls back
                // to the ROKU_DEV_PASSWORD environment variable, and only after that is it
                // reported as missing.
                if (method == "POST" && path == "/api/install")
                {
                    Dictionary<string, object> opts = serializer.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(body ?? new byte[0]));
                    string ip = opts != null && opts.ContainsKey("ip") ? Convert.ToString(opts["ip"]) : "";
                    string zipPath = opts != null && opts.ContainsKey("zipPath") ? Convert.ToString(opts["zipPath"]) : "";
                    string password = opts != null && opts.ContainsKey("password") ? Convert.ToString(opts["password"]) : "";

                    if (string.IsNullOrWhiteSpace(ip)) throw new ArgumentException("Missing Roku IP address.");
                    if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath)) throw new FileNotFoundException("Package file not found: " + zipPath);
                    if (string.IsNullOrEmpty(password))
                    {
                        password = Environment.GetEnvironmentVariable("ROKU_DEV_PASSWORD") ?? "";
                    }
                    if (string.IsNullOrEmpty(password)) throw new ArgumentException("Enter the Roku developer password (user rokudev).");

                    try
                    {
                        InstallOutcome outcome = InstallPackageCore(ip.Trim(), zipPath, password);
                        WriteJson(stream, 200, new Dictionary<string, object>
                        {
                            { "ok", true },
                            { "status", outcome.Status },
                            { "message", outcome.Message }
                        });
                    }
                    catch (Exception installEx)
                    {
                        WriteJson(stream, 200, new Dictionary<string, object>
                        {
                            { "ok", false },
                            { "message", installEx.Message }
                        });
                    }
                    return;
                }

                // Unmatched routes, including a known path called with the wrong method, get 404
                // naming the path.
                WriteJson(stream, 404, new Dictionary<string, object> { { "error", "Unknown endpoint: " + path } });
            }
            catch (Exception ex)
            {
                WriteJson(stream, 400, new Dictionary<string, object> { { "error", ex.Message } });
            }
        }

        /// <summary>
        /// Raises the length limit so large payloads such as long file lists serialize without
        /// errors.
        /// </summary>
        private static JavaScriptSerializer CreateSerializer()
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            return ser;
        }

        /// <summary>
        /// Parses one request: method, path, decoded query, lowercase header names and a body of
        /// Content-Length bytes. It returns false when the connection closes before the headers end
        /// or when the headers go past 64 KB. A body over 100 MB throws.
        /// </summary>
        private static bool TryReadHttpRequest(NetworkStream stream, out string method, out string path, out Dictionary<string, string> query, out Dictionary<string, string> headers, out byte[] body)
        {
            method = null;
            path = null;
            query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            body = new byte[0];

            MemoryStream headerBuf = new MemoryStream();
            byte[] buf = new byte[8192];
            int headerEnd = -1;

            // Reads in chunks of up to 8 KB until the blank line that ends the headers appears.
            // Because the search restarts from the start of the buffer each time, a terminator
            // split across two reads is still found.
            while (headerEnd < 0 && headerBuf.Length < 65536)
            {
                int n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) return false;
                headerBuf.Write(buf, 0, n);
                // GetBuffer can be longer than the data written, so the real length is passed in.
                headerEnd = FindHeaderEnd(headerBuf.GetBuffer(), (int)headerBuf.Length);
            }

            if (headerEnd < 0) return false;

            byte[] headerData = headerBuf.ToArray();
            string headerText = Encoding.ASCII.GetString(headerData, 0, headerEnd);
            string[] lines = headerText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return false;

            // A request line with fewer than two fields is rejected. The method is uppercased, and
            // the path keeps its percent-encoding because only the query part is decoded.
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) return false;
            method = requestLine[0].ToUpperInvariant();
            string rawTarget = requestLine[1];
            int qIndex = rawTarget.IndexOf('?');
            if (qIndex >= 0)
            {
                path = rawTarget.Substring(0, qIndex);
                ParseQueryString(rawTarget.Substring(qIndex + 1), query);
            }
            else
            {
                path = rawTarget;
            }

            // Header lines without a colon are skipped. When a name repeats, the last value wins.
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                    string value = lines[i].Substring(colon + 1).Trim();
                    headers[name] = value;
                }
            }

            // A missing or unparseable Content-Length gives an empty body.
            int contentLength = 0;
            string clStr;
            if (headers.TryGetValue("content-length", out clStr))
            {
                int.TryParse(clStr, out contentLength);
            }

            if (contentLength > 0)
            {
                // Give the body ample time on slow uploads.
                if (contentLength > 104857600) throw new InvalidOperationException("Uploaded file is too large.");
                stream.ReadTimeout = 60000;

                // The first read usually brings part of the body with the headers. For example,
                // with 8192 bytes read, headers ending at offset 300 and a Content-Length of
                // 10000, the body starts at 304, so 7888 bytes are copied here and 2112 more are
                // read below.
                body = new byte[contentLength];
                int bodyStart = headerEnd + 4;
                int alreadyRead = Math.Min(contentLength, headerData.Length - bodyStart);
                if (alreadyRead > 0)
                {
                    Buffer.BlockCopy(headerData, bodyStart, body, 0, alreadyRead);
                }
                int bodyRead = alreadyRead;
                // The loop stops if the peer closes early, and the rest of the body array then
                // stays zero-filled.
                while (bodyRead < contentLength)
                {
                    int n = stream.Read(body, bodyRead, contentLength - bodyRead);
                    if (n <= 0) break;
                    bodyRead += n;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the offset of the first CRLFCRLF, or -1. The body starts four bytes after that
        /// offset.
        /// </summary>
        private static int FindHeaderEnd(byte[] buf, int length)
        {
            for (int i = 0; i <= length - 4; i++)
            {
                if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Splits on '&amp;', then on the first '='. A key without '=' maps to "", and a repeated
        /// key keeps its last value.
        /// </summary>
        private static void ParseQueryString(string qs, Dictionary<string, string> dest)
        {
            if (string.IsNullOrEmpty(qs)) return;
            foreach (string pair in qs.Split('&'))
            {
                if (string.IsNullOrEmpty(pair)) continue;
                int eq = pair.IndexOf('=');
                if (eq >= 0)
                {
                    string key = UnescapeUrl(pair.Substring(0, eq));
                    string val = UnescapeUrl(pair.Substring(eq + 1));
                    dest[key] = val;
                }
                else
                {
                    dest[UnescapeUrl(pair)] = "";
                }
            }
        }

        /// <summary>
        /// '+' becomes a space before percent-decoding, so "a+b%2Bc" decodes to "a b+c".
        /// </summary>
        private static string UnescapeUrl(string s)
        {
            return Uri.UnescapeDataString((s ?? "").Replace('+', ' '));
        }

        private static void WriteJson(NetworkStream stream, int statusCode, object payload)
        {
            string statusText;
            // Any code not listed, such as 400, is given the reason phrase "Bad Request".
            switch (statusCode)
            {
                case 200: statusText = "OK"; break;
                case 404: statusText = "Not Found"; break;
                case 403: statusText = "Forbidden"; break;
                default: statusText = "Bad Request"; break;
            }
            JavaScriptSerializer ser = CreateSerializer();
            string json = ser.Serialize(payload);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            WriteResponse(stream, statusCode, statusText, "application/json; charset=utf-8", bytes);
        }

        /// <summary>
        /// Every reply closes the connection and turns off caching, which matches the
        /// one-request-per-connection design. Content-Length is the byte count of the already
        /// encoded body.
        /// </summary>
        private static void WriteResponse(NetworkStream stream, int statusCode, string statusText, string contentType, byte[] body)
        {
            string header = string.Format(
                "HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n",
                statusCode, statusText, contentType, body.Length);
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            if (body.Length > 0)
            {
                stream.Write(body, 0, body.Length);
            }
            stream.Flush();
        }
    }

    /// <summary>
    /// Keeps each probe's client next to its connect task, so FindRokus can check the result and
    /// then close every socket, whether it connected or not.
    /// </summary>
    private sealed class ProbeEntry
    {
        public string Ip;
        public TcpClient Tcp;
        public Task ConnectTask;
    }
}

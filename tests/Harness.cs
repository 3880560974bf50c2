/*
 * Runs the built program, the stand-in player and a static package site as a user would: each as
 * its own process on loopback. Every program run gets its own copy of the output folder (so
 * rokus.json stays apart) and its own TMPDIR and XDG_DATA_HOME (so its staging folder does).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Paths
{
    /// <summary>
    /// Reads an assembly metadata value by key; First throws when the key is absent, which fails
    /// the static initialisation of the paths that depend on it.
    /// </summary>
    private static string Meta(string key)
    {
        return typeof(Paths).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
    }

    public static readonly string Repo = Path.GetFullPath(Meta("RepoRoot"));
    /// <summary>
    /// Build output of the program for the current configuration; each run copies this folder's
    /// files rather than running from it.
    /// </summary>
    public static readonly string ProgramDir = Path.Combine(Repo, "src", "bin", Meta("Configuration"), "net48");
    public static readonly string PlayerExe = Path.Combine(Repo, "stubs", "RokuPlayer", "bin", Meta("Configuration"), "net48", "RokuPlayer.exe");
    public static readonly string SamplePackages = Path.Combine(Repo, "stubs", "packages");

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits with no dashes, so each run gets its own uniquely
        // named folder.
        string dir = Path.Combine(Path.GetTempPath(), "roku-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Checks the condition before any wait, so an already true condition returns at once; after
    /// that it polls every 50 ms and throws only when a check fails after the timeout has passed.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs, string what)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public static void Kill(Process process)
    {
        // Kills the whole process tree and waits up to five seconds; any exception, such as the
        // process already being gone, is swallowed so Dispose never throws.
        try { if (!process.HasExited) process.Kill(true); process.WaitForExit(5000); } catch { }
    }
}

/// <summary>
/// One run of RokuInstaller.exe under mono, headless or with its launcher window.
/// </summary>
internal sealed class Installer : IDisposable
{
    /// <summary>
    /// One client with a 120-second timeout is shared by every run, so each request is limited by
    /// that timeout.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    public readonly string AppDir;
    public readonly string TempDir;
    public readonly Process Process;
    public string Url;
    public string BaseUrl;
    public string Token;

    private Installer(string[] args, string envPassword, bool headless)
    {
        TempDir = Paths.NewTempDir();
        AppDir = Path.Combine(TempDir, "app");
        Directory.CreateDirectory(AppDir);
        // Only the top-level files are copied, so a rokus.json the program writes next to its exe
        // stays inside this run's folder.
        foreach (string file in Directory.GetFiles(Paths.ProgramDir))
        {
            File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
        }

        string urlFile = Path.Combine(TempDir, "url.txt");
        // Output and error are redirected and drained by empty handlers, so the child cannot block
        // on a pipe that nobody reads.
        ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppDir, "RokuInstaller.exe"));
        if (headless)
        {
            psi.ArgumentList.Add("--headless");
            psi.ArgumentList.Add(urlFile);
        }
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["TMPDIR"] = TempDir;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(TempDir, "data");
        // An inherited ROKU_DEV_PASSWORD is removed first, so a run sees that variable only when a
        // test passes one explicitly.
        psi.Environment.Remove("ROKU_DEV_PASSWORD");
        if (envPassword != null) psi.Environment["ROKU_DEV_PASSWORD"] = envPassword;
        Process = Process.Start(psi);
        Process.OutputDataReceived += delegate { };
        Process.ErrorDataReceived += delegate { };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();

        if (headless)
        {
            // The program writes its URL to the file given after --headless; the file is read only
            // once it contains "token=", so a half-written file is not read.
            Paths.WaitUntil(() => File.Exists(urlFile) && File.ReadAllText(urlFile).Contains("token="), 30000, "the URL file");
            Url = File.ReadAllText(urlFile).Trim();
            BaseUrl = Url.Substring(0, Url.IndexOf("/?token=", StringComparison.Ordinal));
            Token = Url.Substring(Url.IndexOf("token=", StringComparison.Ordinal) + 6);
        }
    }

    public static Installer Headless(params string[] args)
    {
        return new Installer(args, null, true);
    }

    public static Installer HeadlessWithEnvPassword(string envPassword, params string[] args)
    {
        return new Installer(args, envPassword, true);
    }

    public static Installer Launcher()
    {
        return new Installer(new string[0], null, false);
    }

    public string StagingDir
    {
        // The staging folder name ends with the program's process id and sits inside TempDir
        // because TMPDIR points there.
        get { return Path.Combine(TempDir, "roku-installer-stage-" + Process.Id); }
    }

    public string SavedJson
    {
        get { return File.ReadAllText(Path.Combine(AppDir, "rokus.json")); }
    }

    /// <summary>
    /// Sends synchronously; a null token leaves out the x-session-token header, so a test can send
    /// a request without a session.
    /// </summary>
    public HttpResponseMessage Send(HttpMethod method, string pathAndQuery, HttpContent content, string token)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl + pathAndQuery) { Content = content };
        if (token != null) request.Headers.Add("x-session-token", token);
        return Http.Send(request);
    }

    public Reply Get(string pathAndQuery)
    {
        return new Reply(Send(HttpMethod.Get, pathAndQuery, null, Token));
    }

    public Reply Post(string path, object payload)
    {
        return new Reply(Send(HttpMethod.Post, path, new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"), Token));
    }

    public Reply PostBytes(string pathAndQuery, byte[] body)
    {
        return new Reply(Send(HttpMethod.Post, pathAndQuery, new ByteArrayContent(body), Token));
    }

    public int WaitForExit(int timeoutMs)
    {
        Assert.True(Process.WaitForExit(timeoutMs), "the program did not exit");
        return Process.ExitCode;
    }

    public void Dispose()
    {
        Paths.Kill(Process);
        try { Directory.Delete(TempDir, true); } catch { }
    }
}

/// <summary>
/// A reply's status and its JSON body.
/// </summary>
internal sealed class Reply
{
    public readonly int Status;
    public readonly string Text;
    public readonly JsonElement Json;

    /// <summary>
    /// Reads the body synchronously and parses it as JSON, so a reply that is not JSON throws here;
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    public Reply(HttpResponseMessage response)
    {
        Status = (int)response.StatusCode;
        Text = response.Content.ReadAsStringAsync().Result;
        Json = JsonDocument.Parse(Text).RootElement.Clone();
    }

    public string Str(string name)
    {
        return Json.GetProperty(name).GetString();
    }

    /// <summary>
    /// Reads one list under savedRokus, whose entries may be plain IP strings or objects carrying
    /// an "ip" property; both come back as IP strings.
    /// </summary>
    public string[] Ips(string listName)
    {
        return Json.GetProperty("savedRokus").GetProperty(listName).EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetProperty("ip").GetString()).ToArray();
    }
}

/// <summary>
/// The stand-in player from stubs/ on one loopback address; its printed lines are kept.
/// </summary>
internal sealed class Player : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Filled from the output event on another thread and read by Saw, so every access takes a lock
    /// on the list.
    /// </summary>
    private readonly List<string> _lines = new List<string>();

    /// <summary>
    /// Returns only after the player prints "listening on" with its address, which it does after
    /// both of its TCP listeners have started.
    /// </summary>
    public Player(string ip, string password, params string[] options)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Paths.PlayerExe);
        foreach (string arg in new[] { "--ip", ip, "--password", password }.Concat(options)) psi.ArgumentList.Add(arg);
        _process = Process.Start(psi);
        // A null line marks the end of the output stream and is not stored.
        _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += delegate { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Paths.WaitUntil(() => Saw("listening on " + ip), 30000, "the stand-in player on " + ip);
    }

    public bool Saw(string line)
    {
        lock (_lines) return _lines.Contains(line);
    }

    public void Dispose()
    {
        Paths.Kill(_process);
    }
}

/// <summary>
/// A folder served as a static site by python3 -m http.server on loopback.
/// </summary>
internal sealed class Site : IDisposable
{
    private readonly Process _process;
    public readonly string Url;

    /// <summary>
    /// Serves the folder on a port picked by FreePort and returns once a TCP connection to that
    /// port succeeds.
    /// </summary>
    public Site(string dir)
    {
        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        ProcessStartInfo psi = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "-m", "http.server", port.ToString(), "--bind", "127.0.0.1", "--directory", dir }) psi.ArgumentList.Add(arg);
        _process = Process.Start(psi);
        _process.OutputDataReceived += delegate { };
        _process.ErrorDataReceived += delegate { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Paths.WaitUntil(() => Accepts(port), 30000, "the package site");
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which is read back before the listener is
        // stopped.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Accepts(int port)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // A refused connection throws SocketException, which means the server is not ready
                // yet.
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Paths.Kill(_process);
    }
}

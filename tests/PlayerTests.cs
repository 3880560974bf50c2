/*
 * Jobs 5 to 8 and 13: scan, add by IP, remove, select and install, against stand-in players on
 * 127.0.0.x. No test scans without a subnet: that would sweep the machine's own network.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

public class PlayerTests
{
    /// <summary>
    /// A sample package that is expected to install cleanly.
    /// </summary>
    private static readonly string HelloZip = Path.Combine(Paths.SamplePackages, "hello-world.zip");

    /// <summary>
    /// Builds the JSON body of an install request with the keys ip, zipPath and password.
    /// </summary>
    private static object Install(string ip, string zipPath, string password)
    {
        return new { ip = ip, zipPath = zipPath, password = password };
    }

    [Fact]
    public void ScanFindsThePlayersSortedSavesThemAndAnEmptyScanKeepsThem()
    {
        using (Installer app = Installer.Headless())
        {
            Reply scan;
            using (Player bedroom = new Player("127.0.0.26", "pw", "--name", "Bedroom"))
            using (Player livingRoom = new Player("127.0.0.5", "pw", "--name", "Living Room"))
            {
                // The scan runs while both players are up; they stop before the later scans, which
                // therefore find nothing.
                scan = app.Get("/api/scan?subnet=127.0.0");
            }
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.26" }, scan.Json.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("ip").GetString()).ToArray());
            Assert.Equal("Living Room", scan.Json.GetProperty("devices")[0].GetProperty("name").GetString());
            Assert.True(scan.Json.GetProperty("savedNew").GetBoolean());
            Assert.Contains("\"Bedroom\"", app.SavedJson);

            Reply empty = app.Get("/api/scan?subnet=127.0.0.200");
            Assert.Equal("127.0.0", empty.Json.GetProperty("subnets")[0].GetString());
            Assert.Equal(0, empty.Json.GetProperty("devices").GetArrayLength());
            Assert.False(empty.Json.GetProperty("savedNew").GetBoolean());
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.26" }, empty.Ips("devices"));

            // Two octets are refused with status 400 rather than being scanned.
            Reply malformed = app.Get("/api/scan?subnet=1.2");
            Assert.Equal(400, malformed.Status);
            Assert.StartsWith("Subnet must be the first three octets", malformed.Str("error"));
        }
    }

    [Fact]
    public void ProbeReadsTheDeviceOrSavesTheIpAsAManualTarget()
    {
        using (Installer app = Installer.Headless())
        using (Player player = new Player("127.0.0.5", "pw", "--name", "Den", "--model", "Roku Ultra", "--number", "4850X"))
        using (Player locked = new Player("127.0.0.6", "pw", "--developer", "false"))
        {
            Reply probe = app.Get("/api/probe?ip=%20127.0.0.5%20");
            Assert.Equal("Den", probe.Json.GetProperty("device").GetProperty("name").GetString());
            Assert.Equal("Roku Ultra (4850X)", probe.Json.GetProperty("device").GetProperty("model").GetString());

            // A player in developer mode is selected; one without it is saved but not selected.
            app.Get("/api/probe?ip=127.0.0.6");
            // No player listens on .9, so it is saved as a manual target and selected; .6 runs
            // without developer mode, so it is saved but left out of selectedIps.
            Reply manual = app.Get("/api/probe?ip=127.0.0.9");
            Assert.Equal("Manual Roku IP", manual.Json.GetProperty("device").GetProperty("model").GetString());
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.6", "127.0.0.9" }, manual.Ips("devices"));
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.9" }, manual.Ips("selectedIps"));
            Assert.Contains("Manual Roku IP", app.SavedJson);

            Reply empty = app.Get("/api/probe?ip=");
            Assert.Equal(400, empty.Status);
            Assert.Equal("Enter a Roku IP address.", empty.Str("error"));
        }
    }

    [Fact]
    public void SelectionDropsBlanksAndDuplicatesAndRemoveDropsThePlayerAndItsSelection()
    {
        using (Installer app = Installer.Headless())
        {
            // Neither address has a player, so both are saved as manual targets.
            app.Get("/api/probe?ip=127.0.0.8");
            app.Get("/api/probe?ip=127.0.0.9");
            Assert.True(app.Post("/api/rokus/select", new { selectedIps = new[] { "127.0.0.8", " ", "127.0.0.8 ", "" } }).Json.GetProperty("ok").GetBoolean());
            Assert.Equal(new[] { "127.0.0.8" }, app.Get("/api/init").Ips("selectedIps"));

            // Removing a player also removes it from the selection and from rokus.json.
            Reply removed = app.Post("/api/rokus/remove", new { ip = "127.0.0.8" });
            Assert.Equal(new[] { "127.0.0.9" }, removed.Ips("devices"));
            Assert.Empty(removed.Ips("selectedIps"));
            Assert.DoesNotContain("127.0.0.8", app.SavedJson);
        }
    }

    [Fact]
    public void InstallUploadsWithDigestAndReportsEachOutcome()
    {
        using (Installer app = Installer.Headless())
        using (Player player = new Player("127.0.0.5", "dev-pw"))
        {
            Reply installed = app.Post("/api/install", Install("127.0.0.5", HelloZip, "dev-pw"));
            Assert.True(installed.Json.GetProperty("ok").GetBoolean(), installed.Text);
            Assert.Equal("installed", installed.Str("status"));

            // The player compares each upload's SHA-256 with that of the last installed zip, so
            // sending the same zip again is reported as "identical".
            Reply identical = app.Post("/api/install", Install("127.0.0.5", HelloZip, "dev-pw"));
            Assert.Equal("identical", identical.Str("status"));
            // The player prints "launch dev" on POST /launch/dev; the test waits for that line
            // with a time limit instead of checking it once.
            Paths.WaitUntil(() => player.Saw("launch dev"), 5000, "the player to launch the dev channel");

            // With a wrong password the Digest answer fails, the player keeps sending 401
            // challenges, and the outcome comes back as ok false with a message.
            Reply wrong = app.Post("/api/install", Install("127.0.0.5", HelloZip, "nope"));
            Assert.False(wrong.Json.GetProperty("ok").GetBoolean());
            Assert.Contains("rejected the developer password", wrong.Str("message"));

            string noManifest = Path.Combine(app.TempDir, "no-manifest.zip");
            // The zip holds only source/main.brs and no manifest at its root, so the player
            // answers with "Install Failure: No manifest".
            using (ZipArchive zip = ZipFile.Open(noManifest, ZipArchiveMode.Create))
            {
                zip.CreateEntry("source/main.brs");
            }
            Reply failed = app.Post("/api/install", Install("127.0.0.5", noManifest, "dev-pw"));
            Assert.False(failed.Json.GetProperty("ok").GetBoolean());
            Assert.Contains("did not install the zip: Install Failure: No manifest", failed.Str("message"));

            Reply unreachable = app.Post("/api/install", Install("127.0.0.7", HelloZip, "dev-pw"));
            Assert.False(unreachable.Json.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Connection failed", unreachable.Str("message"));

            // Input errors come back under "error", while outcomes reported by the player come
            // under "message"; they cover an empty password, a missing package file and a blank
            // IP.
            Assert.Equal("Enter the Roku developer password (user rokudev).", app.Post("/api/install", Install("127.0.0.5", HelloZip, "")).Str("error"));
            Assert.StartsWith("Package file not found", app.Post("/api/install", Install("127.0.0.5", noManifest + ".gone", "dev-pw")).Str("error"));
            Assert.Equal("Missing Roku IP address.", app.Post("/api/install", Install(" ", HelloZip, "dev-pw")).Str("error"));
        }
    }

    [Fact]
    public void AnEmptyPasswordFallsBackToRokuDevPassword()
    {
        using (Installer app = Installer.HeadlessWithEnvPassword("dev-pw"))
        using (Player player = new Player("127.0.0.5", "dev-pw"))
        {
            // The request's password is empty and the player expects "dev-pw", so the install
            // succeeds only if the program uses ROKU_DEV_PASSWORD instead.
            Reply installed = app.Post("/api/install", Install("127.0.0.5", HelloZip, ""));
            Assert.Equal("installed", installed.Str("status"));
        }
    }
}

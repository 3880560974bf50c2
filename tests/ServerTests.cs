/*
 * Jobs 1 to 4 and 14: the launcher window, the headless start, the wizard page behind its token,
 * the start-up state, the heartbeat and Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

public class ServerTests
{
    [Fact]
    public void HeadlessRunServesUntilThePageClosesItThenCleansUp()
    {
        using (Installer app = Installer.Headless())
        {
            Assert.StartsWith("http://127.0.0.1:", app.Url);
            // The token is expected as 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", app.Token);
            // The safety cap is 30 minutes: half a minute in, the server still answers.
            Thread.Sleep(31000);
            Assert.True(app.Get("/api/heartbeat").Json.GetProperty("ok").GetBoolean());
            // Staging a zip creates the staging directory, so the check after Close that it is
            // gone proves something.
            Assert.Equal(200, app.PostBytes("/api/stage-zip?name=a.zip", File.ReadAllBytes(Path.Combine(Paths.SamplePackages, "hello-world.zip"))).Status);
            Assert.True(Directory.Exists(app.StagingDir));

            // The page's pagehide beacon is only acknowledged.
            Assert.True(app.Get("/api/close?beacon=1").Json.GetProperty("ok").GetBoolean());
            // The pause gives the process time to exit had the beacon closed it.
            Thread.Sleep(500);
            Assert.False(app.Process.HasExited);

            Assert.True(app.Get("/api/close").Json.GetProperty("ok").GetBoolean());
            // A plain close, unlike the beacon, must end the process with code 0 within 15 seconds
            // and delete the staging directory.
            Assert.Equal(0, app.WaitForExit(15000));
            Assert.False(Directory.Exists(app.StagingDir));
        }
    }

    [Fact]
    public void ThePageAndTheApiNeedTheTokenButTheFaviconDoesNot()
    {
        using (Installer app = Installer.Headless())
        {
            // The page takes the token in its query string; the API calls below reject a missing
            // or wrong token.
            HttpResponseMessage page = app.Send(HttpMethod.Get, "/?token=" + app.Token, null, null);
            Assert.Equal(200, (int)page.StatusCode);
            Assert.StartsWith("text/html", page.Content.Headers.ContentType.ToString());
            string html = new StreamReader(page.Content.ReadAsStream()).ReadToEnd();
            Assert.Contains("Roku App Installer", html);
            Assert.Contains("x-session-token", html);

            // A well-formed token that is not the session's still gets 403, while the favicon
            // needs no token and an unknown API path gives 404.
            Assert.Equal(403, new Reply(app.Send(HttpMethod.Get, "/", null, null)).Status);
            Reply wrong = new Reply(app.Send(HttpMethod.Get, "/api/init", null, "0123456789abcdef0123456789abcdef"));
            Assert.Equal(403, wrong.Status);
            Assert.Equal("Invalid session token.", wrong.Str("error"));
            Assert.Equal(204, (int)app.Send(HttpMethod.Get, "/favicon.ico", null, null).StatusCode);
            Assert.Equal(404, app.Get("/api/nothing").Status);
        }
    }

    [Fact]
    public void InitReportsTheRemoteUrlAndWhetherTheEnvironmentHoldsAPassword()
    {
        // The doubled trailing slash is expected trimmed, and the password set in the environment
        // must only be reported as present, never echoed.
        using (Installer app = Installer.HeadlessWithEnvPassword("s3cret-pw", "--remoteurl", "http://127.0.0.1:9/channels//"))
        {
            Reply init = app.Get("/api/init");
            Assert.Equal("http://127.0.0.1:9/channels", init.Str("remoteBaseUrl"));
            Assert.True(init.Json.GetProperty("hasEnvPassword").GetBoolean());
            Assert.DoesNotContain("s3cret-pw", init.Text);
            Assert.Equal(app.AppDir, init.Str("exeDir"));
            Assert.NotEqual(0, init.Json.GetProperty("detectedSubnets").GetArrayLength());
            Assert.Empty(init.Ips("devices"));
        }
        using (Installer app = Installer.Headless())
        {
            Reply init = app.Get("/api/init");
            // Without --remoteurl the built-in default base URL is reported.
            Assert.Equal("https://packages.example", init.Str("remoteBaseUrl"));
            Assert.False(init.Json.GetProperty("hasEnvPassword").GetBoolean());
        }
    }

    [Fact]
    public void LauncherWindowShowsAndItsExitButtonEndsTheProgram()
    {
        // Fails at once with a hint when no X display is available.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run the tests under xvfb-run");
        using (Installer app = Installer.Launcher())
        {
            string window = null;
            // Polls for up to 30 seconds until the search prints something. The first line is used
            // as the window id because the search can list several windows.
            Paths.WaitUntil(() => (window = Xdotool("search --name \"Roku App Installer\"")) != "", 30000, "the launcher window");
            // The window is found once it is mapped; click again until Exit is ready and the program ends.
            for (int i = 0; i < 15 && !app.Process.WaitForExit(1000); i++) Xdotool("mousemove --window " + window.Split('\n')[0] + " 350 133 click 1");
            Assert.Equal(0, app.WaitForExit(1000));
        }
    }

    private static string Xdotool(string arguments)
    {
        using (Process p = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits on it.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }
    }
}

/*
 * Jobs 9 and 10: listing a package site's packages and downloading one, against folders served on
 * loopback the way stubs/packages is.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class RemoteTests
{
    /// <summary>
    /// Arguments are read in pairs, a file name followed by that file's text, so Folder("a.json",
    /// "{}") writes one file into a fresh temporary directory; callers always pass an even count.
    /// </summary>
    private static string Folder(params string[] nameAndContent)
    {
        string dir = Paths.NewTempDir();
        for (int i = 0; i < nameAndContent.Length; i += 2)
        {
            File.WriteAllText(Path.Combine(dir, nameAndContent[i]), nameAndContent[i + 1]);
        }
        return dir;
    }

    private static JsonElement[] Packages(Reply reply)
    {
        // The reply text is the assertion message, so a listing that fails shows the server's own
        // body instead of a bare false.
        Assert.True(reply.Json.GetProperty("ok").GetBoolean(), reply.Text);
        return reply.Json.GetProperty("packages").EnumerateArray().ToArray();
    }

    [Fact]
    public void PackagesJsonIsReadFromTheRemoteUrl()
    {
        // The manifest mixes three entry shapes: a bare string, an object with url, title,
        // version, date and numeric size, and an object with file, name and a size given as text.
        // The test expects title or name to win over the file name, relative links to be joined to
        // the site, an absolute link to be kept, date to come back as updated, 2048 as sizeBytes
        // and "2 MB" as null.
        string manifest = "{\"packages\": [\"plain.zip\", " +
            "{\"url\": \"sub/one.zip\", \"title\": \"One\", \"version\": \"1.2\", \"date\": \"2026-01-02\", \"size\": 2048}, " +
            "{\"file\": \"http://127.0.0.1:9/two.zip\", \"name\": \"Two\", \"size\": \"2 MB\"}]}";
        using (Site site = new Site(Folder("packages.json", manifest)))
        using (Installer app = Installer.Headless("--remoteurl", site.Url + "/"))
        {
            JsonElement[] packages = Packages(app.Get("/api/remote-packages"));
            Assert.Equal(new[] { "plain.zip", "One", "Two" }, packages.Select(p => p.GetProperty("name").GetString()).ToArray());
            Assert.Equal(site.Url + "/plain.zip", packages[0].GetProperty("url").GetString());
            Assert.Equal(site.Url + "/sub/one.zip", packages[1].GetProperty("url").GetString());
            Assert.Equal("http://127.0.0.1:9/two.zip", packages[2].GetProperty("url").GetString());
            Assert.Equal("one.zip", packages[1].GetProperty("fileName").GetString());
            Assert.Equal("1.2", packages[1].GetProperty("version").GetString());
            Assert.Equal("2026-01-02", packages[1].GetProperty("updated").GetString());
            Assert.Equal(2048, packages[1].GetProperty("sizeBytes").GetInt64());
            Assert.Equal(JsonValueKind.Null, packages[2].GetProperty("sizeBytes").ValueKind);
        }
        // A manifest may also be a bare top-level array using a path key, and the baseUrl query
        // parameter stands in for --remoteurl.
        using (Site site = new Site(Folder("packages.json", "[{\"path\": \"a.zip\"}]")))
        using (Installer app = Installer.Headless())
        {
            Assert.Equal(site.Url + "/a.zip", Packages(app.Get("/api/remote-packages?baseUrl=" + site.Url)).Single().GetProperty("url").GetString());
        }
    }

    [Fact]
    public void WithoutPackagesJsonTheRootPageIsReadOrItsZipLinksScraped()
    {
        // Of these links only a.zip, counted once despite the second quoting style, and sub/d.zip
        // are expected back. The installer-tool archive, the root-absolute /dl/b.zip and c.zip
        // with its query string are all dropped.
        string index = "<a href=\"a.zip\">A</a> <a href='a.zip'>again</a> <a href=\"install-roku-tool.zip\">tool</a>" +
            "<a href=\"/dl/b.zip\">b</a> <a href=\"c.zip?v=2\">c</a> <a href=\"sub/d.zip\">d</a>";
        using (Site site = new Site(Folder("index.html", index)))
        using (Installer app = Installer.Headless())
        {
            JsonElement[] packages = Packages(app.Get("/api/remote-packages?baseUrl=" + site.Url));
            Assert.Equal(new[] { site.Url + "/a.zip", site.Url + "/sub/d.zip" }, packages.Select(p => p.GetProperty("url").GetString()).ToArray());
        }
        // A root that answers JSON is read as a manifest.
        using (Site site = new Site(Folder("index.html", "{\"files\": [\"r.zip\"]}")))
        using (Installer app = Installer.Headless())
        {
            Reply root = app.Get("/api/remote-packages?baseUrl=" + site.Url);
            // The source is the root URL with a slash appended, which shows the manifest came from
            // the root page and not from packages.json. The files key is accepted as a package
            // list.
            Assert.Equal(site.Url + "/", root.Str("source"));
            Assert.Equal(site.Url + "/r.zip", Packages(root).Single().GetProperty("url").GetString());
        }
    }

    [Fact]
    public void ABrokenEmptyOrUnreachableSiteGivesOkFalseWithAMessage()
    {
        // One site serves truncated JSON; the other has neither a manifest nor any zip links.
        using (Site broken = new Site(Folder("packages.json", "{\"packages\": [")))
        using (Site empty = new Site(Folder("readme.txt", "nothing here")))
        using (Installer app = Installer.Headless())
        {
            Reply invalid = app.Get("/api/remote-packages?baseUrl=" + broken.Url);
            Assert.False(invalid.Json.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Invalid JSON in " + broken.Url + "/packages.json", invalid.Str("message"));

            Reply nothing = app.Get("/api/remote-packages?baseUrl=" + empty.Url);
            Assert.False(nothing.Json.GetProperty("ok").GetBoolean());
            // needsManifest tells a site with nothing to list apart from a site that failed.
            Assert.True(nothing.Json.GetProperty("needsManifest").GetBoolean());

            // The test expects nothing to be listening on the port taken from Site.FreePort, so
            // the request cannot connect.
            string closed = "http://127.0.0.1:" + Site.FreePort();
            Reply unreachable = app.Get("/api/remote-packages?baseUrl=" + closed);
            Assert.False(unreachable.Json.GetProperty("ok").GetBoolean());
            Assert.StartsWith("Could not reach " + closed, unreachable.Str("message"));
        }
    }

    [Fact]
    public void DownloadRemoteStagesAZipAndRefusesEverythingElse()
    {
        using (Site site = new Site(Paths.SamplePackages))
        using (Installer app = Installer.Headless("--remoteurl", site.Url))
        {
            JsonElement hello = Packages(app.Get("/api/remote-packages")).First(p => p.GetProperty("name").GetString() == "Hello World");
            // The name carries a "../" prefix, yet the file is expected directly in the staging
            // directory under the name plus .zip, byte for byte equal to the served sample.
            Reply saved = app.Post("/api/download-remote", new { url = hello.GetProperty("url").GetString(), name = "../Hello World" });
            Assert.Equal(Path.Combine(app.StagingDir, "Hello World.zip"), saved.Str("path"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Paths.SamplePackages, "hello-world.zip")), File.ReadAllBytes(saved.Str("path")));

            // A JSON file is fetched successfully but refused with 400 because its bytes are not a
            // zip archive.
            Reply notZip = app.Post("/api/download-remote", new { url = site.Url + "/packages.json", name = "p" });
            Assert.Equal(400, notZip.Status);
            Assert.EndsWith("is not a valid .zip archive.", notZip.Str("error"));

            // A non-HTTP scheme is rejected as an invalid URL instead of being reported as a
            // download failure.
            Reply ftp = app.Post("/api/download-remote", new { url = "ftp://127.0.0.1/a.zip", name = "a" });
            Assert.Equal(400, ftp.Status);
            Assert.StartsWith("Invalid remote package URL", ftp.Str("error"));

            // A file the site does not serve yields a download failure, not a zip-format error.
            Reply missing = app.Post("/api/download-remote", new { url = site.Url + "/missing.zip", name = "m" });
            Assert.Equal(400, missing.Status);
            Assert.StartsWith("Failed to download", missing.Str("error"));
        }
    }
}

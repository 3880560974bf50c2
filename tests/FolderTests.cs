/*
 * Jobs 11 and 12: browsing local folders for zips and staging an uploaded zip.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

public class FolderTests
{
    /// <summary>
    /// Collects the "name" value of each element of the given JSON array in array order, so a test
    /// can check both membership and sorting in one comparison.
    /// </summary>
    private static string[] Names(Reply reply, string list)
    {
        return reply.Json.GetProperty(list).EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToArray();
    }

    /// <summary>
    /// The folder holds a hidden subfolder, a nested subfolder, a text file and a zip one level
    /// down, none of which may show up; only visible direct subfolders and zips directly in the
    /// folder are expected.
    /// </summary>
    [Fact]
    public void FilesListsVisibleSubfoldersAndTopLevelZipsSorted()
    {
        using (Installer app = Installer.Headless())
        {
            string dir = Path.Combine(app.TempDir, "zips");
            foreach (string sub in new[] { "beta", "Alpha", ".hidden", Path.Combine("beta", "inner") }) Directory.CreateDirectory(Path.Combine(dir, sub));
            // Each file holds the single character "x", which is why the first listed zip reports
            // a size of one byte.
            foreach (string file in new[] { "z.zip", "B.zip", "notes.txt", Path.Combine("beta", "deep.zip") }) File.WriteAllText(Path.Combine(dir, file), "x");

            Reply listing = app.Get("/api/files?dir=" + System.Uri.EscapeDataString(dir));
            Assert.Equal(dir, listing.Str("currentDir"));
            // The parent of the listed "zips" folder is the run's temp folder it was created in.
            Assert.Equal(app.TempDir, listing.Str("parentDir"));
            Assert.Equal(new[] { "Alpha", "beta" }, Names(listing, "directories"));
            Assert.Equal(new[] { "B.zip", "z.zip" }, Names(listing, "files"));
            JsonElement first = listing.Json.GetProperty("files")[0];
            Assert.Equal(Path.Combine(dir, "B.zip"), first.GetProperty("path").GetString());
            Assert.Equal(1, first.GetProperty("sizeBytes").GetInt64());

            // With no dir query at all, the listing starts in the folder the program runs from,
            // here the copied app folder.
            Assert.Equal(app.AppDir, app.Get("/api/files").Str("currentDir"));
        }
    }

    [Fact]
    public void FilesGivesTheDriveListForAnEmptyDirAndAnErrorForAMissingOne()
    {
        using (Installer app = Installer.Headless())
        {
            // An empty dir value is a separate case from no dir at all: it yields a root listing
            // with an empty current folder, a JSON null parent and "/" among the entries.
            Reply drives = app.Get("/api/files?dir=");
            Assert.Equal("", drives.Str("currentDir"));
            Assert.Equal(JsonValueKind.Null, drives.Json.GetProperty("parentDir").ValueKind);
            Assert.Contains("/", Names(drives, "directories"));

            // A path that does not exist is answered with status 400 and an error text instead of
            // an empty listing.
            Reply missing = app.Get("/api/files?dir=" + System.Uri.EscapeDataString(Path.Combine(app.TempDir, "gone")));
            Assert.Equal(400, missing.Status);
            Assert.StartsWith("Directory not found", missing.Str("error"));
        }
    }

    [Fact]
    public void StageZipSavesTheBodyUnderItsNameAndRefusesANonZip()
    {
        using (Installer app = Installer.Headless())
        {
            byte[] zip = File.ReadAllBytes(Path.Combine(Paths.SamplePackages, "color-bars.zip"));
            // The name "my channel" is sent without an extension, and the program adds ".zip" when
            // it stores the body in its staging folder.
            Reply staged = app.PostBytes("/api/stage-zip?name=" + System.Uri.EscapeDataString("my channel"), zip);
            Assert.Equal("my channel.zip", staged.Str("name"));
            Assert.Equal(Path.Combine(app.StagingDir, "my channel.zip"), staged.Str("path"));
            Assert.Equal(zip, File.ReadAllBytes(staged.Str("path")));

            // The name already ends in ".zip" but the body is plain text, so the refusal depends
            // on the bytes rather than on the name.
            Reply refused = app.PostBytes("/api/stage-zip?name=notes.zip", System.Text.Encoding.ASCII.GetBytes("not a zip"));
            Assert.Equal(400, refused.Status);
            Assert.Equal("The selected file is not a valid .zip package.", refused.Str("error"));
        }
    }
}

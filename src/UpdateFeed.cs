using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LunarLauncher;

public sealed class UpdateFeed
{
    /// <summary>
    /// One client is shared by all requests.
    /// </summary>
    private static readonly HttpClient client = new();

    public string Notes { get; private set; } = "";
    public Release Launcher { get; private set; } = new();
    public Release Game { get; private set; } = new();

    public static async Task<UpdateFeed> Fetch()
    {
        var address = new Uri(ConfigurationManager.AppSettings["ManifestUrl"]);
        var manifest = Json.Parse(await client.GetStringAsync(address));
        return new UpdateFeed
        {
            Notes = manifest["notes"] as string ?? "",
            Launcher = Release.Read((Dictionary<string, object>)manifest["launcher"], address),
            Game = Release.Read((Dictionary<string, object>)manifest["game"], address),
        };
    }

    public static async Task<string> Download(Release release, Action<int> progress)
    {
        // Naming the file by digest means a changed digest never reuses old bytes.
        var target = Path.Combine(Paths.Root, "downloads", release.Sha256 + ".download");
        // A complete verified download is reused with no request and no progress.
        if (File.Exists(target) && new FileInfo(target).Length == release.Size && Files.Hash(target) == release.Sha256) return target;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Data goes to the .part file and is moved only after size and hash match, so the target
        // only ever holds verified content.
        var partial = target + ".part";
        using (var response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = File.Create(partial);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            progress(0);
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // With Size 0, the first bytes read exceed it, so the division below never sees
                // zero.
                if (total > release.Size) throw new InvalidDataException("The download of " + release.Url + " is larger than expected.");
                await output.WriteAsync(buffer, 0, read);
                // For example, 40960 of 81920 bytes reports 50.
                progress((int)(total * 100 / release.Size));
            }
        }
        if (new FileInfo(partial).Length != release.Size || Files.Hash(partial) != release.Sha256) throw new InvalidDataException("The download of " + release.Url + " is incomplete or damaged.");
        // File.Move does not overwrite an existing file, so the stale target is deleted first.
        if (File.Exists(target)) File.Delete(target);
        File.Move(partial, target);
        return target;
    }

    public static async Task<string> InstallGame(Release release, Action<int> progress)
    {
        var folder = Folder(release.Version);
        // Any verification failure leads to a reinstall.
        try { LunarLauncher.Game.Verify(folder); }
        catch (Exception)
        {
            // A missing or damaged release is extracted again from the verified package.
            var package = await Download(release, progress);
            // Removing the old folder keeps files from an earlier extraction out of the new list.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Files.Extract(package, folder);
            // Keys are relative paths with forward slashes, such as version/client.jar.
            // bundle.json is written afterwards, so it is not in its own list.
            var downloaded = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(file => file.Substring(folder.Length + 1).Replace('\\', '/'), Files.Hash);
            Json.Save(Path.Combine(folder, "bundle.json"), new { version = release.Version, downloaded });
            LunarLauncher.Game.Verify(folder);
        }
        // current.json changes only once the release verifies.
        Json.Save(Path.Combine(Paths.Root, "current.json"), new { version = release.Version });
        return folder;
    }

    public static string CurrentGame() => Folder((string)Json.Read(Path.Combine(Paths.Root, "current.json"))["version"]);

    private static string Folder(string version) => Paths.Under(Path.Combine(Paths.Root, "releases"), Paths.BuildId(version));
}

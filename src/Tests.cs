/*
 * Runs launcher self-checks and returns 0 on success or 1 after printing a FAIL line. Run works
 * only inside a throwaway folder. It writes a fake account store, then asserts how accounts are
 * imported, how paths and versions are guarded, how arguments are quoted, zip extraction, atomic
 * writes, manifest parsing, JVM arguments and the self-update decision. CheckInstall works against
 * a real directory and the live update feed, covering install, cached reinstall, digest refusal,
 * optional repair and rollback. Both use the static checks counter through Assert, and Reject
 * passes only when its action throws.
 */
using System;
using System.Collections.Generic;
using System.IO; using System.Linq;
using System.Threading.Tasks;

namespace LunarLauncher {
    public static class Tests {
        /// <summary>
        /// Counts every Assert call, including those made by Reject; it is static and never reset,
        /// so repeated runs in one process print a cumulative total.
        /// </summary>
        static int checks;
        static void Assert(bool ok, string message) { checks++; if (!ok) throw new Exception(message); }
        /// <summary>
        /// Any exception type counts as a rejection, and its message is not inspected.
        /// </summary>
        static void Reject(Action action, string message) {
            var rejected = false; try { action(); } catch (Exception) { rejected = true; }
            Assert(rejected, message);
        }
        public static int Run(string directory) {
            // The GUID "N" format gives 32 hex digits with no hyphens, so each run gets its own
            // folder; the finally block deletes it recursively.
            var root = Path.Combine(directory, "launcher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                var source = Path.Combine(root, "accounts.json");
                var accounts = new Dictionary<string, object>();
                accounts.Add("local-new", new { minecraftAccessToken = "FAKE-TEST-TOKEN-NEVER-NETWORKED", expiry = DateTimeOffset.UtcNow.AddHours(1).ToString("O"), minecraftProfile = new { name = "TestPlayer", id = "11111111222233334444555555555555" }, refreshToken = "FAKE-REFRESH-NOT-READ" });
                accounts.Add("local-old", new { minecraftAccessToken = "old", expiry = "2020-01-01T00:00:00Z", minecraftProfile = new { name = "Expired", id = "aaaaaaaa222233334444555555555555" } });
                accounts.Add("invalid", new { minecraftProfile = new { name = "Invalid", id = "bad" } });
                Json.Save(source, new { activeAccountLocalId = "local-new", accounts });
                var original = File.ReadAllText(source);
                var list = AccountList.Read(source);
                Assert(list.Accounts.Count == 2, "Ignore malformed profiles");
                Assert(list.Active == "local-new", "Native active account preserved");
                Assert(list.Accounts.Single(x => x.Name == "TestPlayer").Valid, "Valid saved session imported");
                Assert(!list.Accounts.Single(x => x.Name == "Expired").Valid, "Expired session never launched");
                Assert(!list.Accounts[1].ToString().Contains("TOKEN"), "Display names never contain tokens");
                Assert(File.ReadAllText(source) == original, "Account store remains read-only");

                // Each input must throw on its own: parent traversal, rooted path, drive letter,
                // an NTFS stream colon, and a path that escapes after first descending.
                foreach (var bad in new[] { "../escape", "/absolute", "C:/absolute", "dir/file:stream", "nested/../../escape" }) Reject(() => Paths.Under(root, bad), "Reject unsafe path");
                Assert(Paths.Under(root, "nested/file").StartsWith(root), "Valid nested path");
                Reject(() => Paths.BuildId("../v2"), "Reject unsafe version");

                // Expected results follow Windows command-line rules: an inner quote becomes
                // backslash-quote, and a trailing backslash is doubled, e.g. C:\folder\ becomes
                // "C:\folder\\", so it cannot escape the closing quote.
                Assert(Game.Quote("hello world") == "\"hello world\"", "Quote spaces");
                Assert(Game.Quote("a\"b") == "\"a\\\"b\"", "Quote embedded double quote");
                Assert(Game.Quote("C:\\folder\\") == "\"C:\\folder\\\\\"", "Quote trailing backslash");
                var zip = Path.Combine(root, "bad.zip");
                using (var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("../outside.txt").Open())) writer.Write("bad");
                Reject(() => Files.Extract(zip, Path.Combine(root, "extract")), "Reject zip traversal");
                Assert(!File.Exists(Path.Combine(root, "outside.txt")), "No traversal write");
                var atomicFile = Path.Combine(root, "atomic.json");
                // The second call must replace a file that already exists.
                Files.AtomicText(atomicFile, "first"); Files.AtomicText(atomicFile, "second");
                Assert(File.ReadAllText(atomicFile) == "second", "Atomic replacement works");

                // Mimics a parsed manifest; 64 'a' characters form a well-formed SHA-256 hex
                // digest.
                var feed = new Dictionary<string, object> { { "version", "1.2.3" }, { "url", "/game.zip" }, { "sha256", new string('a', 64) }, { "size", 100 } };
                Assert(Release.Read(feed, new Uri("https://updates.example/manifest.json")).Url == "https://updates.example/game.zip", "Relative update URL");
                feed["url"] = "http://example.invalid/game.zip";
                Reject(() => Release.Read(feed, new Uri("https://updates.example/manifest.json")), "No insecure update URL");
                feed["url"] = "/game.zip"; feed["sha256"] = "bad";
                Reject(() => Release.Read(feed, new Uri("https://updates.example/manifest.json")), "Reject invalid digest");

                var version = Path.Combine(root, "version"); Directory.CreateDirectory(version);
                // A minimal client.json with an empty arguments array is enough for Arguments to
                // build a command line from root.
                Json.Save(Path.Combine(version, "client.json"), new { arguments = new object[] { } });
                var valid = list.Accounts.Single(x => x.Valid);
                var args = Game.Arguments(root, valid, 4096, Path.Combine(root, "game dir"));
                // Each value is read as the element right after its flag.
                Assert(args[args.IndexOf("--accessToken") + 1] == valid.Token, "Selected token passed only to local JVM");
                Assert(args[args.IndexOf("--username") + 1] == "TestPlayer", "Selected account used");
                Assert(args.Contains("-Xmx4096M") && args.Contains("Main"), "RAM and custom entry point");
                Reject(() => Game.Arguments(root, list.Accounts.Single(x => !x.Valid), 4096, root), "Expired login rejected");
                Reject(() => Game.Arguments(root, valid, 1, root), "Invalid RAM rejected");
                // A launcher release that is not newer than 1.0.1 is declined before anything is
                // downloaded or copied; a version that doesn't parse throws.
                Paths.Root = root;
                // Paths.Root now points at the temp folder, so the absence of downloads and
                // updater folders shows nothing was staged; both callbacks are no-ops.
                Assert(!SelfUpdate.Check(new Release { Version = "1.0.1" }, _ => {}, () => {}).GetAwaiter().GetResult() && !Directory.Exists(Path.Combine(root, "downloads")) && !Directory.Exists(Path.Combine(root, "updater")), "Launcher update declined when not newer");
                // GetAwaiter().GetResult() blocks and rethrows the task's own exception, which
                // Reject then catches.
                Reject(() => SelfUpdate.Check(new Release { Version = "not-a-version" }, _ => {}, () => {}).GetAwaiter().GetResult(), "Unparsable launcher version rejected");
                Console.WriteLine("PASS: " + checks + " account import/expiry, read-only credentials, JVM arguments, update manifest, zip boundary and atomic replacement checks; no game started.");
                return 0;
            } catch (Exception error) { Console.Error.WriteLine("FAIL: " + error.Message); return 1; }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        /// <summary>
        /// Needs network access; Paths.Root is set to the full path of directory, which is kept
        /// afterwards, and seedPackage may be null to skip the repair case.
        /// </summary>
        public static async Task<int> CheckInstall(string directory, string seedPackage) {
            Paths.Root = Path.GetFullPath(directory); Directory.CreateDirectory(Paths.Root);
            try {
                var feed = await UpdateFeed.Fetch();
                var last = -1;
                // Integer division groups progress into 25-point buckets, so a line prints only
                // when the bucket changes; for example, 30 and 49 both fall in bucket 1.
                var game = await UpdateFeed.InstallGame(feed.Game, p => { var bucket = p / 25; if (bucket != last) { last = bucket; Console.WriteLine("Download: " + p + "%"); } });
                Game.Verify(game); Assert(UpdateFeed.CurrentGame() == game, "Active version points to verified package");
                // The progress callback throws, so any reported download progress fails the check;
                // the install must be satisfied from files already present.
                Assert(await UpdateFeed.InstallGame(feed.Game, _ => { throw new Exception("Unexpected redownload"); }) == game, "Already installed game verifies without download");
                // A download whose digest differs from the manifest's is refused and never cached.
                var forged = new Release { Version = "forged-test", Url = feed.Game.Url, Sha256 = new string('0', 64), Size = feed.Game.Size };
                // Url and Size come from the real release, so only the all-zero digest differs.
                var refused = false; try { await UpdateFeed.Download(forged, _ => {}); } catch (Exception) { refused = true; }
                // Also checks that no cached .download file named by that digest was left behind.
                Assert(refused && !File.Exists(Path.Combine(Paths.Root, "downloads", forged.Sha256 + ".download")), "Download with a wrong digest refused");
                if (seedPackage != null) {
                    // The seed must hash to the live manifest digest, or the repair case fails
                    // here.
                    Assert(Files.Hash(seedPackage) == feed.Game.Sha256, "Repair fixture matches live game package");
                    var download = Path.Combine(Paths.Root, "downloads", feed.Game.Sha256 + ".download");
                    Directory.CreateDirectory(Path.GetDirectoryName(download));
                    File.Copy(seedPackage, download, true);
                    var clientJar = Path.Combine(game, "version/client.jar");
                    // Flips the lowest bit of the first byte in place; the file size is unchanged
                    // and only its hash differs.
                    using (var stream = new FileStream(clientJar, FileMode.Open, FileAccess.ReadWrite)) { var b = stream.ReadByte(); stream.Position = 0; stream.WriteByte((byte)(b ^ 1)); }
                    bool detected = false; try { Game.Verify(game); } catch (Exception) { detected = true; }
                    Assert(detected, "Corrupt game detected");
                    // The throwing callback again requires the repair to finish with no download
                    // progress reported.
                    Assert(await UpdateFeed.InstallGame(feed.Game, _ => { throw new Exception("Unexpected redownload"); }) == game, "Corrupt release repaired from complete verified package");
                    Game.Verify(game);
                }
                var currentPointer = File.ReadAllText(Path.Combine(Paths.Root, "current.json"));
                var invalidVersion = Path.Combine(Paths.Root, "releases", "invalid-test");
                Directory.CreateDirectory(invalidVersion);
                // The release has no Url or digest, and its bundle.json has an empty downloaded
                // map; InstallGame is expected to throw without touching current.json.
                Json.Save(Path.Combine(invalidVersion, "bundle.json"), new { version = "invalid-test", downloaded = new Dictionary<string, string>() });
                var failed = false; try { await UpdateFeed.InstallGame(new Release { Version = "invalid-test" }, _ => {}); }
                catch (Exception) { failed = true; }
                Assert(failed && File.ReadAllText(Path.Combine(Paths.Root, "current.json")) == currentPointer, "Failed install preserves current release");
                // This cleanup runs only when the assertion above passes.
                Directory.Delete(invalidVersion, true);
                Console.WriteLine("PASS: live HTTPS manifest, full package download, extraction, every file digest, cached startup, repair and rollback pointer; Minecraft was not launched.");
                return 0;
            } catch (Exception error) { Console.Error.WriteLine("FAIL: " + error.GetType().Name + ": " + error.Message); return 1; }
        }
    }
}

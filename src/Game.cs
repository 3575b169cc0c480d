using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LunarLauncher;

public static class Game
{
    // Quotes one argument for a Windows-style command line: backslashes before a quote or at the
    // end are doubled, and a quote is escaped.
    public static string Quote(string argument)
    {
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\') { backslashes++; continue; }
            // A quote takes twice the backslashes before it plus one, so a\"b becomes "a\\\"b".
            // Backslashes elsewhere are copied unchanged.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped, so dir\ becomes
        // "dir\\".
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    public static List<string> Arguments(string release, Account account, int ram, string gameDirectory)
    {
        if (!account.Valid) throw new InvalidOperationException("The session of " + account.Name + " has expired. Sign in again with the game's own launcher.");
        // These bounds match the RAM control on the main form.
        if (ram < 1024 || ram > 32768) throw new ArgumentException("RAM must be between 1024 and 32768 MB.");
        var client = Json.Read(Path.Combine(release, "version", "client.json"));
        // JVM options come before the main class. Everything after "Main" goes to the game, so the
        // release's arguments and the account options must follow it.
        List<string> arguments = ["-Xmx" + ram + "M", "-cp", Path.Combine(release, "version", "client.jar"), "Main"];
        // Only a JSON array under "arguments" is used. Items are converted with the invariant
        // culture so numbers never take a local decimal separator.
        if (client.TryGetValue("arguments", out var items) && items is object[] list) arguments.AddRange(list.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
        arguments.AddRange(["--username", account.Name, "--uuid", account.Uuid, "--accessToken", account.Token, "--gameDir", gameDirectory]);
        return arguments;
    }

    public static void Launch(string release, Account account, int ram, string gameDirectory)
    {
        var arguments = Arguments(release, account, ram, gameDirectory);
        Directory.CreateDirectory(gameDirectory);
        try { Process.Start(new ProcessStartInfo("java", string.Join(" ", arguments.Select(Quote))) { UseShellExecute = false, WorkingDirectory = gameDirectory }); }
        // The runtime's own message repeats the command line, token included, so it is not passed on.
        catch (Win32Exception) { throw new InvalidOperationException("Java could not be started. Install Java and make sure java is on the PATH."); }
    }

    public static void Verify(string release)
    {
        // "downloaded" maps each relative path to its SHA-256 hash. An empty map is rejected, so a
        // release listing nothing never verifies.
        var files = Json.Read(Path.Combine(release, "bundle.json"))["downloaded"] as Dictionary<string, object>;
        if (files == null || files.Count == 0) throw new InvalidDataException("The game release lists no files.");
        foreach (var file in files)
        {
            var path = Paths.Under(release, file.Key);
            // Only listed files are checked, and files not in the list are ignored.
            if (!File.Exists(path) || Files.Hash(path) != file.Value as string) throw new InvalidDataException("The game file " + file.Key + " is missing or damaged.");
        }
    }
}

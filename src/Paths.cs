using System;
using System.IO;

namespace LunarLauncher;

public static class Paths
{
    public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LunarLauncher");

    public static string Under(string root, string relative)
    {
        // A rooted path or any colon (a drive letter or an alternate data stream) is refused before
        // the path is resolved; what resolves outside root is refused after.
        if (Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("Unsafe path: " + relative);
        var folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(folder, relative));
        if (!path.StartsWith(folder, StringComparison.Ordinal)) throw new InvalidDataException("Unsafe path: " + relative);
        return path;
    }

    public static string BuildId(string version)
    {
        if (string.IsNullOrEmpty(version) || version.Contains("..") || version.IndexOfAny(['/', '\\', ':']) >= 0 || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Unsafe version: " + version);
        return version;
    }
}

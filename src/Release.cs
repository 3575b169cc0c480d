using System;
using System.Collections.Generic;
using System.IO;

namespace LunarLauncher;

public sealed class Release
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }

    public static Release Read(Dictionary<string, object> values, Uri manifest)
    {
        // A url relative to the manifest resolves against the manifest's own address.
        var url = new Uri(manifest, (string)values["url"]);
        // The scheme is checked after resolving, so a relative url under an http manifest is
        // rejected.
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Update URLs must use HTTPS: " + url);
        var sha256 = values["sha256"] as string;
        // The digest names the download file, so it is validated before any use.
        if (!Files.HashValid(sha256)) throw new InvalidDataException("Invalid SHA-256 digest for " + url);
        // Convert accepts whichever numeric type the serializer produced.
        return new Release { Version = (string)values["version"], Url = url.AbsoluteUri, Sha256 = sha256!, Size = Convert.ToInt64(values["size"]) };
    }
}

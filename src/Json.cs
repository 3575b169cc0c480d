using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace LunarLauncher;

public static class Json
{
    public static void Save(string path, object value) => Files.AtomicText(path, new JavaScriptSerializer().Serialize(value));

    public static Dictionary<string, object> Read(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// A top-level array or scalar is rejected, so callers can always index the result by key.
    /// </summary>
    public static Dictionary<string, object> Parse(string text) => new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object> ?? throw new InvalidDataException("Expected a JSON object.");
}

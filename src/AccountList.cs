using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LunarLauncher;

public sealed class AccountList
{
    public string? Active { get; private set; }
    public List<Account> Accounts { get; } = [];

    // The file belongs to the game's own launcher: it is read, never written.
    public static AccountList Read(string path)
    {
        var file = Json.Read(path);
        var list = new AccountList { Active = Text(file, "activeAccountLocalId") };
        if (file.TryGetValue("accounts", out var accounts) && accounts is Dictionary<string, object> entries)
            foreach (var entry in entries)
            {
                var values = entry.Value as Dictionary<string, object>;
                var profile = values != null && values.TryGetValue("minecraftProfile", out var value) ? value as Dictionary<string, object> : null;
                var name = Text(profile, "name");
                var id = Text(profile, "id");
                var token = Text(values, "minecraftAccessToken");
                // An entry without a name, a 32-hex-digit profile id, a token or a readable expiry is left out.
                if (string.IsNullOrEmpty(name) || id?.Length != 32 || !id.All(Uri.IsHexDigit) || string.IsNullOrEmpty(token)
                    || !DateTimeOffset.TryParse(Text(values, "expiry"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiry)) continue;
                list.Accounts.Add(new Account { LocalId = entry.Key, Name = name!, Uuid = id, Token = token!, Expiry = expiry });
            }
        return list;
    }

    private static string? Text(Dictionary<string, object>? values, string key) => values != null && values.TryGetValue(key, out var value) ? value as string : null;
}

public sealed class Account
{
    public string LocalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTimeOffset Expiry { get; set; }
    public bool Valid => Expiry > DateTimeOffset.UtcNow;

    // Lists show the name alone, never the token.
    public override string ToString() => Name;
}

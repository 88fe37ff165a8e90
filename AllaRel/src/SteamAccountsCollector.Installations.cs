/*
 * Reads Steam installation folders for SteamAccountsCollector: config/loginusers.vdf in Valve's
 * KeyValues text form and the numeric account folders under userdata, merged into one finding per
 * SteamID64. Only folders are read, and only local paths without links.
 */
using System.Globalization;
using System.Text;

namespace AllaRel;

/// <summary>
/// One account of loginusers.vdf: the persona name, the time of its last login and the file's
/// MostRecent flag, each null when the file doesn't say.
/// </summary>
public sealed record SteamLoginAccount(string? PersonaName, DateTimeOffset? LastSeen, bool? MostRecent);

public static partial class SteamAccountsCollector
{
    /// <summary>Reads the Steam installations that the drive scanner found.</summary>
    public static CollectionResult CollectFromInstallations(IEnumerable<SteamInstallation> installations, CancellationToken token, List<string>? warnings)
        => CollectFromInstallations(installations.Select(i => i.Path).ToList(), token, warnings);

    public static CollectionResult CollectFromInstallations(List<string> roots, CancellationToken token, List<string>? warnings)
    {
        warnings ??= [];
        var accounts = new Dictionary<ulong, AccountTrace>();
        foreach (string root in roots.Where(r => !string.IsNullOrWhiteSpace(r) && Path.IsPathFullyQualified(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (!IsLocalUnlinkedPath(root) || !Directory.Exists(root)) continue;
                string file = Path.Combine(root, "config", "loginusers.vdf");
                foreach (var (id, account) in ReadLoginUsers(file, warnings)) GetTrace(accounts, id).AddLogin(account, file);
                string userdata = Path.Combine(root, "userdata");
                if (!Directory.Exists(userdata)) continue;
                string[] folders = Directory.EnumerateDirectories(userdata).Take(MaxUserdataDirectories + 1).ToArray();
                if (folders.Length > MaxUserdataDirectories) CollectorSupport.Warn(warnings, $"Steam: просмотрены первые {MaxUserdataDirectories} папок userdata.");
                foreach (string folder in folders.Take(MaxUserdataDirectories))
                {
                    token.ThrowIfCancellationRequested();
                    string name = Path.GetFileName(folder);
                    if (SteamAccountId.TryFromAccountIdDirectory(name, out ulong id)) GetTrace(accounts, id).AddUserdata(folder, name);
                }
            }
            catch (Exception ex) when (IsFileAccessError(ex))
            {
                CollectorSupport.Warn(warnings, $"Steam ({CollectorSupport.Trim(root, 260)}): {CollectorSupport.Error(ex)}.");
            }
        }
        return new CollectionResult(Category, accounts.Values.OrderBy(a => a.SteamId64).Select(a => a.ToFinding()).ToList(), warnings);
    }

    /// <summary>
    /// The accounts of a loginusers.vdf file: "users", then one block per SteamID64 with
    /// PersonaName, MostRecent ("1"/"0") and Timestamp (Unix seconds). Keys that are not valid
    /// SteamID64 values are skipped; a missing file has no accounts, and a malformed one has none
    /// and a warning.
    /// </summary>
    internal static List<(ulong Id, SteamLoginAccount Account)> ReadLoginUsers(string file, List<string> warnings)
    {
        var accounts = new List<(ulong, SteamLoginAccount)>();
        if (!File.Exists(file)) return accounts;
        if (new FileInfo(file).Length > MaxLoginUsersBytes) { CollectorSupport.Warn(warnings, "Steam: loginusers.vdf больше 2 МиБ; пропущен."); return accounts; }
        Dictionary<string, object> root;
        try { root = ParseKeyValues(File.ReadAllText(file, Encoding.UTF8)); }
        catch (InvalidDataException) { CollectorSupport.Warn(warnings, "Steam: loginusers.vdf повреждён; пропущен."); return accounts; }
        if (root.TryGetValue("users", out object? users) && users is Dictionary<string, object> entries)
            foreach (var (key, value) in entries)
            {
                if (value is not Dictionary<string, object> user || !SteamAccountId.TryParseProfileId(key, out ulong id)) continue;
                string? Text(string name) => user.TryGetValue(name, out object? text) ? text as string : null;
                DateTimeOffset? seen = long.TryParse(Text("Timestamp"), NumberStyles.None, CultureInfo.InvariantCulture, out long seconds) && seconds is > 0 and < 253402300800 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
                string? persona = Text("PersonaName");
                accounts.Add((id, new SteamLoginAccount(string.IsNullOrWhiteSpace(persona) ? null : CollectorSupport.Trim(persona, 160), seen, Text("MostRecent") switch { "1" => true, "0" => false, _ => null })));
            }
        return accounts;
    }

    /// <summary>
    /// Valve's KeyValues text: quoted or bare tokens, a key followed by a value or by a block in
    /// braces, and // comments. Keys compare without case, as Steam reads them.
    /// </summary>
    private static Dictionary<string, object> ParseKeyValues(string text)
    {
        var root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var parents = new Stack<Dictionary<string, object>>();
        var current = root;
        string? key = null;
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == '\uFEFF') { i++; continue; }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/') { while (i < text.Length && text[i] != '\n') i++; continue; }
            if (c == '{')
            {
                if (key is null || parents.Count >= 32) throw new InvalidDataException("KeyValues block without key");
                var child = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                current[key] = child; parents.Push(current); current = child; key = null; i++;
                continue;
            }
            if (c == '}')
            {
                if (key is not null || parents.Count == 0) throw new InvalidDataException("KeyValues brace mismatch");
                current = parents.Pop(); i++;
                continue;
            }
            var token = new StringBuilder();
            if (c == '"')
            {
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new InvalidDataException("KeyValues string not closed");
                    if (text[i] == '"') { i++; break; }
                    if (text[i] == '\\' && i + 1 < text.Length) { i++; token.Append(text[i] switch { 'n' => '\n', 't' => '\t', _ => text[i] }); }
                    else token.Append(text[i]);
                }
            }
            else
                for (; i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('{' or '}' or '"'); i++) token.Append(text[i]);
            if (key is null) key = token.ToString();
            else { current[key] = token.ToString(); key = null; }
        }
        if (key is not null || parents.Count != 0) throw new InvalidDataException("KeyValues text ends inside a block");
        return root;
    }
}

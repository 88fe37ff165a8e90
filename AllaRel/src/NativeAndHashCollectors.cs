/*
 * Gathers evidence for a cheat check from three sources. ReadOnlySqlite opens a browser history
 * database read-only through winsqlite3 and returns bounded text rows. BrowserKeywordCatalog scans
 * URLs or text taken from those rows for cheat terms and returns the first hit. FileInspector
 * hashes one chosen EXE, DLL or SYS file with SHA-256 and asks WinVerifyTrust whether its
 * signature holds. RegistryCollector lists autorun values and installed analysis tools across both
 * hives and both registry views. The collectors return a CollectionResult of findings and warnings
 * and stop when the cancellation token is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AllaRel;
/// <summary>
/// Wraps one native connection. Query may be called repeatedly until Dispose, and a second Dispose
/// does nothing because handle is zeroed.
/// </summary>
internal sealed class ReadOnlySqlite : IDisposable
{
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out nint db, int flags, nint vfs);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close_v2(nint db);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int count, out nint statement, nint tail);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(nint statement);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_count(nint statement);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern nint sqlite3_column_text(nint statement, int index);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(nint statement, int index);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(nint statement);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_busy_timeout(nint db, int milliseconds);
    [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3_progress_handler(nint db, int instructions, Progress callback, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Progress();

    private nint handle;
    private readonly CancellationToken token;
    private readonly Stopwatch budget = Stopwatch.StartNew();
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the connection
    /// is open.
    /// </summary>
    private readonly Progress progress;

    public ReadOnlySqlite(string path, CancellationToken token)
    {
        this.token = token;
        // A nonzero return makes SQLite abort the running statement. That happens once
        // cancellation is requested or about six seconds have passed since construction, and the
        // budget covers the object's whole life, not each query.
        progress = () => token.IsCancellationRequested || budget.Elapsed.TotalSeconds > 6 ? 1 : 0;
        // The path becomes a file URI with read-only and immutable parameters, so SQLite neither
        // writes to nor locks the history file. On failure Dispose runs before the throw, closing
        // any handle that open_v2 returned.
        if (sqlite3_open_v2(new Uri(path).AbsoluteUri + "?mode=ro&immutable=1", out handle, 0x00000001 | 0x00000040 | 0x00008000 | 0x00040000, nint.Zero) != 0) { Dispose(); throw new InvalidOperationException("history-open-failed"); }
        sqlite3_busy_timeout(handle, 150);
        // The handler runs every 1000 virtual machine instructions, so long scans notice the
        // timeout or cancellation.
        sqlite3_progress_handler(handle, 1000, progress, nint.Zero);
    }

    /// <summary>
    /// Returns each row as an array of column text and stops at maximumRows, which must be 1 to
    /// 10000. NULL columns report zero bytes and so come back as empty strings.
    /// </summary>
    public List<string[]> Query(string sql, int maximumRows = 500)
    {
        token.ThrowIfCancellationRequested();
        if (maximumRows is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(maximumRows));
        // A prepare failure, for example a table or column the history file does not have, is
        // reported as an unsupported schema.
        if (sqlite3_prepare_v2(handle, sql, -1, out var statement, nint.Zero) != 0) throw new InvalidOperationException("history-schema-unsupported");
        try
        {
            var rows = new List<string[]>();
            int step;
            // Step result 100 means another row is ready, and any other code ends the loop.
            while ((step = sqlite3_step(statement)) == 100)
            {
                token.ThrowIfCancellationRequested();
                var row = new string[sqlite3_column_count(statement)];
                for (var index = 0; index < row.Length; index++)
                {
                    // Clamping bounds the buffer before copying. For example, a 20000-byte URL is
                    // copied as 16384 bytes, decoded, then cut to 4096 characters.
                    var bytes = Math.Clamp(sqlite3_column_bytes(statement, index), 0, 16 * 1024);
                    var buffer = new byte[bytes];
                    if (bytes > 0) Marshal.Copy(sqlite3_column_text(statement, index), buffer, 0, bytes);
                    var value = System.Text.Encoding.UTF8.GetString(buffer);
                    row[index] = value[..Math.Min(4096, value.Length)];
                }
                rows.Add(row);
                // Breaking here leaves step at 100, and the check below accepts that because the
                // row cap was reached.
                if (rows.Count >= maximumRows) break;
            }
            // 101 is normal completion. Any other code with fewer rows than the cap means SQLite
            // stopped early, for example because the progress handler aborted. Cancellation then
            // surfaces as OperationCanceledException, and other cases as
            // history-query-interrupted.
            if (step != 101 && rows.Count < maximumRows)
            {
                token.ThrowIfCancellationRequested();
                throw new InvalidOperationException("history-query-interrupted");
            }
            return rows;
        }
        finally { sqlite3_finalize(statement); }
    }

    public void Dispose()
    {
        if (handle != 0)
        {
            // The handler is removed before closing, so native code holds no reference to the
            // delegate afterwards.
            sqlite3_progress_handler(handle, 0, null!, 0);
            sqlite3_close_v2(handle);
            handle = 0;
        }
        // Keeps progress reachable until Dispose ends, covering the native calls above.
        GC.KeepAlive(progress);
    }
}

/// <summary>
/// Term is the matched word or family name. Field says where the text came from. NamedFamily marks
/// a hit from the named catalog rather than the generic term lists.
/// </summary>
public sealed record BrowserKeywordMatch(string Term, string Field, bool NamedFamily);

public static class BrowserKeywordCatalog
{
    /// <summary>
    /// Each term matches only as a whole word, and spaces inside a term also accept dots,
    /// underscores or hyphens.
    /// </summary>
    public static readonly string[] GenericTerms =
    [
        "cheat","cheats","cheating","чит","читы","чита","читов","читами","читер","читерский",
        "aimbot","aim bot","аимбот","аим бот","wallhack","wall hack","валхак",
        "triggerbot","trigger bot","триггербот","ragebot","rage bot","legitbot","legit bot",
        "spinbot","спинбот","silent aim","skin changer"
    ];
    /// <summary>
    /// Phrases such as anti-cheat or cheat sheet are blanked before matching so they do not set off
    /// the generic cheat term.
    /// </summary>
    private static readonly Regex BenignPhrase = new(@"(?:anti[\s_-]*cheat|античит|cheat[\s_-]*sheet|cheat[\s_-]*day)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Requires cs2, csgo, counter strike or their Cyrillic forms as separate words. Only then are
    /// the short, ambiguous terms checked.
    /// </summary>
    private static readonly Regex GameContext = new(@"(?:^|[^\p{L}\p{N}])(?:cs[\s._-]*2|cs[\s._-]*go|counter[\s._-]*strike|кс[\s._-]*(?:2|го)?)(?:$|[^\p{L}\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking);
    /// <summary>
    /// Terms like esp or wh are too common to count alone, so MatchText tries them only after
    /// GameContext matches. They are inserted unescaped, which works because none contains a regex
    /// metacharacter.
    /// </summary>
    private static readonly (string Term, Regex Pattern)[] ContextualPatterns = new[] { "esp", "wh", "вх", "аим", "hack", "hacks", "хак" }.Select(term => (term, new Regex($@"(?:^|[^\p{{L}}\p{{N}}])" + term + @"(?:$|[^\p{L}\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking))).ToArray();
    /// <summary>
    /// Example: aim bot is escaped to aim\ bot, and the escaped space becomes [\s._-]+. So aim_bot
    /// and aim..bot match, but aimbots does not match aimbot because a letter follows.
    /// </summary>
    private static readonly (string Term, Regex Pattern)[] Patterns = GenericTerms.Select(t => (t, new Regex($@"(?:^|[^\p{{L}}\p{{N}}])" + Regex.Escape(t).Replace(@"\ ", @"[\s._-]+") + @"(?:$|[^\p{L}\p{N}])", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking))).ToArray();
    /// <summary>
    /// Query parameter names treated as search input, compared without case.
    /// </summary>
    private static readonly HashSet<string> SearchKeys = new(StringComparer.OrdinalIgnoreCase)
        { "q","query","text","search","search_query","p","wd","keyword","keywords" };

    /// <summary>
    /// Returns the first hit in priority order: named catalog, then generic terms in list order,
    /// then contextual terms when game context is present. Null, empty or whitespace text gives
    /// null, and only the first 4096 characters are examined.
    /// </summary>
    public static BrowserKeywordMatch? MatchText(string? text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var bounded = text.Length > 4096 ? text[..4096] : text;
        var named = AllaRel.Reports.CheatNameCatalog.Current.Match(bounded, field);
        if (named is not null) return new BrowserKeywordMatch(named.Family, field, true);
        // The named catalog sees the raw text. The generic checks see it after NFKC folding of
        // compatibility letters such as full-width forms, with benign phrases replaced by a space
        // so word boundaries remain.
        bounded = BenignPhrase.Replace(bounded.Normalize(NormalizationForm.FormKC), " ");
        foreach (var (term, regex) in Patterns)
            if (regex.IsMatch(bounded)) return new BrowserKeywordMatch(term, field, false);
        if (GameContext.IsMatch(bounded))
            foreach (var (term, regex) in ContextualPatterns)
                if (regex.IsMatch(bounded)) return new BrowserKeywordMatch(term, field, false);
        return null;
    }

    /// <summary>
    /// Accepts only absolute http or https addresses up to 16 KiB, with no user info and a
    /// non-empty host. uri may already be set when false is returned.
    /// </summary>
    public static bool TryWebUri(string value, out Uri? uri)
    {
        uri = null;
        return value.Length <= 16 * 1024 && Uri.TryCreate(value, UriKind.Absolute, out uri) &&
               uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0 && !string.IsNullOrEmpty(uri.IdnHost);
    }

    /// <summary>
    /// Search parameters are checked first, then the host plus the decoded path. domain keeps its
    /// placeholder text when the value is not an accepted web address. Example: q=aim+bot decodes
    /// to aim bot and matches in the search-query field.
    /// </summary>
    public static BrowserKeywordMatch? MatchUrl(string value, out string domain)
    {
        domain = "домен недоступен";
        if (!TryWebUri(value, out var uri)) return null;
        domain = uri!.IdnHost;
        // At most 64 parameters are read, and pairs without an equals sign are skipped.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Take(64))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && SearchKeys.Contains(Decode(parts[0])))
            {
                var result = MatchText(Decode(parts[1]), "слово в поисковом запросе");
                if (result is not null) return result;
            }
        }
        // Host and path are joined with a space so a term ending the host and one starting the
        // path stay separate words.
        return MatchText(uri.IdnHost + " " + Decode(uri.AbsolutePath), "название в адресе страницы");
    }

    private static string Decode(string text)
    {
        // Plus signs become spaces first because form-encoded queries use them for spaces. If
        // unescaping throws, the empty result makes MatchText return null.
        try { return Uri.UnescapeDataString(text.Replace('+', ' ')); }
        catch (UriFormatException) { return ""; }
    }
}
public static class FileInspector
{
    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref TrustData data);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct FileInfoNative { public uint Size; public nint Path, Handle, Subject; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TrustData
    {
        public uint Size; public nint Policy, Sip; public uint Ui, Revocation, Choice; public nint File; public uint Action; public nint State, Url; public uint Flags, Context;
    }

    /// <summary>
    /// Rejects other extensions and files over 512 MiB, then hashes the file while other readers
    /// may still open it. WinVerifyTrust then checks the signature, and the single info finding is
    /// marked verified only when that call returns 0.
    /// </summary>
    public static async Task<CollectionResult> InspectAsync(string path, CancellationToken token)
    {
        if (!new[] { ".exe", ".dll", ".sys" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Выберите EXE, DLL или SYS.");
        // FileInfo.Length throws for a missing file, so a bad path fails here before any hashing.
        var info = new FileInfo(path);
        if (info.Length > 512L * 1024 * 1024) throw new InvalidOperationException("Ограничение размера файла: 512 МиБ.");
        byte[] digest;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            digest = await SHA256.HashDataAsync(stream, token);
        token.ThrowIfCancellationRequested();
        var hash = Convert.ToHexString(digest).ToLowerInvariant();
        // The path string and the structure are copied to unmanaged memory because TrustData
        // refers to the file info by pointer. Both blocks are freed in finally, even if the trust
        // call throws.
        var file = new FileInfoNative { Size = (uint)Marshal.SizeOf<FileInfoNative>(), Path = Marshal.StringToCoTaskMemUni(path) };
        var unmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf<FileInfoNative>());
        Marshal.StructureToPtr(file, unmanaged, false);
        try
        {
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = unmanaged, Flags = 0x00001000 };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var trust = WinVerifyTrust(nint.Zero, ref action, ref data);
            // A nonzero result is shown in hex and explicitly not treated as proof of cheating.
            var text = trust == 0 ? "Подпись проверена средствами Windows; сеть для проверки отзыва не использовалась." : $"Доверенная подпись не подтверждена (0x{trust:X8}). Это само по себе не признак чита.";
            return new CollectionResult("Файл", [new("Файл", "sha256", info.Name, $"SHA-256: {hash}. {text}", path, "https://www.virustotal.com/gui/file/" + hash, DateTimeOffset.UtcNow, "info", hash, trust == 0 ? "verified" : "unverified")], new List<string>());
        }
        finally { Marshal.FreeCoTaskMem(file.Path); Marshal.FreeCoTaskMem(unmanaged); }
    }
}
public static class RegistryCollector
{
    /// <summary>
    /// Runs on a worker thread over current user and local machine, each in the 64-bit and 32-bit
    /// views, so entries seen in only one view are also found. An access error in one hive and view
    /// pair adds a warning, and the remaining pairs are still read.
    /// </summary>
    public static Task<CollectionResult> CollectAsync(CancellationToken token) => Task.Run(() =>
    {
        var findings = new List<Finding>(); var warnings = new List<string>();
        foreach (var root in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
        // The current user's SOFTWARE key is shared by both views, so it is read through one.
        foreach (var view in root == Microsoft.Win32.RegistryHive.CurrentUser ? new[] { Microsoft.Win32.RegistryView.Registry64 } : new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(root, view);
                using var run = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
                // At most 100 values are read per Run key.
                if (run is not null) foreach (var name in run.GetValueNames().Take(100))
                {
                    token.ThrowIfCancellationRequested();
                    // Environment variables are left unexpanded, and non-string values become
                    // null.
                    var raw = run.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    // Takes the text inside the first pair of quotes, or up to the first space
                    // when unquoted. Example: "C:\Tool\a.exe" -x gives C:\Tool\a.exe, while an
                    // unquoted path containing spaces is cut at the first space.
                    var executable = raw?.StartsWith('"') == true ? raw.Split('"')[1] : raw?.Split(' ')[0];
                    findings.Add(new("Реестр", "autorun-metadata", name, $"{root}/{view}: запись автозапуска; аргументы не собирались", executable));
                }
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", false);
                // At most 1200 uninstall entries are read per key.
                if (uninstall is not null) foreach (var id in uninstall.GetSubKeyNames().Take(1200))
                {
                    token.ThrowIfCancellationRequested();
                    using var app = uninstall.OpenSubKey(id, false);
                    // Skips entries whose DisplayName is missing, is not a string, or contains
                    // none of the listed tool names, using a case-insensitive substring test.
                    if (app?.GetValue("DisplayName") is not string name || !new[] { "process hacker", "system informer", "cheat engine", "x64dbg", "wireshark" }.Any(x => name.Contains(x, StringComparison.OrdinalIgnoreCase))) continue;
                    findings.Add(new("Реестр", "analysis-tool", name, "Установленная утилита анализа. Наличие программы не доказывает использование читов."));
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            { warnings.Add($"Реестр {root}/{view}: доступ к части данных ограничен."); }
        }
        // Distinct drops repeats, such as an uninstall entry reached through both machine views,
        // relying on Finding's equality.
        return new CollectionResult("Реестр", findings.Distinct().ToList(), warnings);
    }, token);
}

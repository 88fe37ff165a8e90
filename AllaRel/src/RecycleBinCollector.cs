/*
 * Reads the current user's recycle bin on the chosen drives. Each $I index file in
 * <drive>$Recycle.Bin\<SID> names a deleted item: its original path, size and deletion time; the
 * matching $R entry holds the item itself while it is still in the bin. Enumerate describes what
 * the bin holds and how much of it was read; CollectAsync keeps the items whose original path the
 * cheat-name catalog matches. Without a Windows user SID there is no bin to read.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace AllaRel;

public enum RecycleBinQueryMode { CurrentUserSids, Unsupported }

public enum RecycleBinCoverageStatus { Complete, Partial, Unavailable }

public enum RecycleBinQuarantineState { Present, Absent, Uncertain }

public sealed record RecycleBinQuery(RecycleBinQueryMode Mode, string? Sid);

public sealed record RecycleBinForensics(RecycleBinQuarantineState State, int Version, long OriginalSize, string IndexFile);

public sealed record RecycleBinObservation(string Title, string Detail, string Path, DateTimeOffset? Timestamp, RecycleBinForensics Forensics);

public sealed record RecycleBinScan(RecycleBinQuery Query, RecycleBinCoverageStatus Status, string Summary,
    IReadOnlyList<RecycleBinObservation> Observations, IReadOnlyList<string> Failures);

/// <summary>The contents of one $I file.</summary>
public sealed record RecycleBinIndex(int Version, long OriginalSize, DateTimeOffset? Deleted, string OriginalPath);

public static class RecycleBinCollector
{
    public const int MaxItems = 4096;
    public const int MaxIndexBytes = 64 * 1024;

    /// <summary>
    /// Parses a $I file: an 8-byte version, the 8-byte original size and the 8-byte FILETIME of
    /// deletion, then the original path, in version 1 as 520 bytes of UTF-16 and in version 2 as a
    /// 4-byte character count and that many UTF-16 characters. A short or malformed file gives null.
    /// </summary>
    public static RecycleBinIndex? ParseIndex(ReadOnlySpan<byte> data)
    {
        if (data.Length < 24) return null;
        long version = BinaryPrimitives.ReadInt64LittleEndian(data);
        long size = BinaryPrimitives.ReadInt64LittleEndian(data[8..]);
        ReadOnlySpan<byte> name;
        if (version == 1 && data.Length >= 24 + 520) name = data.Slice(24, 520);
        else if (version == 2 && data.Length >= 28 && BinaryPrimitives.ReadUInt32LittleEndian(data[24..]) is uint count and > 0 and <= 32_768 && data.Length >= 28 + count * 2) name = data.Slice(28, (int)count * 2);
        else return null;
        string path;
        try { path = new UnicodeEncoding(false, false, true).GetString(name.ToArray()).Split('\0')[0]; }
        catch (DecoderFallbackException) { return null; }
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || size < 0) return null;
        return new((int)version, size, CollectorSupport.FileTime(BinaryPrimitives.ReadInt64LittleEndian(data[16..])), path);
    }

    public static RecycleBinScan Enumerate(IReadOnlyList<DriveDevice> roots, CancellationToken token)
    {
        var observations = new List<RecycleBinObservation>();
        var failures = new List<string>();
        string? sid = OperatingSystem.IsWindows() ? CurrentUserSid() : null;
        if (sid is null)
            return new(new(RecycleBinQueryMode.Unsupported, null), RecycleBinCoverageStatus.Unavailable,
                "Корзина не проверялась: SID текущего пользователя Windows недоступен.", observations, failures);
        var timer = Stopwatch.StartNew();
        int invalid = 0;
        bool limited = false;
        foreach (var root in roots)
        {
            token.ThrowIfCancellationRequested();
            string bin = Path.Combine(root.Root, "$Recycle.Bin", sid);
            try
            {
                if (!Directory.Exists(bin)) continue;
                foreach (string index in Directory.EnumerateFiles(bin, "$I*"))
                {
                    token.ThrowIfCancellationRequested();
                    if (observations.Count + invalid >= MaxItems || timer.Elapsed.TotalSeconds > 10) { limited = true; break; }
                    try
                    {
                        var info = new FileInfo(index);
                        RecycleBinIndex? item = info.Length <= MaxIndexBytes ? ParseIndex(File.ReadAllBytes(index)) : null;
                        if (item is null) { invalid++; continue; }
                        var state = Quarantine(Path.Combine(bin, "$R" + info.Name[2..]));
                        string content = state switch { RecycleBinQuarantineState.Present => "содержимое ($R) ещё в корзине", RecycleBinQuarantineState.Absent => "содержимого ($R) нет: корзина очищена или файл восстановлен", _ => "наличие содержимого ($R) не определено" };
                        observations.Add(new(Path.GetFileName(item.OriginalPath.TrimEnd('\\')), $"Удалено в корзину: {item.Deleted:O} (UTC). Исходный путь: {item.OriginalPath}. Размер: {item.OriginalSize} байт; {content}. Запись корзины не доказывает запуск.", item.OriginalPath, item.Deleted, new(state, item.Version, item.OriginalSize, index)));
                    }
                    catch (Exception error) when (CollectorSupport.IsReadError(error)) { invalid++; }
                }
            }
            catch (Exception error) when (CollectorSupport.IsReadError(error)) { failures.Add(root.Root + ": " + CollectorSupport.Error(error)); }
        }
        var status = failures.Count > 0 || invalid > 0 || limited ? RecycleBinCoverageStatus.Partial : RecycleBinCoverageStatus.Complete;
        string summary = $"Проверено дисков: {roots.Count}; записей корзины: {observations.Count}, из них с содержимым: {observations.Count(o => o.Forensics.State == RecycleBinQuarantineState.Present)}; нечитаемых: {invalid}."
            + (limited ? $" Достигнут предел {MaxItems} записей или 10 секунд." : "") + " Очищенная корзина не восстанавливается.";
        return new(new(RecycleBinQueryMode.CurrentUserSids, sid), status, summary, observations, failures);
    }

    /// <summary>The recycled items whose original path the cheat-name catalog matches.</summary>
    public static Task<CollectionResult> CollectAsync(IReadOnlyList<DriveDevice> roots, CancellationToken token) => Task.Run(() =>
    {
        var scan = Enumerate(roots, token);
        var catalog = Reports.CheatNameCatalog.Current;
        var rows = new List<Finding>();
        foreach (var item in scan.Observations)
            if (catalog.MatchPath(item.Path) is { } match)
                rows.Add(new("Корзина", "dictionary-file", item.Title, $"Семейство: {match.Family}; совпало «{match.Alias}», поле: {match.Field}. {item.Detail}", item.Path, null, item.Timestamp, "info"));
        var warnings = scan.Failures.Select(failure => "Корзина: " + failure).ToList();
        if (scan.Status != RecycleBinCoverageStatus.Complete) warnings.Add("Корзина: " + scan.Summary);
        return new CollectionResult("Корзина", rows, warnings);
    }, token);

    private static RecycleBinQuarantineState Quarantine(string path)
    {
        try { File.GetAttributes(path); return RecycleBinQuarantineState.Present; }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return RecycleBinQuarantineState.Absent; }
        catch (Exception error) when (CollectorSupport.IsReadError(error)) { return RecycleBinQuarantineState.Uncertain; }
    }

    private static string? CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value;
    }
}

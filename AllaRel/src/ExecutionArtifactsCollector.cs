/*
 * Gathers recent-execution traces for the current Windows user from two sources: prefetch file
 * bytes and the per-user BAM registry values. CollectAsync runs Collect on a worker thread, which
 * reads prefetch first and BAM second into shared row and warning lists. Prefetch bytes go through
 * DecodePrefetchBytes, which unpacks MAM-compressed data through ntdll, before TryParsePrefetch
 * validates the header and keeps recent run times. BAM values are filtered by name and decoded by
 * TryDecodeBam. Both sources keep only times within the last 30 days.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace AllaRel;

public static partial class ExecutionArtifactsCollector
{
    /// <summary>
    /// MaxPrefetchBytes caps the raw input, the declared decompressed size and the decompressor
    /// workspace. MaxBamValues caps the value names counted across both BAM roots together.
    /// </summary>
    public const int MaxPrefetchBytes = 8 * 1024 * 1024; public const int MaxPrefetchFiles = 1024; public const int MaxBamValues = 4000; public static readonly string[] Documentation = ["https://raw.githubusercontent.com/EricZimmerman/Prefetch/master/Prefetch/PrefetchFile.cs", "https://raw.githubusercontent.com/EricZimmerman/Prefetch/master/Prefetch/Versions/Version30or31.cs", "https://raw.githubusercontent.com/EricZimmerman/Prefetch/master/Prefetch/Versions/Version26.cs", "https://docs.velociraptor.app/artifact_references/pages/windows.forensics.bam/", "https://learn.microsoft.com/en-us/windows-hardware/drivers/ddi/ntifs/nf-ntifs-rtldecompressbufferex"];
    /// <summary>
    /// Both ntdll imports return an NTSTATUS, and the callers treat any non-zero result as failure.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int RtlGetCompressionWorkSpaceSize(ushort format, out uint bufferSize, out uint fragmentSize);
    [DllImport("ntdll.dll")] private static extern int RtlDecompressBufferEx(ushort format, [Out] byte[] output, uint outputSize, byte[] input, uint inputSize, out uint written, byte[] workspace);
    public static bool TryParsePrefetch(ReadOnlySpan<byte> data, DateTimeOffset now, out PrefetchEvidence? result)
    {
        // Поля и смещения соответствуют Prefetch/Version26.cs, PrefetchFile.cs и Version30or31.cs; Windows Prefetch здесь не декомпрессируется.
        result = null; if (data.Length < 308 || data.Length > MaxPrefetchBytes || !data[4..8].SequenceEqual("SCCA"u8)) return false;
        // Only versions 26, 30 and 31 are accepted. The size stored at offset 12 must equal the
        // span length exactly, so truncated or padded buffers are rejected.
        uint v=BinaryPrimitives.ReadUInt32LittleEndian(data); if(v is not(26 or 30 or 31)||BinaryPrimitives.ReadUInt32LittleEndian(data[12..])!=data.Length) return false; string name;
        // The decoder is little-endian and throws on invalid UTF-16. The 60 bytes hold at most 30
        // characters, and the text is cut at the first NUL.
        try { name=new UnicodeEncoding(false,false,true).GetString(data.Slice(16,60)).Split('\0')[0]; } catch(DecoderFallbackException){ return false; }
        // The name must be a bare file name ending in .exe, with no path separators or drive
        // colon.
        if(string.IsNullOrWhiteSpace(name)||name.Any(char.IsControl)||name.IndexOfAny(['\\','/',':'])>=0||!name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) return false;
        var times=new List<DateTimeOffset>();
        for(int i=0;i<8;i++){
            // The eight 64-bit values start at byte 128. A null from FileTime fails both lifted
            // comparisons below, so it is skipped.
            var t = CollectorSupport.FileTime(BinaryPrimitives.ReadInt64LittleEndian(data.Slice(128+i*8,8)));
            // With now at 12:00 on the 31st, a time between 12:00 on the 1st and 12:01 on the 31st
            // is kept.
            if (t >= now.AddDays(-30) && t <= now.AddMinutes(1))
                times.Add(t.Value);
        }
        // Duplicates are removed and the newest time comes first. An empty list still returns
        // true, as long as the header is valid.
        result=new(name,v,times.Distinct().OrderByDescending(t=>t).ToArray()); return true;
    }

    /// <summary>Проверяет фиксированный 24-байтный BAM-блок Win10/BAM64, аналогично Velociraptor parse_bam_entry.</summary>
    public static bool TryDecodeBam(ReadOnlySpan<byte> data, DateTimeOffset now, out DateTimeOffset? time)
    {
        // Only the first 8 bytes of the 24 are read. The remaining 16 bytes are not checked.
        time=null; if(data.Length!=24) return false;
        var t=CollectorSupport.FileTime(BinaryPrimitives.ReadInt64LittleEndian(data));
        // Times before 2000-01-01 UTC, or more than one minute ahead of now, are rejected.
        if(t is null||t.Value<new DateTimeOffset(2000,1,1,0,0,0,TimeSpan.Zero)||t.Value>now.AddMinutes(1)) return false;
        time=t; return true;
    }

    public sealed record PrefetchEvidence(string Executable, uint Version, IReadOnlyList<DateTimeOffset> RunTimes);

    /// <summary>Распаковывает сжатый (MAM) Prefetch через RtlDecompressBufferEx; при флаге 0x84 данные начинаются со смещения 12, иначе 8. Несжатые данные возвращаются как есть.</summary>
    public static byte[] DecodePrefetchBytes(byte[] raw)
    {
        if(raw.Length<8||raw.Length>MaxPrefetchBytes) throw new InvalidDataException("Prefetch size unsupported");
        // Data without the MAM signature is returned as the same array, unchanged.
        if(raw.AsSpan(0,3).SequenceEqual("MAM"u8)==false) return raw;
        if(raw[3] is not(4 or 0x84)) throw new InvalidDataException("Prefetch compression unsupported");
        // The four bytes after the flag byte hold the declared decompressed size.
        int offset=raw[3]==0x84?12:8; uint expected=BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4,4));
        // The input must contain at least one byte past the header.
        if(expected<308||expected>MaxPrefetchBytes||raw.Length<=offset) throw new InvalidDataException("Prefetch compressed size unsupported");
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // https://learn.microsoft.com/en-us/windows-hardware/drivers/ddi/ntifs/nf-ntifs-rtldecompressbufferex: enum 4 = Huffman.
        if(RtlGetCompressionWorkSpaceSize(4,out _,out uint workspaceSize)!=0||workspaceSize==0||workspaceSize>MaxPrefetchBytes) throw new InvalidDataException("Prefetch decompressor unavailable");
        // The range expression copies the compressed tail into a new array for the native call.
        byte[] output=new byte[(int)expected], input=raw[offset..], workspace=new byte[(int)workspaceSize];
        // The output must be exactly the declared size. A short result throws instead of being
        // returned partly filled.
        if(RtlDecompressBufferEx(4,output,(uint)output.Length,input,(uint)input.Length,out uint written,workspace)!=0||written!=expected) throw new InvalidDataException("Prefetch decompression failed");
        return output;
    }
    public static Task<CollectionResult> CollectAsync(CancellationToken token) => Task.Run(() => Collect(token));
    private static CollectionResult Collect(CancellationToken token)
    {
        var rows = new List<Finding>();
        var warnings = new List<string>();
        var now = DateTimeOffset.UtcNow;

        // On other platforms the result has no rows, and only this single warning.
        if (!OperatingSystem.IsWindows())
            return new("Следы запусков", rows, ["Prefetch и BAM доступны только в Windows."]);

        // Only cancellation is caught here. Rows gathered before it are kept, and the general
        // caveat is still added after the cancellation notice.
        try
        {
            token.ThrowIfCancellationRequested();
            ReadPrefetch(rows, warnings, now, token);
            ReadBam(rows, warnings, now, token);
        }
        catch (OperationCanceledException)
        {
            warnings.Add("Сбор следов запусков остановлен пользователем; сохранены прочитанные записи, охват неполный.");
        }

        warnings.Add("Prefetch/BAM — сохранившиеся метаданные, которые могут остаться после удаления программы или отключения носителя. Они могут быть очищены или подделаны, не охватывают все запуски и не доказывают использование чита. Полный путь из одного имени Prefetch не предполагается.");
        return new("Следы запусков", rows, warnings);
    }

    private static void ReadBam(List<Finding> rows, List<string> warnings, DateTimeOffset now, CancellationToken token)
    {
        // One stopwatch and one counter are shared across both registry roots.
        var deadline = Stopwatch.StartNew();
        int count = 0, unsupported = 0;
        bool anyCurrentUserKey = false;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value;
        if (sid is null) { warnings.Add("BAM: текущий пользователь не определён."); return; }
        // Both roots are tried. If both exist for the SID, their values are all added, so the same
        // path can appear twice.
        foreach (var root in new[] { @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\", @"SYSTEM\CurrentControlSet\Services\bam\UserSettings\" })
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // The 64-bit view is requested, so a 32-bit process still reads the native hive.
                using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var userKey = lm.OpenSubKey(root + sid, false);
                if (userKey is null) continue;
                anyCurrentUserKey = true;
                foreach (var name in userKey.GetValueNames())
                {
                    token.ThrowIfCancellationRequested();
                    // The counter rises before the name filter, so skipped names also use up the
                    // limit. Returning here also skips the summary warnings at the end.
                    if (++count > MaxBamValues || deadline.Elapsed.TotalSeconds > 8) { warnings.Add("BAM: достигнут предел 4000 значений/8 секунд; охват неполный."); return; }
                    // Names are kept only if they start with \Device\ or are fully qualified
                    // paths. Other entries are skipped without being counted as unsupported.
                    if (name.Length > 32768||name.Any(char.IsControl)||(!name.StartsWith(@"\Device\",StringComparison.OrdinalIgnoreCase)&&!Path.IsPathFullyQualified(name))) continue;
                    try
                    {
                        var value = CollectorSupport.ReadRegistryBytes(userKey,name,warnings,out uint type);
                        // Registry type 3 is REG_BINARY. Other types, missing data and failed
                        // decodes are counted as unsupported.
                        if (type != 3 || value is null || !TryDecodeBam(value, now, out var t))
                        {
                            unsupported++;
                            continue;
                        }
                        // Entries older than 30 days are dropped silently and not counted as
                        // unsupported.
                        if (t is null || t < now.AddDays(-30))
                            continue;
                        // The displayed name is the text after the last backslash, so
                        // \Device\HarddiskVolume3\Games\x.exe shows as x.exe, and the full path is
                        // kept alongside it.
                        rows.Add(new("Следы запусков", "execution-artifact", name[(name.LastIndexOf('\\') + 1)..], $"BAM текущего пользователя; последнее время из записи: {t:O} (UTC). Путь из реестра: {name}. Длительность процесса, тип носителя в прошлом и пересечение с CS2 не установлены. Изменения/удаление файла после события не определяются.", name, null, t, "info"));
                    }
                    catch (Exception ex) when (CollectorSupport.IsReadError(ex)) { CollectorSupport.Warn(warnings, "BAM: " + CollectorSupport.Error(ex)); }
                }
            }
            catch (Exception ex) when (CollectorSupport.IsReadError(ex)) { CollectorSupport.Warn(warnings, "BAM: " + CollectorSupport.Error(ex)); }
        }
        // Without this warning, an empty result would look the same as a user who simply has no
        // BAM entries.
        if (!anyCurrentUserKey) warnings.Add("BAM текущего пользователя недоступен или отсутствует; это не означает отсутствие запусков или очистку.");
        if (unsupported > 0) warnings.Add($"BAM: неподдерживаемых значений: {unsupported}; время из них не предполагается.");
    }
}
/// <summary>
/// Groups size, count and time caps for a metadata walk. LookbackDays is nullable, and null means
/// no lookback value is given.
/// </summary>
internal sealed record MetadataLimits(int MaxDepth, int MaxFiles, int MaxEntries, int MaxDirectories, TimeSpan MaxDuration, int? LookbackDays = null);

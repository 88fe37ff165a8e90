/*
 * Reads the Windows Prefetch folder for ExecutionArtifactsCollector: a bounded number of *.pf
 * files, each read whole up to the byte limit, decoded and parsed; files with run times inside the
 * window become findings, and unreadable or invalid ones are counted into one warning.
 */
namespace AllaRel;

public static partial class ExecutionArtifactsCollector
{
    /// <summary>
    /// Each *.pf file is read whole, decoded and parsed; only files that parse and list run times
    /// become findings, and every failure raises one shared rejected count.
    /// </summary>
    private static void ReadPrefetch(List<Finding> rows, List<string> warnings, DateTimeOffset now, CancellationToken token)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
        string[] files;
        // One file past the cap is taken so the next line can tell whether more exist without
        // enumerating all: with a cap of 100, a 101st file triggers the warning.
        try { files = Directory.EnumerateFiles(folder, "*.pf").Take(MaxPrefetchFiles + 1).ToArray(); }
        catch (Exception ex) when (CollectorSupport.IsReadError(ex)) { CollectorSupport.Warn(warnings, "Prefetch: " + CollectorSupport.Error(ex)); return; }
        if (files.Length > MaxPrefetchFiles) warnings.Add($"Prefetch: прочитаны первые {MaxPrefetchFiles} файлов; охват неполный.");
        int rejected = 0;
        foreach (var file in files.Take(MaxPrefetchFiles))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                byte[] raw;
                // ReadWrite and Delete sharing let Windows keep using the file while it is read.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Oversized files are counted as rejected rather than read in part.
                    if (stream.Length > MaxPrefetchBytes) { rejected++; continue; }
                    raw = new byte[stream.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full or the stream ends.
                    for (int n; read < raw.Length && (n = stream.Read(raw, read, raw.Length - read)) > 0;) read += n;
                    // A short read, such as a file that shrank, is rejected instead of parsed.
                    if (read != raw.Length) { rejected++; continue; }
                }
                if (!TryParsePrefetch(DecodePrefetchBytes(raw), now, out var evidence) || evidence is null) { rejected++; continue; }
                // A valid file without run times is skipped and not counted as rejected.
                if (evidence.RunTimes.Count == 0) continue;
                rows.Add(new("Следы запусков", "execution-artifact", evidence.Executable, $"Prefetch версии {evidence.Version}; времена запусков из файла (UTC): {string.Join(", ", evidence.RunTimes.Select(t => t.ToString("O")))}. Файл Prefetch: {Path.GetFileName(file)}. Длительность процесса, тип носителя в прошлом и пересечение с CS2 не установлены. Изменения/удаление файла после события не определяются.", file, null, evidence.RunTimes[0], "info"));
            }
            catch (Exception ex) when (CollectorSupport.IsReadError(ex) || ex is InvalidDataException) { rejected++; }
        }
        if (rejected > 0) warnings.Add($"Prefetch: нечитаемых или неподдерживаемых файлов: {rejected}; время из них не предполагается.");
    }
}

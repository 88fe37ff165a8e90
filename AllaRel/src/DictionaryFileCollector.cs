/*
 * Finds files in one chosen folder whose path or version resources match the cheat-name catalogue.
 * It reloads the catalogue and walks the folder's file metadata on a thread-pool task, using the
 * walker's limits and an eight-second budget. It then checks each candidate within a 20-second
 * loop. Executables can also be matched on version resources and, once matched, inspected by
 * FileInspector. Every match becomes a finding, and a summary row with counts ends the result.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AllaRel.Reports;

namespace AllaRel;

public static class DictionaryFileCollector
{
    public static async Task<CollectionResult> CollectAsync(string folder, CancellationToken token)
    {
        // Reloading first makes Current reflect the local catalogue, and the local copy keeps one
        // catalogue for the whole run.
        CheatNameCatalog.ReloadLocal();
        var catalog = CheatNameCatalog.Current;
        var metadata = await Task.Run(() => FileMetadataWalker.Collect(folder, "Словарь файлов", "dictionary-metadata",
            new(3, 3000, 6000, 400, TimeSpan.FromSeconds(8)), token), token).ConfigureAwait(false);
        var rows = new List<Finding>();
        var warnings = new List<string>(metadata.Warnings);
        var timer = Stopwatch.StartNew();
        int peCount = 0, hashCount = 0, unavailable = 0;
        foreach (Finding file in metadata.Findings)
        {
            token.ThrowIfCancellationRequested();
            if (timer.Elapsed.TotalSeconds > 20)
            {
                warnings.Add("Поиск по словарю остановлен по лимиту 20 секунд; проверка неполная.");
                break;
            }
            if (file.Path is null) continue;
            string extension = Path.GetExtension(file.Path).ToLowerInvariant();
            bool executable = extension is ".exe" or ".dll" or ".sys";
            // Files with other extensions are skipped before the file is opened at all.
            if (!executable && extension is not ".zip" and not ".rar" and not ".7z" and not ".cfg" and not ".json" and not ".lua") continue;
            NameMatch? match = catalog.MatchPath(file.Path);
            string? origin = null, product = null;
            try
            {
                var info = new FileInfo(file.Path);
                // A file that is itself a reparse point, or that lies under a linked directory, is
                // skipped so its reads are not redirected elsewhere.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || LinkedAncestor(info.Directory)) continue;
                // Opening with FileShare.Read fails if the file is held open for writing, and it
                // keeps writers out while the metadata and hash reads run.
                using var guard = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // peCount rises for every executable that reaches here, so only the first 500 have
                // their version resources read, and only when they are at most 64 MiB.
                if (executable && peCount++ < 500 && info.Length <= 64 * 1024 * 1024)
                {
                    var version = FileVersionInfo.GetVersionInfo(file.Path);
                    origin = CollectorSupport.Trim(version.OriginalFilename, 512);
                    product = CollectorSupport.Trim(version.ProductName, 512);
                    // A path match wins. Otherwise the first metadata field that matches, in this
                    // order, is kept.
                    match ??= catalog.Match(origin, "исходное имя в метаданных") ??
                              catalog.Match(product, "название продукта") ??
                              catalog.Match(version.FileDescription, "описание файла") ??
                              catalog.Match(version.InternalName, "внутреннее имя");
                }
                if (match is null) continue;
                string detail = $"Словарь: {match.Family}; вариант «{match.Alias}»; совпало поле: {match.Field}. Исходное имя: {origin ?? "нет"}; продукт: {product ?? "нет"}. Совпадение имени/метаданных требует проверки.";
                // Up to 40 matched executables of at most 64 MiB add FileInspector's findings and
                // warnings ahead of the dictionary row.
                if (executable && hashCount < 40 && info.Length <= 64 * 1024 * 1024)
                {
                    hashCount++;
                    var hashCheck = await FileInspector.InspectAsync(file.Path, token).ConfigureAwait(false);
                    rows.AddRange(hashCheck.Findings); warnings.AddRange(hashCheck.Warnings);
                }
                rows.Add(new("Словарь файлов", "dictionary-file", file.Title, detail, file.Path, Timestamp: file.Timestamp));
            }
            catch (Exception error) when (CollectorSupport.IsReadError(error) ||
                                          error is InvalidOperationException) { unavailable++; }
        }
        if (peCount > 500 || hashCount >= 40)
            warnings.Add("Метаданные проверяются у первых 500 EXE/DLL/SYS, хеш и подпись — до40 совпавших файлов размером до64 МиБ.");
        string? warning = CheatNameCatalog.Warning;
        if (warning is not null) warnings.Add(warning);
        if (unavailable > 0) warnings.Add($"При поиске по словарю недоступно файлов: {unavailable}; часть проверки не выполнена.");
        rows.Add(new("Словарь файлов", "dictionary-summary", "Поиск по словарю завершён",
            $"Версия {catalog.Version}; семейств {catalog.Entries.Length}. Просмотрено метаданных файлов: {metadata.Findings.Count}; ресурсов версии: {Math.Min(peCount,500)}; хешей кандидатов: {hashCount}. Имена и ресурсы версии могут быть подделаны; переименованные файлы без узнаваемых метаданных могут остаться незамеченными. Только выбранная папка, файлы не запускались.", folder));
        return new("Словарь файлов", rows, warnings);
    }

    private static bool LinkedAncestor(DirectoryInfo? directory)
    {
        // The walk goes from the file's folder up to the root: for C:\a\b it checks b, then a,
        // then C:\.
        for (; directory is not null; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }
}

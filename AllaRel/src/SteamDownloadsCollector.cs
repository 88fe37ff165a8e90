/*
 * Lists recently written files in the download and CS2 workshop folders of the Steam installations
 * that SteamAccountsCollector looks in, as metadata only, through the folder walker.
 */
namespace AllaRel;

public static class SteamDownloadsCollector
{
    /// <summary>
    /// Runs the whole walk on a thread-pool thread; a cancelled token ends the task with
    /// OperationCanceledException, not with a partial result.
    /// </summary>
    public static Task<CollectionResult> CollectAsync(CancellationToken token) => Task.Run(() =>
    {
        var rows = new List<Finding>();
        var warnings = new List<string>();
        // The case-insensitive Distinct keeps a root that InstallRoots reports twice in different
        // letter case from being walked twice. Each root gives two folders: steamapps/downloading
        // and the workshop content folder for app 730.
        foreach (string steam in SteamAccountsCollector.InstallRoots(warnings).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (string folder in new[] { Path.Combine(steam, "steamapps", "downloading"), Path.Combine(steam, "steamapps", "workshop", "content", "730") })
            {
                token.ThrowIfCancellationRequested();
                if (!Directory.Exists(folder)) continue;
                var result = FileMetadataWalker.Collect(folder, "Steam Downloads", "file-metadata",
                    new(FolderActivityCollector.MaxDepth, FolderActivityCollector.MaxFiles, FolderActivityCollector.MaxEntries, FolderActivityCollector.MaxDirectories, TimeSpan.FromSeconds(8), FolderActivityCollector.LookbackDays), token);
                rows.AddRange(result.Findings);
                foreach (string warning in result.Warnings) CollectorSupport.Warn(warnings, "Steam Downloads: " + warning);
            }
        // The fallback message is added only when nothing was found and no warning was raised, so
        // a walk that failed with a warning is not also reported as empty.
        if (rows.Count == 0 && warnings.Count == 0) warnings.Add("Steam Downloads: папки загрузок Steam не найдены или не содержат файлов за 30 дней.");
        return new CollectionResult("Steam Downloads", rows, warnings);
    }, token);
}

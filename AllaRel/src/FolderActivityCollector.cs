/*
 * Runs the metadata walker on a worker thread for one chosen folder, with fixed limits and an
 * eight-second time cap.
 */
namespace AllaRel;

public static class FolderActivityCollector
{
	/// <summary>
	/// Lists files up to two folder levels below the chosen root.
	/// </summary>
	public const int MaxDepth = 2;
	public const int MaxFiles = 2000;
	public const int MaxEntries = 5_000;
	public const int MaxDirectories = 256;
	public const int LookbackDays = 30;

	/// <summary>Собирает только метаданные выбранной пользователем папки; содержимое файлов не читается.</summary>
	public static Task<CollectionResult> CollectAsync(string folder, CancellationToken token)
		=> Task.Run(() => FileMetadataWalker.Collect(
			folder,
			"folder-activity",
			"file-metadata",
			new(MaxDepth, MaxFiles, MaxEntries, MaxDirectories, TimeSpan.FromSeconds(8), LookbackDays),
			token), token);
}

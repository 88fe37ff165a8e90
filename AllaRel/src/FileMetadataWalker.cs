/*
 * Validates a user-chosen folder, then lists file metadata under it breadth-first within the given
 * limits. Collect returns a single message without walking when the path is empty, relative, on a
 * network, a whole drive, missing, or reached through a link. Otherwise a queue of (path, depth)
 * pairs drives the walk, read errors become warnings, and the first limit hit stops everything.
 * Findings come back newest first.
 */
using System.Diagnostics;

namespace AllaRel;

internal static class FileMetadataWalker
{
	internal static CollectionResult Collect(string folder, string category, string kind, MetadataLimits limits, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var findings = new List<Finding>();
		var warnings = new List<string>();
		if (string.IsNullOrWhiteSpace(folder)) return new(category, findings, ["Папка не выбрана; поиск не запускался."]);
		string root;
		try
		{
			if (!Path.IsPathFullyQualified(folder)) return new(category, findings, ["Нужен полный путь явно выбранной папки."]);
			root = Path.GetFullPath(folder);
			if (root.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Network)
				return new(category, findings, ["Сетевые папки не просматриваются."]);
			// Separators are trimmed on both sides so a drive root such as C:\ matches itself,
			// case-insensitively.
			if (string.Equals(Path.TrimEndingDirectorySeparator(root), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root)!), StringComparison.OrdinalIgnoreCase))
				return new(category, findings, ["Выберите конкретную папку, а не весь диск."]);
			if (!Directory.Exists(root)) return new(category, findings, ["Выбранная папка отсутствует или недоступна."]);
			// HasReparseAncestor runs here before the walk and again for every dequeued folder.
			if (HasReparseAncestor(root)) return new(category, findings, ["Папки через ссылки и точки повторного анализа не просматриваются."]);
		}
		catch (Exception exception) when (CollectorSupport.IsReadError(exception)) { return new(category, findings, [CollectorSupport.Error(exception)]); }
		var pending = new Queue<(string Path, int Depth)>();
		pending.Enqueue((root, 0));
		var watch = Stopwatch.StartNew();
		// Directories starts at 1 because the root counts against MaxDirectories.
		int entries = 0, files = 0, directories = 1, skippedLinks = 0, skippedDepth = 0;
		// With no LookbackDays the cutoff is just now, but it is then never applied.
		var cutoff = DateTime.UtcNow.AddDays(-(limits.LookbackDays ?? 0));
		bool limitReached = false;
		while (pending.Count > 0 && !limitReached)
		{
			token.ThrowIfCancellationRequested();
			var (path, depth) = pending.Dequeue();
			try
			{
				if (HasReparseAncestor(path)) { skippedLinks++; continue; }
				// IgnoreInaccessible false makes denied folders throw into the warning catch.
				// AttributesToSkip None keeps the hidden and system entries that the defaults
				// would drop.
				var children = new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false, ReturnSpecialDirectories = false, AttributesToSkip = FileAttributes.None });
				foreach (var item in children)
				{
					token.ThrowIfCancellationRequested();
					// Checked before counting, so every entry type, even skipped links, uses up
					// MaxEntries; with 5,000 the 5,001st entry stops the walk.
					if (entries >= limits.MaxEntries || files >= limits.MaxFiles || watch.Elapsed > limits.MaxDuration)
					{
						CollectorSupport.Warn(warnings, $"Достигнут предел просмотра: {limits.MaxFiles} файлов, {limits.MaxEntries} записей или {limits.MaxDuration.TotalSeconds:0} секунд.");
						limitReached = true;
						break;
					}
					entries++;
					try
					{
						var attributes = item.Attributes;
						if (attributes.HasFlag(FileAttributes.ReparsePoint)) { skippedLinks++; continue; }
						if (attributes.HasFlag(FileAttributes.Directory))
						{
							// Depth belongs to the parent: with MaxDepth 2, folders at depths 1
							// and 2 are queued and their subfolders only counted.
							if (depth >= limits.MaxDepth) { skippedDepth++; continue; }
							if (directories >= limits.MaxDirectories) { limitReached = true; CollectorSupport.Warn(warnings, $"Достигнут предел папок ({limits.MaxDirectories})."); break; }
							directories++;
							pending.Enqueue((item.FullName, depth + 1));
							continue;
						}
						// Counted before the lookback filter, so old files still use up MaxFiles.
						files++;
						var info = (FileInfo)item;
						var modified = info.LastWriteTimeUtc;
						var created = info.CreationTimeUtc;
						// Dropped only when both times are older: a file created 40 days ago but
						// written yesterday stays with a 30-day lookback.
						if (limits.LookbackDays.HasValue && modified < cutoff && created < cutoff) continue;
						var newest = modified > created ? modified : created;
						// The later of the two times becomes the Timestamp used for sorting.
						findings.Add(new(category, kind, CollectorSupport.Trim(info.Name, 260), $"Размер: {info.Length} байт. Создан: {created:O}; изменён: {modified:O}. Только метаданные; содержимое и цель ярлыка не читаются. Времена могут быть изменены и не подтверждают запуск.", info.FullName, Timestamp: new(DateTime.SpecifyKind(newest, DateTimeKind.Utc))));
					}
					catch (Exception exception) when (CollectorSupport.IsReadError(exception)) { CollectorSupport.Warn(warnings, CollectorSupport.Trim(item.Name, 120) + ": " + CollectorSupport.Error(exception) + "."); }
				}
			}
			catch (Exception exception) when (CollectorSupport.IsReadError(exception)) { CollectorSupport.Warn(warnings, CollectorSupport.Trim(path, 2048) + ": " + CollectorSupport.Error(exception) + "."); }
		}
		if (skippedLinks > 0) CollectorSupport.Warn(warnings, $"Пропущено ссылок/точек повторного анализа: {skippedLinks}.");
		if (skippedDepth > 0) CollectorSupport.Warn(warnings, $"Подпапки глубже {limits.MaxDepth} уровней не просматривались: {skippedDepth}.");
		return new(category, findings.OrderByDescending(f => f.Timestamp).ToList(), warnings);
	}

	/// <summary>
	/// Walks from the folder up through each parent to the drive root; attribute read errors go to
	/// the caller's catch.
	/// </summary>
	private static bool HasReparseAncestor(string path)
	{
		for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
			if (current.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
		return false;
	}
}

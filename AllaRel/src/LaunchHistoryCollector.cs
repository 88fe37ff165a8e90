/*
 * Gathers program-launch evidence on Windows and turns it into findings. Collect takes a live
 * process snapshot, then calls the log readers, which append ExecutionEvent rows and log-clear
 * findings to shared lists. BuildFindings keeps the last 720 hours of rows and removes duplicates.
 * Lifetimes pairs starts with exits separately for each source log. Lifetimes of cs2.exe with a
 * known end become sessions, and every lifetime gets a finding that says whether it overlaps a
 * session. Cancellation at any point keeps the rows read so far and adds a warning that the
 * history is incomplete.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Security;

namespace AllaRel;

/// <summary>Correlates historical process and log evidence into bounded CS2 lifetimes and artifact events.</summary>
public static partial class LaunchHistoryCollector
{
    /// <summary>
    /// HistoryHours gives a 30-day window, which is 2,592,000,000 ms in the boot-boundary query.
    /// MaximumPerLog helps set the input cap in BuildFindings, which is 20,000 * 2 + 4,096 = 44,096
    /// rows.
    /// </summary>
    public const int HistoryHours = 720, MaximumPerLog = 20_000;
    public const string SecurityLog = "Security", SysmonLog = "Microsoft-Windows-Sysmon/Operational";

    /// <summary>
    /// A null cs2 time gives the "unknown" text. A time equal to the CS2 start counts as "during",
    /// because only a strictly earlier time counts as "before".
    /// </summary>
    public static string Relation(DateTimeOffset when, DateTimeOffset? cs2)
        => cs2 is null ? "Время относительно CS2 неизвестно" : when < cs2.Value ? "До текущего запуска CS2" : "Во время работы текущей CS2";
    /// <summary>
    /// Returns everything before the last slash or backslash, so "C:\Games\a.exe" gives "C:\Games".
    /// A separator at index 0 or no separator at all gives the placeholder text.
    /// </summary>
    public static string Folder(string path) { int separator = path.LastIndexOfAny(['\\', '/']); return separator <= 0 ? "Папка не установлена" : path[..separator]; }

    /// <summary>
    /// Normalises a path for comparison: forward slashes become backslashes, the ends are trimmed
    /// and case is folded, so "c:/x.EXE" and "C:\X.exe " compare equal.
    /// </summary>
    private static string Key(string path) => path.Replace('/', '\\').Trim().ToUpperInvariant();
    private static bool IsCs2(string image) => Path.GetFileName(image).Equals("cs2.exe", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts only fully qualified local paths of at most 32,768 characters with no NUL, CR or LF.
    /// Paths that start with two backslashes, such as UNC paths, are rejected.
    /// </summary>
    private static bool ValidImage(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 32_768 && value.IndexOfAny(['\0', '\r', '\n']) < 0 && Path.IsPathFullyQualified(value) && !value.StartsWith("\\\\", StringComparison.Ordinal);
    private static bool TryPid(object value, out uint pid)
    {
        // A null value becomes "", which fails both parses below and returns false.
        string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // A "0x" prefix is parsed as hex, so "0x1A4" gives 420. Anything else must be plain
        // decimal digits, because NumberStyles.None rejects signs, spaces and separators.
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pid) : uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out pid);
    }

    public static ExecutionEvent? ParseEvent(string log, string provider, int eventId, IReadOnlyList<object?> values, DateTimeOffset? time, long sequence = 0)
    {
        // Only Security 4688/4689 and Sysmon 1/5 are accepted, and only when the provider matches
        // the log. Any other combination returns null.
        bool security = log == SecurityLog && provider == "Microsoft-Windows-Security-Auditing" && eventId is 4688 or 4689;
        bool sysmon = log == SysmonLog && provider == "Microsoft-Windows-Sysmon" && eventId is 1 or 5;
        // values[0] must be the image path and values[1] a nonzero PID. Events with no timestamp
        // are dropped rather than given a guessed time.
        if ((!security && !sysmon) || values.Count < 2 || values[0] is not string image || !ValidImage(image) || !TryPid(values[1]!, out uint pid) || pid == 0 || time is null) return null;
        string? processGuid = null;
        // Only Sysmon rows carry a ProcessGuid. An unparsable or empty GUID stays null, which
        // later stops an exit from being matched to its start.
        if (sysmon && values.Count >= 3 && values[2] is string rawId && Guid.TryParse(rawId, out Guid guid) && guid != Guid.Empty) processGuid = guid.ToString("D");
        // Events 1 and 4688 are starts, and 5 and 4689 are exits. The time is stored in UTC so
        // rows from different logs sort together.
        return new ExecutionEvent(log, eventId, eventId is 1 or 4688, pid, image, time.Value.ToUniversalTime(), processGuid, sequence);
    }

    public static Finding? FromEvent(string log, string provider, int eventId, IReadOnlyList<object?> values, DateTimeOffset? time, DateTimeOffset? cs2)
    {
        var parsed = ParseEvent(log, provider, eventId, values, time);
        // Exit events and events that fail to parse both give null, so this only ever yields start
        // findings.
        return parsed is not { IsStart: true } ? null : new Finding("Запуски", "process-start", Path.GetFileName(parsed.Image), $"{Relation(parsed.Time, cs2)} · Папка: {Folder(parsed.Image)} · PID: {parsed.ProcessId} · Источник: {log}, событие {eventId}.", parsed.Image, null, parsed.Time);
    }

    public static Finding? FromClearEvent(string log, string provider, int eventId, string? affectedLog, DateTimeOffset? time)
    {
        if (provider != "Microsoft-Windows-Eventlog" || time is null) return null;
        // For Security 1102 the cleared log is always Security, whatever name was passed in. For
        // System 104 the name passed in is used, after the check below.
        if (log == SecurityLog && eventId == 1102) affectedLog = SecurityLog;
        else if (log != "System" || eventId != 104) return null;
        // Names that are blank, longer than 256 characters or contain control characters are
        // replaced by a fixed placeholder before they are shown.
        string subject = string.IsNullOrWhiteSpace(affectedLog) || affectedLog.Length > 256 || affectedLog.Any(char.IsControl) ? "название журнала недоступно" : affectedLog;
        return new Finding("Журналы", "log-cleared", "Зафиксирована очистка журнала: " + subject, $"Время события очистки (UTC): {time.Value.ToUniversalTime():O}. Журнал: {subject}. Источник: {log}, Microsoft-Windows-Eventlog, событие {eventId}. Это факт записи об очистке, а не доказательство использования читов. Очистка могла быть частью обслуживания; более ранние записи могут отсутствовать.", null, null, time.Value.ToUniversalTime());
    }

    /// <summary>
    /// A null End means no exit was confirmed. Evidence is the displayed reason for how End was set
    /// or why it is unknown.
    /// </summary>
    private sealed record Lifetime(ExecutionEvent Start, DateTimeOffset? End, string Evidence);

    private static List<Lifetime> Lifetimes(IReadOnlyList<ExecutionEvent> events, DateTimeOffset observedAt)
    {
        var result = new List<Lifetime>();
        // Pairing runs separately for each source, so a Security start is never closed by a Sysmon
        // exit or by a snapshot row.
        foreach (IGrouping<string, ExecutionEvent> source in events.GroupBy(e => e.Source))
        {
            // Holds at most one unmatched start per PID within the current source.
            var open = new Dictionary<uint, ExecutionEvent>();
            // Rows are ordered by time, then boundaries before other rows at the same instant,
            // then by Sequence. A reboot logged at the same time as a start therefore closes older
            // starts and not that new one.
            foreach (ExecutionEvent item in source.OrderBy(e => e.Time).ThenBy(e => e.Boundary ? 0 : 1).ThenBy(e => e.Sequence))
            {
                // A boundary ends every open start with an unknown end, because PIDs seen before
                // the boundary cannot be matched to exits after it.
                if (item.Boundary) { result.AddRange(open.Values.Select(start => new Lifetime(start, null, "завершение неизвестно; между событиями перезапуск Windows или очистка журнала"))); open.Clear(); continue; }
                // A snapshot start is closed at once with End set to observedAt and never waits
                // for an exit.
                if (item.IsStart && item.ActiveSnapshot) { result.Add(new(item, observedAt, "активен при снимке")); continue; }
                // A second start on an open PID closes the earlier one as unknown. An exit is
                // matched only if its PID is open, the normalised path is the same, the time is
                // not earlier and, for Sysmon, both ProcessGuids are present and equal. If the PID
                // was open but any other check fails, that start is closed as unknown. An exit
                // whose PID is not open is ignored.
                if (item.IsStart)
                {
                    if (open.Remove(item.ProcessId, out var stale)) result.Add(new(stale, null, "завершение неизвестно; PID использован повторно"));
                    open[item.ProcessId] = item;
                }
                else if (open.Remove(item.ProcessId, out var start) && Key(start.Image) == Key(item.Image) && (item.Source != SysmonLog || (start.ProcessGuid is not null && start.ProcessGuid == item.ProcessGuid)) && item.Time >= start.Time)
                    result.Add(new(start, item.Time, $"события {start.EventId}/{item.EventId}, {(item.Source == SysmonLog ? "совпавший ProcessGuid" : "совпавшие PID и полный путь в доступном журнале")}"));
                else if (start is not null) result.Add(new(start, null, "завершение неизвестно; идентичность события выхода не подтверждена"));
            }
            // Starts still open at the end of the source get no end time.
            result.AddRange(open.Values.Select(start => new Lifetime(start, null, "событие завершения недоступно")));
        }
        return result;
    }

    public static List<Finding> BuildFindings(IEnumerable<ExecutionEvent> input, DateTimeOffset observedAt, Func<string, bool?>? fileAvailability = null)
    {
        // Boundary rows skip the path and PID checks. All rows must fall between 720 hours before
        // observedAt and one minute after it. DistinctBy runs after Take, so duplicates still
        // count against the cap.
        List<Lifetime> lifetimes = Lifetimes(input.Where(e => (e.Boundary || (ValidImage(e.Image) && e.ProcessId != 0)) && e.Time >= observedAt.AddHours(-HistoryHours) && e.Time <= observedAt.AddMinutes(1)).Take(MaximumPerLog * 2 + 4_096).DistinctBy(e => (e.Source, e.EventId, e.ProcessId, Key(e.Image), e.Time, e.ProcessGuid, e.ActiveSnapshot, e.Boundary)).ToArray(), observedAt);
        // A null End makes the comparison false, so only CS2 lifetimes with an end strictly after
        // their start become sessions, sorted by start time.
        Lifetime[] sessions = [.. lifetimes.Where(l => IsCs2(l.Start.Image) && l.End > l.Start.Time).OrderBy(l => l.Start.Time)];
        List<Finding> result = [];
        var furthest = new Lifetime[sessions.Length];
        // furthest[i] is the session with the latest End among sessions[0..i]. With sessions
        // 10–20, 15–30 and 12–25 in start order, the entries are 10–20, 15–30 and 15–30.
        for (int i = 0; i < sessions.Length; i++) furthest[i] = i == 0 || sessions[i].End > furthest[i - 1].End ? sessions[i] : furthest[i - 1];
        foreach (Lifetime session in sessions) result.Add(new("Запуски", "cs2-session", "Интервал работы CS2", $"С {session.Start.Time:O} до {session.End:O} (UTC). Источник: {session.Start.Source}; {session.Evidence}. Это работа процесса, не время матча.", session.Start.Image, null, session.Start.Time));

        Lifetime? OverlappingCs2(Lifetime life)
        {
            // A lifetime with no end, or an end not after its start, is treated as a single
            // instant at its start.
            bool bounded = life.End > life.Start.Time;
            DateTimeOffset limit = bounded ? life.End!.Value : life.Start.Time;
            int low = 0, high = sessions.Length;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                // Binary search for how many sessions start before the end of the lifetime. For a
                // single instant, sessions starting exactly at that instant also count.
                if (bounded ? sessions[middle].Start.Time < limit : sessions[middle].Start.Time <= limit) low = middle + 1;
                else high = middle;
            }
            // Only the session with the latest end among those candidates needs checking. With
            // sessions 10–20 and 15–30 and a lifetime 25–35, low is 2 and furthest[1] ends at 30,
            // which is after 25, so 15–30 is the overlap.
            return low > 0 && furthest[low - 1].End > life.Start.Time ? furthest[low - 1] : null;
        }

        foreach (Lifetime life in lifetimes)
        {
            ExecutionEvent item = life.Start;
            Lifetime? overlap = OverlappingCs2(life);
            // CS2's own lifetimes are labelled as CS2 launches, even those without a confirmed
            // end, and are not checked for overlap.
            string state = IsCs2(item.Image) ? "Запуск CS2" : overlap is not null ? $"Пересечение с известным интервалом CS2 {overlap.Start.Time:O} — {overlap.End:O} (UTC); источник CS2: {overlap.Start.Source}" : "Пересечение с работой CS2 не установлено: доступные интервалы могут быть неполными";
            // The callback may return null when availability is unknown. With no callback, exists
            // stays null and the text says the file was not checked.
            bool? exists = fileAvailability?.Invoke(item.Image);
            string currentFile = fileAvailability is null ? "Наличие файла сейчас не проверялось." : exists == true ? "Файл доступен сейчас." : exists == false ? "Файл по этому пути сейчас недоступен: возможны удаление, переименование, отключённый носитель или ограничения доступа. Причина не установлена." : "Текущее наличие файла не удалось определить.";
            result.Add(new("Запуски", "process-start", Path.GetFileName(item.Image), $"{state} · Начало: {item.Time:O}; {(life.End is { } end ? $"конец/снимок: {end:O}; {life.Evidence}" : life.Evidence)} · Источник: {item.Source}, событие {item.EventId}; PID {item.ProcessId}. Полный путь: {item.Image}. {currentFile} Совпадение времени не доказывает взаимодействие программы с игрой.", item.Image, null, item.Time));
        }
        // Newest first. Session findings and process findings are mixed together by timestamp.
        return result.OrderByDescending(f => f.Timestamp).ToList();
    }

    public static Task<CollectionResult> CollectAsync(CancellationToken token) => Task.Run(() => Collect(token));
    private static CollectionResult Collect(CancellationToken token)
    {
        List<ExecutionEvent> rows = [];
        List<Finding> result = [];
        List<string> warnings = [];
        var now = DateTimeOffset.UtcNow;
        // Outside Windows, returns only a warning, with no rows and no findings.
        if (!OperatingSystem.IsWindows()) return new("Запуски", result, ["История процессов доступна только в Windows."]);
        try
        {
            token.ThrowIfCancellationRequested();
            Process[] processes;
            // If the snapshot cannot be read, collection goes on with an empty snapshot and a
            // warning, so the log history is still read.
            try { processes = Process.GetProcesses(); } catch (Exception exception) when (CollectorSupport.IsReadError(exception)) { processes = []; warnings.Add("Снимок процессов недоступен; чтение сохранившихся журналов продолжается."); }
            var timer = Stopwatch.StartNew();
            int unavailable = 0;
            try
            {
                // At most 2,048 processes are read, within an 8-second budget. Processes that
                // cannot be read are counted rather than failing the run.
                foreach (Process process in processes.Take(2_048))
                {
                    token.ThrowIfCancellationRequested();
                    if (timer.Elapsed.TotalSeconds > 8) { warnings.Add("Снимок процессов ограничен 8 секундами."); break; }
                    // The trailing true marks the row as a live snapshot, so Lifetimes closes it
                    // at the observation time.
                    try { var start = new DateTimeOffset(process.StartTime.ToUniversalTime()); string image = ProcessCollector.ReadImagePath(process.Id, out _); if (ValidImage(image)) rows.Add(new ExecutionEvent("Снимок Windows", 0, true, (uint)process.Id, image, start, null, 0, true)); else unavailable++; } catch (Exception exception) when (CollectorSupport.IsReadError(exception) || exception is InvalidOperationException) { unavailable++; }
                }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
            if (unavailable > 0) warnings.Add($"Метаданные {unavailable} активных процессов недоступны. Права не повышались; это само по себе не признак чита.");
            // The readers run in this order and share rows and warnings. If cancellation stops
            // one, the rows already added are still used.
            ReadClearLog(SecurityLog, 1102, result, rows, warnings, token);
            ReadClearLog("System", 104, result, rows, warnings, token);
            ReadBootBoundaries(rows, warnings, token);
            ReadProcessLog(SecurityLog, rows, warnings, token);
            ReadProcessLog(SysmonLog, rows, warnings, token);
        }
        catch (OperationCanceledException) { warnings.Add("Сбор истории остановлен пользователем; сохранены уже прочитанные события, история неполная."); }

        // Results are cached per path, compared without regard to case, so each path is checked at
        // most once.
        var availability = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        Stopwatch existenceTimer = Stopwatch.StartNew();
        result.AddRange(BuildFindings(rows, now, path =>
        {
            // Returns null once the request is cancelled, after 3 seconds or when 4,096 paths are
            // cached. After that, every finding reports availability as undetermined.
            if (token.IsCancellationRequested || existenceTimer.Elapsed.TotalSeconds > 3 || availability.Count >= 4_096) return null;
            if (availability.TryGetValue(path, out bool? previous)) return previous;
            // Only paths with a drive letter such as "C:\" are checked. Network or unknown drive
            // types give null instead of touching the file system.
            if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return null;
            bool? result;
            try { result = new DriveInfo(path[..3]).DriveType is DriveType.Unknown or DriveType.Network ? null : File.Exists(path); }
            catch (Exception exception) when (CollectorSupport.IsReadError(exception)) { result = null; }
            availability[path] = result;
            return result;
        }));
        warnings.Add("История охватывает доступные записи за 30 дней. Удалённые файлы не восстанавливаются: показываются только сохранившиеся события и метаданные. Если аудит не вёлся, носитель отключён или записи утрачены, полная история неизвестна.");
        // Findings dated more than a minute after the start of collection are dropped, and the
        // list is sorted newest first.
        return new("Запуски", result.Where(f => f.Timestamp <= now.AddMinutes(1)).OrderByDescending(f => f.Timestamp).ToList(), warnings);
    }

    private static void ReadBootBoundaries(List<ExecutionEvent> rows, List<string> warnings, CancellationToken token)
    {
        int count = 0;
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            using EventLogReader reader = new(new EventLogQuery("System", PathType.LogName, "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and EventID=12 and TimeCreated[timediff(@SystemTime) <= " + (HistoryHours * 3_600_000L) + "]]]") { ReverseDirection = true });
            // Registering CancelReading lets cancellation interrupt a blocking ReadEvent call.
            using var cancellation = token.Register(reader.CancelReading);
            // Reads at most 256 boot events, newest first, within 5 seconds. Each read waits at
            // most 250 ms and returns null when nothing more arrives.
            while (count < 256 && clock.Elapsed.TotalSeconds < 5)
            {
                token.ThrowIfCancellationRequested();
                using EventRecord? record = reader.ReadEvent(TimeSpan.FromMilliseconds(250));
                if (record is null) break;
                count++;
                if (record.ProviderName != "Microsoft-Windows-Kernel-General" || record.Id != 12 || record.TimeCreated is not { } created) continue;
                // Each boot adds a boundary row for both Security and Sysmon. Lifetimes groups by
                // source, so each source needs its own boundary.
                foreach (string log in new[] { SecurityLog, SysmonLog }) rows.Add(new ExecutionEvent(log, 12, false, 0, "", new DateTimeOffset(created.ToUniversalTime()), null, 0, false, true));
            }
            // Hitting either limit means older boots may be missing, so some PID pairings in
            // Security can span a reboot without being noticed.
            if (count >= 256 || clock.Elapsed.TotalSeconds >= 5) warnings.Add("Границы перезапусков Windows прочитаны не полностью; сопоставление PID может быть неполным.");
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
        {
            // If the failure came from cancellation, this throws again so that Collect reports a
            // stopped run and not an unavailable log.
            token.ThrowIfCancellationRequested();
            warnings.Add("Границы перезапусков Windows недоступны. Сопоставление Security по PID и пути не обеспечивает идентичность процесса при пропущенных событиях.");
        }
    }
}

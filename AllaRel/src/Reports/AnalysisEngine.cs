/*
 * Turns a collected inspection report into a moderator-facing assessment: Analyze caps and
 * deduplicates the findings, then runs a fixed series of rule passes (log clearing, browser
 * matches, name matches grouped per file, exact hash matches, neutral facts). Every pass funnels
 * through one local Add helper that counts reasons and enforces the configured reason limit.
 * Warnings are assembled afterwards from the report's own warnings plus coverage gaps. The verdict
 * and summary are derived last from the hash flag, the actionable count and the completeness
 * state. Steam profile URLs are validated by TrySteamProfile and deduplicated by Profiles.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AllaRel.Reports;

public sealed record CheatNameEntry(string Name, string[] Aliases, string Source, string Scope);

public static class AnalysisEngine
{
    /// <summary>
    /// Stamped into every assessment returned by Analyze.
    /// </summary>
    public const string Version = "2.0.0-rules1";
    /// <summary>
    /// Analyze picks index 0 for a hash match, 1 for actionable reasons and 2 for nothing found;
    /// the incomplete verdict is a separate inline string, not part of this array.
    /// </summary>
    public static readonly string[] Verdicts = ["найден посторонний софт", "подозрительно", "вроде чисто"];

    /// <summary>
    /// Accepts only an https URL on the exact host with default port and no user info, query or
    /// fragment, so vanity paths and tracking parameters are rejected; id is left empty on any
    /// failure.
    /// </summary>
    public static bool TrySteamProfile(string? text, out string id)
    {
        id = "";
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "steamcommunity.com" ||
            !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        // \A and \z anchor the whole path, so a trailing newline or extra segment fails; one
        // optional trailing slash is allowed.
        var match = Regex.Match(uri.AbsolutePath, @"\A/profiles/([0-9]{17})/?\z");
        // Requires the top 8 bits to equal 1, the next 4 bits to equal 1, the next 20 bits to
        // equal 1 and the low 32 bits to be nonzero; e.g. 76561197960265729 passes, while the same
        // prefix with low bits 0 fails.
        if (!match.Success || !ulong.TryParse(match.Groups[1].Value, out var steam64) ||
            (steam64 >> 56) != 1 || ((steam64 >> 52) & 0xF) != 1 || ((steam64 >> 32) & 0xFFFFF) != 1 ||
            (uint)steam64 == 0) return false;
        // Re-serialising the parsed number gives one canonical decimal form, so differently
        // written URLs for the same account compare equal.
        id = steam64.ToString(CultureInfo.InvariantCulture);
        return true;
    }
    /// <summary>
    /// Keeps only steam-account findings with a valid URL, rebuilds the URL from the id (dropping
    /// any trailing slash), strips control characters and keeps at most 160 title characters; the
    /// first finding per id wins and output is ordinal-sorted by id.
    /// </summary>
    public static SteamProfile[] Profiles(IEnumerable<Finding> rows) => rows
        .Where(f => f.Kind == "steam-account" && TrySteamProfile(f.Url, out _))
        .Select(f => { TrySteamProfile(f.Url, out var id); return new SteamProfile(id, new(f.Title.Where(c => !char.IsControl(c)).Take(160).ToArray()), "https://steamcommunity.com/profiles/" + id); })
        .DistinctBy(p => p.SteamId).OrderBy(p => p.SteamId, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Removes exact duplicate warnings, then replaces all access-denied lines with one count line
    /// at the end; e.g. three distinct "PID …" lines plus one other warning yield the other warning
    /// followed by a single line reporting 3.
    /// </summary>
    public static string[] SummarizeWarnings(IEnumerable<string> source)
    {
        var warnings = source.Distinct().ToArray();
        int denied = warnings.Count(IsDenied);
        return warnings.Where(s => !IsDenied(s)).Concat(denied > 0
            ? ["Часть процессов недоступна: " + denied + ". Это обычное ограничение Windows, само по себе не признак чита."] : []).ToArray();
    }

    /// <summary>
    /// Treats a warning as access-denied when it starts with "PID " or with the localized process
    /// prefix followed by digits and a colon.
    /// </summary>
    internal static bool IsDenied(string s) => s.StartsWith("PID ", StringComparison.Ordinal) || Regex.IsMatch(s, @"^Процесс \d+:");
    /// <summary>
    /// Normalises separators and returns the last segment; a path ending in a slash yields an empty
    /// string.
    /// </summary>
    private static string Base(string? path) => string.IsNullOrWhiteSpace(path) ? "" : path.Replace('\\', '/').Split('/').Last();
    /// <summary>
    /// Grouping key shared by the name and hash passes: the lowercased path with forward slashes
    /// turned into backslashes, so "C:/X.exe" and "c:\x.exe" group together; findings without a
    /// path fall back to their trimmed, lowercased title.
    /// </summary>
    private static string Key(Finding f) => string.IsNullOrWhiteSpace(f.Path)
        ? f.Title.Trim().ToLowerInvariant()
        : f.Path.Replace('/', '\\').Trim().ToLowerInvariant();
    /// <summary>
    /// Matches a review name only as a whole token bounded by non-alphanumerics or the ends; e.g.
    /// "aim" matches "aim-tool.exe" but not "claim.exe". The comparison is case-sensitive against a
    /// lowercased basename, so review names are expected in lowercase.
    /// </summary>
    private static bool NameMatches(Finding f, AnalysisRules rules)
    {
        var basename = Base(f.Path ?? f.Title).ToLowerInvariant();
        return rules.ReviewNames.Any(n =>
            Regex.IsMatch(basename, @"(?:^|[^a-z0-9])" + Regex.Escape(n) + @"(?:$|[^a-z0-9])", RegexOptions.CultureInvariant));
    }
    public static AnalysisAssessment Analyze(InspectionReport report, AnalysisRules? configured = null, CheatNameCatalog? dictionary = null)
    {
        var rules = configured ?? AnalysisRules.Default; var catalog = dictionary ?? CheatNameCatalog.Current;
        var reasons = new List<AnalysisReason>(); var warnings = new List<string>();
        int totalReasons = 0, actionable = 0; bool knownHash = false;
        // Every reason is counted, and review or priority levels also count as actionable, even
        // when the list is full. Past MaximumReasons, a priority reason overwrites the first
        // non-priority entry. A hash match instead overwrites the first non-hash entry, so it can
        // displace a priority name match. Other overflow is dropped but still counted in
        // totalReasons.
        void Add(AnalysisReason reason)
        {
            totalReasons++; if (reason.Level is "review" or "priority") actionable++;
            if (reasons.Count < rules.MaximumReasons) reasons.Add(reason);
            else if (reason.Level == "priority")
            {
                var index = reasons.FindIndex(r => reason.Rule == "exact-local-hash" ? r.Rule != "exact-local-hash" : r.Level != "priority");
                if (index >= 0) reasons[index] = reason;
            }
        }
        // Sorting log-cleared and sha256 findings to the front before the 100000 cap keeps them
        // when the input is truncated; the sort is stable, so the other findings keep their order.
        var findings = report.Findings.OrderByDescending(f => f.Kind is "log-cleared" or "sha256").Take(100000).Distinct().ToArray();
        // Uses the twelve newest clearing events; findings without a timestamp sort after dated
        // ones.
        foreach (var f in findings.Where(f => f.Kind == "log-cleared").OrderByDescending(f => f.Timestamp).Take(12))
            Add(new("log-cleared", "review", "Windows зафиксировала очистку журнала", (f.Timestamp is DateTimeOffset stamp ? $"Время очистки: {stamp.ToLocalTime():dd.MM.yyyy HH:mm:ss zzz} (UTC {stamp.UtcDateTime:yyyy-MM-dd HH:mm:ss}). " : "Точное время события недоступно. ") + f.Title + " · " + f.Detail, "В существующем журнале найдено событие очистки. Более ранние записи могли быть удалены; событие не показывает, какие программы были в удалённой части.", "Журнал мог очистить администратор или средство обслуживания Windows. Сам факт очистки не доказывает использование читов.", "Сопоставить время очистки с известными сеансами CS2 и другими сохранившимися следами. Отсутствующие записи не восстанавливать предположениями."));
        // One reason per distinct title, for the first 20 titles in encounter order, showing the
        // latest visit and the total record count.
        foreach (var group in findings.Where(f => f.Kind == "browser-keyword").GroupBy(f => f.Title).Take(20))
        {
            var latest = group.OrderByDescending(x => x.Timestamp).First();
            Add(new("browser-dictionary", "review", "Совпадение в истории браузера",
                $"{latest.Title} · {latest.Detail}" + (latest.Timestamp is DateTimeOffset visit ? $" · время: {visit.ToLocalTime():dd.MM.yyyy HH:mm:ss zzz}" : "") + $" · записей: {group.Count()}",
                "Сохранённая запись совпала со словарём тем или названий. Она отражает посещение, поиск или загрузку, но не доказывает запуск программы.",
                "Возможны чтение новостей, жалоба на читера, исследование или переход по чужой ссылке. Историю также можно изменять.",
                "Сопоставить с отдельным событием запуска, точным путём и сеансом CS2; не считать один поисковый запрос доказательством читов."));
        }
        var candidates = findings.Where(f => f.Kind is "process" or "process-start" or "file-metadata" or "cs2-module" or "explorer-run" or "execution-artifact" or "browser-download" or "autorun-metadata" or "recent-file-metadata" or "sha256" or "dictionary-file").ToArray();
        // A key is flagged if any candidate with that key is a dictionary file, matches a review
        // name or matches the catalog. Every candidate sharing the key then joins the group, so a
        // sha256 or process record for the same path is included even when it did not match by
        // itself.
        var candidateKeys = candidates.Where(f => f.Kind == "dictionary-file" || NameMatches(f, rules) || catalog.MatchPath(f.Path ?? f.Title) is not null).Select(Key).ToHashSet();
        foreach (var group in candidates.Where(f => candidateKeys.Contains(Key(f))).GroupBy(Key))
        {
            var items = group.ToArray();
            // Only a hit among CS2 modules raises the reason to priority; process and metadata
            // hits stay at review.
            bool inModule = items.Any(f => f.Kind == "cs2-module"), inProcess = items.Any(f => f.Kind == "process");
            // Prefers the dictionary-file record as the shown source, because its Detail is
            // appended to the facts.
            var source = items.FirstOrDefault(x => x.Kind == "dictionary-file") ?? items[0];
            var kinds = string.Join(", ", items.Select(x => x.Kind).Distinct());
            // Collects at most eight distinct launch details for the timeline text.
            var explorer = items.Where(x => x.Kind is "process-start" or "execution-artifact").Select(x => x.Detail).Distinct().Take(8).ToArray();
            Add(new("name-context", inModule ? "priority" : "review",
                inModule ? "Название требует проверки среди модулей CS2" : inProcess ? "Название требует проверки среди активных процессов" : "След активности с названием для проверки",
                $"{source.Title} · {source.Path ?? "путь отсутствует"} · источники: {kinds}" + (source.Kind == "dictionary-file" ? " · " + source.Detail : "") + (source.Timestamp is DateTimeOffset stamp ? $" · время записи: {stamp:O}" : " · время записи не установлено") + (explorer.Length > 0 ? " · лента запусков: " + string.Join("; ", explorer) : ""),
                inModule ? "Windows перечислила модуль работающей CS2 с совпавшим именем. Это более предметный контекст, чем история загрузки, но идентичность файла ещё не доказана." : inProcess ? "При сборе был активен процесс с совпавшим именем. Не установлено, взаимодействовал ли он с CS2." : "Совпало имя в метаданных. Запись загрузки, ярлык или UserAssist не доказывают наличие файла и использование в матче.",
                "Имя можно изменить или подделать; возможны одноимённая программа, архив, исследовательские материалы или старый файл.",
                (items.Any(x => x.Kind == "sha256") ? "Хеш и подпись этого пути уже собраны. " : "Выбрать именно этот файл для SHA-256 и подписи. ") + "Сопоставить происхождение и конкретные эпизоды демо. Снимки пути сделаны в разное время, замена файла не исключена. Не запускать подозрительный файл."));
        }
        // Each hashed file is compared case-insensitively against the known-file list, using the
        // first entry that matches; any match forces the first verdict regardless of other
        // reasons.
        foreach (var f in findings.Where(f => f.Kind == "sha256" && f.Sha256 is not null))
        {
            var known = rules.KnownFiles.FirstOrDefault(k => string.Equals(k.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase));
            if (known is null) continue;
            knownHash = true;
            // Reports whether the same key also appeared as a running process or CS2 module, to
            // show where the file was seen.
            var occurrences = findings.Where(x => Key(x) == Key(f) && x.Kind is "process" or "cs2-module").Select(x => x.Kind).Distinct().ToArray();
            Add(new("exact-local-hash", "priority", "Точное совпадение SHA-256 с локальным справочником",
                $"{f.Title} · SHA-256 {f.Sha256} · {known.Label} · источник справочника: {known.Source}",
                "Совпадение идентифицирует прочитанный файл по локальному справочнику. " + (occurrences.Length > 0 ? "Тот же путь встречался в: " + string.Join(", ", occurrences) + ". Снимки не атомарны." : "Исполнение или загрузка в CS2 не установлены."),
                "Справочник может быть ошибочным или отредактированным; наличие файла не доказывает применение чита этим игроком в матче.",
                "Проверить независимое происхождение эталонного хеша и демо; итоговое решение принимает администратор."));
        }
        // Counts raw steam-account findings, including ones with invalid URLs or duplicate ids, so
        // this number can exceed the profile list; neutral reasons never count as actionable.
        if (findings.Count(f => f.Kind == "steam-account") > 1)
            Add(new("neutral-accounts", "neutral", "Несколько Steam-аккаунтов — нейтральный факт",
                "Найдено аккаунтов: " + findings.Count(f => f.Kind == "steam-account"),
                "Само по себе не свидетельствует об использовании читов.", "Возможны семейный ПК, старые аккаунты и обычная смена аккаунта.", "Не использовать число аккаунтов как основание для бана."));
        if (findings.Any(f => f.SignatureStatus == "unverified"))
            Add(new("neutral-signature", "neutral", "Неподтверждённая подпись — не диагноз", "Есть выбранные файлы без подтверждённого доверия Windows.", "Проверка доверия сообщает о подписи, а не о назначении программы; сетевой отзыв сертификата не проверялся.", "Самописные и открытые программы часто не подписаны; действующая подпись также не гарантирует безопасность.", "Сопоставить точный хеш, происхождение файла и игровой контекст."));
        // At most 80 report warnings are kept after summarising, the access-denied count that
        // comes last among them, so the added coverage warnings always fit.
        var summarized = SummarizeWarnings(report.Warnings);
        warnings.AddRange(summarized.Length > 80 && report.Warnings.Any(IsDenied) ? summarized.Take(79).Append(summarized[^1]) : summarized.Take(80));
        if (!report.Completed) warnings.Add("Сбор не завершён. Частичная проверка не позволяет делать вывод об отсутствии признаков.");
        if (report.OmittedRecords > 0) warnings.Add($"Из анализа исключено записей: {report.OmittedRecords} (удаление или фильтр). Вывод относится только к оставшимся записям.");
        if (!findings.Any(f => f.Kind == "process")) warnings.Add("Нет снимка активных процессов.");
        if (!findings.Any(f => f.Kind == "cs2-module")) warnings.Add("Нет доступного перечня модулей CS2. CS2 могла быть закрыта; внешние/DMA и вручную отображённые модули этим способом не исключаются.");
        if (rules.KnownFiles.Length == 0) warnings.Add("База подтверждённых хешей читов не подключена. Совпадения имён не выдаются за сигнатурное обнаружение.");
        warnings.Add("Нет анализа памяти, драйверов ядра, DMA и демо. Отсутствие находок не означает «читов нет». Автоматического бана нет.");
        // Emitted only when Add dropped or replaced reasons.
        if (totalReasons > reasons.Count) warnings.Add($"Объяснения ограничены конфигурацией: показано {reasons.Count} из {totalReasons}; приоритетные основания учтены в выводе.");
        warnings.Add("Удалённую программу можно установить только по сохранившимся следам. Пустой/недоступный журнал не доказывает очистку. Не подключённая флешка не сканируется, но её прежний путь может сохраниться в событиях Windows.");
        if (report.Findings.Count > 100000) warnings.Add("Анализ ограничен 100 000 записями; события очистки и хеши рассмотрены первыми. Входной набор неполный.");
        // An empty finding set counts as incomplete, as do an unfinished collection, omitted
        // records or truncation.
        bool incomplete = !report.Completed || report.OmittedRecords > 0 || findings.Length == 0 || report.Findings.Count > 100000;
        // Precedence is hash match, then actionable reasons, then incompleteness, then the clean
        // verdict.
        var verdict = knownHash ? Verdicts[0] : actionable > 0 ? Verdicts[1] : incomplete ? "анализ не завершён" : Verdicts[2];
        var summary = knownHash
            ? "Файл совпал по SHA-256 с настроенным локальным справочником. Это идентификация файла, а не доказательство применения в матче; источник эталона указан ниже."
            : actionable > 0
                ? $"Оснований для разбора: {actionable}. Совпадение имени или метаданных само по себе не доказывает чит. Ниже — факты, объяснения и альтернативы."
                : "В просмотренных данных совпадений не найдено. " + (!report.Completed || findings.Length == 0 ? "Данных недостаточно: сбор не завершён или срез пуст. " : "") + "Это ограниченный результат, а не подтверждение чистоты игрока.";
        // Replaces the no-match text so an incomplete run is never presented as a clean result.
        if (incomplete && !knownHash && actionable == 0) summary = "Проверка не завершена или данных недостаточно. Это техническое состояние, а не признак использования читов. Уже собранные данные показаны ниже.";
        // The completeness flag also requires zero raw report warnings, so even access-denied
        // notices clear it; profiles are drawn from the capped findings.
        return new(Version, DateTimeOffset.UtcNow, verdict, summary, reasons, warnings.Distinct().ToArray(), Sources, findings.Length, report.Completed && report.OmittedRecords == 0 && report.Warnings.Count == 0 && report.Findings.Count <= 100000, Profiles(findings));
    }
    /// <summary>
    /// Reference links attached unchanged to every assessment.
    /// </summary>
    public static readonly string[] Sources = ["https://help.steampowered.com/en/faqs/view/571A-97DA-70E9-FF74",
        "https://support.faceit.com/hc/en-us/articles/115001314150-How-to-report-a-cheater",
        "https://learn.microsoft.com/en-us/sysinternals/downloads/process-explorer/",
        "https://learn.microsoft.com/en-us/windows/win32/api/wintrust/nf-wintrust-winverifytrust",
        "https://cdn-dynmedia-1.microsoft.com/is/content/microsoftcorp/microsoft/final/en-us/microsoft-brand/documents/IR-Guidebook-Final.pdf"];
}

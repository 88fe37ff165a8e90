/*
 * Runs one inspection of the local machine and returns an InspectionReport with an attached
 * analysis, or returns a synthetic report when the fixture flag is set. Drive, Steam-install,
 * recycle-bin and event-journal coverage rows are built first and synchronously, then each
 * collector is awaited in a fixed order through the local Collect helper, which appends findings
 * and warnings to lists that every step shares. Steam account findings are deduplicated by their
 * Url through a shared set. Analysis rules are loaded only after every step has finished, and the
 * analysis is attached to the report with a with-expression.
 */
namespace AllaRel;

public static class ScanCoordinator
{
    /// <summary>
    /// Written into every report this class builds, fixture reports included.
    /// </summary>
    public const string Version = "2.0.0";
    /// <summary>
    /// Runs the whole scan on the thread pool so the caller's thread is not blocked. When fixture
    /// is true, no collector runs and a synthetic report is returned instead.
    /// </summary>
    public static Task<InspectionReport> RunAsync(
        string root, IProgress<ScanProgress> progress, CancellationToken token, bool fixture = false)
        => Task.Run(() => RunCoreAsync(root, progress, token, fixture));

    private static async Task<InspectionReport> RunCoreAsync(
        string root, IProgress<ScanProgress> progress, CancellationToken token, bool fixture)
    {
        var categories = new List<string>();
        var rows = new List<Finding>();
        var warnings = new List<string>();
        var completed = false;
        HashSet<string> accountIds = [];
        InspectionReport? report = null;
        AllaRel.Reports.AnalysisRuleStore? store = null;
        // Appends a step's findings and warnings. Steam account findings are kept once per Url:
        // HashSet.Add returns false for a Url already seen.
        void Merge(CollectionResult result)
        {
            foreach (var finding in result.Findings)
                if (finding.Kind != "steam-account" || finding.Url == null || accountIds.Add(finding.Url))
                    rows.Add(finding);
            warnings.AddRange(result.Warnings);
        }
        // Records the category, reports progress, awaits the collector and merges its output. Only
        // IO, access and invalid-operation failures become a per-category warning. Any other
        // exception, cancellation included, leaves RunCoreAsync and no report is produced.
        async Task Collect(string name, int index, Func<CancellationToken, Task<CollectionResult>> collect)
        {
            categories.Add(name); progress.Report(new ScanProgress(index, 14, name));
            try
            {
                Merge(await collect(token).ConfigureAwait(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        { warnings.Add(name + ": источник временно недоступен или имеет неподдерживаемый формат; часть данных могла не попасть в отчёт."); }
        }
        AppLog.Info("scan started");
        // The fixture path returns before any drive, log or collector is touched.
        if (fixture)
        {
            var fixtureReport = FixtureReport();
            var fixtureRules = AllaRel.Reports.AnalysisRuleStore.CreateForFixture();
            // Fixture rules replace the analysis that FixtureReport already attached using null
            // rules.
            var fixtureAssessment = AllaRel.Reports.AnalysisEngine.Analyze(fixtureReport, fixtureRules.Current, null);
            AppLog.Info("fixture scan finished with " + fixtureAssessment.ReviewItemCount + " cases");
            return fixtureReport with { Analysis = fixtureAssessment };
        }
        progress.Report(new ScanProgress(0, 14, "Обнаружение дисков и Steam"));
        foreach (var drive in DeviceInventoryCollector.Collect(token))
            rows.Add(new Finding("Диск", "drive-device", drive.Letter + " · " + drive.Label, drive.Device + " · " + drive.Kind + " · " + drive.Format + " · " + drive.FreeSpace + " свободно", drive.Root, null, null, "info", null, null));
        // This enumeration is reused later: its Steam installations feed the accounts step, and
        // its roots feed both recycle-bin passes.
        var driveScan = DriveScanner.Enumerate(token);
        foreach (var steam in driveScan.SteamInstallations)
            rows.Add(new Finding("Steam", "steam-install", steam.DriveLetter + ": · Steam", steam.Hint + " · " + steam.Username + " · " + steam.Format + " · " + steam.FreeSpace + " свободно", steam.Path, null, null, "info", null, null));
        // Scope rows are gathered separately and appended to rows in one step, so progress can
        // report how many there were.
        var scopeRows = new List<Finding>(driveScan.Roots.Select(r => new Finding("Выбранный диск", "drive-root", r.Letter + ": · " + r.Label, r.Device + " · " + r.Kind + " · " + r.Format + " · " + r.FreeSpace + " свободно", r.Root, null, null, "info", null, null))) {
            new("Выбранный диск", "drive-summary", "Охват обхода", driveScan.Summary, root, null, null, "info", null, null) };
        var recycleBinScan = RecycleBinCollector.Enumerate(driveScan.Roots, token);
        if (recycleBinScan.Failures.Count > 0) warnings.Add("Корзина: " + recycleBinScan.Failures.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " недоступных источников пропущено.");
        // The severity is "warning" whenever recycle-bin coverage is anything other than Complete.
        scopeRows.Add(new Finding("Корзина", "recycle-bin-summary", "Охват Recycle Bin", recycleBinScan.Summary, recycleBinScan.Query.Mode == RecycleBinQueryMode.CurrentUserSids ? "только SID текущего пользователя" : "неподдерживаемая редакция Windows", null, null, recycleBinScan.Status == RecycleBinCoverageStatus.Complete ? "info" : "warning", null, null));
        // Items whose quarantine state is Present or Uncertain are raised to "warning".
        scopeRows.AddRange(recycleBinScan.Observations.Select(item => new Finding("Корзина", "recycle-bin-observed", item.Title, item.Detail, item.Path, null, item.Timestamp, item.Forensics.State == RecycleBinQuarantineState.Present || item.Forensics.State == RecycleBinQuarantineState.Uncertain ? "warning" : "info", null, null)));
        // Each coverage condition adds its own warning independently, so one scan can add all
        // three.
        var journalCoverage = EventJournalCollector.Coverage();
        if (journalCoverage.DegradedSources.Count > 0) warnings.Add("Журналы Windows: резервные журналы получены частично; полнота ознакомления с указанными журналами не подтверждена.");
        if (journalCoverage.IncompleteSources.Count > 0) warnings.Add("Журналы Windows: часть определений или доступ к журналам неполон; полнота ознакомления не подтверждена, отсутствие записи — не опровержение.");
        if (!journalCoverage.Ready) warnings.Add("Журналы Windows: источник событий недоступен; отсутствие записи не считается опровержением.");
        // Each optional clause is added only when its list is non-empty. If the journal is not
        // Ready, or any list of more records, incomplete or degraded sources is non-empty, the
        // text ends with "Полнота журнала не подтверждена". Severity is "warning" only for
        // Blocked.
        scopeRows.Add(new Finding("Журналы Windows", "event-log-coverage", "Проверенные области журнала", "Проверено: " + (journalCoverage.ExaminedLogs.Count == 0 ? "нет доступного источника" : string.Join(", ", journalCoverage.ExaminedLogs)) + ". Для указанных журналов: " + journalCoverage.Status + (journalCoverage.DroppedLogs.Count == 0 ? "." : ". Не удалось ознакомиться с: " + string.Join(", ", journalCoverage.DroppedLogs) + ".") + (journalCoverage.DegradedSources.Count == 0 ? "" : " Резервный порядок из машинной конфигурации для: " + string.Join(", ", journalCoverage.DegradedSources) + ".") + (journalCoverage.IncompleteSources.Count == 0 ? "" : " Описание событий применено неполно для: " + string.Join(", ", journalCoverage.IncompleteSources) + ".") + (journalCoverage.Ready && journalCoverage.MoreRecordsAvailable.Count == 0 && journalCoverage.IncompleteSources.Count == 0 && journalCoverage.DegradedSources.Count == 0 ? "" : " Полнота журнала не подтверждена") + ".", null, null, null, journalCoverage.Status == EventJournalCoverageStatus.Blocked ? "warning" : "info", null, null));
        rows.AddRange(scopeRows);
        progress.Report(new ScanProgress(1, 14, scopeRows.Count + " строк о выбранном диске и журналах"));
        // Collectors run one at a time in this order. The index is the progress step, not a
        // priority.
        await Collect("Процессы", 2, t => ProcessCollector.CollectAsync(t));
        await Collect("Process Preload", 3, t => GameModuleCollector.CollectAsync(t));
        await Collect("Windows Prefetch", 4, t => ExecutionArtifactsCollector.CollectAsync(t));
        await Collect("Источники файлов", 5, t => DeviceCollector.CollectAsync(t));
        await Collect("System/Application Data", 6, t => RegistryCollector.CollectAsync(t));
        await Collect("Steam Downloads", 7, t => SteamDownloadsCollector.CollectAsync(t));
        await Collect("Выбранный диск", 8, async t => (await DriveFileCollector.CollectAsync(root, AllaRel.Reports.AnalysisRules.Default, progress, t).ConfigureAwait(true)).Result);
        await Collect("Корзина выбранных дисков", 9, t => RecycleBinCollector.CollectAsync(driveScan.Roots, t));
        await Collect("Журналы Windows", 10, t => EventJournalCollector.CollectAsync(t));
        await Collect("История запусков", 11, t => LaunchHistoryCollector.CollectAsync(t));
        // Steam accounts bypass Collect, so a failure here is not turned into a warning and ends
        // the scan.
        var steamCategory = "Steam";
        categories.Add(steamCategory);
        progress.Report(new ScanProgress(12, 14, steamCategory));
        var steamResult = await Task.Run(() =>
            SteamAccountsCollector.CollectFromInstallations(
                driveScan.SteamInstallations, token, null)).ConfigureAwait(true);
        // Merged as Collect merges, so an account found earlier is not added twice.
        Merge(steamResult);
        await Collect("История браузеров", 13, t => BrowserCollector.CollectAsync(t));
        // Reached only when no step has thrown, so a returned live report always has completed set
        // to true.
        completed = true;
        report = new InspectionReport(Version, root, DateTimeOffset.Now,
            categories, rows, warnings, completed, 0, null);
        // Rules are loaded after the report exists, and cancellation during loading still discards
        // the scan.
        store = await AllaRel.Reports.AnalysisRuleStore.LoadAsync(
                AllaRel.Reports.AnalysisRulePaths.Development(), token)
            .ConfigureAwait(true);
        // Analysis runs on the thread pool through AnalyzeCurrent, which reads the report and
        // store captured above.
        var assessment = await Task.Run(AnalyzeCurrent).ConfigureAwait(true);
        AppLog.Info("scan finished with " + assessment.ReviewItemCount + " cases");
        progress.Report(new ScanProgress(14, 14, "Готово"));
        return report with { Analysis = assessment };

        // Called only after report and store have both been assigned.
        AnalysisAssessment AnalyzeCurrent() =>
            AllaRel.Reports.AnalysisEngine.Analyze(
                report, store.Current, null);
    }

    /// <summary>
    /// Builds a report from invented data for exercising the interface. A complete value of false
    /// adds a "stopped" warning and marks the report incomplete. A suspicious value of false leaves
    /// only the three neutral rows.
    /// </summary>
    internal static InspectionReport FixtureReport(bool complete = true, bool suspicious = true)
    {
        var now = DateTimeOffset.UtcNow;
        var rows = new List<Finding> {
            new("Процессы", "process", "cs2.exe", "Искусственный снимок для проверки интерфейса.", @"C:\Fixture\cs2.exe", Timestamp: now),
            new("Steam", "steam-account", "Тестовый профиль", "Искусственная запись профиля.",
                Url: "https://steamcommunity.com/profiles/76561198000000001", Timestamp: now),
            new("Выбранный диск", "drive-summary", "Охват выбранного диска",
                "Тестовые данные: 28 412 файлов, 1 240 папок. Реальный диск не проверялся.", @"C:\Fixture")
        };
        // These three rows give the analysis a cleared log, a past launch and a browser keyword to
        // turn into cases.
        if (suspicious)
        {
            rows.Add(new("Журналы Windows", "log-cleared", "Очистка журнала Security",
                "Искусственный пример: Security, событие 1102. Очистка сама по себе не доказывает читы.",
                Timestamp: now.AddHours(-2)));
            rows.Add(new("История запусков", "process-start", "osiris.exe",
                "Искусственный пример: запуск в известном сеансе CS2; файл сейчас недоступен.",
                @"E:\Fixture\osiris.exe", Timestamp: now.AddHours(-3)));
            rows.Add(new("История браузеров", "browser-keyword", "Совпадение: cheat · example.test",
                "Искусственный пример поиска по словарю. Сам запрос не доказывает загрузку или запуск.",
                Timestamp: now.AddDays(-1)));
        }
        var report = new InspectionReport(Version, "fixture-local-only", now, new[] { "Тестовые данные" }, rows,
            complete ? Array.Empty<string>() : new[] { "Тестовая проверка остановлена." }, complete, 0, null);
        // Analyzed with null rules, so a caller that needs rule-based cases must analyze again, as
        // RunCoreAsync does.
        return report with { Analysis = AllaRel.Reports.AnalysisEngine.Analyze(report, null, null) };
    }
}

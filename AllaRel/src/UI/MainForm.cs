/*
 * The checker's window. It offers the drives a check may walk, runs the one-click check through
 * ScanCoordinator with progress and a stop button, checks a chosen folder or file on its own and
 * joins that result to the shown report, and saves the report as HTML or JSON. The result shows the
 * verdict, the reasons, the Steam profiles, the findings and the limitations, with the warnings of
 * the rules and dictionary files. In fixture mode the check is synthetic and reads nothing on the
 * machine, and FixtureSmokeAsync runs it as a click would and writes both reports.
 */
using System.Text;
using AllaRel.Reports;

namespace AllaRel.UI;

public sealed class MainForm : Form
{
    /// <summary>
    /// Fixed at construction. It selects the synthetic check, the fixture rule store and the single
    /// placeholder drive entry instead of real drive enumeration.
    /// </summary>
    private readonly bool testMode;
    /// <summary>
    /// Filled in the same order as the items of drives in live mode, so drives.SelectedIndex
    /// indexes straight into it. In test mode it stays empty.
    /// </summary>
    private readonly List<DriveDevice> roots = [];
    private readonly ComboBox drives = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    private readonly Button start = new() { Text = "Начать проверку", AutoSize = true };
    private readonly Button stop = new() { Text = "Остановить", AutoSize = true, Enabled = false };
    private readonly Button folder = new() { Text = "Проверить папку…", AutoSize = true };
    private readonly Button file = new() { Text = "Проверить файл…", AutoSize = true };
    private readonly Button save = new() { Text = "Сохранить отчёт…", AutoSize = true, Enabled = false };
    /// <summary>
    /// The 12 here is only a starting value; each progress step replaces Maximum with that step's
    /// Total.
    /// </summary>
    private readonly ProgressBar bar = new() { Dock = DockStyle.Top, Height = 18, Maximum = 12 };
    private readonly Label status = new() { Dock = DockStyle.Top, Height = 28, Text = "Выберите диск и начните проверку. Файлы не изменяются и никуда не отправляются." };
    private readonly Label verdict = new() { Dock = DockStyle.Top, Height = 44, Text = "Проверка не проводилась" };
    private readonly TextBox details = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ListView findings = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    /// <summary>
    /// Null until a check finishes, and reset to null by a stopped one check. End enables the save
    /// button only while this is set.
    /// </summary>
    private InspectionReport? report;
    /// <summary>
    /// Non-null while a check or a join runs. StartAsync and JoinAsync return at once while it is
    /// set, so only one operation runs at a time. The stop button and FormClosing cancel it through
    /// this field.
    /// </summary>
    private CancellationTokenSource? running;

    public MainForm(bool testMode)
    {
        this.testMode = testMode;
        Text = "Читчекер QUATERIX" + (testMode ? " — тестовые данные" : "");
        ClientSize = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterScreen;
        verdict.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
        foreach (var (name, width) in new[] { ("Источник", 150), ("Запись", 200), ("Сведения", 470), ("Время", 150), ("Путь", 260) })
            findings.Columns.Add(name, width);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        split.Panel1.Controls.Add(details);
        split.Panel2.Controls.Add(findings);
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        tools.Controls.AddRange([new Label { Text = "Диск:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, drives, start, stop, folder, file, save]);
        // Docking is laid out from the last-added control. The top-docked items therefore stack as
        // tools, bar, status and verdict from the top down, and split fills the rest.
        Controls.AddRange([split, verdict, status, bar, tools]);
        if (testMode)
            drives.Items.Add("Тестовые данные: диски не читаются");
        else
        {
            try
            {
                // A read error recognised by IsReadError leaves the list empty and puts the reason
                // in status. Any other exception propagates out of the constructor.
                roots.AddRange(DriveScanner.Enumerate(CancellationToken.None).Roots);
                foreach (var root in roots) drives.Items.Add($"{root.Letter} · {root.Label} · {root.Kind} · {root.Format} · {root.FreeSpace} свободно");
            }
            catch (Exception error) when (CollectorSupport.IsReadError(error)) { status.Text = "Список дисков недоступен: " + CollectorSupport.Error(error); }
        }
        // With no entries, SelectedIndex stays -1, and StartAsync then asks the user to choose a
        // drive.
        if (drives.Items.Count > 0) drives.SelectedIndex = 0;
        start.Click += async (_, _) => await StartAsync();
        // Stop only requests cancellation; the running method itself restores the controls through
        // End.
        stop.Click += (_, _) => running?.Cancel();
        folder.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = "Папка для проверки: только метаданные файлов и совпадения со словарём" };
            if (dialog.ShowDialog(this) == DialogResult.OK) await CheckFolderAsync(dialog.SelectedPath);
        };
        file.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Программы и драйверы (*.exe;*.dll;*.sys)|*.exe;*.dll;*.sys|Все файлы (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK) await CheckFileAsync(dialog.FileName);
        };
        save.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "Отчёт HTML (*.html)|*.html|Отчёт JSON (*.json)|*.json", FileName = "quaterix-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") };
            if (dialog.ShowDialog(this) == DialogResult.OK) SaveReport(dialog.FileName);
        };
        // Closing the window cancels a running check without waiting for it to finish.
        FormClosing += (_, _) => running?.Cancel();
    }

    /// <summary>The shown report, null before a result or after a stopped check.</summary>
    internal InspectionReport? Report => report;

    /// <summary>
    /// The current status line, which the tests read to check refusal messages.
    /// </summary>
    internal string Status => status.Text;

    /// <summary>
    /// The one-click check: the chosen drive, or the synthetic report in fixture mode. A stopped
    /// check keeps no report, because sources it didn't read are not checked.
    /// </summary>
    internal async Task StartAsync()
    {
        // Re-entry guard: a click while another check or join runs does nothing.
        if (running is not null) return;
        // In live mode, an index of -1 or one past the end of roots gives an empty root, which the
        // next line turns into a prompt to pick a drive.
        string root = testMode ? "fixture-local-only" : drives.SelectedIndex >= 0 && drives.SelectedIndex < roots.Count ? roots[drives.SelectedIndex].Root : "";
        if (root.Length == 0) { status.Text = "Выберите диск из списка."; return; }
        // Begin sets running and disables the controls. The using disposes the token source when
        // the method returns, after End in finally has already cleared running.
        using var cancel = Begin("Проверка запущена…");
        var progress = new Progress<ScanProgress>(step =>
        {
            // Math.Max(1, …) keeps Maximum positive when a step reports a total of 0. Value is
            // clamped into range because ProgressBar rejects out-of-range values; for example,
            // Completed 15 with Total 12 shows 12.
            bar.Maximum = Math.Max(1, step.Total);
            bar.Value = Math.Min(Math.Max(0, step.Completed), bar.Maximum);
            status.Text = step.Detail.Length == 0 ? step.Stage : step.Stage + ": " + step.Detail;
        });
        try
        {
            // The dictionary is reloaded from disk before each live check, so an edited dictionary
            // file takes effect on the next click.
            if (!testMode) CheatNameCatalog.ReloadLocal();
            var result = await ScanCoordinator.RunAsync(root, progress, cancel.Token, testMode);
            // A stop that arrives after RunAsync has returned still discards the result by jumping
            // to the stopped branch.
            cancel.Token.ThrowIfCancellationRequested();
            // The report is shown with the Analysis that RunAsync attached; the rule store loaded
            // here only adds its warning line.
            ShowReport(result, await RulesAsync(cancel.Token));
            status.Text = testMode ? "Тестовая проверка завершена: показаны искусственные данные." : "Проверка завершена.";
        }
        catch (OperationCanceledException)
        {
            // With report cleared, End leaves the save button disabled, so a partial scan cannot
            // be saved.
            report = null;
            verdict.Text = "Проверка остановлена";
            findings.Items.Clear();
            details.Text = "Проверка остановлена пользователем. Отчёт не сохраняется: непросмотренные источники не считаются проверенными.";
            status.Text = "Проверка остановлена.";
        }
        catch (Exception error) when (CollectorSupport.IsReadError(error) || error is InvalidOperationException)
        {
            // Only read errors and InvalidOperationException are caught here. The previously shown
            // report stays on screen and stays saveable.
            status.Text = "Проверка не завершена: " + error.Message;
        }
        finally { End(); }
    }

    /// <summary>The folder check: recent files and dictionary names in the chosen folder.</summary>
    internal Task CheckFolderAsync(string path) => JoinAsync("Проверка папки…", async token =>
        [await FolderActivityCollector.CollectAsync(path, token), await DictionaryFileCollector.CollectAsync(path, token)]);

    /// <summary>The file check: SHA-256 and signature of one EXE, DLL or SYS.</summary>
    internal Task CheckFileAsync(string path) => JoinAsync("Проверка файла…", async token => [await FileInspector.InspectAsync(path, token)]);

    /// <summary>
    /// Joins a folder or file result to the shown report, or to a new one, and analyses it again
    /// with the rules beside the exe. A refused file (other extension, too large) is a message.
    /// </summary>
    private async Task JoinAsync(string text, Func<CancellationToken, Task<CollectionResult[]>> check)
    {
        if (running is not null) return;
        using var cancel = Begin(text);
        try
        {
            var results = await check(cancel.Token);
            // With no shown report, a fresh one is started with a new GUID, the current time and
            // empty categories, findings and warnings. Any further constructor parameters keep
            // their defaults.
            var current = report ?? new InspectionReport(ScanCoordinator.Version, Guid.NewGuid().ToString("N"), DateTimeOffset.Now, [], [], []);
            // Categories are deduplicated, but findings and warnings are appended as they are.
            // Checking the same folder twice therefore lists its findings twice under one
            // category.
            current = current with
            {
                SelectedCategories = current.SelectedCategories.Concat(results.Select(r => r.Category)).Distinct().ToArray(),
                Findings = current.Findings.Concat(results.SelectMany(r => r.Findings)).ToArray(),
                Warnings = current.Warnings.Concat(results.SelectMany(r => r.Warnings)).ToArray()
            };
            var rules = await RulesAsync(cancel.Token);
            // Analysis is recomputed over the merged report and replaces any earlier verdict,
            // including the one from a full scan.
            ShowReport(current with { Analysis = AnalysisEngine.Analyze(current, rules.Current, null) }, rules);
            status.Text = "Результат добавлен к отчёту: " + string.Join(", ", results.Select(r => r.Category)) + ".";
        }
        catch (OperationCanceledException) { status.Text = "Проверка остановлена; отчёт не изменён."; }
        catch (InvalidOperationException error) { status.Text = error.Message; }
        catch (Exception error) when (CollectorSupport.IsReadError(error)) { status.Text = "Не удалось прочитать: " + CollectorSupport.Error(error) + "."; }
        finally { End(); }
    }

    /// <summary>Writes the shown report as JSON for a .json path, else as HTML, in UTF-8.</summary>
    internal void SaveReport(string path)
    {
        // Without a report nothing is written and status is left unchanged.
        if (report is null) return;
        try
        {
            // The extension test ignores case, so "x.JSON" gives JSON, while any other extension,
            // or none, gives HTML. UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase) ? ReportWriter.Json(report) : ReportWriter.Html(report), new UTF8Encoding(false));
            status.Text = "Отчёт сохранён: " + path;
        }
        catch (Exception error) when (CollectorSupport.IsReadError(error)) { status.Text = "Отчёт не сохранён: " + CollectorSupport.Error(error) + "."; }
    }

    /// <summary>Runs the check as a click does and writes report.html and report.json into output.</summary>
    public async Task FixtureSmokeAsync(string output)
    {
        // StartAsync handles its own errors and only sets status, so failure is detected by the
        // missing analysis afterwards, with status used as the message.
        await StartAsync();
        if (report?.Analysis is null) throw new InvalidOperationException("Тестовая проверка не дала отчёта: " + status.Text);
        Directory.CreateDirectory(output);
        foreach (var name in new[] { "report.html", "report.json" })
        {
            SaveReport(Path.Combine(output, name));
            // SaveReport turns write errors into status text, so the file's existence is the only
            // signal of success.
            if (!File.Exists(Path.Combine(output, name))) throw new IOException(status.Text);
        }
    }

    /// <summary>
    /// In fixture mode the rules are built in memory; otherwise they are loaded from the
    /// development rule paths, honouring cancellation.
    /// </summary>
    private async Task<AnalysisRuleStore> RulesAsync(CancellationToken token)
        => testMode ? AnalysisRuleStore.CreateForFixture() : await AnalysisRuleStore.LoadAsync(AnalysisRulePaths.Development(), token);

    private CancellationTokenSource Begin(string text)
    {
        running = new CancellationTokenSource();
        status.Text = text;
        bar.Value = 0;
        // Save is disabled as well, so a report cannot be written while it may be replaced.
        foreach (var control in new Control[] { drives, start, folder, file, save }) control.Enabled = false;
        stop.Enabled = true;
        return running;
    }

    private void End()
    {
        // Clearing running first is what lets the next StartAsync or JoinAsync proceed.
        running = null;
        foreach (var control in new Control[] { drives, start, folder, file }) control.Enabled = true;
        // Save becomes available only when a report is shown, which rules it out after a stopped
        // or failed first check.
        save.Enabled = report is not null;
        stop.Enabled = false;
    }

    private void ShowReport(InspectionReport shown, AnalysisRuleStore rules)
    {
        // Assigned before anything is drawn, so Report and SaveReport see the newly shown result.
        report = shown;
        var analysis = shown.Analysis;
        verdict.Text = analysis?.Verdict ?? "анализ не завершён";
        // Verdicts[2] is shown in green, Verdicts[0] in red, and every other verdict, or a missing
        // analysis, in orange.
        verdict.ForeColor = analysis?.Verdict == AnalysisEngine.Verdicts[2] ? Color.DarkGreen : analysis?.Verdict == AnalysisEngine.Verdicts[0] ? Color.DarkRed : Color.DarkOrange;
        var text = new StringBuilder();
        // A null summary appends just a line break.
        text.AppendLine(analysis?.Summary).AppendLine("Проверено: " + string.Join(" · ", shown.SelectedCategories));
        // Only warnings that are set are printed: the rule store's and the dictionary's, each at
        // most once.
        foreach (var warning in new[] { rules.Warning, CheatNameCatalog.Warning }.Where(w => w is not null)) text.AppendLine("Настройки анализа: " + warning);
        text.AppendLine().AppendLine("Основания результата:");
        if (analysis is null || analysis.Reasons.Count == 0) text.AppendLine("  В просмотренных данных оснований по настроенным правилам не найдено.");
        foreach (var reason in analysis?.Reasons ?? [])
            text.AppendLine("• " + reason.Title).AppendLine("  " + reason.Evidence).AppendLine("  " + reason.Explanation).AppendLine("  Альтернатива: " + reason.Alternative).AppendLine("  Что проверить: " + reason.NextStep);
        text.AppendLine().AppendLine("Steam-профили:");
        if (analysis?.SteamProfiles is not { Count: > 0 }) text.AppendLine("  В доступных источниках профили не найдены.");
        foreach (var profile in analysis?.SteamProfiles ?? []) text.AppendLine("• " + profile.Name + " · " + profile.Url);
        text.AppendLine().AppendLine("Охват и ограничения:");
        // Without an analysis, the report's own warnings stand in for the limitations.
        foreach (var limitation in analysis?.Limitations ?? shown.Warnings) text.AppendLine("• " + limitation);
        details.Text = text.ToString();
        findings.BeginUpdate();
        findings.Items.Clear();
        foreach (var finding in shown.Findings)
            findings.Items.Add(new ListViewItem([finding.Category, finding.Title, finding.Detail, finding.Timestamp?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz") ?? "", finding.Path ?? finding.Url ?? ""]));
        findings.EndUpdate();
    }
}

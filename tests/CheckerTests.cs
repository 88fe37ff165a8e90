/*
 * Tests the checker end to end and part by part with xUnit: the window's smoke pass and its folder
 * and file checks, a live scan of the first drive, report writing with user-folder redaction,
 * verdicts, the rule and dictionary files, and each collector and binary parser. Window tests post
 * a MainForm onto one shared message-loop thread and block the test thread until the job ends.
 * Tests that touch the current user's registry or the shipped dictionary file restore them in
 * finally blocks. Parallelisation is off for the assembly, so tests sharing these, or the UI
 * thread, never overlap. Each test instance owns a fresh temp folder that Dispose deletes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using AllaRel;
using AllaRel.Reports;
using AllaRel.UI;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The checker's jobs through its window and its scan, then the rules and collectors they rest on.</summary>
public sealed class CheckerTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own uniquely named folder.
    /// </summary>
    private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quaterix-checker-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete also removes the Steam folders, copies and reports that tests write
    /// here.
    /// </summary>
    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// The one thread with a message loop that every window of the tests lives on: Mono's Windows
    /// Forms serves one such thread per process.
    /// </summary>
    internal static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        // Assigned on the new thread, which owns the message loop the context posts to.
        SynchronizationContext? context = null;
        // The factory waits on this before returning; without it, context could still be null when
        // the factory returns.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            // Running an ApplicationContext with no main form keeps the loop alive after each
            // test's form closes. As a background thread, it does not hold the process open.
            Application.Run(new ApplicationContext());
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    /// <summary>Runs a job in a shown window, as Program runs the smoke pass, and closes it.</summary>
    private static void InWindow(bool testMode, Func<MainForm, Task> job)
    {
        // Carries the job's outcome, including assertion failures, from the UI thread back to the
        // test thread.
        var done = new TaskCompletionSource<bool>();
        // The form is created on the UI thread because a form must live on the thread that runs
        // its messages.
        Ui.Value.Post(_ =>
        {
            var form = new MainForm(testMode);
            form.Shown += async (_, _) =>
            {
                // The awaits inside the job resume on the UI context, so the form is only touched
                // from its own thread.
                try { await job(form); done.SetResult(true); }
                catch (Exception exception) { done.SetException(exception); }
                finally { form.Close(); form.Dispose(); }
            };
            form.Show();
        }, null);
        // Blocking here cannot deadlock, because nothing the job awaits needs this thread; any
        // exception stored in done is rethrown here.
        done.Task.GetAwaiter().GetResult();
    }

    [Fact]
    public void Window_FixtureSmoke_WritesBothReportsWithTheFixtureVerdict()
    {
        string output = Path.Combine(temp, "smoke");
        InWindow(true, form => form.FixtureSmokeAsync(output));
        // The HTML is decoded first, so the check holds even if the writer encodes characters as
        // entities.
        Assert.Contains("<h1>подозрительно</h1>", WebUtility.HtmlDecode(File.ReadAllText(Path.Combine(output, "report.html"))));
        Assert.Contains("\"Verdict\": \"подозрительно\"", File.ReadAllText(Path.Combine(output, "report.json")));
    }

    [Fact]
    public async Task LiveScan_OfADrive_AttachesAnalysisOverAllTwelveSteps_AndStopsOnCancel()
    {
        // Scans the first drive the scanner lists, whatever it holds.
        string root = DriveScanner.Enumerate(CancellationToken.None).Roots[0].Root;
        var steps = new List<ScanProgress>();
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The Run value is written with a quoted path and an argument. The expected finding path
        // strips both, so "C:\Tool\a.exe" -x becomes C:\Tool\a.exe.
        using (var run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("quaterix-test", "\"C:\\Tool\\a.exe\" -x");
        InspectionReport report;
        try { report = await ScanCoordinator.RunAsync(root, new SynchronousProgress(steps), CancellationToken.None); }
        finally { using var run = Registry.CurrentUser.CreateSubKey(Run); run.DeleteValue("quaterix-test", false); }
        Assert.Equal(@"C:\Tool\a.exe", Assert.Single(report.Findings, f => f.Kind == "autorun-metadata" && f.Title == "quaterix-test").Path);
        Assert.NotNull(report.Analysis);
        Assert.True(report.Completed);
        Assert.Equal(0, report.OmittedRecords);
        // Twelve categories in step order, matching the twelve steps the window's progress bar
        // starts from.
        Assert.Equal(["Процессы", "Process Preload", "Windows Prefetch", "Источники файлов", "System/Application Data", "Steam Downloads", "Выбранный диск", "Корзина выбранных дисков", "Журналы Windows", "История запусков", "Steam", "История браузеров"], report.SelectedCategories);
        Assert.Contains(report.Findings, f => f.Kind == "drive-summary" && f.Path == root);
        Assert.Equal("Готово", steps.Last().Stage);
        using var stopped = new CancellationTokenSource();
        // A token that is already cancelled must make RunAsync throw; ThrowsAny also accepts
        // TaskCanceledException.
        stopped.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ScanCoordinator.RunAsync(root, new SynchronousProgress(steps), stopped.Token));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this records each report at once on the reporting thread. The lock
    /// lets reports arrive from any thread.
    /// </summary>
    private sealed class SynchronousProgress(List<ScanProgress> steps) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) { lock (steps) steps.Add(value); }
    }

    [Fact]
    public void Window_FolderCheck_FindsADictionaryNameAndARecentFile()
    {
        string folder = Directory.CreateDirectory(Path.Combine(temp, "games", "configs")).FullName;
        File.WriteAllText(Path.Combine(folder, "neverlose.cfg"), "x");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
        // Live mode, so the real collectors and the shipped rules produce the verdict.
        InWindow(false, async form =>
        {
            await form.CheckFolderAsync(folder);
            var report = form.Report!;
            Assert.Contains(report.Findings, f => f.Kind == "dictionary-file" && f.Title == "neverlose.cfg");
            // notes.txt matches no dictionary name and shows up only as recent-file metadata.
            Assert.Contains(report.Findings, f => f.Kind == "file-metadata" && f.Title == "notes.txt");
            Assert.Equal("подозрительно", report.Analysis!.Verdict);
        });
    }

    [Fact]
    public void Window_FileCheck_GivesTheSha256_AndRefusesOtherFilesWithAMessage()
    {
        string program = Path.Combine(temp, "tool.exe"), text = Path.Combine(temp, "notes.txt");
        // Bytes that start with MZ but are not a real program; the expected digest is computed
        // independently as lowercase hex.
        File.WriteAllBytes(program, Encoding.ASCII.GetBytes("MZ not really a program"));
        File.WriteAllText(text, "x");
        string expected;
        using (var sha = SHA256.Create()) expected = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(program))).Replace("-", "").ToLowerInvariant();
        InWindow(false, async form =>
        {
            await form.CheckFileAsync(program);
            Assert.Contains(form.Report!.Findings, f => f.Kind == "sha256" && f.Sha256 == expected && f.Path == program);
            // A .txt is refused with a status message, and the report still holds exactly one
            // sha256 finding.
            await form.CheckFileAsync(text);
            Assert.Equal("Выберите EXE, DLL или SYS.", form.Status);
            Assert.Single(form.Report!.Findings, f => f.Kind == "sha256");
        });
    }

    [Fact]
    public void Reports_HtmlAndJson_KeepTheVerdictAndRedactTheUserFolder()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var fixture = ScanCoordinator.FixtureReport();
        // Adds a finding whose path lies under the user profile. Both outputs must show
        // %USERPROFILE% instead of the real folder.
        var report = fixture with { Findings = [.. fixture.Findings, new("Файл", "sha256", "x.exe", "Файл пользователя.", Path.Combine(home, "Downloads", "x.exe"))] };
        report = report with { Analysis = AnalysisEngine.Analyze(report) };
        foreach (string saved in new[] { WebUtility.HtmlDecode(ReportWriter.Html(report)), ReportWriter.Json(report) })
        {
            Assert.Contains(report.Analysis!.Verdict, saved);
            Assert.Contains("%USERPROFILE%", saved);
            Assert.DoesNotContain(Path.Combine(home, "Downloads"), saved);
        }
    }

    [Fact]
    public void Analysis_OfAFullReportWithNothingToReview_IsClean_AndNotWhenRecordsWereOmitted()
    {
        // The final true marks the report as completed. A single process finding then gives the
        // clean verdict.
        var report = new InspectionReport(ScanCoordinator.Version, "test", DateTimeOffset.Now, ["Процессы"],
            [new("Процессы", "process", "bash", "Активен при снимке.", "/bin/bash")], [], true);
        Assert.Equal("вроде чисто", AnalysisEngine.Analyze(report).Verdict);
        // Three omitted records are enough to turn the same report into "analysis not completed".
        Assert.Equal("анализ не завершён", AnalysisEngine.Analyze(report with { OmittedRecords = 3 }).Verdict);
    }

    [Fact]
    public async Task Rules_ShippedFileIsAccepted_AndARejectedOneKeepsThePreviousRulesWithAWarning()
    {
        var store = await AnalysisRuleStore.LoadAsync(AnalysisRulePaths.Development(), CancellationToken.None);
        Assert.Null(store.Warning);
        Assert.Contains("osiris", store.Current.ReviewNames);
        string rejected = Path.Combine(temp, "rules.json");
        // A rule file the store refuses; after the failed Reload, MaximumReasons stays 40 rather
        // than the file's 5.
        File.WriteAllText(rejected, "{\"MaximumReasons\": 5, \"ReviewNames\": [\"Not Allowed!\"], \"KnownFiles\": []}");
        Assert.False(store.Reload(rejected));
        Assert.NotNull(store.Warning);
        Assert.Equal(40, store.Current.MaximumReasons);
    }

    [Fact]
    public void Dictionary_ShippedFileLoads_AndMatchesAnAliasButNotAUserFolder_AndABadSchemaVersionKeepsIt()
    {
        CheatNameCatalog.ReloadLocal();
        Assert.Null(CheatNameCatalog.Warning);
        Assert.Equal("2026.12-local", CheatNameCatalog.Current.Version);
        Assert.Equal("Neverlose", CheatNameCatalog.Current.MatchPath(@"D:\Games\neverlose\loader.exe")?.Family);
        // The alias appears as a user-folder name here, and it must not match.
        Assert.Null(CheatNameCatalog.Current.MatchPath(@"C:\Users\aimware\notes.txt"));
        string local = Path.Combine(AppContext.BaseDirectory, "cheat-name-dictionary.json"), shipped = File.ReadAllText(local);
        // The file is restored in finally before the assertions run, so later tests load the
        // shipped dictionary. The catalog must keep the last accepted version.
        try { File.WriteAllText(local, shipped.Replace("\"SchemaVersion\": 1,", "\"SchemaVersion\": 1.5,")); CheatNameCatalog.ReloadLocal(); }
        finally { File.WriteAllText(local, shipped); }
        Assert.Equal("Словарь не принят; используется последняя корректная версия.", CheatNameCatalog.Warning);
        Assert.Equal("2026.12-local", CheatNameCatalog.Current.Version);
    }

    [Fact]
    public async Task Processes_TheRunningTestHostIsListedWithItsImage()
    {
        // The test host's own image, which must be listed with a start time.
        string image = Process.GetCurrentProcess().MainModule!.FileName!;
        var result = await ProcessCollector.CollectAsync(CancellationToken.None);
        Assert.Contains(result.Findings, f => f.Kind == "process" && f.Path == image && f.Timestamp is not null);
    }

    [Fact]
    public async Task GameModules_AreListedForARunningCs2_AndMissingWithout()
    {
        // Assumes no CS2 process runs on the test machine before this point.
        Assert.Contains("CS2 не запущена: перечень модулей игры не получен.", (await GameModuleCollector.CollectAsync(CancellationToken.None)).Warnings);
        string game = Path.Combine(temp, "cs2");
        // Copies /bin/sleep under the name cs2, marks it executable, and runs it for 30 seconds;
        // it is killed in finally.
        File.Copy("/bin/sleep", game);
        File.SetAttributes(game, FileAttributes.Normal);
        Process.Start("chmod", "+x \"" + game + "\"")!.WaitForExit();
        using var cs2 = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false })!;
        try
        {
            // Gives the process time to load its libraries before the modules are listed.
            Thread.Sleep(500);
            var result = await GameModuleCollector.CollectAsync(CancellationToken.None);
            Assert.Contains(result.Findings, f => f.Kind == "cs2-module" && f.Title.StartsWith("libc"));
        }
        finally { cs2.Kill(); }
    }

    [Fact]
    public void SteamAccounts_FromLoginUsersAndUserdata_OnePerAccount_InvalidIdsIgnored_AMalformedFileIsSkippedWithAWarning()
    {
        string steam = WriteSteam();
        string broken = Path.Combine(temp, "Broken");
        Directory.CreateDirectory(Path.Combine(broken, "userdata", "77"));
        Directory.CreateDirectory(Path.Combine(broken, "config"));
        // A truncated loginusers.vdf: its userdata/77 account is still listed, while the file is
        // skipped with a warning.
        File.WriteAllText(Path.Combine(broken, "config", "loginusers.vdf"), "\"users\" { \"76561198000000001\" {");
        var warnings = new List<string>();
        var result = SteamAccountsCollector.CollectFromInstallations([steam, broken], CancellationToken.None, warnings);
        // Userdata folders map to SteamID64 by adding 76561197960265728. 55 gives …783 and 77
        // gives …805, and 39734273 gives 76561198000000001, the login named Первый. Merging the
        // login with its folder leaves one finding per account, while 12345 and not-an-id are
        // ignored.
        Assert.Equal(["Steam 76561197960265783", "Steam 76561197960265805", "Steam: Первый"], result.Findings.Select(f => f.Title));
        Assert.Contains("userdata/39734273", result.Findings[2].Detail);
        Assert.Equal("https://steamcommunity.com/profiles/76561197960265783", result.Findings[0].Url);
        Assert.Contains("Steam: loginusers.vdf повреждён; пропущен.", warnings);
        WithSteamPath(broken, () =>
        {
            var scan = DriveScanner.Enumerate(CancellationToken.None);
            Assert.Equal("имя аккаунта не найдено", Assert.Single(scan.SteamInstallations, s => s.Path == broken).Username);
            Assert.Contains("loginusers.vdf повреждён", scan.Summary);
            return Task.CompletedTask;
        }).GetAwaiter().GetResult();
    }

    /// <summary>A Steam folder: two logins (one with an invalid id) and userdata for the first and a second account.</summary>
    private string WriteSteam()
    {
        string steam = Path.Combine(temp, "Steam");
        Directory.CreateDirectory(Path.Combine(steam, "config"));
        File.WriteAllText(Path.Combine(steam, "config", "loginusers.vdf"), "\"users\"\n{\n\t\"76561198000000001\"\n\t{\n\t\t\"AccountName\"\t\t\"first\"\n\t\t\"PersonaName\"\t\t\"Первый\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"Timestamp\"\t\t\"1765000000\"\n\t}\n\t\"12345\"\n\t{\n\t\t\"PersonaName\"\t\t\"invalid\"\n\t}\n}\n");
        foreach (string account in new[] { "39734273", "55", "not-an-id" }) Directory.CreateDirectory(Path.Combine(steam, "userdata", account));
        return steam;
    }

    /// <summary>Runs a job with HKCU's Steam path pointed at a folder, as Steam itself records it, and restores it.</summary>
    private static async Task WithSteamPath(string steam, Func<Task> job)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        // The current value is kept, then restored in finally, or deleted if there was none
        // before.
        object? previous = key.GetValue("SteamPath");
        key.SetValue("SteamPath", steam);
        try { await job(); }
        finally { if (previous is null) key.DeleteValue("SteamPath", false); else key.SetValue("SteamPath", previous); }
    }

    [Fact]
    public Task SteamPathInHkcu_IsFoundByTheDriveScanner_AndItsDownloadsAreListed()
    {
        string steam = WriteSteam();
        // The file sits in a subfolder of steamapps/downloading, so the walker must go below the
        // top level.
        string download = Path.Combine(Directory.CreateDirectory(Path.Combine(steam, "steamapps", "downloading", "730")).FullName, "pak01.vpk");
        File.WriteAllText(download, "x");
        return WithSteamPath(steam, async () =>
        {
            var found = Assert.Single(DriveScanner.Enumerate(CancellationToken.None).SteamInstallations, s => s.Path == steam);
            Assert.Equal("Первый", found.Username);
            var downloads = await SteamDownloadsCollector.CollectAsync(CancellationToken.None);
            Assert.Contains(downloads.Findings, f => f.Category == "Steam Downloads" && f.Kind == "file-metadata" && f.Path == download);
        });
    }

    [Fact]
    public void BrowserHistory_IsReadThroughSqlite_AndOnlyDictionaryMatchesAreKept()
    {
        // data/History: a Chromium history of 2026-12-01 with a search, a matching and a plain page and a download.
        string history = Path.Combine(temp, "History");
        // Works on a copy, so the data file beside the test assembly is never changed.
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(CheckerTests).Assembly.Location)!, "data", "History"), history);
        // A fixed "now", one day after the entries, keeps them inside the window whenever the test
        // runs.
        var result = BrowserCollector.CollectProfiles([new BrowserHistoryProfile("Chrome · профиль 1", history, false)], true, true, CancellationToken.None, new DateTimeOffset(2026, 12, 2, 0, 0, 0, TimeSpan.Zero));
        // Three findings but only two distinct titles; the plain page is dropped.
        Assert.Equal(["aimbot · example.test", "Neverlose · запись загрузки"], result.Findings.Select(f => f.Title).Distinct());
        Assert.Equal(3, result.Findings.Count);
    }

    [Fact]
    public void EventRecords_MapToLaunchesAndCs2Sessions_WrongSourcesAreRejected()
    {
        const string security = "Microsoft-Windows-Security-Auditing";
        var now = DateTimeOffset.UtcNow;
        string game = Path.Combine(temp, "cs2.exe"), tool = Path.Combine(temp, "osiris.exe");
        ExecutionEvent?[] events =
        [
            LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SecurityLog, security, 4688, [game, "0x10"], now.AddHours(-3), 1),
            LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SecurityLog, security, 4689, [game, "0x10"], now.AddHours(-1), 2),
            LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SecurityLog, security, 4688, [tool, "32"], now.AddHours(-2), 3),
            LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SysmonLog, "Microsoft-Windows-Sysmon", 1, [tool, "33", Guid.NewGuid().ToString()], now.AddHours(-2), 4)
        ];
        Assert.All(events, e => Assert.NotNull(e));
        // A Security event presented as coming from the Sysmon log yields null, as does an image
        // given without a folder.
        Assert.Null(LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SysmonLog, security, 4688, [tool, "32"], now));
        Assert.Null(LaunchHistoryCollector.ParseEvent(LaunchHistoryCollector.SecurityLog, security, 4688, ["osiris.exe", "32"], now));
        var findings = LaunchHistoryCollector.BuildFindings(events!, now);
        Assert.Contains(findings, f => f.Kind == "cs2-session");
        Assert.Contains(findings, f => f.Title == "osiris.exe" && f.Detail.StartsWith("Пересечение с известным интервалом CS2"));
    }

    [Fact]
    public void Prefetch_ParsesRunTimesInTheWindow_AndRejectsAWrongSize()
    {
        var now = DateTimeOffset.UtcNow;
        var data = new byte[320];
        // A header with version 30 at offset 0, "SCCA" at 4, the file size at 12 equal to the
        // 320-byte buffer, and the UTF-16 executable name at 16.
        BinaryPrimitives.WriteUInt32LittleEndian(data, 30);
        Encoding.ASCII.GetBytes("SCCA").CopyTo(data, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), (uint)data.Length);
        Encoding.Unicode.GetBytes("OSIRIS.EXE").CopyTo(data, 16);
        // Two run times: one an hour ago and one 60 days ago. Only the first falls inside the
        // window, so exactly one run time is expected.
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(128), now.AddHours(-1).UtcDateTime.ToFileTimeUtc());
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(136), now.AddDays(-60).UtcDateTime.ToFileTimeUtc());
        Assert.True(ExecutionArtifactsCollector.TryParsePrefetch(ExecutionArtifactsCollector.DecodePrefetchBytes(data), now, out var evidence));
        Assert.Equal("OSIRIS.EXE", evidence!.Executable);
        Assert.Single(evidence.RunTimes);
        // The header now claims 400 bytes for a 320-byte buffer, so parsing must fail.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), 400);
        Assert.False(ExecutionArtifactsCollector.TryParsePrefetch(data, now, out _));
    }

    [Fact]
    public void RecycleBinIndex_BothVersionsParse_AndATruncatedFileIsRejected()
    {
        // Builds a Recycle Bin index record: version at 0, original size at 8, deletion FILETIME
        // at 16. Version 2 adds a character count including the terminator at 24, with the name at
        // 28; version 1 puts the name at 24 in a 520-byte field.
        byte[] Index(int version, string path, int nameBytes)
        {
            var data = new byte[24 + (version == 2 ? 4 : 0) + nameBytes];
            BinaryPrimitives.WriteInt64LittleEndian(data, version);
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(8), 4096);
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(16), new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
            if (version == 2) BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(24), path.Length + 1);
            Encoding.Unicode.GetBytes(path).CopyTo(data, version == 2 ? 28 : 24);
            return data;
        }
        var first = RecycleBinCollector.ParseIndex(Index(1, @"C:\Games\osiris.dll", 520));
        var second = RecycleBinCollector.ParseIndex(Index(2, @"D:\Tools\loader.exe", 40));
        Assert.Equal((1, 4096L, @"C:\Games\osiris.dll"), (first!.Version, first.OriginalSize, first.OriginalPath));
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), first.Deleted);
        Assert.Equal(@"D:\Tools\loader.exe", second!.OriginalPath);
        // "D:\Tools\loader.exe" has 19 characters, so the count is 20, or 40 bytes from offset 28.
        // Cutting the record to 50 bytes leaves only 22 of them, and parsing yields null.
        Assert.Null(RecycleBinCollector.ParseIndex(Index(2, @"D:\Tools\loader.exe", 40).AsSpan(0, 50)));
    }
}

/*
 * Runs the built setup program and its uninstaller as child processes in test mode and checks what
 * they leave on disk. Each test has its own temporary working directory, and the fixture folders
 * are resolved against it. The setup test installs, changes two files, installs again, and then
 * drives the consent window on the shared UI thread. The uninstall test needs a completed install
 * and the worker copy made by the launcher before it can try the worker with a wrong ticket and
 * then the issued one.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests;

/// <summary>The setup program and the uninstaller run as a user runs them, in their guarded test mode; the setup's consent window in process.</summary>
public sealed class InstallerTests : IDisposable
{
    private const string FixtureBase = @"C:\CS2Server\source\AllaRel\Installer\TestFixtures";
    private const string Shortcut = "Читчекер anticheat.example.lnk";
    private static readonly string Build = Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location)!;
    /// <summary>
    /// Goes four folders up from the test output and takes the name of the output folder's parent
    /// as the setup's configuration folder; for an output of tests/bin/Debug/net8.0 that name is
    /// Debug.
    /// </summary>
    private static readonly string Setup = Path.GetFullPath(Path.Combine(Build, "..", "..", "..", "..", "DalsaNo", "Setup", "bin", Path.GetFileName(Path.GetDirectoryName(Build))!, "net48", "QUATERIX-Checker-Setup.exe"));
    /// <summary>The working directory: under Mono the fixture base is one folder name below it.</summary>
    private readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quaterix-installer-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Deletes the working directory recursively, which also removes the fixture folders the
    /// programs created under it.
    /// </summary>
    public void Dispose() => Directory.Delete(work, true);

    /// <summary>
    /// On Windows, Path.Combine returns the rooted FixtureBase unchanged, but elsewhere it is not
    /// rooted and becomes one oddly named folder inside work.
    /// </summary>
    private string Fixtures => Path.Combine(work, FixtureBase);

    private string Root => Path.Combine(Fixtures, "install");

    /// <summary>Starts a program in test mode and returns its exit code; Mono runs the .exe here.</summary>
    private Process Start(string program, params string[] arguments)
    {
        bool windows = Path.DirectorySeparatorChar == '\\';
        // Off Windows, mono gets the program as its first argument; each argument is wrapped in
        // double quotes so that paths with spaces stay whole.
        var start = new ProcessStartInfo(windows ? program : "mono", string.Join(" ", (windows ? arguments : [program, .. arguments]).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, WorkingDirectory = work };
        // The programs under test read this variable to switch into test mode.
        start.EnvironmentVariables["QUATERIX_CHECKER_TEST"] = "1";
        // Returns the running process without waiting; Run does the waiting.
        return Process.Start(start)!;
    }

    private int Run(string program, params string[] arguments)
    {
        using var process = Start(program, arguments);
        // Fails the test if the program is still running after two minutes rather than hanging.
        Assert.True(process.WaitForExit(120_000));
        return process.ExitCode;
    }

    private static string Sha(string path)
    {
        using var sha = SHA256.Create();
        // Lowercase hex without separators, the form the manifest stores hashes in.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void Setup_TestMode_InstallsWithManifestAndShortcuts_AndAnUpdateKeepsTheUsersChanges()
    {
        Assert.Equal(0, Run(Setup, "--test-install-root", FixtureBase + "/install"));
        Assert.Contains("\"Success\":true", File.ReadAllText(Path.Combine(Fixtures, "install-result.json")));
        string manifest = File.ReadAllText(Path.Combine(Root, ".quaterix-install-manifest.json"));
        foreach (string program in new[] { "QUATERIX-Checker.exe", "QUATERIX-Checker-Uninstall.exe" })
            Assert.Contains("\"Path\":\"" + program + "\",\"Sha256\":\"" + Sha(Path.Combine(Root, program)) + "\"", manifest);
        foreach (string link in new[] { Path.Combine(Fixtures, "fixture-desktop", Shortcut), Path.Combine(Fixtures, "fixture-startmenu", "QUATERIX", Shortcut) })
            Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes(Path.Combine(Root, "QUATERIX-Checker.exe"))), BitConverter.ToString(File.ReadAllBytes(link)));

        string rules = Path.Combine(Root, "analysis-rules.json");
        File.AppendAllText(rules, "// изменено пользователем\n");
        File.WriteAllText(Path.Combine(Root, "report.html"), "отчёт");
        // A second install acts as an update over the edited rules file and a file the installer
        // never wrote.
        Assert.Equal(0, Run(Setup, "--test-install-root", FixtureBase + "/install"));
        Assert.EndsWith("// изменено пользователем\n", File.ReadAllText(rules));
        Assert.Equal("отчёт", File.ReadAllText(Path.Combine(Root, "report.html")));
        // Once the user has edited the rules file, the manifest no longer claims it.
        Assert.DoesNotContain("\"Path\":\"analysis-rules.json\"", File.ReadAllText(Path.Combine(Root, ".quaterix-install-manifest.json")));

        // Отмена, and Escape through it, close the consent window without installing.
        var closed = new TaskCompletionSource<bool>();
        CheckerTests.Ui.Value.Post(_ =>
        {
            var form = new DalsaNo.SetupForm(DalsaNo.InstallSettings.Create(null), () => closed.TrySetResult(false));
            // Records whether Cancel disposed the form; if the form's callback fired first, the
            // result is false and the assertion fails.
            form.Shown += (_, _) => { form.CancelButton.PerformClick(); closed.TrySetResult(form.IsDisposed); form.Dispose(); };
            form.Show();
        }, null);
        Assert.True(closed.Task.GetAwaiter().GetResult());
    }

    [Fact]
    public void Uninstall_TestMode_RemovesWhatItOwns_KeepsTheUsersFiles_AndRefusesBadRequests()
    {
        // An install root outside the fixture base is refused with exit code 2.
        Assert.Equal(2, Run(Setup, "--test-install-root", Path.Combine(work, "elsewhere", "install")));
        Assert.Equal(0, Run(Setup, "--test-install-root", FixtureBase + "/install"));
        File.AppendAllText(Path.Combine(Root, "analysis-rules.json"), "// изменено пользователем\n");
        File.WriteAllText(Path.Combine(Root, "report.html"), "отчёт");

        // The launcher copies itself out of the install with a one-time ticket. Mono turns the
        // backslashes of the fixture folder's name into separators when it starts a program, so
        // here the worker is started the way the launcher starts it.
        using var launcher = Start(Path.Combine(Root, "QUATERIX-Checker-Uninstall.exe"), "--test-install-root", FixtureBase + "/install");
        Assert.True(launcher.WaitForExit(120_000));
        // The launcher must have made exactly one worker folder.
        string folder = Assert.Single(Directory.GetDirectories(Path.Combine(Fixtures, "fixture-workers")));
        string worker = Path.Combine(folder, "QUATERIX-Checker-Uninstall.exe");
        // The file holds the install id and the ticket, separated by '|'.
        string[] request = File.ReadAllText(Path.Combine(folder, "confirmed-install-id.txt")).Split('|');
        Assert.Equal(Sha(Path.Combine(Root, "QUATERIX-Checker-Uninstall.exe")), Sha(worker));

        // Slot 6 holds the ticket and is filled before each run; the parent is the launcher, which
        // has already exited.
        string[] arguments = ["--test-install-root", FixtureBase + "/install", "--worker", "--install-id", request[0], "--ticket", "", "--parent", launcher.Id.ToString()];
        arguments[6] = Guid.NewGuid().ToString("N");
        // A random ticket is refused, and the installed checker is still there afterwards.
        Assert.Equal(2, Run(worker, arguments));
        Assert.True(File.Exists(Path.Combine(Root, "QUATERIX-Checker.exe")));

        arguments[6] = request[1];
        Assert.Equal(0, Run(worker, arguments));
        string result = File.ReadAllText(Path.Combine(Fixtures, "uninstall-result.json"));
        Assert.Contains("\"Success\":true", result);
        Assert.Contains("\"Preserved\":[\"analysis-rules.json\",\"report.html\"]", result);
        // Only the two user files remain; GetFiles returns them in no set order, so they are
        // sorted before comparing.
        Assert.Equal(["analysis-rules.json", "report.html"], Directory.GetFiles(Root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.False(File.Exists(Path.Combine(Fixtures, "fixture-desktop", Shortcut)));
        Assert.False(Directory.Exists(Path.Combine(Fixtures, "fixture-startmenu", "QUATERIX")));
    }
}

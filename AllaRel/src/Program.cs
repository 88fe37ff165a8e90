/*
 * Starts the Windows Forms app with DPI-aware visual settings and a default font, then runs the
 * main form until it closes. A fixture mode can also run an automated smoke pass that writes its
 * output into an allowed folder.
 */
#nullable enable

using System.IO;
using AllaRel.UI;

namespace AllaRel;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetDefaultFont(new Font("Segoe UI", 10F));
        // Fixture mode needs both the --fixture flag and the environment variable set to "1".
        // Either one alone leaves the form in normal mode.
        var testMode = args.Contains("--fixture") &&
                       Environment.GetEnvironmentVariable("QUATERIX_CHECKER_TEST") == "1";
        var form = new MainForm(testMode);
        try
        {
            var outputArg = args.FirstOrDefault(a => a.StartsWith(
                "--self-test-output=", StringComparison.Ordinal));
            if (testMode && outputArg is not null)
            {
                // Splitting with a limit of 2 keeps any later '=' inside the path. GetFullPath
                // then resolves relative or dotted segments before the prefix check below.
                var output = Path.GetFullPath(outputArg.Split('=', 2)[1]);
                if (!output.StartsWith(@"C:\CS2Server\maintenance\checker-20261024\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-refresh-20261029\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-analysis-ui-20261029\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-analysis-profiles-20261029\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-auto-replace-20261029\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-dictionary-20261029\",
                        StringComparison.OrdinalIgnoreCase) &&
                    !output.StartsWith(@"C:\CS2Server\maintenance\checker-oneclick-20261112\tests\ui\",
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Test output must stay inside project fixtures");
                // The smoke run waits for Shown so the form is on screen first. Any exception is
                // written to failure.txt in the output folder and sets exit code 1. The form
                // closes either way, which ends Application.Run.
                form.Shown += async (_, _) =>
                {
                    try
                    {
                        await form.FixtureSmokeAsync(output);
                    }
                    catch (Exception exception)
                    {
                        Directory.CreateDirectory(output);
                        File.WriteAllText(Path.Combine(output, "failure.txt"), exception.ToString());
                        Environment.ExitCode = 1;
                    }
                    finally { form.Close(); }
                };
            }
            Application.Run(form);
        }
        finally
        {
            form.Dispose();
        }
    }
}

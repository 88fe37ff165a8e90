/*
 * Takes a snapshot of the running processes on a worker thread: one finding per process with its
 * image path and start time, within a count and time budget. A process whose image can't be read
 * gives a warning that begins with its PID, which the analysis folds into one line.
 */
using System.Diagnostics;

namespace AllaRel;

public static class ProcessCollector
{
    public const int MaxProcesses = 2048;

    public static Task<CollectionResult> CollectAsync(CancellationToken token)
        => Task.Run(() => Collect(token), token);

    private static CollectionResult Collect(CancellationToken token)
    {
        var rows = new List<Finding>();
        var warnings = new List<string>();
        var budget = new CollectionBudget(TimeSpan.FromSeconds(8), MaxProcesses);
        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception error) when (CollectorSupport.IsReadError(error) || error is InvalidOperationException)
        {
            return new("Процессы", rows, ["Снимок процессов недоступен: " + CollectorSupport.Error(error) + "."]);
        }
        try
        {
            foreach (var process in processes.OrderBy(p => p.Id))
            {
                if (!budget.Continue(token, warnings)) break;
                string image = ReadImagePath(process.Id, out string error);
                // Only the image path is needed; the start time is shown where Windows lets it be read.
                if (image.Length == 0) { warnings.Add($"PID {process.Id}: {error}"); continue; }
                DateTimeOffset? started = null;
                try { started = new DateTimeOffset(process.StartTime.ToUniversalTime()); }
                catch (Exception exception) when (CollectorSupport.IsReadError(exception) || exception is InvalidOperationException) { }
                rows.Add(new("Процессы", "process", Path.GetFileName(image),
                    $"PID {process.Id}. Активен при снимке. Путь к образу процесса: {image}. Запущенный процесс сам по себе не доказывает взаимодействие с CS2.",
                    image, null, started));
            }
        }
        finally { foreach (var process in processes) process.Dispose(); }
        return new("Процессы", rows, warnings);
    }

    /// <summary>
    /// The full path of the process's image, or "" with the reason in error when it can't be read
    /// (the process ended, access was denied or it has no image, as system processes).
    /// </summary>
    public static string ReadImagePath(int pid, out string error)
    {
        error = "";
        try
        {
            using var process = Process.GetProcessById(pid);
            string? path = process.MainModule?.FileName;
            // System processes report a bare name or nothing instead of a path.
            if (!string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path!)) return path!;
            error = "путь к образу не сообщается";
        }
        catch (Exception exception) when (CollectorSupport.IsReadError(exception) || exception is InvalidOperationException)
        {
            error = exception is ArgumentException or InvalidOperationException ? "процесс завершился" : CollectorSupport.Error(exception);
        }
        return "";
    }
}

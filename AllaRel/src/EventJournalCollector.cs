/*
 * Windows event logs as a source of the check. Coverage tells which of the logs the checker reads
 * (Security, System, Sysmon) could be opened, which hold more records than are read, which lack
 * provider metadata and which archive themselves when full. CollectAsync reads service and driver
 * installations (System 7045) over the history window. The Eventing types exist only on Windows,
 * so they stay in the methods reached after the Windows check.
 */
using System.Diagnostics.Eventing.Reader;
using System.Security;

namespace AllaRel;

public enum EventJournalCoverageStatus { Complete, Partial, Blocked }

public sealed record EventJournalCoverage(IReadOnlyList<string> ExaminedLogs, IReadOnlyList<string> DroppedLogs,
    IReadOnlyList<string> DegradedSources, IReadOnlyList<string> IncompleteSources, IReadOnlyList<string> MoreRecordsAvailable,
    bool Ready, EventJournalCoverageStatus Status);

public static class EventJournalCollector
{
    public const int MaxServiceEvents = 2000;

    /// <summary>The logs the checker reads, with the providers whose events it interprets.</summary>
    private static readonly (string Log, string[] Providers)[] Logs =
    [
        (LaunchHistoryCollector.SecurityLog, ["Microsoft-Windows-Security-Auditing", "Microsoft-Windows-Eventlog"]),
        ("System", ["Microsoft-Windows-Eventlog", "Microsoft-Windows-Kernel-General", "Service Control Manager"]),
        (LaunchHistoryCollector.SysmonLog, ["Microsoft-Windows-Sysmon"])
    ];

    public static EventJournalCoverage Coverage()
        => OperatingSystem.IsWindows() ? WindowsCoverage() : new([], [], [], [], [], false, EventJournalCoverageStatus.Blocked);

    private static EventJournalCoverage WindowsCoverage()
    {
        List<string> examined = [], dropped = [], degraded = [], incomplete = [], more = [];
        using var session = new EventLogSession();
        foreach (var (log, providers) in Logs)
        {
            try
            {
                var information = session.GetLogInformation(log, PathType.LogName);
                using var configuration = new EventLogConfiguration(log, session);
                examined.Add(log);
                if (information.RecordCount > LaunchHistoryCollector.MaximumPerLog) more.Add(log);
                // A log that archives itself when full keeps its older records in backup files,
                // which are not read.
                if (configuration.LogMode == EventLogMode.AutoBackup) degraded.Add(log);
                foreach (string provider in providers)
                {
                    try { using var metadata = new ProviderMetadata(provider); }
                    catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
                    {
                        if (!incomplete.Contains(log)) incomplete.Add(log);
                    }
                }
            }
            catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
            {
                dropped.Add(log);
            }
        }
        var status = examined.Count == 0 ? EventJournalCoverageStatus.Blocked
            : dropped.Count + degraded.Count + incomplete.Count + more.Count > 0 ? EventJournalCoverageStatus.Partial : EventJournalCoverageStatus.Complete;
        return new(examined, dropped, degraded, incomplete, more, examined.Count > 0, status);
    }

    public static Task<CollectionResult> CollectAsync(CancellationToken token) => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) return new CollectionResult("Журналы Windows", [], ["Журналы Windows доступны только в Windows."]);
        var rows = new List<Finding>();
        var warnings = new List<string>();
        ReadServiceInstalls(rows, warnings, token);
        return new CollectionResult("Журналы Windows", rows, warnings);
    }, token);

    private static void ReadServiceInstalls(List<Finding> rows, List<string> warnings, CancellationToken token)
    {
        try
        {
            LaunchHistoryCollector.ReadRecentEvents("System", "Provider[@Name='Service Control Manager'] and EventID=7045", MaxServiceEvents, 10, token, record =>
            {
                if (record.Id != 7045 || record.Properties.Count < 2 || record.TimeCreated is not { } created) return;
                string name = CollectorSupport.Trim(record.Properties[0].Value as string, 256), image = CollectorSupport.Trim(record.Properties[1].Value as string);
                rows.Add(new("Журналы Windows", "service-install", name.Length == 0 ? "Служба без имени" : name,
                    $"Установлена служба или драйвер: {name}. Файл: {image}. Источник: System, Service Control Manager, событие 7045. Установка службы сама по себе не признак чита; файл мог быть удалён позже.",
                    image, null, new DateTimeOffset(created.ToUniversalTime())));
            }, out bool cut);
            if (cut) warnings.Add("Установки служб прочитаны не полностью: достигнут предел записей или времени.");
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
        {
            token.ThrowIfCancellationRequested();
            warnings.Add("Журнал System недоступен: установки служб и драйверов не проверены.");
        }
    }
}

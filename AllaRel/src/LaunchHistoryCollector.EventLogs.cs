/*
 * The event-log readers of LaunchHistoryCollector that Collect calls after its Windows check: log
 * clearings (Security 1102, System 104) and process starts and exits (Security 4688/4689, Sysmon
 * 1/5) over the history window, newest first, bounded per log and in time. The Eventing types
 * exist only on Windows, so they stay inside these methods.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Security;

namespace AllaRel;

public static partial class LaunchHistoryCollector
{
    /// <summary>
    /// Reads the events of a log that meet an XPath condition within the history window, newest
    /// first, until a count or a time budget ends the reading or the token cancels it. Returns how
    /// many were read; cut says whether a budget ended the reading.
    /// </summary>
    internal static int ReadRecentEvents(string log, string condition, int maximum, int seconds, CancellationToken token, Action<EventRecord> each, out bool cut)
    {
        int count = 0;
        Stopwatch clock = Stopwatch.StartNew();
        using EventLogReader reader = new(new EventLogQuery(log, PathType.LogName, "*[System[" + condition + " and TimeCreated[timediff(@SystemTime) <= " + (HistoryHours * 3_600_000L) + "]]]") { ReverseDirection = true });
        using var cancellation = token.Register(reader.CancelReading);
        while (count < maximum && clock.Elapsed.TotalSeconds < seconds)
        {
            token.ThrowIfCancellationRequested();
            using EventRecord? record = reader.ReadEvent(TimeSpan.FromMilliseconds(250));
            if (record is null) break;
            count++;
            each(record);
        }
        cut = count >= maximum || clock.Elapsed.TotalSeconds >= seconds;
        return count;
    }

    private static void ReadClearLog(string log, int eventId, List<Finding> result, List<ExecutionEvent> rows, List<string> warnings, CancellationToken token)
    {
        try
        {
            ReadRecentEvents(log, "Provider[@Name='Microsoft-Windows-Eventlog'] and EventID=" + eventId, MaximumPerLog, 10, token, record =>
            {
                DateTimeOffset? time = record.TimeCreated is { } created ? new DateTimeOffset(created.ToUniversalTime()) : null;
                // System 104 names the cleared channel in its third property; Security 1102 always
                // means Security.
                string? affected = record.Properties.Count > 2 ? record.Properties[2].Value as string : null;
                Finding? cleared = FromClearEvent(log, record.ProviderName, record.Id, affected, time);
                if (cleared is null) return;
                result.Add(cleared);
                // No start and exit may be paired across a cleared log, in either source.
                foreach (string source in new[] { SecurityLog, SysmonLog }) rows.Add(new ExecutionEvent(source, eventId, false, 0, "", time!.Value, null, 0, false, true));
            }, out bool cut);
            if (cut) warnings.Add($"События очистки журнала {log} прочитаны не полностью.");
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
        {
            token.ThrowIfCancellationRequested();
            warnings.Add($"События очистки журнала {log} недоступны; отсутствие записи не означает, что журнал не очищался.");
        }
    }

    private static void ReadProcessLog(string log, List<ExecutionEvent> rows, List<string> warnings, CancellationToken token)
    {
        bool security = log == SecurityLog;
        try
        {
            int count = ReadRecentEvents(log, "(" + (security ? "EventID=4688 or EventID=4689" : "EventID=1 or EventID=5") + ")", MaximumPerLog, 20, token, record =>
            {
                // Property positions of the image, the PID and, for Sysmon, the ProcessGuid.
                (int image, int pid, int guid) = record.Id switch { 4688 => (5, 4, -1), 4689 => (6, 5, -1), _ => (4, 3, 2) };
                IList<EventProperty> properties = record.Properties;
                object? Value(int index) => index >= 0 && index < properties.Count ? properties[index].Value : null;
                object?[] values = [Value(image) as string, Value(pid), Convert.ToString(Value(guid), CultureInfo.InvariantCulture)];
                DateTimeOffset? time = record.TimeCreated is { } created ? new DateTimeOffset(created.ToUniversalTime()) : null;
                if (ParseEvent(log, record.ProviderName, record.Id, values, time, record.RecordId ?? 0) is { } parsed) rows.Add(parsed);
            }, out bool cut);
            if (cut) warnings.Add($"Журнал {log}: прочитаны последние {count} событий запуска и завершения; более ранние не проверены.");
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
        {
            token.ThrowIfCancellationRequested();
            warnings.Add(exception is EventLogNotFoundException
                ? $"Журнал {log} отсутствует (Sysmon не установлен или аудит не ведётся); эти события не проверены."
                : $"Журнал {log} недоступен: события запуска не прочитаны. Права не повышались; отсутствие записи не считается опровержением.");
        }
    }
}

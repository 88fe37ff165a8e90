/*
 * Shared helpers for the collectors. They classify read exceptions and turn them into short
 * warning texts, cap warning lists and text lengths, and read registry values through the native
 * API with a size limit. ReadRegistryText builds on ReadRegistryBytes, and both report skipped
 * values through Warn into the caller's list. CollectionBudget lets a loop stop at a count or time
 * limit by adding a warning instead of throwing.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AllaRel;

internal static class CollectorSupport
{
    internal const int MaxWarnings = 32;
    internal const int MaxRegistryValueBytes = 64 * 1024;

    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(SafeRegistryHandle key, string? value, nint reserved,
        out uint type, [Out] byte[]? data, ref uint size);

    /// <summary>
    /// OperationCanceledException is not in this list, so cancellation passes through every catch
    /// filter that uses this check.
    /// </summary>
    internal static bool IsReadError(Exception error) => error is IOException or UnauthorizedAccessException
        or SecurityException or System.ComponentModel.Win32Exception or ArgumentException or NotSupportedException;

    internal static void Warn(List<string> warnings, string message)
    {
        // The first 32 messages are kept and the 33rd call adds one note that later errors were
        // left out. After that nothing more is added.
        if (warnings.Count < MaxWarnings) warnings.Add(message);
        else if (warnings.Count == MaxWarnings) warnings.Add("Другие ошибки чтения опущены: достигнут предел сообщений.");
    }

    internal static string Error(Exception error)
    {
        // Win32 codes 5 and 1314 are the standard access-denied and privilege-not-held errors, so
        // they are treated as a permission problem.
        bool denied = error is UnauthorizedAccessException or SecurityException ||
                      (error is System.ComponentModel.Win32Exception win &&
                          win.NativeErrorCode is 5 or 1314);
        return denied ? "нет разрешения на чтение; права не повышались"
            : $"чтение недоступно ({error.GetType().Name})";
    }

    /// <summary>
    /// Longer text keeps its first limit characters plus an ellipsis. A 3000-character string with
    /// the default limit becomes 2049 characters.
    /// </summary>
    internal static string Trim(string? text, int limit = 2048)
        => text is null ? "" : text.Length <= limit ? text : text[..limit] + "…";

    internal static DateTimeOffset? FileTime(long value)
    {
        if (value <= 0) return null;
        try { return new DateTimeOffset(DateTime.FromFileTimeUtc(value)); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    internal static byte[]? ReadRegistryBytes(RegistryKey key, string name,
        List<string> warnings, out uint type)
    {
        uint size = 0;
        // This first call passes no buffer and only learns the size. A non-zero status, such as an
        // absent value, is thrown as Win32Exception.
        int result = RegQueryValueEx(key.Handle!, name, 0, out type, null, ref size);
        if (result != 0) throw new System.ComponentModel.Win32Exception(result);
        if (size > MaxRegistryValueBytes)
        {
            Warn(warnings, $"Значение реестра {Trim(name, 160)} пропущено: больше {MaxRegistryValueBytes} байт.");
            return null;
        }
        byte[] data = new byte[size];
        result = RegQueryValueEx(key.Handle!, name, 0, out type, data, ref size);
        // 234 is the standard more-data status: the value grew between the two calls, so the entry
        // is skipped.
        if (result == 234)
        {
            Warn(warnings, "Значение реестра изменилось при чтении; запись пропущена.");
            return null;
        }
        if (result != 0) throw new System.ComponentModel.Win32Exception(result);
        // If the value shrank between the calls, the array is cut to the size the second call
        // reported.
        if (size < data.Length) Array.Resize(ref data, (int)size);
        return data;
    }

    internal static string ReadRegistryText(RegistryKey key, string name, List<string> warnings)
    {
        byte[]? data = ReadRegistryBytes(key, name, warnings, out uint type);
        if (data is null || type is not 1 and not 2 and not 7) return "";
        if ((data.Length & 1) != 0)
        {
            Warn(warnings, "Некорректная строка UTF-16 в реестре; запись пропущена.");
            return "";
        }
        // Trailing NULs are dropped and inner ones become semicolons, so the multi-string
        // "A\0B\0\0" becomes "A;B".
        return Trim(Encoding.Unicode.GetString(data).TrimEnd('\0').Replace('\0', ';'));
    }
}

internal sealed class CollectionBudget(TimeSpan duration, int maxItems)
{
    private readonly Stopwatch timer = Stopwatch.StartNew();
    private int items;

    internal bool Continue(CancellationToken token, List<string> warnings)
    {
        token.ThrowIfCancellationRequested();
        // Cancellation throws first, then the count is checked, then the time. With maxItems 512,
        // calls 1 to 512 pass and the 513th returns false.
        if (items++ >= maxItems)
        {
            CollectorSupport.Warn(warnings, $"Достигнут предел записей ({maxItems}); сбор ограничен.");
            return false;
        }
        if (timer.Elapsed > duration)
        {
            CollectorSupport.Warn(warnings, "Достигнут предел времени; сбор ограничен.");
            return false;
        }
        return true;
    }
}

/*
 * The checker's own log: one timestamped line per call, appended to a file in the user's temp
 * folder, outside the install folder that the uninstaller removes. Writing it never fails a check.
 */
using System.Globalization;

namespace AllaRel;

internal static class AppLog
{
    private static readonly object Gate = new();

    internal static string FilePath => Path.Combine(Path.GetTempPath(), "QUATERIX", "checker.log");

    internal static void Info(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
        }
        catch (Exception error) when (CollectorSupport.IsReadError(error)) { }
    }
}

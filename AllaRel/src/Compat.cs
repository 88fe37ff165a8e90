/*
 * The few newer .NET members that the checker's files call and that neither net48 nor the Polyfill
 * package has, written in Polyfill's C# 14 extension style so no call site changes. Array ranges
 * need RuntimeHelpers.GetSubArray on the type itself, so that one type stands in for the
 * framework's and hands OffsetToStringData on to it.
 */
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static int OffsetToStringData { get; } = (int)typeof(string).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty(nameof(OffsetToStringData))!.GetValue(null)!;

        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnawareGdiScaled = 4, Unaware = 0, SystemAware = 1, PerMonitor = 2, PerMonitorV2 = 3 }
}

namespace AllaRel
{
    internal static class Compat
    {
        extension(Path)
        {
            /// <summary>A drive path with a separator or a UNC path on Windows, a path from "/" elsewhere.</summary>
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar != '\\'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 2 && (path[0] is '\\' or '/'
                    ? path[1] is '\\' or '/' or '?'
                    : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' && char.IsAsciiLetter(path[0]));
        }

        extension(FileAttributes)
        {
            public static FileAttributes None => 0;
        }

        extension(RegexOptions)
        {
            /// <summary>The framework's backtracking engine finds the same matches for the checker's patterns.</summary>
            public static RegexOptions NonBacktracking => RegexOptions.None;
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Application)
        {
            /// <summary>.NET Framework takes its DPI mode from the manifest; nothing changes here.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;

            /// <summary>Replaces the font that controls without their own font take: .NET Framework keeps it in
            /// Control.defaultFont, Mono in its theme's default_font.</summary>
            public static void SetDefaultFont(Font font)
            {
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                var forms = typeof(Control).Assembly;
                if (typeof(Control).GetField("defaultFont", any) is { } field) { field.SetValue(null, font); return; }
                var theme = forms.GetType("System.Windows.Forms.ThemeEngine")?.GetProperty("Current", any)?.GetValue(null);
                forms.GetType("System.Windows.Forms.Theme")?.GetField("default_font", any)?.SetValue(theme, font);
            }
        }

        extension(string text)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparison)
            {
                if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
                var result = new StringBuilder();
                int start = 0;
                for (int found; (found = text.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                    result.Append(text, start, found - start).Append(newValue);
                return start == 0 ? text : result.Append(text, start, text.Length - start).ToString();
            }
        }
    }
}

/*
 * Describes the machine's drives and finds what a check may walk. DeviceInventoryCollector lists
 * every drive with texts for its letter, label, size, type, format and free space; a value that
 * can't be read becomes a placeholder. DriveScanner keeps the ready local and removable drives as
 * roots and looks for Steam installations in their usual places on those drives and where
 * SteamAccountsCollector looks, reading the most recent account name from loginusers.vdf.
 */
using System.Globalization;

namespace AllaRel;

/// <summary>One drive as the check shows it; every member is display text.</summary>
public sealed record DriveDevice(string Letter, string Label, string Device, string Kind, string Format, string FreeSpace, string Root);

public sealed record SteamInstallation(string DriveLetter, string Hint, string Username, string Format, string FreeSpace, string Path);

public sealed record DriveScan(IReadOnlyList<DriveDevice> Roots, IReadOnlyList<SteamInstallation> SteamInstallations, string Summary);

public static class DeviceInventoryCollector
{
    public const int MaxDrives = 64;

    public static List<DriveDevice> Collect(CancellationToken token)
    {
        var drives = new List<DriveDevice>();
        foreach (var drive in DriveInfo.GetDrives().Take(MaxDrives))
        {
            token.ThrowIfCancellationRequested();
            drives.Add(Describe(drive));
        }
        return drives;
    }

    internal static DriveDevice Describe(DriveInfo drive)
    {
        // A drive that is not ready throws on most properties; each one falls back on its own.
        static string Read(Func<string> value, string unavailable)
        {
            try { return value(); }
            catch (Exception error) when (CollectorSupport.IsReadError(error) || error is InvalidOperationException) { return unavailable; }
        }
        string letter = drive.Name.TrimEnd('\\', '/').TrimEnd(':');
        return new(letter.Length == 0 ? drive.Name : letter,
            Read(() => string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "без метки" : drive.VolumeLabel, "метка недоступна"),
            Read(() => "ёмкость " + Size(drive.TotalSize), "ёмкость недоступна"),
            drive.DriveType switch
            {
                DriveType.Fixed => "локальный диск",
                DriveType.Removable => "съёмный носитель",
                DriveType.Network => "сетевой диск",
                DriveType.CDRom => "оптический привод",
                DriveType.Ram => "RAM-диск",
                _ => "неизвестный тип"
            },
            Read(() => drive.DriveFormat, "формат недоступен"),
            Read(() => Size(drive.AvailableFreeSpace), "н/д"),
            Read(() => drive.RootDirectory.FullName, drive.Name));
    }

    internal static string Size(long bytes) => (bytes / 1024d / 1024 / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " ГБ";
}

public static class DriveScanner
{
    /// <summary>Usual Steam folders below a drive root.</summary>
    private static readonly string[][] SteamPlaces = [["Program Files (x86)", "Steam"], ["Program Files", "Steam"], ["Steam"], ["Games", "Steam"]];

    public static DriveScan Enumerate(CancellationToken token)
    {
        var roots = new List<DriveDevice>();
        var drives = DriveInfo.GetDrives();
        foreach (var drive in drives.Take(DeviceInventoryCollector.MaxDrives))
        {
            token.ThrowIfCancellationRequested();
            bool walkable;
            try { walkable = drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable; }
            catch (Exception error) when (CollectorSupport.IsReadError(error)) { walkable = false; }
            if (walkable) roots.Add(DeviceInventoryCollector.Describe(drive));
        }
        var warnings = new List<string>();
        var candidates = roots.SelectMany(root => SteamPlaces.Select(place => (Path: Path.Combine([root.Root, .. place]), Hint: "обычное место на диске")))
            .Concat(SteamAccountsCollector.InstallRoots(warnings).Select(path => (Path: path, Hint: "путь из HKCU SteamPath или Program Files")));
        var steam = new List<SteamInstallation>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, hint) in candidates)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                if (!seen.Add(full) || !File.Exists(Path.Combine(full, "config", "loginusers.vdf")) && !File.Exists(Path.Combine(full, "steam.exe"))) continue;
                // The drive is the walkable root with the longest prefix of the path.
                var drive = roots.Where(r => full.StartsWith(r.Root, StringComparison.OrdinalIgnoreCase)).OrderByDescending(r => r.Root.Length).FirstOrDefault();
                steam.Add(new(drive?.Letter ?? (Path.GetPathRoot(full) ?? "").TrimEnd('\\', '/').TrimEnd(':'), hint, MostRecentName(full, warnings), drive?.Format ?? "формат недоступен", drive?.FreeSpace ?? "н/д", full));
            }
            catch (Exception error) when (CollectorSupport.IsReadError(error))
            {
                CollectorSupport.Warn(warnings, $"Steam ({CollectorSupport.Trim(path, 260)}): {CollectorSupport.Error(error)}.");
            }
        }
        int counted = Math.Min(drives.Length, DeviceInventoryCollector.MaxDrives);
        string summary = $"Дисков: {counted}; для проверки доступно локальных и съёмных: {roots.Count}; не включены сетевые, оптические и неготовые: {counted - roots.Count}."
            + (drives.Length > DeviceInventoryCollector.MaxDrives ? $" Учтены первые {DeviceInventoryCollector.MaxDrives} дисков." : "")
            + $" Папок Steam: {steam.Count}." + (warnings.Count == 0 ? "" : " " + string.Join(" ", warnings));
        return new(roots, steam, summary);
    }

    /// <summary>The persona name of the login marked most recent, else of the newest login.</summary>
    private static string MostRecentName(string steamRoot, List<string> warnings)
    {
        try
        {
            var accounts = SteamAccountsCollector.ReadLoginUsers(Path.Combine(steamRoot, "config", "loginusers.vdf"), warnings);
            var recent = accounts.Select(a => a.Account).OrderByDescending(a => a.MostRecent == true).ThenByDescending(a => a.LastSeen).FirstOrDefault();
            return recent?.PersonaName ?? "имя аккаунта не найдено";
        }
        catch (Exception error) when (CollectorSupport.IsReadError(error))
        {
            return "loginusers.vdf не прочитан";
        }
    }
}

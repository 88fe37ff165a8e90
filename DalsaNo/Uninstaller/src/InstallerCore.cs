/*
 * Holds the manifest and result records and works out where the per-user install folder and the
 * desktop and start-menu shortcut folders are. Create picks the real user folders or, in guarded
 * test mode, folders beside a fixture root. It then passes each folder to
 * InstallerCore.CheckUnlinked before returning the settings. SaveResult writes an action's outcome
 * as JSON, and only in test mode. InstallerCore installs the payload, the uninstaller and the
 * shortcuts and records what it owns in a manifest, and removes only what it owns and the user did
 * not change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DalsaNo {
public sealed class OwnedFile { public string Path { get; set; } public string Sha256 { get; set; } }
public sealed class OwnedShortcut { public string Path { get; set; } public string Target { get; set; } }
public sealed class InstallManifest {
    public string AppId { get; set; }
    public int Format { get; set; }
    public string InstallId { get; set; }
    public string Root { get; set; }
    public List<OwnedFile> Files { get; set; }
    public List<string> Directories { get; set; }
    public List<OwnedShortcut> Shortcuts { get; set; }
}
public sealed class ActionResult { public bool Success { get; set; } public string Action { get; set; } public string Root { get; set; } public bool RegistrySkipped { get; set; } public int ProcessId { get; set; } public List<string> Preserved { get; set; } public string Error { get; set; } }
public sealed class InstallSettings {
    public const string FixtureBase = @"C:\CS2Server\source\AllaRel\Installer\TestFixtures";
    public string Root;
    public string Desktop;
    public string StartMenu;
    public bool TestMode;
    public string AppPath { get { return Path.Combine(Root, "QUATERIX-Checker.exe"); } }
    /// <summary>
    /// A non-null testRoot turns on test mode. It throws unless the environment variable is exactly
    /// "1" and the full root lies below the fixture base. Because the required prefix ends in a
    /// separator, the base folder itself is rejected.
    /// </summary>
    public static InstallSettings Create(string testRoot) {
        InstallSettings s = new InstallSettings();
        if (testRoot != null) {
            if (Environment.GetEnvironmentVariable("QUATERIX_CHECKER_TEST") != "1") throw new InvalidOperationException("Test mode requires QUATERIX_CHECKER_TEST=1.");
            // Trimming the trailing separator keeps the prefix check consistent and makes
            // GetDirectoryName return the real parent.
            s.Root = Path.GetFullPath(testRoot).TrimEnd(Path.DirectorySeparatorChar);
            string required = Path.GetFullPath(FixtureBase).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!s.Root.StartsWith(required, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Test root is outside the explicit project fixture directory.");
            s.TestMode = true;
            // The fixture folders sit beside the root, so a root of TestFixtures\a gives
            // TestFixtures\fixture-desktop.
            string fixtureParent = Path.GetDirectoryName(s.Root);
            s.Desktop = Path.Combine(fixtureParent, "fixture-desktop");
            s.StartMenu = Path.Combine(fixtureParent, "fixture-startmenu", "QUATERIX");
        } else {
            s.Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUATERIX", "CheatChecker");
            s.Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            s.StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QUATERIX");
        }
        // Runs in both modes, for every folder, before any caller sees the settings.
        InstallerCore.CheckUnlinked(s.Root); InstallerCore.CheckUnlinked(s.Desktop); InstallerCore.CheckUnlinked(s.StartMenu);
        return s;
    }
    /// <summary>
    /// Builds a new array on each read: the same shortcut name in the desktop folder, then in the
    /// start-menu folder.
    /// </summary>
    public string[] ShortcutPaths { get { return new string[] { Path.Combine(Desktop, "Читчекер anticheat.example.lnk"), Path.Combine(StartMenu, "Читчекер anticheat.example.lnk") }; } }
    public void SaveResult(ActionResult result) {
        if (!TestMode) return;
        // Overwrites these fields on the caller's own result object.
        result.Root = Root; result.RegistrySkipped = true; result.ProcessId = Process.GetCurrentProcess().Id;
        // The file name comes from Action, so "remove" gives remove-result.json in the root's
        // parent folder, replacing any earlier file.
        string file = Path.Combine(Path.GetDirectoryName(Root), result.Action + "-result.json");
        File.WriteAllText(file, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result), Encoding.UTF8);
    }
}
/// <summary>
/// Installs and removes the checker for the current user. Every file it writes is recorded with its
/// SHA-256 in the manifest in the install folder; an update replaces only the owned files the user
/// did not change, and an uninstall deletes only owned files that still match their hash.
/// </summary>
public static class InstallerCore {
    public const string AppId = "QUATERIX-Checker";
    public const string ManifestName = ".quaterix-install-manifest.json";
    public const string UninstallerName = "QUATERIX-Checker-Uninstall.exe";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;

    /// <summary>
    /// Throws when the path or any existing parent is a reparse point (a link or a junction), so
    /// nothing is written or deleted through one. Parts that don't exist yet are fine.
    /// </summary>
    public static void CheckUnlinked(string path) {
        for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            if (!File.Exists(current) && !Directory.Exists(current)) continue;
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Путь проходит через ссылку или точку соединения: " + current);
        }
    }

    public static void Install(InstallSettings s, Stream zip, byte[] uninstaller) {
        InstallManifest previous = File.Exists(Path.Combine(s.Root, ManifestName)) ? ReadManifest(s) : null;
        var files = new List<OwnedFile>();
        // Full paths, so a shortcut folder given relative (Mono has no Programs folder) is found again
        // from the uninstaller's own working folder.
        var directories = new List<string> { s.Root, Path.GetFullPath(s.StartMenu) };
        if (!Directory.Exists(Path.GetDirectoryName(s.Root))) directories.Add(Path.GetDirectoryName(s.Root));
        if (previous != null) directories.AddRange(previous.Directories);
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read)) {
            // Every name is checked before anything is written: no entry may land outside the root.
            var entries = archive.Entries.Select(e => new { Entry = e, Relative = Relative(e.FullName) }).ToList();
            Directory.CreateDirectory(s.Root);
            foreach (var item in entries) {
                string target = Path.Combine(s.Root, item.Relative);
                if (item.Entry.FullName.EndsWith("/") || item.Entry.FullName.EndsWith("\\")) { directories.Add(target.TrimEnd(Path.DirectorySeparatorChar)); continue; }
                for (string parent = Path.GetDirectoryName(target); parent.Length > s.Root.Length; parent = Path.GetDirectoryName(parent)) if (!directories.Contains(parent)) directories.Add(parent);
                using (Stream data = item.Entry.Open()) using (MemoryStream bytes = new MemoryStream()) { data.CopyTo(bytes); Place(s, previous, files, item.Relative, bytes.ToArray()); }
            }
        }
        Place(s, previous, files, UninstallerName, uninstaller);
        // Owned files that the new payload no longer holds stay owned while the user leaves them unchanged.
        if (previous != null) files.AddRange(previous.Files.Where(old => !files.Exists(f => f.Path == old.Path) && Unchanged(s, old)));
        var shortcuts = new List<OwnedShortcut>();
        foreach (string shortcut in s.ShortcutPaths.Select(Path.GetFullPath)) {
            CheckUnlinked(shortcut);
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllBytes(shortcut, ShellLink(s.AppPath));
            shortcuts.Add(new OwnedShortcut { Path = shortcut, Target = s.AppPath });
        }
        var manifest = new InstallManifest { AppId = AppId, Format = 1, InstallId = Guid.NewGuid().ToString("N"), Root = s.Root, Files = files, Directories = directories.Distinct().ToList(), Shortcuts = shortcuts };
        File.WriteAllText(Path.Combine(s.Root, ManifestName), new JavaScriptSerializer().Serialize(manifest), Encoding.UTF8);
        if (s.TestMode) return;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", "Читчекер quaterix.com");
            key.SetValue("UninstallString", "\"" + Path.Combine(s.Root, UninstallerName) + "\"");
            key.SetValue("InstallLocation", s.Root);
        }
    }

    /// <summary>
    /// Writes one file unless the user's own file stands there: a file is replaced only when the
    /// previous install owned it unchanged, or when it already holds the new bytes.
    /// </summary>
    static void Place(InstallSettings s, InstallManifest previous, List<OwnedFile> files, string relative, byte[] data) {
        string target = Path.Combine(s.Root, relative);
        string sha = Sha(data);
        if (File.Exists(target) && ShaFile(target) != sha && (previous == null || !previous.Files.Exists(f => f.Path == relative && Unchanged(s, f)))) return;
        CheckUnlinked(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllBytes(target, data);
        files.Add(new OwnedFile { Path = relative, Sha256 = sha });
    }

    static bool Unchanged(InstallSettings s, OwnedFile file) {
        string path = Path.Combine(s.Root, file.Path);
        return File.Exists(path) && ShaFile(path) == file.Sha256;
    }

    /// <summary>A payload name as a relative path of this system; rooted names and ".." are refused.</summary>
    static string Relative(string name) {
        string[] parts = name.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || name.StartsWith("/") || name.StartsWith("\\") || parts.Any(p => p == "." || p == ".." || p.IndexOf(':') >= 0 || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("Недопустимое имя в пакете установки: " + name);
        return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
    }

    public static InstallManifest ReadManifest(InstallSettings s) {
        string path = Path.Combine(s.Root, ManifestName);
        InstallManifest manifest;
        try {
            CheckUnlinked(path);
            manifest = new JavaScriptSerializer().Deserialize<InstallManifest>(File.ReadAllText(path, Encoding.UTF8));
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
            throw new InvalidDataException("Манифест установки не найден или повреждён.", ex);
        }
        if (manifest == null || manifest.AppId != AppId || manifest.Files == null || manifest.Directories == null || manifest.Shortcuts == null || manifest.Root == null
            || !string.Equals(Path.GetFullPath(manifest.Root).TrimEnd(Path.DirectorySeparatorChar), s.Root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Манифест установки относится к другой папке или неполон.");
        // The paths it names are deleted later, so each must stay inside the root.
        foreach (OwnedFile file in manifest.Files) if (file == null || file.Path == null || Relative(file.Path) != file.Path) throw new InvalidDataException("Манифест называет файл вне папки установки.");
        return manifest;
    }

    public static string ShaFile(string path) {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream));
    }

    static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }

    static string Hex(byte[] digest) { return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// Deletes the owned files that still match their hash, the shortcuts, the manifest last and
    /// then the owned folders that are empty. Returns the files left in the folder: changed owned
    /// files and the user's own.
    /// </summary>
    public static List<string> Uninstall(InstallSettings s, string installId) {
        InstallManifest manifest = ReadManifest(s);
        if (manifest.InstallId != installId) throw new InvalidDataException("Запрос удаления относится к другой установке.");
        foreach (OwnedFile file in manifest.Files) {
            string path = Path.Combine(s.Root, file.Path);
            CheckUnlinked(path);
            if (Unchanged(s, file)) File.Delete(path);
        }
        foreach (OwnedShortcut shortcut in manifest.Shortcuts) {
            CheckUnlinked(shortcut.Path);
            if (File.Exists(shortcut.Path)) File.Delete(shortcut.Path);
        }
        File.Delete(Path.Combine(s.Root, ManifestName));
        foreach (string directory in manifest.Directories.OrderByDescending(d => d.Length)) {
            if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any()) continue;
            CheckUnlinked(directory);
            Directory.Delete(directory);
        }
        if (!s.TestMode) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        return Directory.Exists(s.Root) ? Directory.EnumerateFiles(s.Root, "*", SearchOption.AllDirectories).Take(1000).Select(f => f.Substring(s.Root.Length + 1)).ToList() : new List<string>();
    }

    /// <summary>
    /// One argument for ProcessStartInfo.Arguments, always in quotes: backslashes before a quote
    /// or the closing quote are doubled and quotes escaped, as Windows splits a command line.
    /// </summary>
    public static string Quote(string argument) {
        StringBuilder quoted = new StringBuilder("\"");
        for (int i = 0; ; i++) {
            int backslashes = 0;
            while (i < argument.Length && argument[i] == '\\') { i++; backslashes++; }
            if (i == argument.Length) { quoted.Append('\\', backslashes * 2); break; }
            if (argument[i] == '"') quoted.Append('\\', backslashes * 2 + 1).Append('"');
            else quoted.Append('\\', backslashes).Append(argument[i]);
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// A Windows shortcut in the Shell Link binary format (MS-SHLLINK): the header, then a LinkInfo
    /// that names the local target path in ANSI and in Unicode, then the terminal block.
    /// </summary>
    static byte[] ShellLink(string target) {
        byte[] ansi = Encoding.Default.GetBytes(target + "\0"), unicode = Encoding.Unicode.GetBytes(target + "\0");
        const int infoHeader = 0x24, volumeId = 17;
        int basePath = infoHeader + volumeId, suffix = basePath + ansi.Length, basePathUnicode = suffix + 1, suffixUnicode = basePathUnicode + unicode.Length, infoSize = suffixUnicode + 2;
        using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream)) {
            w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x80); // HasLinkInfo, IsUnicode
            w.Write(0x20); w.Write(new byte[24]); w.Write(0); w.Write(0); w.Write(1); w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0);
            w.Write(infoSize); w.Write(infoHeader); w.Write(1); w.Write(infoHeader); w.Write(basePath); w.Write(0); w.Write(suffix); w.Write(basePathUnicode); w.Write(suffixUnicode);
            w.Write(volumeId); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // VolumeID: fixed drive, no label
            w.Write(ansi); w.Write((byte)0); w.Write(unicode); w.Write((short)0);
            w.Write(0); // TerminalBlock
            w.Flush();
            return stream.ToArray();
        }
    }
}
}

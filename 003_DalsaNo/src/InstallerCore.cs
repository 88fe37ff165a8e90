/*
 * Holds the manifest and result records and works out where the per-user install folder and the
 * desktop and start-menu shortcut folders are. Create picks the real user folders or, in guarded
 * test mode, folders beside a fixture root. It then passes each folder to
 * InstallerCore.CheckUnlinked before returning the settings. SaveResult writes an action's outcome
 * as JSON, and only in test mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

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
}

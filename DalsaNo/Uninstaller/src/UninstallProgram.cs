/*
 * Uninstalls in two phases. Without --worker it asks for confirmation, copies its own executable
 * into a fresh random folder under a workers root, writes "installId|ticket" beside the copy,
 * launches the copy with the worker arguments and exits. The worker accepts the request only if
 * the id matches the manifest, the ticket parses, it runs inside the workers root, the
 * confirmation file matches and its own SHA-256 equals the manifest entry. It then deletes the
 * file, waits for the parent to exit, and removes the install, reporting how many files were kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Security.Principal;
using System.IO.Compression;

namespace DalsaNo
{
    internal static class UninstallProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Computed before parsing so the catch block can suppress the error dialog even when
            // parsing itself throws.
            bool hidden = Array.IndexOf(args, "--test-install-root") >= 0;
            InstallSettings settings = null;
            try
            {
                bool worker = Array.IndexOf(args, "--worker") >= 0;
                string testRoot = null, installId = null, ticket = null;
                int parentPid = 0;
                // Each value flag consumes the next argument; a value flag with nothing after it
                // falls to the else branch and throws, and a non-numeric --parent makes int.Parse
                // throw. Both are reported by the catch block.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--test-install-root" && i + 1 < args.Length) testRoot = args[++i];
                    else if (args[i] == "--worker") continue;
                    else if (args[i] == "--install-id" && i + 1 < args.Length) installId = args[++i];
                    else if (args[i] == "--ticket" && i + 1 < args.Length) ticket = args[++i];
                    else if (args[i] == "--parent" && i + 1 < args.Length) parentPid = int.Parse(args[++i]);
                    else throw new ArgumentException("Неизвестные параметры удаления.");
                }
                settings = InstallSettings.Create(testRoot);
                InstallManifest current = InstallerCore.ReadManifest(settings);
                if (worker)
                {
                    // Must match the workersRoot computation in the launching phase, otherwise the
                    // worker rejects its own location.
                    string workerRoot = settings.TestMode ? Path.Combine(Path.GetDirectoryName(settings.Root), "fixture-workers") : Path.Combine(Path.GetTempPath(), "QUATERIX-Checker-Uninstall");
                    string self = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
                    string confirmPath = Path.Combine(Path.GetDirectoryName(self), "confirmed-install-id.txt");
                    Guid parsedTicket;
                    // The "N" format requires exactly 32 hex digits with no hyphens, and a null
                    // ticket fails it. The separator appended to the root stops a sibling folder
                    // whose name merely starts with the root name from matching.
                    if (installId == null || installId != current.InstallId || parentPid <= 0 || !Guid.TryParseExact(ticket, "N", out parsedTicket) || !self.StartsWith(Path.GetFullPath(workerRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Нет подтверждённого запроса удаления.");
                    InstallerCore.CheckUnlinked(self);
                    InstallerCore.CheckUnlinked(confirmPath);
                    if (!File.Exists(confirmPath) || File.ReadAllText(confirmPath) != installId + "|" + ticket) throw new InvalidDataException("Нет подтверждённого запроса удаления.");
                    // If the manifest has no entry for this name, ownedSelf is null and the next
                    // line throws, which ends as an exit code of 2.
                    OwnedFile ownedSelf = current.Files.Find(delegate(OwnedFile f) { return f.Path == InstallerCore.UninstallerName; });
                    if (InstallerCore.ShaFile(self) != ownedSelf.Sha256) throw new InvalidDataException("Файл удаления отличается от установленного.");
                    // Deleted before the wait, so the same id and ticket cannot start a second
                    // worker.
                    File.Delete(confirmPath);
                    // GetProcessById throws ArgumentException when the parent has already exited,
                    // which counts as done. A parent still running after 15 s aborts the
                    // uninstall.
                    try { using (Process parent = Process.GetProcessById(parentPid)) { if (!parent.WaitForExit(15000)) throw new IOException("Предыдущий процесс удаления не завершился."); } } catch (ArgumentException) { }
                    List<string> preserved = InstallerCore.Uninstall(settings, installId);
                    settings.SaveResult(new ActionResult { Success = true, Action = "uninstall", Preserved = preserved });
                    if (!settings.TestMode) MessageBox.Show("Читчекер quaterix.com удалён.\r\nПользовательские отчёты, неизвестные и изменённые файлы сохранены." + (preserved.Count == 0 ? "" : "\r\nНекоторые файлы оставлены: " + preserved.Count), "Читчекер quaterix.com", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                // Worker-only arguments without --worker are rejected rather than silently
                // ignored.
                if (installId != null || parentPid != 0 || ticket != null) throw new ArgumentException("Неполный запрос удаления.");
                // Button2 makes "No" the default; test mode skips the question and proceeds.
                if (!settings.TestMode && MessageBox.Show("Удалить Читчекер quaterix.com?\r\n\r\nБудут удалены только принадлежащие установке неизменённые файлы и её ярлыки. Пользовательские отчёты и неизвестные файлы останутся.", "Читчекер quaterix.com — удаление", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;
                string workersRoot = settings.TestMode ? Path.Combine(Path.GetDirectoryName(settings.Root), "fixture-workers") : Path.Combine(Path.GetTempPath(), "QUATERIX-Checker-Uninstall");
                // A new GUID folder per run keeps concurrent or leftover helpers apart.
                string root = Path.Combine(workersRoot, Guid.NewGuid().ToString("N"));
                InstallerCore.CheckUnlinked(root);
                Directory.CreateDirectory(root);
                string helper = Path.Combine(root, InstallerCore.UninstallerName);
                // Overwrite is false, so an existing file at that path throws instead of being
                // replaced.
                File.Copy(Assembly.GetExecutingAssembly().Location, helper, false);
                ticket = Guid.NewGuid().ToString("N");
                File.WriteAllText(Path.Combine(root, "confirmed-install-id.txt"), current.InstallId + "|" + ticket);
                // The quoted test root is passed first so the worker builds the same settings; the
                // id, ticket and pid are written unquoted.
                string arguments = (settings.TestMode ? "--test-install-root " + InstallerCore.Quote(settings.Root) + " " : "") + "--worker --install-id " + current.InstallId + " --ticket " + ticket + " --parent " + Process.GetCurrentProcess().Id;
                Process.Start(new ProcessStartInfo(helper, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root });
                return 0;
            }
            catch (Exception ex)
            {
                // settings is null when Create itself failed, so no result file can be written
                // then.
                if (settings != null && settings.TestMode) settings.SaveResult(new ActionResult { Success = false, Action = "uninstall", Error = ex.GetType().Name + ": " + ex.Message });
                if (!hidden)
                {
                    MessageBox.Show(ex.Message, "Удаление не завершено", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // The exit code is 0 for success or cancellation and 2 for any failure.
                return 2;
            }
        }
    }
}

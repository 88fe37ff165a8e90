/*
 * Unpacks two embedded resources, a zip payload and an uninstaller executable, and passes them to
 * InstallerCore.Install with the settings built from the command line. Main checks the arguments,
 * creates the settings and wraps the install in a delegate. In test mode it runs that delegate at
 * once and records the outcome through SaveResult. Otherwise SetupForm runs it on a worker thread
 * once the user ticks consent. Any exception makes Main return 2.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalsaNo {
    internal static class SetupProgram {
        [STAThread]
        static int Main(string[] args) {
            // Set straight from the raw arguments, before validation, so the catch block can still
            // suppress the message box when the arguments are rejected before settings exist.
            bool testMode = Array.IndexOf(args, "--test-install-root") >= 0;
            InstallSettings settings = null;
            try {
                // The only accepted forms are no arguments, or exactly the flag followed by one
                // root path; the flag alone or extra arguments throw.
                if (args.Length != 0 && (args.Length != 2 || args[0] != "--test-install-root")) throw new ArgumentException("Неизвестные параметры установки.");
                // Null is passed when there are no arguments, and InstallSettings.Create decides
                // the root in that case.
                settings = InstallSettings.Create(args.Length == 2 ? args[1] : null);
                // The delegate reopens both resource streams each time it runs, so it can be
                // called from Main or from the form's worker thread.
                Action install = () => {
                    using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip"))
                    using (Stream uninstaller = Assembly.GetExecutingAssembly().GetManifestResourceStream("Uninstaller.exe"))
                    using (MemoryStream uninstallBytes = new MemoryStream()) {
                        // Both resources must be present before anything is read; if either is
                        // missing, installation aborts here.
                        if (zip == null || uninstaller == null) throw new InvalidDataException("Встроенный пакет не найден.");
                        // The uninstaller is buffered into a byte array, but the zip is passed as
                        // a live stream, so the using blocks must stay open until Install returns.
                        uninstaller.CopyTo(uninstallBytes);
                        InstallerCore.Install(settings, zip, uninstallBytes.ToArray());
                    }
                };
                if (settings.TestMode) {
                    install();
                    settings.SaveResult(new ActionResult { Success = true, Action = "install" });
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (SetupForm form = new SetupForm(settings, install)) Application.Run(form);
                return 0;
            }
            catch(Exception ex){
                // A result is saved only if settings was created, so an argument error thrown
                // before Create leaves no result record.
                if(settings!=null&&settings.TestMode)settings.SaveResult(new ActionResult{Success=false,Action="install",Error=ex.GetType().Name+": "+ex.Message});
                if(!testMode)MessageBox.Show(ex.Message,"Читчекер quaterix.com",MessageBoxButtons.OK,MessageBoxIcon.Error);
                return 2;
            }
        }
    }
    internal sealed class SetupForm : Form {
        public SetupForm(InstallSettings settings, Action install) {
            Text = "Читчекер quaterix.com — установка"; ClientSize = new Size(600, 440); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(16, 26, 37); ForeColor = Color.White; Font = new Font("Segoe UI", 10F);
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            Label title = new Label { Left = 28, Top = 22, Width = 540, Height = 38, Text = "QUATERIX  /  ЧИТЧЕКЕР", Font = new Font("Segoe UI", 19F, FontStyle.Bold), ForeColor = Color.FromArgb(255,202,66) };
            Label text = new Label { Left = 30, Top = 78, Width = 536, Height = 112, Text = "Добровольная локальная проверка для quaterix.com.\r\n\r\nУстановка для текущего пользователя, без прав администратора. Будут созданы ярлыки на рабочем столе и в меню «Пуск». Автозапуск, службы и фоновые задачи не добавляются." };
            Label path = new Label { Left = 30, Top = 200, Width = 536, Height = 68, Text = "Папка установки:\r\n" + settings.Root };
            CheckBox consent = new CheckBox { Left = 30, Top = 288, Width = 536, Height = 44, Text = "Я согласен установить Читчекер quaterix.com и создать ярлыки.", ForeColor = Color.White };
            Label status = new Label { Left = 30, Top = 342, Width = 536, Height = 26, Text = "После установки программа автоматически не запускается.", ForeColor = Color.FromArgb(180,196,212) };
            Button button = new Button { Left = 356, Top = 382, Width = 210, Height = 36, Text = "Установить", Enabled = false, BackColor = Color.FromArgb(255,202,66), ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
            Button cancel = new Button { Left = 30, Top = 382, Width = 120, Height = 36, Text = "Отмена", DialogResult = DialogResult.Cancel };
            // Whether the manifest file exists in the root only switches the dialog text to update
            // wording; the same install delegate runs either way.
            bool updating = File.Exists(Path.Combine(settings.Root, InstallerCore.ManifestName));
            if (updating) {
                Text = "Читчекер quaterix.com — обновление"; title.Text = "QUATERIX  /  ОБНОВЛЕНИЕ"; text.Text = "Обнаружена установленная версия. Она будет заменена новой в той же папке.\r\n\r\nОтчёты и настройки сохранятся. Ярлыки будут вести на новую версию. Удалять старую программу вручную не требуется. Закройте окно чекера перед обновлением.";
                consent.Text = "Разрешаю заменить установленный чекер новой версией, сохранив отчёты и настройки."; button.Text = "Обновить";
            }
            consent.CheckedChanged += delegate { button.Enabled = consent.Checked; };
            // The window runs through Application.Run, not as a dialog, so its DialogResult alone
            // would not close it.
            cancel.Click += delegate { Close(); };
            // On failure, only the cancel button and the close box are re-enabled, while consent
            // and the install button stay disabled, so the install cannot be retried from this
            // window.
            button.Click += async delegate {
                // Disabling the inputs and the title-bar close box keeps the form from being
                // closed or the install started twice while the worker runs.
                button.Enabled = false; consent.Enabled = false; cancel.Enabled = false; ControlBox = false; status.Text = "Установка файлов и ярлыков…";
                try {
                    // The continuation resumes on the UI thread, so the message box and Close run
                    // there safely.
                    await Task.Run(install);
                    MessageBox.Show(this, updating ? "Обновление завершено. Предыдущая версия заменена новой. Отчёты и настройки сохранены.\r\nОткройте чекер обычным ярлыком." : "Установка завершена. Ярлык «Читчекер quaterix.com» добавлен на рабочий стол.\r\nЗапустите программу самостоятельно, когда будете готовы.", "Читчекер quaterix.com", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Установка не завершена", MessageBoxButtons.OK, MessageBoxIcon.Error); cancel.Enabled = true; ControlBox = true; status.Text = "Файлы пользователя не перезаписываются."; }
            };
            Controls.AddRange(new Control[] { title, text, path, consent, status, button, cancel });
            // The Escape key activates the cancel button.
            CancelButton = cancel;
        }
    }
}

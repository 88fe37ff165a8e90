/*
 * Lists the USB mass-storage devices that Windows has set up, read from the HKLM USBSTOR key on a
 * thread-pool task. Each device group subkey holds instance subkeys, and every instance becomes
 * one finding. The finding is titled by the instance's friendly name, or by the group name when
 * that is empty. Read errors at the root, group or instance level become warnings, so one
 * unreadable key does not stop the rest, but cancellation still propagates. A budget of 512
 * entries and six seconds can end the walk early.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AllaRel;

/// <summary>
/// Reads USB storage history from HKLM registry.
/// </summary>
public static class DeviceCollector
{
    public const int MaxDevices = 512;

    public static Task<CollectionResult> CollectAsync(CancellationToken token)
        => Task.Run(() => Collect(token), token);

    private static CollectionResult Collect(CancellationToken token)
    {
        var rows = new List<Finding>();
        var warnings = new List<string>();
        token.ThrowIfCancellationRequested();
        // Non-Windows systems get an empty result with one explanatory warning instead of an
        // exception.
        if (!OperatingSystem.IsWindows())
            return new CollectionResult("devices", rows, ["История устройств поддерживается только в Windows."]);

        var budget = new CollectionBudget(TimeSpan.FromSeconds(6), MaxDevices);
        try
        {
            // The 64-bit view is requested on a 64-bit OS, whatever the bitness of the process.
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
            using var usbStor = local.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR", false);
            // A missing or unopenable key is reported as unconfirmed history, not as zero devices.
            if (usbStor is null)
                return new CollectionResult("devices", rows,["HKLM USBSTOR отсутствует или недоступен; история не подтверждена."]);
            // At most 512 groups are visited, while the budget separately caps instances across
            // all groups.
            foreach (string child in usbStor.GetSubKeyNames().Take(MaxDevices))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using var group = usbStor.OpenSubKey(child, false);
                    if (group is null) continue;
                    foreach (string instance in group.GetSubKeyNames())
                    {
                        // When the budget runs out, the rows gathered so far are returned with the
                        // warnings.
                        if (!budget.Continue(token, warnings)) return new CollectionResult("devices", rows, warnings);
                        try
                        {
                            using var item = group.OpenSubKey(instance, false);
                            if (item is null) continue;
                            string friendly = OptionalText(item, "FriendlyName", warnings);
                            string description = OptionalText(item, "DeviceDesc", warnings);
                            string service = OptionalText(item, "Service", warnings);
                            string klass = OptionalText(item, "Class", warnings);
                            // The finding's path is the full HKLM registry path of the instance
                            // key.
                            rows.Add(new("devices", "usbstor-history",
                                string.IsNullOrWhiteSpace(friendly) ? CollectorSupport.Trim(child, 260) : friendly,
                                $"USBSTOR\\{CollectorSupport.Trim(child)}\\{CollectorSupport.Trim(instance)}. Описание: {description}; класс: {klass}; служба: {service}. Запись установки устройства, не доказательство текущего подключения или использования; даты подключения не предполагаются.",
                                $@"HKLM\SYSTEM\CurrentControlSet\Enum\USBSTOR\{child}\{instance}"));
                        }
                        catch (Exception error) when (CollectorSupport.IsReadError(error))
                        {
                            CollectorSupport.Warn(warnings, $"USBSTOR: {CollectorSupport.Error(error)}");
                        }
                    }
                }
                catch (Exception error) when (CollectorSupport.IsReadError(error))
                {
                    CollectorSupport.Warn(warnings, $"USBSTOR: {CollectorSupport.Error(error)}");
                }
            }
            // This is checked after the loop because Take has already dropped the extra groups
            // without notice.
            if (usbStor.SubKeyCount > MaxDevices)
                CollectorSupport.Warn(warnings, "USBSTOR ограничен 512 группами устройств.");
        }
        catch (Exception error) when (CollectorSupport.IsReadError(error))
        {
            CollectorSupport.Warn(warnings, $"HKLM USBSTOR: {CollectorSupport.Error(error)}");
        }
        return new CollectionResult("devices", rows, warnings);
    }

    private static string OptionalText(RegistryKey key, string name, List<string> warnings)
    {
        // Error 2, a value that is not present, gives an empty string. Other failures reach the
        // caller's per-instance catch.
        try { return CollectorSupport.ReadRegistryText(key, name, warnings); }
        catch (System.ComponentModel.Win32Exception win) when (win.NativeErrorCode == 2) { return ""; }
    }
}

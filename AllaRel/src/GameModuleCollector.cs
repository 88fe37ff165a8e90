/*
 * Lists the modules loaded into each running CS2 process, one finding per module, within a count
 * and time budget. With no CS2 running there is no module list, which a warning says.
 */
using System.Diagnostics;

namespace AllaRel;

public static class GameModuleCollector
{
    /// <summary>
    /// One cap on modules for all CS2 processes together, since a single budget is shared across
    /// every process.
    /// </summary>
    public const int MaxModules = 4096;

    /// <summary>
    /// A token already cancelled before start keeps Collect from running at all.
    /// </summary>
    public static Task<CollectionResult> CollectAsync(CancellationToken token)
        => Task.Run(() => Collect(token), token);

    private static CollectionResult Collect(CancellationToken token)
    {
        var rows = new List<Finding>();
        var warnings = new List<string>();
        // When Continue returns false, Collect stops at once and returns the rows gathered so far.
        var budget = new CollectionBudget(TimeSpan.FromSeconds(8), MaxModules);
        Process[] games = Process.GetProcessesByName("cs2");
        // The finally disposes every Process object, even on an early budget return or
        // cancellation.
        try
        {
            foreach (var game in games)
            {
                token.ThrowIfCancellationRequested();
                // A process whose module list can't be read adds only a warning, and the loop
                // moves on to the next process.
                try
                {
                    foreach (ProcessModule module in game.Modules)
                    {
                        if (!budget.Continue(token, warnings)) return new("Модули CS2", rows, warnings);
                        // When ModuleName is null, the file name is taken from the module's full
                        // path.
                        rows.Add(new("Модули CS2", "cs2-module", module.ModuleName ?? Path.GetFileName(module.FileName),
                            $"Модуль процесса CS2 (PID {game.Id}); адрес загрузки 0x{module.BaseAddress.ToInt64():X}, размер {module.ModuleMemorySize} байт. Вручную отображённый код в этом перечне не виден.",
                            module.FileName));
                    }
                }
                catch (Exception error) when (CollectorSupport.IsReadError(error) || error is InvalidOperationException)
                {
                    CollectorSupport.Warn(warnings, $"Модули CS2 (PID {game.Id}): {CollectorSupport.Error(error)}.");
                }
            }
        }
        finally { foreach (var game in games) game.Dispose(); }
        // This warning comes only when no process was found; read failures warn per process
        // instead.
        if (games.Length == 0) warnings.Add("CS2 не запущена: перечень модулей игры не получен.");
        return new("Модули CS2", rows, warnings);
    }
}

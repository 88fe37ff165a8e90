/*
 * Keeps the analysis rules in effect and swaps in rules from a config file only when every check
 * passes. Default builds new arrays on each access.
 */
using System.Text.Json;
namespace AllaRel.Reports;public sealed record HashIndicator(string Sha256,string Label,string Source);public sealed record AnalysisRules(int MaximumReasons,string[] ReviewNames,HashIndicator[] KnownFiles){public static AnalysisRules Default=>new(40,new[]{"osiris","aimbot","wallhack","cheatloader","skin_changer"},Array.Empty<HashIndicator>());}
public sealed class AnalysisRuleStore{public AnalysisRules Current{get;private set;}=AnalysisRules.Default;public string? Warning{get;private set;}
/// <summary>
/// A new store after Reload(path) on a worker thread; a missing or rejected file keeps the defaults and sets Warning.
/// </summary>
public static async Task<AnalysisRuleStore>LoadAsync(string path,CancellationToken token){var store=new AnalysisRuleStore();await Task.Run(()=>store.Reload(path),token).ConfigureAwait(false);return store;}
/// <summary>
/// The default rules without reading any file, for fixture mode.
/// </summary>
public static AnalysisRuleStore CreateForFixture()=>new();
/// <summary>
/// A file larger than 131,072 bytes is rejected before it is read. A missing file also fails here,
/// through the caught IOException.
/// </summary>
public bool Reload(string path){try{if(new FileInfo(path).Length>128*1024)throw new InvalidDataException();
AnalysisRules rules=JsonSerializer.Deserialize<AnalysisRules>(File.ReadAllText(path),new JsonSerializerOptions{ReadCommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true})??throw new InvalidDataException();
// Each review name must be 3 to 40 lowercase letters, digits, underscores or hyphens. Each hash
// entry needs exactly 64 hex digits, a nonblank label of at most 160 characters, and an absolute
// https source without user info.
if(rules.MaximumReasons<1||rules.MaximumReasons>100||rules.ReviewNames is null||rules.KnownFiles is null||rules.ReviewNames.Length>100||rules.KnownFiles.Length>500||rules.ReviewNames.Any(s=>s is null||!System.Text.RegularExpressions.Regex.IsMatch(s,@"^[a-z0-9_\-]{3,40}$"))||rules.KnownFiles.Any(h=>h is null||!System.Text.RegularExpressions.Regex.IsMatch(h.Sha256??"",@"\A[0-9a-fA-F]{64}\z")||string.IsNullOrWhiteSpace(h.Label)||h.Label.Length>160||!Uri.TryCreate(h.Source,UriKind.Absolute,out Uri? link)||link.Scheme!="https"||!string.IsNullOrEmpty(link.UserInfo)))throw new InvalidDataException();
Current=rules;Warning=null;return true;}
catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException){Warning="Конфиг анализа не принят; используется последняя корректная конфигурация (при первом запуске — встроенная).";return false;}}}
/// <summary>
/// The rules file ships beside the executable.
/// </summary>
public static class AnalysisRulePaths{public static string Development()=>Path.Combine(AppContext.BaseDirectory,"analysis-rules.json");}

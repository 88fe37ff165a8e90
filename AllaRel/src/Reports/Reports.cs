/*
 * Matches file and folder names against a dictionary of known cheat names and renders inspection
 * results as JSON or HTML. CheatNameCatalog.Parse validates dictionary JSON and builds one regex
 * per alias. ReloadLocal swaps the shared Current catalog only after a file fully validates.
 * ReportWriter sends every report through Redacted before serializing, so user-folder paths become
 * environment-style placeholders. HTML output encodes every value through H and emits only links
 * that pass a fixed check.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace AllaRel.Reports;
/// <summary>
/// Family holds the entry's Name, Alias the alias that hit, and Field the label passed by the
/// caller.
/// </summary>
public sealed record NameMatch(string Family,string Alias,string Field);
public sealed class CheatNameCatalog{
 /// <summary>
 /// Holds one compiled pattern per alias, flattened in entry order, so earlier entries win in
 /// Match.
 /// </summary>
 private readonly (CheatNameEntry Entry,string Alias,Regex Pattern)[] patterns;
 public CheatNameEntry[] Entries{get;}
 public string Version{get;}
 /// <summary>
 /// Static and shared by all instances; set by ReloadLocal and cleared only on a successful load.
 /// </summary>
 public static string? Warning{get;private set;}
 /// <summary>
 /// Initialised from Builtin when the type is first used, so a catalog exists before any reload.
 /// </summary>
 public static CheatNameCatalog Current{get;private set;}=Builtin();
 /// <summary>
 /// Each alias is folded and split into words, and the words are joined by an optional run of
 /// separators and wrapped in letter/digit boundaries. For example, alias "aim bot" matches folded
 /// "aimbot" or "aim bot", but not "aimbot2", because a digit after "bot" fails the boundary.
 /// </summary>
 public CheatNameCatalog(string version,CheatNameEntry[] entries){Version=version;Entries=entries;patterns=entries.SelectMany(e=>e.Aliases.Select(a=>(e,a,new Regex("(?:^|[^\\p{L}\\p{N}])"+string.Join("[\\s._-]*",Fold(a).Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape))+"(?:$|[^\\p{L}\\p{N}])",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking)))).ToArray();}
 /// <summary>
 /// NFKC maps compatibility forms such as fullwidth letters to plain ones. Then every non-letter or
 /// non-digit becomes a space, so "ＡＩＭ-Bot.exe" folds to "aim bot exe".
 /// </summary>
 private static string Fold(string s)=>new string(s.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Select(c=>char.IsLetterOrDigit(c)?c:' ').ToArray());
 private static CheatNameCatalog Builtin(){using var resource=typeof(CheatNameCatalog).Assembly.GetManifestResourceStream("Quaterix.CheatNameDictionary");
  // With no embedded resource, a one-entry catalog with version "fallback" is used instead.
  if(resource==null) return new CheatNameCatalog("fallback",new[]{new CheatNameEntry("Osiris",new[]{"osiris"},"https://github.com/osiris-author/Osiris","cs2")});
  using var reader=new StreamReader(resource);return Parse(reader.ReadToEnd());
 }
 public static CheatNameCatalog Parse(string text){
  // Limits input to 262,144 characters before any JSON work.
  if(text.Length>262144)throw new InvalidDataException("Dictionary size");
  using var document=JsonDocument.Parse(text,new JsonDocumentOptions{AllowTrailingCommas=true,CommentHandling=JsonCommentHandling.Skip});
  var root=document.RootElement;
  // A missing property throws KeyNotFoundException, a non-numeric value throws
  // InvalidOperationException and a fractional or out-of-range one FormatException; ReloadLocal
  // catches all three.
  if(root.GetProperty("SchemaVersion").GetInt32()!=1)throw new InvalidDataException();
  var entries=JsonSerializer.Deserialize<CheatNameEntry[]>(root.GetProperty("Entries"))??throw new InvalidDataException();
  // Any single bad entry rejects the whole dictionary. The rules are 1–500 entries, a non-blank
  // name of at most 160 characters, 1–20 aliases of 3–64 letters, digits, spaces, hyphens, dots or
  // underscores, and an absolute https Source without user info.
  if(entries.Length<1||entries.Length>500||entries.Any(e=>e==null||string.IsNullOrWhiteSpace(e.Name)||e.Name.Length>160||e.Aliases==null||e.Aliases.Length<1||e.Aliases.Length>20||e.Aliases.Any(a=>string.IsNullOrWhiteSpace(a)||a.Length<3||a.Length>64||a.Any(c=>!char.IsLetterOrDigit(c)&&c is not (' 'or '-'or'.'or'_')))||!Uri.TryCreate(e.Source,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length>0))throw new InvalidDataException();
  // A null Version string becomes "local"; a missing Version property throws.
  return new CheatNameCatalog(root.GetProperty("Version").GetString()??"local",entries);
 }
 /// <summary>
 /// The file is read from the executable's folder and its byte size is checked before reading. On a
 /// missing file or any listed failure, Current is left as it was and only Warning changes.
 /// </summary>
 public static void ReloadLocal(){try{var p=Path.Combine(AppContext.BaseDirectory,"cheat-name-dictionary.json");if(!File.Exists(p)){Warning="Внешний словарь отсутствует; используется встроенный.";return;}if(new FileInfo(p).Length>262144)throw new InvalidDataException();Current=Parse(File.ReadAllText(p));Warning=null;}catch(Exception ex)when(ex is IOException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or FormatException or UnauthorizedAccessException){Warning="Словарь не принят; используется последняя корректная версия.";}}
 /// <summary>
 /// Blank text yields null. Longer text is cut to 4096 characters before folding, and the first
 /// pattern that matches decides the result.
 /// </summary>
 public NameMatch? Match(string text,string field){if(string.IsNullOrWhiteSpace(text))return null;var folded=Fold(text.Length>4096?text[..4096]:text);foreach(var (entry,alias,pattern)in patterns)if(pattern.IsMatch(folded))return new NameMatch(entry.Name,alias,field);return null;}
 /// <summary>
 /// The file name is tried first, then the parent folder. The folder is skipped when it sits
 /// directly under a "Users" segment: for "C:\Users\aimbot\x.txt" the folder "aimbot" is an account
 /// name and is not checked.
 /// </summary>
 public NameMatch? MatchPath(string path){if(string.IsNullOrWhiteSpace(path))return null;var parts=path.Replace('\\','/').Split('/',StringSplitOptions.RemoveEmptyEntries);var file=parts.LastOrDefault();var matched=Match(file??"","имя файла");if(matched!=null)return matched;return parts.Length>=2&&!(parts.Length>=3&&parts[^3].Equals("Users",StringComparison.OrdinalIgnoreCase))?Match(parts[^2],"папка файла"):null;}
}
public static class ReportWriter{
 /// <summary>
 /// The host must equal one of three fixed names exactly, ignoring case, so subdomains and
 /// non-default ports are refused; null fails TryCreate.
 /// </summary>
 public static bool IsAllowedUrl(string? text)=>Uri.TryCreate(text,UriKind.Absolute,out var u)&&u.Scheme=="https"&&string.IsNullOrEmpty(u.UserInfo)&&u.IsDefaultPort&&new[]{"steamcommunity.com","www.virustotal.com","quaterix.com"}.Contains(u.Host,StringComparer.OrdinalIgnoreCase);
 public static string RedactUserPath(string text)
 {
  // The AppData folders come before UserProfile because they lie inside it; replacing the profile
  // first would leave nothing for the longer paths to match.
  foreach(var (folder,placeholder) in new[]{
   (Environment.SpecialFolder.LocalApplicationData,"%LOCALAPPDATA%"),
   (Environment.SpecialFolder.ApplicationData,"%APPDATA%"),
   (Environment.SpecialFolder.UserProfile,"%USERPROFILE%")})
  {
   var path=Environment.GetFolderPath(folder);
   // Skips unavailable folders (empty string) and bare roots such as "C:\", which would otherwise
   // replace every drive prefix.
   if(path.Length<=3)continue;
   text=text.Replace(path,placeholder,StringComparison.OrdinalIgnoreCase);
   text=text.Replace(path.Replace('\\','/'),placeholder,StringComparison.OrdinalIgnoreCase);
   // Catches paths inside URLs, where "C:\Users" appears as "C%3A%5CUsers".
   text=text.Replace(Uri.EscapeDataString(path),placeholder,StringComparison.OrdinalIgnoreCase);
   text=text.Replace(Uri.EscapeDataString(path.Replace('\\','/')),placeholder,StringComparison.OrdinalIgnoreCase);
  }
  return text;
 }
 /// <summary>
 /// Builds copies with record with-expressions, so the caller's report is left unchanged.
 /// </summary>
 public static InspectionReport Redacted(InspectionReport r)=>r with{Findings=r.Findings.Select(f=>f with{Path=f.Path==null?null:RedactUserPath(f.Path),Url=f.Url==null?null:RedactUserPath(f.Url),Detail=RedactUserPath(f.Detail),Title=RedactUserPath(f.Title)}).ToArray(),Analysis=r.Analysis==null?null:r.Analysis with{Summary=RedactUserPath(r.Analysis.Summary),Reasons=r.Analysis.Reasons.Select(y=>y with{Evidence=RedactUserPath(y.Evidence),Title=RedactUserPath(y.Title),Explanation=RedactUserPath(y.Explanation),Alternative=RedactUserPath(y.Alternative),NextStep=RedactUserPath(y.NextStep)}).ToArray(),Limitations=r.Analysis.Limitations.Select(RedactUserPath).ToArray(),SteamProfiles=r.Analysis.SteamProfiles?.Select(p=>p with{Name=RedactUserPath(p.Name)}).ToArray()},Warnings=r.Warnings.Select(RedactUserPath).ToArray()};
 public static string Json(InspectionReport report)
 {
  // Warnings are summarized first, then redacted; relaxed escaping keeps Cyrillic text literal in
  // the file.
  var safe=Redacted(report with{Warnings=AnalysisEngine.SummarizeWarnings(report.Warnings)});
  return JsonSerializer.Serialize(safe,new JsonSerializerOptions{WriteIndented=true,Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping});
 }
 public static string Html(InspectionReport report)
 {
  // The content policy blocks scripts and every external load, allowing only the inline
  // stylesheet.
  report=Redacted(report with{Warnings=AnalysisEngine.SummarizeWarnings(report.Warnings)});var s=new StringBuilder("<!doctype html><html lang=ru><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><meta http-equiv=Content-Security-Policy content=\"default-src 'none'; style-src 'unsafe-inline'\"><title>QUATERIX — результат анализа</title><style>body{font:15px/1.55 'Segoe UI',system-ui;background:#11100f;color:#eee8de;max-width:1180px;margin:32px auto;padding:0 20px}h1{font-size:36px;line-height:1.15;margin:0 0 12px;color:#ffac68}h2{font-size:22px;margin-top:30px}h3{font-size:17px;margin:0 0 8px}article{padding:18px 0;border-top:1px solid #514638}table{border-collapse:collapse;width:100%;font-size:13px}th,td{border-bottom:1px solid #473d32;padding:10px;text-align:left;vertical-align:top;overflow-wrap:anywhere}a{color:#ffb676}small,.meta{color:#bfb2a1}.note{padding:12px 16px;background:#272016;border-left:3px solid #ff963c}details{margin:14px 0}summary{cursor:pointer;color:#f2c193}p{margin:8px 0}@media(max-width:640px){body{padding:0 12px}h1{font-size:28px}table{display:block;overflow-x:auto}}@media print{body{background:white;color:#171717}h1,a{color:#7b350b}.meta,small{color:#444}.note{background:#faf5ee}article{break-inside:avoid}}</style>");
  var a=report.Analysis;s.Append("<h1>").Append(H(a?.Verdict??"анализ не завершён")).Append("</h1>");s.Append("<p class=meta>Читчекер QUATERIX · ").Append(H(report.Version)).Append(" · начало ").Append(H(report.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz"))).Append("</p>");if(a!=null)s.Append("<p>").Append(H(a.Summary)).Append("</p>");
  if(!report.Completed)s.Append("<p class=note>Проверка не завершена. Непросмотренные источники не считаются проверенными.</p>");s.Append("<p class=meta>Проверено: ").Append(H(string.Join(" · ",report.SelectedCategories))).Append("</p>");
  // A profile link is written only when AnalysisEngine.TrySteamProfile accepts the URL and yields
  // the same id stored in SteamId; otherwise a plain notice replaces it.
  if(a!=null){s.Append("<h2>Steam-профили</h2>");var profiles=a.SteamProfiles??Array.Empty<SteamProfile>();if(profiles.Count==0)s.Append("<p>В доступных источниках профили не найдены.</p>");foreach(var p in profiles){s.Append("<p>").Append(H(p.Name)).Append(" · ");if(AnalysisEngine.TrySteamProfile(p.Url,out var sid)&&sid==p.SteamId)s.Append("<a rel='noreferrer noopener' href='").Append(H(p.Url)).Append("'>").Append(H(p.SteamId)).Append(" ↗</a>");else s.Append("Ссылка не прошла проверку");s.Append("</p>");}
   s.Append("<small>Локальные следы аккаунтов не подтверждают их владельца. Несколько аккаунтов сами по себе не являются признаком читов.</small>");
   s.Append("<h2>Основания результата</h2>");foreach(var r in a.Reasons)s.Append("<article><h3>").Append(H(r.Title)).Append("</h3><p>").Append(H(r.Evidence)).Append("</p><p>").Append(H(r.Explanation)).Append("</p><details><summary>Контекст и проверка</summary><p>").Append(H(r.Alternative)).Append("</p><p>").Append(H(r.NextStep)).Append("</p></details></article>");
   if(a.Reasons.Count==0)s.Append("<p>В просмотренных данных оснований по настроенным правилам не найдено.</p>");
  }
  // Timestamps are nullable, and in a descending sort entries without a time come last.
  var cleared=report.Findings.Where(f=>f.Kind=="log-cleared").OrderByDescending(f=>f.Timestamp).ToArray();
  s.Append("<h2>Очистка журналов Windows</h2>");
  if(cleared.Length==0)s.Append("<p>В прочитанных источниках события очистки не найдены. Это не означает, что журналы никогда не очищались.</p>");
  else foreach(var f in cleared)s.Append("<article><h3>").Append(H(f.Timestamp?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz")??"Время недоступно")).Append(" · ").Append(H(f.Title)).Append("</h3><p>").Append(H(f.Detail)).Append("</p></article>");
  // Limitations from the analysis are preferred over raw warnings; Distinct drops repeated lines.
  s.Append("<details><summary>Охват и ограничения</summary>");foreach(var w in (a?.Limitations??report.Warnings).Distinct())s.Append("<p>").Append(H(w)).Append("</p>");s.Append("</details><h2>Собранные записи</h2><table><thead><tr><th>Источник / запись</th><th>Факт</th><th>Время с часовым поясом</th><th>Путь / ссылка</th></tr></thead><tbody>");
  // The path is always shown as encoded text, but the URL becomes a link only if IsAllowedUrl
  // accepts it.
  foreach(var f in report.Findings){s.Append("<tr><td>").Append(H(f.Category)).Append("<br><strong>").Append(H(f.Title)).Append("</strong></td><td>").Append(H(f.Detail)).Append("</td><td>").Append(H(f.Timestamp?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz"))).Append("</td><td>").Append(H(f.Path));if(IsAllowedUrl(f.Url))s.Append("<br><a rel='noreferrer noopener' href='").Append(H(f.Url)).Append("'>").Append(H(f.Url)).Append("</a>");s.Append("</td></tr>");}
  return s.Append("</tbody></table><p class=meta>Отчёт сохранён локально. Автоматической отправки нет. Пароли, cookies, Steam Guard, токены и содержимое документов не собирались.</p></html>").ToString();
 }
 /// <summary>
 /// Null becomes an empty string, so optional fields render as blank cells.
 /// </summary>
 internal static string H(string s)=>WebUtility.HtmlEncode(s??"");
}

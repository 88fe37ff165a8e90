/*
 * Gathers the Steam accounts found on this PC as informational findings, working off the calling
 * thread. CollectAsync builds a list of candidate install folders from the per-user registry and
 * both Program Files folders, then passes it, together with the shared warnings list, to
 * CollectFromInstallations. AccountTrace merges every clue about one SteamID64 into a single
 * Finding, and GetTrace keeps one trace per ID.
 */
using System.Diagnostics.CodeAnalysis; using System.Globalization; using Microsoft.Win32;
namespace AllaRel;public static partial class SteamAccountsCollector{private const string Category="Steam";private const long MaxLoginUsersBytes=2L<<20;private const int MaxUserdataDirectories=4096;
public static Task<CollectionResult>CollectAsync(CancellationToken token)=>Task.Run(()=>{token.ThrowIfCancellationRequested();if(!OperatingSystem.IsWindows())return new CollectionResult(Category,[],["Сбор сведений Steam поддерживается только в Windows."]);var warnings=new List<string>();
return CollectFromInstallations(InstallRoots(warnings),token,warnings);},token);
/// <summary>
/// The Steam folders named by HKCU SteamPath and the two Program Files folders; SteamDownloadsCollector and DriveScanner look there too.
/// </summary>
internal static List<string>InstallRoots(List<string>warnings){var roots=new List<string>();
// SteamPath is read without expanding environment variables. A missing key or a non-string value
// adds no root, while an access error adds a warning instead of failing the collection.
try{using RegistryKey? root=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");if(root?.GetValue("SteamPath",null,RegistryValueOptions.DoNotExpandEnvironmentNames)is string path)roots.Add(path);}catch(Exception ex)when(ex is UnauthorizedAccessException or System.Security.SecurityException or IOException){warnings.Add("Не удалось прочитать путь установки Steam из HKCU.");}
var pf=new[]{Environment.SpecialFolder.ProgramFilesX86,Environment.SpecialFolder.ProgramFiles};for(int i=0;i<pf.Length;i++){string value=Environment.GetFolderPath(pf[i]);if(!string.IsNullOrWhiteSpace(value))roots.Add(Path.Combine(value,Category));}
return roots;}
private sealed class AccountTrace{private readonly SortedSet<string>sources=new(StringComparer.Ordinal);public AccountTrace(ulong steamId64){SteamId64=steamId64;}public ulong SteamId64{get;}public DateTimeOffset?LastSeen{get;private set;}private string?PersonaName{get;set;}private bool?MostRecent{get;set;}private string?PreferredPath{get;set;}
public void AddLogin(SteamLoginAccount account,string path){
// This is true only when the record's timestamp is strictly newer than the best one seen so far.
// An equal or missing time keeps the earlier name.
bool newer=account.LastSeen.HasValue&&(!LastSeen.HasValue||account.LastSeen.Value>LastSeen.Value);
if(!string.IsNullOrEmpty(account.PersonaName)&&(PersonaName is null||newer))PersonaName=account.PersonaName;if(newer)LastSeen=account.LastSeen;
// Once any record flags the account as most recent, the flag stays true, and a later false never
// clears it.
if(account.MostRecent is {} recent)MostRecent=MostRecent==true||recent;
PreferredPath=path;sources.Add("config/loginusers.vdf");}
/// <summary>
/// A userdata path is used only when nothing else has set one. AddLogin always overwrites the path,
/// so a login path wins whatever the order of calls.
/// </summary>
public void AddUserdata(string path,string accountId){PreferredPath??=path;sources.Add("userdata/"+accountId+" (только имя каталога)");}
public Finding ToFinding(){string id=SteamId64.ToString(CultureInfo.InvariantCulture);string recent=MostRecent is {} value?(value?"1":"0"):"не указан";string last=LastSeen?.ToString("u",CultureInfo.InvariantCulture)??"не указано";
return new Finding(Category,"steam-account",PersonaName is null?"Steam "+id:"Steam: "+PersonaName,$"SteamID64: {id}. Источники: {string.Join("; ",sources)}. MostRecent: {recent} (флаг файла, не подтверждение текущего входа). Последнее время из Timestamp: {last}. Сведения информационные, это не признак читов.",PreferredPath,"https://steamcommunity.com/profiles/"+id,LastSeen,"info",null,null);}
}private static AccountTrace GetTrace(Dictionary<ulong,AccountTrace>accounts,ulong id){if(!accounts.TryGetValue(id,out var trace))accounts[id]=trace=new AccountTrace(id);return trace;}private static bool IsFileAccessError(Exception ex)=>ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;
internal static bool IsLocalUnlinkedPath(string path){string? root=Path.GetPathRoot(path);if(string.IsNullOrEmpty(root)||root.StartsWith("\\\\",StringComparison.Ordinal)||new DriveInfo(root).DriveType==DriveType.Network)return false;
// The path and then each parent are pushed in turn, which leaves the root on top, so the loop
// below checks components from the drive downward.
var ancestors=new Stack<string>();for(string? current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))ancestors.Push(current);
// Any reparse point along the way rejects the path. A missing component means nothing below it
// exists that could be redirected, so the path still counts as local.
foreach(string current in ancestors){try{if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)return false;}catch(Exception ex)when(ex is FileNotFoundException or DirectoryNotFoundException){return true;}}return true;}}

/*
 * Walks one local or removable drive root breadth-first with a queue, and stops early at size,
 * time or match limits. Each file with a watched extension is matched against the name catalog by
 * its path, and, for programs, by its version resources. It is hashed when it matched or when
 * known hashes exist. Steam login folders are gathered along the way. All counters feed the
 * warnings, a closing coverage row and a completeness flag, so results collected before a limit or
 * a cancellation are still returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Diagnostics.Eventing.Reader;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace AllaRel;
public static class DriveFileCollector
{
    public static string ValidateRoot(string root)
    {
        // Rejects blank, relative and UNC paths before any file system call.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root) || root.StartsWith("\\\\")) throw new ArgumentException("Выберите локальный диск.");
        var full=Path.GetFullPath(root);
        // Only a drive root passes: "D:\" equals its own root and is accepted, while "D:\Games"
        // trims to a path that differs from "D:" and is rejected.
        if(!string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Выберите диск из списка.");
        // Drives that are not ready, and types other than fixed or removable, such as network or
        // optical drives, are refused.
        var info=new DriveInfo(full); if(!info.IsReady || info.DriveType is not (DriveType.Fixed or DriveType.Removable)) throw new ArgumentException("Локальный диск или флешка недоступны.");
        return full;
    }
    public static Task<DriveScanResult> CollectAsync(string root,Reports.AnalysisRules rules,IProgress<ScanProgress>? progress,CancellationToken token)
    {
        var full=ValidateRoot(root);
        // Validation runs on the caller's thread so bad input throws at once; the walk itself then
        // runs on the thread pool with the default limits.
        return Task.Run(()=>ScanTreeAsync(full,rules,new DriveScanLimits(),progress,token));
    }
    internal static async Task<DriveScanResult> ScanTreeAsync(string root,Reports.AnalysisRules rules,DriveScanLimits limits,IProgress<ScanProgress>? progress,CancellationToken token)
    {
        // Normalized again because this internal method can be called without ValidateRoot.
        root=Path.GetFullPath(root);
        var rows=new List<Finding>();var warnings=new List<string>();var steam=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue=new Queue<string>();queue.Enqueue(root);
        var catalog=Reports.CheatNameCatalog.Current;
        // The set compares case-insensitively, so upper- and lower-case hex digests match.
        var known=rules.KnownFiles.Select(x=>x.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var clock=Stopwatch.StartNew();long nextProgress=0;int entries=0,directories=0,files=0,metadata=0,hashes=0,matches=0,denied=0,links=0,large=0,largeMetadata=0;bool completed=true,metadataLimited=false,hashLimited=false;
        try
        {
            while(queue.Count>0)
            {
                token.ThrowIfCancellationRequested();
                // Checked before each directory. Hitting any cap adds the stop warning, marks the
                // scan incomplete and leaves queued folders unvisited.
                if(entries>=limits.MaxEntries || directories>=limits.MaxDirectories || clock.Elapsed.TotalMinutes>=limits.MaxMinutes || matches>=limits.MaxMatches){completed=false;warnings.Add("Поиск диска остановлен по лимиту объёма/времени. Просмотрена только часть диска; точные счётчики ниже.");break;}
                var current=queue.Dequeue();directories++;
                try
                {
                    // A folder under any reparse-point ancestor is counted as a link and never
                    // enumerated.
                    if(Linked(current)){links++;continue;}
                    // Access errors are not ignored, so they throw and are counted as denied. No
                    // attributes are skipped, which keeps hidden and system entries in the walk.
                    IEnumerable<FileSystemInfo> children=new DirectoryInfo(current).EnumerateFileSystemInfos("*",new EnumerationOptions{RecurseSubdirectories=false,IgnoreInaccessible=false,AttributesToSkip=FileAttributes.None,ReturnSpecialDirectories=false});
                    foreach(var entry in children)
                    {
                        token.ThrowIfCancellationRequested();
                        if(entries>=limits.MaxEntries || clock.Elapsed.TotalMinutes>=limits.MaxMinutes || matches>=limits.MaxMatches){completed=false;break;}
                        entries++;
                        try
                        {
                            if((entry.Attributes & FileAttributes.ReparsePoint)!=0){links++;continue;}
                            // Visited plus pending folders are kept below the cap. With a cap of
                            // 100, 60 visited and 39 queued, one more folder fits; the next one is
                            // dropped and completion is cleared.
                            if(entry is DirectoryInfo){if(queue.Count+directories<limits.MaxDirectories) queue.Enqueue(entry.FullName);else completed=false;continue;}
                            files++;FileInfo file;string? original=null,product=null;int findingIndex=-1;
                            // A loginusers.vdf inside a folder named config records that folder's
                            // parent as a Steam root, up to 64 distinct paths.
                            if(entry.Name.Equals("loginusers.vdf",StringComparison.OrdinalIgnoreCase) && (entry.ContainingDirectory()?.Name.Equals("config",StringComparison.OrdinalIgnoreCase) ?? false) && entry.ContainingDirectory()?.Parent?.FullName is {} steamRoot && steam.Count<64)steam.Add(steamRoot);
                            var ext=Path.GetExtension(entry.Name).ToLowerInvariant();
                            // Other extensions count toward files but get no matching at all.
                            if(ext is not (".exe" or ".dll" or ".sys" or ".zip" or ".rar" or ".7z" or ".lua" or ".cfg")) continue;
                            file=(FileInfo)entry;Reports.NameMatch? match=catalog.MatchPath(file.FullName);
                            if(Linked(file.DirectoryName!)){links++;continue;}
                            // The first call adds a row and counts one match. Later calls
                            // overwrite that same row, so text rebuilt after metadata is read
                            // replaces the name-only text.
                            void Emit()
                            {
                                if(match is null)return;
                                DateTimeOffset? attr=null;try{attr=file.LastWriteTimeUtc;}catch(Exception ex) when(CollectorSupport.IsReadError(ex)) { }
                                var finding=new Finding("Выбранный диск","dictionary-file",file.Name,$"Семейство: {match.Family}; совпало «{match.Alias}», поле: {match.Field}. Исходное имя: {original??"не прочитано"}; продукт: {product??"не прочитан"}. Имя или метаданные могут быть подделаны и сами по себе не доказывают запуск. Недоступность содержимого не отменяет наблюдаемое совпадение имени.",file.FullName,null,attr,"info");
                                if(findingIndex<0){findingIndex=rows.Count;rows.Add(finding);matches++;}
                                else rows[findingIndex]=finding;
                            }
                            if(match is not null)Emit();
                            if(ext is not (".exe" or ".dll" or ".sys")) continue;
                            // Programs over 512 MiB keep any name finding but skip metadata and
                            // hashing.
                            if(file.Length>512L*1024*1024){large++;continue;}
                            // Between 64 and 512 MiB only the version resources are skipped;
                            // hashing still runs.
                            if(file.Length>64L*1024*1024)largeMetadata++;
                            using var guard=new FileStream(file.FullName,FileMode.Open,FileAccess.Read,FileShare.Read);
                            if(ext is ".exe" or ".dll" or ".sys" && file.Length<=64L*1024*1024)
                            {
                                // Once the metadata cap is reached, remaining programs are checked
                                // by name only, and the flag reports this later.
                                if(metadata>=limits.MaxMetadata){metadataLimited=true;}
                                else
                                {
                                    // A metadata match is used only when the path did not match,
                                    // trying fields in order: original name, product, description,
                                    // internal name. Emit then refreshes the row with the values
                                    // read.
                                    metadata++;var v=FileVersionInfo.GetVersionInfo(file.FullName);original=CollectorSupport.Trim(v.OriginalFilename,512);product=CollectorSupport.Trim(v.ProductName,512);match??=catalog.Match(original,"исходное имя") ?? catalog.Match(product,"продукт") ?? catalog.Match(v.FileDescription,"описание") ?? catalog.Match(v.InternalName,"внутреннее имя");Emit();
                                }
                            }
                            // Hashing needs a name or metadata match, or a non-empty known-hash
                            // list.
                            if(ext is ".exe" or ".dll" or ".sys" && (match is not null || known.Count>0))
                            {
                                if(hashes>=limits.MaxHashes){hashLimited=true;continue;}
                                hashes++;var inspected=await FileInspector.InspectAsync(file.FullName,token).ConfigureAwait(false);
                                // Inspector findings are kept for a name match, or when any
                                // reported SHA-256 is in the known set.
                                if(match is not null || inspected.Findings.Any(x=>x.Sha256 is not null && known.Contains(x.Sha256)))rows.AddRange(inspected.Findings);
                                warnings.AddRange(inspected.Warnings);
                            }
                        }
                        catch(Exception ex) when(CollectorSupport.IsReadError(ex) || ex is InvalidOperationException){denied++;}
                        finally{if(clock.ElapsedMilliseconds>=nextProgress){progress?.Report(new("Поиск на диске",8,14,$"Просмотрено файлов: {files:N0}; совпадений имён: {matches:N0}; хешей: {hashes:N0}"));nextProgress=clock.ElapsedMilliseconds+500;}}
                    }
                }
                catch(Exception ex) when(CollectorSupport.IsReadError(ex) || ex is InvalidOperationException){denied++;}
                if(!completed && entries>=limits.MaxEntries)break;
            }
        }
        catch(OperationCanceledException){completed=false;warnings.Add("Поиск диска остановлен пользователем; сохранены только уже собранные результаты.");}
        // The generic limit warning is added only when no stop warning is present yet.
        if(!completed && !warnings.Any(x=>x.Contains("остановлен")))warnings.Add("Не все папки и файлы просмотрены: достигнут предел поиска.");
        if(denied>0)warnings.Add($"Недоступно файлов/папок: {denied}. Защита и права Windows не обходились.");
        if(links>0)warnings.Add($"Пропущены ссылки и точки повторного анализа: {links}. Их содержимое не проверялось.");
        if(metadataLimited)warnings.Add($"Ресурсы версии ограничены первыми {limits.MaxMetadata:N0} программами. Остальные проверены только по имени.");
        if(hashLimited)warnings.Add($"Достигнут предел хеширования: {limits.MaxHashes:N0} файлов. Хеши остальных не проверены.");
        if(large>0)warnings.Add($"Файлов более 512 МиБ пропущено: {large}.");
        if(largeMetadata>0)warnings.Add($"Ресурсы версии файлов более 64 МиБ не читались: {largeMetadata}. Имена и доступные хеши проверялись отдельно.");
        rows.Add(new Finding("Выбранный диск","drive-summary","Охват выбранного диска",$"Файлов: {files:N0}; папок: {directories:N0}; записей: {entries:N0}; ресурсов версии: {metadata:N0}; SHA-256: {hashes:N0}; совпадений имён: {matches:N0}. Словарь {catalog.Version}, семейств: {catalog.Entries.Length}. Время: {clock.Elapsed.TotalSeconds:0} с. Архивы не распаковывались, удалённые данные/свободные секторы не восстанавливались. Данные других дисков не обходились.",root,null,null,"info"));
        // Complete means no cap, no cancellation and no metadata or hash limit. Denied items alone
        // do not spoil it if any file was seen: with 3 denied and 0 files the result is
        // incomplete.
        return new(new("Выбранный диск",rows,warnings.Distinct().ToList()), steam.ToArray(),completed&&!metadataLimited&&!hashLimited&&(denied<=0||files>0));
    }
    /// <summary>
    /// Walks from the folder up to the drive root; any reparse point on that chain makes it linked.
    /// </summary>
    private static bool Linked(string directory){for(var d=new DirectoryInfo(directory);d is not null;d=d.Parent) if((d.Attributes & FileAttributes.ReparsePoint)!=0)return true;return false;}
    /// <summary>
    /// Yields the containing folder only for files; folders and other entries give null.
    /// </summary>
    private static DirectoryInfo? ContainingDirectory(this FileSystemInfo entry)=>entry as FileInfo is {} file?file.Directory:null;
}

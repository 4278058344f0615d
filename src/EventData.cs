/*
 * Keeps the saved state of a prize draw event and the services around it. EventData holds people,
 * prizes, drawn results, batches and replacement records and checks their cross-references.
 * StateStore saves that state as event.json in a Formal or Rehearsal folder, writing a temp file
 * and keeping a backup, and exports or restores the folder as a zip. PeopleImporter reads a
 * participants CSV and has the native library in NativeBridge write avatar images to paths that
 * StateStore.Resolve finds. VisualQueue hands out people in shuffled rounds. StateStore.Load must
 * run first, because it sets the active directory that the other StateStore methods use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DravaRio {
[Serializable] public class EventData {
 /// <summary>
 /// Validate accepts only schema 1; when JsonUtility reads a saved file, the stored eventId
 /// replaces the fresh GUID set here.
 /// </summary>
 public int schema=1; public string eventId=Guid.NewGuid().ToString("N"); public string savedAt="";
 public List<Person> people=new List<Person>(); public List<Prize> prizes=new List<Prize>(); public List<Prize> templates=new List<Prize>();
 public List<Result> results=new List<Result>(); public List<Batch> batches=new List<Batch>(); public List<Replacement> replacements=new List<Replacement>();
 public Preferences preferences=new Preferences();
 public int expectedPeople;
 public int prizeTextVersion;
 /// <summary>
 /// Serializes this object and reads it back, so the copy gets its own lists and nested objects.
 /// </summary>
 public EventData Copy(){return JsonUtility.FromJson<EventData>(JsonUtility.ToJson(this));}
 /// <summary>
 /// First throws if no batch has the result's batchId; Validate rejects such results before any
 /// save.
 /// </summary>
 public string PrizeName(Result r){return L.DefaultText(r.prizeName,batches.First(b=>b.id==r.batchId).prize.nameKey);}
 public string PrizeTitle(Result r){return L.DefaultText(r.prizeTitle,batches.First(b=>b.id==r.batchId).prize.titleKey);}
 public int Active(string prizeId){return results.Count(r=>r.prizeId==prizeId&&r.valid);}
 public int Voided(string prizeId){return results.Count(r=>r.prizeId==prizeId&&!r.valid);}
 /// <summary>
 /// Quantity 3 with 1 valid result gives 2; clamped at 0, and an unknown prize id also gives 0.
 /// </summary>
 public int Remaining(string prizeId){var p=prizes.FirstOrDefault(x=>x.id==prizeId);return Math.Max(0,(p?.quantity??0)-Active(prizeId));}
 /// <summary>
 /// Anyone with any result, voided or not, is left out, so a voided winner is not drawn again.
 /// </summary>
 public List<Person> Eligible(){var excluded=new HashSet<string>(results.Select(r=>r.personId));return people.Where(p=>!excluded.Contains(p.id)).ToList();}
 /// <summary>
 /// Sums the remaining places over all prizes, e.g. 2 left of one prize and 0 of another gives 2.
 /// </summary>
 public int Unfilled(){return prizes.Sum(p=>Math.Max(0,p.quantity-Active(p.id)));}
 /// <summary>
 /// The first replacement that has no resolvedResultId yet, or null when all are resolved.
 /// </summary>
 public Replacement PendingReplacement=>replacements.FirstOrDefault(r=>string.IsNullOrEmpty(r.resolvedResultId));
 public List<Result> Visible(Batch batch){
  if(batch==null)return new List<Result>();
  // For each slot in order, takes the latest valid result: voided A then valid B gives B. A slot
  // with no valid result is skipped.
  return batch.slots.Select(s=>results.LastOrDefault(r=>r.slotId==s&&r.valid)).Where(r=>r!=null).ToList();
 }
 public void Validate(){
  if(schema!=1||people==null||prizes==null||results==null||batches==null||replacements==null||templates==null||preferences==null)throw new InvalidOperationException(L.T("活动数据格式不受支持"));
  // Person ids must be non-blank and unique, and names non-blank.
  if(people.Any(p=>string.IsNullOrWhiteSpace(p.id)||string.IsNullOrWhiteSpace(p.name))||people.Select(p=>p.id).Distinct().Count()!=people.Count)throw new InvalidOperationException(L.T("人员编号重复或姓名为空"));
  if(prizes.Select(p=>p.id).Distinct().Count()!=prizes.Count||prizes.Any(p=>p.quantity<1||p.batchSize<1||string.IsNullOrWhiteSpace(p.title)))throw new InvalidOperationException(L.T("奖品编号、名称或数量无效"));
  var peopleIds=new HashSet<string>(people.Select(p=>p.id));
  var prizeIds=new HashSet<string>(prizes.Select(p=>p.id));
  // A person may hold at most one result ever, voided ones included, which matches what Eligible
  // excludes.
  if(results.Select(r=>r.id).Distinct().Count()!=results.Count||results.Select(r=>r.personId).Distinct().Count()!=results.Count)throw new InvalidOperationException(L.T("发现重复抽出人员或结果编号"));
  if(results.Any(r=>!peopleIds.Contains(r.personId)||!prizeIds.Contains(r.prizeId)||!batches.Any(b=>b.id==r.batchId)))throw new InvalidOperationException(L.T("开奖结果关联缺失"));
  // At most one valid result per slot, and a prize's valid results may not exceed its quantity.
  if(results.Where(r=>r.valid).GroupBy(r=>r.slotId).Any(g=>g.Count()>1)||prizes.Any(p=>Active(p.id)>p.quantity))throw new InvalidOperationException(L.T("有效中奖人数超出名额"));
  // Every slot of every batch needs at least one result, valid or voided.
  if(batches.Any(b=>b.prize==null||!prizeIds.Contains(b.prize.id)||b.slots.Any(s=>!results.Any(r=>r.slotId==s))))throw new InvalidOperationException(L.T("抽奖批次不完整"));
  // Each replacement must point at a voided result on the same slot, and once resolved, the
  // resolving result must name that voided result in replacesId.
  if(replacements.Any(t=>!results.Any(r=>r.id==t.invalidResultId&&!r.valid&&r.slotId==t.slotId)||(!string.IsNullOrEmpty(t.resolvedResultId)&&!results.Any(r=>r.id==t.resolvedResultId&&r.replacesId==t.invalidResultId))))throw new InvalidOperationException(L.T("补抽记录关联不完整"));
 }
}

public static class NativeBridge {
 [System.Runtime.InteropServices.DllImport("LuckyNative")] static extern IntPtr LCChoosePath(int kind);
 [System.Runtime.InteropServices.DllImport("LuckyNative")] static extern void LCFree(IntPtr value);
 [System.Runtime.InteropServices.DllImport("LuckyNative")] static extern int LCPrepareImage(string input,string output,int edge,int square,float x,float y,float zoom);
 [System.Runtime.InteropServices.DllImport("LuckyNative")] public static extern void LCSetLanguage(int english);
 public static void SetLanguage(int english){LCSetLanguage(english);}
 /// <summary>
 /// Copies the UTF-8 text and then frees the native buffer in finally, so it is freed even if the
 /// copy throws; a null pointer gives "".
 /// </summary>
 static string Take(IntPtr ptr){try{return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr)??"";}finally{LCFree(ptr);}}
 public static string ChooseFolder(){return Take(LCChoosePath(0));}
 public static string ChoosePackage(){return Take(LCChoosePath(1));}
 public static string ChooseImage(){return Take(LCChoosePath(2));}
 /// <summary>
 /// Creates the destination's parent folder before the native call; a return of 0 from that call
 /// becomes an IOException that names the source file.
 /// </summary>
 public static void Prepare(string source,string destination,int edge,bool square,float x=0,float y=0,float zoom=1){
  System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
  if(LCPrepareImage(source,destination,edge,square?1:0,x,y,zoom)==0)throw new System.IO.IOException(L.T("图片无法读取：")+System.IO.Path.GetFileName(source));
 }
}

public static class PeopleImporter {
 /// <summary>
 /// A coroutine that calls exactly one of completed or failed at the end, and reports progress once
 /// per row.
 /// </summary>
 public static System.Collections.IEnumerator Import(string folder,StateStore store,Action<List<Person>> completed,Action<float,string> progress,Action<Exception> failed){
  var people=new List<Person>();var importedRows=new HashSet<string>(StringComparer.Ordinal);var directory="assets/people-"+Guid.NewGuid().ToString("N");Exception error=null;List<string[]> rows=null;
  // Errors are stored instead of handled here, because C# does not allow yield inside a try that
  // has a catch.
  try{
   rows=CsvFiles.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(folder,"participants.csv")));
   // The header check trims a leading byte-order mark and requires at least one data row.
   if(rows.Count<2||rows[0].Length<2||rows[0][0].Trim('\uFEFF',' ','\t')!="name"||rows[0][1].Trim()!="avatar")throw new System.IO.IOException(L.T("CSV 表头应为 name,avatar，且至少有一位人员"));
  }catch(Exception e){error=e;}
  if(error!=null){failed(error);yield break;}
  for(int i=1;i<rows.Count;i++){
   try{
    var row=rows[i];if(row.Length!=2||string.IsNullOrWhiteSpace(row[0])||string.IsNullOrWhiteSpace(row[1]))throw new System.IO.IOException(L.F("第 {0} 行需要姓名和头像路径",i+1));
    // Backslashes and slashes both become the platform separator before the path is made absolute.
    var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(folder,row[1].Trim().Replace('\\',System.IO.Path.DirectorySeparatorChar).Replace('/',System.IO.Path.DirectorySeparatorChar)));
    // Adding the separator to the folder path keeps a sibling folder whose name shares the prefix
    // from passing the check.
    if(!path.StartsWith(System.IO.Path.GetFullPath(folder)+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!System.IO.File.Exists(path))throw new System.IO.IOException(L.F("第 {0} 行头像不存在或不在资料文件夹内",i+1));
    var name=row[0].Trim();
    // The key is name plus path in composed Unicode form, so look-alike strings match. The same
    // name with another avatar is allowed.
    if(!importedRows.Add(name.Normalize(System.Text.NormalizationForm.FormC)+"\n"+path.Normalize(System.Text.NormalizationForm.FormC))){
     throw new System.IO.IOException(L.F("第 {0} 行与之前的姓名和头像完全重复",i+1));
    }
    var id=Guid.NewGuid().ToString("N");var p=new Person{id=id,name=name,
     avatar=directory+"/"+id+".png",thumbnail=directory+"/"+id+"_128.png",source=directory+"/"+id+"_source.png"};
    // Writes three images from the same file: a 1536 source that is not squared, and square
    // avatars at 512 and 128.
    NativeBridge.Prepare(path,store.Resolve(p.source),1536,false);NativeBridge.Prepare(path,store.Resolve(p.avatar),512,true);NativeBridge.Prepare(path,store.Resolve(p.thumbnail),128,true);
    people.Add(p);
   }catch(Exception e){error=e;break;}
   // With a header and 4 rows, row 1 reports 0.25 and "1 / 4". A row that fails breaks out before
   // reporting.
   progress((float)i/(rows.Count-1),L.T("正在处理头像 ")+i+" / "+(rows.Count-1));yield return null;
  }
  // On failure the whole new people folder is deleted, so images from rows that worked are removed
  // too.
  if(error!=null){var current=store.Resolve(directory);if(System.IO.Directory.Exists(current))System.IO.Directory.Delete(current,true);failed(error);}else completed(people);
 }
}

public sealed class StateStore {
 public readonly string root;public string ActiveDirectory{get;private set;}
 public bool Rehearsal{get;private set;}public bool RecoveryRequired{get;private set;}public string RecoveryNotice{get;private set;}
 /// <summary>
 /// True only when Load returned the backup's contents; ConfirmRecovery refuses to run without it.
 /// </summary>
 bool usableBackup;
 public string StatePath=>System.IO.Path.Combine(ActiveDirectory,"event.json");
 public StateStore(string directory){root=directory;System.IO.Directory.CreateDirectory(root);}
 public EventData Load(bool rehearsal){
  // Each Load clears the recovery state left by the previous mode.
  Rehearsal=rehearsal;ActiveDirectory=System.IO.Path.Combine(root,rehearsal?"Rehearsal":"Formal");System.IO.Directory.CreateDirectory(ActiveDirectory);RecoveryRequired=false;RecoveryNotice="";usableBackup=false;
  // A missing file means a new event, not a recovery case.
  if(!System.IO.File.Exists(StatePath))return new EventData();
  try{return Read(StatePath);}catch(Exception){
   var backup=StatePath+".backup";RecoveryRequired=true;
   if(System.IO.File.Exists(backup)){try{var recovered=Read(backup);usableBackup=true;RecoveryNotice=L.T("主文件损坏，正在显示最近恢复副本；核对最后批次后再确认续场。");return recovered;}catch{} }
   RecoveryNotice=L.T("活动文件损坏且无可用恢复副本。原文件保留；请恢复已导出的活动包，或明确重置当前数据。");return new EventData();
  }
 }
 /// <summary>
 /// Keeps the damaged main file as a timestamped copy, then saves the recovered data over it.
 /// </summary>
 public void ConfirmRecovery(EventData data){if(!RecoveryRequired)return;if(!usableBackup)throw new System.IO.IOException(RecoveryNotice);System.IO.File.Copy(StatePath,StatePath+".damaged-"+DateTime.Now.ToString("yyyyMMdd-HHmmss"),true);Save(data);RecoveryRequired=false;}
 public static EventData Read(string path){
  // A JSON text of null gives a null object, handled here. The title is cleaned before Validate,
  // and legacy keys are restored only on data that passed.
  var data=JsonUtility.FromJson<EventData>(System.IO.File.ReadAllText(path));if(data==null)throw new System.IO.IOException(L.T("文件为空"));if(data.preferences!=null)data.preferences.title=Preferences.CleanTitle(data.preferences.title);data.Validate();DefaultPrizes.RestoreLegacyKeys(data);return data;
 }
 public void Save(EventData data){
  // Validation runs first, so invalid data never reaches the disk.
  data.Validate();data.prizeTextVersion=1;data.savedAt=DateTimeOffset.Now.ToString("O");System.IO.Directory.CreateDirectory(ActiveDirectory);
  // Flush(true) forces the bytes to disk before the temp file takes the main file's place.
  var tmp=StatePath+".tmp";var backup=StatePath+".backup";using(var stream=new System.IO.FileStream(tmp,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None)){var bytes=System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(data,true));stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
  // Replace swaps the files and keeps the old main file as .backup. The first save uses Move,
  // since Replace needs an existing target.
  if(System.IO.File.Exists(StatePath))System.IO.File.Replace(tmp,StatePath,backup);else System.IO.File.Move(tmp,StatePath);
 }
 /// <summary>
 /// Copying the new state over the backup means an older backup can no longer be recovered later.
 /// </summary>
 public void Reset(EventData data){Save(data);System.IO.File.Copy(StatePath,StatePath+".backup",true);RecoveryRequired=false;RecoveryNotice="";usableBackup=false;}
 public string Resolve(string relative){
  if(string.IsNullOrEmpty(relative))return"";
  var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(ActiveDirectory,relative));
  // "assets/a.png" resolves inside ActiveDirectory, while "../Formal/event.json" throws.
  if(!path.StartsWith(ActiveDirectory+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException(L.T("素材路径超出活动目录"));return path;
 }
 public string ExportPackage(string directory){
  System.IO.Directory.CreateDirectory(directory);
  var targetPath=UniquePath(directory,(Rehearsal?"REHEARSAL_":"")+"ohluckydraw_"+DateTime.Now.ToString("yyyyMMdd_HHmmss"),".zip");var tempPath=targetPath+".tmp";
  try{
   using(var archive=System.IO.Compression.ZipFile.Open(tempPath,System.IO.Compression.ZipArchiveMode.Create)){
    // The +1 drops the leading separator; temp, damaged and backup files are left out.
    foreach(var file in System.IO.Directory.GetFiles(ActiveDirectory,"*",System.IO.SearchOption.AllDirectories)){var relative=file.Substring(ActiveDirectory.Length+1);if(relative.EndsWith(".tmp")||relative.Contains(".damaged-")||relative.EndsWith(".backup"))continue;System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive,file,relative,System.IO.Compression.CompressionLevel.NoCompression);}
   }
   // The final name appears only after the archive is closed, so a file with that name is a
   // complete zip.
   System.IO.File.Move(tempPath,targetPath);return targetPath;
  }catch{if(System.IO.File.Exists(tempPath))System.IO.File.Delete(tempPath);throw;}
 }
 public EventData Restore(string package){
  var temp=System.IO.Path.Combine(root,"restore-"+Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(temp);
  try{
   long total=0;
   // The 8 GB cap is a running total of the entries' declared sizes; entries with an empty Name
   // are folders.
   using(var archive=System.IO.Compression.ZipFile.OpenRead(package)){foreach(var entry in archive.Entries){total+=entry.Length;if(total>8L*1024*1024*1024)throw new System.IO.IOException(L.T("数据包解压后超过 8 GB，请检查资料规模"));var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(temp,entry.FullName));if(!path.StartsWith(temp+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException(L.T("数据包含非法路径"));if(string.IsNullOrEmpty(entry.Name))System.IO.Directory.CreateDirectory(path);else{System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));System.IO.Compression.ZipFileExtensions.ExtractToFile(entry,path);}}}
   var data=Read(System.IO.Path.Combine(temp,"event.json"));
   // Avatars marked "demo:" are accepted only in rehearsal; otherwise every avatar and thumbnail
   // file must exist in the package.
   foreach(var p in data.people){foreach(var asset in new[]{p.avatar,p.thumbnail}){if(!string.IsNullOrEmpty(asset)&&asset.StartsWith("demo:")&&Rehearsal)continue;if(string.IsNullOrEmpty(asset)||!System.IO.File.Exists(SafePackagePath(temp,asset)))throw new System.IO.IOException(L.T("活动包缺少人员头像或模式不匹配"));}}
   foreach(var prize in data.prizes.Concat(data.templates))if(!string.IsNullOrEmpty(prize.image)&&!System.IO.File.Exists(SafePackagePath(temp,prize.image)))throw new System.IO.IOException(L.T("活动包缺少奖品图片"));
   foreach(var asset in new[]{data.preferences.backgroundImage,data.preferences.logoImage}.Where(p=>!string.IsNullOrEmpty(p)))if(!System.IO.File.Exists(SafePackagePath(temp,asset)))throw new System.IO.IOException(L.T("活动包缺少背景或标志图片"));
   // The live folder is moved to .previous before the extracted folder takes its place, and moved
   // back if that fails. After a successful swap, finally finds no temp folder to delete.
   var previous=ActiveDirectory+".previous";if(Directory.Exists(previous))Directory.Delete(previous,true);Directory.Move(ActiveDirectory,previous);try{Directory.Move(temp,ActiveDirectory);}catch{Directory.Move(previous,ActiveDirectory);throw;}RecoveryRequired=false;return data;
  }finally{if(System.IO.Directory.Exists(temp))System.IO.Directory.Delete(temp,true);}
 }
 /// <summary>
 /// Uses the same containment rule as Resolve, but against the extraction folder.
 /// </summary>
 static string SafePackagePath(string directory,string relative){var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(directory,relative));if(!path.StartsWith(directory+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new System.IO.IOException(L.T("活动包素材路径非法"));return path;}
 /// <summary>
 /// Removes the folder that Restore kept and the damaged copies that ConfirmRecovery made.
 /// </summary>
 public void PurgeRetired(){var previous=ActiveDirectory+".previous";if(Directory.Exists(previous))Directory.Delete(previous,true);foreach(var path in Directory.GetFiles(ActiveDirectory,"event.json.damaged-*"))File.Delete(path);}
 public static string UniquePath(string directory,string stem,string extension){
  // Tries stem.zip, then stem_2.zip, stem_3.zip and so on until no file has the name.
  var path=System.IO.Path.Combine(directory,stem+extension);for(int i=2;System.IO.File.Exists(path);i++)path=System.IO.Path.Combine(directory,stem+"_"+i+extension);return path;
 }
}

public sealed class VisualQueue {
 sealed class Bag { public Queue<string> pending=new Queue<string>(); }
 /// <summary>
 /// One shuffle bag per key; current and active are set by the latest SetSource.
 /// </summary>
 readonly Dictionary<string,Bag> bags=new Dictionary<string,Bag>();readonly System.Random random=new System.Random();
 Dictionary<string,Person> current=new Dictionary<string,Person>();Bag active;
 /// <summary>
 /// Each key keeps its own shuffle state (for example the eligible pool and the whole roster); ids
 /// no longer in the source are dropped from the pending queue.
 /// </summary>
 public void SetSource(IEnumerable<Person> people,string key){current=new Dictionary<string,Person>();foreach(var p in people)current[p.id]=p;if(!bags.TryGetValue(key,out active))bags[key]=active=new Bag();active.pending=new Queue<string>(active.pending.Where(current.ContainsKey));}
 public Person Next(){
  // Returns null before active is touched, so calling it before any SetSource is harmless.
  if(current.Count==0)return null;
  // Fisher–Yates shuffle with j in 0..i, so each id appears once per round before any repeats.
  if(active.pending.Count==0){var ids=current.Keys.ToArray();for(int i=ids.Length-1;i>0;i--){var j=random.Next(i+1);(ids[i],ids[j])=(ids[j],ids[i]);}active.pending=new Queue<string>(ids);}
  // Every pending id is in current, since SetSource filters the queue and refills come from
  // current's keys.
  return current[active.pending.Dequeue()];
 }
}
}

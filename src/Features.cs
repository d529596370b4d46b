/*
 * Prepares and maintains files for a game mod manager. BundledAssets unpacks an embedded zip into
 * a per-user folder named after the zip's hash, and serves three named bridge assets from one of
 * three sources. ChinesePatch adds or removes one mod line in the game's mods file, under a
 * profile lock, with a backup and a temp-file replace. ComponentBatch runs a set of named
 * operations and keeps going past failures. ComponentCache downloads and checks shader and add-on
 * components into a new staging folder, then returns the assembled payload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
internal static class BundledAssets {
 /// <summary>
 /// resolved caches the extraction root for the process once CurrentRoot first asks for it; sync
 /// guards both that cache and the whole of Ensure.
 /// </summary>
 const string Resource="Orange3D.Bundle.zip"; static string resolved; static readonly object sync=new object();
 /// <summary>
 /// Only three asset names are accepted. The source is chosen in this order: the distribution
 /// bootstrap when it is enabled, then the authenticated install record when the assembly carries
 /// the update key resource, otherwise a manifest resource of the same name.
 /// </summary>
 public static byte[] ReadOwnAsset(string name) {
  if(name!="OrangeShootPresentation.jar" && name!="OrangeLaunchBridge.lua" && name!="OrangeStartup.jar") throw new InvalidDataException("Unknown bridge asset.");
  if(DistributionPaths.Enabled) return DistributionBootstrap.Asset("Assets/"+name);
  if(Assembly.GetExecutingAssembly().GetManifestResourceInfo("Launcher.UpdatePublicKey.xml")!=null) {
   string root=CoreDeployment.Root(AppDomain.CurrentDomain.BaseDirectory), path="Assets/"+name;
   CoreInstallRecord rec=CoreDeployment.ReadAuthenticated(root);
   // The record is searched for the asset's "Assets/" relative path. If no entry matches, the read
   // fails rather than falling back to the embedded resource.
   CoreFile f=rec.files.Find(m=>m.path==path);
   if(f==null) throw new InvalidDataException("Missing owned bridge asset.");
   CoreDeployment.RequireFile(root,path,f); return File.ReadAllBytes(CoreReleaseProtocol.Target(root,path));
  }
  using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if(s==null) throw new InvalidDataException("Missing bridge resource."); using(MemoryStream m=new MemoryStream()){ s.CopyTo(m); return m.ToArray(); } }
 }
 /// <summary>
 /// Embedded decides where CurrentRoot points. Without the bundled zip, the preset and notice
 /// folders are looked up beside the executable.
 /// </summary>
 public static bool Embedded { get { return Assembly.GetExecutingAssembly().GetManifestResourceInfo(Resource)!=null; } }
 public static string PresetPath { get { return Path.Combine(CurrentRoot,"PresetShaders"); } }
 public static string NoticePath { get { return Path.Combine(CurrentRoot,"ThirdPartyNotices"); } }
 static string CurrentRoot {
  get { if(!Embedded) return AppDomain.CurrentDomain.BaseDirectory;
    // Ensure takes the same lock again on this thread, which works because C# locks are reentrant.
    // The extraction runs at most once per process after it succeeds.
    lock(sync){ if(resolved==null) resolved=Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SYRONEXManager")); return resolved; } }
 }
 public static string Ensure(string dataRoot) {
  lock(sync) {
  if(!Embedded) throw new Exception("此开发程序未包含单文件资源。");
  // The folder version is the first 24 hex characters of the zip resource's SHA-256. A changed
  // bundle is therefore extracted into a new folder, and folders from earlier bundles are left as
  // they are.
  string version; using(Stream z=Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)) using(var h=System.Security.Cryptography.SHA256.Create()) version=BitConverter.ToString(h.ComputeHash(z)).Replace("-","").Substring(0,24);
  string root=Path.Combine(Path.GetFullPath(dataRoot),"bundled-assets",version); Directory.CreateDirectory(root);
  using(Stream z=Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)) using(ZipArchive a=new ZipArchive(z,ZipArchiveMode.Read)) {
   foreach(ZipArchiveEntry e in a.Entries) {
    // Separators are normalized and a trailing slash is trimmed, so "PresetShaders/" and
    // "PresetShaders" compare equal. Empty names are skipped.
    string name=e.FullName.Replace('\\','/').TrimEnd('/'); if(name.Length==0) continue;
    // Any entry outside the two permitted top-level folders aborts the whole extraction. Entries
    // already written stay on disk.
    if(!name.StartsWith("PresetShaders/",StringComparison.Ordinal) && !name.StartsWith("ThirdPartyNotices/",StringComparison.Ordinal) && name!="PresetShaders" && name!="ThirdPartyNotices") throw new Exception("集成资源含未知目录。");
    string target=DlssInstaller.SafePath(root,name);
    // The untrimmed FullName is tested here because name has already lost its trailing separator.
    if(e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(target); continue; }
    string sum; using(Stream s=e.Open())using(var h=System.Security.Cryptography.SHA256.Create()) sum=BitConverter.ToString(h.ComputeHash(s)).Replace("-","");
    // An existing file is kept when both its length and its hash match the entry. The entry is
    // therefore read twice: once to hash it and once to copy it.
    if(File.Exists(target) && new FileInfo(target).Length==e.Length && DlssInstaller.HashFile(target)==sum) continue;
    Directory.CreateDirectory(Path.GetDirectoryName(target)); string part=target+".new-"+Guid.NewGuid().ToString("N");
    // The copy goes to a uniquely named temp file and is re-hashed before it replaces or becomes
    // the target. The finally block removes the temp file whenever the write or check fails.
    try{ using(Stream s=e.Open()) using(FileStream o=File.Create(part)) s.CopyTo(o); if(DlssInstaller.HashFile(part)!=sum) throw new Exception("集成资源校验失败："+name); if(File.Exists(target))File.Replace(part,target,null);else File.Move(part,target); } finally{ if(File.Exists(part))File.Delete(part); }
   }
  }
  return root;
  }
 }
}

internal sealed class ChinesePatch {
 public const ulong Item = 3810637496UL;
 public const string Id = "LaoYuTranslationJava";
 /// <summary>
 /// LastBackup is set only when Change actually writes the mods file.
 /// </summary>
 public string LastBackup { get; private set; }

 public static bool Enabled(Engine e) {
  // The pattern matches only a line starting with optional whitespace, then "mod =
  // LaoYuTranslationJava" and a comma.
  return File.Exists(e.Mods) && Regex.IsMatch(File.ReadAllText(e.Mods), @"(?m)^\s*mod\s*=\s*LaoYuTranslationJava\s*,");
 }
 public static void Validate(string source) {
  string root = Path.Combine(source, "mods", Id);
  string c = Path.Combine(root, "common", "mod.info");
  string v42 = Path.Combine(root, "42", "mod.info");
  string jar = Path.Combine(root, "42", "media", "java", "client", Id + ".jar");
  if(!File.Exists(c) || !File.Exists(jar) || new FileInfo(jar).Length == 0L) throw new Exception("游戏内汉化文件不完整，请检查更新后重试。");
  // The optional 42/mod.info is appended to the common one, so the id and javaPkgName lines may
  // appear in either file.
  string text = File.ReadAllText(c) + (File.Exists(v42) ? "\n" + File.ReadAllText(v42) : "");
  if(!Regex.IsMatch(text, @"(?m)^id\s*=\s*LaoYuTranslationJava\s*$") || !Regex.IsMatch(text, @"(?m)^javaPkgName\s*=\s*laoyu\.javacn\s*$"))
   throw new Exception("汉化补丁结构已变化，未启用，请更新工具适配。");
 }
 /// <summary>
 /// The profile lock is held for the whole change. The Unlocked variants expect the caller to hold
 /// it already.
 /// </summary>
 public string Enable(Engine e, string source) { using(PlayProfileTransaction.Lock(e)) return EnableUnlocked(e, source); }
 string EnableUnlocked(Engine e, string source) {
  e.Guard();
  if(!CoreComponents.FrameworkReady(e)) throw new Exception("游戏内汉化需要 ZombieBuddy；请先安装框架。");
  Validate(source); return Change(e, true);
 }
 public string Disable(Engine e) { using(PlayProfileTransaction.Lock(e)) return DisableUnlocked(e); }
 string DisableUnlocked(Engine e) { e.Guard(); return Change(e, false); }
 string Change(Engine e, bool on) {
  // A missing mods file makes disabling a no-op that only returns a message, while enabling
  // throws.
  if(!File.Exists(e.Mods)) { if(!on) return "游戏内汉化未启用。"; throw new Exception("默认模组配置不存在。"); }
  byte[] before = File.ReadAllBytes(e.Mods);
  // The BOM is stripped on reading, and the file is written back without one.
  string text = Encoding.UTF8.GetString(before).TrimStart('\uFEFF');
  // Only the first "mods { ... }" block is used. The body cannot contain '}', so the match ends at
  // the first closing brace.
  var m = Regex.Match(text, @"\bmods\s*\{(?<body>[^}]*)\}");
  if(!m.Success) throw new Exception("模组列表格式无法识别，未修改汉化配置。");
  // Every existing entry line is removed together with its line break before the line is appended
  // again. For example, the body "\r\n    mod = A,\r\n    mod = LaoYuTranslationJava,\r\n" becomes
  // "\r\n    mod = A," after removal and TrimEnd. It then gets the same line back, so after equals
  // text and nothing is written.
  string body = Regex.Replace(m.Groups["body"].Value, @"(?m)^[ \t]*mod\s*=\s*LaoYuTranslationJava\s*,[^\r\n]*(?:\r?\n|$)", "");
  if(on) body = body.TrimEnd() + "\r\n    mod = LaoYuTranslationJava,\r\n";
  string after = text.Substring(0,m.Groups["body"].Index)+body+text.Substring(m.Groups["body"].Index+m.Groups["body"].Length);
  if(after == text) return on ? "游戏内汉化已配置；首次需游戏语言简体中文并批准 Java。" : "游戏内汉化已卸载启用配置。";
  // The local timestamp is combined with a GUID, so two changes in the same second still get
  // separate backup folders.
  string backup = Path.Combine(e.Data, "chinese-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(backup);
  LastBackup = backup;
  File.WriteAllBytes(Path.Combine(backup,"default.txt"), before);
  File.WriteAllText(Path.Combine(backup,"人工恢复汉化.txt"),"退出游戏后，仅移除 "+e.Mods+" 中的 mod = LaoYuTranslationJava, 可关闭汉化。\r\n本补丁没有覆盖 Viewpoint JAR、游戏语言或个人设置。工坊文件保留。\r\n完整 default.txt 备份恢复前，请先备份当前文件，避免覆盖之后的其他模组调整。",new UTF8Encoding(true));
  string tmp = e.Mods + ".orange-cn-" + Guid.NewGuid().ToString("N");
  try { File.WriteAllText(tmp, after, new UTF8Encoding(false));
        // The file is re-read just before the replace. If another process changed it since the
        // first read, the change is refused rather than overwriting that edit.
        if(!File.ReadAllBytes(e.Mods).SequenceEqual(before)) throw new Exception("配置被外部修改，拒绝覆盖。");
        e.Guard(); File.Replace(tmp,e.Mods,null); }
  finally { if(File.Exists(tmp)) File.Delete(tmp); }
  return (on ? "游戏内汉化已配置：老余汉化JAVA版。首次选择简体中文、批准 laoyu.javacn 并重启游戏。" : "游戏内汉化已卸载启用配置，保留工坊文件和个人设置。") + "\r\n修改：" + e.Mods + "\r\n备份：" + backup;
 }
}

internal static class ComponentBatch {
 /// <summary>Run level work independently; one failure is reported and skipped.</summary>
 public static string Run(Dictionary<string, Func<string>> work) {
  // Results are appended in the dictionary's enumeration order. With three items where one throws,
  // the header reports 1 failure, followed by three result blocks.
  var done = new List<string>(); int failed = 0;
  foreach(KeyValuePair<string, Func<string>> item in work) {
   try { done.Add("[完成] " + item.Key + "\r\n" + item.Value()); }
   catch(Exception ex) { failed++; done.Add("[失败] " + item.Key + "\r\n" + ex.Message); }
  }
  return (failed == 0 ? "所选组件操作完成。" : "部分完成：" + failed + " 个组件失败；其他组件已独立继续，详见逐项结果。") + "\r\n" + string.Join("\r\n\r\n", done.ToArray());
 }
}

internal static class ComponentCache {
 public static void ExtractZip(string zip, string target) {
  Directory.CreateDirectory(target);
  using(ZipArchive a = ZipFile.OpenRead(zip)) foreach(ZipArchiveEntry e in a.Entries) {
   string name = e.FullName.Replace('\\','/').TrimEnd('/');
   if(name.Length == 0) continue;
   string p = DlssInstaller.SafePath(target, name);
   // Only a trailing '/' marks a directory entry here. File.Create overwrites any existing file at
   // the target.
   if(e.FullName.EndsWith("/")) Directory.CreateDirectory(p);
   else { Directory.CreateDirectory(Path.GetDirectoryName(p)); using(Stream s=e.Open(), f=File.Create(p)) s.CopyTo(f); }
  }
 }
 static void FileFromZip(string zip, string name, string target) {
  using(ZipArchive a = ZipFile.OpenRead(zip)) {
   // Entries are matched by file name alone, ignoring folders and case. Exactly one match is
   // required.
   ZipArchiveEntry[] all = a.Entries.Where(e => string.Equals(Path.GetFileName(e.FullName), name, StringComparison.OrdinalIgnoreCase)).ToArray();
   if(all.Length != 1) throw new Exception("归档中目标文件不唯一或缺失：" + name);
   Directory.CreateDirectory(Path.GetDirectoryName(target));
   using(Stream s=all[0].Open(), f=File.Create(target)) s.CopyTo(f);
  }
 }
 static void Download(string url, string path, Action<int,string> progress, int stage, CancellationToken cancel, string expected = null) {
  if(progress != null) progress(stage, "下载 " + Path.GetFileName(path));
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  var r = (HttpWebRequest)WebRequest.Create(RemoteAddress.Map(url)); r.UserAgent = "Orange3DTool/2.0"; r.Timeout = 20000; r.ReadWriteTimeout = 30000;
  using(WebResponse w=r.GetResponse()) using(Stream input=w.GetResponseStream()) using(FileStream output=File.Create(path)) {
   // Dividing by 1048576 converts bytes to MiB, so 5,242,880 bytes shows as "5.0". A ContentLength
   // of -1 shows "?". Progress is reported at most about every 250 ms.
   byte[] b = new byte[131072]; long total = w.ContentLength; long got = 0; int n; DateTime last = DateTime.MinValue;
   while((n=input.Read(b,0,b.Length)) > 0) { cancel.ThrowIfCancellationRequested(); output.Write(b,0,n); got += n;
    if(progress != null && (DateTime.UtcNow-last).TotalMilliseconds > 250) { progress(stage, Path.GetFileName(path)+" · "+(got/1048576.0).ToString("F1")+" / "+(total>0?(total/1048576.0).ToString("F1"):"?")+" MB"); last=DateTime.UtcNow; } }
  }
  // The hash is checked only when an expected value is passed. Otherwise callers hash the file
  // afterwards for the record.
  if(expected != null && !string.Equals(DlssInstaller.HashFile(path), expected, StringComparison.OrdinalIgnoreCase)) throw new Exception("下载 SHA256 与作者发布值不符：" + Path.GetFileName(path));
 }
 static void ReShade(string setup, string destination) {
  byte[] zip = File.ReadAllBytes(setup); int start=-1;
  // The loop scans backwards for the end-of-central-directory signature within the last 65,557
  // bytes, which is the 22-byte record plus the largest possible comment.
  for(int i=zip.Length-22;i>=Math.Max(0,zip.Length-65557);i--) if(zip[i]==0x50&&zip[i+1]==0x4B&&zip[i+2]==5&&zip[i+3]==6) {
   // The archive start is the record position minus the central directory size (offset 12) and
   // minus its offset (offset 16). For example, a record at 1,000,000 with size 5,000 and offset
   // 900,000 gives a start of 95,000. That start is accepted only if it begins with "PK".
   long cd=i-BitConverter.ToUInt32(zip,i+12)-BitConverter.ToUInt32(zip,i+16);
   if(cd>=0&&cd<=int.MaxValue&&cd+4<zip.Length&&zip[(int)cd]==0x50&&zip[(int)cd+1]==0x4B){start=(int)cd;break;}
  }
  if(start<0) throw new Exception("ReShade 安装包内未找到有效 ZIP；未执行安装程序。");
  using(MemoryStream m=new MemoryStream(zip,start,zip.Length-start)) using(ZipArchive a=new ZipArchive(m,ZipArchiveMode.Read)) {
   ZipArchiveEntry e=a.GetEntry("ReShade64.dll"); if(e==null) throw new Exception("ReShade64.dll 不在官方安装包中。");
   using(Stream s=e.Open()) using(FileStream o=File.Create(destination)) s.CopyTo(o);
  }
  // The extracted DLL must contain both add-on export names as ASCII text and must have a file
  // version of at least 6.8.
  string text=Encoding.ASCII.GetString(File.ReadAllBytes(destination));
  if(!text.Contains("ReShadeRegisterAddon")||!text.Contains("ReShadeUnregisterAddon")) throw new Exception("ReShade DLL 没有附加组件 API。");
  var v=FileVersionInfo.GetVersionInfo(destination); if(v.FileMajorPart<6||(v.FileMajorPart==6&&v.FileMinorPart<8)) throw new Exception("ReShade 版本低于 6.8。");
 }
 public static string Prepare(string root, Action<int,string> progress, CancellationToken cancel) {
  // Each call gets a fresh staging folder named with a GUID. The returned payload folder lives
  // inside it.
  Directory.CreateDirectory(root); string stage=Path.Combine(root,"staging-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
  string payload=Path.Combine(stage,"payload"); Directory.CreateDirectory(payload);
  var sources=new List<object>();
  string feedUrl="https://github.com/jlrouzies-fr/DLSS5-Feeder/releases/download/v1.18.0-beta.1/DLSS5-Feeder-1.18.0-beta.1.zip";
  // Only this download has a pinned hash. The other downloads are hashed afterwards and recorded
  // in sources.json.
  string feedZip=Path.Combine(stage,"feeder.zip"); Download(feedUrl,feedZip,progress,5,cancel,"DF5E5DD5D15A88DE73885AD164FE6BF9E6CAFC728DB1133B9BE3FC8A25F5BBCB");
  FileFromZip(feedZip,"dlss5-feed.addon64",Path.Combine(payload,"dlss5-feed.addon64"));
  FileFromZip(feedZip,"DLSS5_Feed.fx",Path.Combine(payload,"reshade-shaders","Shaders","DLSS5_Feed.fx"));
  sources.Add(new {url=feedUrl,sha256=DlssInstaller.HashFile(feedZip),notes="上游固定实验版本，不宣称最新"});
  string shadeUrl="https://reshade.me/downloads/ReShade_Setup_6.8.0_Addon.exe"; string setup=Path.Combine(stage,"ReShade_Setup.exe"); Download(shadeUrl,setup,progress,20,cancel);
  ReShade(setup,Path.Combine(payload,"opengl32.dll"));
  sources.Add(new {url=shadeUrl,sha256=DlssInstaller.HashFile(setup),notes="只读取内嵌 DLL；不运行安装器"});
  foreach(string part in new[]{"ReShade.fxh","ReShadeUI.fxh","DrawText.fxh"}) {
   string u="https://raw.githubusercontent.com/crosire/reshade-shaders/slim/Shaders/"+part; Download(u,Path.Combine(payload,"reshade-shaders","Shaders",part),progress,30,cancel);
   sources.Add(new {url=u,notes="ReShade framework header"});
  }
  string lumUrl="https://codeload.github.com/umar-afzaal/LumeniteFX/zip/refs/heads/mainline"; string lumZip=Path.Combine(stage,"Lumenite.zip"); Download(lumUrl,lumZip,progress,40,cancel);
  string lumDir=Path.Combine(stage,"lumen"); ExtractZip(lumZip,lumDir);
  foreach(string f in Directory.GetFiles(lumDir,"*",SearchOption.AllDirectories)) {
   // Files under a "/Shaders/" or "/Textures/" segment are re-rooted under reshade-shaders from
   // that segment onward. For example, "LumeniteFX-mainline/Shaders/X.fx" becomes
   // "reshade-shaders/Shaders/X.fx". File.Copy does not overwrite, so a duplicate target throws.
   string rel=f.Substring(lumDir.Length+1).Replace('\\','/'); int s=rel.IndexOf("/Shaders/",StringComparison.Ordinal), t=rel.IndexOf("/Textures/",StringComparison.Ordinal);
   if(s>=0||t>=0){ string target="reshade-shaders/"+rel.Substring((s>=0?s:t)+1); string p=DlssInstaller.SafePath(payload,target); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.Copy(f,p); }
   else if(Path.GetFileName(f).IndexOf("license",StringComparison.OrdinalIgnoreCase)>=0||Path.GetFileName(f).IndexOf("credit",StringComparison.OrdinalIgnoreCase)>=0){ string p=Path.Combine(payload,"licenses","Lumenite-"+Path.GetFileName(f)); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.Copy(f,p); }
  }
  sources.Add(new {url=lumUrl,sha256=DlssInstaller.HashFile(lumZip),notes="运动向量估计；mainline 下载快照"});
  string[,] pinned={
   {"renodx-dlss5.addon64","https://github.com/RankFTW/rhi-repo/releases/download/renodx-dlss5-7.0.0-rc8/renodx-dlss5_7.0.0-rc8.zip"},
   {"nvngx_dlss.dll","https://github.com/RankFTW/rhi-repo/releases/download/dlss-310.9.1/nvngx_dlss_310.9.1.zip"},
   {"nvngx_dlssnr.dll","https://github.com/RankFTW/rhi-repo/releases/download/dlssnr-310.8.Lecram/nvngx_dlssnr_310.8.Lecram.zip"}};
  // Progress stages for these three downloads are 55, 65 and 75.
  for(int i=0;i<3;i++){ string u=pinned[i,1]; string z=Path.Combine(stage,pinned[i,0]+".zip"); Download(u,z,progress,55+i*10,cancel); FileFromZip(z,pinned[i,0],Path.Combine(payload,pinned[i,0])); sources.Add(new {url=u,sha256=DlssInstaller.HashFile(z),notes=(i==2?"上游安装器指定的第三方修改运行库，不是 NVIDIA 官方下载":"上游实验安装器指定的组件分发源")}); }
  string[][] raw={new[]{"Feeder-LICENSE.txt","https://raw.githubusercontent.com/jlrouzies-fr/DLSS5-Feeder/v1.18.0-beta.1/LICENSE"},new[]{"ReShade-LICENSE.txt","https://raw.githubusercontent.com/crosire/reshade/v6.8.0/LICENSE.md"}};
  // License downloads are optional. A failure is recorded in sources instead of aborting the
  // preparation.
  foreach(string[] r in raw) { try { Download(r[1],Path.Combine(payload,"licenses",r[0]),progress,90,cancel); } catch(Exception ex) { sources.Add(new {url=r[1],notes="许可下载未完成，请查原作者页面："+ex.Message}); } }
  DlssInstaller.ValidateCache(payload);
  // sources.json is written only after ValidateCache returns without throwing.
  File.WriteAllText(Path.Combine(payload,"sources.json"),new JavaScriptSerializer().Serialize(sources),new UTF8Encoding(false));
  if(progress!=null)progress(100,"DLSS 实验组件已准备完成"); return payload;
 }
}
}

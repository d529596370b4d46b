/*
 * Manages an installation root on disk. It reads and checks the installation record and owner
 * marker, and matches the record against a signed release manifest found under the runtime folder.
 * It also adopts an existing portable copy, installs into an empty folder through the update
 * transaction, and uninstalls owned files. Every state-changing entry point first takes a per-root
 * global mutex, then resolves paths through Safe, which confines them to the root. Small helpers
 * report whether the game-side framework and mod are present, and read the launcher version and
 * update key from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX {
 internal static class CoreComponents {
  public const ulong Buddy=3619862853UL;
  public const ulong Viewpoint=3809306528UL;
  /// <summary>
  /// True only when both the jar and the native library sit in the downloaded library folder.
  /// </summary>
  public static bool BuddyDownloaded(Engine e){return File.Exists(Path.Combine(e.BuddyLib,"ZombieBuddy.jar"))&&File.Exists(Path.Combine(e.BuddyLib,"zbNative.dll"));}
  /// <summary>
  /// Needs the configured flag, both files in the game folder, and a mods-file line such as "mod =
  /// ZombieBuddy," (an optional backslash may come before the name). Any exception, such as a
  /// missing mods file, yields false.
  /// </summary>
  public static bool FrameworkReady(Engine e){try{return e.FrameworkConfigured&&File.Exists(Path.Combine(e.Game,"ZombieBuddy.jar"))&&File.Exists(Path.Combine(e.Game,"zbNative.dll"))&&Regex.IsMatch(File.ReadAllText(e.Mods),@"(?m)^\s*mod\s*=\s*\\?ZombieBuddy\s*,");}catch{return false;}}
  /// <summary>
  /// The framework must be ready first. The mods file must then also hold a matching line for this
  /// mod.
  /// </summary>
  public static bool ViewpointConfigured(Engine e){return FrameworkReady(e)&&File.Exists(e.Mods)&&Regex.IsMatch(File.ReadAllText(e.Mods),@"(?m)^\s*mod\s*=\s*\\?Viewpoint\s*,");}
  /// <summary>
  /// Prefers the game-folder jar and falls back to the library copy. It reads the jar manifest one
  /// character at a time, up to 65536 characters, and stops at the first blank line. It returns the
  /// text after the 24-character prefix, so "Implementation-Version: 1.2.3" gives "1.2.3". Any
  /// failure returns the fallback text.
  /// </summary>
  public static string Version(Engine e){try{string p=Path.Combine(e.Game,"ZombieBuddy.jar");if(!File.Exists(p))p=Path.Combine(e.BuddyLib,"ZombieBuddy.jar");using(ZipArchive z=ZipFile.OpenRead(p)){ZipArchiveEntry een=z.GetEntry("META-INF/MANIFEST.MF");if(een==null)return "未读取到版本";using(StreamReader r=new StreamReader(een.Open())){StringBuilder b=new StringBuilder();for(int i=0;i<65536;i++){int c=r.Read();if(c<0)break;if(c=='\n'){string l=b.ToString().TrimEnd('\r');if(l.Length==0)break;if(l.StartsWith("Implementation-Version: ",StringComparison.OrdinalIgnoreCase))return l.Substring(24).Trim();b.Clear();}else b.Append((char)c);}}}}catch{}return "未读取到版本";}
 }

 public static class CoreUpdateTrust {
  /// <summary>
  /// Reads the embedded key on every access. Strict UTF-8 decoding throws on invalid bytes, and a
  /// missing resource throws InvalidDataException.
  /// </summary>
  public static string PublicKeyXml { get {using(System.IO.Stream s=typeof(CoreUpdateTrust).Assembly.GetManifestResourceStream("Launcher.UpdatePublicKey.xml")){if(s==null)throw new InvalidDataException("Missing embedded update trust key.");using(var reader=new StreamReader(s,new UTF8Encoding(false,true)))return reader.ReadToEnd();}} }
 }

 public static class AppVersion {
  /// <summary>
  /// Read runs once in the static initializer. A missing or unparsable version therefore fails type
  /// initialization on first use.
  /// </summary>
  static readonly string current=Read();
  public static string Current{get{return current;}}
  public static string ReleaseTag{get{return "v"+current;}}
  /// <summary>
  /// ParseVersion is called only to reject a malformed version; its result is discarded.
  /// </summary>
  static string Read(){using(System.IO.Stream s=typeof(AppVersion).Assembly.GetManifestResourceStream("Launcher.Version.txt")){if(s==null)throw new InvalidDataException("Missing embedded launcher VERSION.");using(var reader=new StreamReader(s,new UTF8Encoding(false,true))){string v=reader.ReadToEnd().Trim();CoreReleaseProtocol.ParseVersion(v);return v;}}}
 }

 public sealed class CoreFile {
  public string path;
  public string sha256;
  public string url;
  public long length;
 }

 public sealed class CoreManifest {
  public int schema;
  public string version;
  public string platform;
  public string minimumUpdaterVersion;
  public string notes;
  public List<CoreFile> files;
  /// <summary>
  /// Set only through AttachProof. Authenticate refuses any manifest whose envelope is null.
  /// </summary>
  internal CoreVerifiedEnvelope VerifiedEnvelope { get; private set; }
  internal void AttachProof(byte[] raw,byte[] signature,string identity){VerifiedEnvelope=new CoreVerifiedEnvelope(raw,signature,identity);}
 }

 public sealed class CoreInstallRecord {
  public int schema;
  public string root;
  public string installationId;
  public string version;
  public List<CoreFile> files;
 }

 public static class CoreDeployment {
  /// <summary>
  /// Relative paths use forward slashes and are always resolved through Safe.
  /// </summary>
  internal const string RecordName="orange-installation.json";
  internal const string Runtime="OrangeLauncherRuntime";
  internal const string Owner="OrangeLauncherRuntime/.orange-core-owner";
  internal const string Tasks="OrangeLauncherRuntime/CoreUpdates";
  internal const string BootstrapManifest="OrangeLauncherRuntime/CoreBootstrap/manifest.json";
  internal const string BootstrapSignature="OrangeLauncherRuntime/CoreBootstrap/manifest.sig";
  internal static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
  /// <summary>
  /// Returns a fresh serializer on each access. The 1 MiB JSON limit equals the size cap used when
  /// reading stored documents.
  /// </summary>
  internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }; } }
  /// <summary>
  /// Checks only the structure and the ownership marker through Read. No signature is verified
  /// here.
  /// </summary>
  public static bool Managed(string root){try{Read(root);return true;}catch{return false;}}
  public static CoreInstallRecord ReadAuthenticated(string root) { return ReadAuthenticated(root, CoreUpdateTrust.PublicKeyXml); }
  public static CoreInstallRecord ReadAuthenticated(string root, string key) {
   root = Root(root);
   return AuthenticateRecord(root, Read(root), key);
  }
  /// <summary>
  /// Candidates are the bootstrap folder plus each update folder whose name passes Id. A candidate
  /// is accepted when its verified manifest has the record's version and the same number of files,
  /// and each manifest file has a record entry with equal path, hash, length and url. IO, crypto
  /// and argument failures skip to the next candidate. The method throws only when none matches.
  /// </summary>
  internal static CoreInstallRecord AuthenticateRecord(string root, CoreInstallRecord record, string key) {
   var signed = new List<string>();
   if (File.Exists(Safe(root, BootstrapManifest))) signed.Add("OrangeLauncherRuntime/CoreBootstrap");
   string tasks = Safe(root, Tasks);
   if (Directory.Exists(tasks)) foreach (string dir in Directory.GetDirectories(tasks)) {
    string name = Path.GetFileName(dir);
    if (Id(name)) signed.Add("OrangeLauncherRuntime/CoreUpdates/" + name);
   }
   foreach (string relative in signed) {
    try {
     CoreManifest manifest=CoreReleaseProtocol.Verify(ReadBytes(Safe(root,relative+"/manifest.json"),1048576),ReadBytes(Safe(root,relative+"/manifest.sig"),1024),key,"0.0.0");
     if (manifest.version == record.version && manifest.files.Count == record.files.Count && manifest.files.All(f=>record.files.Any(r=>r.path==f.path&&r.sha256==f.sha256&&r.length==f.length&&r.url==f.url))) return record;
    } catch (IOException) {
    } catch (CryptographicException) {
    } catch (ArgumentException) {}
   }
   throw new CryptographicException("Installation record has no matching authenticated release metadata.");
  }
  public static CoreInstallRecord AdoptPortable(string root) { return AdoptPortable(root,CoreUpdateTrust.PublicKeyXml); }
  /// <summary>
  /// The record is checked again after taking the lock, because another process may have written it
  /// in between. The bootstrap manifest must verify and every listed file must match on disk. An
  /// existing owner id is reused; otherwise a new one is written. The record is written with
  /// CreateNew and returned through Read, so the ownership checks apply to it.
  /// </summary>
  public static CoreInstallRecord AdoptPortable(string root, string publicKeyXml) { root=Root(root); if(File.Exists(Safe(root,RecordName)))return ReadAuthenticated(root,publicKeyXml); using(Acquire(root)){ if(File.Exists(Safe(root,RecordName))) return ReadAuthenticated(root,publicKeyXml); CoreManifest manifest=CoreReleaseProtocol.Verify(ReadBytes(Safe(root,BootstrapManifest),1048576),ReadBytes(Safe(root,BootstrapSignature),1024),publicKeyXml,"0.0.0"); foreach(CoreFile file in manifest.files)RequireFile(root,file.path,file); string identity=File.Exists(Safe(root,Owner))?ReadOwner(root):Guid.NewGuid().ToString("N"); if(!File.Exists(Safe(root,Owner)))WriteNew(root,Owner,Utf8.GetBytes(identity)); var record=new CoreInstallRecord{schema=2,root=root,installationId=identity,version=manifest.version,files=manifest.files}; foreach(CoreFile file in manifest.files)RequireFile(root,file.path,file); WriteNew(root,RecordName,Utf8.GetBytes(Json.Serialize(record))); return Read(root);} }
  /// <summary>
  /// Finishing step after Uninstall left only the running uninstaller. Both the installation id and
  /// the uninstaller's hash must match the record. No other owned file may remain before the
  /// uninstaller and the record are deleted.
  /// </summary>
  public static void CompleteUninstall(string root,string installationId,string selfHash) {
   root=Root(root);
   using(Acquire(root)){
    CoreUpdateTransaction.EnsureNoPending(root);
    CoreInstallRecord record=Read(root);
    if(record.installationId!=installationId)throw new IOException("Uninstall installation identity changed.");
    CoreFile self=record.files.SingleOrDefault(f=>f.path=="卸载橙子启动器.exe");
    if(self==null||self.sha256!=selfHash)throw new IOException("Uninstall executable identity changed.");
    if(record.files.Any(f=>f.path!=self.path&&File.Exists(CoreReleaseProtocol.Target(root,f.path))))throw new IOException("Owned files remain; refusing delayed completion.");
    RequireFile(root,self.path,self);
    File.Delete(CoreReleaseProtocol.Target(root,self.path));
    File.Delete(Safe(root,RecordName));
   }
  }
  public static CoreInstallRecord Read(string root){ root=Root(root); return ReadRecord(root,ReadBytes(Safe(root,RecordName),1048576)); }
  /// <summary>
  /// ReadStoredObject is given the only keys the record may hold. The stored root must equal the
  /// resolved root, ignoring case, so a copied or moved folder fails. The file list is checked by
  /// wrapping it in a synthetic manifest for Validate. Each path goes through Target, and the owner
  /// marker must hold the same id.
  /// </summary>
  internal static CoreInstallRecord ReadRecord(string root, byte[] bytes){
   CoreReleaseProtocol.ReadStoredObject(bytes,new[]{"schema","root","installationId","version","files"});
   CoreInstallRecord record=Json.Deserialize<CoreInstallRecord>(Utf8.GetString(bytes));
   if(record==null||record.schema!=2||!string.Equals(root,record.root,StringComparison.OrdinalIgnoreCase)||!Id(record.installationId))throw new InvalidDataException("Invalid installation ownership record.");
   CoreReleaseProtocol.Validate(new CoreManifest{schema=1,version=record.version,platform="win-x64",minimumUpdaterVersion="1.0.0",notes="",files=record.files},"0.0.0");
   foreach(CoreFile file in record.files)CoreReleaseProtocol.Target(root,file.path);
   if(ReadOwner(root)!=record.installationId)throw new InvalidDataException("Installation ownership marker does not match.");
   return record;
  }
  public static CoreInstallRecord Install(string root,CoreManifest manifest,IDictionary<string,byte[]>files) { return Install(root,manifest,files,CoreUpdateTrust.PublicKeyXml); }
  /// <summary>
  /// Order matters. The signature is checked first, then the target must be empty and the downloads
  /// must be validated, all before anything is written. Only after that are the folders and the
  /// owner marker created and the release staged and applied. The predicate passed to ApplyLocked
  /// accepts every executable.
  /// </summary>
  public static CoreInstallRecord Install(string root,CoreManifest manifest,IDictionary<string,byte[]>files,string publicKeyXml){
   root=Root(root);
   using(Acquire(root)){
    CoreManifest authenticated=Authenticate(manifest,publicKeyXml,"0.0.0");
    if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any())throw new IOException("Installation destination is not empty.");
    CoreUpdateTransaction.ValidateDownloads(authenticated.files,files);
    Directory.CreateDirectory(root);
    Directory.CreateDirectory(Safe(root,Runtime));
    string identity=Guid.NewGuid().ToString("N");
    WriteNew(root,Owner,Utf8.GetBytes(identity));
    string session=CoreUpdateTransaction.StageLocked(root,authenticated,files,null,identity,null);
    CoreUpdateTransaction.ApplyLocked(root,session,exe=>true,null,publicKeyXml,null);
    return Read(root);
   }
  }
  /// <summary>
  /// The first pass opens each owned file exclusively, so a file in use aborts the uninstall before
  /// anything is deleted. The second pass deletes each file after its hash check. The running
  /// executable is skipped and the record is kept, so CompleteUninstall can finish later.
  /// </summary>
  public static string Uninstall(string root,string runningExe=null){
   root=Root(root);
   using(Acquire(root)){
    CoreUpdateTransaction.EnsureNoPending(root);
    CoreInstallRecord record=Read(root);
    ValidateBaseline(root,record);
    foreach(CoreFile file in record.files){string target=CoreReleaseProtocol.Target(root,file.path);if(File.Exists(target)&&!SamePath(target,runningExe)){using(new FileStream(target,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}}
    bool helper=false;
    foreach(CoreFile file in record.files){string target=CoreReleaseProtocol.Target(root,file.path);if(File.Exists(target)){if(SamePath(target,runningExe))helper=true;else{RequireFile(root,file.path,file);File.Delete(CoreReleaseProtocol.Target(root,file.path));}}}
    if(!helper)File.Delete(Safe(root,RecordName));
    return "卸载完成。保留个人文件和更新诊断记录。";
   }
  }
  /// <summary>
  /// A null second path never matches.
  /// </summary>
  internal static bool SamePath(string a,string b){return b!=null&&string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}
  internal static CoreManifest Authenticate(CoreManifest manifest,string key,string current){if(manifest==null||manifest.VerifiedEnvelope==null)throw new CryptographicException("A signed release envelope is required.");return CoreReleaseProtocol.Verify(manifest.VerifiedEnvelope.Raw,manifest.VerifiedEnvelope.Signature,key,current);}
  /// <summary>
  /// Passing the root through Target with a fixed name checks its form first. ValidateRoot then
  /// returns the normalized root.
  /// </summary>
  internal static string Root(string root){CoreReleaseProtocol.Target(root,"VERSION");return PortableDeployment.ValidateRoot(root);}
  /// <summary>
  /// Exactly 32 lowercase hex digits, the format of Guid "N". Using \A and \z also rejects a
  /// trailing newline.
  /// </summary>
  internal static bool Id(string value){return value!=null&&Regex.IsMatch(value,@"\A[0-9a-f]{32}\z");}
  /// <summary>
  /// Segments that are empty, ".", ".." or contain a backslash, colon or NUL are rejected, so
  /// "a//b" and "../x" fail. The resolved path must start with root plus a separator. Each ancestor
  /// up to the volume root is refused if it is a reparse point, while ancestors that do not exist
  /// yet are skipped.
  /// </summary>
  internal static string Safe(string root,string relative){if(string.IsNullOrEmpty(relative)||relative.Split('/').Any(p=>p==""||p=="."||p==".."||p.IndexOfAny(new[]{'\\',':','\0'})>=0))throw new InvalidDataException("Invalid runtime path.");string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Runtime path escapes root.");for(string item=full;item!=null;item=Path.GetDirectoryName(item)){try{if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Reparse points are not permitted.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}return full;}
  /// <summary>
  /// Rejects files that are empty or larger than max, and reads until the buffer is full. Snapshot
  /// mode also retries when the file is briefly missing.
  /// </summary>
  internal static byte[] ReadBytes(string path,int max){return SharingRetry(()=>{using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){if(stream.Length<1||stream.Length>max)throw new InvalidDataException("Invalid stored document size.");byte[] bytes=new byte[(int)stream.Length];int offset=0,n;while(offset<bytes.Length&&(n=stream.Read(bytes,offset,bytes.Length-offset))>0)offset+=n;if(offset!=bytes.Length)throw new EndOfStreamException();return bytes;}},true);}
  /// <summary>
  /// Retries sharing (32) and lock (33) violations, and file-not-found (2) in snapshot mode, using
  /// the low word of the HResult. That allows up to 21 attempts 25 ms apart; after that, or on any
  /// other error, the exception is rethrown.
  /// </summary>
  static T SharingRetry<T>(Func<T>action,bool snapshot=false){for(int i=0;;i++)try{return action();}catch(IOException e){int code=e.HResult&0xFFFF;if(i>=20||(code!=32&&code!=33&&(!snapshot||code!=2)))throw;Thread.Sleep(25);}}
  /// <summary>
  /// Capped at 64 bytes, and the content must pass Id exactly, with no trailing newline.
  /// </summary>
  internal static string ReadOwner(string root){string value=Utf8.GetString(ReadBytes(Safe(root,Owner),64));if(!Id(value))throw new InvalidDataException("Invalid runtime ownership marker.");return value;}
  /// <summary>
  /// Safe is called again after the directories are created, so newly made folders are checked for
  /// reparse points too. CreateNew fails if the file exists, and write-through plus Flush(true)
  /// push the bytes to disk.
  /// </summary>
  internal static void WriteNew(string root,string relative,byte[] bytes){string pInit=Safe(root,relative);Directory.CreateDirectory(Path.GetDirectoryName(pInit));string p=Safe(root,relative);using(FileStream s=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){s.Write(bytes,0,bytes.Length);s.Flush(true);}}
  /// <summary>
  /// Writes a uniquely named temporary sibling first, then replaces or moves it onto the target
  /// inside the retry loop. The prepared callback runs before every attempt.
  /// </summary>
  internal static void Atomic(string root,string relative,byte[] bytes,Action prepared=null){string temp=relative+"."+Guid.NewGuid().ToString("N")+".tmp";WriteNew(root,temp,bytes);SharingRetry(()=>{if(prepared!=null)prepared();string target=Safe(root,relative),source=Safe(root,temp);if(Directory.Exists(target))throw new IOException("A directory occupies a file target.");if(File.Exists(target))File.Replace(source,target,null);else File.Move(source,target);return true;});}
  /// <summary>
  /// The length is compared before hashing, so a file of the wrong size is never hashed. The hash
  /// compare ignores case.
  /// </summary>
  internal static bool Matches(string path,CoreFile file){return File.Exists(path)&&new FileInfo(path).Length==file.length&&string.Equals(CoreReleaseProtocol.HashFile(path),file.sha256,StringComparison.OrdinalIgnoreCase);}
  internal static void RequireFile(string root,string relative,CoreFile file){if(!Matches(CoreReleaseProtocol.Target(root,relative),file))throw new IOException("Owned file conflict: "+relative);}
  /// <summary>
  /// Missing files are allowed. A directory at an owned path, or a present file with different
  /// contents, throws.
  /// </summary>
  internal static void ValidateBaseline(string root,CoreInstallRecord record){foreach(CoreFile file in record.files){string p=CoreReleaseProtocol.Target(root,file.path);if(Directory.Exists(p)||(File.Exists(p)&&!Matches(p,file)))throw new IOException("Owned baseline conflict: "+file.path);}}
  internal static IDisposable Acquire(string root){return new RootLock(root);}
  /// <summary>
  /// The mutex name hashes the upper-cased root, so paths that differ only in case share one lock.
  /// WaitOne(0) never waits, and an abandoned mutex counts as acquired. If acquisition fails, the
  /// handle is disposed before the exception propagates. Dispose releases only a mutex this
  /// instance holds.
  /// </summary>
  private sealed class RootLock:IDisposable{readonly Mutex mutex;bool held;internal RootLock(string root){mutex=new Mutex(false,"Global\\OrangeLauncher.Core."+CoreReleaseProtocol.Hash(Utf8.GetBytes(root.ToUpperInvariant())));try{try{held=mutex.WaitOne(0);}catch(AbandonedMutexException){held=true;}if(!held)throw new IOException("Another process owns this installation transaction.");}catch{mutex.Dispose();throw;}}public void Dispose(){if(held){held=false;mutex.ReleaseMutex();}mutex.Dispose();}}
 }

 internal sealed class CoreVerifiedEnvelope {
  /// <summary>
  /// Arrays are cloned on construction and on every read, so callers cannot change the verified
  /// bytes.
  /// </summary>
  readonly byte[] raw, signature;
  public byte[] Raw{get{return (byte[])raw.Clone();}}
  public byte[] Signature{get{return (byte[])signature.Clone();}}
  public string KeyIdentity{get;private set;}
  internal CoreVerifiedEnvelope(byte[] raw,byte[] signature,string identity){this.raw=(byte[])raw.Clone();this.signature=(byte[])signature.Clone();KeyIdentity=identity;}
 }
}

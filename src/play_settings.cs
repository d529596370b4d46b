/*
 * Handles a game-side properties file and a mod list. ShaderSelection reads
 * viewpoint-live.properties once, keeps its original bytes and lists built-in and zip shader
 * packs. Its Select rewrites graphics.pack and graphics.mode only while the file still matches
 * that snapshot, making a backup first and swapping in a temp file. StartupHelp builds help text
 * from key bindings in the same file and stores a show/hide preference. ShootClient adds or
 * removes one mod line in engine.Mods while holding a lock, with a backup and a byte recheck
 * before replacing.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SYRONEX {
 sealed class ShaderSelection {
  public const string Eclipse="minecraft-Eclipse-Viewpoint-jianghuiban-v3";
  public const string EclipseFile="Eclipse-Viewpoint-jianghuiban-v3.zip";
  /// <summary>
  /// The existence flag and byte snapshot are fixed at construction, and Changed compares against
  /// them, so an instance goes stale once the file changes and must be rebuilt.
  /// </summary>
  readonly string root,backup,file;readonly byte[] original;readonly bool existed;readonly PropertyDocument document;
  public string Selected{get;private set;}
  public readonly System.Collections.Generic.List<ShaderChoice> Packs=new System.Collections.Generic.List<ShaderChoice>();
  public ShaderSelection(string user,string backups){
   root=user;backup=backups;file=Path.Combine(root,"viewpoint-live.properties");existed=File.Exists(file);
   original=existed?File.ReadAllBytes(file):new byte[0];document=new PropertyDocument(original);
   // Selected is empty when the key is absent.
   string s;Selected=document.Values.TryGetValue("graphics.pack",out s)?s:"";
   Packs.Add(new ShaderChoice{Id="normal",Name="Vanilla · 原版风格",Description="Viewpoint 内置基础效果，适合作为性能回退选项。"});
   Packs.Add(new ShaderChoice{Id="default",Name="Default · 默认效果",Description="Viewpoint 内置默认效果；工具不会自动替玩家选择第三方包。"});
   Packs.Add(new ShaderChoice{Id="vivid",Name="Vivid · 鲜艳效果",Description="Viewpoint 内置鲜艳风格。"});
   var dir=Path.Combine(root,"viewpoint-shaderpacks");
   if(Directory.Exists(dir))foreach(var p in Directory.GetFiles(dir,"*.zip").OrderBy(f=>f)){
    // Characters other than letters, digits, underscore and hyphen become underscores, e.g. "My
    // Pack.v2.zip" gives "minecraft-My_Pack_v2", and EclipseFile maps exactly onto the Eclipse id.
    var name=Path.GetFileNameWithoutExtension(p);var id="minecraft-"+System.Text.RegularExpressions.Regex.Replace(name,"[^A-Za-z0-9_-]","_");
    var c=new ShaderChoice{Id=id,Name=name,File=p,Description=id==Eclipse?"专为 Viewpoint 3D 模组适配的 Eclipse 光影包（用户提供 v3）。":"Minecraft / Iris 兼容光影包。"};
    // A pack that fails validation stays listed, marked invalid with the error text as its
    // description.
    try{Engine.ValidateShader(p);}catch(Exception e){c.Valid=false;c.Description="不可启用："+e.Message;}
    Packs.Add(c);
   }
   // Files whose names collide after sanitizing, such as "a b.zip" and "a_b.zip" (both
   // minecraft-a_b), are all marked invalid.
   foreach(var g in Packs.GroupBy(p=>p.Id).Where(x=>x.Count()>1))foreach(var c in g){c.Valid=false;c.Description="名称转换后 ID 重复，请先重命名文件再刷新。";}
  }
  /// <summary>
  /// True if the file appeared, vanished or its bytes differ from the snapshot; a file that is
  /// still absent counts as unchanged.
  /// </summary>
  public bool Changed(){return File.Exists(file)!=existed||(existed&&!File.ReadAllBytes(file).SequenceEqual(original));}
  /// <summary>
  /// Keys already present are rewritten in place through doc.Updated; only graphics.mode and
  /// graphics.pack may be appended, and any other new key throws.
  /// </summary>
  internal static byte[] PreparedProperties(PropertyDocument doc,System.Collections.Generic.Dictionary<string,string> changes){
   var updates=changes.Where(p=>doc.Values.ContainsKey(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
   var text=doc.Updated(updates);var add="";
   foreach(var p in changes.Where(x=>!doc.Values.ContainsKey(x.Key))){
    if(p.Key!="graphics.mode"&&p.Key!="graphics.pack")throw new Exception("不能新增未知设置。");
    add+=p.Key+"="+p.Value+"\r\n";
   }
   if(add.Length>0){
    // The decoder throws on invalid UTF-8 rather than substituting characters.
    var old=new System.Text.UTF8Encoding(false,true).GetString(text);
    // Adds a line break when the text does not end with one, so the first appended key is not
    // joined onto the last line.
    if(old.Length>0&&!old.EndsWith("\n")&&!old.EndsWith("\r"))add="\r\n"+add;
    text=text.Concat(System.Text.Encoding.UTF8.GetBytes(add)).ToArray();
   }
   return text;
  }
  public string Select(string id,bool gameRunning){
   if(Changed())throw new Exception("游戏或其他程序已改变光影设置，请刷新列表再选择，未覆盖新设置。");
   var p=Packs.SingleOrDefault(x=>x.Id==id);
   if(p==null||!p.Valid)throw new Exception("光影未安装、文件无效或 ID 重复，不能启用。");
   if(p.File!=null)Engine.ValidateShader(p.File);
   // A missing mode key is allowed and will be appended as Modern; any other existing mode is
   // refused.
   string mode;if(document.Values.TryGetValue("graphics.mode",out mode)&&mode!="Modern")throw new Exception("当前渲染模式请在游戏内切换光影包。");
   var changes=new System.Collections.Generic.Dictionary<string,string>{{"graphics.pack",id},{"graphics.mode","Modern"}};
   // Returns early without a backup when both keys already hold the target values.
   if(changes.All(x=>document.Values.ContainsKey(x.Key)&&document.Values[x.Key]==x.Value))return"已选择该光影。";
   var updated=PreparedProperties(document,changes);
   // A timestamp to the millisecond plus six GUID hex characters keeps backup folders for quick
   // repeated selections apart.
   var b=Path.Combine(backup,DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-shader-"+Guid.NewGuid().ToString("N").Substring(0,6));
   Directory.CreateDirectory(b);
   // The original is saved only if it existed; otherwise the note tells the user to remove the
   // created file.
   if(existed)File.WriteAllBytes(Path.Combine(b,"viewpoint-live.properties"),original);
   File.WriteAllText(Path.Combine(b,"人工恢复光影.txt"),"退出游戏后恢复："+file+"\r\n"+(existed?"复制本目录 viewpoint-live.properties 到上面的路径；整份恢复会覆盖后续设置，请先另存当前文件。":"原配置文件不存在；撤销时先备份当前文件，移走本工具新建的 viewpoint-live.properties。")+"\r\n本次选择："+id+"。",new System.Text.UTF8Encoding(true));
   Directory.CreateDirectory(root);var tmp=file+".orange-"+Guid.NewGuid().ToString("N")+".tmp";
   // The temp file sits beside the target. Changed is checked again right before the swap, and
   // File.Replace is used only when a file existed to replace. The finally block removes a
   // leftover temp on any failure.
   try{File.WriteAllBytes(tmp,updated);if(Changed())throw new Exception("保存期间配置改变，停止写入。备份："+b);if(existed)File.Replace(tmp,file,null);else File.Move(tmp,file);}
   finally{if(File.Exists(tmp))File.Delete(tmp);}
   return "已选择："+p.Name+"。下次启动应用。\r\n备份："+b;
  }
  /// <summary>
  /// Both arguments are ignored; the method only returns a fixed message.
  /// </summary>
  public string DefaultOnce(string marker,bool running){
   return "保留玩家已有光影选择；核心包不预装或自动选择第三方光影。";
  }
 }
 static class StartupHelp{
  /// <summary>
  /// A missing file or any content other than exactly "hidden" shows the help.
  /// </summary>
  public static bool ShouldShow(string preference){return !File.Exists(preference)||File.ReadAllText(preference)!="hidden";}
  public static void SetHidden(string preference,bool hidden){
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(preference)));File.WriteAllText(preference,hidden?"hidden":"show");
  }
  public static string Body(string root){
   // These defaults remain when the file or a key is absent; an empty value displays as unbound.
   string first="O（默认，尚未读取）",settings="DELETE（默认，尚未读取）",third="SHIFT+O（默认）";
   try{var file=Path.Combine(root,"viewpoint-live.properties");if(File.Exists(file)){
    var d=new PropertyDocument(File.ReadAllBytes(file));string shortcut;
    if(d.Values.TryGetValue("keys.firstPerson",out shortcut))first=shortcut.Length==0?"未绑定":shortcut;
    if(d.Values.TryGetValue("keys.settings",out shortcut))settings=shortcut.Length==0?"未绑定":shortcut;
    if(d.Values.TryGetValue("keys.thirdPerson",out shortcut))third=shortcut.Length==0?"未绑定":shortcut;
   }}catch{first+="，配置读取失败";}
   return"1. 安装需要的组件，完成 Java 授权后启动游戏。\r\n\r\n2. 进入游戏后，3D 开关当前绑定："+first+"\r\n第一／第三人称切换："+third+"\r\n设置窗口当前绑定："+settings+"\r\n枪械：右键瞄准；Ctrl+V 切换腰射/精瞄，以游戏实际绑定为准。\r\n\r\n3. 默认 O。如与其他操作冲突，点下方“编辑快捷键”；修改并保存，下次启动应用。\r\n\r\n4. 安装游戏内中文（老余汉化）；游戏语言选择简体中文，首次核对批准 laoyu.javacn / LaoYuTranslationJava.jar，然后重启。汉化版权归老余，不覆盖 Viewpoint 原始 JAR。\r\n\r\n5. 卸载所选组件后，下载文件、光影与存档保留。\r\n\r\n6. 核心包不预装或自动选择第三方光影；保留玩家导入的包及已有选择。“光影列表”可切换或回退。首次 Java 授权只允许来源确认的已安装组件，名称空白或未知不要直接允许。联机枪械功能需要服务器启用同名模组。";
  }
 }
 sealed class ShootClient{
  public const ulong Item=3813032735UL;public const string Id="ShootToThrillMultiplayer";
  public string LastBackup{get;private set;}
  /// <summary>
  /// Needs the engine enabled, a ZombieBuddy entry in the mod list and both files in the game
  /// folder.
  /// </summary>
  public static bool BaseReady(Engine engine){return engine.Enabled&&File.Exists(engine.Mods)&&Has(File.ReadAllText(engine.Mods),"ZombieBuddy")&&File.Exists(Path.Combine(engine.Game,"ZombieBuddy.jar"))&&File.Exists(Path.Combine(engine.Game,"zbNative.dll"));}
  public static bool Enabled(Engine engine){return File.Exists(engine.Mods)&&Has(File.ReadAllText(engine.Mods),Id);}
  /// <summary>
  /// Matches a line "mod = id," with optional spaces, and the comma is required. For Id, "mod =
  /// ShootToThrillMultiplayerTest," does not match because "Test" stands between the id and the
  /// comma.
  /// </summary>
  static bool Has(string text,string id){return System.Text.RegularExpressions.Regex.IsMatch(text,"(?m)^\\s*mod\\s*=\\s*"+System.Text.RegularExpressions.Regex.Escape(id)+"\\s*,");}
  public static void Validate(string source){
   string mod=Path.Combine(source,"mods",Id),info=Path.Combine(mod,"common","mod.info"),j=Path.Combine(mod,"42","media","java","client","ISeeThem.jar");
   // Requires mod.info with an exact id line and a non-empty jar.
   if(!File.Exists(info)||!File.Exists(j)||new FileInfo(j).Length==0||!System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(info),"(?m)^id\\s*=\\s*ShootToThrillMultiplayer\\s*$"))throw new Exception("射击多人版文件不完整或 Mod ID 已变化，未启用。请更新后重试。");
  }
  /// <summary>
  /// The unlocked variants assume this lock is already held.
  /// </summary>
  public string Enable(Engine engine,string source){using(PlayProfileTransaction.Lock(engine,null))return EnableUnlocked(engine,source);}
  string EnableUnlocked(Engine engine,string source){
   engine.Guard();
   if(!BaseReady(engine))throw new Exception("请先在首页安装 / 启用 3D 与 Buddy，再安装射击客户端测试。");
   Validate(source);
   var values=File.ReadAllText(engine.Mods);
   foreach(var id in new[]{"ShootToThrill","ShootToThrillMultiplayerTest","ISeeThem","ISeeThemMultiplayer","ProjectViewpointADS","ViewpointTrueBallistics"})
    if(Has(values,id))throw new Exception("检测到不兼容的射击模组："+id+"。请先在游戏模组列表关闭它。");
   var bridges=new PresentationBridge().Retire(engine);
   return Change(engine,true)+"\r\n"+bridges;
  }
  public string Disable(Engine engine){using(PlayProfileTransaction.Lock(engine,null))return DisableUnlocked(engine);}
  string DisableUnlocked(Engine engine){
   engine.Guard();
   var bridges=new PresentationBridge().Disable(engine);
   return Change(engine,false)+"\r\n"+bridges;
  }
  string Change(Engine engine,bool enable){
   if(!File.Exists(engine.Mods))throw new Exception("客户端默认模组列表不存在，未作修改。");
   var raw=File.ReadAllBytes(engine.Mods);var text=System.Text.Encoding.UTF8.GetString(raw);
   // Already in the requested state: returns without writing a backup.
   if(Has(text,Id)==enable)return enable?"枪械组件已启用，下次启动应用。":"枪械组件已关闭。";
   // Takes the first mods { ... } block, whose body cannot contain a closing brace.
   var m=System.Text.RegularExpressions.Regex.Match(text,@"\bmods\s*\{(?<body>[^}]*)\}");if(!m.Success)throw new Exception("模组列表格式无法识别，未作修改。");
   // Every existing line for the mod is removed first, so enabling appends exactly one line and
   // disabling leaves none.
   var body=System.Text.RegularExpressions.Regex.Replace(m.Groups["body"].Value,@"(?m)^[ \t]*mod\s*=\s*ShootToThrillMultiplayer\s*,[^\r\n]*(?:\r?\n|$)","");
   if(enable)body=body.TrimEnd()+"\r\n    mod = ShootToThrillMultiplayer,\r\n";
   var next=text.Substring(0,m.Groups["body"].Index)+body+text.Substring(m.Groups["body"].Index+m.Groups["body"].Length);
   var b=Path.Combine(engine.Data,"shoot-backups",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(b);LastBackup=b;
   File.WriteAllBytes(Path.Combine(b,"default.txt"),raw);File.WriteAllText(Path.Combine(b,"人工恢复射击配置.txt"),"退出游戏后，将备份 default.txt 复制回：\r\n"+engine.Mods+"\r\n整份恢复会覆盖后续模组调整，请先备份当前文件。\r\n也可只移除 mod = ShootToThrillMultiplayer, 一行；不要删除整个 mods 文件夹。",new System.Text.UTF8Encoding(true));
   var tmp=engine.Mods+".orange-shoot-"+Guid.NewGuid().ToString("N");
   // Writes without a BOM, then rechecks that the list still matches the bytes read and calls
   // Guard again before replacing.
   try{File.WriteAllText(tmp,next,new System.Text.UTF8Encoding(false));if(!File.ReadAllBytes(engine.Mods).SequenceEqual(raw))throw new Exception("模组列表被其他程序修改，拒绝覆盖。");engine.Guard();File.Replace(tmp,engine.Mods,null);}finally{if(File.Exists(tmp))File.Delete(tmp);}
   return (enable?"枪械组件已启用，下次启动应用。":"枪械组件已关闭；保留 3D、Buddy、工坊缓存及个人校准。")+"\r\n修改："+engine.Mods+"\r\n备份："+b;
  }
 }
}

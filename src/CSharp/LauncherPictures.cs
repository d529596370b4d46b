/*
 * Turns a save folder's thumb.png into a base64 PNG data URL, or returns an object with a null
 * dataUrl and a message saying why no picture is shown. Save resolves the folder from a save id;
 * Server builds a multiplayer folder name from host, port and a hash of the username. Both hand
 * the folder to Read, which checks size, signature and dimensions before encoding.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SYRONEX {
internal static class LauncherPictures {
 static object Empty(string message){return new { dataUrl=default(string), mime=default(string), message=message };}
 static object Read(string folder){string file=Path.Combine(folder,"thumb.png");LauncherMaintenance.NoReparse(file);if(!File.Exists(file))return Empty("尚无原版存档截图。");try{
   // A file over 512 KiB, or shorter than 24 bytes, is rejected before its header is inspected.
   var info=new FileInfo(file);if(info.Length>512*1024)return Empty("原版截图超过显示容量限制。");var bytes=File.ReadAllBytes(file);byte[] signature={137,80,78,71,13,10,26,10};if(bytes.Length<24||!bytes.Take(8).SequenceEqual(signature))return Empty("原版截图格式无效。");
   // The two header values must each lie in 1..8192 and their product in at most 16777216:
   // 4096×4096 passes exactly, while 8192×4096 (33554432) fails.
   long width=Big(bytes,16),height=Big(bytes,20);if(width<1||height<1||width>8192||height>8192||width*height>16777216)return Empty("原版截图尺寸超出限制。");
   // A full decode with validation must report the same size as the header, so a file whose header
   // does not match its image data is refused.
   using(var stream=new MemoryStream(bytes))using(var image=Image.FromStream(stream,true,true)){if(image.Width!=width||image.Height!=height)return Empty("原版截图尺寸不一致。");}
   return new{ dataUrl="data:image/png;base64,"+Convert.ToBase64String(bytes), mime="image/png", message="原版最后保存的截图"};
 }catch{return Empty("原版截图当前不可读取。");}
}
/// <summary>
/// Reads four bytes big-endian, e.g. 0,0,1,0 gives 256; Read's 24-byte minimum keeps offsets 16 and
/// 20 in range.
/// </summary>
static long Big(byte[] bytes,int offset){return ((long)bytes[offset]<<24)|((long)bytes[offset+1]<<16)|((long)bytes[offset+2]<<8)|bytes[offset+3];}
 public static object Save(Engine e,string id){return Read(SaveProfiles.ResolveSave(e,id));}
 public static object Server(Engine e,ServerLaunchTarget target){
   if(target==null||string.IsNullOrEmpty(target.Host)||string.IsNullOrEmpty(target.Username))return Empty("需要服务器地址、端口和角色账号才能匹配截图。");
   string account;using(var md5=System.Security.Cryptography.MD5.Create())account=BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(target.Username))).Replace("-","").ToLowerInvariant();
   // The key is host_port_ followed by the 32-character lowercase MD5 hex of the username; any
   // character that is invalid in a file name, or a length over 240, ends the lookup.
   string key=target.Host+"_"+target.Port+"_"+account;if(key.IndexOfAny(Path.GetInvalidFileNameChars())>=0||key.Length>240)return Empty("此连接方式无法安全匹配原版截图。");
   string root=Path.Combine(e.User,"Saves","Multiplayer");string folder=Path.Combine(root,key);
   LauncherMaintenance.NoReparse(folder);
   if(!Directory.Exists(folder))return Empty("该服务器角色尚无最后下线截图；不使用其他角色图片。");return Read(folder);
 }
}
}

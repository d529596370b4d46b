/*
 * Reports the game version, taking it from GameVersionProbe when that returns a value and
 * otherwise from the first line of version.txt in the game root. Every failure becomes a
 * GameVersionInfo with an empty value, the state "unknown" and a warning message, not an
 * exception.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SYRONEX {
internal sealed class GameVersionInfo {
 public string value="";
 public string state="unknown";
 public string source="version.txt";
 public string warning="";
}
internal static class LauncherStatusMetadata {
 public static GameVersionInfo GameVersion(string gameRoot){
  Version exact=GameVersionProbe.Read(gameRoot);
  return exact!=null?new GameVersionInfo{value=exact.ToString(),state="known",source="projectzomboid.jar"}:RootVersion(gameRoot);
 }
 static GameVersionInfo RootVersion(string gameRoot){
  try{
   string file=Path.Combine(Path.GetFullPath(gameRoot),"version.txt");
   // Walks from the file up through each parent to the root and stops with a warning at the first
   // reparse point; missing items are skipped.
   for(string item=file;item!=null;item=Path.GetDirectoryName(item))
    try{if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)return Unknown("游戏版本路径包含重解析点，未读取版本。");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}
   using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){
    long length=stream.Length;
    if(length<1||length>4096)return Unknown("游戏根目录 version.txt 为空或超过 4096 字节，版本未知。");
    byte[] bytes=new byte[(int)length];int offset=0;
    while(offset<bytes.Length){int count=stream.Read(bytes,offset,bytes.Length-offset);if(count==0)break;offset+=count;}
    // A short read, or a length that changed while reading, means the file was modified mid-read.
    if(offset!=bytes.Length||stream.Length!=length)return Unknown("读取期间游戏版本文件发生变化，请刷新后重试。");
    // The strict decoder throws on invalid UTF-8, and that exception is caught below as
    // ArgumentException.
    string text=new UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF');
    int end=text.IndexOfAny(new[]{'\r','\n'});string first=end<0?text:text.Substring(0,end);
    // Needs 2 to 4 dot-separated numbers, optionally followed by a hex token: "41.78.16 abc123"
    // yields "41.78.16", while "41" alone fails.
    Match match=Regex.Match(first,@"\A(?<version>[0-9]{1,5}(?:\.[0-9]{1,5}){1,3})(?:[ \t]+[0-9a-fA-F]+)?[ \t]*\z");
    return match.Success?new GameVersionInfo{value=match.Groups["version"].Value,state="known"}:Unknown("游戏根目录 version.txt 首行版本格式无法识别。");
   }
  }catch(FileNotFoundException){return Unknown("尚未找到游戏根目录 version.txt，版本未知。");}
  catch(DirectoryNotFoundException){return Unknown("尚未找到游戏根目录 version.txt，版本未知。");}
  catch(IOException){return Unknown("无法读取游戏根目录 version.txt，版本未知。");}
  catch(UnauthorizedAccessException){return Unknown("无权读取游戏根目录 version.txt，版本未知。");}
  catch(System.Security.SecurityException){return Unknown("无权读取游戏根目录 version.txt，版本未知。");}
  catch(ArgumentException){return Unknown("游戏版本文件路径或文本格式无效，版本未知。");}
  catch(NotSupportedException){return Unknown("游戏版本文件路径不受支持，版本未知。");}
 }
 /// <summary>
 /// Keeps the defaults: value "", state "unknown", source "version.txt".
 /// </summary>
 static GameVersionInfo Unknown(string warning){return new GameVersionInfo{warning=warning};}
}
}

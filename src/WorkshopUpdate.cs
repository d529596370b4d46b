/*
 * Decides which Workshop items must be downloaded again. Check asks the Steam Web API for each
 * item's official manifest id and reads Steam's local appworkshop ACF file and the active account
 * from the registry. For each item it then inspects the folder with ContentValid and compares the
 * local manifest and subscriber list in NeedsDownload. Parse and Read form a small tokenizer and
 * recursive reader for the ACF key-value text, giving nested dictionaries that Section walks
 * without throwing on missing keys. Each folder goes into WorkshopPlan.Paths, and items that need
 * work go into Needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SYRONEX
{
    // Compare Steam's installed manifest with the official one and require
    // the logged-in account to be among the item's subscribers.
    internal static class WorkshopUpdate
    {
        private static Dictionary<string, object> Parse(string text)
        {
            // Tokens are quoted strings, which may hold backslash escapes, and braces; whitespace
            // and unquoted text are dropped.
            string[] tokens = Regex.Matches(text, "\"(?:\\\\.|[^\"\\\\])*\"|[{}]").Cast<Match>().Select(m => m.Value).ToArray();
            int i = 0;
            return Read(tokens, ref i);
        }
        private static Dictionary<string, object> Read(string[] tokens, ref int index)
        {
            var data=new Dictionary<string,object>();
            while(index<tokens.Length)
            {
                // A closing brace ends the current level, and a brace where a key is expected is
                // rejected; a repeated key overwrites the earlier value.
                string key=tokens[index++]; if(key=="}") break; if(key=="{") throw new Exception("工坊缓存格式无法识别。");
                if(index>=tokens.Length)throw new Exception("工坊缓存不完整。");
                string value=tokens[index++];
                // Example: the tokens "a" { "b" "1" } give a mapped to a dictionary holding b
                // mapped to 1.
                data[key.Trim('"')]=value=="{"?(object)Read(tokens,ref index):value.Trim('"');
            }
            return data;
        }
        private static Dictionary<string,object> Section(Dictionary<string,object> data,string key)
        { return data.TryGetValue(key,out object v)&&v is Dictionary<string,object> d?d:new Dictionary<string,object>(); }

        public static bool NeedsDownload(string vdf,ulong id,string manifest,string account,bool contentValid)
        {
            var root=Section(Parse(vdf),"AppWorkshop");
            var installed=Section(Section(root,"WorkshopItemsInstalled"),id.ToString());
            var details=Section(Section(root,"WorkshopItemDetails"),id.ToString());
            // Any failed check means download: invalid content, an empty account, no installed
            // manifest, a manifest differing from the official one, or no subscribedby entry.
            if(!contentValid||account.Length==0 || !installed.TryGetValue("manifest",out object installedManifest)||Convert.ToString(installedManifest)!=manifest || !details.TryGetValue("subscribedby",out object by)) return true;
            // subscribedby is split into whole digit runs, so account 12 does not match 123.
            return !Regex.Matches(Convert.ToString(by),"\\d+").Cast<Match>().Any(m=>m.Value==account);
        }
        private static string ActiveAccount()
        {
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
            { string value=key==null?"":Convert.ToString(key.GetValue("ActiveUser")); return value=="0"?"":value; }
        }
        public static Dictionary<ulong,string> Query(ulong[] ids, CancellationToken cancel)
        {
            var request=(HttpWebRequest)WebRequest.Create(RemoteAddress.Map("https://api.steampowered.com/ISteamRemoteStorage/GetPublishedFileDetails/v1/"));
            request.Method="POST";request.ContentType="application/x-www-form-urlencoded";request.Timeout=15000;request.ReadWriteTimeout=15000;
            // Example: ids {5,7} give
            // itemcount=2&publishedfileids%5B0%5D=5&publishedfileids%5B1%5D=7, with %5B and %5D as
            // encoded brackets.
            string body="itemcount="+ids.Length+string.Concat(ids.Select((id,i)=>"&publishedfileids%5B"+i+"%5D="+id));
            byte[] data=Encoding.UTF8.GetBytes(body);request.ContentLength=data.Length;
            // Registering Abort lets cancellation break a blocked send or response read; the token
            // is also checked once before sending.
            using(cancel.Register(request.Abort)){cancel.ThrowIfCancellationRequested();using(Stream r=request.GetRequestStream())r.Write(data,0,data.Length);using(WebResponse response=request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream())){
            var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
            var outer=(Dictionary<string,object>)root["response"];var result=new Dictionary<ulong,string>();
            foreach(object item in (System.Collections.IEnumerable)outer["publishedfiledetails"])
            {
                var d=(Dictionary<string,object>)item;ulong id=ulong.Parse(Convert.ToString(d["publishedfileid"]));
                // Any item that was not requested, has a result other than 1, has another
                // consumer_app_id or lacks hcontent_file fails the whole query instead of being
                // skipped.
                if(!ids.Contains(id)||Convert.ToString(d["result"])!="1"||Convert.ToString(d["consumer_app_id"])!="108600"||!d.ContainsKey("hcontent_file"))throw new Exception("官方工坊版本信息不可用，未自动重下。请核对工坊访问权限。");
                string manifest=Convert.ToString(d["hcontent_file"]);
                if(!Regex.IsMatch(manifest,"^[1-9][0-9]*$"))throw new Exception("工坊版本号无效，未发起下载。");
                result[id]=manifest;
            }
            // This catches requested ids that the response left out.
            if(result.Count!=ids.Length)throw new Exception("工坊版本信息不完整，未发起下载。");
            return result;
            }
            }
        }
        private static bool ContentValid(ulong id,string folder)
        {
            if(!Directory.Exists(folder))return false;
            // An addon item is valid when some mod.info, in a folder directly under mods or one
            // level below, has an id equal to the addon's Id; a missing mods folder or any other
            // exception counts as invalid.
            var addon=ViewpointAddons.All.FirstOrDefault(a=>a.Item==id);if(addon!=null){
                try{
                    LauncherMaintenance.NoReparse(folder);
                    string mods=Path.Combine(folder,"mods");
                    foreach(string gameRootCandidate in Directory.GetDirectories(mods))
                    {
                        LauncherMaintenance.NoReparse(gameRootCandidate);
                        string[] gameRoots=Directory.GetDirectories(gameRootCandidate)
                            .Concat(new[]{gameRootCandidate}).ToArray();
                        foreach(string candidate in gameRoots)
                        {
                            LauncherMaintenance.NoReparse(candidate);
                            string info=Path.Combine(candidate,"mod.info");
                            string version;
                            if(ViewpointAddons.Metadata(info).TryGetValue("id",out version)&&version==addon.Id)return true;
                        }
                    }
                }catch{ }
                return false;
            }
            // Other items are checked by their own validator, a required file pair, or a mod.info
            // id line searched anywhere in the folder; a validator exception means invalid.
            if(id==3810637496UL){try{ChinesePatch.Validate(folder);return true;}catch{return false;}}
            if(id==3813032735UL){try{ShootClient.Validate(folder);return true;}catch{return false;}}
            if(id==3619862853UL)
                return File.Exists(Path.Combine(folder,"mods","ZombieBuddy","libs","ZombieBuddy.jar"))
                    && File.Exists(Path.Combine(folder,"mods","ZombieBuddy","libs","zbNative.dll"));
            return Directory.EnumerateFiles(folder,"mod.info",System.IO.SearchOption.AllDirectories).Any(p=>
                Regex.IsMatch(File.ReadAllText(p),"(?m)^id\\s*=\\s*"+(id==3809306528UL?"Viewpoint":"PZVoxelStudioViewpoint")+"\\s*$"));
        }
        public static WorkshopPlan Check(Engine engine, ulong[] ids, CancellationToken cancel)
        {
            var official=Query(ids,cancel);
            // The game root is two levels above engine.Workshop; when the ACF file is missing the
            // text is empty, no installed manifest is found, and every item needs download.
            string gameRoot=Path.GetDirectoryName(Path.GetDirectoryName(engine.Workshop));
            string acf=Path.Combine(gameRoot,"appworkshop_108600.acf");
            string vdf=File.Exists(acf)?File.ReadAllText(acf):"";
            string account=ActiveAccount();
            if(account.Length==0)throw new Exception("无法核实当前 Steam 登录账号；未自动重下或占用游戏，请登录 Steam 后重试。");
            var plan=new WorkshopPlan();
            foreach(ulong id in ids){cancel.ThrowIfCancellationRequested();string folder=Path.Combine(engine.Workshop,id.ToString());plan.Paths[id]=folder;if(NeedsDownload(vdf,id,official[id],account,ContentValid(id,folder)))plan.Needed.Add(id);}
            return plan;
        }
    }
}

/*
 * Runs Workshop downloads in a child process of the same executable and relays results as one-line
 * JSON messages. Fetch starts this program with --workshop-worker through Transport. In the child,
 * Run checks the item ids, downloads them with SteamWorkshop.Fetch and prints progress, paths or
 * error messages to standard output. Transport parses each line, records paths, errors or protocol
 * faults under a lock, waits with a deadline and cancellation, and throws unless the child exits
 * with code 0 after a complete paths message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    internal static class WorkshopWorker
    {
        public static bool AllowItem(ulong id)
        {
            return id == 3810637496UL ||
                   id == 3813032735UL ||
                   InstallWorkflow.Requested(true).Contains(id) ||
                   ViewpointAddons.All.Any(a => a.Item == id);
        }
        internal static string SafeMessage(string message)
        {
            // Any 17-digit number is masked before LauncherJournal.Sanitize runs, and the result
            // is cut to 2000 characters.
            string clean = LauncherJournal.Sanitize(Regex.Replace(message ?? "", "\\b\\d{17}\\b", "[Steam ID 已隐藏]"));
            return clean.Substring(0, Math.Min(2000, clean.Length));
        }
        public static int Run(string game, string itemText, bool force)
        {
            var json=new JavaScriptSerializer();
            try
            {
                // A non-numeric or empty id makes ulong.Parse throw, which is reported as an error
                // message; duplicates are removed before the allow check.
                var ids=itemText.Split(',').Select(ulong.Parse).Distinct().ToArray();
                if(ids.Length==0 || ids.Any(id=>!AllowItem(id)))throw new Exception("下载请求含未知条目。");
                var paths=SteamWorkshop.Fetch(game,ids,(value,text)=>
                {
                    Console.WriteLine(json.Serialize(new{kind="progress",value=value,text=SafeMessage(text)}));
                    Console.Out.Flush();
                },CancellationToken.None,420,false,force);
                Console.WriteLine(json.Serialize(new{kind="paths",paths=paths.ToDictionary(p=>p.Key.ToString(),p=>p.Value)}));
                Console.Out.Flush();
                return 0;
            }
            catch(Exception ex)
            {
                Console.WriteLine(json.Serialize(new{kind="error",message=SafeMessage(ex.Message)}));
                Console.Out.Flush();
                return 1;
            }
        }
        public static Dictionary<ulong, string> Fetch(string game, ulong[] ids, Action<int, string> progress, CancellationToken cancel, bool force)
        {
            // Under Mono the child is launched from this assembly's location, otherwise from the
            // current process image.
            return Transport(game, ids, progress, cancel, force, Type.GetType("Mono.Runtime") != null ? typeof(WorkshopWorker).Assembly.Location : Process.GetCurrentProcess().MainModule.FileName);
        }
        internal static Dictionary<ulong, string> Transport(string game, ulong[] ids, Action<int, string> progress, CancellationToken cancel, bool force, string executable)
        {
            cancel.ThrowIfCancellationRequested();
            var serializer=new JavaScriptSerializer{MaxJsonLength=65536};
            // A trailing backslash is trimmed from game so it cannot escape the closing quote on
            // the command line; ids are comma-joined as Run expects.
            var start=new ProcessStartInfo(executable,"--workshop-worker \""+game.TrimEnd('\\')+"\" "+string.Join(",",ids)+(force?" --force":""))
                { UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8 };
            using(var process=new Process { StartInfo=start })
            {
                Dictionary<ulong,string> result = null;
                string failure = null;
                string protocolError = null;
                object sync=new object();
                process.OutputDataReceived += (s,e)=>
                {
                    // Only lines starting with { are parsed, and nothing is recorded after
                    // cancellation.
                    if(e.Data==null || !e.Data.StartsWith("{") || cancel.IsCancellationRequested) return;
                    try
                    {
                        // Lines over 65536 characters, progress values outside -1 to 100, unknown
                        // kinds and paths messages whose keys are not exactly the requested ids
                        // all fall to the catch below; only the first error message is kept.
                        if(e.Data.Length>65536)throw new Exception();
                        var message=serializer.Deserialize<Dictionary<string,object>>(e.Data);
                        string kind=Convert.ToString(message["kind"]);
                        if(kind=="progress")
                        {
                            int value=Convert.ToInt32(message["value"]);
                            if(value<-1 || value>100)throw new Exception();
                            if(progress!=null)progress(value,SafeMessage(Convert.ToString(message["text"])));
                        }
                        else if(kind=="paths")
                        {
                            var values=(Dictionary<string,object>)message["paths"];
                            var parsed=values.ToDictionary(p=>ulong.Parse(p.Key),p=>Convert.ToString(p.Value));
                            if(parsed.Count!=ids.Length || parsed.Any(p=>!ids.Contains(p.Key) || string.IsNullOrWhiteSpace(p.Value)))throw new Exception();
                            lock(sync)result=parsed;
                        }
                        else if(kind=="error")lock(sync){if(failure==null)failure=SafeMessage(Convert.ToString(message["message"]));}
                        else throw new Exception();
                    }
                    catch
                    {
                        // Valid JSON with an untrusted message value is recorded
                        // as a protocol failure, not an uncaught worker exception.
                        lock(sync)protocolError="工坊下载子进程协议响应无效。";
                    }
                };
                // Standard error is read and discarded so the child cannot block on a full pipe.
                process.ErrorDataReceived += (s,e)=>{};
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Example: three ids allow 3*480+30 = 1470 seconds before the child is killed.
                var deadline=DateTime.UtcNow.AddSeconds(ids.Length*480+30);
                try
                {
                    while(!process.WaitForExit(100))
                    {
                        cancel.ThrowIfCancellationRequested();
                        if(DateTime.UtcNow>deadline)throw new Exception("工坊下载子进程超时。");
                    }
                    // The wait without a timeout after the timed loop lets the asynchronous output
                    // handlers finish before the results are read.
                    process.WaitForExit();
                }
                catch
                {
                    // On cancellation or timeout the child is killed and given up to 5 seconds to
                    // exit before the exception is rethrown.
                    if(!process.HasExited){process.Kill();process.WaitForExit(5000);}
                    throw;
                }
                cancel.ThrowIfCancellationRequested();
                // The worker's error message is reported first, then a protocol fault, then the
                // generic incomplete-result message.
                if(process.ExitCode!=0 || failure!=null || protocolError!=null || result==null || ids.Any(id=>!result.ContainsKey(id)))
                    throw new Exception((string.IsNullOrWhiteSpace(failure)?(protocolError??"原生工坊下载阶段失败：未收到完整下载结果。"):failure)+"\r\n下载子进程已退出，释放 Steam 游戏身份。");
                return result;
            }
        }
    }
}

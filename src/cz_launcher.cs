/*
 * Subscribes to and downloads Steam Workshop items by loading the game folder's own
 * steam_api64.dll at run time, binding its flat exports to delegates, and pumping Steam callbacks
 * by hand. Fetch drives the work: it initialises Steam under app id 108600, locates the UGC and
 * utils interfaces, then for each id waits until the subscription flag is set and either reuses
 * the installed folder or requests a download. A shared pump drains callbacks into a result map.
 * The map of item id to install folder is returned, and the library is released afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;
using System.IO.Compression;

namespace SYRONEX {
  internal static class SteamWorkshop {
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr LoadLibraryEx(string name, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("kernel32.dll")]
    static extern bool FreeLibrary(IntPtr module);
    /// <summary>
    /// Resolves an export and wraps it as a delegate, so a missing function fails with a readable
    /// error instead of a null delegate.
    /// </summary>
    static T Load<T>(IntPtr dll, string name) where T:class {
      IntPtr p=GetProcAddress(dll, name);
      if(p==IntPtr.Zero) throw new Exception("Steam API 不提供 "+name+"，请更新游戏后重试。");
      return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool Init(); [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr GetInterface(); [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetPipe();
    /// <summary>
    /// Sequential layout with 8-byte packing mirrors the native callback record, so Data and Size
    /// sit where the dispatcher writes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=8)] struct Callback { public int User,Id; public IntPtr Data; public int Size; }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool Next(int pipe, out Callback cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void VoidCall();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void PipeCall(int pipe);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate ulong Subscribe(IntPtr self, ulong id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool Completed(IntPtr self, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool Result(IntPtr self, ulong call, IntPtr buffer, int size, int callback, [MarshalAs(UnmanagedType.I1)] out bool failed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool Download(IntPtr self, ulong id, [MarshalAs(UnmanagedType.I1)] bool priority);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool DownloadInfo(IntPtr self, ulong id, out ulong done, out ulong total);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate uint ItemState(IntPtr self, ulong id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]
    delegate bool InstallInfo(IntPtr self, ulong id, out ulong size, System.Text.StringBuilder folder, uint capacity, out uint time);
    /// <summary>
    /// All three must hold: the expected app, the same item that was requested, and result code 1,
    /// which the code treats as success.
    /// </summary>
    public static bool SuccessResult(uint app, ulong id, uint result, ulong requested) {
      return app==108600 && id==requested && result==1;
    }
    /// <summary>
    /// Three known item ids get display names; any other id falls back to its decimal text.
    /// </summary>
    public static string ComponentName(ulong id) {
      if (id==3619862853UL) return "ZombieBuddy 加载器";
      if (id==3809306528UL) return "Viewpoint 3D 模组";
      if (id==3810302175UL) return "额外 3D 物件包";
      return id.ToString();
    }
    /// <summary>
    /// Sizes are shown in MiB with one decimal and invariant culture, e.g. done=5242880,
    /// total=10485760 gives "5.0 / 10.0 MB". A zero total means Steam has not reported a size yet.
    /// </summary>
    public static string FormatDownloadProgress(ulong id, ulong done, ulong total) {
      if (total==0) return "等待 Steam 返回下载量 · "+ComponentName(id);
      return "Steam 下载 · "+ComponentName(id)+" · "+(done/1048576.0).ToString("F1", CultureInfo.InvariantCulture)+" / "+(total/1048576.0).ToString("F1", CultureInfo.InvariantCulture)+" MB";
    }
    /// <summary>
    /// Returns at once if the low state bit, which this loop treats as the subscribed flag, is
    /// already set. Otherwise it subscribes once and polls for at most 15000 ms through the
    /// injected clock and wait, so tests can drive time.
    /// </summary>
    internal static void EnsureSubscribed(ulong id, Func<ulong,uint> state, Action<ulong> subscribe, Action pump, CancellationToken cancel, Action<int,string> progress, Func<long> elapsed, Action<int> wait) {
      cancel.ThrowIfCancellationRequested();
      if((state(id)&1)!=0) return;
      subscribe(id);
      // lastProgress starts at -1000 so the first poll (waited=0) already passes the one-second
      // throttle and reports immediately.
      long start=elapsed(), lastProgress=-1000;
      for(;;) {
        cancel.ThrowIfCancellationRequested();
        pump();
        cancel.ThrowIfCancellationRequested();
        uint observed=state(id);
        long waited=elapsed()-start;
        if(waited>=15000) throw new Exception("Steam 订阅状态同步超时：item="+id+"，phase=subscription-sync，state="+observed+"，elapsed="+waited+"ms。订阅请求已成功，但当前账号标志未及时确认；未激活组件。");
        if((observed&1)!=0) return;
        if(progress!=null&&waited-lastProgress>=1000) {
          progress(-1,"等待 Steam 同步订阅状态 · "+ComponentName(id)+" · item="+id+"，state="+observed+"，elapsed="+waited+"ms");
          lastProgress=waited;
        }
        cancel.ThrowIfCancellationRequested();
        // Sleeps at most 100 ms but never past the deadline, e.g. at 14950 ms elapsed it waits
        // only 50 ms before the final check.
        long delay=15000-(elapsed()-start);
        if(delay>0) wait((int)Math.Min(100,delay));
      }
    }
    /// <summary>
    /// Bare overload with no pump, no cancellation and no progress reporting.
    /// </summary>
    public static void EnsureSubscribed(ulong id, Func<ulong,uint> state, Action<ulong> subscribe) {
      EnsureSubscribed(id,state,subscribe,delegate { },CancellationToken.None,null);
    }
    public static void EnsureSubscribed(ulong id, Func<ulong,uint> state, Action<ulong> subscribe, Action pump, CancellationToken cancel, Action<int,string> progress) {
      Stopwatch clock=Stopwatch.StartNew();
      // Waits on the token's handle, so cancelling wakes the sleep early and throws instead of
      // finishing the interval.
      EnsureSubscribed(id,state,subscribe,pump,cancel,progress,delegate { return clock.ElapsedMilliseconds; },delegate(int ms) { if(cancel.WaitHandle.WaitOne(ms)) cancel.ThrowIfCancellationRequested(); });
    }
    internal static void CaptureDownload(Dictionary<ulong,uint> results, HashSet<ulong> selected, uint app, ulong id, uint code) {
      // Ignores callbacks for other apps or for items not requested in this call. A later result
      // for the same item overwrites the earlier one.
      if(app==108600&&selected.Contains(id)) results[id]=code;
    }
    internal static void ValidateSubscription(uint code, ulong returned, ulong requested) {
      if(code!=1||returned!=requested) throw new Exception("Steam 订阅被拒绝：item="+requested+"，phase=subscription-result，returned="+returned+"，EResult="+code);
    }
    /// <summary>
    /// Three outcomes: false while no result has arrived, true on success, and an exception for any
    /// captured failure code.
    /// </summary>
    internal static bool DownloadCompleted(Dictionary<ulong,uint> results, ulong id) {
      uint status;
      if(!results.TryGetValue(id,out status)) return false;
      if(!SuccessResult(108600,id,status,id)) throw new Exception("Steam 下载失败：item="+id+"，phase=download，EResult="+status+"。未激活组件。");
      return true;
    }
    internal static void RequestDownload(Dictionary<ulong,uint> results, ulong id, Func<ulong,bool> download) {
      // Skips the download call when a successful result is already recorded. A recorded failure
      // throws from DownloadCompleted before download is tried.
      if(!DownloadCompleted(results,id)&&!download(id)) throw new Exception("Steam 拒绝下载条目 "+id+"；请确认登录和工坊访问权限。");
    }
    /// <summary>
    /// Requires bits 1 and 4 set and none of bits 8, 16 or 32. For example, state 5 is reusable,
    /// while 13 (5|8) is not.
    /// </summary>
    public static bool CanReuse(uint state) { return (state&5)==5&&(state&0x38)==0; }
    /// <summary>
    /// Returns only folders that were confirmed to exist. With subscriptionsOnly, items without a
    /// usable local folder are left out rather than treated as errors; force skips reuse and always
    /// downloads. A duplicate id in ids makes the second Add throw.
    /// </summary>
    public static Dictionary<ulong,string> Fetch(string game, ulong[] ids, Action<int,string> progress, CancellationToken cancel, int seconds = 420, bool subscriptionsOnly = false, bool force = false) {
      if(progress!=null) progress(-1,"正在连接 Steam · 初始化工坊接口");
      if(!Environment.Is64BitProcess) throw new Exception("工坊下载需要 64 位工具。");
      string dll=Path.Combine(game,"steam_api64.dll");
      if(!File.Exists(dll)) throw new Exception("找不到游戏的 steam_api64.dll。");
      // The full path is passed so the DLL is loaded from the game folder.
      IntPtr module=LoadLibraryEx(Path.GetFullPath(dll),IntPtr.Zero,0x1100);
      if(module==IntPtr.Zero) throw new Exception("无法载入游戏自带 Steam API，错误 "+Marshal.GetLastWin32Error());
      // The previous environment values are saved so the finally block can restore them after
      // Steam reads the app id.
      bool initialized=false; VoidCall shutdown=null; string old=Environment.GetEnvironmentVariable("SteamAppId"), oldGame=Environment.GetEnvironmentVariable("SteamGameId");
      try {
        Environment.SetEnvironmentVariable("SteamAppId","108600"); Environment.SetEnvironmentVariable("SteamGameId","108600");
        // Uses SteamAPI_Init when exported, otherwise falls back to SteamAPI_InitSafe.
        Init init=Load<Init>(module, GetProcAddress(module,"SteamAPI_Init")==IntPtr.Zero?"SteamAPI_InitSafe":"SteamAPI_Init");
        shutdown=Load<VoidCall>(module,"SteamAPI_Shutdown");
        if(!init()) throw new Exception("Steam 初始化失败：请登录 Steam，并确认当前账号拥有游戏；未下载任何组件。");
        initialized=true;
        IntPtr ugc=IntPtr.Zero;
        // Probes interface versions 021 down to 015 and keeps the first that returns a non-null
        // pointer.
        for(int v=21;v>=15;v--) {
          IntPtr f=GetProcAddress(module,"SteamAPI_SteamUGC_v"+v.ToString("D3"));
          if(f!=IntPtr.Zero) { ugc=((GetInterface)Marshal.GetDelegateForFunctionPointer(f,typeof(GetInterface)))(); if(ugc!=IntPtr.Zero) break; }
        }
        if(ugc==IntPtr.Zero) throw new Exception("Steam UGC 接口不可用。");
        Download download=Load<Download>(module,"SteamAPI_ISteamUGC_DownloadItem");
        DownloadInfo downloadInfo=Load<DownloadInfo>(module,"SteamAPI_ISteamUGC_GetItemDownloadInfo");
        InstallInfo installInfo=Load<InstallInfo>(module,"SteamAPI_ISteamUGC_GetItemInstallInfo");
        // Manual dispatch must be enabled before the pump below can pull callbacks with
        // GetNextCallback.
        Load<VoidCall>(module,"SteamAPI_ManualDispatch_Init")();
        int pipe=Load<GetPipe>(module,"SteamAPI_GetHSteamPipe")();
        PipeCall frame=Load<PipeCall>(module,"SteamAPI_ManualDispatch_RunFrame");
        Next next=Load<Next>(module,"SteamAPI_ManualDispatch_GetNextCallback");
        PipeCall free=Load<PipeCall>(module,"SteamAPI_ManualDispatch_FreeLastCallback");
        var installed=new Dictionary<ulong,string>();
        ItemState itemState=Load<ItemState>(module,"SteamAPI_ISteamUGC_GetItemState");
        Subscribe subscribe=Load<Subscribe>(module,"SteamAPI_ISteamUGC_SubscribeItem");
        IntPtr utils=Load<GetInterface>(module,"SteamAPI_SteamUtils_v010")();
        Completed completed=Load<Completed>(module,"SteamAPI_ISteamUtils_IsAPICallCompleted");
        Result result=Load<Result>(module,"SteamAPI_ISteamUtils_GetAPICallResult");
        Dictionary<ulong,uint> downloadResults=new Dictionary<ulong,uint>();
        HashSet<ulong> selectedDownloads=new HashSet<ulong>(ids);
        bool downloaded=false,reused=false;
        // Shared by subscription and download waits: runs one frame, then drains every pending
        // callback. FreeLastCallback sits in finally so each callback is released even when
        // cancellation or parsing throws mid-loop.
        Action pump=delegate {
          cancel.ThrowIfCancellationRequested(); frame(pipe); Callback cb;
          while(next(pipe,out cb)) {
            // For callback id 3406 with at least 20 bytes, it reads the app id at offset 0, the
            // item id at 8 and the result code at 16.
            try { cancel.ThrowIfCancellationRequested(); if(cb.Id==3406&&cb.Size>=20) CaptureDownload(downloadResults,selectedDownloads,unchecked((uint)Marshal.ReadInt32(cb.Data,0)),unchecked((ulong)Marshal.ReadInt64(cb.Data,8)),unchecked((uint)Marshal.ReadInt32(cb.Data,16))); }
            finally { free(pipe); }
          }
        };
        for(int i=0;i<ids.Length;i++) {
          ulong id=ids[i];
          cancel.ThrowIfCancellationRequested();
          if(progress!=null) progress(-1,(subscriptionsOnly?"确认工坊订阅 · ":"确认工坊订阅并下载 · ")+ComponentName(id));
          ulong app=id; Func<ulong,uint> state=delegate(ulong item) { return itemState(ugc,item); };
          // Subscribes and waits up to 45 s for the API call to finish, pumping meanwhile so
          // download callbacks are not lost. It then reads a 16-byte result with the code at
          // offset 0 and the item id at offset 8.
          Action<ulong> sub=delegate(ulong item) {
            ulong call=subscribe(ugc,item); if(call==0) throw new Exception("Steam 无法发起订阅："+item);
            DateTime deadline=DateTime.UtcNow.AddSeconds(45); bool failed;
            while(!completed(utils,call,out failed)) { cancel.ThrowIfCancellationRequested(); if(DateTime.UtcNow>deadline) throw new Exception("Steam 订阅确认超时："+item); pump(); Thread.Sleep(100); }
            cancel.ThrowIfCancellationRequested(); if(failed) throw new Exception("Steam 订阅请求失败："+item);
            IntPtr data=Marshal.AllocHGlobal(16);
            try {
              if(!result(utils,call,data,16,1313,out failed)||failed) throw new Exception("无法验证 Steam 订阅结果："+item);
              uint code=unchecked((uint)Marshal.ReadInt32(data));
              ulong returned=unchecked((ulong)Marshal.ReadInt64(data,8));
              ValidateSubscription(code,returned,item);
            } finally { Marshal.FreeHGlobal(data); }
          };
          EnsureSubscribed(app,state,sub,pump,cancel,progress);
          if(subscriptionsOnly) {
            var folder=new System.Text.StringBuilder(4096); ulong size; uint stamp;
            // Only an already reusable, existing folder is recorded; anything else is silently
            // skipped in this mode.
            if(CanReuse(itemState(ugc,id))&&installInfo(ugc,id,out size,folder,(uint)folder.Capacity,out stamp)&&Directory.Exists(folder.ToString())) installed.Add(id,folder.ToString());
            if(progress!=null) progress((i+1)*100/ids.Length,"已确认 Steam 订阅 · "+ComponentName(id));
            continue;
          }
          // A success captured earlier, for example while pumping during subscription, sends the
          // item straight to the download path without requesting it again.
          bool alreadyComplete=DownloadCompleted(downloadResults,id);
          if(!alreadyComplete&&!force&&CanReuse(itemState(ugc,id))) {
            var folder=new System.Text.StringBuilder(4096); ulong size; uint stamp;
            // Once the state says the item is reusable, a missing install folder is an error
            // instead of a reason to download again.
            if(!installInfo(ugc,id,out size,folder,(uint)folder.Capacity,out stamp)||!Directory.Exists(folder.ToString())) throw new Exception("订阅成功，但未找到安装文件："+id);
            installed.Add(id,folder.ToString()); reused=true;
            if(progress!=null) progress((i+1)*100/ids.Length,"使用已存在的本地文件 · "+ComponentName(id));
            continue;
          }
          RequestDownload(downloadResults,id,delegate(ulong item) { return download(ugc,item,false); });
          DateTime stop=DateTime.UtcNow.AddSeconds(seconds), lastProgress=DateTime.MinValue;
          bool complete=false;
          while(!complete&&DateTime.UtcNow<stop) {
            cancel.ThrowIfCancellationRequested(); pump();
            complete=DownloadCompleted(downloadResults,id);
            ulong done,total; bool known=downloadInfo(ugc,id,out done,out total);
            if(progress!=null&&(DateTime.UtcNow-lastProgress).TotalSeconds>=1) {
              // Overall percent spreads each item over an equal share, e.g. item index 1 of 3 at
              // half done gives 100*(1+0.5)/3 = 50. An unknown total reports -1.
              progress(!known||total==0?-1:(int)(100*(i+Math.Min(1,(double)done/total))/ids.Length), FormatDownloadProgress(id,known?done:0,known?total:0));
              lastProgress=DateTime.UtcNow;
            }
            if(!complete) Thread.Sleep(100);
          }
          // Timing out throws instead of returning the folder, so stale files are never reported
          // as updated.
          if(!complete) throw new Exception("等待 Steam 下载超时："+id+"。未把旧文件标成更新完成。");
          var folderOut=new System.Text.StringBuilder(4096); ulong s; uint t;
          if(!installInfo(ugc,id,out s,folderOut,(uint)folderOut.Capacity,out t)||!Directory.Exists(folderOut.ToString())) throw new Exception("Steam 回报成功，但安装目录尚不可验证："+id);
          installed.Add(id,folderOut.ToString()); downloaded=true;
        }
        // The final message tells apart a run that only confirmed subscriptions, one with
        // downloads only, one mixing downloads and reuse, and one that reused everything.
        if(progress!=null) progress(100,subscriptionsOnly?"工坊订阅已确认；可用本地目录 "+installed.Count+" / "+ids.Length:(downloaded?(reused?"工坊下载已确认，部分组件使用已存在的本地文件":"工坊下载成功并确认安装目录"):"使用已存在的本地文件；已确认订阅与安装目录"));
        return installed;
      } finally { if(initialized&&shutdown!=null) shutdown(); Environment.SetEnvironmentVariable("SteamAppId",old); Environment.SetEnvironmentVariable("SteamGameId",oldGame); FreeLibrary(module); }
    }
  }
  /// <summary>
  /// Holds fixed descriptive data about one add-on, linked to a Workshop item through Item. Warning
  /// defaults to an empty string when not given.
  /// </summary>
  internal sealed class ViewpointAddon {
    public string Key,Id,Title,Description,Warning; public ulong Item;
    public ViewpointAddon(string key,ulong item,string id,string title,string description,string warning="") { Key=key; Item=item; Id=id; Title=title; Description=description; Warning=warning; }
  }
  /// <summary>
  /// Plain holder with no behaviour of its own: a folder, two file paths and a string metadata map.
  /// </summary>
  internal sealed class AddonFiles { public string Folder,Info,Jar; public Dictionary<string,string> Metadata; }
}

/*
 * Coordinates background work for the launcher window and starts that window. ModernDispatchQueue
 * runs actions on the thread pool, one at a time through a single-slot semaphore unless an action
 * bypasses it. A bypass raises a generation counter, so mutations still waiting in line cancel
 * themselves when they reach the front. Counters kept under one lock track running operations and
 * pending mutations: a restart can be reserved only while no mutation is pending, and new
 * mutations are refused while a restart is reserved. ModernBootstrap.Run chooses its startup path
 * from an embedded resource and the arguments, then runs the form and returns its exit code.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;

namespace SYRONEX
{
    internal sealed class ModernDispatchQueue
    {
        private readonly SemaphoreSlim queue = new SemaphoreSlim(1, 1);
        private readonly object gate = new object();
        /// <summary>
        /// generation rises with each bypassed Execute call; operations counts every action from
        /// entry to completion, whether queued or not; mutations counts ExecuteMutation calls that
        /// have not yet finished.
        /// </summary>
        private int generation, mutations, operations;
        private bool restarting;
        /// <summary>
        /// Fails while another restart is reserved or any mutation is queued or running. On success
        /// the caller must later call ReleaseRestart, or every new mutation stays refused.
        /// </summary>
        public bool TryReserveRestart()
        {
            lock (gate)
            {
                if (restarting || mutations != 0) return false;
                restarting = true;
                return true;
            }
        }
        public void ReleaseRestart()
        {
            lock (gate) restarting = false;
        }
        public bool RestartReserved { get { lock (gate) return restarting; } }
        public bool CanRestart { get { lock (gate) return !restarting && mutations == 0; } }
        /// <summary>
        /// Polls every 25 ms until no operation is counted, and throws if work is still running
        /// after about 12 seconds. It does not stop new work from starting in the meantime.
        /// </summary>
        public async Task Drain()
        {
            var deadline = DateTime.UtcNow.AddSeconds(12);
            for (;;)
            {
                bool active;
                lock (gate) active = operations != 0;
                if (!active) return;
                if (DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("本机读取尚未结束，请稍后重试。");
                await Task.Delay(25);
            }
        }
        /// <summary>
        /// Counted for Drain but skips the semaphore, so it can run alongside queued work.
        /// </summary>
        public async Task<object> ExecuteSnapshot(Func<object> action)
        {
            lock (gate) operations++;
            try { return await Task.Run(action); }
            finally { lock (gate) operations--; }
        }
        public async Task<object> Execute(Func<object> action, bool bypass = false)
        {
            lock (gate) operations++;
            try
            {
                // Runs at once. Raising the generation makes each mutation that read the old value
                // and has not yet started throw when it is dequeued; a mutation that is already
                // running is unaffected.
                if (bypass)
                {
                    Interlocked.Increment(ref generation);
                    return await Task.Run(action);
                }
                await queue.WaitAsync();
                try { return await Task.Run(action); }
                finally { queue.Release(); }
            }
            finally { lock (gate) operations--; }
        }
        public async Task<object> ExecuteMutation(Func<object> action)
        {
            Func<object> work = null;
            var pending = new PendingMutation(); pending.action = action; pending.owner = this;
            bool forming = false;
            try
            {
                lock (gate)
                {
                    if (restarting) throw new InvalidOperationException("正在准备启动器重启，暂停新的修改。");
                    mutations++; forming = true;
                }
                // A bypass issued after this read but before Run starts cancels this mutation.
                pending.requested = Volatile.Read(ref generation);
                return await Execute(work = pending.Run, false);
            }
            finally
            {
                // The count is only undone if it was taken; a refusal during a restart throws
                // before incrementing.
                if (forming) lock (gate) mutations--;
            }
        }
        private sealed class PendingMutation
        {
            public int requested;
            public ModernDispatchQueue owner;
            public Func<object> action;
            public object Run()
            {
                if (requested != Volatile.Read(ref owner.generation))
                    throw new OperationCanceledException("已取消尚未开始的任务。");
                return action();
            }
        }
    }
    internal static class ModernBootstrap
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Start(string assets, string[] args)
        {
            using (var form = new ModernForm(assets, args))
            {
                Application.Run(form);
                return form.ExitCode;
            }
        }
        public static int Run(string[] args)
        {
            try
            {
                // The embedded update key marks a self-contained build; only such builds without
                // distribution paths run the health check, portable adoption and recovery handoff.
                bool selfContained = typeof(ModernBootstrap).Assembly.GetManifestResourceInfo("Launcher.UpdatePublicKey.xml") != null;
                if (selfContained && !DistributionPaths.Enabled)
                {
                    if (args.Length > 0 && args[0] == "--core-update-health")
                        new CoreHealthStartup(args);
                    else
                    {
                        var shell = AppDomain.CurrentDomain.BaseDirectory;
                        CoreDeployment.AdoptPortable(shell);
                        // A true result ends with exit code 0 before any window is shown.
                        if (CoreUpdaterProgram.HandoffRecovery(shell, CoreUpdateTrust.PublicKeyXml)) return 0;
                    }
                }
                var assets = ModernAssets.Prepare();
                return Start(assets, args);
            }
            catch (Exception e)
            {
                // In preview mode with a path argument, the error text is written to that path
                // plus ".error.txt" instead of being shown in a dialog.
                if (args.Length > 1 && args[0] == "--modern-preview")
                {
                    File.WriteAllText(args[1] + ".error.txt", e.ToString());
                    return 1;
                }
                MessageBox.Show("界面启动失败：" + e.Message + "\n\n请确认微软 WebView2 Runtime 已安装。官方地址：https://developer.microsoft.com/microsoft-edge/webview2/\n未修改游戏安装或配置。", "OZL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}

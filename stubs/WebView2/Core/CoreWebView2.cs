// Stand-in for Microsoft.Web.WebView2.Core, for running the launcher where no WebView2 browser exists (Linux, Mono).
// It holds only the members the launcher calls. It renders no HTML and runs no script: it maps https://orange.local/ onto
// the mapped folder, raises the navigation events, and drives the page contract by hand. The page's messages come from
// the file named by OZL_WEBVIEW_MESSAGES (one JSON message a line, each sent after the reply to the previous one) and from
// lines typed into the control; every PostWebMessageAsJson is shown in the control and written to standard output.
// With OZL_WEBVIEW_CLOSE=1 the window is closed once the message file has been answered. As the page takes values from
// earlier replies (a startupId, a stamp), "{{<id>.<field>.<field>}}" in a message is replaced by that field of the reply to <id>.
// As the page waits for a job it started, a line "while <field>=<value> <message>" sends the message again (every 200 ms)
// while its reply's field has that value. Lines on standard input are sent as typed ones.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int StatusCode; internal string ReasonPhrase, Headers; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2
    {
        readonly Control host;
        readonly Action<string> show;
        readonly Dictionary<string, string> mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly BlockingCollection<string> outgoing = new BlockingCollection<string>();
        readonly object gate = new object();
        string awaited, source = "about:blank";
        readonly AutoResetEvent replied = new AutoResetEvent(false);
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        Thread driver;

        internal CoreWebView2(Control host, Action<string> show) { this.host = host; this.show = show; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { mappings[hostName] = folderPath; }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            var handler = NavigationStarting; if (handler != null) handler(this, starting);
            bool success = false;
            if (!starting.Cancel)
            {
                string file = Map(uri);
                var request = new CoreWebView2WebResourceRequestedEventArgs { ResourceContext = CoreWebView2WebResourceContext.Document, Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                var requested = WebResourceRequested; if (requested != null) requested(this, request);
                success = request.Response == null && file != null && File.Exists(file);
                show((success ? "页面已载入：" : "页面无法载入：") + uri + (file == null ? "" : " → " + file));
                if (success) { lock (gate) source = uri; }
            }
            else show("导航已被宿主取消：" + uri);
            host.BeginInvoke(new Action(() => { var completed = NavigationCompleted; if (completed != null) completed(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success }); }));
            if (success) StartDriver();
        }

        string Map(string uri)
        {
            Uri parsed; string folder;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || !mappings.TryGetValue(parsed.Host, out folder)) return null;
            return Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar));
        }

        // Page → host: one message at a time, the next after the reply to the previous one (or after two minutes).
        void StartDriver()
        {
            lock (gate) { if (driver != null) return; driver = new Thread(Drive) { IsBackground = true, Name = "WebView2 stand-in messages" }; }
            string file = Environment.GetEnvironmentVariable("OZL_WEBVIEW_MESSAGES");
            if (!string.IsNullOrEmpty(file))
                foreach (string line in File.ReadAllLines(file)) if (line.Trim().Length > 0) outgoing.Add(line);
            if (Environment.GetEnvironmentVariable("OZL_WEBVIEW_CLOSE") == "1") outgoing.Add(null);
            driver.Start();
            new Thread(() => { try { string typed; while ((typed = Console.In.ReadLine()) != null) Send(typed); } catch (InvalidOperationException) { } }) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
        }

        internal void Send(string line) { outgoing.Add(line); }

        void Drive()
        {
            foreach (string queued in outgoing.GetConsumingEnumerable())
            {
                string line = queued;
                if (line == null) { host.BeginInvoke(new Action(() => { Form form = host.FindForm(); if (form != null) form.Close(); })); continue; }
                Match loop = Regex.Match(line, @"\Awhile ([^=\s]+)=(\S*) (.*)\z");
                if (loop.Success) line = loop.Groups[3].Value;
                again:
                line = Regex.Replace(line, @"\{\{([^.{}]+)\.([^{}]+)\}\}", m => Field(m.Groups[1].Value, m.Groups[2].Value));
                string id = "";
                try { var parsed = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; object value; if (parsed != null && parsed.TryGetValue("id", out value) && value is string) id = (string)value; }
                catch (Exception) { }
                string from; lock (gate) { awaited = id; from = source; }
                replied.Reset();
                show("→ " + line);
                host.BeginInvoke(new Action(() => { var received = WebMessageReceived; if (received != null) received(this, new CoreWebView2WebMessageReceivedEventArgs { Source = from, WebMessageAsJson = line }); }));
                replied.WaitOne(TimeSpan.FromMinutes(2));
                if (loop.Success && Field(id, loop.Groups[1].Value) == loop.Groups[2].Value) { Thread.Sleep(200); goto again; }
            }
        }

        string Field(string id, string path)
        {
            object value; lock (gate) values.TryGetValue(id, out value);
            foreach (string key in path.Split('.')) { var d = value as Dictionary<string, object>; value = d != null && d.ContainsKey(key) ? d[key] : null; }
            string text = new JavaScriptSerializer().Serialize(value == null ? "" : value is string ? value : value.ToString());
            return text.Substring(1, text.Length - 2);
        }

        // Host → page: shown, written to standard output, and matched against the awaited reply.
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush();
            show("← " + webMessageAsJson);
            try
            {
                var value = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(webMessageAsJson) as Dictionary<string, object>;
                object id;
                if (value != null && value.ContainsKey("ok") && value.TryGetValue("id", out id)) lock (gate)
                {
                    if (id is string && value.ContainsKey("value")) values[(string)id] = value["value"];
                    if (Equals(id, awaited)) { awaited = null; replied.Set(); }
                }
            }
            catch (Exception) { }
        }

        // The only page state the stand-in has: no drafts, the document complete.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            string result = javaScript.Contains("hasUnsavedDrafts") ? "false" : javaScript.Trim() == "document.readyState" ? "\"complete\"" : "null";
            return Task.FromResult(result);
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var bitmap = new Bitmap(Math.Max(1, host.Width), Math.Max(1, host.Height)))
            {
                host.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }

        internal void Close() { outgoing.CompleteAdding(); }
    }
}

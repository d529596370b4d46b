// Stand-in for the internet servers the launcher calls, listening on 127.0.0.1 only; OZL_REMOTE points the launcher at it.
// Each https://<host>/<path> below is served as http://127.0.0.1:<port>/<host>/<path> from files/<host>/<path> beside this file:
//   a folder is sent as a zip archive of its files (a folder named *.exe as an x64 PE stub followed by that zip, as a self-extracting setup is),
//   a *.dll or *.addon64 text file as that text behind a minimal x64 PE header, and velopack-release.json/.sig are made from the folder's
//   *-full.nupkg (the next release's package, which build/dist.sh builds there) and signed RSA-SHA256 with the release key
//   (OZL_RELEASE_KEY_DIR/private.xml, default ~/.ozl-release-key, as build/dist.sh makes it).
// POST launcher.example/api/feedback checks and stores the upload in <store>/feedback/<requestId>.json and answers its receipt.
// recommendations.example/api/recommended-servers gets {port} replaced by this port, where UDP answers A2S_INFO and A2S_RULES as a game server.
// Build: mcs -out:remote.exe -r:System.IO.Compression -r:System.Web.Extensions stubs/remote/RemoteStandIn.cs
// Run:   mono remote.exe stubs/remote [port, 0 = free] [store]; it prints the OZL_REMOTE value for its port, then serves until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class RemoteStandIn
{
    static readonly string[] Hosts = { "launcher.example", "recommendations.example", "api.github.com", "github.com", "codeload.github.com", "raw.githubusercontent.com", "reshade.me" };
    static string files, store; static int port;

    static int Main(string[] args)
    {
        files = Path.Combine(Path.GetFullPath(args.Length > 0 ? args[0] : "stubs/remote"), "files");
        port = args.Length > 1 ? int.Parse(args[1]) : 0;
        store = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "ozl-remote"));
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var http = new HttpListener(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(() => GameServer(udp)) { IsBackground = true }.Start();
        Console.WriteLine("OZL_REMOTE=" + string.Join(";", Hosts.Select(h => "https://" + h + "/=http://127.0.0.1:" + port + "/" + h + "/")));
        Console.Out.Flush();
        while (true) { var context = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context)); }
    }

    static void Serve(HttpListenerContext context)
    {
        var response = context.Response; int code = 200; byte[] body;
        try
        {
            // Only the path picks the file, and the query string is dropped. A GitHub API request
            // with paging parameters such as per_page or page gets the same file here, whereas
            // GitHub applies them.
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            if (path.Split('/').Any(p => p == ".." || p == ".")) { code = 400; body = Encoding.UTF8.GetBytes("bad path"); }
            else if (path == "launcher.example/api/feedback") body = Feedback(context.Request, out code);
            else if (context.Request.HttpMethod != "GET") { code = 405; body = new byte[0]; }
            else
            {
                string file = Path.Combine(files, path.Replace('/', Path.DirectorySeparatorChar));
                body = Body(file);
                if (body == null) { code = 404; body = Encoding.UTF8.GetBytes("not found: " + path); }
                else if (path == "recommendations.example/api/recommended-servers") body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("{port}", port.ToString()));
                response.ContentType = path.StartsWith("api.github.com/") || path.StartsWith("recommendations.example/") ? "application/json" : "application/octet-stream";
            }
        }
        catch (Exception e) { code = 500; body = Encoding.UTF8.GetBytes(e.Message); }
        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + code); Console.Out.Flush();
        try { response.StatusCode = code; response.ContentLength64 = body.Length; response.OutputStream.Write(body, 0, body.Length); response.Close(); } catch (Exception) { }
    }

    // The launcher's upload: {schema:1, requestId, clientTimeUtc, launcherVersion, description, sections, files, system}; the receipt is {id, receivedUtc, status}.
    static byte[] Feedback(HttpListenerRequest request, out int code)
    {
        code = 400;
        if (request.HttpMethod != "POST") { code = 405; return new byte[0]; }
        var buffer = new MemoryStream(); request.InputStream.CopyTo(buffer);
        if (buffer.Length > 256 * 1024) { code = 413; return new byte[0]; }
        Dictionary<string, object> upload;
        try { upload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer.ToArray())); } catch (Exception) { return Encoding.UTF8.GetBytes("not json"); }
        object id, schema, description;
        if (upload == null || !upload.TryGetValue("schema", out schema) || !Equals(schema, 1) || !upload.TryGetValue("requestId", out id) || !(id is string) || !Regex.IsMatch((string)id, "\\A[a-f0-9]{32}\\z")
            || !upload.TryGetValue("description", out description) || !(description is string) || ((string)description).Trim().Length == 0)
            return Encoding.UTF8.GetBytes("invalid feedback");
        string folder = Directory.CreateDirectory(Path.Combine(store, "feedback")).FullName;
        File.WriteAllBytes(Path.Combine(folder, id + ".json"), buffer.ToArray());
        code = 201;
        return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { id, receivedUtc = DateTime.UtcNow.ToString("o"), status = "received" }));
    }

    static byte[] Body(string file)
    {
        string name = Path.GetFileName(file), folder = Path.GetDirectoryName(file);
        if (Directory.Exists(file)) { byte[] zip = Zip(file); return name.EndsWith(".exe") ? Pe(new byte[0]).Concat(zip).ToArray() : zip; }
        if (File.Exists(file)) return name.EndsWith(".dll") || name.EndsWith(".addon64") ? Pe(File.ReadAllBytes(file)) : File.ReadAllBytes(file);
        if ((name != "velopack-release.json" && name != "velopack-release.sig") || !Directory.Exists(folder)) return null;
        string package = Directory.GetFileSystemEntries(folder, "OrangeZomboidLauncher-*-full.nupkg").Single(); byte[] bytes = Body(package);
        string version = Path.GetFileName(package).Substring("OrangeZomboidLauncher-".Length).Replace("-full.nupkg", "");
        byte[] feed = Encoding.UTF8.GetBytes("{\"schema\":1,\"packageId\":\"OrangeZomboidLauncher\",\"version\":\"" + version + "\",\"fileName\":\"" + Path.GetFileName(package) + "\",\"length\":" + bytes.Length
            + ",\"sha256\":\"" + BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + "\"}");
        if (name == "velopack-release.json") return feed;
        string keys = Environment.GetEnvironmentVariable("OZL_RELEASE_KEY_DIR") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".ozl-release-key");
        using (var key = new RSACryptoServiceProvider { PersistKeyInCsp = false })
        { key.FromXmlString(File.ReadAllText(Path.Combine(keys, "private.xml"))); return key.SignData(feed, CryptoConfig.MapNameToOID("SHA256")); }
    }

    static byte[] Zip(string folder)
    {
        using (var memory = new MemoryStream())
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) Add(zip, folder, "");
            return memory.ToArray();
        }
    }
    // Files and subfolders go in at their relative paths; a subfolder named *.zip, *.exe or *.nupkg is itself an archive inside the archive.
    static void Add(ZipArchive zip, string folder, string prefix)
    {
        foreach (string path in Directory.GetFileSystemEntries(folder).OrderBy(p => p, StringComparer.Ordinal))
        {
            string name = prefix + Path.GetFileName(path);
            if (Directory.Exists(path) && !Regex.IsMatch(path, "\\.(zip|exe|nupkg)\\z")) { Add(zip, path, name + "/"); continue; }
            byte[] bytes = Body(path);
            var entry = zip.CreateEntry(name); entry.LastWriteTime = File.GetLastWriteTime(path); // the same bytes at each request, as the signed hash needs
            using (Stream stream = entry.Open()) stream.Write(bytes, 0, bytes.Length);
        }
    }

    // The smallest header the launcher checks for an x64 PE file: MZ, e_lfanew, "PE\0\0", machine AMD64.
    static byte[] Pe(byte[] text)
    {
        byte[] header = new byte[0x40 + 24]; header[0] = (byte)'M'; header[1] = (byte)'Z'; header[0x3C] = 0x40;
        header[0x40] = (byte)'P'; header[0x41] = (byte)'E'; header[0x44] = 0x64; header[0x45] = 0x86;
        return header.Concat(text).ToArray();
    }

    // The listed game server: A2S_INFO and A2S_RULES, each after a challenge round as Source servers answer.
    static void GameServer(UdpClient udp)
    {
        byte[] challenge = { 255, 255, 255, 255, 0x41, 7, 7, 7, 7 };
        byte[] info = new byte[] { 255, 255, 255, 255, 0x49, 17 }.Concat(Encoding.UTF8.GetBytes("橙子替身服\0Muldraugh, KY\0zomboid\0Project Zomboid\0")).Concat(new byte[] { 0, 0, 3, 32, 0, 100, 119, 0, 0 }).Concat(Encoding.UTF8.GetBytes("42.12\0")).ToArray();
        byte[] rules = new byte[] { 255, 255, 255, 255, 0x45, 1, 0 }.Concat(Encoding.UTF8.GetBytes("description\0本机替身服务器，回答公开查询。\0")).ToArray();
        while (true)
        {
            var remote = new IPEndPoint(IPAddress.Loopback, 0); byte[] request;
            try { request = udp.Receive(ref remote); } catch (SocketException) { continue; }
            if (request.Length < 5 || !request.Take(4).All(b => b == 255)) continue;
            bool answered = request.Skip(request.Length - 4).SequenceEqual(challenge.Skip(5));
            byte[] reply = request[4] == 0x54 ? (request.Length == 29 && answered ? info : challenge) : request[4] == 0x56 ? (answered ? rules : challenge) : null;
            if (reply != null) udp.Send(reply, reply.Length, remote);
        }
    }
}

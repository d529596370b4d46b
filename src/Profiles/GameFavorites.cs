using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace SYRONEX {
// 游戏自带的收藏服务器（B41 Lua/ServerListSteam.txt，B42 db/ServerListSteam.db），可导入为启动器服务器配置。
internal static class GameFavorites {
    sealed class Favorite { public string Id, Source, Name, Host, Port, Description, Username, Password, ServerPassword; public bool Relay; }
    [System.Runtime.InteropServices.DllImport("__Internal", EntryPoint = "mono_dllmap_insert")]
    static extern void MonoDllMap(IntPtr image, string dll, string func, string target, string targetFunc);
    static bool monoMapped;
    static string Id(string source, int index, Favorite f) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", source, index, f.Name, f.Host, f.Port, f.Username)))).Replace("-", "").Substring(0, 24).ToLowerInvariant();
    }
    static List<Favorite> Text(string file) {
        var found = new List<Favorite>(); Favorite current = null;
        LauncherMaintenance.NoReparse(file);
        if (!File.Exists(file)) return found;
        if (new FileInfo(file).Length > 1048576) throw new Exception("游戏收藏服务器文件超过大小限制。");
        foreach (string raw in File.ReadAllLines(file, new UTF8Encoding(false))) {
            string line = raw.Trim(); int split = line.IndexOf('=');
            if (split <= 0) continue;
            string key = line.Substring(0, split).Trim().ToLowerInvariant(), value = line.Substring(split + 1).Trim();
            if (key == "name") { current = new Favorite { Source = "B41", Name = value, Host = "", Port = "", Description = "", Username = "", Password = "", ServerPassword = "" }; found.Add(current); }
            else if (current == null) continue;
            else if (key == "ip") current.Host = value;
            else if (key == "port") current.Port = value;
            else if (key == "serverpassword") current.ServerPassword = value;
            else if (key == "description") current.Description = value;
            else if (key == "user") current.Username = value;
            else if (key == "password") current.Password = value;
            else if (key == "usesteamrelay") current.Relay = value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        for (int i = 0; i < found.Count; i++) found[i].Id = Id("B41", i, found[i]);
        return found;
    }
    static List<Favorite> Database(string file) {
        var found = new List<Favorite>();
        LauncherMaintenance.NoReparse(file);
        if (!File.Exists(file)) return found;
        // Mono 找不到 SQLitePCLRaw 使用的 "dl"（新版 glibc 只提供 libdl.so.2）。
        if (!monoMapped && Type.GetType("Mono.Runtime") != null) { MonoDllMap(IntPtr.Zero, "dl", null, "libdl.so.2", null); monoMapped = true; }
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString())) {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT s.name, s.ip, s.port, s.serverPassword, s.description, a.username, a.password, a.isUseSteamRelay FROM server s LEFT JOIN account a ON a.serverId = s.id ORDER BY s.id, a.rowid";
            using (var reader = command.ExecuteReader())
                while (reader.Read()) {
                    if (found.Count >= 1000) throw new Exception("游戏收藏服务器数量超过读取范围。");
                    Func<int, string> text = index => reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index), System.Globalization.CultureInfo.InvariantCulture);
                    var relay = text(7);
                    found.Add(new Favorite { Source = "B42", Name = text(0), Host = text(1), Port = text(2), ServerPassword = text(3), Description = text(4), Username = text(5), Password = text(6), Relay = relay == "1" || relay.Equals("true", StringComparison.OrdinalIgnoreCase) });
                }
        }
        for (int i = 0; i < found.Count; i++) found[i].Id = Id("B42", i, found[i]);
        return found;
    }
    static List<Favorite> Read(Engine e) {
        return Text(Path.Combine(e.User, "Lua", "ServerListSteam.txt")).Concat(Database(Path.Combine(e.User, "db", "ServerListSteam.db"))).ToList();
    }
    internal static object List(Engine e) {
        var rows = Read(e).Select(f => new { id = f.Id, source = f.Source, name = f.Name, host = f.Host, port = f.Port, description = f.Description, username = f.Username, hasPassword = f.Password.Length > 0, hasServerPassword = f.ServerPassword.Length > 0, useSteamRelay = f.Relay }).ToArray();
        return new { favorites = rows, message = rows.Length == 0 ? "未找到游戏内收藏的服务器。" : "已读取游戏内收藏的服务器；密码不会显示。" };
    }
    internal static object Import(Engine e, ServerProfiles servers, string id, bool confirmed) {
        if (!confirmed) throw new Exception("请确认导入所选游戏收藏服务器。");
        var f = Read(e).FirstOrDefault(x => x.Id == id);
        if (f == null) throw new Exception("游戏收藏服务器已改变，请刷新后重试。");
        int port;
        if (!int.TryParse(f.Port, out port)) throw new Exception("游戏收藏服务器端口无效。");
        var js = new JavaScriptSerializer();
        string stamp = (string)js.Deserialize<Dictionary<string, object>>(js.Serialize(servers.List()))["stamp"];
        return servers.Upsert(new Dictionary<string, object> {
            { "stamp", stamp }, { "id", "" }, { "name", f.Name.Length > 0 ? f.Name : f.Host + ":" + f.Port }, { "host", f.Host }, { "port", port }, { "queryPort", 0 },
            { "username", f.Username }, { "description", f.Description }, { "useSteamRelay", f.Relay }, { "userPassword", f.Password }, { "serverPassword", f.ServerPassword } });
    }
}
}

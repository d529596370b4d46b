/*
 * Stages a one-shot game launch and undoes it afterwards. Stage writes a JSON journal first,
 * holding the original mod-list bytes, a hash of every file it will write and a session nonce. It
 * then writes the bridge mod folder, a private request file and the rewritten mod list. Launch
 * starts the client directly, while LaunchNormal goes through a Steam callback; both then mark the
 * journal "launched" and start a background watcher. Watch and WatchNormal wait for the client to
 * exit, then RecoverWatched restores the list and deletes only written files whose hashes still
 * match. Mutating paths take a named mutex keyed to the user folder, and the nonce stops an old
 * watcher from touching a newer session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Management;

namespace SYRONEX
{
	internal static class LaunchProfiles
	{
		/// <summary>
		/// Folder name under the user mods directory and the id that BuildDefault puts first in the
		/// mod list. PersistentMods and recovery filter it back out.
		/// </summary>
		const string ModId = "OrangeLauncherSession";
		const string RequestName = "OrangeLauncherSession.request.txt";
		const string StatusName = "OrangeLauncherSession.status.txt";
		/// <summary>
		/// ExpireRequest clears a request that is still present once this many seconds have passed
		/// since the journal's CreatedUtc.
		/// </summary>
		const int RequestLifetimeSeconds = 600;
		/// <summary>
		/// Caps the serialized journal when Stage writes it and the file size when Load reads it.
		/// The serializer below uses the same limit.
		/// </summary>
		const int MaxJournalBytes = 8 * 1024 * 1024;
		static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
		static string LuaFile(Engine e, string name) { return Path.Combine(e.User, "Lua", name); }
		/// <summary>
		/// Stage writes only the first path, but every path is checked before staging and cleared
		/// during recovery and expiry.
		/// </summary>
		static string[] RequestFiles(Engine e)
		{
			return new[] { LuaFile(e, RequestName), LuaFile(e, "OrangeLauncherSession.request"), Path.Combine(e.User, "OrangeLauncherSession.request") };
		}
		/// <summary>
		/// Hash of the upper-cased full game and user paths joined by "|", so relative or
		/// differently cased forms of the same pair map to one journal. It also serves as the
		/// watcher token and is checked again in Load.
		/// </summary>
		public static string Key(Engine e) { return DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(e.Game).ToUpperInvariant() + "|" + Path.GetFullPath(e.User).ToUpperInvariant())); }
		internal static string Journal(Engine e) { return Path.Combine(e.Data, "launch-sessions", Key(e) + ".json"); }
		/// <summary>
		/// Depends only on the user folder, so two game folders sharing one user folder contend for
		/// the same lock. The Local prefix scopes the mutex to the logon session.
		/// </summary>
		static string MutexName(Engine e) { return @"Local\OrangeLaunch-" + DlssInstaller.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(e.User).ToUpperInvariant())); }

		/// <summary>
		/// Waits up to five seconds, and an abandoned mutex counts as acquired. An empty return
		/// means there is no session; otherwise a user message is returned. With expectedNonce set,
		/// only that session is recovered. Load failures propagate as exceptions.
		/// </summary>
		public static string Recover(Engine e, bool force = false, string expectedNonce = null)
		{
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool lockHeld = false;
				try
				{
					try { lockHeld = mutex.WaitOne(5000); }
					catch (AbandonedMutexException) { lockHeld = true; }
					if (!lockHeld) return "另一个启动任务正在准备，请稍后恢复。";
					// Refuses while the play-profile transaction still has uncommitted work, so
					// the two recoveries never interleave on the same folder.
					if (PlayProfileTransaction.Pending(e))
						return "游玩配置应用尚未恢复；请先查看配置恢复状态并明确确认恢复。";
					if (!Pending(e)) return "";
					if (expectedNonce != null && Load(e).Nonce != expectedNonce)
						return "旧会话已结束；未改动新会话。";
					// Mutex is owned per thread and re-entrant, so callers that already hold it,
					// such as RecoverStopped and Launch, can call Recover without deadlocking.
					return RecoverUnlocked(e, force);
				}
				finally { if (lockHeld) mutex.ReleaseMutex(); }
			}
		}
		public static bool Pending(Engine e)
		{
			return File.Exists(Journal(e));
		}
		internal static string RecoveryNonce(Engine e)
		{
			return Pending(e) ? Load(e).Nonce : null;
		}
		/// <summary>
		/// Describes a Steam launch still waiting for its client: kind normal, state launched, no
		/// pid yet, and created less than 180 seconds ago. Example: created 12:00:00 and now
		/// 12:02:59 gives a result; now 12:03:00 or any time before creation gives null. Any
		/// exception also gives null.
		/// </summary>
		internal static GameStartupLaunch PendingStartup(Engine e, DateTime now)
		{
			try
			{
				if (!Pending(e)) return null;
				ProfileSessionRecord record = Load(e);
				DateTime created;
				if (record.Kind != "normal" || record.State != "launched" || record.Pid != 0
					|| !DateTime.TryParse(record.CreatedUtc, out created)) return null;
				created = created.ToUniversalTime();
				if (created > now || now - created >= TimeSpan.FromSeconds(180))
					return null;
				return new GameStartupLaunch {
					SessionId = record.Nonce, GamePath = e.Game,
					UserPath = e.User, DataPath = e.Data,
					StartedUtc = created, TargetKind = "normal",
					Stage = "submitted"
				};
			}
			catch { return null; }
		}
		/// <summary>
		/// A stopped client makes the session relevant when it matches the recorded pid and start
		/// ticks. For a normal launch with no pid, any client born at or after creation counts.
		/// Relevance becomes the force flag passed to Recover, which skips the grace periods.
		/// </summary>
		internal static string RecoverStopped(Engine e, string nonce,
			IEnumerable<ClientIdentity> stopped)
		{
			if (nonce == null) return "";
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool lockHeld = false;
				try
				{
					try { lockHeld = mutex.WaitOne(5000); }
					catch (AbandonedMutexException) { lockHeld = true; }
					if (!lockHeld) return "另一个启动任务正在准备，请稍后恢复。";
					if (!Pending(e)) return "";
					ProfileSessionRecord record = Load(e);
					if (record.Nonce != nonce)
						return "旧会话已结束；未改动新会话。";
					bool relevant = record.State == "launched" &&
						stopped.Any(client => record.Pid > 0
							? client.Pid == record.Pid && client.Birth == record.Birth
							: record.Kind == "normal" &&
								DateTime.TryParse(record.CreatedUtc, out var created) &&
								client.Birth >= created.ToUniversalTime().Ticks);
					return Recover(e, relevant, nonce);
				}
				finally { if (lockHeld) mutex.ReleaseMutex(); }
			}
		}

		/// <summary>
		/// Always drops "OrangeShootPresentation". While a session is pending, it also drops the
		/// bridge id and translation ids owned by journaled files. If the journal can't be read,
		/// the first filtered list is returned.
		/// </summary>
		internal static string[] PersistentMods(Engine e, IEnumerable<string> mods)
		{
			string[] result = mods.Where(id => id != "OrangeShootPresentation").ToArray();
			if (!Pending(e)) return result;
			try
			{
				var record = Load(e);
				var translations = ServerLaunchTranslations.OwnedIds(e,
					record.Files.Keys);
				return result.Where(id =>
					id != ModId && !translations.Contains(id)).ToArray();
			}
			catch { return result; }
		}
		/// <summary>
		/// Builds, but does not write, updated journal bytes. Returns null when nothing changed or
		/// no session exists. The presentation row is removed from the saved original. When before
		/// is the staged list and after differs, the applied hash moves to after, so recovery still
		/// recognizes the list as staged.
		/// </summary>
		internal static byte[] RetirePresentationRecord(Engine e,
			byte[] before, byte[] after)
		{
			if (!Pending(e)) return null;
			ProfileSessionRecord record = Load(e);
			bool changed = false;
			if (record.Original != null)
			{
				var original = Convert.FromBase64String(record.Original);
				var retired = PresentationBridge.RemoveRow(original);
				if (!original.SequenceEqual(retired))
				{ record.Original = Convert.ToBase64String(retired); changed = true; }
			}
			if (before != null && DlssInstaller.Hash(before) == record.AppliedHash &&
				!PlayProfileTransaction.Same(before, after))
			{ record.AppliedHash = DlssInstaller.Hash(after); changed = true; }
			return changed ? Encoding.UTF8.GetBytes(Json.Serialize(record)) : null;
		}
		/// <summary>
		/// Uses WaitOne(0), so it silently skips when another task holds the lock. It acts only for
		/// the matching nonce and after RequestLifetimeSeconds. A request file counts as still
		/// present only if it exists with non-zero length.
		/// </summary>
		public static void ExpireRequest(Engine e, string expectedNonce)
		{
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool lockHeld = false;
				try
				{
					try { lockHeld = mutex.WaitOne(0); }
					catch (AbandonedMutexException) { lockHeld = true; }
					if (!lockHeld || !Pending(e)) return;
					ProfileSessionRecord record = Load(e);
					DateTime started;
					if (record.Nonce != expectedNonce || !DateTime.TryParse(record.CreatedUtc, out started) ||
						DateTime.UtcNow - started.ToUniversalTime() < TimeSpan.FromSeconds(RequestLifetimeSeconds)) return;
						bool consumedRequest = false;
						foreach (string request in RequestFiles(e))
						{
							LauncherMaintenance.NoReparse(request);
							if (File.Exists(request) && new FileInfo(request).Length > 0) consumedRequest = true;
						}
						if (consumedRequest)
						{ ClearRequest(e); Atomic(LuaFile(e, StatusName), Encoding.UTF8.GetBytes("expired-or-invalid-request\n")); }
				}
				finally { if (lockHeld) mutex.ReleaseMutex(); }
			}
		}
		/// <summary>
		/// A null process or one whose state can't be read counts as exited, which ends the watch
		/// loops.
		/// </summary>
		static bool Alive(Process process)
		{
			if (process == null) return false;
			try { return !process.HasExited; }
			catch { return false; }
		}
		/// <summary>
		/// Timing callbacks are optional and their exceptions are swallowed, so measuring can never
		/// abort a launch.
		/// </summary>
		static void Timed(Action<string, long> timing, string phase, Stopwatch watch)
		{
			if (timing == null) return;
			try { timing(phase, watch.ElapsedMilliseconds); }
			catch { }
		}
		/// <summary>
		/// Both pid and start ticks must match, so a reused pid does not count. ArgumentException
		/// (no such process) and InvalidOperationException (exited) give false. Any other failure
		/// gives true, so recovery waits rather than overwriting files under a running client.
		/// </summary>
		static bool RecordedAlive(ProfileSessionRecord record)
		{
			if (record.Pid <= 0 || record.Birth <= 0) return false;
			try
			{
				using (var process = Process.GetProcessById(record.Pid))
					return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == record.Birth;
			}
			catch (ArgumentException) { return false; }
			catch (InvalidOperationException) { return false; }
			catch { return true; }
		}
		/// <summary>
		/// Null becomes empty. Rejects strings over the maximum length or containing any char below
		/// 32 or 127, so no field can inject a line break into the newline-separated payload.
		/// </summary>
		static string Clean(string s, int maximum = 256)
		{
			s = s ?? "";
			if (s.Length > maximum || s.Any(c => c < 32 || c == 127)) throw new Exception("启动配置包含无效长度或控制字符。");
			return s;
		}
		/// <summary>
		/// Collects ids from "mod = X," lines. For server launches, only ids whose name without
		/// leading backslashes is in retained are kept; other kinds keep all. The bridge id is
		/// moved to the front and the single mods block body is replaced. Example: server, retained
		/// {B}, body lines A and B give a body of "\r\n    mod = OrangeLauncherSession,\r\n    mod
		/// = B,\r\n".
		/// </summary>
		public static string BuildDefault(string original, string kind, string[] retained)
		{
			if (kind != "save" && kind != "server" && kind != "normal") throw new Exception("未知启动类型。");
			var ids = Regex.Matches(original, @"(?m)^\s*mod\s*=\s*([^,\r\n]+)\s*,")
				.Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToList();
			var order = kind == "server"
				? ids.Where(id => retained.Contains(id.TrimStart('\\'))).ToList()
				: ids;
			order.RemoveAll(x => x == ModId);
			order.Insert(0, ModId);
			var match = Regex.Match(original, @"\bmods\s*\{(?<body>[^}]*)\}");
			// The body pattern stops at the first closing brace, and exactly one mods block must
			// exist, so an ambiguous file aborts instead of being rewritten.
			if (!match.Success || Regex.Matches(original, @"\bmods\s*\{").Count != 1) throw new Exception("无法安全识别本地模组清单。");
			// Distinct keeps first occurrences, so the bridge id stays first even if the list
			// repeats it.
			string insert = "\r\n" + string.Join("", order.Distinct().Select(id => "    mod = " + id + ",\r\n"));
			string result = original.Substring(0, match.Groups["body"].Index) + insert + original.Substring(match.Groups["body"].Index + match.Groups["body"].Length);
			if (kind == "server")
			{
				// Only the first maps block is matched, and its body is reduced to a single line
				// break, which clears the map list for server launches.
				var maps = Regex.Match(result, @"\bmaps\s*\{(?<body>[^}]*)\}");
				if (!maps.Success) throw new Exception("本地地图清单无法识别。");
				result = result.Substring(0, maps.Groups["body"].Index) + "\r\n" + result.Substring(maps.Groups["body"].Index + maps.Groups["body"].Length);
			}
			return result;
		}
		internal static string[] Retained(Engine e)
		{ return Retained(e, null); }
		/// <summary>
		/// Builds the ids kept for a server launch. A build with major version 41 keeps none.
		/// Otherwise translation ids always stay. The framework, ZombieBuddy and Viewpoint checks
		/// then gate the optional ids in that order. An addon that throws is skipped and reported
		/// to the budget as unknown.
		/// </summary>
		internal static string[] Retained(Engine e, LaunchReadBudget budget)
		{
			if (LegacyBuild(e)) return new string[0];
			var result = new List<string>(ServerLaunchTranslations.Ids);
			var active = new HashSet<string>(ModConfigurations.Managed(
				SaveProfiles.DefaultMods(SaveProfiles.DefaultBytes(e))).Select(id => id.TrimStart('\\')), StringComparer.Ordinal);
			if (!CoreComponents.FrameworkReady(e)) return result.ToArray();
			result.Add("ZombieBuddy");
			if (active.Contains("LaoYuTranslationJava")) result.Add("LaoYuTranslationJava");
			if (!active.Contains("Viewpoint")) return result.ToArray();
			result.Add("Viewpoint");
			if (active.Contains("PZVoxelStudioViewpoint") && e.HasModels)
				result.Add("PZVoxelStudioViewpoint");
			if (active.Contains("ShootToThrillMultiplayer"))
				result.Add("ShootToThrillMultiplayer");
			foreach (var addon in ViewpointAddons.All.Where(a => active.Contains(a.Id)))
			{
				try
				{
					var files = ViewpointAddons.Find(e, addon, budget);
					// The weather addon qualifies with just its jar found. Other addons need
					// Preload to succeed.
					if ((addon.Key == "weather" && files.Jar != null) || ViewpointAddons.Preload(files, budget)) result.Add(addon.Id);
				}
				catch { if (budget != null) budget.Unknown(); }
			}
			return result.ToArray();
		}
		/// <summary>
		/// Writes a randomly named sibling, then replaces or moves it over the target, so readers
		/// see either the old or the new content. The finally removes the temporary file only when
		/// the swap did not consume it.
		/// </summary>
		static void Atomic(string path, byte[] bytes)
		{
			LauncherMaintenance.NoReparse(path);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string temporary = path + ".orange-" + Guid.NewGuid().ToString("N");
			try
			{
				File.WriteAllBytes(temporary, bytes);
				if (File.Exists(path))
					File.Replace(temporary, path, null);
				else
					File.Move(temporary, path);
			}
			finally { if (File.Exists(temporary)) File.Delete(temporary); }
		}
		static byte[] Script() { return BundledAssets.ReadOwnAsset("OrangeLaunchBridge.lua"); }
		/// <summary>
		/// A version that can't be read (null) is treated as the current layout, not legacy.
		/// </summary>
		internal static bool LegacyBuild(Engine e)
		{
			Version version = GameVersionProbe.Read(e.Game);
			return version != null && version.Major == 41;
		}
		/// <summary>
		/// Legacy layout has two files: mod.info and the script at the root. Otherwise there are
		/// three: common/mod.info with a description, 42/mod.info without one, and the script under
		/// 42. ValidateRecord passes a null script because only the keys matter there.
		/// </summary>
		static Dictionary<string, byte[]> BridgeFiles(string folder, bool legacy, byte[] script)
		{
			byte[] info = Encoding.UTF8.GetBytes(
				"name=Orange Launcher Session\nid=OrangeLauncherSession\n" +
				"description=一次性客户端启动桥接，不修改服务器。\n");
			if (legacy) return new Dictionary<string, byte[]> {
				{ Path.Combine(folder, "mod.info"), info },
				{ Path.Combine(folder, "media", "lua", "client", "OrangeLaunchBridge.lua"), script } };
			return new Dictionary<string, byte[]> {
				{ Path.Combine(folder, "common", "mod.info"), info },
				{ Path.Combine(folder, "42", "mod.info"), Encoding.UTF8.GetBytes("name=Orange Launcher Session\nid=OrangeLauncherSession\n") },
				{ Path.Combine(folder, "42", "media", "lua", "client", "OrangeLaunchBridge.lua"), script } };
		}
		/// <summary>
		/// Command-line quoting: backslashes before a quote are doubled plus one more to escape it,
		/// trailing backslashes are doubled before the closing quote, and all others stay literal.
		/// Example: C:\a\ becomes "C:\a\\".
		/// </summary>
		static string QuoteArgument(string value)
		{
			var result = new StringBuilder("\"");
			int slashes = 0;
			foreach (char c in value)
			{
				if (c == '\\') { slashes++; continue; }
				if (c == '"') result.Append('\\', slashes * 2 + 1);
				else result.Append('\\', slashes);
				result.Append(c); slashes = 0;
			}
			return result.Append('\\', slashes * 2).Append('"').ToString();
		}
		/// <summary>
		/// The executable is started from the game folder without the shell. Only managed versions
		/// get a cachedir argument pointing at their own user folder and the two environment
		/// values. A folder with control characters is rejected before quoting.
		/// </summary>
		internal static ProcessStartInfo BuildStartInfo(Engine e)
		{
			foreach (string path in new[] { e.Game, e.User, Path.Combine(e.Game, "ProjectZomboid64.exe") })
				LauncherMaintenance.NoReparse(path);
			var result = new ProcessStartInfo(Path.Combine(Path.GetFullPath(e.Game), "ProjectZomboid64.exe"))
			{ UseShellExecute = false, WorkingDirectory = Path.GetFullPath(e.Game) };
			if (e.ManagedVersion)
			{
				string folder = Path.GetFullPath(e.User);
				if (folder.Any(char.IsControl)) throw new IOException("独立存档目录包含无效字符。");
				result.Arguments = QuoteArgument("-cachedir=" + folder);
				result.EnvironmentVariables["SteamAppId"] = "108600";
				result.EnvironmentVariables["SteamGameId"] = "108600";
			}
			return result;
		}
		/// <summary>
		/// Refuses to overwrite, and CreateNew also fails if the file appears after the check. The
		/// ACL disables inheritance, drops inherited rules and grants full control to one identity.
		/// When the runtime type in the check is present, that identity is a SID built from the
		/// current token rather than the user SID.
		/// </summary>
		static void PrivateRequest(string path, string text)
		{
			LauncherMaintenance.NoReparse(path);
			if (File.Exists(path)) throw new Exception("存在尚未清理的启动请求，拒绝覆盖。");
			var security = new FileSecurity();
			security.SetAccessRuleProtection(true, false);
			security.AddAccessRule(new FileSystemAccessRule(Type.GetType("Mono.Runtime") != null ? new SecurityIdentifier("S-1-22-1-" + WindowsIdentity.GetCurrent().Token) : WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
			using (var stream = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
			{
				var bytes = new UTF8Encoding(false).GetBytes(text);
				stream.Write(bytes, 0, bytes.Length);
			}
		}
		/// <summary>
		/// Validates by kind. Save mode and save name must not be dot names, contain path
		/// separators or a colon, and mode may not be Multiplayer. A server launch needs a host, a
		/// port from 1 to 65535 and a username. The result is twelve newline-separated fields with
		/// a trailing newline. Field 1 is the nonce that Stage copies into the journal.
		/// </summary>
		static string Payload(ProfileLaunchRequest r)
		{
			Clean(r.Kind);
			Clean(r.Id);
			if (r.Kind == "save")
			{
				if (string.IsNullOrWhiteSpace(r.Mode) || string.IsNullOrWhiteSpace(r.Save) || new[] { r.Mode, r.Save }.Any(s => s == "." || s == ".." || s.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) || r.Mode == "Multiplayer") throw new Exception("存档标识无效。");
			}
			else if (r.Kind == "server")
			{
				if (string.IsNullOrWhiteSpace(r.Host) || r.Port < 1 || r.Port > 65535 || string.IsNullOrWhiteSpace(r.Username)) throw new Exception("服务器连接配置不完整。");
			}
			else if (r.Kind != "normal")
				throw new Exception("未知启动目标。");
			string sessionId = r.StartupSessionId;
			// A supplied id must already be 32 lowercase hex characters, the same shape a GUID
			// formatted with "N" produces, so both sources pass ValidateRecord's nonce check.
			if (string.IsNullOrEmpty(sessionId)) sessionId = Guid.NewGuid().ToString("N");
			else if (!Regex.IsMatch(sessionId, "^[a-f0-9]{32}$")) throw new Exception("启动会话标识无效。");
			return string.Join("\n", new[] { "ORANGE1", sessionId, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), r.Kind, Clean(r.Mode), Clean(r.Save), Clean(r.Host), r.Port.ToString(), Clean(r.Username), Clean(r.UserPassword, 1024), Clean(r.ServerPassword, 1024), r.UseSteamRelay ? "1" : "0" }) + "\n";
		}
		/// <summary>
		/// Order matters. Everything is validated and planned without writing. The journal is
		/// written first, then bridge and translation files, the request and the status. Only after
		/// checking that the list is unchanged and no client runs is the mod list overwritten. Any
		/// failure after the journal write triggers a forced Recover and rethrows.
		/// </summary>
		public static void Stage(Engine e, ProfileLaunchRequest r)
		{
			var timing = Stopwatch.StartNew();
			e.GuardLaunch();
			foreach (string item in new[] { e.User, e.Mods, e.Data, Journal(e) }) LauncherMaintenance.NoReparse(item);
			if (Pending(e)) throw new Exception("上一次启动配置尚未恢复，请查看启动状态。");
			string request = Payload(r);
			byte[] original = File.Exists(e.Mods) ? File.ReadAllBytes(e.Mods) : null;
			if (original != null && original.Length > 1024 * 1024) throw new Exception("模组清单异常过大。");
			// With no mod list, an empty template is used, and original stays null so recovery
			// deletes the list instead of restoring bytes.
			string text = original == null ? "VERSION = 1,\r\nmods\r\n{\r\n}\r\nmaps\r\n{\r\n}\r\n"
				: new UTF8Encoding(false, true).GetString(original).TrimStart('\uFEFF');
			string copy = BuildDefault(text, r.Kind, Retained(e));
			Dictionary<string, byte[]> translations =
				r.Kind == "server" && !LegacyBuild(e)
				? ServerLaunchTranslations.Build(e, SaveProfiles.DefaultMods(original))
				: new Dictionary<string, byte[]>();
			if (translations.Count > 0)
			{
				// A translation root that already exists would be deleted file by file during
				// recovery, so staging stops instead.
				foreach (string id in ServerLaunchTranslations.Ids.Where(id =>
					translations.ContainsKey(Path.Combine(
						ServerLaunchTranslations.Root(e, id),
						"42", "mod.info"))))
				{
					string root = ServerLaunchTranslations.Root(e, id);
					LauncherMaintenance.NoReparse(root);
					if (Directory.Exists(root))
						throw new Exception("发现已有同名联机汉化目录，未覆盖。");
				}
				byte[] existing = Encoding.UTF8.GetBytes(copy);
				// Generated translation ids are appended to the rebuilt list; Distinct keeps the
				// existing order first.
				var ids = SaveProfiles.DefaultMods(existing)
					.Concat(ServerLaunchTranslations.GeneratedIds(
						e, SaveProfiles.DefaultMods(original), translations))
					.Distinct().ToArray();
				copy = Encoding.UTF8.GetString(SaveProfiles.ReplaceDefaultMods(
					existing, ids));
			}
			// The staged bytes start with a BOM exactly when the original's first three bytes were
			// EF BB BF.
			byte[] stagedBytes = new UTF8Encoding(original != null &&
				original.Length >= 3 && original[0] == 0xEF &&
				original[1] == 0xBB && original[2] == 0xBF).GetPreamble().Concat(
				new UTF8Encoding(false).GetBytes(copy)).ToArray();
			string bridge = Path.Combine(e.User, "mods", ModId);
			LauncherMaintenance.NoReparse(bridge);
			if (Directory.Exists(bridge)) throw new Exception("发现已有同名启动桥接目录，未覆盖。");
			string requestPath = LuaFile(e, RequestName);
			string statusPath = LuaFile(e, StatusName);
			LauncherMaintenance.NoReparse(statusPath);
			foreach (string old in RequestFiles(e))
			{
				LauncherMaintenance.NoReparse(old);
				if (File.Exists(old)) throw new Exception("存在上次启动请求，未覆盖。");
			}
			// State starts as "prepared". Recovery leaves such a session alone for 90 seconds
			// unless forced. CaptureEndpoint is "host:port" only for server launches.
			var record = new ProfileSessionRecord { Game = e.Game, User = e.User, Original = original == null ? null : Convert.ToBase64String(original), AppliedHash = DlssInstaller.Hash(stagedBytes), CreatedUtc = DateTime.UtcNow.ToString("o"), State = "prepared", Kind = r.Kind, Token = Key(e), Nonce = request.Split('\n')[1], CaptureEndpoint = r.Kind == "server" ? r.Host + ":" + r.Port : null };
			if (record.CaptureEndpoint != null)
			{
				// Revision failures leave it null, so staging still proceeds.
				try { record.CaptureRevision = ServerWorkshopCatalog.Revision(e.Data, record.CaptureEndpoint); }
				catch { record.CaptureRevision = null; }
			}
			var files = BridgeFiles(bridge, LegacyBuild(e), Script());
			foreach (var translation in translations) files.Add(translation.Key, translation.Value);
			// These hashes let recovery delete only files still identical to what was written.
			foreach (var file in files) record.Files[file.Key] = DlssInstaller.Hash(file.Value);
			// Applies the same checks Load uses later, so a journal Stage writes can always be
			// read back.
			ValidateRecord(e, record);
			byte[] recordBytes = Encoding.UTF8.GetBytes(Json.Serialize(record));
			if (recordBytes.Length > MaxJournalBytes)
				throw new Exception("联机汉化文件记录过大，未改动配置。");
			Timed(r.Timing, "stage-plan", timing);
			// The caller's last check runs after planning and before any write. If it throws,
			// nothing is left on disk.
			r.ValidateBeforeStage?.Invoke();
			timing.Restart();
			// Writing the journal before anything else means an interrupted stage still leaves a
			// record that recovery can act on.
			Atomic(Journal(e), recordBytes);
			try
			{
				foreach (var file in files) Atomic(file.Key, file.Value);
				Directory.CreateDirectory(Path.GetDirectoryName(requestPath));
				PrivateRequest(requestPath, request);
				Atomic(statusPath, Encoding.UTF8.GetBytes("prepared\n"));
				// Detects an edit of the list made between reading it at the start and overwriting
				// it now.
				if (!SameOriginal(e.Mods, original)) throw new Exception("准备期间本地模组清单改变，拒绝覆盖。");
				if (!e.TestMode && e.RuntimeRunning(true))
					throw new Exception("客户端或无法核实用途的游戏 Java 已运行，取消重复启动。");
				Atomic(e.Mods, stagedBytes);
			}
			catch { Recover(e, true); throw; }
			finally { Timed(r.Timing, "stage-write", timing); }
		}
		/// <summary>
		/// A null original means the list must not exist at all.
		/// </summary>
		static bool SameOriginal(string file, byte[] original)
		{
			return original != null ? File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(original) : !File.Exists(file);
		}
		/// <summary>
		/// Requires 2 to 4096 files, a 32-character lowercase hex nonce and uppercase 64-character
		/// hashes. The allowed bridge set is chosen from whether the journal holds the legacy root
		/// mod.info. Every entry must be an allowed bridge path or a translation-owned path, unique
		/// by case-insensitive full path. Every bridge file must be listed, and the original may
		/// not exceed 1 MiB.
		/// </summary>
		static void ValidateRecord(Engine e, ProfileSessionRecord record)
		{
			if (record.Files == null || record.Files.Count < 2 || record.Files.Count > 4096 ||
				!Regex.IsMatch(record.Nonce ?? "", "^[a-f0-9]{32}$") ||
				!Regex.IsMatch(record.AppliedHash ?? "", "^[A-F0-9]{64}$"))
				throw new Exception("启动恢复记录缺少有效会话及文件校验。");
			string bridge = Path.Combine(e.User, "mods", ModId);
			var allowed = new HashSet<string>(BridgeFiles(bridge,
				record.Files.ContainsKey(Path.Combine(bridge, "mod.info")), null).Keys
				.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in record.Files)
			{
				string full = Path.GetFullPath(item.Key);
				if ((!allowed.Contains(full) &&
					!ServerLaunchTranslations.OwnedPath(e, full)) ||
					!seen.Add(full) ||
					!Regex.IsMatch(item.Value ?? "", "^[A-F0-9]{64}$"))
					throw new Exception("启动恢复记录文件越界或校验无效。");
				LauncherMaintenance.NoReparse(full);
			}
			if (!allowed.IsSubsetOf(seen)) throw new Exception("启动恢复记录缺少启动脚本。");
			if (record.Original != null && Convert.FromBase64String(record.Original).Length > 1024 * 1024) throw new Exception("启动恢复原文件异常过大。");
		}
		/// <summary>
		/// The size check runs before reading. The journal must name the same game and user folders
		/// and carry this pair's key, so a copied or edited journal is rejected by exception.
		/// </summary>
		static ProfileSessionRecord Load(Engine e)
		{
			LauncherMaintenance.NoReparse(Journal(e));
			if (new FileInfo(Journal(e)).Length > MaxJournalBytes)
				throw new Exception("启动恢复记录异常过大。");
			var record = Json.Deserialize<ProfileSessionRecord>(File.ReadAllText(Journal(e)));
			if (record == null || !string.Equals(Path.GetFullPath(record.Game), Path.GetFullPath(e.Game), StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFullPath(record.User), Path.GetFullPath(e.User), StringComparison.OrdinalIgnoreCase) || record.Token != Key(e)) throw new Exception("启动恢复记录与游戏目录不一致。");
			ValidateRecord(e, record);
			return record;
		}
		/// <summary>
		/// Each file is emptied before deletion, so if the delete fails the leftover file has zero
		/// length and ExpireRequest no longer treats it as a live request.
		/// </summary>
		static void ClearRequest(Engine e)
		{ foreach (string path in RequestFiles(e)) { LauncherMaintenance.NoReparse(path); if (File.Exists(path)) { Atomic(path, new byte[0]); File.Delete(path); } } }
		/// <summary>
		/// Maps a raw status token to a user message. Any failed, invalid or expired prefix gives
		/// the generic fallback, empty stays empty, and any other token asks for a check.
		/// </summary>
		static string StageText(string value)
		{
			if (value == "menu-ready") return "游戏主菜单已就绪。";
			if (value == "prepared") return "正在准备一次性启动目标。";
			if (value == "submitted-save") return "读档请求已交给游戏；授权、版本转换等提示仍由游戏处理。";
			if (value == "submitted-server") return "服务器连接请求已提交。";
			if (value == "connection-failed") return "服务器连接失败；请查看游戏连接提示和日志后重试。";
			if (value.StartsWith("failed") || value.StartsWith("invalid") || value.StartsWith("expired")) return "自动直达未完成，请在游戏原入口继续；退出后恢复本地清单。";
			return value == "" ? "" : "启动状态需检查。";
		}
		/// <summary>
		/// Callers hold the mutex. It refuses while the game session or the recorded process runs.
		/// Unless forced, it also waits 90 seconds on a prepared session and three minutes on a
		/// Steam launch with no pid yet. Then it captures workshop data, restores or filters the
		/// list, clears requests, deletes unchanged files and prunes folders.
		/// </summary>
		static string RecoverUnlocked(Engine e, bool force=false)
		{
			if (!Pending(e)) return "";
			if (!e.TestMode && GameProcessGuard.IsSessionRunning(e.Game, e.ProcessInventory))
				return "客户端或无法核实用途的游戏 Java 仍在运行；退出后清理启动会话，保留其间编辑的配置。";
			var record = Load(e);
			if (!e.TestMode && RecordedAlive(record)) return "本次启动记录的进程仍在运行，暂不清理启动会话。";
			DateTime recordStarted;
			if (!force && record.State == "prepared" &&
				DateTime.TryParse(record.CreatedUtc, out recordStarted) &&
				DateTime.UtcNow - recordStarted.ToUniversalTime() < TimeSpan.FromSeconds(90))
				return "启动请求准备中，暂不覆盖临时配置。";
			if (!force && record.Kind == "normal" && record.State == "launched" && record.Pid == 0 &&
				DateTime.TryParse(record.CreatedUtc, out recordStarted) &&
				DateTime.UtcNow - recordStarted.ToUniversalTime() < TimeSpan.FromMinutes(3))
				return "正在等待 Steam 启动本次客户端，暂不覆盖临时配置。";
			// Capture problems are only logged, so they never block restoring the list.
			if (!string.IsNullOrEmpty(record.CaptureEndpoint))
			{
				try
				{
					if (!ServerWorkshopCatalog.Capture(e.Data, record.CaptureEndpoint, record.Nonce, LuaFile(e, "OrangeLauncherWorkshop.txt"), record.CaptureRevision))
						new LauncherJournal(e.Data).Diagnostic("服务器工坊连接记录缺失或不完整，保留已有清单。");
				}
				catch (Exception ex)
				{
					try { new LauncherJournal(e.Data).Diagnostic("服务器工坊连接记录读取失败：" + ex.Message); }
					catch { }
				}
			}
			LauncherMaintenance.NoReparse(e.Mods);
			byte[] original = record.Original == null ? null : Convert.FromBase64String(record.Original);
			// The list still holds exactly the staged bytes, so the original is restored, or the
			// list is deleted when none existed.
			bool ownsStaged = File.Exists(e.Mods) && DlssInstaller.HashFile(e.Mods) == record.AppliedHash;
			// True when the list matches neither the staged bytes nor the original, meaning it was
			// edited during the session.
			bool playerChangedOriginal = !ownsStaged && !SameOriginal(e.Mods, original);
			if (ownsStaged)
			{
				if (original == null) File.Delete(e.Mods);
				else Atomic(e.Mods, original);
			}
			else if (playerChangedOriginal && File.Exists(e.Mods))
			{
				var current = File.ReadAllBytes(e.Mods);
				string text = new UTF8Encoding(false, true).GetString(current);
				// Only lines naming the bridge id or journal-owned translation ids are removed,
				// each with its line break, and the player's other edits stay. Example: a line "
				// mod = OrangeLauncherSession,\r\n" disappears entirely.
				string idPattern = "(?:" + string.Join("|", new[] { ModId }
					.Concat(ServerLaunchTranslations.OwnedIds(e, record.Files.Keys))
					.Select(Regex.Escape)) + ")";
				string filtered = Regex.Replace(text,
					@"(?m)^[ \t]*mod[ \t]*=[ \t]*" + idPattern +
					@"[ \t]*,[^\r\n]*(?:\r?\n|$)", "");
				if (filtered != text)
				{
					// Re-reads before writing, so an edit made while filtering aborts with an
					// IOException instead of being lost.
					if (!SameOriginal(e.Mods, current))
						throw new IOException("清理期间本地模组清单已改变，请重试；已保留玩家编辑。");
					Atomic(e.Mods, new UTF8Encoding(false).GetBytes(filtered));
				}
			}
			ClearRequest(e);
			string bridge = Path.Combine(e.User, "mods", ModId);
			foreach (var file in record.Files)
			{
				LauncherMaintenance.NoReparse(file.Key);
				// Files changed since staging are left in place.
				if (File.Exists(file.Key) && DlssInstaller.HashFile(file.Key) == file.Value) File.Delete(file.Key);
			}
			ServerLaunchTranslations.RemoveEmptyParents(e, record.Files.Keys);
			// Listed deepest first, so each parent is already empty when reached. Only empty
			// folders are deleted.
			foreach (string p in new[] { Path.Combine(bridge, "42", "media", "lua", "client"), Path.Combine(bridge, "42", "media", "lua"), Path.Combine(bridge, "42", "media"), Path.Combine(bridge, "42"), Path.Combine(bridge, "common"), Path.Combine(bridge, "media", "lua", "client"), Path.Combine(bridge, "media", "lua"), Path.Combine(bridge, "media"), bridge })
			{
				LauncherMaintenance.NoReparse(p);
				if (Directory.Exists(p) && !Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p);
			}
			// The journal is deleted last, so an interruption anywhere above leaves the session
			// pending for another attempt.
			File.Delete(Journal(e));
			return playerChangedOriginal
				? "已保留会话期间修改的本地模组清单，并清理启动会话。"
				: "已恢复启动前的本地模组清单；未修改存档或服务器配置。";
		}
		/// <summary>
		/// Reports the pending flag and a message for the first status file found. A status file
		/// over 1024 bytes is ignored and the message stays empty. On any exception, the message is
		/// returned as detail.
		/// </summary>
		public static object State(Engine e)
		{
			string detail = "";
			try
			{
				if (Pending(e)) detail = "存在一次性启动会话；可继续编辑配置，退出后清理会话并保留期间的编辑。";
				string raw = "";
				string[] statuses = { LuaFile(e, StatusName), LuaFile(e, "OrangeLauncherSession.status"), Path.Combine(e.User, "OrangeLauncherSession.status") };
				foreach (string path in statuses)
				{
					LauncherMaintenance.NoReparse(path);
					if (File.Exists(path))
					{
						if (new FileInfo(path).Length > 1024) break;
						raw = File.ReadAllText(path).Trim();
						break;
					}
				}
				return new { pending = Pending(e), stage = StageText(raw), detail = detail };
			}
			catch (Exception ex) { return new { pending = Pending(e), stage = "恢复需检查", detail = ex.Message }; }
		}

		/// <summary>
		/// Keeps retrying the lock with no overall limit. Between attempts, it stops when the
		/// session ended or a different nonce now owns the journal. Once locked, it forces recovery
		/// of this nonce only.
		/// </summary>
		internal static string RecoverWatched(Engine e, string nonce)
		{
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool lockHeld = false;
				try
				{
					while (!lockHeld)
					{
						try { lockHeld = mutex.WaitOne(5000); }
						catch (AbandonedMutexException) { lockHeld = true; }
						if (!lockHeld)
						{
							if (!Pending(e)) return "";
							if (Load(e).Nonce != nonce)
								return "旧会话已结束；未改动新会话。";
						}
					}
					return Recover(e, true, nonce);
				}
				finally { if (lockHeld) mutex.ReleaseMutex(); }
			}
		}
		/// <summary>
		/// Managed versions take Launch's direct start with a normal request. Otherwise openSteam
		/// starts the client, so no pid is known and the watcher must find the client later.
		/// Exceptions from the checks, staging or the Steam call propagate after any needed forced
		/// recovery.
		/// </summary>
		internal static GameLaunchOutcome LaunchNormal(Engine e,
			string sessionId, Action openSteam,
			Action validateBeforeStage = null,
			Action<string, long> timing = null)
		{
			if (e.TestMode) throw new Exception("测试模式禁止真实游戏启动。");
			if (e.ManagedVersion)
				return Launch(e, new ProfileLaunchRequest
					{ Kind = "normal", StartupSessionId = sessionId,
						ValidateBeforeStage = validateBeforeStage,
						Timing = timing });
			if (openSteam == null) throw new ArgumentNullException("openSteam");
			var watch = Stopwatch.StartNew();
			string reason = LauncherLaunch.Reason(e, false,
				e.RuntimeRunning(true));
			Timed(timing, "launch-check", watch);
			if (reason != "") throw new Exception(reason);
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool lockHeld = false;
				try
				{
					try { lockHeld = mutex.WaitOne(0); }
					catch (AbandonedMutexException) { lockHeld = true; }
					if (!lockHeld) throw new Exception("另一个启动器正在准备游戏。");
					watch.Restart();
					// Clears a finished earlier session first; the mutex is re-entrant for this
					// thread.
					Recover(e);
					Timed(timing, "session-recover", watch);
					Stage(e, new ProfileLaunchRequest{Kind="normal",
						StartupSessionId=sessionId,
						ValidateBeforeStage=validateBeforeStage,
						Timing=timing});
					watch.Restart();
					try { openSteam(); }
					catch { Recover(e, true); throw; }
					finally { Timed(timing, "steam-submit", watch); }
					watch.Restart();
					// Reloaded from disk, so the state change is saved over exactly what Stage
					// wrote. Pid stays 0 for WatchNormal to fill in.
					var record = Load(e);
					record.State = "launched";
					Atomic(Journal(e), Encoding.UTF8.GetBytes(Json.Serialize(record)));
					Timed(timing, "session-record", watch);
					watch.Restart();
					try
					{
						// The worker handle is disposed right away. If start fails, the launch
						// still counts as sent but returns a warning, and the session stays
						// pending for a later recovery.
						using (var worker = ManagedBackgroundWorker.Start("--session-watch",
							Key(e), record.Nonce)) { }
					}
					catch
					{ return new GameLaunchOutcome { message = "游戏启动请求已发送，但退出监控未启动；请保留启动器，退出后刷新状态恢复配置。", stage = "游戏启动请求已发送", warning = "启动监控未能启动，请在退出游戏后打开“修复”处理启动状态。" }; }
					finally { Timed(timing, "session-worker", watch); }
					return new GameLaunchOutcome
					{ message = "已通过 Steam 请求启动游戏。",
						stage = "游戏启动请求已发送" };
				}
				finally { if (lockHeld) mutex.ReleaseMutex(); }
			}
		}
		/// <summary>
		/// Searches the names in order and returns the first live client born at or after the given
		/// ticks. An executable must sit in the game folder. A java process must be classified as
		/// the client role. The match is reopened by id to confirm the same start time and path.
		/// The caller owns and disposes the returned process; every other one is disposed here.
		/// </summary>
		internal static Process FindNormalClient(string game, long after)
		{
			foreach (string name in new[] { "ProjectZomboid64",
				"ProjectZomboid32", "java", "javaw" })
			{
				Process found = null;
				foreach (var process in
					Process.GetProcessesByName(name))
				{
					try
					{
						long birth = process.StartTime
							.ToUniversalTime().Ticks;
						string path = process.MainModule.FileName;
						bool canonicalClient = name.StartsWith(
							"ProjectZomboid",
							StringComparison.Ordinal)
							? string.Equals(
								Path.GetFullPath(path),
								Path.Combine(Path.GetFullPath(game),
									name + ".exe"),
								StringComparison.OrdinalIgnoreCase)
							: GameProcessGuard.ReadJavaRole(
								game, name, path, process) ==
								JavaProcessRole.Client;
						if (found == null && canonicalClient &&
							!process.HasExited && birth >= after)
						{
							bool expectedProcess;
							using (var current = Process.GetProcessById(
								process.Id))
								expectedProcess =
									!current.HasExited &&
									current.StartTime.ToUniversalTime()
										.Ticks == birth &&
									string.Equals(current.MainModule
										.FileName, path,
										StringComparison.OrdinalIgnoreCase);
							if (expectedProcess)
							{ found = process; continue; }
						}
					}
					catch { }
					// Reached for every process except the match, which continue skips, including
					// processes whose details could not be read.
					process.Dispose();
				}
				if (found != null) return found;
			}
			return null;
		}
		/// <summary>
		/// Returns 0 when the session ended, was replaced or was recovered, and 1 for bad
		/// arguments, a wrong state, a future creation time or a lock timeout. It polls for the
		/// client until found, three minutes after creation or maximumWait. It then records the
		/// client's pid, waits while it or any game runtime runs, and finally recovers, even when
		/// no client appeared.
		/// </summary>
		internal static int WatchNormal(Engine e, string nonce,
			TimeSpan maximumWait, int pollMilliseconds)
		{
			if (maximumWait < TimeSpan.Zero ||
				maximumWait > TimeSpan.FromSeconds(180) ||
				pollMilliseconds < 1) return 1;
			Process client = null;
			try
			{
				if (!Pending(e)) return 0;
				var record = Load(e);
				if (record.Nonce != nonce) return 0;
				DateTime created;
				if (record.Kind != "normal" || record.State != "launched" ||
					!DateTime.TryParse(record.CreatedUtc, out created))
					return 1;
				long after = created.ToUniversalTime().Ticks;
				if (DateTime.UtcNow.Ticks < after) return 1;
				var waited = Stopwatch.StartNew();
				while (client == null &&
					DateTime.UtcNow.Ticks - after <=
					TimeSpan.FromMinutes(3).Ticks &&
					waited.Elapsed < maximumWait)
				{
					// Checked on each poll so a watcher stops as soon as its session is recovered
					// or replaced.
					if (!Pending(e) || Load(e).Nonce != nonce) return 0;
					client = FindNormalClient(e.Game, after);
					if (client == null) Thread.Sleep(pollMilliseconds);
				}
				if (client != null)
				{
					using (var mutex = new Mutex(false, MutexName(e)))
					{
						bool owned = false;
						try
						{
							try { owned = mutex.WaitOne(5000); }
							catch (AbandonedMutexException)
							{ owned = true; }
							if (!owned) return 1;
							if (!Pending(e)) return 0;
							record = Load(e);
							if (record.Nonce != nonce) return 0;
							// Saving pid and start ticks lets RecordedAlive and RecoverStopped
							// recognize this exact client later.
							record.Pid = client.Id;
							record.Birth = client.StartTime
								.ToUniversalTime().Ticks;
							Atomic(Journal(e), Encoding.UTF8.GetBytes(
								Json.Serialize(record)));
						}
						finally { if (owned) mutex.ReleaseMutex(); }
					}
					// Expiring an unused request on each poll keeps a stale request from being
					// acted on once RequestLifetimeSeconds has passed.
					while (Alive(client) || e.RuntimeRunning(true))
					{ ExpireRequest(e, nonce); Thread.Sleep(pollMilliseconds); }
				}
				RecoverWatched(e, nonce);
				return 0;
			}
			finally { if (client != null) client.Dispose(); }
		}
		/// <summary>
		/// Starts the client directly, and Process.Start's pid and start time go straight into the
		/// journal. The lock is tried without waiting, so a concurrent launch fails at once. A
		/// failed start forces recovery before rethrowing.
		/// </summary>
		public static GameLaunchOutcome Launch(Engine e, ProfileLaunchRequest r)
		{
			if (e.TestMode) throw new Exception("测试模式禁止真实游戏启动。");
			var timing = Stopwatch.StartNew();
			string reason = LauncherLaunch.Reason(e, false, e.RuntimeRunning(true));
			Timed(r.Timing, "launch-check", timing);
			if (reason != "") throw new Exception(reason);
			using (Mutex mutex = new Mutex(false, MutexName(e)))
			{
				bool held = false;
				try
				{
					try { held = mutex.WaitOne(0); }
					catch (AbandonedMutexException) { held = true; }
					if (!held) throw new Exception("另一个启动器正在准备游戏。");
					timing.Restart();
					Recover(e);
					Timed(r.Timing, "session-recover", timing);
					Stage(e, r);
					ProcessStartInfo startInfo = BuildStartInfo(e);
					timing.Restart();
					Process process;
					try { process = Process.Start(startInfo); }
					catch { Recover(e, true); throw; }
					finally { Timed(r.Timing, "process-submit", timing); }
					timing.Restart();
					ProfileSessionRecord record = Load(e);
					// Pid and birth together identify the client, so RecordedAlive and Watch can
					// tell it apart from a later process reusing the pid.
					record.Pid = process.Id; record.Birth = process.StartTime.ToUniversalTime().Ticks; record.State = "launched";
					Atomic(Journal(e), Encoding.UTF8.GetBytes(Json.Serialize(record))); process.Dispose();
					Timed(r.Timing, "session-record", timing);
					timing.Restart();
					try
					{
						using (var worker = ManagedBackgroundWorker.Start(
							"--session-watch", Key(e), record.Nonce)) { }
					}
					catch { return new GameLaunchOutcome{message="游戏已启动，但退出监控未启动；请保留启动器，退出后刷新状态恢复配置。", stage="游戏启动请求已发送", warning="启动监控未能启动，请在退出游戏后打开“修复”处理启动状态。"}; }
					finally { Timed(r.Timing, "session-worker", timing); }
					return new GameLaunchOutcome{message="游戏已启动，正在准备所选目标。", stage="游戏启动请求已发送"};
				}
				finally { if (held) mutex.ReleaseMutex(); }
			}
		}

		/// <summary>
		/// Entry point for the background worker. Both token and nonce must have the exact hex
		/// shapes, and the journal must belong to a folder pair the version library owns. A normal
		/// launch is handed to WatchNormal. Otherwise it polls every two seconds while the recorded
		/// process or any runtime runs, then recovers. Every exception returns 1.
		/// </summary>
		public static int Watch(string token, string nonce)
		{
			Process process = null;
			try
			{
				if (!Regex.IsMatch(token ?? "", "^[A-F0-9]{64}$") || !Regex.IsMatch(nonce ?? "", "^[a-f0-9]{32}$")) return 1;
				string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYRONEXManager");
				string journal = Path.Combine(data, "launch-sessions", token + ".json");
				LauncherMaintenance.NoReparse(journal);
				if (!File.Exists(journal)) return 0;
				ProfileSessionRecord record = Json.Deserialize<ProfileSessionRecord>(File.ReadAllText(journal));
				string defaultUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
				if (!VersionLibrary.OwnsUser(data, record.Game, record.User) || record.Token != token || record.Nonce != nonce ||
					!GameDiscovery.IsGameFolder(record.Game)) return 1;
				// A user folder other than the default one marks a managed version, matching how
				// the launch built its start info.
				var e = new Engine(record.Game, record.User, data, false) { ManagedVersion = !VersionLibrary.Same(record.User, defaultUser) };
				Load(e);
				if (record.Kind == "normal") return WatchNormal(e, nonce,
					TimeSpan.FromMinutes(3), 1000);
				// A start time that differs from the journal means the pid now belongs to another
				// process, so it is dropped and only the runtime check keeps the loop going.
				try { process = Process.GetProcessById(record.Pid); if (process.StartTime.ToUniversalTime().Ticks != record.Birth) { process.Dispose(); process = null; } }
				catch { }
				try { while (Alive(process) || e.RuntimeRunning(true)) { ExpireRequest(e, nonce); Thread.Sleep(2000); } }
				finally { if (process != null) process.Dispose(); }
				// A short pause after exit gives the game time to finish writing its own files
				// before the list is restored.
				Thread.Sleep(2000);
				RecoverWatched(e, nonce);
				return 0;
			}
			catch { return 1; }
		}
	}
}

// Stand-in for Velopack's updater Update.exe (stubs/velopack), a Windows program these machines lack; build/dist.sh compiles it
// with mcs into the distribution's root as Update.exe, and into the next release's package as lib/app/Squirrel.exe.
// It does what the launcher's update lease hands it, and nothing else:
//   Update.exe --silent apply --package <nupkg> --waitPid <pid> --rootDir <root> --packageDir <dir>
// waits for that process to exit, replaces <root>/current/ with the package's lib/app/ content and starts the new
// current/橙子启动器.exe (Mono runs a managed program it is asked to start).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

static class Update
{
    static int Main(string[] args)
    {
        if (args.Length != 10 || args[0] != "--silent" || args[1] != "apply" || args[2] != "--package" || args[4] != "--waitPid" || args[6] != "--rootDir" || args[8] != "--packageDir")
        {
            Console.Error.WriteLine("usage: Update.exe --silent apply --package <nupkg> --waitPid <pid> --rootDir <root> --packageDir <dir>");
            return 2;
        }
        string current = Path.Combine(args[7], "current"), staging = Path.Combine(args[9], Guid.NewGuid().ToString("N"));
        // Mono's WaitForExit returns at once for a process this one did not start; HasExited follows it.
        try { using (var launcher = Process.GetProcessById(int.Parse(args[5]))) while (!launcher.HasExited) Thread.Sleep(100); } catch (ArgumentException) { }
        try
        {
            using (ZipArchive package = ZipFile.OpenRead(args[3]))
                foreach (ZipArchiveEntry entry in package.Entries)
                {
                    if (!entry.FullName.StartsWith("lib/app/", StringComparison.Ordinal) || entry.Name == "") continue;
                    string file = Path.Combine(staging, entry.FullName.Substring("lib/app/".Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(file)); entry.ExtractToFile(file);
                }
            Directory.Delete(current, true); Directory.Move(staging, current);
        }
        catch (Exception e) { Console.Error.WriteLine("Update.exe: " + e.Message); return 1; }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        Process.Start(new ProcessStartInfo(Path.Combine(current, "橙子启动器.exe")) { UseShellExecute = false, WorkingDirectory = current }).Dispose();
        return 0;
    }
}

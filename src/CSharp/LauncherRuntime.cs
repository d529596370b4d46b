using System;

namespace SYRONEX {
// Keep the existing process-wide path policy explicit instead of inheriting .NET's default.
internal static class LauncherRuntime {
 public static void Initialize(){AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);}
}
}

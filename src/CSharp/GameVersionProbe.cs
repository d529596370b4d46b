using System;

namespace SYRONEX {
// 读取游戏确切版本（projectzomboid.jar / zombie/core/Core.class）；未知时返回 null。
internal static class GameVersionProbe {
    internal static Version Read(string gameRoot) { throw new NotImplementedException(); }
}
}

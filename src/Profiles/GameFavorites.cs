using System;

namespace SYRONEX {
// 游戏自带的收藏服务器（B41 Lua/ServerListSteam.txt，B42 db/ServerListSteam.db），可导入为启动器服务器配置。
internal static class GameFavorites {
    internal static object List(Engine e) { throw new NotImplementedException(); }
    internal static object Import(Engine e, ServerProfiles servers, string id, bool confirmed) { throw new NotImplementedException(); }
}
}

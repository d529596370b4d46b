#!/bin/sh
# Lays out a Steam stand-in machine under <root> (the Steam folder, SteamPath) and starts its steam.exe:
#   <root>/steam.exe                       the stand-in client (ozl-steam-client), started here; while it runs it holds
#                                          HKCU\Software\Valve\Steam (SteamPath, ActiveProcess\ActiveUser and pid) in
#                                          Mono's file registry, ~/.mono/registry
#   <root>/userdata/<account>/config/localconfig.vdf
#   <root>/steamapps/appmanifest_108600.acf, steamapps/workshop/content/108600/
#   <root>/steamapps/common/ProjectZomboid  the game folder: ProjectZomboid64.exe (the game stand-in, stubs/game),
#                                          steam_api64.dll (a regular file) and beside it libsteam_api64.so, the library
#                                          the Windows stand-in loads for it
#   $OZL_STEAM_DIR (default <root>/ozl-steam) the stand-in's folder (format: stubs/steam/steam_api.c), created if absent
# Usage: stubs/steam/setup.sh <root>   (OZL_STEAM_BIN: the built files, default bin/Debug)
# It prints OZL_STEAM_DIR=..., the game folder and the steam.exe pid.
set -e
[ -n "$1" ] || { echo "usage: $0 <root>" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
bin=${OZL_STEAM_BIN:-$here/../../bin/Debug}
mkdir -p "$1"; root=$(cd "$1" && pwd)
dir=${OZL_STEAM_DIR:-$root/ozl-steam}
game=$root/steamapps/common/ProjectZomboid
for f in libsteam_api64.so ozl-steam-client ozl-game; do [ -f "$bin/$f" ] || { echo "$bin/$f is missing: build first" >&2; exit 1; }; done

mkdir -p "$dir/items"
[ -f "$dir/account.json" ] || printf '{"steamId": "76561197960287930", "persona": "OZL"}\n' > "$dir/account.json"
[ -f "$dir/subscriptions.txt" ] || : > "$dir/subscriptions.txt"
[ -f "$dir/servers.json" ] || printf '[]\n' > "$dir/servers.json"
steamid=$(sed -n 's/.*"steamId"[^"]*"\([0-9]*\)".*/\1/p' "$dir/account.json")
account=$((steamid & 4294967295))

mkdir -p "$root/userdata/$account/config" "$game" "$root/steamapps/workshop/content/108600"
config=$root/userdata/$account/config/localconfig.vdf
[ -f "$config" ] || printf '"UserLocalConfigStore"\n{\n\t"Software"\n\t{\n\t\t"Valve"\n\t\t{\n\t\t\t"Steam"\n\t\t\t{\n\t\t\t\t"apps"\n\t\t\t\t{\n\t\t\t\t\t"108600"\n\t\t\t\t\t{\n\t\t\t\t\t\t"LaunchOptions"\t\t""\n\t\t\t\t\t}\n\t\t\t\t}\n\t\t\t}\n\t\t}\n\t}\n}\n' > "$config"
[ -f "$root/steamapps/appmanifest_108600.acf" ] || printf '"AppState"\n{\n\t"appid"\t\t"108600"\n\t"name"\t\t"Project Zomboid"\n\t"installdir"\t\t"ProjectZomboid"\n\t"StateFlags"\t\t"4"\n\t"LastOwner"\t\t"%s"\n}\n' "$steamid" > "$root/steamapps/appmanifest_108600.acf"
[ -f "$game/ProjectZomboid64.json" ] || printf '{"mainClass":"zombie/gameStates/MainScreenState","classpath":["projectzomboid.jar"],"vmArgs":["-Xms16g","-Xmx16g"]}' > "$game/ProjectZomboid64.json"
[ -f "$game/steam_api64.dll" ] || printf 'steam_api64' > "$game/steam_api64.dll"
cp "$bin/libsteam_api64.so" "$game/libsteam_api64.so" && cp "$bin/ozl-game" "$game/ProjectZomboid64.exe"

# One Steam process: stop the one the registry names, then start this root's steam.exe.
values=$HOME/.mono/registry/CurrentUser/software/valve/steam/activeprocess/values.xml
running() { [ -f "$values" ] && tr -d '\n' < "$values" | sed -n 's/.*name="pid"[^>]*>\([0-9]*\)<.*/\1/p'; }
old=$(running || true)
if [ -n "$old" ] && [ "$old" != 0 ] && [ "$(basename "$(readlink "/proc/$old/exe" 2>/dev/null)")" = steam.exe ]; then
  kill "$old"; while kill -0 "$old" 2>/dev/null; do sleep 0.1; done
fi
if [ -x "$root/steam.exe" ]; then
  "$root/steam.exe" -shutdown
  for i in $(seq 100); do ls -l /proc/[0-9]*/exe 2>/dev/null | grep -q -- "-> $root/steam.exe\$" || break; sleep 0.1; done
fi
cp "$bin/ozl-steam-client" "$root/steam.exe"
OZL_STEAM_DIR=$dir setsid "$root/steam.exe" < /dev/null > /dev/null 2>&1 &
pid=$!
for i in $(seq 50); do [ "$(running)" = "$pid" ] && break; sleep 0.1; done
[ "$(running)" = "$pid" ] || { echo "steam.exe did not start" >&2; exit 1; }
echo "OZL_STEAM_DIR=$dir"
echo "game=$game"
echo "steam=$pid"

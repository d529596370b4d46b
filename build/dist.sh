#!/usr/bin/env bash
# Builds the launcher's Velopack portable distribution into dist/OrangeZomboidLauncher (or the folder given):
#   <root>/Update.exe, <root>/.portable, <root>/current/{橙子启动器.exe, owned files, sq.version, velopack-bootstrap.json/.sig}
# and the setup program beside it in dist/setup/橙子启动器安装程序.exe, which embeds Setup.Core.zip: the signed core manifest
# (manifest.json + .sig) and every owned file, the core updater and the uninstaller included (built with the same public key).
# Update.exe is Velopack's updater stand-in (stubs/velopack/Update.cs). The next release (VERSION's next patch version) is
# built too, as the full package the remote stand-in's update feed serves (stubs/remote/files/github.com/…/download/).
# The release key pair is made once, outside the repository (OZL_RELEASE_KEY_DIR, default ~/.ozl-release-key); the build
# embeds its public key and the distribution marker, and the inventory is signed with its private key.
set -euo pipefail
cd "$(dirname "$0")/.."
root="$(realpath -m "${1:-dist}")/OrangeZomboidLauncher"
setup="$(realpath -m "${1:-dist}")/setup"
keys="${OZL_RELEASE_KEY_DIR:-$HOME/.ozl-release-key}"
packages="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
version="$(tr -d '[:space:]' < VERSION)"
mkdir -p "$keys" && chmod 700 "$keys"
tool="$(mktemp -d)/ReleaseTool.exe"
mcs -nologo -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -out:"$tool" build/dist/ReleaseTool.cs
mono "$tool" keygen "$keys"
mcs -nologo -r:System.IO.Compression.dll -r:System.IO.Compression.FileSystem.dll -out:"$(dirname "$tool")/Update.exe" stubs/velopack/Update.cs
dotnet build build/Launcher/Launcher.csproj -c Release -nologo -v q -p:ReleasePublicKey="$keys/public.xml"
bin=bin/Release
# A release's app folder $cur (current/, or a package's lib/app/) from the build output $bin at the version in file $1.
app() {
local version; version="$(tr -d '[:space:]' < "$1")"
mkdir -p "$cur/Web" "$cur/Assets" "$cur/ThirdPartyNotices"
cp "$bin/橙子启动器.exe" "$bin/橙子启动器.exe.config" "$bin"/*.dll "$cur/" && rm -f "$cur"/Microsoft.Web.WebView2.*.dll
[ -d "$bin/runtimes" ] && cp -r "$bin/runtimes" "$cur/"
for f in Velopack.dll.config libozlwin32.so; do [ -f "$bin/$f" ] && cp "$bin/$f" "$cur/"; done
cp "$bin/Microsoft.Web.WebView2.Core.dll" "$bin/Microsoft.Web.WebView2.WinForms.dll" "$cur/Web/"
cp "$packages/microsoft.web.webview2/1.0.3179.45/runtimes/win-x64/native/WebView2Loader.dll" "$cur/Web/"
cp "$packages/microsoft.web.webview2/1.0.3179.45/LICENSE.txt" "$cur/Web/WebView2-LICENSE.txt"
cp src/Web/* "$cur/Web/" && cp src/Assets/* "$cur/Assets/"
cp "$1" "$cur/VERSION" && cp build/dist/CHANGELOG.md build/dist/使用说明.txt "$cur/" && cp "$keys/public.xml" "$cur/release-public-key.xml"
cp build/dist/ThirdPartyNotices/Velopack.txt "$cur/ThirdPartyNotices/"
cp "$packages/newtonsoft.json/13.0.4/LICENSE.md" "$cur/ThirdPartyNotices/Newtonsoft.Json.txt"
cat > "$cur/sq.version" <<XML
<?xml version="1.0" encoding="utf-8"?>
<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
  <metadata>
    <id>OrangeZomboidLauncher</id>
    <version>$version</version>
    <channel>win</channel>
    <mainExe>橙子启动器.exe</mainExe>
  </metadata>
</package>
XML
mono "$tool" inventory "$keys/private.xml" "$cur" "$1"
}
rm -rf "$root" && mkdir -p "$root"
cp "$(dirname "$tool")/Update.exe" "$root/" && touch "$root/.portable"
cur="$root/current" && app VERSION
for p in Updater Uninstaller; do dotnet build build/$p/$p.csproj -c Release -nologo -v q -p:ReleasePublicKey="$keys/public.xml"; done
files="$(dirname "$tool")/core" && mkdir -p "$files" && cp -r "$cur/." "$files/" && cp "$bin/橙子更新助手.exe" "$bin/卸载橙子启动器.exe" "$files/"
mono "$tool" setup "$keys/private.xml" "$files" VERSION "$(dirname "$tool")/Setup.Core.zip"
dotnet build build/Installer/Installer.csproj -c Release -nologo -v q -p:ReleasePublicKey="$keys/public.xml" \
  -p:CustomAfterMicrosoftCommonTargets="$PWD/build/dist/Setup.targets" -p:SetupCorePackage="$(dirname "$tool")/Setup.Core.zip"
# The next release, which the remote stand-in's update feed serves (stubs/remote): the same sources built at the next patch
# version, packed as Velopack's full package (the nuspec, and lib/app/ with its own sq.version and signed inventory, and
# lib/app/Squirrel.exe, the same file as the root's Update.exe).
next="${version%.*}.$(( ${version##*.} + 1 ))" && work="$(dirname "$tool")" && echo "$next" > "$work/VERSION.next"
dotnet build build/Launcher/Launcher.csproj -c Release -nologo -v q -p:ReleasePublicKey="$keys/public.xml" -p:OzlVersionFile="$work/VERSION.next" \
  -p:OutputPath="$work/next-bin/" -p:IntermediateOutputPath=obj/Release-next/
bin="$work/next-bin" cur="$work/next/lib/app" && app "$work/VERSION.next" && bin=bin/Release
cp "$root/Update.exe" "$cur/Squirrel.exe" && cp "$cur/sq.version" "$work/next/OrangeZomboidLauncher.nuspec"
feed=stubs/remote/files/github.com/MelveRio/orange-zomboid-launcher/releases/latest/download
mkdir -p "$feed" && rm -rf "$feed"/OrangeZomboidLauncher-*-full.nupkg && mono "$tool" package "$work/next" "$feed/OrangeZomboidLauncher-$next-full.nupkg"
rm -rf "$setup" && mkdir -p "$setup"
cp "$bin/橙子启动器安装程序.exe" "$bin/橙子启动器安装程序.exe.config" "$bin"/*.dll "$setup/"
for f in Velopack.dll.config libozlwin32.so; do [ -f "$bin/$f" ] && cp "$bin/$f" "$setup/"; done
echo "setup program: $setup/橙子启动器安装程序.exe"
echo "distribution: $root"
echo "update package: $feed/OrangeZomboidLauncher-$next-full.nupkg"

#!/usr/bin/env bash
# Starts the installer against the stand-ins: the game McnCraft (stubs/McnCraft.c, built into a new
# game folder) and the patch host (stubs/PatchHost.cs, serving stubs/patch-host). Its arguments go
# on to the installer: `stubs/run.sh patch` runs the patch command. Build the installer first.
set -e
here=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
game=$work/McnCraft
port=${PATCH_HOST_PORT:-8123}
mkdir -p "$game/McnCraft_Data/Mono" "$game/McnCraft_Data/Plugins"
cc -o "$game/McnCraft.exe" "$here/McnCraft.c"
mcs -out:"$work/PatchHost.exe" "$here/PatchHost.cs"
mono "$work/PatchHost.exe" "$here/patch-host" "$port" &
host=$!
trap 'kill $host; pkill -f "$game/McnCraft.exe" || true' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
"$game/McnCraft.exe" &
echo "Game folder: $game"
http_proxy=http://127.0.0.1:$port mono "$here/../src/MPatchrInstaller/bin/Release/MPatchrInstaller.exe" "$@"

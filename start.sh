#!/usr/bin/env bash
# Builds the updater and the plugin server's stand-in, serves run/packages/ on 127.0.0.1:${STORAGE_PORT:-8765},
# points the updater at it and starts it from run/ (under Mono, C:\Users\Public\... and ProgramFiles resolve there).
# It also builds the SketchUp stand-in (stubs/sketchup.c) as run/SketchUp/SketchUp <year>/SketchUp.exe for each
# SketchUp <year> folder under ApplicationData/SketchUp, where the updater looks for SketchUp.exe.
# ./start.sh            normal mode: the window opens and checks versions
# ./start.sh --startup  silent mode, as the Run key starts it
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
dotnet build stubs/StorageServer -nologo -v q
mkdir -p run/packages
for dir in "${XDG_CONFIG_HOME:-$HOME/.config}"/SketchUp/SketchUp\ *; do
  [ -d "$dir" ] || continue
  mkdir -p "run/SketchUp/${dir##*/}"
  cc -o "run/SketchUp/${dir##*/}/SketchUp.exe" stubs/sketchup.c
done
cd run
port=${STORAGE_PORT:-8765}
mono ../stubs/StorageServer/bin/Debug/net48/StorageServer.exe packages "$port" &
trap 'kill $!' EXIT
sleep 1
export R2_PUBLIC_BASE=http://127.0.0.1:$port R2_MANIFEST_URL=http://127.0.0.1:$port/manifest.json
mono ../src/bin/Debug/net48/MelteZo.exe "$@"

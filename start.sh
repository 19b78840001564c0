#!/usr/bin/env bash
# Builds the updater and starts it from run/ (under Mono, C:\Users\Public\... and ProgramFiles resolve there).
# ./start.sh            normal mode: the window opens and checks versions
# ./start.sh --startup  silent mode, as the Run key starts it
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
mkdir -p run
cd run
exec mono ../src/bin/Debug/net48/MelteZo.exe "$@"

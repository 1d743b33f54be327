#!/usr/bin/env bash
# Starts ZenviVik as a console host with what it needs from stubs/: the database and the WTE server stand-in.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build src -v q -nologo
python3 stubs/wte-server.py 8089 stubs/wte-schedules.json &
trap 'kill $! 2>/dev/null' EXIT
cd src/bin/Debug/net48
mono ZenviVik.exe "$@"

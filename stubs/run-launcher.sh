#!/usr/bin/env bash
# Builds everything and runs the launcher against the stand-in game server serving stubs/site.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build VelnoBex.Launcher.slnx
mono stubs/GameServer/bin/Debug/net48/GameServer.exe stubs/site 8787 &
server=$!
trap 'kill $server' EXIT
cp stubs/launcher.settings.json src/bin/Debug/net48/
mono src/bin/Debug/net48/VelnoBex.Launcher.exe

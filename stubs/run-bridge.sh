#!/usr/bin/env bash
# Stand-in for a Windows PC's SimHub settings and Steam library: on Linux the bridge's default
# paths for them are plain relative file names, so this makes a run folder (run/ at the top) holding
#   C:\Program Files (x86)\SimHub\PluginsData\GameSettings.json   SimHub's settings, DiRT Rally on 20777
#   C:\Program Files (x86)\Steam/steamapps/common/Project Fox/Data/flatout_telemetry.cfg   FlatOut 4 installed
# then builds the bridge and starts it there with the arguments given.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/../run"
cd "$here/../run"
settings='C:\Program Files (x86)\SimHub\PluginsData\GameSettings.json'
[ -f "$settings" ] || echo '{"DirtRally": {"UDPPort": 20777}}' > "$settings"
game='C:\Program Files (x86)\Steam/steamapps/common/Project Fox/Data'
mkdir -p "$game"
[ -f "$game/flatout_telemetry.cfg" ] || echo '# FlatOut 4 VR telemetry: JSON on UDP to 127.0.0.1:20777' > "$game/flatout_telemetry.cfg"
dotnet build "$here/../src" -v q --nologo > /dev/null
exec dotnet "$here/../src/bin/Debug/net10.0/EVROVO-Telemetry-Bridge.dll" "$@"

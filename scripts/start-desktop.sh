#!/usr/bin/env bash
# Starts the Windows build of Garbebex.Desktop here under Wine, against the server that scripts/start-server.sh runs.
# Needs Debian's Wine and Xvfb: apt-get install -y wine wine64 xvfb. Publishes when the .exe is missing or older
# than its sources. The Wine prefix (and so the DPAPI-kept session) lives under .run/wine, apart from ~/.wine.
# Without a display it runs under xvfb-run. Overridable: GARBEBEX_SERVER_URL, GARBEBEX_RUN_DIR, WINEPREFIX.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${GARBEBEX_RUN_DIR:-$ROOT/.run}"
PROJ="$ROOT/Garbebex.Desktop"
EXE="$PROJ/bin/Release/net10.0/win-x64/publish/Garbebex.Desktop.exe"

if [ ! -f "$EXE" ] || [ -n "$(find "$PROJ/src" "$PROJ/Garbebex.Desktop.csproj" -newer "$EXE" -print -quit)" ]; then
  dotnet publish "$PROJ" -r win-x64 --self-contained -nologo -v q -clp:ErrorsOnly
fi

export WINEPREFIX="${WINEPREFIX:-$RUN/wine}" WINEARCH=win64 WINEDEBUG="${WINEDEBUG:--all}"
export GARBEBEX_SERVER_URL="${GARBEBEX_SERVER_URL:-http://localhost:5000}"
X=()
[ -n "${DISPLAY:-}" ] || X=(xvfb-run -a -s "-screen 0 1280x800x24")
# A new prefix is made without asking for Wine's Mono/Gecko (a self-contained .NET app needs neither).
[ -f "$WINEPREFIX/system.reg" ] || { mkdir -p "$WINEPREFIX"; WINEDLLOVERRIDES="mscoree,mshtml=" "${X[@]}" wineboot --init; wineserver -w; }
# Wine's Direct3D shader compiler rejects Avalonia's default renderer; without d3d11 it renders in software.
export WINEDLLOVERRIDES="d3d11=d"
exec "${X[@]}" wine "$EXE" "$@"

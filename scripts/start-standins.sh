#!/usr/bin/env bash
# Starts the stand-ins for the outside servers (stubs/Standins, one loopback port) and the scraper stand-in's
# service (stubs/Scraper `serve`), in the foreground; Ctrl-C stops both. Settings shared with start-server.sh.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${GARBEBEX_RUN_DIR:-$ROOT/.run}"
STANDINS="${GARBEBEX_STANDINS_URL:-http://127.0.0.1:5100}"
dotnet build "$ROOT/stubs/Standins/Garbebex.Stubs.Standins.csproj" -nologo -v q -clp:ErrorsOnly
dotnet build "$ROOT/stubs/Scraper/Garbebex.Stubs.Scraper.csproj" -nologo -v q -clp:ErrorsOnly
mkdir -p "$RUN"
[ -s "$RUN/scraper-api-token" ] || head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n' > "$RUN/scraper-api-token"
export GARBEBEX_SUNAT_OAUTH2_URL="${GARBEBEX_SUNAT_OAUTH2_URL:-$STANDINS/sunat}"
export GARBEBEX_SCRAPER_API_TOKEN="${GARBEBEX_SCRAPER_API_TOKEN:-$(cat "$RUN/scraper-api-token")}"
export GARBEBEX_REDIS_CONNECTION="${GARBEBEX_REDIS_CONNECTION:-127.0.0.1:6379}"
trap 'kill 0' EXIT
dotnet "$ROOT/stubs/Standins/bin/Debug/net10.0/Garbebex.Stubs.Standins.dll" --urls "$STANDINS" \
  --Standins:RulesDir="${GARBEBEX_STANDINS_RULES_DIR:-$ROOT/rules}" --Standins:SunatDataDir="${GARBEBEX_SUNAT_DATA_DIR:-$ROOT/stubs/sunat-data}" &
"${GARBEBEX_SCRAPER_BINARY:-$ROOT/stubs/Scraper/bin/Debug/net10.0/garbebex-scraper}" serve &
wait

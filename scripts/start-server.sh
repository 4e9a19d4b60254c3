#!/usr/bin/env bash
# Builds and starts Garbebex.Server on http://localhost:${GARBEBEX_SERVER_PORT:-5000} against the local
# PostgreSQL and Redis (scripts/db-setup.sh creates the roles). What differs per run lives under .run/.
# The machine identity comes from the WMI stand-in stubs/MachineIdentity (a hosting-startup assembly).
# Every variable below can be overridden from the caller's environment.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${GARBEBEX_RUN_DIR:-$ROOT/.run}"
STANDINS="${GARBEBEX_STANDINS_URL:-http://127.0.0.1:5100}"
OUT="$ROOT/Garbebex.Server/bin/Debug/net10.0"
STUB_OUT="$ROOT/stubs/MachineIdentity/bin/Debug/net10.0"

dotnet build "$ROOT/Garbebex.Server/Garbebex.Server.csproj" -nologo -v q -clp:ErrorsOnly
dotnet build "$ROOT/stubs/MachineIdentity/Garbebex.Stubs.MachineIdentity.csproj" -nologo -v q -clp:ErrorsOnly
cp "$STUB_OUT/Garbebex.Stubs.MachineIdentity.dll" "$OUT/"

mkdir -p "$RUN/logs" "$RUN/rules"
# The rules watcher replaces the active folder when it applies an update, so it runs on a copy.
[ -d "$RUN/rules/current" ] || cp -r "$ROOT/rules" "$RUN/rules/current"
[ -s "$RUN/scraper-api-token" ] || head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n' > "$RUN/scraper-api-token"

export GARBEBEX_DB_CONNECTION="${GARBEBEX_DB_CONNECTION:-Host=127.0.0.1;Port=5432;Database=garbebex;Username=garbebex_app;Password=garbebex_app}"
export GARBEBEX_DB_CONNECTION_MIGRATION="${GARBEBEX_DB_CONNECTION_MIGRATION:-Host=127.0.0.1;Port=5432;Database=garbebex;Username=garbebex_migrator;Password=garbebex_migrator}"
export GARBEBEX_REDIS_CONNECTION="${GARBEBEX_REDIS_CONNECTION:-127.0.0.1:6379}"
export GARBEBEX_JWT_KEY_FILE="${GARBEBEX_JWT_KEY_FILE:-$RUN/jwt-signing-key}"
export GARBEBEX_LOGS_PATH="${GARBEBEX_LOGS_PATH:-$RUN/logs/server.log}"
export GARBEBEX_MACHINE_ID_FILE="${GARBEBEX_MACHINE_ID_FILE:-$RUN/machine_id}"
export GARBEBEX_RULES_DIR="${GARBEBEX_RULES_DIR:-$RUN/rules/current}"
export GARBEBEX_RULES_STAGING_DIR="${GARBEBEX_RULES_STAGING_DIR:-$RUN/rules/staging}"
export GARBEBEX_ARCHIVO_ROOT="${GARBEBEX_ARCHIVO_ROOT:-$RUN/archivo}"
export GARBEBEX_ARCHIVO_INBOX_ROOT="${GARBEBEX_ARCHIVO_INBOX_ROOT:-$RUN/inbox}"
export GARBEBEX_CCE_STAGING_ROOT="${GARBEBEX_CCE_STAGING_ROOT:-$RUN/cce-staging}"
export GARBEBEX_SCRAPER_API_TOKEN="${GARBEBEX_SCRAPER_API_TOKEN:-$(cat "$RUN/scraper-api-token")}"
export Licensing__LicenseFilePath="${Licensing__LicenseFilePath:-$RUN/license.jwt}"
export Licensing__DeviceKeyFilePath="${Licensing__DeviceKeyFilePath:-$RUN/device-key}"
export Diagnostics__OutputDir="${Diagnostics__OutputDir:-$RUN/diagnostics}"
# Stand-ins for the outside servers (stubs/Standins, one loopback port).
export GARBEBEX_LICENSING_WORKER_URL="${GARBEBEX_LICENSING_WORKER_URL:-$STANDINS}"
export GARBEBEX_REGISTRY_ENDPOINT="${GARBEBEX_REGISTRY_ENDPOINT:-$STANDINS/registry}"
export GARBEBEX_RELEASES_BASE_URL="${GARBEBEX_RELEASES_BASE_URL:-$STANDINS/releases}"
export GARBEBEX_OAUTH_BROKER_URL="${GARBEBEX_OAUTH_BROKER_URL:-$STANDINS/oauth-broker}"
export GARBEBEX_OAUTH_LOCAL_RETURN_URL="${GARBEBEX_OAUTH_LOCAL_RETURN_URL:-http://localhost:${GARBEBEX_SERVER_PORT:-5000}/auth/oauth/google/finalize}"
export GARBEBEX_RELAY_CONNECT_URL="${GARBEBEX_RELAY_CONNECT_URL:-${STANDINS/http/ws}/relay/connect}"
export Fcm__BaseUrl="${Fcm__BaseUrl:-$STANDINS/fcm}"
export GARBEBEX_SUNAT_OAUTH2_URL="${GARBEBEX_SUNAT_OAUTH2_URL:-$STANDINS/sunat}"
export GARBEBEX_SCRAPER_BINARY="${GARBEBEX_SCRAPER_BINARY:-$ROOT/stubs/Scraper/bin/Debug/net10.0/garbebex-scraper}"
export GARBEBEX_ARCHIVO_TRUSTSTORE="${GARBEBEX_ARCHIVO_TRUSTSTORE:-$ROOT/stubs/sunat-data/ca/ca.pem}"
# WMI stand-in: loaded by ASP.NET Core's hosting startup; its deps file (given to this process only, so the
# programs the server spawns don't inherit it) lets the host resolve it.
export ASPNETCORE_HOSTINGSTARTUPASSEMBLIES="Garbebex.Stubs.MachineIdentity"

cd "$OUT"
exec dotnet exec --additional-deps "$STUB_OUT/Garbebex.Stubs.MachineIdentity.deps.json" Garbebex.Server.dll "$@"

#!/usr/bin/env bash
# Creates the two database roles and the databases on the local PostgreSQL (run as root or postgres).
# garbebex_migrator owns the schema (migrations) and has BYPASSRLS, so its SECURITY DEFINER functions
# (chain tails, RLS helpers) see every row; garbebex_app is a plain role, so row-level security applies to it.
# Usage: db-setup.sh [db ...]   (default: garbebex garbebex_test garbebex_e2e garbebex_e2e_desktop)
set -euo pipefail
psql_() { if [ "$(id -u)" = 0 ]; then su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; else psql -v ON_ERROR_STOP=1 -qAt "$@"; fi; }
psql_ "-d postgres" <<'SQL'
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname='garbebex_migrator') THEN
    CREATE ROLE garbebex_migrator LOGIN PASSWORD 'garbebex_migrator'; END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname='garbebex_app') THEN
    CREATE ROLE garbebex_app LOGIN NOSUPERUSER NOBYPASSRLS PASSWORD 'garbebex_app'; END IF;
END $$;
ALTER ROLE garbebex_migrator BYPASSRLS;
GRANT SET ON PARAMETER session_replication_role TO garbebex_app;
SQL
dbs=("$@"); [ ${#dbs[@]} -gt 0 ] || dbs=(garbebex garbebex_test garbebex_e2e garbebex_e2e_desktop)
for d in "${dbs[@]}"; do
  if [ -z "$(psql_ "-d postgres -c \"SELECT 1 FROM pg_database WHERE datname='$d'\"")" ]; then
    psql_ "-d postgres -c \"CREATE DATABASE $d OWNER garbebex_migrator\""
  fi
  # Default privileges are kept per database, so they are set inside each one.
  psql_ "-d $d" <<'SQL'
ALTER DEFAULT PRIVILEGES FOR ROLE garbebex_migrator GRANT USAGE ON SCHEMAS TO garbebex_app;
ALTER DEFAULT PRIVILEGES FOR ROLE garbebex_migrator GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO garbebex_app;
ALTER DEFAULT PRIVILEGES FOR ROLE garbebex_migrator GRANT USAGE, SELECT, UPDATE ON SEQUENCES TO garbebex_app;
ALTER DEFAULT PRIVILEGES FOR ROLE garbebex_migrator GRANT EXECUTE ON FUNCTIONS TO garbebex_app;
SQL
done

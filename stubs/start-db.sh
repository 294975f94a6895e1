#!/usr/bin/env bash
# Stand-in for the Oracle server: starts a private PostgreSQL 15 cluster on 127.0.0.1 (as user postgres when run
# as root; when it takes no connections, after waiting out a shutdown of a registered one), makes the spanmargin
# database afresh, loads the Oracle built-ins of stubs/Oracle.ManagedDataAccess/oracle.sql and db/schema.sql, and
# prints the connection string.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data=${SPANMARGIN_PGDATA:-/tmp/spanmargin-pgdata}
port=${SPANMARGIN_PGPORT:-55432}
export PATH=/usr/local/bin:$PATH:/usr/lib/postgresql/15/bin
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- env PATH="$PATH" "$@"; else "$@"; fi; }

if [ ! -s "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    [ "$(id -u)" = 0 ] && chown postgres "$data"
    as_postgres initdb -D "$data" -U postgres -A trust >/dev/null
fi
if ! pg_isready -q -h 127.0.0.1 -p "$port"; then
    as_postgres pg_ctl -D "$data" -m fast -w stop >/dev/null 2>&1 || true
    as_postgres pg_ctl -D "$data" -o "-h 127.0.0.1 -p $port -k /tmp" -l "$data/server.log" -w start >/dev/null
fi
export PGOPTIONS="-c client_min_messages=warning"
psql="psql -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $port -U postgres"
$psql -d postgres -c "DROP DATABASE IF EXISTS spanmargin WITH (FORCE)" -c "CREATE DATABASE spanmargin"
$psql -d spanmargin -f "$root/stubs/Oracle.ManagedDataAccess/oracle.sql" -f "$root/db/schema.sql"
echo "Host=127.0.0.1;Port=$port;Username=postgres;Database=spanmargin"

#!/usr/bin/env bash
# Stand-in for the Dentrix practice database: starts PostgreSQL (as the postgres user, on
# 127.0.0.1:$DENTRIX_PG_PORT, trust auth, data under $DENTRIX_STUB_RUN), loads the admin schema into a
# fresh "dentrix" database (when there is none, or with DENTRIX_STUB_RESET=1), starts the dialect proxy on $DENTRIX_DB_PORT, and prints the ODBC
# connection string that reaches the database through the proxy.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${DENTRIX_STUB_RUN:-/tmp/dentrix-stub}
pg_port=${DENTRIX_PG_PORT:-54329}
db_port=${DENTRIX_DB_PORT:-54330}

if ! command -v pg_ctlcluster >/dev/null || ! odbcinst -q -d -n "PostgreSQL Unicode" >/dev/null 2>&1 || ! command -v python3 >/dev/null; then
  apt-get update -qq >&2
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql odbc-postgresql unixodbc python3 >&2
fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
mkdir -p "$run"
chmod 777 "$run"
pg="$run/pg"
if [ ! -f "$pg/PG_VERSION" ]; then
  install -d -o postgres -g postgres "$pg"
  runuser -u postgres -- "$bin/initdb" -D "$pg" --auth=trust -U postgres >/dev/null
fi
if ! runuser -u postgres -- "$bin/pg_ctl" -D "$pg" status >/dev/null 2>&1; then
  runuser -u postgres -- "$bin/pg_ctl" -D "$pg" -l "$run/pg.log" -w \
    -o "-p $pg_port -k $run -c listen_addresses=127.0.0.1" start >/dev/null
fi
psql_() { PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -p "$pg_port" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
if [ "${DENTRIX_STUB_RESET:-0}" = 1 ] || ! psql_ -d dentrix -c "select 1 from admin.v_patients limit 1" >/dev/null 2>&1; then
  psql_ -d postgres -c "DROP DATABASE IF EXISTS dentrix WITH (FORCE)" -c "CREATE DATABASE dentrix" >/dev/null
  psql_ -d dentrix -f "$here/schema.sql" >/dev/null
fi

if [ -f "$run/proxy.pid" ] && kill -0 "$(cat "$run/proxy.pid")" 2>/dev/null; then :; else
  setsid nohup python3 "$here/dialect_proxy.py" "$db_port" "$pg_port" >"$run/proxy.log" 2>&1 &
  echo $! >"$run/proxy.pid"
  for _ in $(seq 50); do (echo >/dev/tcp/127.0.0.1/"$db_port") 2>/dev/null && break; sleep 0.1; done
fi
echo "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=$db_port;Database=dentrix;Uid=postgres;Pwd=stub;SSLmode=disable;BoolsAsChar=0"

#!/usr/bin/env bash
# Brings up the stand-ins that SqlRunner needs here, as root; running it again is harmless.
# - The clinical system's local database: PostgreSQL 15 on localhost:5432, user postgres with the
#   sample registry's pgPassword, database im1tpp loaded from im1tpp.sql (reset on every run).
# - The central reporting service: IMKeyDelivery.py on localhost:8731, deliveries in deliveries.txt.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bin=/usr/lib/postgresql/15/bin
pg=/tmp/sqlrunner-pg
password=$(sed -n 's/.*name="pgPassword" type="string">\([^<]*\)<.*/\1/p' "$here/registry/LocalMachine/software/evmeria/imupdate/values.xml")

if ! "$bin/pg_isready" -q -h localhost -p 5432; then
  if [ ! -d "$pg/data" ]; then
    mkdir -p "$pg" && chown postgres:postgres "$pg"
    printf '%s\n' "$password" > "$pg/pwfile" && chown postgres:postgres "$pg/pwfile" && chmod 600 "$pg/pwfile"
    runuser -u postgres -- "$bin/initdb" -D "$pg/data" -U postgres --pwfile="$pg/pwfile" --auth-local=trust --auth-host=scram-sha-256 -E UTF8 --locale=C.UTF-8 >/dev/null
  fi
  runuser -u postgres -- "$bin/pg_ctl" -D "$pg/data" -l "$pg/server.log" -w -o "-p 5432 -k $pg -c listen_addresses=localhost" start >/dev/null
fi
psql -h "$pg" -U postgres -qtAc "SELECT 1 FROM pg_database WHERE datname = 'im1tpp'" | grep -q 1 || psql -h "$pg" -U postgres -qc "CREATE DATABASE im1tpp"
PGOPTIONS="-c client_min_messages=warning" psql -h "$pg" -U postgres -d im1tpp -q -v ON_ERROR_STOP=1 -f "$here/im1tpp.sql"

if ! (exec 3<>/dev/tcp/127.0.0.1/8731) 2>/dev/null; then
  setsid nohup python3 "$here/IMKeyDelivery.py" 8731 "$here/deliveries.txt" >/dev/null 2>&1 </dev/null &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8731) 2>/dev/null && break; sleep 0.1; done
fi

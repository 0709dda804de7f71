#!/usr/bin/env bash
# Stand-in for SQL Server: starts Debian's PostgreSQL on 127.0.0.1:5432 (installing it where it is missing), makes
# the role cytato (password cytato, allowed to create the tests' databases) and the database cytato, loaded from
# schema.sql when it is first made. Run as root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
# A machine copied from a running one holds a stale pid file, and one that starts the server at boot may still be
# starting it: where nothing answers yet, stop whatever the pid file names and start the cluster afresh.
if ! pg_isready -q; then
    pg_ctlcluster "$version" main stop -m immediate 2>/dev/null || true
    rm -f "/var/lib/postgresql/$version/main/postmaster.pid"
    pg_ctlcluster "$version" main start
fi
for _ in $(seq 30); do pg_isready -q && break; sleep 1; done

psql_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ -n "$(psql_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'cytato'")" ] ||
    psql_postgres -c "CREATE ROLE cytato LOGIN CREATEDB PASSWORD 'cytato'"
if [ -z "$(psql_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'cytato'")" ]; then
    psql_postgres -c "CREATE DATABASE cytato OWNER cytato"
    PGPASSWORD=cytato psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U cytato -d cytato -f "$here/schema.sql"
fi

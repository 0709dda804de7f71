#!/usr/bin/env bash
# Stand-in for SQL Server: starts Debian's PostgreSQL on 127.0.0.1:5432 (installing it where it is missing), makes
# the role cytato (password cytato, allowed to create the tests' databases) and the database cytato, loaded from
# schema.sql when it is first made. Run as root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start

psql_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ -n "$(psql_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'cytato'")" ] ||
    psql_postgres -c "CREATE ROLE cytato LOGIN CREATEDB PASSWORD 'cytato'"
if [ -z "$(psql_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'cytato'")" ]; then
    psql_postgres -c "CREATE DATABASE cytato OWNER cytato"
    PGPASSWORD=cytato psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U cytato -d cytato -f "$here/schema.sql"
fi

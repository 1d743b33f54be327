#!/bin/sh
# Starts PostgreSQL 15 (Debian cluster 15/main) and recreates role and database zenvivik with the schema and the outside stand-ins.
set -e
cd "$(dirname "$0")/../.."
[ -x /usr/bin/pg_ctlcluster ] && [ -d /usr/lib/postgresql/15 ] || { apt-get update && apt-get install -y postgresql; }
if ! pg_isready -q; then
    pgrep -x postgres >/dev/null || rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/15-main.pid
    pg_ctlcluster 15 main start
fi
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS zenvivik WITH (FORCE);
DROP ROLE IF EXISTS zenvivik;
CREATE ROLE zenvivik LOGIN PASSWORD 'zenvivik';
CREATE DATABASE zenvivik OWNER zenvivik;
SQL
PGPASSWORD=zenvivik psql -q -v ON_ERROR_STOP=1 -h localhost -U zenvivik -d zenvivik -f src/Database/ZenviVik.sql -f stubs/db/outside.sql

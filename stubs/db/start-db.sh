#!/bin/sh
# Starts PostgreSQL 15 (Debian cluster 15/main) and recreates role and database zenvivik with the schema and the outside stand-ins.
set -e
cd "$(dirname "$0")/../.."
[ -x /usr/bin/pg_ctlcluster ] && [ -d /usr/lib/postgresql/15 ] || { apt-get update && apt-get install -y postgresql; }
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS zenvivik WITH (FORCE);
DROP ROLE IF EXISTS zenvivik;
CREATE ROLE zenvivik LOGIN PASSWORD 'zenvivik';
CREATE DATABASE zenvivik OWNER zenvivik;
SQL
PGPASSWORD=zenvivik psql -q -v ON_ERROR_STOP=1 -h localhost -U zenvivik -d zenvivik -f src/Database/ZenviVik.sql -f stubs/db/outside.sql

#!/usr/bin/env bash
# Installs what a new Debian machine lacks (Mono, PostgreSQL) and creates the database from the shipped schema.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v makecert >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete postgresql
fi
bash stubs/db/start-db.sh

#!/usr/bin/env bash
# Stand-in database: starts the local PostgreSQL, makes the role and database mercator anew
# and loads stubs/mercator.sql into it. Run it as root from anywhere; running it again resets it.
set -e
cd "$(dirname "$0")"
pg_lsclusters -h | grep -q online || service postgresql start
pg() { runuser -u postgres -- "$@"; }
pg psql -qc "drop database if exists mercator" -c "drop role if exists mercator" \
  -c "create role mercator login password 'mercator'"
pg createdb -O mercator -E UTF8 -l C -T template0 mercator
PGPASSWORD=mercator psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U mercator -d mercator -f mercator.sql

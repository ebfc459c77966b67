#!/bin/bash
# Stand-in for the SQL Server databases: starts the local PostgreSQL 15 if it is down, creates the login
# ebuzz and the databases webadmin and odin anew, and loads sql/webadmin.sql and sql/odin.sql. Safe to run again.
set -e
cd "$(dirname "$0")/.."
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
psql_admin() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
psql_admin -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'ebuzz'" | grep -q 1 || psql_admin -c "CREATE ROLE ebuzz LOGIN PASSWORD 'ebuzz'"
for db in webadmin odin; do
    psql_admin -c "DROP DATABASE IF EXISTS $db WITH (FORCE)" -c "CREATE DATABASE $db OWNER ebuzz"
    PGPASSWORD=ebuzz psql -q -v ON_ERROR_STOP=1 -h localhost -U ebuzz -d $db -f sql/$db.sql
done

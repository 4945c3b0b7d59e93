#!/usr/bin/env bash
# ./run.sh test | example: starts PostgreSQL on this machine (installing Debian's postgresql if missing),
# makes a fresh database "kingshop" with the ICU collation zh, loads the schema, sets KINGSHOP_DB and runs
# the tests or the example.
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in test|example) ;; *) echo "usage: ./run.sh test|example"; exit 2;; esac

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start

psql_admin() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
psql_admin -c "SELECT 1 FROM pg_roles WHERE rolname = 'kingshop'" | grep -q 1 \
  || psql_admin -c "CREATE ROLE kingshop LOGIN CREATEDB PASSWORD 'kingshop'"
psql_admin -c "DROP DATABASE IF EXISTS kingshop WITH (FORCE)"
psql_admin -c "CREATE DATABASE kingshop OWNER kingshop TEMPLATE template0 ENCODING 'UTF8' LOCALE_PROVIDER icu ICU_LOCALE 'zh' LOCALE 'C.UTF-8'"
PGPASSWORD=kingshop psql -h localhost -U kingshop -d kingshop -v ON_ERROR_STOP=1 -q \
  -f src/SourceCode/KingshopServer/Database/Kingshop.sql

export KINGSHOP_DB="Host=localhost;Database=kingshop;Username=kingshop;Password=kingshop"
if [ "$1" = test ]; then
  dotnet test Kingshop.sln
else
  dotnet run --project examples/PoImport
fi

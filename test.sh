#!/usr/bin/env bash
# Builds everything and runs the tests through the SQL Server stand-in over PostgreSQL.
# Run as root: it installs and starts PostgreSQL where it has to.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    apt-get install -y postgresql
fi
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start

# The stand-in's login and database; it recreates schema dbo in it at every start.
as_postgres() { runuser -u postgres -- "$@"; }
as_postgres psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'zentatix'" | grep -q 1 \
    || as_postgres psql -c "CREATE ROLE zentatix LOGIN PASSWORD 'zentatix'"
as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'zentatix'" | grep -q 1 \
    || as_postgres createdb -O zentatix zentatix

dotnet build ZENTATIX.slnx

dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll \
    "Host=localhost;Username=zentatix;Password=zentatix;Database=zentatix" db/schema.sql &
stand_in=$!
trap 'kill "$stand_in" 2>/dev/null || true' EXIT
until (exec 3<>/dev/tcp/localhost/1433) 2>/dev/null; do
    kill -0 "$stand_in" || { echo "the SQL Server stand-in did not start" >&2; exit 1; }
    sleep 1
done

# The runner's summary once more as a plain "N passed, N failed" line.
output=$(mktemp)
dotnet test tests/ZENTATIX.Tests --no-build | tee "$output"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$output"

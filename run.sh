#!/usr/bin/env bash
# Installs what the project needs, builds it, starts PostgreSQL with the schema and the SQL Server
# stand-in, runs the given command (under Xvfb where there is no display), then stops what it started.
set -e
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libmono-system-data4.0-cil libgdiplus xvfb xauth postgresql"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages; }
dotnet build MercatorCarpass.slnx -v q -nologo
cluster=$(pg_lsclusters -h | head -1 | cut -d' ' -f1)
pg_ctlcluster "$cluster" main start || true
su postgres -c "psql -q" <<'SQL'
DROP DATABASE IF EXISTS mercator;
DROP ROLE IF EXISTS mercator;
CREATE ROLE mercator LOGIN PASSWORD 'mercator';
CREATE DATABASE mercator OWNER mercator;
SQL
PGPASSWORD=mercator psql -q -h 127.0.0.1 -U mercator -d mercator -v ON_ERROR_STOP=1 -f stubs/SqlServer/schema.sql
export MSSQL_PORT=${MSSQL_PORT:-1433}
export MERCATOR_REPDATA="Data Source=127.0.0.1,$MSSQL_PORT;User ID=sa;Password=sa;Encrypt=false"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll &
server=$!
trap 'kill $server; pg_ctlcluster "$cluster" main stop' EXIT
until (echo > /dev/tcp/127.0.0.1/$MSSQL_PORT) 2>/dev/null; do sleep 0.2; done
if [ -n "$DISPLAY" ]; then "$@"; else xvfb-run -a "$@"; fi

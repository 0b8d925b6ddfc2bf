#!/usr/bin/env bash
# Starts the machine's PostgreSQL (installing Debian's postgresql when missing), creates the role
# and database that src/appsettings.json names, and loads stubs/Unibase/schema.sql and db/schema.sql.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /etc/postgresql | sort -n | tail -n 1)
[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start

setting() { grep -o "\"Unibase\": *\"[^\"]*\"" src/appsettings.json | grep -oP "$1=\K[^;\"]*"; }
host=$(setting Host); port=$(setting Port); db=$(setting Database); user=$(setting Username); password=$(setting Password)

admin() { runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -tAc "$1"; }
[ "$(admin "select 1 from pg_roles where rolname = '$user'")" = 1 ] || admin "create role \"$user\" login password '$password'"
[ "$(admin "select 1 from pg_database where datname = '$db'")" = 1 ] || admin "create database \"$db\" owner \"$user\""

for file in stubs/Unibase/schema.sql db/schema.sql; do
  PGOPTIONS="--client-min-messages=warning" PGPASSWORD="$password" psql -h "$host" -p "$port" -U "$user" -d "$db" -v ON_ERROR_STOP=1 -q -f "$file"
done
echo "database $db ready on $host:$port"

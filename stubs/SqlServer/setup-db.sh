#!/usr/bin/env bash
# SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): makes its PostgreSQL database.
# Usage: stubs/SqlServer/setup-db.sh <dbname>  (as root; idempotent). Installs and starts Debian's PostgreSQL if needed,
# creates role calnerel/calnerel, drops and recreates <dbname>, loads stubs/SqlServer/*.sql in name order, makes the
# folders of its PATH parameters, and prints the Npgsql connection string for the stand-in.
set -euo pipefail
db="${1:?uso: setup-db.sh <basededatos>}"
dir="$(cd "$(dirname "$0")" && pwd)"
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq >&2
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >&2
fi
ver="$(ls /usr/lib/postgresql | sort -n | tail -1)"
pg_lsclusters -h | grep -q "^$ver main " || pg_createcluster "$ver" main >&2
port="$(pg_lsclusters -h | awk -v v="$ver" '$1 == v && $2 == "main" { print $3 }')"
pg_ctlcluster "$ver" main start >&2 2>/dev/null || service postgresql start >&2 || true
for _ in $(seq 60); do pg_isready -q -h 127.0.0.1 -p "$port" && break; sleep 0.5; done
asroot() { runuser -u postgres -- "$@"; }
asroot psql -q -p "$port" -v ON_ERROR_STOP=1 -c "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'calnerel')
  THEN CREATE ROLE calnerel LOGIN SUPERUSER PASSWORD 'calnerel'; END IF; END \$\$" >&2 || true
asroot dropdb -p "$port" --if-exists --force "$db" >&2
asroot createdb -p "$port" -O calnerel -E UTF8 -T template0 "$db" >&2
for f in "$dir"/*.sql; do
  PGPASSWORD=calnerel psql -q -h 127.0.0.1 -p "$port" -U calnerel -d "$db" -v ON_ERROR_STOP=1 -f "$f" >&2
done
# spellings of the names in the .sql files (of each name the most frequent one with capitals), for the stand-in and spelled()
grep -ohE '[A-Za-z_][A-Za-z0-9_]*' "$dir"/*.sql | awk '{ c[$0] += ($0 == tolower($0) ? 1 : 1000000) } END { for (w in c) { k = tolower(w)
    if (!(k in b) || c[w] > c[b[k]] || (c[w] == c[b[k]] && w < b[k])) b[k] = w }
  for (k in b) if (length(k) <= 128) print k "\t" b[k] }' |
  PGPASSWORD=calnerel psql -q -h 127.0.0.1 -p "$port" -U calnerel -d "$db" -v ON_ERROR_STOP=1 -c "\copy sql_spelling FROM STDIN" >&2
# the folders that the parameter rows name (PATHIMAGENES, PATHFICHEROS...), in place as a real installation has them
PGPASSWORD=calnerel psql -tA -h 127.0.0.1 -p "$port" -U calnerel -d "$db" -c "SELECT DISTINCT Valor FROM Lornevan_Configuracion WHERE Parametro LIKE 'PATH%'" |
  while read -r d; do mkdir -p "$d"; done
echo "Host=127.0.0.1;Port=$port;Database=$db;Username=calnerel;Password=calnerel"

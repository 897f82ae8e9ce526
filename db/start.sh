#!/usr/bin/env bash
# Starts the report database: MariaDB on 127.0.0.1:3307 with its data in db/data, and loads db/schema.sql.
# Idempotent: a running server is reused and the schema is loaded again (it drops and creates its tables).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data="$here/data"
port=3307
sock="$data/mariadb.sock"
if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
export PATH="$PATH:/usr/sbin"
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=socket >/dev/null
fi
if ! mariadb-admin --socket="$sock" ping >/dev/null 2>&1; then
  nohup mariadbd --user=root --datadir="$data" --socket="$sock" --port=$port --bind-address=127.0.0.1 \
    --lower-case-table-names=1 --pid-file="$data/mariadb.pid" --log-error="$data/error.log" >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break
    sleep 0.5
  done
fi
mariadb --socket="$sock" -u root <<SQL
CREATE DATABASE IF NOT EXISTS er_report CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'er'@'127.0.0.1' IDENTIFIED BY 'er';
CREATE USER IF NOT EXISTS 'er'@'localhost' IDENTIFIED BY 'er';
GRANT ALL ON er_report.* TO 'er'@'127.0.0.1';
GRANT ALL ON er_report.* TO 'er'@'localhost';
SQL
mariadb --socket="$sock" -u root er_report < "$here/schema.sql"
echo "MariaDB is up. export ER_REPORT_DB='Server=127.0.0.1;Port=$port;Database=er_report;User ID=er;Password=er'"

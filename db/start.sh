#!/usr/bin/env bash
# Starts MariaDB on 127.0.0.1 with its data folder under /tmp, waits until it answers, then
# creates database cre and loads db/schema.sql. Running it again is harmless.
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=/tmp/cre-mariadb
ask() { mariadb --protocol=tcp -h 127.0.0.1 -u root "$@"; }
if ! ask -e 'SELECT 1' >/dev/null 2>&1; then
  if [ ! -d "$data/mysql" ]; then
    mkdir -p "$data"
    mariadb-install-db --no-defaults --user=root --datadir="$data" --auth-root-authentication-method=normal >"$data.install.log"
  fi
  nohup mariadbd --no-defaults --user=root --datadir="$data" --bind-address=127.0.0.1 --port=3306 \
    --socket="$data/mariadb.sock" --pid-file="$data/mariadb.pid" >"$data.log" 2>&1 &
  for i in $(seq 60); do ask -e 'SELECT 1' >/dev/null 2>&1 && break; sleep 1; done
fi
ask -e 'CREATE DATABASE IF NOT EXISTS cre'
ask cre < "$here/schema.sql"
echo "MariaDB is up on 127.0.0.1:3306, database cre"

#!/usr/bin/env bash
# Gives EntityContrast its database on this machine: MariaDB stands in for the MySQL server of
# dms_fileentityinfo. Installs mariadb-server when missing, starts mariadbd on 127.0.0.1 at the
# port that src/appsettings.json names unless a server answers there, creates the database and
# user that the connection string names and loads src/schema.sql. Safe to run twice.
set -e
cd "$(dirname "$0")"
conn=$(grep -o '"ConnectionString": *"[^"]*"' src/appsettings.json | cut -d'"' -f4)
get() { echo "$conn" | tr ';' '\n' | sed -n "s/^$1=//p"; }
port=$(get Port); db=$(get Database); user=$(get Uid); pwd=$(get Pwd)
dir=/tmp/entitycontrast-mariadb
sock=$dir/mariadb.sock

export PATH="$PATH:/usr/sbin"
if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
ping() { mariadb-admin --protocol=tcp -h 127.0.0.1 -P "$port" ping >/dev/null 2>&1; }
if ! ping; then
    if [ ! -d "$dir/data" ]; then
        mkdir -p "$dir"
        mariadb-install-db --user=root --datadir="$dir/data" --skip-test-db >"$dir/install.log"
    fi
    setsid mariadbd --user=root --datadir="$dir/data" --socket="$sock" --port="$port" \
        --bind-address=127.0.0.1 --pid-file="$dir/mariadb.pid" --log-error="$dir/error.log" \
        </dev/null >/dev/null 2>&1 &
    for _ in $(seq 60); do ping && break; sleep 1; done
    ping || { cat "$dir/error.log"; exit 1; }
fi
mariadb --socket="$sock" -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS '$user'@'%' IDENTIFIED BY '$pwd';
GRANT ALL ON \`$db\`.* TO '$user'@'%';
SQL
mariadb --socket="$sock" -u root "$db" < src/schema.sql

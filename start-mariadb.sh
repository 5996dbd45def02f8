#!/usr/bin/env bash
# Installs Debian's mariadb-server where it is missing, starts it as root on 127.0.0.1:3306,
# creates the database and user that the tests and the example use, and loads src/schema.sql.
# Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    nohup mariadbd-safe --bind-address=127.0.0.1 >/dev/null 2>&1 &
    for i in $(seq 60); do
        mariadb-admin ping --silent >/dev/null 2>&1 && break
        sleep 1
    done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS valrelio;
CREATE USER IF NOT EXISTS 'valrelio'@'127.0.0.1' IDENTIFIED BY 'valrelio';
GRANT ALL ON valrelio.* TO 'valrelio'@'127.0.0.1';
SQL
mariadb valrelio < src/schema.sql

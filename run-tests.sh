#!/usr/bin/env bash
# Installs MariaDB if it is missing, starts it, creates the test database and user, then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping --silent 2>/dev/null; then
  service mariadb start || { mkdir -p /run/mysqld; chown mysql:mysql /run/mysqld; (mysqld_safe >/dev/null 2>&1 &); }
  for i in $(seq 60); do mariadb-admin ping --silent 2>/dev/null && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS commons_test;
  CREATE USER IF NOT EXISTS 'commons'@'localhost' IDENTIFIED BY 'commons';
  CREATE USER IF NOT EXISTS 'commons'@'127.0.0.1' IDENTIFIED BY 'commons';
  GRANT ALL ON commons_test.* TO 'commons'@'localhost';
  GRANT ALL ON commons_test.* TO 'commons'@'127.0.0.1';"
dotnet test CommonsLib.slnx

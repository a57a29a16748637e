#!/usr/bin/env bash
# Builds the solution and runs all tests on a clean Debian machine: installs MariaDB (the MySQL
# stand-in) when it is missing, starts it on 127.0.0.1, creates the test user, then runs
# `dotnet test`. The tests read DBCOMPARE_TEST_HOST, _PORT, _USER and _PASSWORD.
set -euo pipefail
cd "$(dirname "$0")/.."

export DBCOMPARE_TEST_HOST="${DBCOMPARE_TEST_HOST:-127.0.0.1}"
export DBCOMPARE_TEST_PORT="${DBCOMPARE_TEST_PORT:-3306}"
export DBCOMPARE_TEST_USER="${DBCOMPARE_TEST_USER:-dbcompare_test}"
export DBCOMPARE_TEST_PASSWORD="${DBCOMPARE_TEST_PASSWORD:-dbcompare_test}"

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi

if ! mariadb-admin --protocol=tcp -h "$DBCOMPARE_TEST_HOST" -P "$DBCOMPARE_TEST_PORT" ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  mariadbd-safe --user=mysql --bind-address="$DBCOMPARE_TEST_HOST" --port="$DBCOMPARE_TEST_PORT" >/dev/null 2>&1 &
  for _ in $(seq 1 60); do
    mariadb-admin --protocol=tcp -h "$DBCOMPARE_TEST_HOST" -P "$DBCOMPARE_TEST_PORT" ping >/dev/null 2>&1 && break
    sleep 1
  done
fi

mariadb -u root <<SQL
CREATE USER IF NOT EXISTS '$DBCOMPARE_TEST_USER'@'%' IDENTIFIED BY '$DBCOMPARE_TEST_PASSWORD';
CREATE USER IF NOT EXISTS '$DBCOMPARE_TEST_USER'@'localhost' IDENTIFIED BY '$DBCOMPARE_TEST_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO '$DBCOMPARE_TEST_USER'@'%';
GRANT ALL PRIVILEGES ON *.* TO '$DBCOMPARE_TEST_USER'@'localhost';
FLUSH PRIVILEGES;
SQL

dotnet build DBCompare.sln -v q
rm -rf TestResults
dotnet test DBCompare.sln --no-build --logger trx --results-directory TestResults "$@"
